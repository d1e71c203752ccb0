/*
 * Gathers the formula cells of an Excel sheet into a cache keyed first by the active window handle
 * and then by sheet name, and later turns that cache into JSON for the caller before clearing it.
 * The expected order is CheckIfAnyFormulaOnCurrentSheet, then ProcessFormulas for each sheet, then
 * FormulaCellsProperty, which also reads page-setup and flag caches filled elsewhere. The same
 * partial class also shows a news window at most once per setting, persisting that choice when it
 * closes. It also builds the ribbon from the Office UI culture and saves a copy of the active
 * workbook to a temp file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AddinRibbon;
using SimpleJSON;

namespace ValbeVio
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ThisAddIn : IAlvavexPdfBrewerAddIn, IExcelAddIn, IEInvoiceAddIn
    {
        /// <summary>
        /// Returns true if the sheet has at least one formula; Excel's SpecialCells throws a
        /// COMException when no cell matches, and that is caught here as "none".
        /// </summary>
        public bool CheckIfAnyFormulaOnCurrentSheet(string sh)
        {
            var result = true;
            try
            {
                Application.Sheets[sh].Cells.SpecialCells(Excel.XlCellType.xlCellTypeFormulas);
            }
            catch (COMException)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// MarkSpecialCell runs after the fetch. FormulaCellsProperty later reads the entry's
        /// special cell coordinates, so it expects that field to be set.
        /// </summary>
        public void ProcessFormulas(string sh)
        {
            FetchFormulaCells(sh);
            MarkSpecialCell(sh);
        }
        
        /// <summary>
        /// Gets all the formula cells on the given sheet
        /// linking them in a new FormulasHelper on the current windows handler
        /// <param name="sh">the select sheet name</param>
        /// </summary>
        public
            void FetchFormulaCells(string sh)
        {
            // SpecialCells throws when the sheet has no formulas, so callers should check with
            // CheckIfAnyFormulaOnCurrentSheet first.
            Excel.Range formulaList =
                Application.Sheets[sh].Cells.SpecialCells(Excel.XlCellType.xlCellTypeFormulas);
            Dictionary<string, FormulasHelper> workBookInfo;
            if (FormulasCache.TryGetValue(Application.ActiveWindow.Hwnd,
                out workBookInfo)) //there was already an entry for this window
            {
                FormulasHelper formulasOnSheetInfo;

                if (workBookInfo.TryGetValue(sh,
                    out formulasOnSheetInfo)) //there was already an entry of this sheet. The formulas might have changed. We update it
                {
                    formulasOnSheetInfo.formulasList.Clear();
                    // The entry is removed because the Add at the end of this branch would throw
                    // on a duplicate sheet key; the cleared helper object is then refilled and
                    // added back.
                    workBookInfo.Remove(sh);
                }
                else //there was not already an entry of this sheet. Create a new entry
                {
                    formulasOnSheetInfo = new FormulasHelper();
                    formulasOnSheetInfo.formulasList = new List<FormulaHelper>();
                }

                foreach (Excel.Range f in formulaList)
                {
                    FormulaHelper helper = new FormulaHelper();
                    helper.coord = new FormulaCellCoord();

                    // xlA1 style yields an absolute address such as "$B$3".
                    helper.address = f.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
                    helper.formula = (string)f.Formula;
                    helper.coord = new FormulaCellCoord();
                    // Left, Top, Width and Height are in points, measured from the sheet's
                    // top-left corner, and are sent on as the cell's rectangle.
                    helper.coord.x = f.Left;
                    helper.coord.y = f.Top;
                    helper.coord.width = f.Width;
                    helper.coord.height = f.Height;

                    formulasOnSheetInfo.formulasList.Add(helper);
                }

                FormulasCache[Application.ActiveWindow.Hwnd].Add(sh, formulasOnSheetInfo);
            }
            else //there is not an entry for this window. Create a new entry
            {
                // A fresh sheet dictionary for this window; from here on the code matches the
                // branch above, except that no old entry can exist.
                FormulasCache[Application.ActiveWindow.Hwnd] = new Dictionary<string, FormulasHelper>();

                FormulasHelper formulasOnSheetInfo = new FormulasHelper();
                formulasOnSheetInfo.formulasList = new List<FormulaHelper>();
                foreach (Excel.Range f in formulaList)
                {
                    FormulaHelper helper = new FormulaHelper();
                    helper.coord = new FormulaCellCoord();

                    helper.address = f.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
                    helper.formula = (string)f.Formula;
                    helper.coord.x = f.Left;
                    helper.coord.y = f.Top;
                    helper.coord.width = f.Width;
                    helper.coord.height = f.Height;
                    formulasOnSheetInfo.formulasList.Add(helper);
                }

                FormulasCache[Application.ActiveWindow.Hwnd].Add(sh, formulasOnSheetInfo);
            }
        }

        /// <summary>
        /// returns all the information as JSON for formula and their positions
        /// that has been previously fetched on the current window handler
        /// the information are deleted from cache after this call
        /// </summary>
        public string FormulaCellsProperty()
        {
            JSONArray sheetListInfo = new JSONArray();

            if (
                FlagsCache.TryGetValue(Application.ActiveWindow.Hwnd,
                    out FlagsHelper flags) && flags.pageBreaksAndPrintAreaCase)
            {
                // When the page-breaks-and-print-area flag is set, an empty string is returned and
                // the caches are left as they are, since ClearCaches below is skipped.
                return "";
            }
            
            if (FormulasCache.TryGetValue(Application.ActiveWindow.Hwnd,
                out Dictionary<string, FormulasHelper> fwi)) //there was already an entry for this window
            {
                int i = 0;
                foreach (KeyValuePair<string, FormulasHelper> formulas in fwi)
                {
                    JSONObject sheetInfo = new JSONObject();
                    // Page numbers follow the dictionary's enumeration order, so with two cached
                    // sheets they get 0 and 1 regardless of their position in the workbook.
                    sheetInfo.Add("Page", i++);

                    JSONArray sheetCellInfo = new JSONArray();
                    foreach (FormulaHelper f in formulas.Value.formulasList)
                    {
                        JSONObject cell = new JSONObject();

                        // The rectangle is written as [x, y, width, height], for example [48, 30,
                        // 48, 15] for a cell at left 48 and top 30.
                        var r = new JSONArray();
                        r.Add(f.coord.x);
                        r.Add(f.coord.y);
                        r.Add(f.coord.width);
                        r.Add(f.coord.height);

                        cell.Add("Rectangle", r);
                        cell.Add("Formula", f.formula);
                        sheetCellInfo.Add(cell);
                    }

                    sheetInfo.Add("CellPositions", sheetCellInfo);

                    JSONArray marginsInfo = new JSONArray();

                    if (SheetsPageSetup.TryGetValue(formulas.Key, out SheetPageSetup sheetMarginInfo))
                    {
                        marginsInfo.Add(sheetMarginInfo.leftMargin);
                        marginsInfo.Add(sheetMarginInfo.topMargin);
                        marginsInfo.Add(sheetMarginInfo.rightMargin);
                        marginsInfo.Add(sheetMarginInfo.bottomMargin);
                    }
                    else
                    {
                        // A sheet with formulas but no page-setup entry aborts the whole call with
                        // NotSupportedException; the caches are not cleared in that case either.
                        QuickLogger.LogError(
                            $"Cannot retrieve SheetsPageSetup flag value linked to a sheet: {formulas.Key}");

                        throw new NotSupportedException(
                            $"an error occured when trying to retrieve a flag value");
                    }

                    sheetInfo.Add("Margins", marginsInfo);

                    var marked = new JSONObject();
                    var pos = new JSONArray();
                    // Only x and y of the marked cell are sent, together with its background
                    // colour.
                    pos.Add(formulas.Value.special.coord.x);
                    pos.Add(formulas.Value.special.coord.y);

                    marked.Add("Position", pos);
                    marked.Add("Color", formulas.Value.special.backgroundColor);

                    sheetInfo.Add("MarkedCell", marked);

                    sheetListInfo.Add(sheetInfo);
                }
            }

            // Cached data is cleared only after the JSON has been built, so a second call without
            // new fetches returns an empty array, "[]".
            ClearCaches(); //no more use of the upper call stacked up informations. So we clear the useless information

            return sheetListInfo.ToString(); //return a JSON
        }

        public Dispatcher Dispatcher => DispatcherInternal;

        private void ShowNews()
        {
            // The setting is turned off before the window is scheduled, so a second call made
            // while the first is pending does not open a second window.
            if (SettingsReader.Instance.ShowNews)
            {
                SettingsReader.Instance.ShowNews = false;
                Task.Run(() =>
                {
                    // The short delay runs off the UI thread. The window is then created through
                    // Dispatcher.Invoke, because WPF windows must be built on their dispatcher's
                    // thread.
                    Thread.Sleep(250);
                    Dispatcher.Invoke(() =>
                    {
                        var window = new NewsWindow(Ribbon.Manager);
                        window.Closing += Window_Closing;
                        // The window is centred over the Excel window by its handle, and the
                        // maximized state is passed along so centring can take it into account.
                        RibbonUtils.CenterOnOwner(window, (IntPtr) Application.ActiveWindow.Hwnd,
                            Application.ActiveWindow.WindowState == Excel.XlWindowState.xlMaximized);

                        window.Show();
                    });
                });
            }
        }

        /// <summary>
        /// Persists ShowNews=false under the "Addin" object of the global JSON config, keeping any
        /// other keys already in the file.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var configFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Contoso Software", "ALVAVEX pdf brewer", "Global.config.json.txt");

            JSONNode config = null;

            if (File.Exists(configFilePath))
            {
                config = JSONNode.Parse(File.ReadAllText(configFilePath));
            }

            // A missing file, or a parse result of null, both fall back to an empty JSON object.
            if (config == null)
                config = new JSONObject();

            if (config["Addin"] != null && config["Addin"].IsObject)
                config["Addin"].Add("ShowNews", false);
            else
            {
                var obj = new JSONObject();
                obj.Add("ShowNews", false);
                config.Add("Addin", obj);
            }

            // The file is written back with tab indentation.
            File.WriteAllText(configFilePath, config.ToString("\t"));
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            // Logging is started before the first log call so the ribbon messages below land in
            // the log file.
            if (SettingsReader.Instance.TracesEnabled) QuickLogger.LogStart("ExcelAddin.log");

            QuickLogger.LogInfo("Ribbon requested");

            Excel.Application app = GetHostItem<Excel.Application>(typeof(Excel.Application), "Application");

            // LanguageSettings returns the UI language ID as a number, and GetCultureInfo turns it
            // into the culture that is passed to the ribbon.
            Culture = CultureInfo.GetCultureInfo(app.LanguageSettings[Microsoft.Office.Core.MsoAppLanguageID
                .msoLanguageIDUI]);

            Ribbon = new AddinRibbon.Ribbon(Culture, this);

            QuickLogger.LogInfo("Ribbon ready");

            return Ribbon;
        }
        private string SnapshotToTempFile()
        {
            // The GUID keeps each snapshot name unique within the temp folder.
            var tempFile = Path.GetTempPath() + Guid.NewGuid().ToString() + ".snapshot";
            Excel.Workbook cWorkbook = Application.ActiveWorkbook;
            ((System.Runtime.InteropServices.ComTypes.IPersistFile) cWorkbook).Save(tempFile, false);
            // IPersistFile.Save with fRemember set to false writes a copy, so the open workbook
            // keeps its current file name and saved state.
            return tempFile;
        }
    }
}

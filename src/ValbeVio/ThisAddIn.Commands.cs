/*
 * Adds form controls to the active worksheet, packs the workbook's form controls into a JSON job
 * node, and downloads and opens example e-invoice workbooks. It also reads and writes per-window
 * state for the ribbon. That state lives in dictionaries keyed by an Excel window handle (Hwnd),
 * which the constructor creates empty. FlagsCache entries come from InitFlags, and
 * EInvoicePaneCache entries come from the example download. Until such an entry exists, the
 * setters for that window do nothing and the getters fall back to defaults. The example download
 * runs on a BackgroundWorker driven by a progress dialog, and each Excel call inside it is
 * marshalled back through DispatcherInternal.
 */
namespace ValbeVio
{
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using AddinRibbon;
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Excel;
    using Microsoft.Office.Tools.Excel;

    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase, IAlvavexPdfBrewerAddIn, IExcelAddIn, IEInvoiceAddIn
    {
        /// <summary>
        /// Places the requested control at the top-left corner of the current selection. Any
        /// exception is logged and not rethrown. A FormField value not matched below adds nothing
        /// but can still switch on design mode.
        /// </summary>
        public void AddFormField(FormField Field)
        {
            try
            {
                // Selection is assigned to a Range, so when a shape or chart is selected this
                // assignment or the Left/Top reads throw, and the catch below logs it.
                Microsoft.Office.Interop.Excel.Range range = this.Application.Selection;
                Microsoft.Office.Interop.Excel.Worksheet sheet = this.Application.ActiveWorkbook.ActiveSheet;

                switch (Field)
                {
                    case FormField.CheckBox:
                        {
                            // Forms.CheckBox.1, like the OptionButton and TextBox ProgIDs below,
                            // creates an ActiveX control from the Forms 2.0 library; only the
                            // position is given, so the size is left to Excel.
                            sheet.OLEObjects().Add("Forms.CheckBox.1", Left: range.Left, Top: range.Top);
                            break;
                        }
                    case FormField.RadioButton:
                        {
                            sheet.OLEObjects().Add("Forms.OptionButton.1", Left: range.Left, Top: range.Top);
                            break;
                        }
                    case FormField.EditBox:
                        {
                            sheet.OLEObjects().Add("Forms.TextBox.1", Left: range.Left, Top: range.Top);
                            break;
                        }
                    case FormField.Signature:
                        {
                            // The signature field is a drawn rectangle, 150 by 40 points, rather
                            // than an ActiveX control.
                            Microsoft.Office.Interop.Excel.Shape Shape = sheet.Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle, range.Left, range.Top, 150f, 40f);
                            // ColorTranslator.ToOle turns the color into the OLE color integer
                            // that the Office RGB properties expect.
                            Shape.Line.ForeColor.RGB = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(0x96, 0x1E, 0x29));
                            Shape.Line.Weight = 2;
                            Shape.Fill.ForeColor.RGB = System.Drawing.ColorTranslator.ToOle(Color.White);
                            Shape.AlternativeText = "TODO";
                            Shape.TextFrame2.TextRange.Text = "SIGNATURE";
                            Shape.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = System.Drawing.ColorTranslator.ToOle(Color.Black);
                            // Zero paragraph spacing, together with the centred horizontal and
                            // vertical alignment, keeps the label centred inside the 40 point
                            // height.
                            Shape.TextFrame2.TextRange.ParagraphFormat.SpaceBefore = 0;
                            Shape.TextFrame2.TextRange.ParagraphFormat.SpaceAfter = 0;
                            Shape.TextFrame2.TextRange.ParagraphFormat.Alignment = MsoParagraphAlignment.msoAlignCenter;
                            Shape.TextFrame.VerticalAlignment = XlVAlign.xlVAlignCenter;
                            break;
                        }
                }

                // on first add, active forms editing
                if (!FormDesignToggle)
                {
                    // ToggleFormsDesign flips the mode each time, so the flag makes only the first
                    // add switch it on; without it, a second add would switch design mode off
                    // again.
                    FormDesignToggle = true;
                    Application.ActiveWorkbook.ToggleFormsDesign();
                }
            }
            catch (Exception ex)
            {
                QuickLogger.LogError($"Exception adding form field: {ex}");
            }
        }

        /// <summary>
        /// Leaves Node untouched when Controls is null or empty. Otherwise it makes two passes over
        /// Controls, one for PDF field representations and one for text overlays, each in control
        /// order. The result sits under Node as Job.Configuration with keys FormEditor and
        /// FormTextOverlay.
        /// </summary>
        public void AddCustomInfo(SimpleJSON.JSONObject Node)
        {
            if (Controls != null && Controls.Count > 0)
            {
                var PDFControls = new SimpleJSON.JSONArray();
                Controls.ForEach(delegate (FormControl c)
                {
                    foreach (SimpleJSON.JSONObject Control in c.GetPDFRepresentation())
                    {
                        PDFControls.Add(Control);
                    }
                });

                var FormEditor = new SimpleJSON.JSONObject();
                FormEditor.Add("Create", PDFControls);

                var PDFTextOverlay = new SimpleJSON.JSONArray();
                Controls.ForEach(delegate (FormControl c)
                {
                    foreach (SimpleJSON.JSONObject TextOverlay in c.GetTextOverlay())
                    {
                        PDFTextOverlay.Add(TextOverlay);
                    }
                });

                var Configuration = new SimpleJSON.JSONObject();
                // Both values are stored with ToString, so the consumer receives JSON text inside
                // a string rather than nested JSON objects.
                Configuration.Add("FormEditor", FormEditor.ToString());
                Configuration.Add("FormTextOverlay", PDFTextOverlay.ToString());

                var Job = new SimpleJSON.JSONObject();
                Job.Add("Configuration", Configuration);

                Node.Add("Job", Job);
            }
        }

        #region Interfaces' implementation
        public bool CheckUACompliance(System.Resources.ResourceManager Manager)
        {
            QuickLogger.LogInfo("CheckUACompliance is not implemented");
            return false;
        }

        public void CenterWindowOnClient(System.Windows.Window Dialog)
        {
            // The dialog is centred on Excel's active window; the maximized flag is passed along
            // because the placement depends on the window state.
            RibbonUtils.CenterOnOwner(Dialog, (IntPtr)Application.ActiveWindow.Hwnd, Application.ActiveWindow.WindowState == XlWindowState.xlMaximized);
        }

        #endregion

        #region Styling

        /// <summary>
        /// Counts installed Excel add-ins and connected COM add-ins whose name or description
        /// starts with "alvavex". It returns true only when exactly one is found; zero, or two or
        /// more, gives false.
        /// </summary>
        public bool OnlyALVAVEXAddin()
        {
            int ALVAVEX = 0;

            foreach (Microsoft.Office.Interop.Excel.AddIn addin in this.Application.AddIns)
            {
                // Excel add-ins are matched by Name and only when installed, while COM add-ins
                // below are matched by Description and only when connected; ToLower makes both
                // prefix checks case-insensitive.
                if (addin.Installed && addin.Name.ToLower().StartsWith("alvavex"))
                {
                    ALVAVEX += 1;
                }
            }

            foreach (Microsoft.Office.Core.COMAddIn addin in this.Application.COMAddIns)
            {
                if (addin.Connect && addin.Description.ToLower().StartsWith("alvavex"))
                {
                    ALVAVEX += 1;
                }
            }

            return ALVAVEX == 1;
        }

        /// <summary>
        /// Does nothing unless the e-invoice wizard view is enabled in settings.
        /// </summary>
        private void SetupWindowPanes(Microsoft.Office.Interop.Excel.Workbook Wb)
        {
            if (SettingsReader.Instance.ViewEInvoiceWizard)
            {
                // The pool thread only hands the work back through DispatcherInternal.Invoke, so
                // SetupEInvoicesPane runs on the dispatcher's thread once it is free, and the
                // calling method returns without waiting.
                Task.Run(() => {

                    DispatcherInternal.Invoke(() => {
                        SetupEInvoicesPane(Wb);
                    });

                });
            }
        }

        #endregion

        #region HELPER FUNCTIONS

        public void InitFlags()
        {
            int HWND = this.Application.ActiveWindow.Hwnd;

            // Creates or replaces the entry for the active window, so calling it again resets
            // sheetAsOnePage and the other flags to their defaults.
            FlagsCache[HWND] = new FlagsHelper() { selectionToBeConverted = SheetBookMenu.CurrentSheet, formulaCellsMarkUpChecked = true };
        }

        public void NavigateToEInvoiceDocumentation()
        {
            Process.Start("https://updates.pdfvendor.example/pdfbrewer/redirect.php?page=help::addin");
        }

        /// <summary>
        /// Picks an example key and folder name for the format; both XRechnung versions share one
        /// example. An unmatched format only opens a general examples page and returns. On success
        /// the downloaded workbook is opened; on failure the e-invoice website is opened instead.
        /// </summary>
        public void NavigateToEInvoiceExample(EInvoiceFormat Format)
        {
            string Key = "";
            string FriendlyName = "";
            switch (Format)
            {
                case EInvoiceFormat.ZUGFeRD10Basic:
                    {
                        Key = "einvoice::excel::example::zugferd1basic";
                        FriendlyName = "ZUGFeRD 1.0 basic";
                        break;
                    }
                case EInvoiceFormat.ZUGFeRD10Comfort:
                    {
                        Key = "einvoice::excel::example::zugferd1comfort";
                        FriendlyName = "ZUGFeRD 1.0 comfort";
                        break;
                    }
                case EInvoiceFormat.ZUGFeRD21Basic:
                    {
                        Key = "einvoice::excel::example::zugferd2basic";
                        FriendlyName = "ZUGFeRD 2.1 basic";
                        break;
                    }
                case EInvoiceFormat.ZUGFeRD21Comfort:
                    {
                        Key = "einvoice::excel::example::zugferd2comfort";
                        FriendlyName = "ZUGFeRD 2.1 comfort";
                        break;
                    }
                case EInvoiceFormat.XRechnung122:
                case EInvoiceFormat.XRechnung200:
                    {
                        Key = "einvoice::excel::example::xrechnung";
                        FriendlyName = "XRechnung";
                        break;
                    }
                case EInvoiceFormat.FatturaPA:
                    {
                        Key = "einvoice::excel::example::fatturapa";
                        FriendlyName = "FatturaPA";
                        break;
                    }
                default:
                    {
                        Process.Start("https://updates.pdfvendor.example/pdfbrewer/redirect.php?page=einvoiceeamples");
                        return;
                    }
            }

            // Every case that reaches this point has set Key, since the default branch returns.
            if (!string.IsNullOrWhiteSpace(Key))
            {
                var worker = new System.ComponentModel.BackgroundWorker();
                bool Success = false;
                bool WebError = false;
                int OpenedHwnd = 0;
                dynamic OpenedActiveSheet = null;
                dynamic OpenedActiveWb = null;

                // DoWork runs on the worker thread. The captured locals Success and OpenedHwnd are
                // read on the calling thread after ShowDialog returns.
                worker.DoWork += (o, e) =>
                {
                    // The key goes into the query as is, without escaping, with f fixed at 0; for
                    // XRechnung the query part is key=einvoice::excel::example::xrechnung&f=0&os=
                    // followed by the architecture string.
                    string RequestUri = string.Format("{0}key={1}&f={2}&os={3}", _EINVOICE_ENDPOINT, Key, 0, RibbonUtils.GetOSArchitecture());

                    string jsonResponse;
                    using (var webClient = new WebClient())
                        jsonResponse = webClient.DownloadString(RequestUri);
                    // An exception thrown anywhere in DoWork is captured by the BackgroundWorker,
                    // leaves Success false, and so leads to the website fallback after the dialog.
                    dynamic JsonDownloadResponse = SimpleJSON.JSONNode.Parse(jsonResponse);

                    if (WebError)
                        throw new Exception("Webrequest error while downloading file from Server", JsonDownloadResponse["ErrorMessage"]);

                    // A folder for each example in a shared temp folder, so an example still open in
                    // Excel does not keep another from being downloaded
                    string path = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "alvavex_example", FriendlyName);

                    // The example's folder is replaced on every download, so only the files of the
                    // example just requested are present when the folder is listed below.
                    if (Directory.Exists(path))
                    {
                        // If temp folder already exists, is safe to just delete the folder and recreate it.
                        Directory.Delete(path, true);
                    }

                    // CreateDirectory also creates the shared parent folder on first use.
                    Directory.CreateDirectory(path);

                    {
                        // The whole archive is decoded into memory. The folder was just emptied,
                        // so ExtractToDirectory meets no existing files with the same names.
                        byte[] CloudStream = Convert.FromBase64String(JsonDownloadResponse["TheCompleteTask"]["Result"]["DownloadContent"]);
                        var tempStream = new MemoryStream(CloudStream);

                        using (var zip = new ZipArchive(tempStream))
                            zip.ExtractToDirectory(path);
                    }

                    // GetFiles is not recursive, so only files at the archive's top level are
                    // opened. Invoke blocks the worker until each file is handled, so they open
                    // one at a time; with several files, the Opened variables end up holding the
                    // last one.
                    foreach (var strFileName in Directory.GetFiles(path))
                    {
                        this.DispatcherInternal.Invoke(() =>
                        {
                            if (File.Exists(strFileName))
                            {
                                // The opened workbook becomes active, which is why the
                                // ActiveWorkbook, ActiveSheet and ActiveWindow reads that follow
                                // refer to it.
                                var workbook = this.Application.Workbooks.OpenXML(strFileName);

                                if (workbook != null)
                                {
                                    // Getting the active workbook
                                    OpenedActiveWb = this.Application.ActiveWorkbook;
                                    OpenedActiveSheet = this.Application.ActiveSheet;

                                    // As we only set Window height after the file Is opened, we can use this hack to skip first populate event.
                                    var paneHelper = new EInvoicePaneHelper() { FirstTime = true };
                                    // The entry is keyed by the new window's handle, and
                                    // OpenedHwnd keeps that handle so the entry can be found again
                                    // after the dialog closes.
                                    EInvoicePaneCache[this.Application.ActiveWindow.Hwnd] = paneHelper;
                                    OpenedHwnd = this.Application.ActiveWindow.Hwnd;

                                    SetupTargetWindow();

                                    Ribbon.ActivateTab();

                                    // Activating and selecting A1 leaves the example scrolled to
                                    // its top-left cell.
                                    this.Application.ActiveSheet.Cells[1, 1].Activate();
                                    this.Application.ActiveSheet.Cells[1, 1].Select();
                                }

                                Success = true;
                            }
                        });
                    }
                };

                // The dialog runs the worker and reads Success through the lambda to choose
                // between its done and fail messages; ShowDialog blocks until it closes.
                ProgressDialog dialog = new ProgressDialog(Ribbon.Manager, worker, this.Ribbon.Manager.GetString("AddinDownloadingDemo"), () => Success, null, this.Ribbon.Manager.GetString("AddinDownloadingDemoFail"));
                RibbonUtils.CenterOnOwner(dialog, (IntPtr)this.Application.ActiveWindow.Hwnd, this.Application.ActiveWindow.WindowState == XlWindowState.xlMaximized);
                dialog.ShowDialog();

                if (Success)
                {

                    EInvoicePaneHelper paneHelper;

                    // Recovering the workbook pane before it got reered
                    if (EInvoicePaneCache.TryGetValue(OpenedHwnd, out paneHelper))
                    {
                        // With FirstTime cleared, later populate events for that window are
                        // handled normally; when the entry is gone, nothing changes.
                        paneHelper.FirstTime = false;

                        Ribbon.ActivateTab();
                    }
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        OpenEInvoiceWebsite();
                    });
                }
            }
        }
        /// <summary>
        /// Runs its update at most once per cache entry: only while FirstTime is set, and it clears
        /// the flag afterwards. It pushes the stored format plus the current window, workbook and
        /// sheet names to SetCurrentEInvoiceFormat.
        /// </summary>
        public void InitPane()
        {
            EInvoicePaneHelper paneHelper;

            if (EInvoicePaneCache.TryGetValue(this.Application.ActiveWindow.Hwnd, out paneHelper) && paneHelper.FirstTime)
            {
                // Update pane
                SetCurrentEInvoiceFormat(paneHelper.Format, this.Application.ActiveWindow.Hwnd, this.Application.ActiveWorkbook.Name, (string)this.Application.ActiveSheet.Name);
                paneHelper.FirstTime = false;
            }
        }

        public bool IsInvoiceReady()
        {
            EInvoicePaneHelper paneHelper;

            // A window with no cache entry falls through to the log line and reports false.
            if (EInvoicePaneCache.TryGetValue(this.Application.ActiveWindow.Hwnd, out paneHelper))
                return paneHelper.InvoiceReady;

            // Should never reach due errors in COM intereaction
            QuickLogger.LogError($"Cannot get if einvoice is ready for a window instance: {this.Application.ActiveWindow.Hwnd}");
            return false;
        }

        /// <summary>
        /// Protected view always counts as active. Otherwise it returns the window's
        /// ReportingErrors flag, and false when the window has no entry.
        /// </summary>
        public bool IsWizardActive()
        {
            EInvoicePaneHelper paneHelper;

            // false if get fail
            return IsProtectedView() || (EInvoicePaneCache.TryGetValue(this.Application.ActiveWindow.Hwnd, out paneHelper) && paneHelper.ReportingErrors);
        }

        public void CancelWizard()
        {
            EInvoicePaneHelper paneHelper;

            // Windows without a cache entry have no wizard to cancel, so nothing happens.
            if (EInvoicePaneCache.TryGetValue(this.Application.ActiveWindow.Hwnd, out paneHelper))
            {
                paneHelper.Wizard.Cancel();
            }
        }

        public List<string> GetSelectedSheetsList()
        {
            var selection = new List<string>();
            var sheets = this.Application.ActiveWindow.SelectedSheets;
            // Only worksheets are listed; a selected chart sheet has no cells to prepare.
            foreach (Microsoft.Office.Interop.Excel.Worksheet sheet in sheets.OfType<Microsoft.Office.Interop.Excel.Worksheet>())
            {
                selection.Add(sheet.Name);
            }
            return selection;
        }

        public void SelectSheetBookMenu(SheetBookMenu selection)
        {
            FlagsHelper flags;

            // The choice is kept only when InitFlags has already created an entry for this window;
            // otherwise it is dropped.
            if (FlagsCache.TryGetValue(this.Application.ActiveWindow.Hwnd, out flags))
            {
                flags.selectionToBeConverted = selection;
            }
        }

        public SheetBookMenu GetSelectedSheetBookMenu()
        {
            FlagsHelper flags;

            if (FlagsCache.TryGetValue(this.Application.ActiveWindow.Hwnd, out flags))
            {
                return flags.selectionToBeConverted;
            }

            // Windows without flags report CurrentSheet, the same default that InitFlags sets.
            return SheetBookMenu.CurrentSheet;
        }

        public bool IsProtectedView()
        {
            // ActiveProtectedViewWindow is non-null only while a protected view window is active.
            return Application.ActiveProtectedViewWindow != null;
        }

        public int GetHWND()
        {
            return this.Application.ActiveWindow.Hwnd;
        }

        /// <summary>
        /// Only the page setup and formula caches are cleared; the window-keyed flag, pane and
        /// export area caches keep their entries.
        /// </summary>
        private void ClearCaches()
        {
            SheetsPageSetup.Clear();
            FormulasCache.Clear();
        }

        public void SetSheetAsOnePage(bool Pressed)
        {
            FlagsHelper flags;

            // As with SelectSheetBookMenu, the value is dropped for windows without an entry.
            if (FlagsCache.TryGetValue(Application.ActiveWindow.Hwnd, out flags))
            {
                flags.sheetAsOnePage = Pressed;
            }
        }

        #endregion

        /// <summary>
        /// Sets up all caches as empty dictionaries and fills in the default colors, the printer
        /// values and the factory before any command runs.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public ThisAddIn(Microsoft.Office.Tools.Excel.ApplicationFactory factory, IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            // CurrentDispatcher belongs to the thread constructing the add-in, so the later Invoke
            // calls from the download worker and SetupWindowPanes run their code on that thread.
            DispatcherInternal = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            EInvoicePaneCache = new Dictionary<int, EInvoicePaneHelper>();
            ExportAreaCache = new Dictionary<int, ExportAreaHelper>();
            FlagsCache = new Dictionary<int, FlagsHelper>();
            FormulasCache = new Dictionary<int, Dictionary<string, FormulasHelper>>();
            oldColorMap = new Dictionary<long, List<int>>();
            SheetsPageSetup = new Dictionary<string, SheetPageSetup>();
            SelectionEventColor = System.Drawing.Color.White;
            MarkedCellColor = System.Drawing.Color.FromArgb(250, 251, 252);
            defaultPrinterName = "";
            printerDevicesRegistryPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Devices";
            biggestPaperSizeCode = 253;
            // Type.Missing is the value passed for omitted optional arguments in COM calls.
            missing = Type.Missing;
            Globals.Factory = factory;
        }
    }
}

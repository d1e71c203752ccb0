/*
 * Produces PDF exports and source-file paths for the active Excel workbook, using per-window flags
 * and export areas cached under the active window's handle. GetPDF works in three guarded phases.
 * First it picks sheet names from the menu choice and prepares layout, printer and paper size.
 * Next it marks formula or special cells sheet by sheet and exports the workbook, the active sheet
 * or the cached range. Last it restores the saved values, the starting sheet and the default
 * printer. A COMException in any phase is logged, shown in a dialog, followed by ClearCaches and
 * rethrown as InvalidOperationException with the same localized text.
 */
using AddinRibbon;
using Microsoft.Office.Tools;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Windows;
using Excel = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Linq;
using System.Drawing.Printing;
using System.Windows.Interop;

namespace ValbeVio
{
    public sealed partial class ThisAddIn : AddInBase, IAlvavexPdfBrewerAddIn, IExcelAddIn, IEInvoiceAddIn
    {
        public string GetPDF(string TempPath, bool ExportFormFields)
        {
            string pdfFile = "";
            List<string> srcFilenames = new List<string>();
            var currentSheetName = "";
            Excel.Range ExportAreaSelection = null;
            // Overwritten from the cached flags below; if no flags exist, the method throws before
            // this value is used.
            var setExportSelectedWorksheets = SheetBookMenu.CurrentSheet;

            FlagsHelper flags;
            // Flags are cached per Excel window handle, so two windows can hold different export
            // choices, and the same window must stay active for the whole call.
            if (FlagsCache.TryGetValue(Application.ActiveWindow.Hwnd, out flags))
            {
                setExportSelectedWorksheets = flags.selectionToBeConverted;
            }
            else
            {
                QuickLogger.LogError(string.Format("Cannot retrieve flag value linked to a window instance: {0}", Application.ActiveWindow.Hwnd));
                // Nothing in the workbook or printer has been changed yet, so there is nothing to
                // restore before throwing.
                throw new NotSupportedException("an error occured when trying to retrieve a flag value");
            }

            // An export area is optional in the cache. If the menu says SelectedExportArea but
            // nothing is cached, the range stays null and the export step fails as a COM error.
            ExportAreaHelper xAreaSelection;
            if (ExportAreaCache.TryGetValue(Application.ActiveWindow.Hwnd, out xAreaSelection))
            {
                ExportAreaSelection = xAreaSelection.ExportAreaSelection;
            }

            try
            {
                // Screen redraw stays off while the layout is changed; each finally turns it back
                // on, even when an exception other than a COMException escapes.
                Application.ScreenUpdating = false;
                Directory.CreateDirectory(TempPath);
                // Example: a workbook named Report.xlsx gives TempPath\Report_pdf.pdf.
                pdfFile = Path.Combine(TempPath, Path.GetFileNameWithoutExtension(Application.ActiveWorkbook.Name) + "_pdf.pdf");
                // Read before any sheet is selected or changed, so the third phase can reselect
                // the sheet the user started on.
                currentSheetName = Application.ActiveSheet.Name;

                // The list holds sheet names; for SelectedExportArea it falls to the last branch
                // and holds only the active sheet.
                if (setExportSelectedWorksheets == SheetBookMenu.AllSheets)
                {
                    // Get the PDF version of each worksheet
                    srcFilenames = GetSheetsList();
                }
                else if (setExportSelectedWorksheets == SheetBookMenu.SelectedSheets)
                {

                    srcFilenames = GetSelectedSheetsList();
                }
                else
                {
                    // Get the PDF version of the current worksheet
                    srcFilenames.Add(currentSheetName);
                }

                // The flags are looked up again after this call instead of reusing the ones read
                // above, and pageBreaksAndPrintAreaCase then decides whether the paper size is
                // changed here and cells are marked later.
                CheckIfPagesBreakAndPrintAreaCase(srcFilenames);

                // The printer is switched before the paper size is chosen, since the available
                // paper sizes depend on the active printer. The finally block of the last try
                // restores the previous default, as does the catch of a failed step.
                UseBrewerPrinterIfNotDefault();

                FlagsHelper windowFlags;

                if (FlagsCache.TryGetValue(Application.ActiveWindow.Hwnd, out windowFlags))
                {
                    if (windowFlags.pageBreaksAndPrintAreaCase == false)
                    {
                        // Only when pageBreaksAndPrintAreaCase is false; when it is true, the
                        // sheets keep their paper size and are skipped by the marking loop below.
                        SetBiggestPaperSize();
                    }
                }
                // The values changed here for the listed sheets are put back by
                // reSetPreviousValues with the same list, in whichever later step ends the call.
                setValuesBeforeExporting(srcFilenames);
                // The form controls come from the sheet that was active at the start, looked up by
                // the name saved earlier.
                Controls = FormControl.CollectControls((Excel.Worksheet)Application.Sheets[currentSheetName]);
            }
            catch (COMException exc)
            {
                QuickLogger.LogError(string.Format("Exception exporting to PDF: {0}", exc));
                Application.ScreenUpdating = true;
                // Dispatcher.Invoke shows the dialog synchronously on the dispatcher's thread,
                // centered on the Excel window, with its maximized state passed along.
                Dispatcher.Invoke(() =>
                {
                    CustomizedErrorMsgBox popup = new CustomizedErrorMsgBox(Ribbon.Manager.GetString("ExcelExportErrorCellEditing"), Ribbon.Manager);
                    RibbonUtils.CenterOnOwner(popup, Application.ActiveWindow.Hwnd, Application.ActiveWindow.WindowState == Excel.XlWindowState.xlMaximized);
                    popup.ShowDialog();
                });
                // Values are restored before the caches are cleared, and the rethrown exception
                // carries the same localized text the dialog showed.
                reSetPreviousValues(srcFilenames);
                ClearCaches();
                throw new InvalidOperationException(Ribbon.Manager.GetString("ExcelExportErrorCellEditing"));
            }
            finally
            {
                Application.ScreenUpdating = true;
            }

            try
            {
                // Flags are looked up for each sheet but always under the active window, so every
                // sheet in the list follows the same window's choices.
                foreach (var currentWorksheetName in srcFilenames)
                {
                    FlagsHelper windowFlags;
                    if (FlagsCache.TryGetValue(Application.ActiveWindow.Hwnd, out windowFlags))
                    {
                        if (windowFlags.pageBreaksAndPrintAreaCase == false)
                        {
                            // Each sheet in the list decides for itself whether its formulas or
                            // only its special cell are marked.
                            if (windowFlags.formulaCellsMarkUpChecked && CheckIfAnyFormulaOnCurrentSheet(currentWorksheetName))
                            {
                                ProcessFormulas(currentWorksheetName);
                            }
                            else
                            {
                                MarkSpecialCell(currentWorksheetName);
                            }
                        }
                    }
                }

                // The target follows the menu choice: the cached range, the whole workbook, or the
                // active sheet for both CurrentSheet and SelectedSheets.
                if (setExportSelectedWorksheets == SheetBookMenu.SelectedExportArea)
                {
                    // A missing cached range is turned into a COMException, so it goes through the
                    // same restore and empty-sheet message as a failed export.
                    if (ExportAreaSelection == null) throw new COMException();
                    // The fourth argument, true, is IncludeDocProperties, matching the named
                    // argument in the active-sheet branch below.
                    ExportAreaSelection.ExportAsFixedFormat(Excel.XlFixedFormatType.xlTypePDF, pdfFile, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                else if (setExportSelectedWorksheets == SheetBookMenu.AllSheets)
                {
                    ((Excel._Workbook)Application.ActiveWorkbook).ExportAsFixedFormat(Excel.XlFixedFormatType.xlTypePDF
                                                     , pdfFile, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                else
                {
                    Application.ActiveSheet.ExportAsFixedFormat(Excel.XlFixedFormatType.xlTypePDF
                                                                   , pdfFile, IncludeDocProperties: true);
                }
            }
            catch (COMException exc)
            {
                QuickLogger.LogError(string.Format("Exception exporting to PDF: {0}", exc));
                Application.ScreenUpdating = true;
                // The layout, the marked cells and the printer are put back before the error shows.
                reSetPreviousValues(srcFilenames);
                Dispatcher.Invoke(() =>
                {
                    CustomizedErrorMsgBox popup = new CustomizedErrorMsgBox(Ribbon.Manager.GetString("ExcelExportErrorEmptySheet"));
                    RibbonUtils.CenterOnOwner(popup, Application.ActiveWindow.Hwnd, Application.ActiveWindow.WindowState == Excel.XlWindowState.xlMaximized);
                    popup.ShowDialog();
                });
                ClearCaches();
                // Any COM failure while marking or exporting is reported with the empty-sheet
                // text, whatever its cause.
                throw new InvalidOperationException(Ribbon.Manager.GetString("ExcelExportErrorEmptySheet"));
            }
            finally
            {
                Application.ScreenUpdating = true;
            }
            try
            {
                // The values changed by setValuesBeforeExporting are put back here after a
                // successful export; a failed one has put them back in its catch above.
                reSetPreviousValues(srcFilenames);

                // With SelectedSheets, selecting one sheet would replace the user's grouped
                // selection, so the starting sheet is reselected only in the other modes.
                if (setExportSelectedWorksheets != SheetBookMenu.SelectedSheets)
                {
                    Application.Sheets[currentSheetName].Select();
                }
            }
            catch (COMException exc)
            {
                QuickLogger.LogError(string.Format("Exception exporting to PDF: {0}", exc));
                Application.ScreenUpdating = true;
                Dispatcher.Invoke(() =>
                {
                    CustomizedErrorMsgBox popup = new CustomizedErrorMsgBox(Ribbon.Manager.GetString("ExcelExportErrorCellEditing"), Ribbon.Manager);
                    RibbonUtils.CenterOnOwner(popup, Application.ActiveWindow.Hwnd, Application.ActiveWindow.WindowState == Excel.XlWindowState.xlMaximized);
                    popup.ShowDialog();
                });
                ClearCaches();
                throw new InvalidOperationException(Ribbon.Manager.GetString("ExcelExportErrorCellEditing"));
            }
            finally
            {
			    // Runs whether or not the restore above succeeded, so the default printer is
			    // switched back even when this phase throws.
			    reSetDefaultPrinter();

                Application.ScreenUpdating = true;
            }

            // Reached only after all three phases succeed; on failure the caller gets an exception
            // instead of a path.
            return pdfFile;
        }

        public string GetName()
        {
            // For a workbook that was never saved, FullName is only its name, not a rooted path;
            // GetHybridSource checks for that case.
            return Application.ActiveWorkbook.FullName;
        }

        public string GetDstFilename()
        {
            // Example: for Report.xlsx the core name is Report.
            var dstCoreFilename = Path.GetFileNameWithoutExtension(Application.ActiveWorkbook.Name);

            FlagsHelper flags;
            if (FlagsCache.TryGetValue(Application.ActiveWindow.Hwnd, out flags))
            {
                var setExportSelectedWorksheets = flags.selectionToBeConverted;
                // AllSheets and SelectedSheets keep the bare workbook name, and a missing flag
                // entry also gives the bare name instead of throwing as GetPDF does.
                switch (setExportSelectedWorksheets)
                {
                    case SheetBookMenu.CurrentSheet:
                        dstCoreFilename += "_" + (string)Application.ActiveSheet.Name;
                        break;
                    case SheetBookMenu.SelectedExportArea:
                        ExportAreaHelper xAreaSelection;
                        if (ExportAreaCache.TryGetValue(Application.ActiveWindow.Hwnd, out xAreaSelection))
                        {
                            // The cached range's Parent is its worksheet, so a range on sheet Data
                            // gives Report_Data_exported_area; with no cached range the name stays
                            // Report.
                            Excel.Worksheet parentWorksheet = xAreaSelection.ExportAreaSelection.Parent;

                            dstCoreFilename += "_" + parentWorksheet.Name + "_exported_area";
                        }
                        break;
                }
            }

            return dstCoreFilename;
        }

        public List<string> GetSheetsList()
        {
            List<string> sheetsList = new List<string>();

            // Worksheets leaves out chart sheets, so only worksheet names are returned, in
            // workbook order.
            foreach (var currentSheet in Application.ActiveWorkbook.Worksheets)
            {
                sheetsList.Add(((Excel.Worksheet)currentSheet).Name);
            }

            return sheetsList;
        }

        /// <summary>
        /// A saved workbook is used from its own path. An unsaved one, or a new one that has no file
        /// yet, is written to a new GUID subfolder, so that parallel exports never collide.
        /// IPersistFile.Save with false writes the copy without making it the workbook's current file.
        /// </summary>
        public string GetHybridSource(string TempPath)
        {
            // Saved alone is not enough, since a workbook without a file can still report Saved;
            // Path.IsPathRooted on FullName rules that case out.
            if (Application.ActiveWorkbook.Saved && Path.IsPathRooted(Application.ActiveWorkbook.FullName))
            {
                return Application.ActiveWorkbook.FullName;
            }

            var tempDir = Path.Combine(TempPath, Guid.NewGuid().ToString());

            Directory.CreateDirectory(tempDir);

            var tempFilename = Application.ActiveWorkbook.Name;
            // Example: an unsaved Book1 has no extension and is written as Book1.xlsx, while a
            // name that already has an extension keeps it.
            if (string.IsNullOrWhiteSpace(Path.GetExtension(tempFilename)))
            {
                tempFilename += ".xlsx";
            }
            var src = Path.Combine(tempDir, tempFilename);

            ((System.Runtime.InteropServices.ComTypes.IPersistFile)Application.ActiveWorkbook).Save(src, false);

            return src;
        }
    }
}

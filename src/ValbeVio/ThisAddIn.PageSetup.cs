/*
 * Temporarily rewrites the page setup of the sheets chosen for export and later puts it back.
 * setValuesBeforeExporting stores a snapshot of each named worksheet's centering, zoom,
 * fit-to-pages, paper size and margins in SheetsPageSetup under its name, then alters the setup
 * according to the FlagsHelper cached for the active window's handle. reSetPreviousValues writes
 * those snapshots back for the same list, then calls UnMarkSpecialCell, clears
 * pageBreaksAndPrintAreaCase and calls reSetDefaultPrinter. The two are meant to bracket an export
 * with the same sheet list, since a sheet without a stored snapshot is not restored.
 * SetBiggestPaperSize applies biggestPaperSizeCode as the paper size of a Brewer API job.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Security.Permissions;
using System.Security.Principal;
using System.Windows.Forms;
using Alvavex.Wrappers.BrewerApi;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using AddinRibbon;

namespace ValbeVio
{
    [StartupObject(0)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : AddInBase, IAlvavexPdfBrewerAddIn, IExcelAddIn, IEInvoiceAddIn
    {
        /// <summary>
        /// Assigning through the indexer replaces any earlier snapshot stored under the same sheet
        /// name.
        /// </summary>
        private void setValuesBeforeExporting(List<string> sheetsToExport)
        {
            foreach (string text in sheetsToExport)
            {
                Worksheet worksheet = Application.Sheets[text];
                SheetsPageSetup[text] = new SheetPageSetup
                {
                    centeredH = worksheet.PageSetup.CenterHorizontally,
                    centeredV = worksheet.PageSetup.CenterVertically,
                    zoom = !(worksheet.PageSetup.Zoom is bool) ? worksheet.PageSetup.Zoom : Convert.ToInt32(worksheet.PageSetup.Zoom),
                    fitToPagesWide = !(worksheet.PageSetup.FitToPagesWide is bool) ? worksheet.PageSetup.FitToPagesWide : Convert.ToInt32(worksheet.PageSetup.FitToPagesWide),
                    fitToPagesTall = !(worksheet.PageSetup.FitToPagesTall is bool) ? worksheet.PageSetup.FitToPagesTall : Convert.ToInt32(worksheet.PageSetup.FitToPagesTall),
                    paperSize = worksheet.PageSetup.PaperSize,
                    topMargin = worksheet.PageSetup.TopMargin,
                    leftMargin = worksheet.PageSetup.LeftMargin,
                    rightMargin = worksheet.PageSetup.RightMargin,
                    bottomMargin = worksheet.PageSetup.BottomMargin,
                    headerMargin = worksheet.PageSetup.HeaderMargin,
                    footerMargin = worksheet.PageSetup.FooterMargin
                };
                FlagsHelper flagsHelper;
                // Without cached flags for the active window the snapshot is still taken, but the
                // sheet's setup is left unchanged.
                if (FlagsCache.TryGetValue(Application.ActiveWindow.Hwnd, out flagsHelper))
                {
                    // In the default case, scaling and centering are turned off, all six margins
                    // become zero and the paper becomes biggestPaperSizeCode.
                    if (!flagsHelper.pageBreaksAndPrintAreaCase)
                    {
                        worksheet.PageSetup.CenterHorizontally = false;
                        worksheet.PageSetup.CenterVertically = false;
                        worksheet.PageSetup.Zoom = false;
                        worksheet.PageSetup.FitToPagesWide = false;
                        worksheet.PageSetup.FitToPagesTall = false;
                        worksheet.PageSetup.PaperSize = (XlPaperSize)biggestPaperSizeCode;
                        worksheet.PageSetup.TopMargin = 0.0;
                        worksheet.PageSetup.LeftMargin = 0.0;
                        worksheet.PageSetup.RightMargin = 0.0;
                        worksheet.PageSetup.BottomMargin = 0.0;
                        worksheet.PageSetup.HeaderMargin = 0.0;
                        worksheet.PageSetup.FooterMargin = 0.0;
                    }
                    else if (flagsHelper.sheetAsOnePage)
                    {
                        // Setting Zoom to false makes Excel scale by FitToPagesWide and
                        // FitToPagesTall, so the whole sheet fits on one page.
                        worksheet.PageSetup.CenterHorizontally = true;
                        worksheet.PageSetup.FitToPagesTall = 1;
                        worksheet.PageSetup.FitToPagesWide = 1;
                        worksheet.PageSetup.Zoom = false;
                    }
                    else
                    {
                        // Otherwise the existing page breaks and print area are kept and only
                        // horizontal centering is added.
                        worksheet.PageSetup.CenterHorizontally = true;
                    }
                }
            }
        }

        private void SetBiggestPaperSize()
        {
            // The using block disposes the job straight after its paper size is set.
            using (AlvavexPdfbrewerApiJob job = new AlvavexPdfbrewerApiJob())
            {
                job.PaperSize = biggestPaperSizeCode;
            }
        }

        private void reSetPreviousValues(List<string> sheetsToExport)
        {
            foreach (string text in sheetsToExport)
            {
                Worksheet worksheet = Application.Sheets[text];
                SheetPageSetup sheetPageSetup;
                if (SheetsPageSetup.TryGetValue(text, out sheetPageSetup))
                {
                    worksheet.PageSetup.CenterHorizontally = sheetPageSetup.centeredH;
                    worksheet.PageSetup.CenterVertically = sheetPageSetup.centeredV;
                    worksheet.PageSetup.PaperSize = sheetPageSetup.paperSize;
                    // A stored 0 means the mode was off, and Excel only accepts Zoom values from
                    // 10 to 400, so false is written rather than 0.
                    if (sheetPageSetup.zoom == 0)
                    {
                        worksheet.PageSetup.Zoom = false;
                    }
                    else
                    {
                        worksheet.PageSetup.Zoom = sheetPageSetup.zoom;
                    }
                    if (sheetPageSetup.fitToPagesWide == 0)
                    {
                        worksheet.PageSetup.FitToPagesWide = false;
                    }
                    else
                    {
                        worksheet.PageSetup.FitToPagesWide = sheetPageSetup.fitToPagesWide;
                    }
                    if (sheetPageSetup.fitToPagesTall == 0)
                    {
                        worksheet.PageSetup.FitToPagesTall = false;
                    }
                    else
                    {
                        worksheet.PageSetup.FitToPagesTall = sheetPageSetup.fitToPagesTall;
                    }
                    worksheet.PageSetup.LeftMargin = sheetPageSetup.leftMargin;
                    worksheet.PageSetup.TopMargin = sheetPageSetup.topMargin;
                    worksheet.PageSetup.RightMargin = sheetPageSetup.rightMargin;
                    worksheet.PageSetup.BottomMargin = sheetPageSetup.bottomMargin;
                    worksheet.PageSetup.HeaderMargin = sheetPageSetup.headerMargin;
                    worksheet.PageSetup.FooterMargin = sheetPageSetup.footerMargin;
                }
            }
            // This cleanup runs for the whole list, including sheets that had no snapshot.
            UnMarkSpecialCell(sheetsToExport);
            FlagsHelper flagsHelper;
            if (FlagsCache.TryGetValue(Application.ActiveWindow.Hwnd, out flagsHelper))
            {
                // Clearing the flag makes the next call to setValuesBeforeExporting take the
                // default branch unless the flag is set again.
                flagsHelper.pageBreaksAndPrintAreaCase = false;
            }
            reSetDefaultPrinter();
        }
    }
}

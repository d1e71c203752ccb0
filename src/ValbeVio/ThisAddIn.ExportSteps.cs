/*
 * Export helpers for the active Excel window keep their state in caches keyed by the window handle
 * (Hwnd), so each open window has its own formulas, flags and export area. Special-cell
 * highlighting is cleared, and a flag is raised when any exported sheet has manual page breaks or
 * a print area. The active printer is switched to the Brewer printer, using the port read from the
 * registry. UseBrewerPrinterIfNotDefault must run before reSetDefaultPrinter, because it stores
 * the name that the reset puts back.
 */
using System;
using System.Collections.Generic;
using AddinRibbon;
using Alvavex.Wrappers.BrewerApi;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;

namespace ValbeVio
{
    public sealed partial class ThisAddIn : IAlvavexPdfBrewerAddIn, IExcelAddIn, IEInvoiceAddIn
    {
        #region IExcelAddIn Membres

        /// <summary>
        /// Clears the fill of each listed sheet's cached special range; sheets with no cache entry,
        /// or a window with no cache, are skipped.
        /// </summary>
        public void UnMarkSpecialCell(List<string> shList)
        {
            if (FormulasCache.TryGetValue(Application.ActiveWindow.Hwnd, out var cachedFormulasHelper))
            {
                foreach (var sheetName in shList)
                {
                    if (cachedFormulasHelper.TryGetValue(sheetName, out var formulas))
                    {
                        Application.Sheets[sheetName].Range(formulas.special.address).Interior.Color = Constants.xlNone;
                    }
                }
            }
        }

        private void CheckIfPagesBreakAndPrintAreaCase(List<string> sheetsToExport)
        {
            foreach (var sheetName in sheetsToExport)
            {
                Worksheet sheet = Application.Sheets[sheetName];

                string printArea = sheet.PageSetup.PrintArea;

                // The flag is only ever set to true here, never reset, and the first sheet that
                // qualifies ends the loop.
                if (FlagsCache.TryGetValue(Application.ActiveWindow.Hwnd, out var flagsHelper))
                {
                    if (sheet.VPageBreaks.Count > 0 || sheet.HPageBreaks.Count > 0 ||
                        !string.IsNullOrEmpty(printArea))
                    {
                        flagsHelper.pageBreaksAndPrintAreaCase = true;
                        break;
                    }
                }
            }
        }

        private void UseBrewerPrinterIfNotDefault()
        {
            // Stored on every call, even when no switch happens, so reSetDefaultPrinter always has
            // a name to restore.
            defaultPrinterName = Application.ActivePrinter;
            var brewerPrinterName = AlvavexPdfbrewerApiJob.BrewerPrinterName;

            if (!defaultPrinterName.StartsWith(brewerPrinterName))
            {
                string printerPort = string.Empty;

                using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(printerDevicesRegistryPath))
                {
                    if (registryKey != null)
                    {
                        object value = registryKey.GetValue(brewerPrinterName);

                        if (value != null)
                        {
                            // Only the second comma-separated field is kept as the port, e.g.
                            // "winspool,Ne01:" gives "Ne01:".
                            string[] deviceFields = value.ToString().Split(',');

                            if (deviceFields.Length >= 2) printerPort = deviceFields[1];
                        }
                        else
                        {
                            QuickLogger.LogError(
                                $"Registry subkey value for {printerDevicesRegistryPath} is null. Printer port couldn't be fetched");

                            throw new NotSupportedException(
                                "An error occured when trying to fetch a registry subkey value for printer devices");
                        }


                        // Excel names printers as "name on port", so the second-to-last word is
                        // the localized "on". For example, "Old Printer on Ne02:" becomes
                        // "<brewer> on Ne01:". With fewer than three words, the printer is left
                        // unchanged without any error.
                        var defaultPrinterNameSplit = Application.ActivePrinter.Split(' ');

                        if (defaultPrinterNameSplit.Length >= 3)
                            Application.ActivePrinter = $"{brewerPrinterName} {defaultPrinterNameSplit[defaultPrinterNameSplit.Length - 2]} {printerPort}";
                    }
                    else
                    {
                        QuickLogger.LogError(
                            $"Registry subkey for {printerDevicesRegistryPath} is null. Printer port couldn't be fetched");
                        throw new NotSupportedException(
                            "An error occured when trying to fetch a registry subkey for printer devices");
                    }
                }
            }
        }

        private void reSetDefaultPrinter()
        {
            Application.ActivePrinter = defaultPrinterName;
        }

        public bool ExportAreaBelongsToCurrentSheet()
        {
            if (ExportAreaCache.TryGetValue(Application.ActiveWindow.Hwnd, out var exportAreaHelper))
            {
                try
                {
                    // A null selection counts as belonging to the current sheet, so only a stored
                    // range on a different sheet returns false.
                    if (exportAreaHelper.ExportAreaSelection != null &&
                        !exportAreaHelper.ExportAreaSelection.Parent.Name.Equals(Application.ActiveSheet.Name))
                    {
                        return false;
                    }

                    return true;
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    ClearExportArea();
                    QuickLogger.LogError($"Exception when checking export area's sheet: {ex}");
                    return false;
                }
            }

            // A window with no cache entry is treated as not owning an export area.
            return false;
        }
        #endregion
    }
}

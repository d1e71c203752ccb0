using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using AddinRibbon;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValbeVio
{
    public partial class ThisAddIn : IAlvavexPdfBrewerAddIn, IExcelAddIn, IEInvoiceAddIn
    {
        // The examples endpoint; NavigateToEInvoiceExample appends the query parameters.
        private const string _EINVOICE_ENDPOINT = "https://updates.pdfvendor.example/pdfbrewer/einvoice.php?";

        private AddinRibbon.Ribbon Ribbon;
        private CultureInfo Culture;
        private Dispatcher DispatcherInternal;
        private Dictionary<int, EInvoicePaneHelper> EInvoicePaneCache;
        private Dictionary<int, ExportAreaHelper> ExportAreaCache;
        private Dictionary<int, FlagsHelper> FlagsCache;
        private Dictionary<int, Dictionary<string, FormulasHelper>> FormulasCache;
        private Dictionary<string, SheetPageSetup> SheetsPageSetup;
        private Dictionary<long, List<int>> oldColorMap;
        private Dictionary<int, EInvoiceItem> ColorMap = new Dictionary<int, EInvoiceItem>();
        private List<FormControl> Controls;
        private System.Drawing.Color SelectionEventColor;
        private System.Drawing.Color MarkedCellColor;
        private string defaultPrinterName;
        private string printerDevicesRegistryPath;
        private int biggestPaperSizeCode;
        private object missing;
        private bool FormDesignToggle;
        private int ActiveWindowHandle;
        private Excel.DocEvents_SelectionChangeEventHandler SelectionEvent;
        private Excel.DocEvents_SelectionChangeEventHandler ExportAreaSelectionEvent;
        private Action CancelSelectionEvent;
        private Action RibbonEInvoicePaneHandler;

        public Excel.Application ExcelApplication => Application;

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            Application.WorkbookOpen += Application_WorkbookOpen;
            Application.NewWorkbook += Application_NewWorkbook;
            Application.WorkbookOpen += InitWindow;
            Application.NewWorkbook += InitWindow;
            foreach (Excel.Workbook wb in Application.Workbooks)
            {
                InitWindow(wb);
            }
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
        }

        /// <summary>A workbook's window gets its flags and, when the settings ask for it, its e-invoice pane.</summary>
        private void InitWindow(Excel.Workbook Wb)
        {
            InitFlags();
            SetupWindowPanes(Wb);
        }

        /// <summary>
        /// Starts marking the export area: the next selection on the active sheet joins the
        /// window's area (see SelectionChange); a sheet switch aborts it.
        /// </summary>
        public void SelectExportArea()
        {
            if (!ExportAreaCache.ContainsKey(Application.ActiveWindow.Hwnd))
            {
                ExportAreaCache[Application.ActiveWindow.Hwnd] = new ExportAreaHelper();
            }
            ExportAreaSelectionEvent = new Excel.DocEvents_SelectionChangeEventHandler(SelectionChange);
            Application.ActiveSheet.SelectionChange += ExportAreaSelectionEvent;
            ((Excel.WorkbookEvents_Event)Application.ActiveWorkbook).SheetActivate += AbortPaintingWhenChangeSheet;
        }

        public void ClearExportArea()
        {
            ExportAreaCache.Remove(Application.ActiveWindow.Hwnd);
        }

        /// <summary>The window of an opened example workbook fills Excel's frame.</summary>
        private void SetupTargetWindow()
        {
            Application.ActiveWindow.WindowState = Excel.XlWindowState.xlMaximized;
        }

        private void OpenEInvoiceWebsite()
        {
            System.Diagnostics.Process.Start("https://updates.pdfvendor.example/pdfbrewer/redirect.php?page=einvoiceeamples");
        }

        /// <summary>Shows or hides an item's row on its sheet of the workbook (the active one when null), where the workbook has that sheet.</summary>
        public void SetRowVisibility(Excel.Workbook Wb, string Sheet, int Row, bool Visible)
        {
            foreach (Excel.Worksheet sh in (Wb ?? Application.ActiveWorkbook).Worksheets)
            {
                if (sh.Name == Sheet) sh.Rows[Row].Hidden = !Visible;
            }
        }

        /// <summary>
        /// Paints the selection in the item's colour, and each next selection on the sheet, until
        /// CancelSelectionEvent; the cells' earlier colours are kept in oldColorMap, and the items
        /// found in each painted range are completed. Without an item, only stops painting.
        /// </summary>
        public void PaintItem(Excel.Workbook Wb, Excel.Worksheet Sh, EInvoiceItem Item, int Color, double TotalSum, bool ErrorHit)
        {
            CancelSelectionEvent?.Invoke();
            if (Item == null) return;
            QuickLogger.LogInfo($"Painting {Item.Name} on {Sh.Name} ({TotalSum} items completed, errors shown: {ErrorHit})");
            SelectionEventColor = System.Drawing.ColorTranslator.FromOle(Color);
            SelectionEvent = Sel =>
            {
                foreach (Excel.Range cell in Sel)
                {
                    long key = (long)cell.Row << 32 | (uint)cell.Column;
                    if (!oldColorMap.ContainsKey(key)) oldColorMap[key] = new List<int>();
                    oldColorMap[key].Add(Convert.IsDBNull(cell.Font.Color) ? -1 : (int)cell.Font.Color);
                }
                Sel.Font.Color = SelectionEventColor;
                MapElementByHexColor(Sel);
                SetInvoiceReadinessStatus(ColorMap.Count > 0 && ColorMap.Values.All(i => i.Completed));
            };
            Sh.SelectionChange += SelectionEvent;
            CancelSelectionEvent = () =>
            {
                Sh.SelectionChange -= SelectionEvent;
                SelectionEvent = null;
                CancelSelectionEvent = null;
            };
            SelectionEvent(Application.Selection);
        }

        /// <summary>The active window's e-invoice items, keyed by colour.</summary>
        public Dictionary<int, EInvoiceItem> GetEInvoiceItems()
        {
            return EInvoicePaneCache.TryGetValue(Application.ActiveWindow.Hwnd, out EInvoicePaneHelper Helper) ? Helper.Wizard.ColorMap : new Dictionary<int, EInvoiceItem>();
        }
    }
}

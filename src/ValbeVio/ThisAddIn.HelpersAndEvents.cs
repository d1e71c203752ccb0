using System;
using System.Linq;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;
using AddinRibbon;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Microsoft.Office.Tools;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using System.Collections.Concurrent;

namespace ValbeVio
{
    public partial class ThisAddIn : IAlvavexPdfBrewerAddIn, IExcelAddIn, IEInvoiceAddIn
    {
        public class EInvoicePaneHelper
        {
            public bool FirstTime;
            public bool InvoiceReady;
            public bool ReportingErrors;
            public bool WizardError;
            public bool SelectionResizing;
            public string InvoicePDFPaths;
            public EInvoiceFormat Format;
            public EInvoiceWizard Wizard;
            public CustomTaskPane Pane;
            public Excel.Workbook Workbook;

            /// <summary>
            /// A fresh window entry starts with no PDF paths and not ready, so the ribbon's invoice
            /// button begins in the not-ready state.
            /// </summary>
            public EInvoicePaneHelper()
            {
                InvoicePDFPaths = "";
                InvoiceReady = false;
            }
        }

        public class ExportAreaHelper
        {
            public Excel.Range ExportAreaSelection;

            public ExportAreaHelper()
            {
                // Null means nothing is marked yet; SelectionChange relies on this to start the
                // area from the first selection instead of a union.
                ExportAreaSelection = null;
            }
        }

        public class SheetPageSetup
        {
            public bool centeredH;
            public bool centeredV;
            public int zoom;
            public int fitToPagesWide;
            public int fitToPagesTall;
            public XlPaperSize paperSize;
            public double topMargin;
            public double leftMargin;
            public double rightMargin;
            public double bottomMargin;
            public double headerMargin;
            public double footerMargin;
        }

        public class FormulaCellCoord
        {
            public double x;
            public double y;
            public double width;
            public double height;
        }

        public class FlagsHelper
        {
            public SheetBookMenu selectionToBeConverted;
            public bool formulaCellsMarkUpChecked;
            public bool pageBreaksAndPrintAreaCase;
            public bool sheetAsOnePage;
        }

        public class FormulasHelper
        {
            public System.Collections.Generic.List<FormulaHelper> formulasList;
            public SpecialCell special;
        }

        public class FormulaHelper
        {
            public string address;
            public string formula;
            public FormulaCellCoord coord;
        }

        public class SpecialCell
        {
            public string address;
            public string backgroundColor;
            public FormulaCellCoord coord;
        }

        /// <summary>
        /// Runs on SheetActivate while an export area is being painted. When SelectionEvent is
        /// null, it only unhooks itself from the active workbook's SheetActivate.
        /// </summary>
        private void AbortPaintingWhenChangeSheet(object sh) 
        {
            if (SelectionEvent != null)
            {
                if (CancelSelectionEvent != null)
                    CancelSelectionEvent();

                // Hotfix for a problem with Excel 2010 : put SelectionEvent back on SelectionChange for next time

                // Warning : "If you handle events from the Application object, you must use the ComAwareEventInfo class to call AddEventHandler. The earlier versions of the Microsoft development environment hide a 
                //            number of Microsoft Excel Application object event handlers from the user; however, all Excel event handlers are available beginning in Visual Studio 2005 and Visual Studio 2010."

                //http://msdn.microsoft.com/en-us/library/microsoft.office.interop.excel._application.sheetselectionchange.aspx
                //http://msdn.microsoft.com/en-us/library/microsoft.office.interop.excel.application_events_sheetselectionchangeeventhandler.aspx
                DocEvents_SelectionChangeEventHandler saveCSC = SelectionEvent;
                // The saved handler is attached to whichever sheet is active now, so once the
                // sheet has switched it will fire on the new sheet; selecting cells there keeps
                // adding to the export area.
                dynamic actSheet = Application.ActiveSheet;

                // Now we must put back the handler (else we won't be able to edit our PrintAreas)
                actSheet.SelectionChange += saveCSC;
            }

            // finally the AbortPaintingWhenChangeSheet MUST be disposed, because it should run only when the user switch sheet !
            new System.Runtime.InteropServices.ComAwareEventInfo(typeof(Excel.WorkbookEvents_Event), "SheetActivate").RemoveEventHandler(Application.ActiveWorkbook, new Excel.WorkbookEvents_SheetActivateEventHandler(AbortPaintingWhenChangeSheet));
        }

        private void SetInvoiceReadinessStatus(bool ProgressCompleted)
        {
            // Entries are keyed by the active window's Hwnd, so each Excel window keeps its own
            // invoice readiness; if the window has no entry, nothing is changed.
            EInvoicePaneHelper paneHelper;
            // This should never return false
            if (EInvoicePaneCache.TryGetValue(Application.ActiveWindow.Hwnd, out paneHelper))
            {
                // Add: we check if there was an update compared to the saved state in the cache
                if (ProgressCompleted != paneHelper.InvoiceReady)
                {
                    //setting value
                    paneHelper.InvoiceReady = ProgressCompleted;
                    //refreshing Excel Ribbon elements
                    Ribbon.InvalidateEInvoiceCreationButton();
                }
                else
                {
                    // The value is unchanged here, so the ribbon is not invalidated; only a real
                    // change triggers InvalidateEInvoiceCreationButton.
                    paneHelper.InvoiceReady = ProgressCompleted;
                }
            }
        }

        private void SetTaskPaneState(bool State)
        {
            // Visibility is applied only through SetEInvoicePaneVisibility.
            SetEInvoicePaneVisibility(State);
        }

        private void RelayPaneOpenCommand(object s, EventArgs e)
        {
            // Does nothing when no ribbon handler is subscribed.
            if (RibbonEInvoicePaneHandler != null)
            {
                RibbonEInvoicePaneHandler();
            }
        }

        private void CustomTaskPane_VisibleChanged(object s, EventArgs e)
        {
            // Note: we need to test if it's not our intended active window, because pane is shared between Excel windows

            CustomTaskPane customVSTOPane = s as CustomTaskPane;
            // A pane that turns visible or hidden while a window other than ActiveWindowHandle is
            // active gets disposed, so only the pane of the intended window survives.
            if (customVSTOPane != null && Application.ActiveWindow.Hwnd != ActiveWindowHandle)
            {
                customVSTOPane.Dispose();
                QuickLogger.LogWarning("A rogue CustomTaskPane was detected and closed");
            }
        }

        private void SelectionChange(Excel.Range Sel)
        {
            // We maintain an up-to-date printing area selection, so that we can have a proper styling of the background selection (which aspect is similar to copying a region of cells in Excel)
            ExportAreaHelper exportAreaHelper;
            // Each new selection is merged with Union into the stored area; the first selection
            // (null area) is taken as it is. Without an entry for this window the selection is
            // ignored.
            if (ExportAreaCache.TryGetValue(Application.ActiveWindow.Hwnd, out exportAreaHelper))
            {
                exportAreaHelper.ExportAreaSelection = (exportAreaHelper.ExportAreaSelection == null) ? Sel : Application.Union(exportAreaHelper.ExportAreaSelection, Sel);
                //www.stackoverflow.com/a/35580358/3411533
                Application.ActiveSheet.Cells(Sel.Row, Sel.Column).Select();
            }

            // The export-area handler is detached after a single selection, so every mark needs
            // the handler attached again; the local copy makes removal go through the same
            // delegate value.
            DocEvents_SelectionChangeEventHandler exportAreaHandler = ExportAreaSelectionEvent;
            dynamic actSheet = Application.ActiveSheet;
            actSheet.SelectionChange -= exportAreaHandler;
        }

        private void Application_WorkbookOpen(Excel.Workbook wb)
        {
            ShowNews();
        }

        private void Application_NewWorkbook(Excel.Workbook wb)
        {
            ShowNews();
        }

        /// <summary>
        /// Waits 250 ms, then builds the window through Dispatcher.Invoke so the WPF window is
        /// created on the dispatcher's thread rather than the calling one.
        /// </summary>
        private void NewsWindow()
        {
            //shows non-modal Excel Window
            Thread.Sleep(250);
            //working around threads issues
            Dispatcher.Invoke(() =>
            {
                NewsWindow newsWindow = new NewsWindow(Ribbon.Manager);
                //removes Excel palette when all modeless are closed
                newsWindow.Closing += Window_Closing;
                //centering
                newsWindow.CenterOnOwner((IntPtr)Application.ActiveWindow.Hwnd,
                    Application.ActiveWindow.WindowState == Excel.XlWindowState.xlMaximized);

                newsWindow.Show();
            });
        }

        /// <summary>
        /// Same as NewsWindow, but without the delay or the dispatcher, so it must be called on the
        /// thread that owns the WPF objects.
        /// </summary>
        private void NewsWindowInvalidate()
        {
            NewsWindow newsWindow = new NewsWindow(Ribbon.Manager);
            newsWindow.Closing += Window_Closing;
            newsWindow.CenterOnOwner((IntPtr)Application.ActiveWindow.Hwnd,
                Application.ActiveWindow.WindowState == Excel.XlWindowState.xlMaximized);

            newsWindow.Show();
        }

        /// <summary>
        /// Modal; blocks until the user closes the dialog.
        /// </summary>
        private void ApplicationExportErrorEmptySheet()
        {
            CustomizedErrorMsgBox customizedError = new CustomizedErrorMsgBox(Ribbon.Manager.GetString("ExcelExportErrorEmptySheet"));
            customizedError.CenterOnOwner((IntPtr)Application.ActiveWindow.Hwnd,
                        Application.ActiveWindow.WindowState == Excel.XlWindowState.xlMaximized);

            customizedError.ShowDialog();
        }

        private void ApplicationErrorInvoiceCreation()
        {
            CustomizedErrorMsgBox customizedError = new CustomizedErrorMsgBox(Ribbon.Manager.GetString("ExcelEInvoiceErrorInvoiceCreation"), Ribbon.Manager);
            customizedError.CenterOnOwner((IntPtr)Application.ActiveWindow.Hwnd,
                        Application.ActiveWindow.WindowState == Excel.XlWindowState.xlMaximized);
            customizedError.ShowDialog();
        }

        private void ApplicationErrorCellEditing()
        {
            CustomizedErrorMsgBox customizedError = new CustomizedErrorMsgBox(Ribbon.Manager.GetString("ExcelExportErrorCellEditing"), Ribbon.Manager);
            customizedError.CenterOnOwner((IntPtr)Application.ActiveWindow.Hwnd,
                        Application.ActiveWindow.WindowState == Excel.XlWindowState.xlMaximized);
            customizedError.ShowDialog();
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        internal void InternalStartup()
        {
            base.Startup += new EventHandler(ThisAddIn_Startup);
            base.Shutdown += new EventHandler(ThisAddIn_Shutdown);
        }
        #endregion
    }
}

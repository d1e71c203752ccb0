/*
 * Builds and drives one e-invoice wizard task pane per Excel window, keyed by that window's handle
 * in EInvoicePaneCache. SetupEInvoicesPane creates the wizard and its hidden pane, wires the
 * visibility handlers and stores an EInvoicePaneHelper for the active window. The other methods
 * look up the active window's helper and use its flags: FirstTime defers applying the stored
 * format until the first toggle, and ReportingErrors blocks toggling while the wizard shows
 * errors. Each lookup that finds no helper logs an error; only GetCurrentEInvoiceFormat and
 * GetEInvoicePaneVisibility return a fallback instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using Excel = Microsoft.Office.Interop.Excel;
using AddinRibbon;
using SimpleJSON;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using System.Drawing;
using Microsoft.Win32;
using Microsoft.Office.Tools;
using Microsoft.Office.Interop.Excel;

namespace ValbeVio
{
    public partial class ThisAddIn : IAlvavexPdfBrewerAddIn, IExcelAddIn, IEInvoiceAddIn
    {
        public void SetupEInvoicesPane(Excel.Workbook Wb)
        {
            
            // If this is the first time pane is requested for current window instance, the ActiveWindowHandle will also be never set and wwill be equal to 0.
            // ActiveWindowHandle will be automatically set when the pane is made visible instance to the window instance(on window activation).
            int ActiveWindowHandle = 0;
            // Picks the wizard background: light grey when the Excel version string starts with
            // "16", near-white otherwise.
            System.Drawing.Color color = Application.Version.StartsWith("16") ? System.Drawing.Color.FromArgb(230, 230, 230) : System.Drawing.Color.FromArgb(254, 254, 254);
            var wizard = new EInvoiceWizard((IntPtr)Globals.ThisAddIn.Application.ActiveWindow.Hwnd,
                                            OfficeApplication.Excel,
                                            color,
                                            Ribbon.Manager,
                                            Culture, 
                                            (excel, wb, sh, i, color1, totalSum, errorHit) => { excel.PaintItem(wb, sh, i, color1, totalSum, errorHit); },
                                            (start, end) => {
                                                // The wizard's paired-callback hook. Both null does
                                                // nothing. With only start, the action runs and
                                                // screen updating is switched off. With only end,
                                                // the action runs and updating is switched back on.
                                                // With both, start runs, then end, so updating
                                                // finishes on.
                                                if (start == null && end == null) return;
                                                if (start != null) { start(); Globals.ThisAddIn.Application.ScreenUpdating = false; }
                                                if (end != null) { end(); Globals.ThisAddIn.Application.ScreenUpdating = true;}
                                                },
                                            (on) => { Globals.ThisAddIn.Application.ScreenUpdating = on; }
                                            );
            
            // Each pane is bound to the currently active window, which is why the helper is cached
            // under that window's handle.
            var pane = Globals.ThisAddIn.CustomTaskPanes.Add(wizard, Ribbon.Manager.GetString("EInvoiceWizardTitle"), Globals.ThisAddIn.Application.ActiveWindow);
            pane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionLeft;
            // The pane starts hidden, so no VisibleChanged handler runs until it is first toggled.
            pane.Visible = false;
            pane.Width = 383;
            pane.VisibleChanged += RelayPaneOpenCommand;
            wizard.ProgressChanged += SetInvoiceReadinessStatus;
            // Scanning happens on every VisibleChanged that leaves the pane visible, so every
            // reopen re-reads the sheet, not just the first.
            pane.VisibleChanged += (sender, e) => { if (pane.Visible) wizard.Scan(); };
            // The lambda captures the variable, not its current value, so when the event fires it
            // reads whatever handle was last assigned (just below, or when the pane is shown),
            // not the 0 it holds here.
            pane.VisibleChanged += (sender, e) => { EInvoicePaneCache[ActiveWindowHandle].WizardError = false; };
            // Assigned before the cache entry is written and before the pane can become visible,
            // so the handlers above and the cache key below agree on the handle.
            ActiveWindowHandle = Globals.ThisAddIn.Application.ActiveWindow.Hwnd;
            // Handlers fire in subscription order, so this and the WizardError reset run before
            // the handler below re-reads the window handle; they clear flags for the handle
            // assigned earlier.
            pane.VisibleChanged += (sender, e) => { EInvoicePaneCache[ActiveWindowHandle].SelectionResizing = false; };
            pane.VisibleChanged += (sender, e) =>
            {
                if (pane.Visible)
                {
                    ActiveWindowHandle = Globals.ThisAddIn.Application.ActiveWindow.Hwnd;
                }
            };

            // Stored under the handle of the window that was active when the pane was created; a
            // second call for the same window replaces the entry.
            EInvoicePaneCache[ActiveWindowHandle] = new EInvoicePaneHelper
            {
                FirstTime = true,
                InvoiceReady = false,
                ReportingErrors = false,
                Format = SettingsReader.Instance.InvoiceType,
                Wizard = wizard,
                Pane = pane,
                Workbook = Globals.ThisAddIn.Application.ActiveWorkbook
            };
        }
        public void ToggleEInvoicePaneView()
        {
            if (EInvoicePaneCache.TryGetValue(Globals.ThisAddIn.Application.ActiveWindow.Hwnd, out EInvoicePaneHelper Info))
            {
                // While errors are being reported the pane cannot be toggled; ReportEInvoiceErrors
                // and StopEInvoiceWorkflow clear this flag.
                if (Info.ReportingErrors)
                {
                    return;
                }
                // The stored format is applied on the first toggle only. If applying throws,
                // FirstTime stays true and the pane does not change, so the next toggle tries
                // again.
                if (Info.FirstTime)
                {
                    try
                    {
                        SetCurrentEInvoiceFormat(Info.Format, 
                                                 Globals.ThisAddIn.Application.ActiveWindow.Hwnd,
                                                 Globals.ThisAddIn.Application.ActiveWorkbook.Name,
                                                 (string)Globals.ThisAddIn.Application.ActiveSheet.Name);
                        Info.FirstTime = false;
                    }
                    catch (InvalidOperationException exx)
                    {
                        throw exx;
                    }
                }
                // For example, on a first toggle of a hidden pane the format is applied, FirstTime
                // becomes false, the pane turns visible and its VisibleChanged handlers start a
                // scan.
                Info.Pane.Visible = !Info.Pane.Visible;


            }
            else
            {
                QuickLogger.LogError($"Cannot toggle pane view for a window instance: {Globals.ThisAddIn.Application.ActiveWindow.Hwnd}");
            }
        }
        public void SetEInvoicePaneVisibility(bool State)
        {
            if (EInvoicePaneCache.TryGetValue(Globals.ThisAddIn.Application.ActiveWindow.Hwnd, out EInvoicePaneHelper Info))
            {
         
                // The pane is assigned only when the requested state differs from the current one.
                if (Info.Pane.Visible != State)
                {
                    Info.Pane.Visible = State;
                }
                // Runs whenever the pane ends up hidden, even if it already was: the selection
                // handler is detached from the active sheet and any pending selection work is
                // cancelled.
                if (!Info.Pane.Visible)
                {
                    if (SelectionEvent != null)
                    {
                        Globals.ThisAddIn.Application.ActiveSheet.SelectionChange -= SelectionEvent;
                    }
                    CancelSelectionEvent?.Invoke();
                }
            }
            else
            {
                QuickLogger.LogError($"Cannot set einvoice pane visibility for a window instance: {Globals.ThisAddIn.Application.ActiveWindow.Hwnd}");
            }
        }
        public bool GetEInvoicePaneVisibility()
        {
            // In protected view there is no usable window handle, so false is returned without a
            // cache lookup.
            if (!IsProtectedView())
            {
                if (EInvoicePaneCache.TryGetValue(Globals.ThisAddIn.Application.ActiveWindow.Hwnd, out EInvoicePaneHelper Info))
                {
                    return Info.Pane.Visible;
                }
                QuickLogger.LogError($"Cannot get einvoice pane visibility state for a window instance: {Globals.ThisAddIn.Application.ActiveWindow.Hwnd}");
                return false;
            }
            QuickLogger.LogError($"Cannot get einvoice pane visibility state. There is no window instance.");
            return false;
        }
        public void SetEInvoicePaneListener(Action Handler)
        {
            // Only one listener is kept; a later call replaces the earlier handler.
            RibbonEInvoicePaneHandler = Handler;
        }
        public void ReportEInvoiceErrors(Action ReAttempt, SimpleJSON.JSONArray Array)
        {
            if (EInvoicePaneCache.TryGetValue(Globals.ThisAddIn.Application.ActiveWindow.Hwnd, out EInvoicePaneHelper Helper))
            {
                // Set before dispatching, so a toggle that arrives meanwhile is already refused.
                Helper.ReportingErrors = true;
                Dispatcher.Invoke(() =>
                {
                    // Invalidating makes the ribbon re-query its controls so they reflect
                    // ReportingErrors.
                    Ribbon.InvalidateAll();
                    // The second callback runs when error reporting ends, clearing the flag and
                    // refreshing the ribbon again on the dispatcher.
                    Helper.Wizard.ReportEInvoiceErrors(ReAttempt, () => {
                        Helper.ReportingErrors = false;
                        Dispatcher.Invoke(() => { Ribbon.InvalidateAll(); });
                    }, Array);
                });
            }
            else
            {
                QuickLogger.LogError($"Cannot report einvoice errors for a window instance: {Globals.ThisAddIn.Application.ActiveWindow.Hwnd}");
            }
        }
        public void StopEInvoiceWorkflow()
        {
            if (EInvoicePaneCache.TryGetValue(Globals.ThisAddIn.Application.ActiveWindow.Hwnd, out EInvoicePaneHelper Helper))
            {
                if (Helper.Pane.Visible)
                {
                    Helper.Pane.Visible = false;        
                }
                // Clears a blocked error state even when the pane was already hidden, so toggling
                // works again.
                Helper.ReportingErrors = false;
                Ribbon.InvalidateAll();
            }
            else
            {
                QuickLogger.LogError($"Cannot stop einvoice workflow for a window instance: {Globals.ThisAddIn.Application.ActiveWindow.Hwnd}");
            }
        }
        public EInvoiceFormat GetCurrentEInvoiceFormat()
        {
            if (EInvoicePaneCache.TryGetValue(Globals.ThisAddIn.Application.ActiveWindow.Hwnd, out EInvoicePaneHelper Helper))
            {
                return Helper.Format;
            }
            
            // Windows without a pane fall back to the format from the settings.
            return SettingsReader.Instance.InvoiceType;
        }
        public void SetCurrentEInvoiceFormat(EInvoiceFormat Format, int Hwnd, string wb, string shName)
        {
            Excel.Worksheet sh;
            // Passing 0 means the active window and its active sheet are used, and wb and shName
            // are ignored; otherwise the workbook and sheet are looked up by name.
            if (Hwnd == 0)
            {
                Hwnd = Globals.ThisAddIn.Application.ActiveWindow.Hwnd;
                sh = Globals.ThisAddIn.Application.ActiveWorkbook.ActiveSheet;
            }
            else
            {
                sh = Globals.ThisAddIn.Application.Workbooks[wb].Worksheets[shName];
            }
            if (EInvoicePaneCache.TryGetValue(Hwnd, out EInvoicePaneHelper Helper))
            {
                try
                {
                    // The format is stored before the wizard is switched, so it is already changed
                    // if ChangeEInvoice throws.
                    Helper.Format = Format;
                    Helper.Wizard.ChangeEInvoice(Format, ItemList =>
                    {
                        // Items are applied in ascending key order, each setting its row's
                        // visibility on its own sheet.
                        foreach (KeyValuePair<int, EInvoiceItem> kv in ItemList.OrderBy(kvp => kvp.Key))
                            SetRowVisibility(null, kv.Value.Sheet, kv.Value.RowNumber, kv.Value.Visibility);
                    });
                    Ribbon.InvalidateAll();
                }
                catch (COMException ve)
                {
                    QuickLogger.LogError($"Exception loading E-invoices Wizard: {ve}");
                    Dispatcher.Invoke(() => CancelSelectionEvent?.Invoke());
                    throw new InvalidOperationException(Ribbon.Manager.GetString("ExcelEInvoicePaneErrorCellEditing"));
                }
            }
            else
            {
                QuickLogger.LogError($"Cannot set einvoice format for a window instance: {Hwnd}");
            }
        }
    }
}

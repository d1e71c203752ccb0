using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinRibbon
{
    /// <summary>Paints the selected cells of an item with its colour: the add-in, workbook, sheet, item, colour, the items completed so far, and whether errors are shown.</summary>
    public delegate void PaintItemCallback(IEInvoiceAddIn Excel, Excel.Workbook Workbook, Excel.Worksheet Sheet, EInvoiceItem Item, int Color, double TotalSum, bool ErrorHit);

    /// <summary>
    /// The e-invoice pane: the chosen format's items, a button each that paints the selected cells
    /// in the item's colour, the progress of the colour scan, and the errors of a failed e-invoice
    /// with a retry. It reaches the add-in through the ribbon that the add-in created.
    /// </summary>
    public class EInvoiceWizard : UserControl
    {
        private readonly ResourceManager manager;
        private readonly PaintItemCallback paint;
        private readonly Action<Action, Action> screenUpdatingAround;
        private readonly Action<bool> screenUpdating;
        private readonly FlowLayoutPanel itemPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
        private readonly Label progress = new Label { Dock = DockStyle.Top, AutoSize = true };
        private readonly ListBox errorList = new ListBox { Dock = DockStyle.Bottom, Height = 80, Visible = false };
        private readonly Button retry = new Button { Dock = DockStyle.Bottom, Visible = false };
        private Action retryAction;

        public EInvoiceWizard(IntPtr Window, OfficeApplication Application, Color BackgroundColor, ResourceManager Manager, CultureInfo Culture,
            PaintItemCallback Paint, Action<Action, Action> ScreenUpdatingAround, Action<bool> ScreenUpdating)
        {
            manager = Manager;
            paint = Paint;
            screenUpdatingAround = ScreenUpdatingAround;
            screenUpdating = ScreenUpdating;
            BackColor = BackgroundColor;
            retry.Text = Manager.GetString("Retry", Culture);
            retry.Click += (s, e) => retryAction?.Invoke();
            var close = new Button { Dock = DockStyle.Bottom, Text = Manager.GetString("Close", Culture) };
            close.Click += (s, e) => Ribbon.CurrentAddIn.SetEInvoicePaneVisibility(false);
            Controls.Add(itemPanel);
            Controls.Add(progress);
            Controls.Add(errorList);
            Controls.Add(retry);
            Controls.Add(close);
        }

        /// <summary>The format applied, none before the pane is first shown or a format is chosen.</summary>
        public EInvoiceFormat? Format { get; private set; }

        /// <summary>Every item of every format, keyed by its row.</summary>
        public Dictionary<int, EInvoiceItem> Items { get; } = LoadItems();

        /// <summary>The current format's items, keyed by colour, as the colour scan takes them.</summary>
        public Dictionary<int, EInvoiceItem> ColorMap { get; private set; } = new Dictionary<int, EInvoiceItem>();

        /// <summary>Raised after each scan: whether every item of the format is completed.</summary>
        public event Action<bool> ProgressChanged;

        /// <summary>
        /// The data file's items: "name;RRGGBB;sheet;row;formats", formats a comma list or "all".
        /// </summary>
        private static Dictionary<int, EInvoiceItem> LoadItems()
        {
            var items = new Dictionary<int, EInvoiceItem>();
            using (var reader = new StreamReader(typeof(EInvoiceWizard).Assembly.GetManifestResourceStream("AddinRibbon.EInvoiceItems.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                    var f = line.Split(';');
                    int rgb = int.Parse(f[1], NumberStyles.HexNumber);
                    items[int.Parse(f[3])] = new EInvoiceItem
                    {
                        Name = f[0],
                        BGR24 = (rgb & 0xFF) << 16 | (rgb & 0xFF00) | (rgb >> 16 & 0xFF),
                        Sheet = f[2],
                        RowNumber = int.Parse(f[3]),
                        Formats = f[4]
                    };
                }
            }
            return items;
        }

        /// <summary>Shows the format's items, hands every item to ItemsLoaded (visible or not), then scans.</summary>
        public void ChangeEInvoice(EInvoiceFormat Format, Action<Dictionary<int, EInvoiceItem>> ItemsLoaded)
        {
            this.Format = Format;
            foreach (var item in Items.Values)
            {
                item.Visibility = item.Formats == "all" || item.Formats.Split(',').Contains(Format.ToString());
            }
            ColorMap = Items.Values.Where(i => i.Visibility).ToDictionary(i => i.BGR24);
            ItemsLoaded(Items);
            itemPanel.Controls.Clear();
            foreach (var item in ColorMap.Values)
            {
                var button = new Button { Text = item.Name, BackColor = ColorTranslator.FromOle(item.BGR24), Width = 300, Tag = item };
                button.Click += (s, e) => Paint((EInvoiceItem)((Button)s).Tag);
                itemPanel.Controls.Add(button);
            }
            Scan();
        }

        private void Paint(EInvoiceItem Item)
        {
            var excel = ((IExcelAddIn)Ribbon.CurrentAddIn).ExcelApplication;
            screenUpdating(false);
            paint((IEInvoiceAddIn)Ribbon.CurrentAddIn, excel.ActiveWorkbook, (Excel.Worksheet)excel.ActiveSheet, Item, Item.BGR24, ColorMap.Values.Count(i => i.Completed), errorList.Visible);
            screenUpdating(true);
            Scan();
        }

        /// <summary>The colour scan of every sheet: marks the items found completed and reports the progress.</summary>
        public void Scan()
        {
            var excel = ((IExcelAddIn)Ribbon.CurrentAddIn).ExcelApplication;
            screenUpdatingAround(() => { foreach (var item in ColorMap.Values) item.Completed = false; }, null);
            foreach (Excel.Worksheet sheet in excel.ActiveWorkbook.Worksheets)
            {
                ((IEInvoiceAddIn)Ribbon.CurrentAddIn).EinvoiceProcessColors(sheet, ColorMap);
            }
            screenUpdatingAround(null, () =>
            {
                foreach (Button button in itemPanel.Controls) button.Text = ((EInvoiceItem)button.Tag).Name + (((EInvoiceItem)button.Tag).Completed ? " \u2713" : "");
                progress.Text = $"{ColorMap.Values.Count(i => i.Completed)} / {ColorMap.Count}";
            });
            ProgressChanged?.Invoke(ColorMap.Count > 0 && ColorMap.Values.All(i => i.Completed));
        }

        /// <summary>Lists the errors with a retry: Done, then ReAttempt, when the user retries.</summary>
        public void ReportEInvoiceErrors(Action ReAttempt, Action Done, SimpleJSON.JSONArray Errors)
        {
            errorList.Items.Clear();
            foreach (var error in Errors.Children)
            {
                errorList.Items.Add(error["Item"] + ": " + error["Message"]);
            }
            errorList.Visible = retry.Visible = true;
            retryAction = () =>
            {
                errorList.Visible = retry.Visible = false;
                retryAction = null;
                Done();
                ReAttempt();
            };
        }

        /// <summary>Stops painting: the paint callback without an item.</summary>
        public void Cancel()
        {
            paint((IEInvoiceAddIn)Ribbon.CurrentAddIn, null, null, null, 0, 0, false);
        }

        public override string ToString()
        {
            var items = string.Join(", ", ColorMap.Values.Select(i => $"{i.Name} #{i.BGR24 & 0xFF:X2}{i.BGR24 >> 8 & 0xFF:X2}{i.BGR24 >> 16 & 0xFF:X2}{(i.Completed ? " done" : "")}"));
            var errors = errorList.Visible ? "; errors: " + string.Join("; ", errorList.Items.Cast<string>()) + " [" + retry.Text + "]" : "";
            return $"{Format?.ToString() ?? "no format yet"}: {items}; {ColorMap.Values.Count(i => i.Completed)} / {ColorMap.Count}{errors}";
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.Windows.Forms;

namespace AddinRibbon
{
    /// <summary>Paints the selected cells of an item with its colour: the add-in, workbook, sheet, item, colour, the sum so far, and whether an error was hit.</summary>
    public delegate void PaintItemCallback(dynamic Excel, dynamic Workbook, dynamic Sheet, EInvoiceItem Item, int Color, double TotalSum, bool ErrorHit);

    /// <summary>The e-invoice pane: the chosen format's items, each painted onto the sheet in its colour.</summary>
    public class EInvoiceWizard : UserControl
    {
        private readonly IntPtr window;
        private readonly ResourceManager manager;
        private readonly CultureInfo culture;
        private readonly PaintItemCallback paint;
        private readonly Action<Action, Action> screenUpdatingAround;
        private readonly Action<bool> screenUpdating;

        public EInvoiceWizard(IntPtr Window, OfficeApplication Application, Color BackgroundColor, ResourceManager Manager, CultureInfo Culture,
            PaintItemCallback Paint, Action<Action, Action> ScreenUpdatingAround, Action<bool> ScreenUpdating)
        {
            window = Window;
            manager = Manager;
            culture = Culture;
            paint = Paint;
            screenUpdatingAround = ScreenUpdatingAround;
            screenUpdating = ScreenUpdating;
            BackColor = BackgroundColor;
        }

        public EInvoiceFormat Format { get; private set; }
        public Dictionary<int, EInvoiceItem> Items { get; private set; } = new Dictionary<int, EInvoiceItem>();

        public void ChangeEInvoice(EInvoiceFormat Format, Action<Dictionary<int, EInvoiceItem>> ItemsLoaded)
        {
            this.Format = Format;
            ItemsLoaded(Items);
        }

        public void ReportEInvoiceErrors(Action ReAttempt, Action Done, SimpleJSON.JSONArray Errors)
        {
            Done();
        }

        public void Cancel()
        {
        }
    }
}

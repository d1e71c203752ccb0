/*
 * Declares the two calls an add-in offers for e-invoices: scanning a worksheet's colours against
 * an item map, and painting one item onto a sheet.
 */
using System.Collections.Generic;
using Microsoft.Office;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using System.Windows.Controls;
using System.Windows;

namespace AddinRibbon
{
    public interface IEInvoiceAddIn
    {
        void EinvoiceProcessColors(Excel.Worksheet sh, Dictionary<int, EInvoiceItem> ColorMap);

        void PaintItem(Excel.Workbook Wb, Excel.Worksheet Sh, EInvoiceItem Item, int Color, double TotalSum, bool ErrorHit);
    }
}

/*
 * Marks e-invoice items as completed according to the font colours found in a range of Excel
 * cells, and shows a localized error dialog for cell editing. MapElementByHexColor walks the cells
 * and their text parts, tracking one previous colour. Each time the colour changes, it passes the
 * colour just left to SetCompletedEInvoice. SetCompletedEInvoice acts only on colours found in
 * ColorMap.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Resources;
using AddinRibbon;


namespace ValbeVio

{
    public partial class ThisAddIn : IAlvavexPdfBrewerAddIn, IExcelAddIn, IEInvoiceAddIn
    {
        //EInvoice specific region

        private void ShowCellEditingError()
        {
            // The message and the dialog both draw on Ribbon.Manager for localized text.
            CustomizedErrorMsgBox ErrorBox = new CustomizedErrorMsgBox(Ribbon.Manager.GetString("ExcelEInvoicePaneErrorCellEditing"), Ribbon.Manager);
            // Centres the dialog on Excel's active window, and passes along whether that window is
            // maximized.
            RibbonUtils.CenterOnOwner(ErrorBox, (IntPtr)Application.ActiveWindow.Hwnd, Application.ActiveWindow.WindowState == XlWindowState.xlMaximized);
            ErrorBox.ShowDialog();
        }

        public void SetCompletedEInvoice(int Color)
        {
            // Colours missing from ColorMap, such as the initial -1, are silently ignored.
            if (ColorMap.TryGetValue(Color, out EInvoiceItem InvoiceItem))
            {
                InvoiceItem.Completed = true;
                // The closure keeps the colour the item was completed with, so HasChanges turns
                // true once the item's BGR24 no longer equals it.
                InvoiceItem.HasChanges = () =>
                {
                    if (Color != Convert.ToInt64(
                        InvoiceItem.BGR24)) return true;
                    return false;
                };
            }
        }
        public void MapElementByHexColor(Range CellsSequence)
        {
            XlRgbColor OldHexColor = (XlRgbColor)(-1);
            foreach (Range Cell in CellsSequence)
            {
                // Empty cells are skipped, so they neither end nor start a colour run.
                if (!string.IsNullOrEmpty(Cell.Text))
                {
                    // Font.Color is DBNull when the cell mixes colours; the else branch then reads
                    // each text part's own colour.
                    if (!Convert.IsDBNull(Cell.Font.Color))
                    {
                        // The colour held before a change is passed on, so each run of one colour
                        // is mapped once; -1 stands for no colour seen yet.
                        if (Cell.Font.Color != Convert.ToInt64(OldHexColor))
                        {
                            SetCompletedEInvoice((int)OldHexColor);
                            OldHexColor = (XlRgbColor)Cell.Font.Color;
                        }
                    }
                    else
                    {
                        // Splitting "AB-CD" gives "AB" and "CD"; RemoveEmptyEntries drops the
                        // empty parts between adjacent separators.
                        string[] Parts =
                        Cell.Text.Split(new char[] { '*', '.', '/', '(', ')', '{', '}', '[', ']', ' ', '-', '_' },
                                StringSplitOptions.RemoveEmptyEntries);
                        int searchFrom = 0;
                        int pos = 0;
                        foreach (string Element in Parts)
                        {
                            // The search starts at searchFrom, the end of the previous part found;
                            // Characters is 1-based, hence the +1.
                            pos = Cell.Text.IndexOf(Element, searchFrom) + 1;
                            if (!Convert.IsDBNull(Cell.Characters[pos, Element.Length].Font.Color))
                            {
                                double Curr = Cell.Characters[pos, Element.Length].Font.Color;
                                if ((int)Curr != (int)OldHexColor)
                                {
                                    SetCompletedEInvoice((int)OldHexColor);
                                    OldHexColor = (XlRgbColor)(int)Curr;
                                }
                            }
                            // For "AB-CD", "AB" sets searchFrom to 2, so "CD" is found at index 3
                            // and read at pos 4.
                            searchFrom = pos - 1 + Element.Length;
                        }
                    }
                }
            }

            // Closes the final run; if no colour was read, -1 is passed and nothing changes.
            SetCompletedEInvoice((int)OldHexColor);
        }
    }
}

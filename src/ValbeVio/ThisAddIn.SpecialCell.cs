/*
 * Marks one cell just past a worksheet's used area and records it in a shared cache. It finds the
 * last used row and column, fills the cell diagonally beyond both with MarkedCellColor, and stores
 * that cell's color, address and position as the sheet's special cell. FormulasCache is keyed
 * first by the active window handle and then by sheet name, and missing levels are created on the
 * way.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing;
using AddinRibbon;
using System.Security.Permissions;
using System.Dynamic;

namespace ValbeVio
{
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase, IAlvavexPdfBrewerAddIn, IExcelAddIn, IEInvoiceAddIn
    {
        public void MarkSpecialCell(string sh)
        {
            // Searching "*" backwards in row order returns the last non-empty cell by rows, or
            // null when the sheet has no content.
            Range last = Application.Sheets[sh].Cells.Find("*", System.Type.Missing, System.Type.Missing, System.Type.Missing, XlSearchOrder.xlByRows, XlSearchDirection.xlPrevious, false, System.Type.Missing, System.Type.Missing);

            // An empty sheet is logged and rejected before any cell is coloured or any cache entry
            // is created.
            if (last == null) { QuickLogger.LogError("Empty sheet. Cannot mark Special Cell"); throw new System.Runtime.InteropServices.COMException(); }
            

             int lastRow = last.Row;
             // The second backwards search runs by columns, so it finds the rightmost used column,
             // which can belong to a different cell than the one found by rows.
             int lastCol = Application.Sheets[sh].Cells.Find("*", System.Type.Missing,
                 System.Type.Missing, System.Type.Missing, XlSearchOrder.xlByColumns, XlSearchDirection.xlPrevious, false,
                 System.Type.Missing, System.Type.Missing).Column;

             // One row below and one column right of the used block, e.g. last row 10 and last
             // column 4 (D) give E11, so the mark never overwrites data.
             Range specialCell = Application.Sheets[sh].Cells[lastRow+1, lastCol+1];

             Dictionary<string, FormulasHelper> workbookData;

            // The workbook entry is looked up by the active window's handle, not by the sheet's
            // own workbook.
            if (FormulasCache.TryGetValue(Application.ActiveWindow.Hwnd, out workbookData))
            {
                // The sheet has no entry yet, so a new one starts with an empty formula list.
                if (!(workbookData.TryGetValue(sh, out var sheetData)))
                {
                    workbookData[sh] = sheetData = new FormulasHelper()
                    {
                        formulasList = new List<FormulaHelper>(),
                        special = new SpecialCell()
                        {
                            coord = new FormulaCellCoord()
                        }
                    };
                    specialCell.Interior.Color = MarkedCellColor;

                    // Builds an HTML-style colour string, e.g. R=255, G=200, B=0 gives "#FFC800".
                    sheetData.special.backgroundColor = "#" + MarkedCellColor.R.ToString("X2") + MarkedCellColor.G.ToString("X2") + MarkedCellColor.B.ToString("X2");

                    // A1-style address with the default absolute markers, e.g. "$E$11".
                    sheetData.special.address = specialCell.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);

                    // Left, Top, Width and Height are in points, measured from the sheet's
                    // top-left corner.
                    sheetData.special.coord.x = specialCell.Left;
                    sheetData.special.coord.y = specialCell.Top;
                    sheetData.special.coord.width = specialCell.Width;
                    sheetData.special.coord.height = specialCell.Height;
                }
                else
                {
                    // The existing entry keeps its formulasList, and only the special cell is
                    // replaced.
                    sheetData.special = new SpecialCell()
                    {
                        coord = new FormulaCellCoord()
                    };
                    specialCell.Interior.Color = MarkedCellColor;
                    sheetData.special.backgroundColor = "#" + MarkedCellColor.R.ToString("X2") + MarkedCellColor.G.ToString("X2") + MarkedCellColor.B.ToString("X2");

                    sheetData.special.address = specialCell.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);

                    sheetData.special.coord.x = specialCell.Left;
                    sheetData.special.coord.y = specialCell.Top;
                    sheetData.special.coord.width = specialCell.Width;
                    sheetData.special.coord.height = specialCell.Height;
                }    
            }
            else
            {
                //Not Found. For Active window
                FormulasCache[Application.ActiveWindow.Hwnd] = new Dictionary<string, FormulasHelper>();

                var sheetData = new FormulasHelper()
                {
                    formulasList = new List<FormulaHelper>(),
                    special = new SpecialCell()
                    {
                        coord = new FormulaCellCoord()
                    }
                };

                specialCell.Interior.Color = MarkedCellColor;

                sheetData.special.backgroundColor = "#" + MarkedCellColor.R.ToString("X2") + MarkedCellColor.G.ToString("X2") + MarkedCellColor.B.ToString("X2");

                sheetData.special.address = specialCell.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);

                sheetData.special.coord.x = specialCell.Left;
                sheetData.special.coord.y = specialCell.Top;
                sheetData.special.coord.width = specialCell.Width;
                sheetData.special.coord.height = specialCell.Height;

                // Add cannot hit a duplicate key here, because the dictionary was created empty
                // just above.
                FormulasCache[Application.ActiveWindow.Hwnd].Add(sh, sheetData);
            }
        }
    }
}

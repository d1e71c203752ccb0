/*
 * Scans one worksheet for font colours and marks each invoice item whose colour key appears as
 * completed. EinvoiceProcessColors builds three local scanners that all feed one lookup,
 * MapProcessColorHex, which matches an OLE colour value against the dictionary keys. Colours are
 * read first from the six header and footer sections, then from every cell between A1 and the last
 * used cell, then from text boxes among the sheet's shapes. The cell and shape scans report
 * colours as runs: a colour is passed on only when a different one follows it or the scan ends.
 */
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using AddinRibbon;
using System.Text.RegularExpressions;
using System.Globalization;

namespace ValbeVio
{
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase, IAlvavexPdfBrewerAddIn, IExcelAddIn, IEInvoiceAddIn
    {

        public void EinvoiceProcessColors( Excel.Worksheet sh, Dictionary<int, EInvoiceItem> ColorMap)
        {
            // The map is stored on the instance before the empty check, so an empty map is still
            // recorded.
            this.ColorMap = ColorMap;
            if (ColorMap.Count == 0)
            {
                //* No Need to process anything!
                return;
            }
            // Colours with no key in the map are ignored; a hit sets Completed and gives
            // HasChanges a closure over the scanned colour. Because the lookup succeeded, that
            // colour equals the key, so with key 255 and a BGR24 of 255 HasChanges returns false.
            Action<int> MapProcessColorHex = (Color) =>
            {
                if (ColorMap.TryGetValue(Color, out EInvoiceItem InvoiceItem))
                {
                    InvoiceItem.Completed = true;
                    InvoiceItem.HasChanges = () => {
                        return (
                            Color != Convert.ToInt64( InvoiceItem.BGR24)
                            );
                    };
                }
            };
            // CellColor lives outside the cell loop, so a run can span cells: three consecutive
            // red cells cause red to be reported once, when the next colour appears or after the
            // last cell.
            Action<Excel.Range> RangeProcessColorHex = (CellsSequence) =>
            {
                // No colour is held at the start (-1 is none), so only colours found are reported.
                Excel.XlRgbColor CellColor= (Excel.XlRgbColor)(-1);
                foreach (Excel.Range Cell in CellsSequence)
                {
                    if (!String.IsNullOrEmpty(Cell.Text))
                    {
                        // A DBNull whole-cell colour means the text mixes colours, so the else
                        // branch reads the colour word by word.
                        if (!Convert.IsDBNull(Cell.Font.Color))
                        {
                            // Font.Color comes back as a double, so it is compared against the
                            // held colour widened to long.
                            if (Cell.Font.Color != Convert.ToInt64(CellColor))
                            {
                                MapProcessColorHex((int)CellColor);
                                CellColor = (Excel.XlRgbColor)Cell.Font.Color;
                            }
                        }
                        else
                        {
                            // Words are the stretches between these separator characters, and the
                            // separators themselves are never colour-checked.
                            var Symbols = new[] { '*', '.', '/', '(', ')', '{', '}', '[', ']', ' ', '-', '_'};
                            string[] Words = Cell.Text.Split(Symbols, StringSplitOptions.RemoveEmptyEntries);
                            var Index = 0;
                            var Start = 0;
                            foreach (string Word in Words)
                            {
                                // Characters is 1-based while IndexOf is 0-based, hence the plus
                                // one; Index moves past each word found, so repeated words map to
                                // later positions.
                                Start = Cell.Text.IndexOf(Word, Index) + 1;
                                if (!Convert.IsDBNull(Cell.Characters[Start, Word.Length].Font.Color))
                                {
                                    double temp = Cell.Characters[Start, Word.Length].Font.Color;
                                    if ((int)temp != (int)CellColor)
                                    {
                                        MapProcessColorHex((int)CellColor);
                                        CellColor = (Excel.XlRgbColor)(int)temp;
                                    }
                                }
                                // Index becomes the 0-based position just past the word; for "ab
                                // cd" the first word gives Start 1 and Index 2, then IndexOf("cd",
                                // 2) is 3, so Start is 4 and Index is 5.
                                Index = Start - 1 + Word.Length;
                            }
                        }
                    }
                }
                // Reports the run still held after the last cell.
                MapProcessColorHex((int)CellColor);
            };
            // Each text box starts its own run from its whole-text colour; shapes of any other
            // type are skipped.
            Action<Excel.Shapes> ShapesProcessColorHex = (Shapes) =>
            {
                foreach (Excel.Shape OfficeShape in Shapes)
                {
                    if (OfficeShape.Type == Office.MsoShapeType.msoTextBox)
                    {
                        Excel.XlRgbColor ShapeFontColor = (Excel.XlRgbColor)OfficeShape.TextFrame.Characters(Type.Missing, Type.Missing).Font.Color;
                        // Any value outside 0 to 16777215 (0xFFFFFF, the largest 24-bit colour) is
                        // treated as mixed text, which is then walked word by word as in the cell
                        // scan.
                        if ((int)ShapeFontColor > 16777215 || (int)ShapeFontColor < 0)
                        {
                            var Symbols = new[] { '*', '.', '/', '(', ')', '{', '}', '[', ']', ' ', '-', '_' };
                            var Words = OfficeShape.TextFrame.Characters(Type.Missing, Type.Missing).Text.Split(Symbols, StringSplitOptions.RemoveEmptyEntries);
                            var Index = 0;
                            var Start = 0;
                            foreach (string Word in Words)
                            {
                                Start = OfficeShape.TextFrame.Characters(Type.Missing, Type.Missing).Text.IndexOf(Word, Index) + 1;
                                if (!Convert.IsDBNull(OfficeShape.TextFrame.Characters(Start, Word.Length).Font.Color))
                                {
                                    double temp = OfficeShape.TextFrame.Characters(Start, Word.Length).Font.Color;
                                    // A negative word colour is skipped and does not end the
                                    // current run.
                                    if (temp >= 0 && (int)temp != (int)ShapeFontColor)
                                    {
                                        MapProcessColorHex((int)ShapeFontColor);
                                        ShapeFontColor = (Excel.XlRgbColor)(int)temp;
                                    }
                                }
                                Index = Start - 1 + Word.Length;
                            }
                            // The last run of the text box is reported here.
                            MapProcessColorHex((int)ShapeFontColor);
                        }
                        else
                        {
                            
                            // Text in a single colour is reported straight away as one run.
                            MapProcessColorHex((int)ShapeFontColor);
                        }
                    }
                }
            };
            // The ^ anchor matches only a colour code that opens the section text, so at most one
            // match is found. "&K00FF00Total" gives "&K00FF00", which FromArgb reads as red 0,
            // green 255 and blue 0; ToOle turns that into 65280.
            var RegExPattern = "^&K[A-Fa-f0-9]{6}";
            var Pattern = new Regex(RegExPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled
            );
            // Each of the six header and footer sections is checked in the same way, and empty
            // sections are skipped.
            if (!String.IsNullOrEmpty(sh.PageSetup.LeftHeader))
            {
                var ColorMatches = Pattern.Matches(sh.PageSetup.LeftHeader);
                if (ColorMatches.Count == 1)
                {
                    // Substring(2) drops "&K"; the code is RRGGBB, so "&KFF0000" (red) becomes
                    // the OLE colour 255, as cells report it.
                    MapProcessColorHex(System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(int.Parse(ColorMatches[0].ToString().Substring(2), NumberStyles.HexNumber))));
                }
            }
            if (!String.IsNullOrEmpty(sh.PageSetup.CenterHeader))
            {
                var ColorMatches =  Pattern.Matches(sh.PageSetup.CenterHeader);
                if (ColorMatches.Count == 1)
                {
                    MapProcessColorHex(System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(int.Parse(ColorMatches[0].ToString().Substring(2), NumberStyles.HexNumber))));
                }
            }
            if (!String.IsNullOrEmpty(sh.PageSetup.RightHeader))
            {
                var ColorMatches = Pattern.Matches(sh.PageSetup.RightHeader);               
                if (ColorMatches.Count == 1)
                {
                    MapProcessColorHex(System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(int.Parse(ColorMatches[0].ToString().Substring(2), NumberStyles.HexNumber))));
                }
            }
           
            if (!String.IsNullOrEmpty(sh.PageSetup.LeftFooter))
            {
                var ColorMatches = Pattern.Matches(sh.PageSetup.LeftFooter);
                if (ColorMatches.Count == 1)
                {
                    MapProcessColorHex(System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(int.Parse(ColorMatches[0].ToString().Substring(2), NumberStyles.HexNumber))));
                }
            }

            if (!String.IsNullOrEmpty(sh.PageSetup.CenterFooter))
            {
                var ColorMatches = Pattern.Matches(sh.PageSetup.CenterFooter);
                if (ColorMatches.Count == 1)
                {
                    MapProcessColorHex(System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(int.Parse(ColorMatches[0].ToString().Substring(2), NumberStyles.HexNumber))));
                }
            }

            if (!String.IsNullOrEmpty(sh.PageSetup.RightFooter))
            {
                var ColorMatches = Pattern.Matches(sh.PageSetup.RightFooter);
                if (ColorMatches.Count == 1)
                {
                    MapProcessColorHex(System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(int.Parse(ColorMatches[0].ToString().Substring(2), NumberStyles.HexNumber))));
                }
            }
            // The last cell is the bottom-right corner of the used area, so the range from A1
            // covers every used row and column.
            Excel.Range _LastCell= sh.Cells.SpecialCells(Excel.XlCellType.xlCellTypeLastCell
            );
            Excel.Range _Range = sh.Range["A1", _LastCell];
            // Cells are scanned before shapes, and each scan keeps its own held colour.
            RangeProcessColorHex(_Range);
            ShapesProcessColorHex(sh.Shapes);
        }
    }
}

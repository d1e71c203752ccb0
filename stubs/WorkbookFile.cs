// Part of the Excel stand-in: its own plain-text workbook format, one edit a line (the example
// host's commands use the same lines), and the plain PDF that ExportAsFixedFormat writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public static class WorkbookFile
    {
        /// <summary>
        /// Applies one line to the workbook; false when the line is none of these:
        /// sheet NAME | cell A1 TEXT | font A1 RRGGBB [START LENGTH] | fill A1 RRGGBB | setup KEY VALUE |
        /// break row|column A1 | textbox A1 RRGGBB TEXT | control PROGID A1 [VALUE]
        /// </summary>
        public static bool Apply(Workbook wb, string line)
        {
            var p = line.Trim().Split(new[] { ' ' }, 3);
            string rest = p.Length > 2 ? p[2] : "";
            Worksheet sh = wb.ActiveSheet;
            switch (p[0])
            {
                case "sheet":
                    var existing = wb.Worksheets.Items.FirstOrDefault(s => s.Name == p[1]);
                    if (existing != null) existing.Activate(); else wb.Worksheets.Add(p[1]);
                    return true;
                case "cell":
                    sh.Cells[p[1]].Value = rest;
                    return true;
                case "font":
                    var f = rest.Split(' ');
                    if (f.Length == 3) sh.Cells[p[1]].Characters[int.Parse(f[1]), int.Parse(f[2])].Font.Color = Ole(f[0]);
                    else sh.Cells[p[1]].Font.Color = Ole(f[0]);
                    return true;
                case "fill":
                    sh.Cells[p[1]].Interior.Color = Ole(rest);
                    return true;
                case "setup":
                    sh.PageSetup.Set(p[1], rest);
                    return true;
                case "break":
                    if (p[1] == "row") sh.HPageBreaks.Add(sh.Cells[rest]); else sh.VPageBreaks.Add(sh.Cells[rest]);
                    return true;
                case "textbox":
                    var t = rest.Split(new[] { ' ' }, 2);
                    var cell = sh.Cells[p[1]];
                    var box = sh.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, (float)cell.Left, (float)cell.Top, 144f, 36f);
                    box.TextFrame.Characters().Text = t.Length > 1 ? t[1] : "";
                    box.TextFrame.Characters().Font.Color = Ole(t[0]);
                    return true;
                case "control":
                    var c = rest.Split(new[] { ' ' }, 2);
                    var at = sh.Cells[c[0]];
                    OLEObject ole = sh.OLEObjects().Add(p[1], Left: at.Left, Top: at.Top);
                    if (c.Length > 1) ole.Object.Value = bool.TryParse(c[1], out var b) ? (object)b : c[1];
                    return true;
            }
            return false;
        }

        public static void Load(Workbook wb, IEnumerable<string> lines)
        {
            foreach (var line in lines.Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                if (!Apply(wb, line)) throw new FormatException("Not a workbook line: " + line);
            }
        }

        /// <summary>The workbook as lines that Load reads back.</summary>
        public static IEnumerable<string> Lines(Workbook wb)
        {
            foreach (var sh in wb.Worksheets.Items)
            {
                yield return "sheet " + sh.Name;
                foreach (var key in PageSetup.Keys)
                {
                    var v = sh.PageSetup[key];
                    yield return $"setup {key} {(v is XlPaperSize ? (int)v : v is double d ? d.ToString(CultureInfo.InvariantCulture) : v)}";
                }
                if (sh.HiddenRows.Count > 0) yield return "# hidden rows " + string.Join(",", sh.HiddenRows.OrderBy(r => r));
                foreach (HPageBreak b in sh.HPageBreaks) yield return "break row " + b.Location.get_Address();
                foreach (VPageBreak b in sh.VPageBreaks) yield return "break column " + b.Location.get_Address();
                foreach (var c in sh.CellMap.Values.OrderBy(c => c.Row).ThenBy(c => c.Column))
                {
                    var a = Range.A1(c.Row, c.Column);
                    if (!c.IsEmpty) yield return $"cell {a} {c.Formula ?? c.Text}";
                    if (c.BaseColor != 0) yield return $"font {a} {Pdf.Hex(c.BaseColor)}";
                    foreach (var run in c.ColorRuns()) yield return $"font {a} {run}";
                    if (c.Fill != Constants.xlNone) yield return $"fill {a} {Pdf.Hex(c.Fill)}";
                }
                foreach (var s in sh.Shapes.Items)
                {
                    var at = Range.A1((int)(s.Top / Worksheet.RowHeightPoints) + 1, (int)(s.Left / Worksheet.ColumnWidthPoints) + 1);
                    if (s.Type == MsoShapeType.msoTextBox) yield return $"textbox {at} {Pdf.Hex(s.TextFrame.Content.BaseColor)} {s.TextFrame.Content.Text}";
                    else yield return $"# shape {s.Name} at {at} {s.Width}x{s.Height} text '{s.TextFrame.Content.Text}' line {Pdf.Hex(s.Line.ForeColor.RGB)}";
                }
                foreach (var o in sh.OLEObjectList.Items)
                    yield return $"control {o.progID} {o.TopLeftCell.get_Address().Replace("$", "")} {o.Object.Value}".TrimEnd();
            }
        }

        /// <summary>"RRGGBB" to an OLE colour (0xBBGGRR).</summary>
        public static int Ole(string hex)
        {
            int rgb = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber);
            return (rgb & 0xFF) << 16 | (rgb & 0xFF00) | (rgb >> 16 & 0xFF);
        }
    }

    public static class Pdf
    {
        /// <summary>An OLE colour (0xBBGGRR) as "RRGGBB".</summary>
        public static string Hex(int ole) => $"{ole & 0xFF:X2}{ole >> 8 & 0xFF:X2}{ole >> 16 & 0xFF:X2}";

        /// <summary>A PDF with one page a range: the sheet's name, then each filled cell's address and text.</summary>
        internal static void Export(string path, IEnumerable<Range> ranges)
        {
            // Each page holds only text lines, the sheet's name and then each stored cell's
            // address and text, in Helvetica on an A4 page. Fonts, colours, fills, widths and page
            // setup do not reach the PDF, unlike Excel's ExportAsFixedFormat, which prints the
            // sheet as laid out. Text is encoded as ISO-8859-1, so characters outside it become
            // '?'.
            var pages = ranges.Select(r => new[] { r.Worksheet.Name }
                .Concat(r.StoredCells.Select(c => Range.A1(c.Row, c.Column) + "  " + c.Text)).ToList()).ToList();
            if (pages.All(p => p.Count == 1)) throw new System.Runtime.InteropServices.COMException("Nothing to export.", unchecked((int)0x800A03EC));
            Write(path, pages);
        }

        public static void Write(string path, List<List<string>> pages)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<string>();
            foreach (var lines in pages)
            {
                var content = new StringBuilder("BT /F1 11 Tf 40 800 Td 14 TL\n");
                foreach (var line in lines)
                    content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
                content.Append("ET");
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
                kids.Add($"{objects.Count} 0 R");
            }
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(latin1.GetByteCount(pdf.ToString()));
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = latin1.GetByteCount(pdf.ToString());
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllBytes(path, latin1.GetBytes(pdf.ToString()));
        }
    }
}

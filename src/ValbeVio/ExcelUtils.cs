using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace ValbeVio
{
    /// <summary>Where a control lands in the PDF: its page (from 1) and its position on that page, in points.</summary>
    class ControlLocation
    {
        public int Page { get; set; }
        public float Top { get; set; }
        public float Left { get; set; }
    }

    /// <summary>A paper's size in points.</summary>
    class PaperDimension
    {
        public PaperDimension(float Width, float Height)
        {
            this.Width = Width;
            this.Height = Height;
        }

        public float Width { get; }
        public float Height { get; }
    }

    static class ExcelUtils
    {
        public static readonly Dictionary<XlPaperSize, PaperDimension> PaperDimensions = new Dictionary<XlPaperSize, PaperDimension>
        {
            { XlPaperSize.xlPaperLetter, new PaperDimension(612f, 792f) },
            { XlPaperSize.xlPaperLegal, new PaperDimension(612f, 1008f) },
            { XlPaperSize.xlPaperTabloid, new PaperDimension(792f, 1224f) },
            { XlPaperSize.xlPaperA3, new PaperDimension(842f, 1191f) },
            { XlPaperSize.xlPaperA4, new PaperDimension(595f, 842f) },
            { XlPaperSize.xlPaperA5, new PaperDimension(420f, 595f) }
        };
    }
}

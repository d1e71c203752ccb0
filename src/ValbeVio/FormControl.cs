using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using SimpleJSON;

namespace ValbeVio
{
    abstract class FormControl
    {
        // A function which can determine the page location/overlay
        // of something (on a legacy input form, ActiveX controls have
        // top/left/width/height coordinates, but we need to translate
        // that into page locations).
        public delegate ControlLocation LocationToPageRelative(Range Cell);

        // A function which can determine a page guess
        public delegate int PageGuesser(
            Range Cell,
            out int HBreaks, out int VBreaks);

        // A function which can guess the ghost margins
        public delegate void GhostMarginsGuesser(
            int HBreakCount, int VBreakCount, float UsableWidth, float UsableHeight,
            out int HGhostMargin, out int VGhostMargin);

        // Extension-neighbor algorithm
        // 1. Figure out what page the cell belongs on
        // 2. Aggregate HBreaks and VBreaks for both ends.
        //      (i.e. "the page break you'd have to cross to get to this cell")
        // 3. Skip the ghost margins that belong on other pages.
        // 4. Translate based on page width
        // 5. Translate based on # of HBreaks/VBreaks for this cell

        public float Top { get; set; }
        public float Left { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        public int Page { get; set; }
        public float PageWidth { get; set; }
        public float PageHeight { get; set; }

        abstract public void Hide();

        abstract public void Show();

        // Needed for attachment/downstream compatibility.
        abstract public List<JSONObject> GetPDFRepresentation();

        // Needed for attachment/downstream compatibility.
        abstract public List<JSONObject> GetTextOverlay();

        public static List<FormControl> CollectControls(Microsoft.Office.Interop.Excel.Worksheet Worksheet)
        {
            // Get a list of breaks for use here and as well as in child classes.
            List<int> HB, VB;
            // The break lists are read once here and captured by the lambda below, so each control
            // reuses them instead of querying the sheet again.
            GetHVBreaks(Worksheet, out HB, out VB);

            // Repeat for each child class
            List<ActiveXControl> activeXControls = ActiveXControl.CollectActiveXControls(
                Worksheet,
                (Range Cell) => { return RangeToPageRelative(Worksheet, Cell, HB, VB); });

            // Need to upcast, because there's no such thing as a list of subclasses
            // (at least not at the runtime)
            List<FormControl> controls = new List<FormControl>();
            // Only ActiveX controls are collected, so the result holds nothing else.
            controls.AddRange(activeXControls);
            return controls;
        }

        // Computes page location as specified in LocationToPageRelative
        private static ControlLocation RangeToPageRelative(Microsoft.Office.Interop.Excel.Worksheet Worksheet, Range Cell, List<int> HB, List<int> VB)
        {
            ControlLocation Result = new ControlLocation();
            int HBreakCount, VBreakCount;
            int HGM, VGM;

            // Get the number of HBreaks and VBreaks that mark points to the left of the cell.
            Result.Page = ComputeCellPage(Cell, HB, VB, out HBreakCount, out VBreakCount);

            // How big is a page
            PaperDimension paper = ExcelUtils.PaperDimensions.ContainsKey(Worksheet.PageSetup.PaperSize) ?
                ExcelUtils.PaperDimensions[Worksheet.PageSetup.PaperSize] :
                ExcelUtils.PaperDimensions[XlPaperSize.xlPaperA4];

            // Only the breaks before the cell are measured (the loops stop at the counts), so
            // pages after the cell do not change its offset.
            GetGhostMargins(Worksheet, HB, VB, HBreakCount, VBreakCount,
                paper.Width, paper.Height, out HGM, out VGM);

            // Add the page margin and the depth in the current page (the cell position
            // less the pages before it), plus the ghost margin
            Result.Left = (float)(Worksheet.PageSetup.LeftMargin + (Cell.Left - paper.Width * VBreakCount) + VGM);
            // Cell.Top is measured from the top of the sheet. Taking away one page height per
            // break crossed gives the depth within the page; the ghost margin puts back the paper
            // height a page did not use.
            Result.Top = (float)(Worksheet.PageSetup.TopMargin + (Cell.Top - paper.Height * HBreakCount) + HGM);
            // The only feature of a range that needs to be known is where it is on the grid.

            return Result;
        }

        // Compile the lists of horizontal and vertical page breaks. One thing to be wary of
        // (which I haven't handled because I don't need to right now) is a page break specified
        // on the cell edge. If that page break is the inclusive border, then the cell beyond it
        // will be put on the upcoming/next page.
        private static void GetHVBreaks(
            Microsoft.Office.Interop.Excel.Worksheet WS,
            out List<int> HBreaks,
            out List<int> VBreaks)
        {
            HBreaks = new List<int>();
            VBreaks = new List<int>();

            // Row page breaks
            foreach (HPageBreak b in WS.HPageBreaks)
            {
                // Each break is recorded as the first row of the page it starts.
                HBreaks.Add(b.Location.Row);
            }
            // Column page breaks
            foreach (VPageBreak b in WS.VPageBreaks)
            {
                // Each break is recorded as the first column of the page it starts.
                VBreaks.Add(b.Location.Column);
            }
        }

        // Hypothetical safety zone where objects may be offset from the page
        // in formats like PDF that don't allow pages larger than a certain size to
        // be printed.
        private static void GetGhostMargins(
            Microsoft.Office.Interop.Excel.Worksheet Worksheet,
            ICollection<int> HBreaks,
            ICollection<int> VBreaks,
            int HBreakCount,
            int VBreakCount,
            float UsableWidth,
            float UsableHeight,
            out int HGhostMargin,
            out int VGhostMargin)
        {
            HGhostMargin = VGhostMargin = 0;

            // Loop over the HBreaks/VBreaks spanning the page,
            // measuring how wide the cells are as we have to compute the white space.

            // Identifies the start of the segment we last considered
            int HPrev = 1;
            int HBreakIter = 0;

            // Read the widths of the columns
            foreach (int PBr in VBreaks)
            {
                // Only the VBreakCount column breaks to the left of the cell add to the margin,
                // which means the result depends on VBreaks being in ascending order.
                if (HBreakIter == VBreakCount)
                {
                    // Hit our insane limit and called it a day already
                    break;
                }

                // Worksheet cells are 1-based, so HPrev starts at column 1, the sheet's left edge.
                Range A = Worksheet.Cells[1, HPrev];
                Range B = Worksheet.Cells[1, PBr];
                // B.Left - A.Left is the printed width of the columns between the previous break
                // and this one. Paper 595 wide with 500 of columns adds 95 to the margin.
                dynamic Width = B.Left - A.Left;

                // Usable width is the maximum usable width of the page
                VGhostMargin += UsableWidth - Width;

                HPrev = PBr;
                HBreakIter++;
            }

            int VPrev = 1;
            int VBreakIter = 0;

            foreach (int PBr in HBreaks)
            {
                // Only the horizontal breaks above the cell add to the margin.
                if (VBreakIter == HBreakCount)
                {
                    // Don't loop through the whole rest of the spreadsheet
                    // (like if you've designated 200 page breaks...which you haven't)
                    break;
                }

                // Row heights are measured down column 1, the same way widths are measured along
                // row 1, from the previous break (row 1 at the start) to this break.
                Range A = Worksheet.Cells[VPrev, 1];
                Range B = Worksheet.Cells[PBr, 1];
                dynamic Height = B.Top - A.Top;

                HGhostMargin += UsableHeight - Height;

                VPrev = PBr;
                VBreakIter++;
            }
        }

        // Counts the number of HBreaks and VBreaks that appear in
        // smaller coordinates than this cell. This is used to determine how far the
        // cell is offset on its page, and if you're supporting pagination,
        // which page it's on.
        private static int ComputeCellPage(Range Cell, ICollection<int> HBreaks, ICollection<int> VBreaks, out int HBreakCount, out int VBreakCount)
        {
            HBreakCount = VBreakCount = 0;
            int PreviousHB = 0, PreviousVB = 0;

            // The row and column containing the cell upper left corner
            int TargetRow = Cell.Row,
                TargetColumn = Cell.Column;

            // A breakpoint stops the loop when the cell was before the previous breakpoint
            // and after the current breakpoint, because it means the cell fell between them.
            foreach (int HBreak in HBreaks)
            {
                // PreviousHB starts at 0, so a cell above the first break matches on the first
                // pass and stays on page row 0. A cell past every break never matches and counts
                // all of them.
                if (TargetRow >= PreviousHB && TargetRow < HBreak)
                {
                    break;
                }
                HBreakCount += 1;
                PreviousHB = HBreak;
            }

            foreach (int VBreak in VBreaks)
            {
                // Columns follow the same rule as rows: the count is the number of breaks at or
                // before the cell's column, assuming VBreaks is in ascending order.
                if (TargetColumn >= PreviousVB && TargetColumn < VBreak)
                {
                    break;
                }
                VBreakCount += 1;
                PreviousVB = VBreak;
            }

            // Pages are numbered down first, then across: every column of pages
            // holds one page more than there are horizontal breaks.
            return 1 + HBreakCount + ((VBreakCount) * (HBreaks.Count + 1));
        }
    }
}

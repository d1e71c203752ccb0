/*
 * Drives the shared example host through text commands and checks what they print: the e-invoice
 * ribbon controls, the pane's line per window with each format item's colour and whether it was
 * found, and workbook lines for marked cells and hidden rows. Each test starts with the command
 * new because every class in the collection shares one HostFixture. Run concatenates the output of
 * all its commands, so an assertion may match text printed by any of them.
 */
using System.Linq;
using Xunit;

namespace ValbeVio.Tests
{
    /// <summary>The e-invoice pane with the format ZUGFeRD21Basic: six items, rows 8, 19 and 21 of a sheet "Invoice" hidden.</summary>
    [Collection("host")]
    public class EInvoiceTests
    {
        private readonly HostFixture host;

        public EInvoiceTests(HostFixture host)
        {
            this.host = host;
        }

        // Five of the format's six items (all but Total amount), each marked a way the scan reads.
        private static readonly string[] FiveItems =
        {
            "new", "sheet Invoice", "click EInvoicePane", "cell B3 R-1", "font B3 C00000", "cell B4 2026-12-01", "font B4 00B050",
            "setup CenterFooter &K0070C0Seller Ltd", "cell B7 Buyer Inc, Tax 12", "font B7 7030A0 1 9", "font B7 FFFFFF 10 1", "textbox D9 CC3399 Tax 123"
        };

        [Fact]
        public void ThePaneIsSetUpForEachWindowAndTheToggleShowsAndHidesIt()
        {
            var output = host.Run("new", "sheet Invoice", "click EInvoicePane");
            Assert.Contains("ribbon EInvoicePane enabled=True pressed=True", output);
            output = host.Run("show");
            Assert.Contains($"pane: E-invoice wizard window {host.Host.Excel.ActiveWindow.Hwnd} visible=True ZUGFeRD21Basic:", output);
            Assert.Contains("# hidden rows 8,19,21", output);
            Assert.Contains("ribbon EInvoicePane enabled=True pressed=False", host.Run("click EInvoicePane"));
        }

        [Fact]
        public void TheFormatShowsItsItemsAndHidesTheRowsOfTheOthers()
        {
            var output = host.Run("new", "sheet Invoice", "click EInvoiceFormat ZUGFeRD10Basic", "show");
            Assert.Contains("ribbon EInvoiceFormat enabled=True selecteditemid=ZUGFeRD10Basic", output);
            // ZUGFeRD10Basic hides row 9 as well as the rows 8, 19 and 21 that the default format
            // hides.
            Assert.Contains("# hidden rows 8,9,19,21", output);
            output = host.Run("click EInvoiceFormat XRechnung200", "show");
            Assert.Contains("XRechnung200: Invoice number #C00000, Invoice date #00B050, Seller #0070C0, Buyer #7030A0, Buyer reference #996633, Tax number #CC3399, Net amount #339966", output);
            // XRechnung200 lists seven items, including Buyer reference and Net amount, and no
            // hidden-rows line appears, so switching formats also brings back rows hidden before.
            Assert.DoesNotContain("# hidden rows", output);
        }

        [Fact]
        public void TheScanMarksTheItemsFoundInCellsMixedCellsFootersAndTextBoxes()
        {
            var output = host.Run(FiveItems.Concat(new[] { "cell B20 Total", "click EInvoiceFormat ZUGFeRD21Basic", "show" }).ToArray());
            // FiveItems marks the items in different places: B3 and B4 by cell font, Seller by the
            // footer's colour code, Buyer by characters 1 to 9 of B7, and Tax number by a text
            // box. B20 holds Total but has no colour, so the count is 5 / 6.
            Assert.Contains("Invoice number #C00000 done, Invoice date #00B050 done, Seller #0070C0 done, Buyer #7030A0 done, Tax number #CC3399 done, Total amount #FF6600; 5 / 6", output);
            Assert.DoesNotContain("CreateEInvoice enabled=True", output);
            // Picking Total amount in the pane while B20 is selected paints B20 in that item's
            // colour, which completes the six items.
            output = host.Run("select B20", "pane Total amount", "show");
            Assert.Contains("ribbon CreateEInvoice enabled=True", output);
            Assert.Contains("font B20 FF6600\n", output.Replace("\r", ""));

            // A word met again later in a cell, and the last colour of a text box, are read where they stand.
            host.Run("new", "sheet Invoice", "click EInvoicePane", "cell B3 R-10 0", "font B3 C00000 6 1", "textbox D9 000000 Tax 12 2");
            // The textbox line colours the whole text, so only the last character, the final 2 of
            // 'Tax 12 2' at position 8, is recoloured here through the object model. In B3, start
            // 6 and length 1 colour only the second 0 of 'R-10 0'.
            foreach (Microsoft.Office.Interop.Excel.Shape box in host.Host.Excel.ActiveSheet.Shapes)
                box.TextFrame.Characters(8, 1).Font.Color = Microsoft.Office.Interop.Excel.WorkbookFile.Ole("CC3399");
            output = host.Run("click EInvoiceFormat ZUGFeRD21Basic", "show");
            Assert.Contains($"window {host.Host.Excel.ActiveWindow.Hwnd} visible=True ZUGFeRD21Basic: Invoice number #C00000 done, Invoice date #00B050, "
                + "Seller #0070C0, Buyer #7030A0, Tax number #CC3399 done", output);
        }

        [Fact]
        public void HidingThePaneStopsPainting()
        {
            // While the pane is shown, choosing Invoice number paints the selected cell and then
            // each newly selected cell, so A2 is marked too. After the second click hides the
            // pane, A3 stays unmarked.
            var output = host.Run("new", "click EInvoicePane", "cell A1 x", "select A1", "pane Invoice number", "select A2", "click EInvoicePane", "select A3", "show");
            Assert.Contains("font A1 C00000", output);
            Assert.Contains("font A2 C00000", output);
            Assert.DoesNotContain("font A3", output);
        }

        [Fact]
        public void CreateEInvoiceReportsAnEmptyItemAndRetriesUntilTheWorkflowStops()
        {
            // Total amount is marked only by the colour of the empty B20 and by the right footer,
            // so creating the e-invoice reports it as empty with a Retry choice.
            var output = host.Run(FiveItems.Concat(new[] { "font B20 FF6600", "setup RightFooter &KFF6600Total", "click EInvoiceFormat ZUGFeRD21Basic", "click CreateEInvoice", "show" }).ToArray());
            Assert.Contains("errors: Total amount: its cells hold no value [Retry]", output);
            Assert.Contains("ribbon CreatePdf enabled=False", output);
            // After B20 is filled, Retry lets the workflow finish: the pane closes, the error line
            // goes, and the data is written to the workbook's name followed by _Invoice.json.
            output = host.Run("cell B20 99.00", "pane Retry", "show");
            Assert.Contains("ribbon EInvoicePane enabled=True pressed=False", output);
            Assert.Contains("visible=False ZUGFeRD21Basic", output);
            Assert.DoesNotContain("errors:", output);
            Assert.Contains("\"Total amount\": 26367", host.Output(host.Host.Excel.ActiveWorkbook.Name + "_Invoice.json"));
        }
    }
}

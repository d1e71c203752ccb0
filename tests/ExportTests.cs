/*
 * Exercises the PDF export through ribbon clicks on the shared host and then reads the files it
 * writes into the fixture's folder. PDF text is checked as '(text) Tj' operators. The JSON files
 * nest their cell and form-field lists as JSON strings, which is why their quotes appear as
 * backslash-quote.
 */
using System.IO;
using Xunit;

namespace ValbeVio.Tests
{
    [Collection("host")]
    public class ExportTests
    {
        private readonly HostFixture host;

        public ExportTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// This is read after Run, so it names the workbook that the last new produced, and the
        /// output files are named after it.
        /// </summary>
        private string Book => host.Host.Excel.ActiveWorkbook.Name;

        [Fact]
        public void AllSheetsExportsEverySheetWithTheFormulasOfEach()
        {
            var output = host.Run("new", "cell A1 One", "cell B2 =A1", "sheet Sheet2", "cell A1 Two", "cell C3 =A1",
                "sheet Sheet3", "cell A1 Three", "click ExportScope AllSheets", "click CreatePdf", "show");
            var pdf = host.Output(Book + ".pdf");
            Assert.Contains("(Sheet1) Tj", pdf);
            // The PDF writes C3's formula as its text, =A1, after the address and two spaces.
            Assert.Contains("(C3  =A1) Tj", pdf);
            Assert.Contains("(Sheet3) Tj", pdf);
            var json = host.Output(Book + ".json");
            Assert.Contains("{\\\"Page\\\":1,\\\"CellPositions\\\":[{\\\"Rectangle\\\":[96,30,48,15],\\\"Formula\\\":\\\"=A1\\\"}]", json);
            Assert.Contains("\\\"MarkedCell\\\":{\\\"Position\\\":[144,45],\\\"Color\\\":\\\"#FAFBFC\\\"}", json);
            Assert.DoesNotContain("fill ", output);
            Assert.DoesNotContain("setup LeftMargin 0", output);
        }

        [Fact]
        public void APageBreakLeavesTheLayoutAloneAndMarksNothing()
        {
            var output = host.Run("new", "cell A1 One", "cell B2 =A1", "break row A20", "click SheetAsOnePage true", "click CreatePdf", "show");
            // Even though B2 holds a formula, the per-sheet JSON after a row break at A20 lists no
            // formula cells.
            Assert.Contains("\"FormulaCellsProperty\": \"[]\"", host.Output(Book + "_Sheet1.json"));
            Assert.Contains("setup PaperSize 9", output);
            Assert.Contains("setup FitToPagesWide 1\nsetup FitToPagesTall 1\nsetup CenterHorizontally False", output.Replace("\r", ""));
            Assert.DoesNotContain("fill ", output);
        }

        [Fact]
        public void SelectedSheetsExportsTheGroupAndKeepsItSelected()
        {
            var output = host.Run("new", "cell A1 One", "sheet Sheet2", "cell A1 Two", "sheet Sheet3", "cell A1 Three",
                "group Sheet2,Sheet3", "click ExportScope SelectedSheets", "click CreatePdf", "show");
            var pdf = host.Output(Book + ".pdf");
            Assert.Contains("(Sheet2) Tj", pdf);
            Assert.Contains("(Sheet3) Tj", pdf);
            Assert.DoesNotContain("(Sheet1) Tj", pdf);
            Assert.Contains("selected sheets Sheet2,Sheet3", output);
        }

        [Fact]
        public void TheExportAreaJoinsEachSelectionAndBelongsToItsSheetUntilCleared()
        {
            // SelectExportArea is clicked before A1:B2 and before D5:E6, so both join the area,
            // while F9 is only selected. The PDF therefore has D5 but not F9, and its name adds
            // the sheet and _exported_area to the workbook name.
            var output = host.Run("new", "cell A1 One", "cell D5 Four", "cell F9 Nine", "click ExportScope SelectedExportArea",
                "click SelectExportArea", "select A1:B2", "click SelectExportArea", "select D5:E6", "select F9", "click CreatePdf");
            Assert.Contains($"PDF saved: {host.Folder}/{Book}_Sheet1_exported_area.pdf", output);
            var pdf = host.Output(Book + "_Sheet1_exported_area.pdf");
            Assert.Contains("(D5  Four) Tj", pdf);
            Assert.DoesNotContain("F9", pdf);
            Assert.True(host.Host.AddIn.ExportAreaBelongsToCurrentSheet());
            // The area stays tied to Sheet1. On Sheet2 it no longer counts, and once it is cleared
            // on Sheet1, CreatePdf is disabled and its click is refused.
            host.Run("sheet Sheet2");
            Assert.False(host.Host.AddIn.ExportAreaBelongsToCurrentSheet());
            output = host.Run("sheet Sheet1", "click ClearExportArea", "click CreatePdf");
            Assert.Contains("ribbon CreatePdf enabled=False", output);
            Assert.Contains("CreatePdf is disabled", output);
        }

        [Fact]
        public void FormFieldsAreAddedAtTheSelectionAndDescribedWithTheirPages()
        {
            // A1 lies above the row break at A20 and B30 below it, so the check box is on page 1
            // and the edit box on page 2. The radio button and the signature both go to C3, the
            // selection at that time. Saving as forms.txt renames the workbook, so the JSON file
            // is forms_Sheet1.json.
            var output = host.Run("new", "cell A1 One", "break row A20", "select A1", "click AddCheckBox", "select B30", "click AddEditBox",
                "select C3", "click AddRadioButton", "click AddSignature", "save " + Path.Combine(host.Folder, "forms.txt"), "click CreatePdf", "show");
            Assert.Contains("design mode=True", output);
            Assert.Contains("control Forms.OptionButton.1 C3", output);
            Assert.Contains("# shape Rectangle 1 at C3 150x40 text 'SIGNATURE'", output);
            var json = host.Output("forms_Sheet1.json");
            Assert.Contains("\"HybridSource\": \"" + Path.Combine(host.Folder, "forms.txt") + "\"", json);
            Assert.Contains("{\\\"Type\\\":\\\"CheckBox\\\",\\\"Name\\\":\\\"CheckBox1\\\",\\\"Page\\\":1,\\\"Rectangle\\\":[50.4,54,72,18],\\\"Value\\\":false}", json);
            Assert.Contains("{\\\"Type\\\":\\\"TextBox\\\",\\\"Name\\\":\\\"TextBox1\\\",\\\"Page\\\":2,\\\"Rectangle\\\":[98.4,204,72,18],\\\"Value\\\":\\\"\\\"}", json);
            Assert.Contains("FormTextOverlay\": \"[{\\\"Page\\\":2", json);
        }
    }
}

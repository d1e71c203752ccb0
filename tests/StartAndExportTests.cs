/*
 * Tests the add-in through a shared host fixture that has already started it. The fixture exposes
 * the start output and Excel, and its Run method feeds script commands and returns what they
 * print. The tests cover ribbon startup, switching the ribbon's language, and PDF export. For
 * export they check the success path, where a PDF and a JSON file are written, and two failure
 * paths, and that each one restores the sheet's page layout.
 */
using System.IO;
using Xunit;

namespace ValbeVio.Tests
{
    /// <summary>
    /// Tests in the "host" collection share one fixture instance and never run in parallel with
    /// each other.
    /// </summary>
    [Collection("host")]
    public class StartAndExportTests
    {
        private readonly HostFixture host;

        public StartAndExportTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void StartServesTheRibbonAndGivesANewWindowItsFlags()
        {
            Assert.Contains("add-in started", host.StartOutput);
            Assert.Contains("ribbon CreatePdf \"Create PDF\"", host.StartOutput);
            var output = host.Run("new", "click ExportScope AllSheets");
            Assert.DoesNotContain("error", output);
            Assert.Contains("ribbon ExportScope enabled=True selecteditemid=AllSheets", output);
            Assert.Contains("[INFO] Ribbon ready", File.ReadAllText(Path.Combine(AddinRibbon.SettingsReader.ConfigFolder, "ExcelAddin.log")));
        }

        [Fact]
        public void TheRibbonComesUpInOfficesUILanguage()
        {
            var ui = host.Host.Excel.LanguageSettings;
            try
            {
                // 1031 is the German LCID and 1033 is US English; the ribbon is requested again so
                // it reads the new UI language.
                ui[Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI] = 1031;
                var ribbon = (AddinRibbon.Ribbon)host.Host.AddIn.RequestService(typeof(Microsoft.Office.Core.IRibbonExtensibility).GUID);
                Assert.Equal("PDF erstellen", ribbon.GetLabel(new Control("CreatePdf")));
                Assert.Equal("E-Rechnungs-Assistent", ribbon.Manager.GetString("EInvoiceWizardTitle", ribbon.Culture));
            }
            finally
            {
                ui[Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI] = 1033;
                // Re-requesting after restoring 1033 keeps later tests on the shared host from
                // seeing the German culture.
                host.Host.AddIn.RequestService(typeof(Microsoft.Office.Core.IRibbonExtensibility).GUID);
            }
        }

        /// <summary>
        /// Minimal stub, since GetLabel here needs only the control Id.
        /// </summary>
        private class Control : Microsoft.Office.Core.IRibbonControl
        {
            public Control(string id) { Id = id; }
            public string Id { get; }
            public object Context => null;
            public string Tag => null;
        }

        [Fact]
        public void CreatePdfExportsTheCurrentSheetAndPutsItsLayoutBack()
        {
            // The first line of "show" output is kept and compared after export to prove that
            // setting came back unchanged.
            var printer = host.Run("new", "cell A1 Item", "cell B1 Price", "cell B2 3.5", "cell B3 =SUM(B2:B2)", "show").Split('\n')[0];
            var output = host.Run("click CreatePdf", "show");
            var book = host.Host.Excel.ActiveWorkbook.Name;
            Assert.Contains($"PDF saved: {host.Folder}/{book}_Sheet1.pdf", output);
            Assert.Contains("(A1  Item) Tj", host.Output($"{book}_Sheet1.pdf"));
            // The quotes are escaped, so the formula sits inside a JSON string nested in the file.
            Assert.Contains("\\\"Formula\\\":\\\"=SUM(B2:B2)\\\"", host.Output($"{book}_Sheet1.json"));
            Assert.Contains(printer, output);
            // Carriage returns are stripped so the two-line match holds with either line ending.
            Assert.Contains("setup PaperSize 9\nsetup Zoom 100", output.Replace("\r", ""));
            Assert.Contains("setup LeftMargin 50.4", output);
            // C4 lies just outside the used range A1:B3.
            Assert.DoesNotContain("fill C4", output);
        }

        [Fact]
        public void AFailedExportRunsTheErrorPathAndPutsTheLayoutBack()
        {
            var printer = host.Run("new", "show").Split('\n')[0];
            // An empty sheet, then an export area chosen but not yet selected.
            foreach (var output in new[] { host.Run("click CreatePdf", "show"),
                host.Run("cell A1 One", "click ExportScope SelectedExportArea", "click SelectExportArea", "click CreatePdf", "show") })
            {
                // The error dialog is reached (WPF, which Mono lacks).
                Assert.Contains("error: System.", output);
                Assert.Contains("PresentationFramework", output);
                Assert.DoesNotContain("PDF saved", output);
                // Even on the error path the layout is restored and no fill commands are left
                // behind.
                Assert.Contains(printer, output);
                Assert.Contains("setup PaperSize 9", output);
                Assert.DoesNotContain("fill ", output);
            }
        }
    }
}

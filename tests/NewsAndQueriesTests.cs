/*
 * Checks the news window and the settings file it rewrites, the count of ALVAVEX add-ins, and the
 * ribbon in protected view. The last two tests put back what they change on the shared Excel
 * because the other test classes run against it.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using AddinRibbon;
using Xunit;

namespace ValbeVio.Tests
{
    [Collection("host")]
    public class NewsAndQueriesTests
    {
        private readonly HostFixture host;

        public NewsAndQueriesTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void NewsShowsOnceAndClosingItSavesShowNewsOffKeepingTheOtherSettings()
        {
            // Setting it to true first is needed because an earlier new may already have turned it
            // off. New then shows the news and clears the flag in memory.
            SettingsReader.Instance.ShowNews = true;
            host.Run("new");
            Assert.False(SettingsReader.Instance.ShowNews);

            // What the news window's Closing event runs.
            typeof(ThisAddIn).GetMethod("Window_Closing", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(host.Host.AddIn, new object[] { null, new CancelEventArgs() });
            // Running the private Closing handler writes the file. Keep 1 comes from the fixture's
            // file, so the rewrite keeps the other settings while ShowNews is stored as false.
            var path = Path.Combine(SettingsReader.ConfigFolder, "Global.config.json.txt");
            Assert.Contains("\"Keep\": 1", File.ReadAllText(path));
            var settings = new SettingsReader(path);
            Assert.False(settings.ShowNews);
            Assert.True(settings.ViewEInvoiceWizard);
        }

        [Fact]
        public void OnlyOneAlvavexAddInCountsAsTheOnlyOne()
        {
            Assert.True(host.Host.AddIn.OnlyALVAVEXAddin());
            host.Host.Excel.AddIns.Add(new Microsoft.Office.Interop.Excel.AddIn { Name = "ALVAVEX tools.xlam", Installed = true });
            Assert.False(host.Host.AddIn.OnlyALVAVEXAddin());
            // The list is cleared so later tests see no extra add-in.
            host.Host.Excel.AddIns.Clear();
        }

        [Fact]
        public void ProtectedViewDisablesTheRibbon()
        {
            host.Run("new");
            host.Host.Excel.ActiveProtectedViewWindow = new object();
            var output = host.Run("click CreatePdf");
            // This is reset before the assertions so that a failing one cannot leave the shared
            // Excel in protected view.
            host.Host.Excel.ActiveProtectedViewWindow = null;
            Assert.Contains("CreatePdf is disabled", output);
            Assert.Contains("ribbon EInvoiceFormat enabled=False", output);
        }
    }
}

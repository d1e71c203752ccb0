using System;
using System.IO;
using System.Linq;
using ExcelHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValbeVio.Tests
{
    /// <summary>
    /// One example host for all tests, as the add-in's VSTO parts allow one add-in a process. Its
    /// settings file turns the news, the e-invoice pane and the traces on; the brewer's output goes
    /// to a folder of its own.
    /// </summary>
    public class HostFixture : IDisposable
    {
        public HostFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "valbevio-tests-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
            Directory.CreateDirectory(AddinRibbon.SettingsReader.ConfigFolder);
            File.WriteAllText(Path.Combine(AddinRibbon.SettingsReader.ConfigFolder, "Global.config.json.txt"),
                "{\"Brewer\": {\"Keep\": 1}, \"Addin\": {\"ShowNews\": true, \"ViewEInvoiceWizard\": true, \"TracesEnabled\": true}}");
            Environment.CurrentDirectory = Folder;
            Host = new Host();
            StartOutput = Host.Start();
        }

        public string Folder { get; }
        public Host Host { get; }
        public string StartOutput { get; }

        /// <summary>Runs the commands in turn; returns what they printed.</summary>
        public string Run(params string[] commands) => string.Concat(commands.Select(c => Host.Execute(c)));

        public string Output(string file) => File.ReadAllText(Path.Combine(Folder, file));

        public void Dispose() => Host.Stop();
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}

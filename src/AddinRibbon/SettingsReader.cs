using System;
using System.IO;
using SimpleJSON;

namespace AddinRibbon
{
    /// <summary>
    /// The add-in's settings: section "Addin" of the brewer's settings file, the file that the news
    /// window's closing writes. A missing file or key gives the default.
    /// </summary>
    public class SettingsReader
    {
        private static SettingsReader instance;

        public static string ConfigFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Software", "ALVAVEX pdf brewer");

        public static SettingsReader Instance => instance ?? (instance = new SettingsReader(Path.Combine(ConfigFolder, "Global.config.json.txt")));

        public SettingsReader(string path)
        {
            var addin = File.Exists(path) ? JSONNode.Parse(File.ReadAllText(path))?["Addin"] : null;
            if (addin == null || !addin.IsObject) return;
            if (addin["ShowNews"] != null) ShowNews = addin["ShowNews"].AsBool;
            if (addin["ViewEInvoiceWizard"] != null) ViewEInvoiceWizard = addin["ViewEInvoiceWizard"].AsBool;
            if (addin["TracesEnabled"] != null) TracesEnabled = addin["TracesEnabled"].AsBool;
            if (addin["InvoiceType"] != null && Enum.TryParse(addin["InvoiceType"].Value, out EInvoiceFormat format)) InvoiceType = format;
        }

        public bool ShowNews { get; set; } = true;
        public bool ViewEInvoiceWizard { get; } = false;
        public bool TracesEnabled { get; } = false;
        public EInvoiceFormat InvoiceType { get; } = EInvoiceFormat.ZUGFeRD21Basic;
    }
}

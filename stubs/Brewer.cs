// Stand-in for the PDF brewer's API (Alvavex.Wrappers.BrewerApi), the maker's own product, which
// these machines lack. A job takes the PDF that the add-in exported with its JSON, and saves both
// under the job's name in the folder it was started in. For an e-invoice it checks that each item's
// cells in the source workbook hold a value. Not the brewer's own code.
using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using SimpleJSON;

namespace Alvavex.Wrappers.BrewerApi
{
    public class AlvavexPdfbrewerApiJob : IDisposable
    {
        public const string BrewerPrinterName = "ALVAVEX pdf brewer";

        /// <summary>The paper size that the next job prints on (a printer setting, so it outlives the job).</summary>
        public static int CurrentPaperSize { get; private set; }

        public int PaperSize
        {
            get { return CurrentPaperSize; }
            set { CurrentPaperSize = value; }
        }

        public string InputFile { get; set; }
        public string OutputName { get; set; }
        public string JobJson { get; set; } = "{}";

        /// <summary>What the job found wrong: for each, the Item and a Message.</summary>
        public JSONArray Errors { get; } = new JSONArray();

        /// <summary>Saves OutputName.pdf and OutputName.json; returns the PDF's path.</summary>
        public string Run()
        {
            var job = JSONNode.Parse(JobJson);
            if (job?["EInvoice"] != null) CheckEInvoice((JSONObject)job["EInvoice"]["Items"], job["HybridSource"]);
            var target = Path.Combine(Environment.CurrentDirectory, OutputName + ".pdf");
            File.Copy(InputFile, target, true);
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, OutputName + ".json"), JobJson);
            return target;
        }

        /// <summary>An item whose cells (in the source workbook, found by the item's colour) are all empty is an error.</summary>
        private void CheckEInvoice(JSONObject items, string source)
        {
            var workbook = new Application().Workbooks.Open(source);
            foreach (var name in items.Keys)
            {
                int color = items[name].AsInt;
                var texts = workbook.Worksheets.Items.SelectMany(s => s.CellMap.Values).Select(c => c.TextOf(color)).Where(t => t != null).ToList();
                if (texts.Count > 0 && texts.All(t => t.Trim().Length == 0))
                {
                    var error = new JSONObject();
                    error.Add("Item", name);
                    error.Add("Message", "its cells hold no value");
                    Errors.Add(error);
                }
            }
        }

        public void Dispose() { }
    }
}

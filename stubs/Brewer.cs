// Stand-in for the PDF brewer's API (Alvavex.Wrappers.BrewerApi), the maker's own product, which
// these machines lack. A job takes the PDF that the add-in exported with its JSON, and saves both
// under the job's name in the folder it was started in. Not the brewer's own code.
using System;
using System.IO;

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
        public string OutputFolder { get; set; } = Environment.CurrentDirectory;

        /// <summary>Saves OutputName.pdf and OutputName.json; returns the PDF's path.</summary>
        public string Run()
        {
            var target = Path.Combine(OutputFolder, OutputName + ".pdf");
            File.Copy(InputFile, target, true);
            File.WriteAllText(Path.Combine(OutputFolder, OutputName + ".json"), JobJson);
            return target;
        }

        public void Dispose() { }
    }
}

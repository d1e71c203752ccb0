using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using Alvavex.Wrappers.BrewerApi;
using SimpleJSON;
using Office = Microsoft.Office.Core;

namespace AddinRibbon
{
    /// <summary>
    /// The add-in's ribbon tab. Office reads its XML through GetCustomUI and calls the callbacks
    /// that the XML names; each calls the add-in through IAlvavexPdfBrewerAddIn.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon : Office.IRibbonExtensibility
    {
        private readonly IAlvavexPdfBrewerAddIn AddIn;
        private Office.IRibbonUI ribbon;

        public Ribbon(CultureInfo Culture, IAlvavexPdfBrewerAddIn AddIn)
        {
            this.Culture = Culture;
            this.AddIn = AddIn;
            CurrentAddIn = AddIn;
            Manager = new ResourceManager("AddinRibbon.Strings", typeof(Ribbon).Assembly);
        }

        /// <summary>The add-in, for the e-invoice wizard.</summary>
        public static IAlvavexPdfBrewerAddIn CurrentAddIn { get; private set; }

        public CultureInfo Culture { get; }

        /// <summary>The add-in's strings, read in Office's UI language through GetLabel and GetString.</summary>
        public ResourceManager Manager { get; }

        /// <summary>Where the last export went, for the host to print.</summary>
        public string LastOutput { get; private set; }

        public string GetCustomUI(string RibbonID)
        {
            using (var reader = new StreamReader(typeof(Ribbon).Assembly.GetManifestResourceStream("AddinRibbon.Ribbon.xml")))
            {
                return reader.ReadToEnd();
            }
        }

        public void Ribbon_Load(Office.IRibbonUI RibbonUI)
        {
            ribbon = RibbonUI;
            AddIn.SetEInvoicePaneListener(() => ribbon.InvalidateControl("EInvoicePane"));
        }

        public void InvalidateAll() => ribbon?.Invalidate();

        public void InvalidateEInvoiceCreationButton() => ribbon?.InvalidateControl("CreateEInvoice");

        public void ActivateTab() => ribbon?.ActivateTab("AlvavexTab");

        public string GetLabel(Office.IRibbonControl Control) => Manager.GetString(Control.Id, Culture) ?? Control.Id;

        public bool GetEnabled(Office.IRibbonControl Control)
        {
            if (Control.Id == "CreateEInvoice") return AddIn.IsInvoiceReady() && !AddIn.IsWizardActive();
            if (Control.Id == "CreatePdf" && AddIn.GetSelectedSheetBookMenu() == SheetBookMenu.SelectedExportArea) return AddIn.ExportAreaBelongsToCurrentSheet();
            return !AddIn.IsWizardActive();
        }

        public void OnCreatePdf(Office.IRibbonControl Control) => Export(null);

        /// <summary>
        /// Exports the chosen scope to PDF in a new temporary folder and hands it to a brewer job,
        /// with the job JSON: the source, the formula mark-up, the form fields and, for an
        /// e-invoice, its format and items. Returns the errors the job found.
        /// </summary>
        private JSONArray Export(JSONObject EInvoice)
        {
            var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var info = new JSONObject();
            // The source is taken first: the export changes the layout for a while, which unsaves the workbook.
            info.Add("Name", AddIn.GetName());
            info.Add("HybridSource", AddIn.GetHybridSource(temp));
            var pdf = AddIn.GetPDF(temp, true);
            info.Add("FormulaCellsProperty", AddIn.FormulaCellsProperty());
            AddIn.AddCustomInfo(info);
            if (EInvoice != null) info.Add("EInvoice", EInvoice);
            using (var job = new AlvavexPdfbrewerApiJob { InputFile = pdf, OutputName = AddIn.GetDstFilename(), JobJson = info.ToString("  ") })
            {
                LastOutput = job.Run();
                return job.Errors;
            }
        }

        /// <summary>The e-invoice: the export with the format and its items; errors come back to the pane with a retry.</summary>
        public void OnCreateEInvoice(Office.IRibbonControl Control)
        {
            var einvoice = new JSONObject();
            einvoice.Add("Format", AddIn.GetCurrentEInvoiceFormat().ToString());
            var items = new JSONObject();
            foreach (var item in AddIn.GetEInvoiceItems().Values) items.Add(item.Name, item.BGR24);
            einvoice.Add("Items", items);
            var errors = Export(einvoice);
            if (errors.Count > 0) AddIn.ReportEInvoiceErrors(() => OnCreateEInvoice(Control), errors);
            else AddIn.StopEInvoiceWorkflow();
        }

        public string GetExportScope(Office.IRibbonControl Control) => AddIn.GetSelectedSheetBookMenu().ToString();

        public void OnExportScope(Office.IRibbonControl Control, string SelectedId, int SelectedIndex)
        {
            AddIn.SelectSheetBookMenu((SheetBookMenu)Enum.Parse(typeof(SheetBookMenu), SelectedId));
        }

        public void OnSheetAsOnePage(Office.IRibbonControl Control, bool Pressed) => AddIn.SetSheetAsOnePage(Pressed);

        public void OnSelectExportArea(Office.IRibbonControl Control) => AddIn.SelectExportArea();

        public void OnClearExportArea(Office.IRibbonControl Control) => AddIn.ClearExportArea();

        public void OnAddFormField(Office.IRibbonControl Control) => AddIn.AddFormField((FormField)Enum.Parse(typeof(FormField), Control.Tag));

        public void OnEInvoicePane(Office.IRibbonControl Control, bool Pressed)
        {
            if (!Pressed) AddIn.CancelWizard();
            AddIn.ToggleEInvoicePaneView();
        }

        public bool GetEInvoicePanePressed(Office.IRibbonControl Control) => AddIn.GetEInvoicePaneVisibility();

        public void OnEInvoiceFormat(Office.IRibbonControl Control, string SelectedId, int SelectedIndex)
        {
            AddIn.SetCurrentEInvoiceFormat((EInvoiceFormat)Enum.Parse(typeof(EInvoiceFormat), SelectedId), 0, null, null);
        }

        public string GetEInvoiceFormat(Office.IRibbonControl Control) => AddIn.GetCurrentEInvoiceFormat().ToString();

        public void OnEInvoiceExample(Office.IRibbonControl Control) => AddIn.NavigateToEInvoiceExample(AddIn.GetCurrentEInvoiceFormat());

        public void OnEInvoiceHelp(Office.IRibbonControl Control) => AddIn.NavigateToEInvoiceDocumentation();
    }
}

using System;
using System.Collections.Generic;

namespace AddinRibbon
{
    /// <summary>
    /// What the ribbon and the e-invoice wizard call on the add-in. No WPF type goes in here:
    /// under Mono a class whose interface methods name one does not load.
    /// </summary>
    public interface IAlvavexPdfBrewerAddIn
    {
        string GetPDF(string TempPath, bool ExportFormFields);
        string GetName();
        string GetDstFilename();
        string GetHybridSource(string TempPath);
        string FormulaCellsProperty();
        void AddCustomInfo(SimpleJSON.JSONObject Node);
        void SelectSheetBookMenu(SheetBookMenu selection);
        SheetBookMenu GetSelectedSheetBookMenu();
        void SetSheetAsOnePage(bool Pressed);
        void SelectExportArea();
        void ClearExportArea();
        bool ExportAreaBelongsToCurrentSheet();
        void AddFormField(FormField Field);
        void ToggleEInvoicePaneView();
        bool GetEInvoicePaneVisibility();
        void SetEInvoicePaneVisibility(bool State);
        Dictionary<int, EInvoiceItem> GetEInvoiceItems();
        void ReportEInvoiceErrors(Action ReAttempt, SimpleJSON.JSONArray Array);
        void StopEInvoiceWorkflow();
        void SetEInvoicePaneListener(Action Handler);
        EInvoiceFormat GetCurrentEInvoiceFormat();
        void SetCurrentEInvoiceFormat(EInvoiceFormat Format, int Hwnd, string wb, string shName);
        bool IsInvoiceReady();
        bool IsWizardActive();
        void CancelWizard();
        void NavigateToEInvoiceExample(EInvoiceFormat Format);
        void NavigateToEInvoiceDocumentation();
    }
}

namespace AddinRibbon
{
    /// <summary>What an export covers: the ribbon's ExportScope items.</summary>
    public enum SheetBookMenu
    {
        CurrentSheet,
        AllSheets,
        SelectedSheets,
        SelectedExportArea
    }

    /// <summary>The form fields the ribbon adds at the selection.</summary>
    public enum FormField
    {
        CheckBox,
        RadioButton,
        EditBox,
        Signature
    }

    /// <summary>The e-invoice formats the wizard fills; each has a data file of items.</summary>
    public enum EInvoiceFormat
    {
        ZUGFeRD10Basic,
        ZUGFeRD10Comfort,
        ZUGFeRD21Basic,
        ZUGFeRD21Comfort,
        XRechnung122,
        XRechnung200,
        FatturaPA
    }

    /// <summary>The Office application that hosts the e-invoice wizard.</summary>
    public enum OfficeApplication
    {
        Excel
    }
}

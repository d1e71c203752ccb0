/*
 * Gives callers the add-in's Excel application object without knowing the add-in's concrete type.
 */
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinRibbon
{
    public interface IExcelAddIn
    {
        Excel.Application ExcelApplication { get; }
    }
}

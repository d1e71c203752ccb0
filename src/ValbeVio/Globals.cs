using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Excel;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace ValbeVio
{
    [GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0"), DebuggerNonUserCodeAttribute]
    internal sealed partial class Globals
    {
        private static ApplicationFactory _factory;
        private Globals()
        {
        }
        internal static ThisAddIn ThisAddIn
        {
            get
            {
                return _ThisAddIn;
            }
            set
            {
                if ((_ThisAddIn == null))
                {
                    _ThisAddIn = value;
                    return;
                }
                throw new System.NotSupportedException();
            }
        }
        internal static ApplicationFactory Factory
        {
            get
            {
                return _factory;
            }
            set
            {
                if ((_factory == null))
                {
                    _factory = value;
                    return;
                }
                throw new System.NotSupportedException();
            }
        }
        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if ((_ThisRibbonCollection == null))
                {
                    _ThisRibbonCollection = new ThisRibbonCollection(_factory.GetRibbonFactory());
                }
                return _ThisRibbonCollection;
            }
        }
    }
}

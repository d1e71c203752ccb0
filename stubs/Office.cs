// Stand-in for Office's core types (Microsoft.Office.Core), which come with Office: only the members
// the add-in and its ribbon call. Not Office's own code.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum MsoAppLanguageID { msoLanguageIDUI = 2 }
    public enum MsoShapeType { msoAutoShape = 1, msoOLEControlObject = 12, msoTextBox = 17 }
    public enum MsoAutoShapeType { msoShapeRectangle = 1 }
    public enum MsoTextOrientation { msoTextOrientationHorizontal = 1 }
    public enum MsoParagraphAlignment { msoAlignLeft = 1, msoAlignCenter = 2 }
    public enum MsoCTPDockPosition { msoCTPDockPositionLeft = 0, msoCTPDockPositionTop = 1, msoCTPDockPositionRight = 2 }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
        void ActivateTab(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    /// <summary>Office's language settings: the language id for each use (UI, install, help).</summary>
    public class LanguageSettings
    {
        private readonly Dictionary<MsoAppLanguageID, int> ids = new Dictionary<MsoAppLanguageID, int>();

        public int this[MsoAppLanguageID Id]
        {
            // Office's UI language follows the system's unless it is set.
            get { return ids.TryGetValue(Id, out var lcid) ? lcid : System.Globalization.CultureInfo.CurrentUICulture.LCID; }
            set { ids[Id] = value; }
        }
    }

    public class COMAddIn
    {
        public string Description { get; set; }
        public string ProgId { get; set; }
        public bool Connect { get; set; }
    }

    public class COMAddIns : IEnumerable
    {
        public List<COMAddIn> Items { get; } = new List<COMAddIn>();
        public int Count => Items.Count;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
}

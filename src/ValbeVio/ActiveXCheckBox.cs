using System.Collections.Generic;
using SimpleJSON;

namespace ValbeVio
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>An ActiveX check box: a check box field in the PDF, checked as the control is.</summary>
    class ActiveXCheckBox : ActiveXControl
    {
        public ActiveXCheckBox(Excel.OLEObject OLE) : base(OLE)
        {
        }

        public override List<JSONObject> GetPDFRepresentation()
        {
            var field = Field("CheckBox");
            field.Add("Value", OLE.Object.Value is bool && (bool)OLE.Object.Value);
            return new List<JSONObject> { field };
        }

        public override List<JSONObject> GetTextOverlay()
        {
            return new List<JSONObject>();
        }
    }
}

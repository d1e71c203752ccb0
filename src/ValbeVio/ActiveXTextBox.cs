using System;
using System.Collections.Generic;
using SimpleJSON;

namespace ValbeVio
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>An ActiveX text box: a text field in the PDF, its text also laid over the page.</summary>
    class ActiveXTextBox : ActiveXControl
    {
        public ActiveXTextBox(Excel.OLEObject OLE) : base(OLE)
        {
        }

        private string Text => Convert.ToString(OLE.Object.Value) ?? "";

        public override List<JSONObject> GetPDFRepresentation()
        {
            var field = Field("TextBox");
            field.Add("Value", Text);
            return new List<JSONObject> { field };
        }

        public override List<JSONObject> GetTextOverlay()
        {
            var overlay = new JSONObject();
            overlay.Add("Page", Page);
            overlay.Add("Rectangle", Rectangle());
            overlay.Add("Text", Text);
            return new List<JSONObject> { overlay };
        }
    }
}

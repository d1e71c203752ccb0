/*
 * Wraps ActiveX controls embedded in an Excel worksheet as form controls. CollectActiveXControls
 * walks the sheet's OLE objects and turns check boxes and text boxes into their subclasses. It
 * logs and drops every other kind. Each kept control is placed through the caller's Locator, which
 * maps its top-left cell to a page and a page-relative top and left, while width and height come
 * straight from the OLE object. Subclasses describe themselves with Field and Rectangle, and Hide
 * and Show switch whether Excel prints the object.
 */
using System.Collections.Generic;

namespace ValbeVio {
    using Excel = Microsoft.Office.Interop.Excel;
    /// <summary>
    /// Name and print state are always read from, or written to, the live Excel object held in OLE.
    /// </summary>
    abstract class ActiveXControl : FormControl {

        public ActiveXControl(Excel.OLEObject OLE) {
            this.OLE = OLE;
        }

        public Excel.OLEObject OLE {
            get;
        }

        public float LineHeight {
            get;
            set;
        }

        /// <summary>
        /// Collects ActiveX controls from a worksheet
        /// </summary>
        /// <param name="Worksheet">The worksheet to collect ActiveX controls from</param>
        /// <param name="Locator">Converts a cell to a page-relative location</param>
        /// <returns>The ActiveX controls on the worksheet mapped to this class</returns>
        public static List<ActiveXControl> CollectActiveXControls(Excel.Worksheet Worksheet, LocationToPageRelative Locator) {
            List<ActiveXControl> controls = new List<ActiveXControl>();
            foreach (Excel.OLEObject OLE in Worksheet.OLEObjects()) {
                ActiveXControl control = null;
                // Only these two exact prog IDs produce a control, so an ID with a different
                // version suffix falls to the default branch.
                switch (OLE.progID) {
                    case "Forms.CheckBox.1":
                        control = new ActiveXCheckBox(OLE);
                        break;
                    case "Forms.TextBox.1":
                        control = new ActiveXTextBox(OLE);
                        break;
                    default:
                        AddinRibbon.QuickLogger.LogError($"OLE control skipped: {OLE.progID}");
                        break;
                }
                if (control != null) {
                    // Top and Left come from the located cell under the control's top-left corner,
                    // not from the OLE object's own offsets.
                    ControlLocation loc = Locator(OLE.TopLeftCell);
                    control.Page = loc.Page;
                    control.Width = (float)OLE.Width;
                    control.Height = (float)OLE.Height;
                    control.Top = loc.Top;
                    control.Left = loc.Left;
                    controls.Add(control);
                }
            }
            return controls;
        }

        /// <summary>The control's field for the brewer: type, name, page and rectangle (left, top, width, height).</summary>
        protected SimpleJSON.JSONObject Field(string Type) {
            var field = new SimpleJSON.JSONObject();
            field.Add("Type", Type);
            field.Add("Name", OLE.Name);
            field.Add("Page", Page);
            field.Add("Rectangle", Rectangle());
            return field;
        }

        protected SimpleJSON.JSONArray Rectangle() {
            var rect = new SimpleJSON.JSONArray();
            rect.Add(Left);
            rect.Add(Top);
            rect.Add(Width);
            rect.Add(Height);
            return rect;
        }

        public override void Hide() {
            // The control stays on the sheet and is only left out of printed output.
            OLE.PrintObject = false;
        }

        public override void Show() {
            OLE.PrintObject = true;
        }
    }
}

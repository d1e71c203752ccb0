using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Linq;
using Alvavex.Wrappers.BrewerApi;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Microsoft.Win32;
using ValbeVio;

namespace ExcelHost
{
    /// <summary>
    /// Does the host's part and no more: the stand-in Excel, the add-in loaded as the VSTO runtime
    /// loads it, its ribbon as Office asks for it, and Excel's UI thread running the add-in's
    /// dispatcher. Execute runs one of a user's actions there and returns what it printed.
    /// </summary>
    public class Host : IServiceProvider, IRibbonUI
    {
        /// <summary>
        /// The dispatcher of the thread the constructor starts; OnUiThread sends all work for Excel
        /// and the add-in through it.
        /// </summary>
        private Dispatcher ui;
        /// <summary>
        /// The last state text printed for each control id, so PrintRibbonState(false) prints only
        /// the controls whose state changed.
        /// </summary>
        private readonly Dictionary<string, string> shownState = new Dictionary<string, string>();
        /// <summary>
        /// The lines printed during the current OnUiThread call; it is cleared when each call
        /// starts and is only touched on the UI thread.
        /// </summary>
        private readonly List<string> output = new List<string>();
        /// <summary>
        /// A concurrent queue, because AssemblyResolve can fire on any thread; Execute drains it on
        /// the UI thread.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> background = new System.Collections.Concurrent.ConcurrentQueue<string>();
        /// <summary>
        /// Handed to the add-in; ClickInPane and Show read its task panes.
        /// </summary>
        private readonly Microsoft.Office.Tools.Excel.ApplicationFactory factory = new Microsoft.Office.Tools.Excel.ApplicationFactory();
        /// <summary>
        /// Stays null until Start parses the ribbon XML, and PrintRibbonState checks for that.
        /// </summary>
        private XElement customUI;

        public Host()
        {
            // The constructor waits on this event until the thread has set ui, so a call made
            // right afterwards never finds ui null.
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                ui = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            });
            // COM objects, Windows Forms and WPF windows need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive if Stop is never called.
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            // Where the add-in first reaches a WPF window, in the background too: Mono has no WPF.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                if (e.Name.StartsWith("PresentationFramework")) background.Enqueue("WPF window reached: PresentationFramework is not on this machine");
                // Returning null leaves the load failing as before; the handler only records that
                // the load was attempted.
                return null;
            };
        }

        public Application Excel { get; private set; }
        public ThisAddIn AddIn { get; private set; }
        public IRibbonExtensibility Ribbon { get; private set; }

        /// <summary>Starts Excel with the add-in and its ribbon.</summary>
        public string Start()
        {
            // The whole start-up runs on the UI thread, and its printed lines become the return
            // value.
            return OnUiThread(() =>
            {
                // What installing the brewer's printer leaves in the registry.
                using (var devices = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Devices"))
                {
                    devices.SetValue(AlvavexPdfbrewerApiJob.BrewerPrinterName, "winspool,Ne01:");
                }
                Excel = new Application();
                // The order follows how the runtime loads an add-in: register the COM add-in,
                // construct it, call Initialize and then FinishInitialization, and only then
                // request its ribbon.
                Excel.COMAddIns.Items.Add(new COMAddIn { Description = "ALVAVEX pdf brewer add-in for Excel", ProgId = "ValbeVio", Connect = true });
                AddIn = new ThisAddIn(factory, this);
                ((IEntryPoint)AddIn).Initialize();
                ((IEntryPoint)AddIn).FinishInitialization();
                Print("add-in started");
                Ribbon = (IRibbonExtensibility)AddIn.RequestService(typeof(IRibbonExtensibility).GUID);
                var xml = Ribbon.GetCustomUI("Microsoft.Excel.Workbook");
                customUI = XElement.Parse(xml);
                Print($"ribbon XML served ({xml.Length} characters)");
                // Passing this as IRibbonUI sends the ribbon's later Invalidate and ActivateTab
                // calls to the members at the end of this class. If the root element has no onLoad
                // attribute, the NullReferenceException is caught and printed as an error.
                Callback(customUI.Attribute("onLoad").Value, this);
                PrintRibbonState(true);
            });
        }

        /// <summary>
        /// Only the Application type is served; every other request gets null.
        /// </summary>
        object IServiceProvider.GetService(Type serviceType) => serviceType == typeof(Application) ? Excel : null;

        /// <summary>Runs one command (see the README) on Excel's UI thread; returns what it printed.</summary>
        public string Execute(string line)
        {
            // Splits into at most three parts, so the third part may contain spaces. For example,
            // "click EInvoiceFormat XRechnung122" gives three words. A missing word fails inside
            // Command and is printed as an error.
            var words = line.Trim().Split(new[] { ' ' }, 3);
            var result = OnUiThread(() => Command(line.Trim(), words));
            // Let work that the add-in started in the background reach the UI thread.
            Thread.Sleep(words[0] == "new" || words[0] == "open" ? 600 : 50);
            // The second OnUiThread call clears output again, so its lines are simply appended to
            // those of the command.
            return result + OnUiThread(() =>
            {
                var reached = new List<string>();
                while (background.TryDequeue(out var text)) reached.Add(text);
                // Distinct reduces repeated messages, such as several resolve attempts for the
                // same assembly, to one line.
                reached.Distinct().ToList().ForEach(Print);
                PrintRibbonState(false);
            });
        }

        public void Stop()
        {
            // The add-in shuts down on its own thread before InvokeShutdown ends Dispatcher.Run
            // and lets the thread exit.
            OnUiThread(() => ((IEntryPoint)AddIn).OnShutdown());
            ui.InvokeShutdown();
        }

        private string OnUiThread(Action action)
        {
            string printed = null;
            // Invoke waits for the action to finish, so printed is already set when the method
            // returns.
            ui.Invoke(() =>
            {
                output.Clear();
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                    Print($"error: {e.GetType().FullName}: {e.Message}");
                }
                // Each line ends with a newline; when nothing was printed, the result is an empty
                // string.
                printed = string.Concat(output.Select(l => l + Environment.NewLine));
            });
            return printed;
        }

        private void Print(string line) => output.Add(line);

        private void Command(string line, string[] words)
        {
            // This is null when no workbook is open, so save, select and group then throw and
            // report an error; the default case checks for it.
            Workbook wb = Excel.ActiveWorkbook;
            switch (words[0])
            {
                case "new":
                    Print("workbook " + Excel.Workbooks.Add().Name);
                    break;
                case "open":
                    Print("workbook " + Excel.Workbooks.Open(words[1]).Name);
                    break;
                case "save":
                    // Without a path, the workbook is saved again under its current full name.
                    wb.SaveAs(words.Length > 1 ? words[1] : wb.FullName);
                    Print("saved " + wb.FullName);
                    break;
                case "select":
                    Worksheet sheet = wb.ActiveSheet;
                    sheet.UserSelect(sheet.Cells[words[1]]);
                    break;
                case "group":
                    // The first sheet is selected with null, and each later one with false, which
                    // extends the selection. For example, "group Sheet1,Sheet2" selects both
                    // sheets.
                    foreach (var name in words[1].Split(',')) wb.Worksheets[name].Select(name != words[1].Split(',')[0] ? (object)false : null);
                    break;
                case "click":
                    Click(words[1], words.Length > 2 ? words[2] : null);
                    break;
                case "pane":
                    // Drops "pane " from the trimmed line. A bare "pane" has only four characters,
                    // so Substring throws and an error is printed.
                    ClickInPane(line.Substring(5));
                    break;
                case "show":
                    Show(wb);
                    break;
                default:
                    // Any other line goes whole to WorkbookFile.Apply; a false result, or having
                    // no workbook, means the command is unknown.
                    if (wb == null || !WorkbookFile.Apply(wb, line)) Print("unknown command: " + line);
                    break;
            }
        }

        /// <summary>Calls the callback that the ribbon XML names for the control, as Office does on a click.</summary>
        private void Click(string id, string argument)
        {
            // Throws when no element has this id together with an onAction, which is reported as
            // an error.
            var control = Control(id);
            var onAction = control.Attribute("onAction").Value;
            // getEnabled is checked before onAction, so a disabled control is never run.
            if (control.Attribute("getEnabled") is XAttribute enabled && !(bool)Callback(enabled.Value, new RibbonControl(control)))
            {
                Print(id + " is disabled");
                return;
            }
            object result;
            switch (control.Name.LocalName)
            {
                case "toggleButton":
                    // An explicit argument must parse as a bool. Without one, the current pressed
                    // state is inverted: getPressed returning true gives false, and no getPressed
                    // gives true.
                    bool pressed = argument != null ? bool.Parse(argument) : !(control.Attribute("getPressed") is XAttribute get && (bool)Callback(get.Value, new RibbonControl(control)));
                    result = Callback(onAction, new RibbonControl(control), pressed);
                    break;
                case "dropDown":
                    var items = control.Elements().Select(e => e.Attribute("id").Value).ToList();
                    // The item ids come from the child elements; an argument that is not among
                    // them gives index -1.
                    result = Callback(onAction, new RibbonControl(control), argument, items.IndexOf(argument));
                    break;
                default:
                    result = Callback(onAction, new RibbonControl(control));
                    break;
            }
            // Void callbacks return null, which prints as "done".
            Print($"{onAction}: {result ?? "done"}");
            // Only the CreatePdf button, and only with this add-in's Ribbon type, prints
            // LastOutput.
            if (Ribbon is AddinRibbon.Ribbon ribbon && ribbon.LastOutput != null && id == "CreatePdf") Print("PDF saved: " + ribbon.LastOutput);
        }

        /// <summary>Clicks the button of the active window's task pane whose text starts so.</summary>
        private void ClickInPane(string text)
        {
            // First throws if the active window has no pane.
            var pane = factory.CustomTaskPanes.Cast<Microsoft.Office.Tools.CustomTaskPane>().First(p => p.Window == Excel.ActiveWindow);
            var all = new List<System.Windows.Forms.Control> { pane.Control };
            // The list grows while the loop walks it by index, so every nested control is visited
            // once, breadth first.
            for (int i = 0; i < all.Count; i++) all.AddRange(all[i].Controls.Cast<System.Windows.Forms.Control>());
            // Picks the first visible button, in walk order, whose text starts with the given
            // prefix.
            var button = all.OfType<System.Windows.Forms.Button>().FirstOrDefault(b => b.Visible && b.Text.StartsWith(text));
            if (button == null)
            {
                Print("no button " + text + " in the pane");
                return;
            }
            button.PerformClick();
            Print("clicked " + button.Text);
        }

        private XElement Control(string id) => customUI.Descendants().First(e => (string)e.Attribute("id") == id && e.Attribute("onAction") != null);

        private object Callback(string name, params object[] args)
        {
            // Only the name is matched; an absent method raises MissingMethodException, which
            // OnUiThread prints.
            var method = Ribbon.GetType().GetMethod(name) ?? throw new MissingMethodException(Ribbon.GetType().Name, name);
            return method.Invoke(Ribbon, args);
        }

        /// <summary>At the start, the controls' labels; then their states, as Office reads them anew, where they changed.</summary>
        private void PrintRibbonState(bool labels)
        {
            // Nothing is printed before Start has parsed the XML.
            if (customUI == null) return;
            foreach (var control in customUI.Descendants().Where(e => e.Attribute("onAction") != null))
            {
                var id = (string)control.Attribute("id");
                var rc = new RibbonControl(control);
                if (labels)
                {
                    Print($"ribbon {id} \"{Callback("GetLabel", rc)}\"");
                    continue;
                }
                string state;
                try
                {
                    // Builds text such as "enabled=True pressed=False": "getEnabled".Substring(3)
                    // gives "Enabled", which is lower-cased.
                    state = string.Join(" ", new[] { "getEnabled", "getPressed", "getSelectedItemID" }.Where(get => control.Attribute(get) != null)
                        .Select(get => $"{get.Substring(3).ToLowerInvariant()}={Callback(control.Attribute(get).Value, rc)}"));
                }
                catch (Exception e)
                {
                    // Reflection wraps the callback's exception, so the inner message is shown
                    // when there is one.
                    state = "error: " + (e.InnerException ?? e).Message;
                }
                // A control is printed the first time it is seen and whenever its text changes;
                // empty state text is recorded but never printed.
                if (state.Length > 0 && (!shownState.TryGetValue(id, out var old) || old != state)) Print($"ribbon {id} {state}");
                shownState[id] = state;
            }
        }

        /// <summary>The workbook as the stand-in holds it, in its file format, with what Excel shows around it.</summary>
        private void Show(Workbook wb)
        {
            Print($"printer: {Excel.ActivePrinter}");
            // Panes are listed even when no workbook is open.
            foreach (Microsoft.Office.Tools.CustomTaskPane pane in factory.CustomTaskPanes)
                Print($"pane: {pane.Title} window {((Window)pane.Window).Hwnd} visible={pane.Visible} {pane.Control}");
            if (wb == null) return;
            Print($"workbook {wb.FullName} window {wb.Window.Hwnd} active sheet {wb.ActiveSheet.Name} saved={wb.Saved} design mode={wb.FormsDesignMode}");
            Print($"selection {wb.Window.Selection.get_Address()} selected sheets {string.Join(",", wb.Window.SelectedSheets.Items.Select(s => s.Name))}");
            foreach (var l in WorkbookFile.Lines(wb)) Print(l);
        }

        /// <summary>
        /// These can do nothing because Execute re-reads every control's state after each command
        /// anyway.
        /// </summary>
        void IRibbonUI.Invalidate() { }
        void IRibbonUI.InvalidateControl(string ControlID) { }
        void IRibbonUI.ActivateTab(string ControlID) => Print("tab activated: " + ControlID);

        /// <summary>
        /// Presents an XML element to the callbacks as a ribbon control: Id and Tag come from its
        /// attributes, and Context is always null.
        /// </summary>
        private class RibbonControl : IRibbonControl
        {
            private readonly XElement element;
            public RibbonControl(XElement element) { this.element = element; }
            public string Id => (string)element.Attribute("id");
            public object Context => null;
            public string Tag => (string)element.Attribute("tag");
        }
    }
}

// Stand-in for the VSTO runtime (Microsoft.Office.Tools*, Microsoft.VisualStudio.Tools.Applications.Runtime),
// which only Office installs: the base class of an add-in, its factory, task panes and ribbon
// collection, with the members the add-in and its generated code call. Not VSTO's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index) { }
    }

    /// <summary>What the runtime calls on a loaded add-in, in this order, and at its end.</summary>
    public interface IEntryPoint
    {
        void Initialize();
        void FinishInitialization();
        void OnShutdown();
        object RequestService(Guid serviceGuid);
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public class RibbonFactory { }

    public class RibbonCollectionBase
    {
        protected RibbonCollectionBase(RibbonFactory factory) { }
    }
}

namespace Microsoft.Office.Tools.Excel
{
    public class ApplicationFactory
    {
        private readonly Microsoft.Office.Tools.Ribbon.RibbonFactory ribbons = new Microsoft.Office.Tools.Ribbon.RibbonFactory();

        public Microsoft.Office.Tools.Ribbon.RibbonFactory GetRibbonFactory() => ribbons;

        /// <summary>The task panes the add-in made, as Office shows them.</summary>
        public CustomTaskPaneCollection CustomTaskPanes { get; private set; }

        /// <summary>
        /// Every argument is ignored, and each call replaces CustomTaskPanes with a new empty
        /// collection. Nothing here reaches an Office window, unlike VSTO, where the collection's
        /// panes appear in the host.
        /// </summary>
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection(object host, object hostItem, string primaryCookie, string identifier, object containerComponent)
            => CustomTaskPanes = new CustomTaskPaneCollection();
    }
}

namespace Microsoft.Office.Tools
{
    public class AddInBase : Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint
    {
        private readonly IServiceProvider services;

        protected AddInBase(Microsoft.Office.Tools.Excel.ApplicationFactory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            services = serviceProvider;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected virtual void Initialize() { }
        protected virtual void FinishInitialization() { }
        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        /// <summary>The host's objects, as the host hands them to the runtime (Excel's Application).</summary>
        protected T GetHostItem<T>(Type type, string primaryCookie) => (T)services.GetService(type);

        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.Initialize() => Initialize();
        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.FinishInitialization() => FinishInitialization();
        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.OnShutdown() => OnShutdown();

        /// <summary>Office asks for the ribbon through this.</summary>
        public object RequestService(Guid serviceGuid)
            => serviceGuid == typeof(IRibbonExtensibility).GUID ? CreateRibbonExtensibilityObject() : null;
    }

    public class CustomTaskPane : IDisposable
    {
        private bool visible;

        internal CustomTaskPane(CustomTaskPaneCollection owner, UserControl control, string title, object window)
        {
            Owner = owner; Control = control; Title = title; Window = window;
        }

        internal CustomTaskPaneCollection Owner;
        public UserControl Control { get; }
        public string Title { get; }
        public object Window { get; }
        public int Width { get; set; }
        public MsoCTPDockPosition DockPosition { get; set; }

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible == value) return;
                visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;

        /// <summary>
        /// This only takes the pane out of its collection; no window closes, unlike VSTO, where
        /// disposing a pane also removes it from Office.
        /// </summary>
        public void Dispose()
        {
            Owner.Items.Remove(this);
        }
    }

    public class CustomTaskPaneCollection : IEnumerable, IDisposable
    {
        internal readonly List<CustomTaskPane> Items = new List<CustomTaskPane>();

        public int Count => Items.Count;
        public CustomTaskPane this[int index] => Items[index];
        public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();

        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            var pane = new CustomTaskPane(this, control, title, window);
            Items.Add(pane);
            return pane;
        }

        public void Dispose() => Items.Clear();
    }
}

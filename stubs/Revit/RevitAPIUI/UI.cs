// Stand-in for Revit's UI API (RevitAPIUI.dll): the UI application with its documents, views and selection,
// the add-in interfaces, external events, ribbon panels with push buttons, and the UI events.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Imitates Revit's UI layer in memory. Ribbon calls only record tabs, panels and buttons in
    /// lists, and selection and zoom corners are stored fields. Raised external events wait in a
    /// shared static list until the host calls RaiseIdling.
    /// </summary>
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ElementSet : List<Element> { }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
        public View View { get; set; }
        public IDictionary<string, string> JournalData { get; } = new Dictionary<string, string>();
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>A request to run a handler on Revit's API thread; the host runs pending requests when it idles
    /// (UIControlledApplication.RaiseIdling).</summary>
    public class ExternalEvent : IDisposable
    {
        internal static readonly List<ExternalEvent> All = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        public bool IsPending { get; private set; }
        private ExternalEvent(IExternalEventHandler h) { _handler = h; }
        public static ExternalEvent Create(IExternalEventHandler h) { var e = new ExternalEvent(h); lock (All) All.Add(e); return e; }
        /// <summary>
        /// Always returns Accepted, even when the event is already pending. Revit answers Pending
        /// to a second raise made before the handler has run.
        /// </summary>
        public ExternalEventRequest Raise() { IsPending = true; return ExternalEventRequest.Accepted; }
        public void Dispose() { lock (All) All.Remove(this); }
        internal void Run(UIApplication app) { if (!IsPending) return; IsPending = false; _handler.Execute(app); }
    }

    public class Rectangle
    {
        public int Left { get; } public int Top { get; } public int Right { get; } public int Bottom { get; }
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }

    public class UIView : APIObject
    {
        private readonly View _view;
        private XYZ _c0, _c1;
        public UIView(View v) { _view = v; var b = v.CropBox; _c0 = b.Transform.OfPoint(b.Min); _c1 = b.Transform.OfPoint(b.Max); }
        public ElementId ViewId => _view.Id;
        public IList<XYZ> GetZoomCorners() => new List<XYZ> { _c0, _c1 };
        public void ZoomAndCenterRectangle(XYZ a, XYZ b) { _c0 = a; _c1 = b; }
        public void ZoomToFit() { }
        /// <summary>
        /// Returns a fixed size here, while Revit gives the view window's real screen rectangle.
        /// </summary>
        public Rectangle GetWindowRectangle() => new Rectangle(0, 0, 1280, 720);
        public void Close() { }
    }

    namespace Selection
    {
        public class Selection : APIObject
        {
            private List<ElementId> _ids = new List<ElementId>();
            public ICollection<ElementId> GetElementIds() => _ids.ToList();
            public void SetElementIds(ICollection<ElementId> ids) => _ids = ids.ToList();
        }
    }

    public class UIDocument : APIObject
    {
        private readonly List<UIView> _views = new List<UIView>();
        public UIDocument(Document doc) { Document = doc; }
        public Document Document { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public View ActiveGraphicalView => ActiveView;
        public Selection.Selection Selection { get; } = new Selection.Selection();
        public IList<UIView> GetOpenUIViews()
        {
            if (ActiveView != null && _views.All(v => v.ViewId != ActiveView.Id)) _views.Add(new UIView(ActiveView));
            return _views;
        }
        public void RefreshActiveView() { }
        /// <summary>
        /// Switches the view at once, while Revit only does so after the current API call returns.
        /// </summary>
        public void RequestViewChange(View v) => ActiveView = v;
        public void ShowElements(ICollection<ElementId> ids) { }
    }

    public class UIApplication : APIObject
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application app) { Application = app; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IList<object> LoadedApplications { get; } = new List<object>();
        public UIDocument OpenAndActivateDocument(string path) => Activate(Application.OpenDocumentFile(path));
        public UIDocument OpenAndActivateDocument(ModelPath path, OpenOptions options, bool detachAndPrompt) => Activate(Application.OpenDocumentFile(path, options));
        private UIDocument Activate(Document d) { if (ActiveUIDocument?.Document != d) ActiveUIDocument = new UIDocument(d); return ActiveUIDocument; }
    }

    public class PushButtonData
    {
        public string Name { get; } public string Text { get; } public string AssemblyName { get; } public string ClassName { get; }
        // kept as objects, so that a button without images names no WPF type (Mono has no PresentationCore)
        private object _image, _largeImage;
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)_image; set => _image = value; }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)_largeImage; set => _largeImage = value; }
        internal object ImageObject => _image;
        internal object LargeImageObject => _largeImage;
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public PushButtonData(string name, string text, string assemblyName, string className) { Name = name; Text = text; AssemblyName = assemblyName; ClassName = className; }
    }

    public class RibbonItem { public string Name { get; set; } public string ItemText { get; set; } public bool Enabled { get; set; } = true; public bool Visible { get; set; } = true; public string ToolTip { get; set; } }
    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; set; } public string ClassName { get; set; }
        internal object ImageObject, LargeImageObject;
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)ImageObject; set => ImageObject = value; }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)LargeImageObject; set => LargeImageObject = value; }
    }

    public class RibbonPanel
    {
        public string Name { get; } public string Tab { get; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
        public RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public RibbonItem AddItem(PushButtonData d)
        {
            // The data's LongDescription is dropped here, while Revit's button keeps it.
            var b = new PushButton { Name = d.Name, ItemText = d.Text, AssemblyName = d.AssemblyName, ClassName = d.ClassName, ImageObject = d.ImageObject, LargeImageObject = d.LargeImageObject, ToolTip = d.ToolTip };
            Items.Add(b);
            return b;
        }
        /// <summary>
        /// Empty here, while Revit adds a separator to the panel.
        /// </summary>
        public void AddSeparator() { }
        public IList<RibbonItem> GetItems() => Items;
    }

    /// <summary>What a plug-in sees of Revit at start. The host (the example) raises its events.</summary>
    public class UIControlledApplication
    {
        public UIControlledApplication(UIApplication app) { UIApp = app; }
        public UIApplication UIApp { get; }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication => UIApp.Application.Controlled;
        public List<string> Tabs { get; } = new List<string>();
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
        public void CreateRibbonTab(string name) { if (Tabs.Contains(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("tab exists"); Tabs.Add(name); }
        /// <summary>
        /// Does not check that the tab exists, while Revit throws when it does not.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tab, string name) { var p = new RibbonPanel(tab, name); Panels.Add(p); return p; }
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
        /// <summary>Revit idles: the Idling handlers run (the sender is the UIApplication), then pending external events.</summary>
        public void RaiseIdling()
        {
            Idling?.Invoke(UIApp, new IdlingEventArgs());
            List<ExternalEvent> events; lock (ExternalEvent.All) events = ExternalEvent.All.ToList();
            foreach (var e in events) e.Run(UIApp);
        }
        public void RaiseViewActivated(View previous, View current) => ViewActivated?.Invoke(UIApp, new ViewActivatedEventArgs(previous, current));
        public void RaiseDialogBoxShowing(DialogBoxShowingEventArgs a) => DialogBoxShowing?.Invoke(UIApp, a);
    }
}

namespace Autodesk.Revit.UI.Events
{
    using Autodesk.Revit.DB.Events;
    public class IdlingEventArgs : RevitAPIEventArgs { public void SetRaiseWithoutDelay() { } }
    public class ViewActivatedEventArgs : RevitAPIEventArgs
    {
        public View PreviousActiveView { get; } public View CurrentActiveView { get; } public Document Document => CurrentActiveView?.Document;
        public ViewActivatedEventArgs(View p, View c) { PreviousActiveView = p; CurrentActiveView = c; }
    }
    public class DialogBoxShowingEventArgs : RevitAPIEventArgs
    {
        public string DialogId { get; }
        public int Result { get; private set; } = -1;
        public DialogBoxShowingEventArgs(string id) { DialogId = id; }
        public bool OverrideResult(int result) { Result = result; return true; }
    }
    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public string Message { get; }
        public TaskDialogShowingEventArgs(string id, string message) : base(id) { Message = message; }
    }
}

namespace Autodesk.Revit.UI.Macros
{
    public class UIMacroManager
    {
        public static void SetUIDocumentMacroSecurityOptions(UIApplication app, UIDocumentMacroOptions o) { }
    }
}

// Stand-in for AutoCAD's core assembly accoremgd: the application with its open documents, each a drawing
// database with an editor (current view, pick-first selection), the system variables, the plotting services
// (the plot engine writes a minimal PDF of the plotted layout's paper size; the publisher writes nothing), and the
// property inspector.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentLock : IDisposable
    {
        readonly Document doc;
        /// <summary>
        /// The lock here only counts holders on the document. Nothing is blocked while it is held,
        /// unlike AutoCAD, where a document lock keeps other access out.
        /// </summary>
        internal DocumentLock(Document doc) { this.doc = doc; doc.LockCount++; }
        public void Dispose() { doc.LockCount--; }
    }

    public class GraphicsManager
    {
        public Size DeviceIndependentDisplaySize { get; set; } = new Size(1024, 768);
    }

    /// <summary>An open drawing: its database, editor and window.</summary>
    public class Document
    {
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }
        public Autodesk.AutoCAD.Windows.Window Window { get; } = new Autodesk.AutoCAD.Windows.Window();
        public GraphicsManager GraphicsManager { get; } = new GraphicsManager();
        public int LockCount { get; internal set; }
        public bool IsClosed { get; private set; }
        public Document(string name, Database database)
        {
            Name = name;
            Database = database;
            Database.Filename = name;
            Editor = new Editor(this);
        }
        public DocumentLock LockDocument() => new DocumentLock(this);
        /// <summary>
        /// This stub returns a blank bitmap of the requested size instead of a capture of the
        /// drawing's view.
        /// </summary>
        public Bitmap CapturePreviewImage(uint width, uint height) => new Bitmap((int)width, (int)height);
        public void CloseAndDiscard() { Core.Application.DocumentManager.Close(this); IsClosed = true; }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public Document Document { get; }
        public DocumentCollectionEventArgs(Document document) { Document = document; }
    }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    /// <summary>The open documents; the active one is MdiActiveDocument.</summary>
    public class DocumentCollection : IEnumerable<Document>
    {
        readonly List<Document> docs = new List<Document>();
        Document active;
        public event DocumentCollectionEventHandler DocumentActivated;
        public Document MdiActiveDocument
        {
            get => active;
            set
            {
                active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
                if (value != null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }
        public Document CurrentDocument => active;
        public int Count => docs.Count;
        /// <summary>Opens a document on the database (in AutoCAD: read from the file) and makes it active.</summary>
        public Document Add(Document doc)
        {
            docs.Add(doc);
            MdiActiveDocument = doc;
            return doc;
        }
        /// <summary>
        /// In this stub, forReadOnly is ignored. The file only has to exist: it is never read, and
        /// the document gets a new, empty database. AutoCAD loads the drawing from the file.
        /// </summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            var doc = docs.FirstOrDefault(d => string.Equals(d.Name, fileName, StringComparison.OrdinalIgnoreCase));
            if (doc == null)
            {
                if (!File.Exists(fileName)) throw new Runtime.Exception("eFileNotFound");
                doc = new Document(fileName, new Database(true, false));
                docs.Add(doc);
            }
            MdiActiveDocument = doc;
            return doc;
        }
        internal void Close(Document doc)
        {
            docs.Remove(doc);
            if (active == doc) MdiActiveDocument = docs.LastOrDefault();
        }
        public IEnumerator<Document> GetEnumerator() => docs.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class DocumentCollectionExtension
    {
        public static Document Open(this DocumentCollection docs, string fileName, bool forReadOnly) => docs.Open(fileName, forReadOnly);
        /// <summary>
        /// The password is ignored in this stub.
        /// </summary>
        public static Document Open(this DocumentCollection docs, string fileName, bool forReadOnly, string password) => docs.Open(fileName, forReadOnly);
    }

    public class Publisher
    {
        public void PublishExecute(PlottingServices.DsdData dsd, PlottingServices.PlotConfig config) { }
    }

    /// <summary>The AutoCAD application behind the COM object model (AcadApplication).</summary>
    public class AcadApplication { }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static readonly Dictionary<string, object> sysvars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "BACKGROUNDPLOT", (short)2 }, { "ACADVER", "24.1s (LMS Tech)" }, { "TILEMODE", (short)1 },
        };
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Version Version { get; set; } = new Version(24, 1);
        public static object AcadApplication { get; } = new ApplicationServices.AcadApplication();
        public static Publisher Publisher { get; } = new Publisher();
        public static event EventHandler Idle;
        public static object GetSystemVariable(string name) =>
            sysvars.TryGetValue(name, out var v) ? v : throw new ArgumentException("eInvalidInput: " + name);
        public static object TryGetSystemVariable(string name) => sysvars.TryGetValue(name, out var v) ? v : null;
        /// <summary>Sets a variable, kept in its own type (an int set into a short variable stays a short).</summary>
        public static void SetSystemVariable(string name, object value) =>
            sysvars[name] = sysvars.TryGetValue(name, out var old) && old != null ? Convert.ChangeType(value, old.GetType()) : value;
        public static void UpdateScreen() { }
        /// <summary>The host's idle loop: AutoCAD raises Idle when it waits for input.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The full application class (acmgd); the core members are those of Core.Application.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object AcadApplication => Core.Application.AcadApplication;
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK = 5100, Cancel = -5002, Error = -5001, None = 5000 }

    public class SelectionSet
    {
        readonly ObjectId[] ids;
        SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
        public int Count => ids.Length;
    }

    public class PromptSelectionResult
    {
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
        internal PromptSelectionResult(SelectionSet value) { Value = value; Status = value == null ? PromptStatus.Error : PromptStatus.OK; }
    }

    public class Editor
    {
        readonly ApplicationServices.Document doc;
        ViewTableRecord current = new ViewTableRecord();
        internal Editor(ApplicationServices.Document doc) { this.doc = doc; }
        /// <summary>The pick-first selection (what the user selected before starting the command).</summary>
        public ObjectId[] PickFirst { get; set; }
        public PromptSelectionResult SelectImplied() => new PromptSelectionResult(PickFirst == null || PickFirst.Length == 0 ? null : SelectionSet.FromObjectIds(PickFirst));
        public void SetImpliedSelection(ObjectId[] ids) => PickFirst = ids;
        public ViewTableRecord GetCurrentView() => new ViewTableRecord
        {
            CenterPoint = current.CenterPoint, Target = current.Target, ViewDirection = current.ViewDirection, Height = current.Height,
            Width = current.Width, ViewTwist = current.ViewTwist, PerspectiveEnabled = current.PerspectiveEnabled, FrontClipAtEye = current.FrontClipAtEye
        };
        public void SetCurrentView(ViewTableRecord view) { current = view; }
        public void Regen() { }
        /// <summary>
        /// In this stub, messages go to the console through composite formatting, not to AutoCAD's
        /// command line.
        /// </summary>
        public void WriteMessage(string message, params object[] args) => Console.WriteLine(message, args);
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        /// <summary>
        /// The handle is always zero in this stub, unlike a real document window, which has a
        /// native handle.
        /// </summary>
        public IntPtr Handle { get; } = IntPtr.Zero;
    }
    public class Palette { }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum SheetType { SingleDwf = 0, MultiDwf = 1, OriginalDevice = 2, SingleDwfx = 3, MultiDwfx = 4, SinglePdf = 5, MultiPdf = 6 }
    public enum ProcessPlotState { NotPlotting = 0, ForegroundPlotting = 1, BackgroundPlotting = 2 }
    public enum MatchingPolicy { MatchDisabled = 1, MatchEnabled = 2, MatchEnabledCustom = 3, MatchEnabledTmpCustom = 4 }

    public class DsdEntry
    {
        public string DwgName { get; set; }
        public string Layout { get; set; }
        public string Title { get; set; }
        public string Nps { get; set; }
        public string NpsSourceDwg { get; set; }
    }
    public class DsdEntryCollection : List<DsdEntry> { }

    /// <summary>A publish job description (a .dsd file).</summary>
    public class DsdData
    {
        DsdEntryCollection entries = new DsdEntryCollection();
        public SheetType SheetType { get; set; }
        public string DestinationName { get; set; }
        public string ProjectPath { get; set; }
        public bool PromptForDwfName { get; set; }
        public int NoOfCopies { get; set; }
        public bool IsHomogeneous { get; set; }
        public void SetDsdEntryCollection(DsdEntryCollection c) { entries = c; }
        public DsdEntryCollection GetDsdEntryCollection() => entries;
        public void WriteDsd(string path) =>
            File.WriteAllLines(path, new[] { "[Target]", "Type=" + (int)SheetType, "DWF=" + DestinationName }
                .Concat(entries.SelectMany(e => new[] { "[DWF6Sheet:" + e.Title + "]", "DWG=" + e.DwgName, "Layout=" + e.Layout })));
        /// <summary>
        /// This does nothing in this stub, so a DsdData keeps its current entries and settings.
        /// WriteDsd above writes only the target type, the destination and each entry's drawing and
        /// layout, far fewer keys than AutoCAD writes.
        /// </summary>
        public void ReadDsd(string path) { }
    }

    public class PlotConfig { }
    public static class PlotConfigManager
    {
        /// <summary>
        /// The device name is ignored in this stub, and every call returns a new, empty config.
        /// </summary>
        public static PlotConfig SetCurrentConfig(string name) => new PlotConfig();
    }

    public class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
    }
    public class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }
        /// <summary>
        /// This checks nothing in this stub, unlike AutoCAD, where the validator rejects plot
        /// settings that do not fit the device.
        /// </summary>
        public void Validate(PlotInfo info) { }
    }
    public class PlotPageInfo { }
    public class PlotProgressDialog : IDisposable
    {
        public PlotProgressDialog(bool isPreview, int sheets, bool showCancelSheetButton) { }
        public void Dispose() { }
    }

    /// <summary>The plot engine, plotting to a file as the "DWG To PDF" device does: the stand-in has no renderer,
    /// so it writes a minimal PDF of one blank page a plotted layout, of the layout's paper size (mm, turned by its
    /// plot rotation).</summary>
    public class PlotEngine : IDisposable
    {
        string file;
        readonly List<Point2d> pages = new List<Point2d>();
        public void BeginPlot(PlotProgressDialog dlg, object parameters) { }
        public void BeginDocument(PlotInfo info, string documentName, object parameters, int copies, bool plotToFile, string fileName) { file = plotToFile ? fileName : null; }
        public void BeginPage(PlotPageInfo pageInfo, PlotInfo info, bool lastPage, object parameters)
        {
            using (var t = info.Layout.Database.TransactionManager.StartTransaction())
            {
                var layout = (Layout)t.GetObject(info.Layout, OpenMode.ForRead);
                var turned = layout.PlotRotation == PlotRotation.Degrees090 || layout.PlotRotation == PlotRotation.Degrees270;
                pages.Add(turned ? new Point2d(layout.PlotPaperSize.Y, layout.PlotPaperSize.X) : layout.PlotPaperSize);
            }
        }
        public void BeginGenerateGraphics(object parameters) { }
        public void EndGenerateGraphics(object parameters) { }
        public void EndPage(object parameters) { }
        public void EndDocument(object parameters)
        {
            if (file == null || pages.Count == 0) return;
            var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            void Obj(string body) { offsets.Add(pdf.Length); pdf.Append(offsets.Count).Append(" 0 obj\n").Append(body).Append("\nendobj\n"); }
            Obj("<< /Type /Catalog /Pages 2 0 R >>");
            Obj("<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (3 + i) + " 0 R")) + "] /Count " + pages.Count + " >>");
            foreach (var p in pages)
                Obj(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {p.X * 72 / 25.4:0.##} {p.Y * 72 / 25.4:0.##}] >>"));
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(offsets.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(offsets.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(file, pdf.ToString(), System.Text.Encoding.ASCII);
        }
        public void EndPlot(object parameters) { }
        public void Dispose() { }
    }
    public static class PlotFactory
    {
        /// <summary>
        /// This is fixed at NotPlotting in this stub, so callers always see that no plot is
        /// running.
        /// </summary>
        public static ProcessPlotState ProcessPlotState => ProcessPlotState.NotPlotting;
        public static PlotEngine CreatePublishEngine() => new PlotEngine();
    }
}

namespace Autodesk.AutoCAD.Internal.PropertyInspector
{
    public class CollectionVector
    {
        readonly List<object> items;
        internal CollectionVector(List<object> items) { this.items = items; }
        public int Count() => items.Count;
        public object Item(int index) => items[index];
    }

    public class PropertyCollectable : IDisposable
    {
        readonly Func<Entity, object> read;
        public string Name { get; }
        internal PropertyCollectable(string name, Func<Entity, object> read) { Name = name; this.read = read; }
        /// <summary>Reads the property of the object behind the COM pointer (see GetIUnknownFromObjectId).</summary>
        public bool GetValue(IntPtr unknown, ref object value)
        {
            if (!ObjectPropertyManagerPropertyUtility.objects.TryGetValue(unknown, out var ent)) return false;
            value = read(ent);
            return true;
        }
        public void Dispose() { }
    }

    public class CategoryCollectable : IDisposable
    {
        public string Name { get; }
        public int CategoryId { get; }
        public CollectionVector Properties { get; }
        internal CategoryCollectable(string name, int id, params PropertyCollectable[] props) { Name = name; CategoryId = id; Properties = new CollectionVector(props.Cast<object>().ToList()); }
        public void Dispose() { }
    }

    /// <summary>The Properties palette's categories of an entity: General (colour, layer) and 3D Visualization (material).</summary>
    public static class ObjectPropertyManagerProperties
    {
        /// <summary>
        /// The id and both flags are ignored in this stub. Every object gets the same two
        /// categories, read from whatever entity the COM key later names, while AutoCAD lists the
        /// properties of the object's own type.
        /// </summary>
        public static CollectionVector GetProperties(ObjectId id, bool bSubEntity, bool bChildren) => new CollectionVector(new List<object>
        {
            new CategoryCollectable("General", 1, new PropertyCollectable("Color", e => e.Color.ToString()), new PropertyCollectable("Layer", e => e.Layer)),
            new CategoryCollectable("3D Visualization", 2, new PropertyCollectable("Material", e => e.Material)),
        });
    }

    public static class ObjectPropertyManagerPropertyUtility
    {
        internal static readonly Dictionary<IntPtr, Entity> objects = new Dictionary<IntPtr, Entity>();
        /// <summary>The COM object of a database entity (here a key naming it); zero for anything else.</summary>
        public static IntPtr GetIUnknownFromObjectId(ObjectId id)
        {
            if (!id.IsValid || !(id.Database.TransactionManager.StartTransaction().GetObject(id, OpenMode.ForRead) is Entity ent)) return IntPtr.Zero;
            var key = new IntPtr(id.Handle.Value);
            objects[key] = ent;
            return key;
        }
    }
}

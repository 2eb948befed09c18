// Stand-in for Revit's API (RevitAPI.dll): printing (to a minimal PDF, as a PDF printer driver writes) and export
// options, worksharing, model paths, failures, labels and units, the application, document events,
// rendering assets, point clouds, attributes and exceptions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Autodesk.Revit.DB
{
    public class ImageExportOptions : APIObject
    {
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_150;
        public bool ShouldCreateWebSite { get; set; }
        public ExportRange ExportRange { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public int PixelSize { get; set; } = 512;
        public int Zoom { get; set; } = 100;
        public ZoomFitType ZoomType { get; set; }
        public IList<ElementId> Views { get; private set; } = new List<ElementId>();
        public void SetViewsAndSheets(IList<ElementId> views) => Views = views;
        /// <summary>The file written for a view: FilePath, then " - " and the view's name, with the type's extension.</summary>
        public static string GetFileName(Document doc, ElementId viewId) => GetFileNameCore(doc, viewId, null);
        private static string GetFileNameCore(Document doc, ElementId viewId, ImageExportOptions o) => null;
        public string GetFileName(Document doc, ElementId viewId, bool unused = false)
        {
            var v = doc.GetElement(viewId) as View;
            var ext = HLRandWFViewsFileType == ImageFileType.PNG ? ".png" : ".jpg";
            return FilePath + " - " + (v is ViewSheet s ? "Sheet - " + s.SheetNumber + " - " : (v?.ViewType.ToString() ?? "") + " - ") + (v?.Name ?? "") + ext;
        }
    }

    public class DWFExportOptions : APIObject
    {
        public bool CropBoxVisible { get; set; }
        public bool ExportObjectData { get; set; }
        public bool MergedViews { get; set; }
    }
    public class DWFXExportOptions : DWFExportOptions { }

    public class PaperSize : APIObject { public string Name { get; set; } = ""; }
    public class PaperSizeSet : List<PaperSize> { }

    public class PrintParameters : APIObject
    {
        public PaperSize PaperSize { get; set; } = new PaperSize { Name = "A4" };
        public MarginType MarginType { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public ZoomType ZoomType { get; set; }
        public int Zoom { get; set; } = 100;
    }

    public interface IPrintSetting { PrintParameters PrintParameters { get; } }

    public class PrintSetting : Element, IPrintSetting { public PrintParameters PrintParameters { get; } = new PrintParameters(); }
    public class InSessionPrintSetting : APIObject, IPrintSetting { public PrintParameters PrintParameters { get; } = new PrintParameters(); }

    public class PrintSetup : APIObject
    {
        public IPrintSetting CurrentPrintSetting { get; set; } = new InSessionPrintSetting();
        public IPrintSetting InSession { get; } = new InSessionPrintSetting();
        /// <summary>
        /// In this stub SaveAs and Delete change nothing and always answer true. Revit saves or
        /// deletes the named print setting.
        /// </summary>
        public bool SaveAs(string name) => true;
        public bool Delete() => true;
    }

    public class ViewSheetSet : Element { public ViewSet Views { get; set; } = new ViewSet(); }

    public class ViewSheetSetting : APIObject
    {
        public ViewSheetSet CurrentViewSheetSet { get; set; } = new ViewSheetSet();
        public ViewSheetSet InSession { get; } = new ViewSheetSet();
        /// <summary>
        /// In this stub these store and remove nothing and always answer true. Revit saves or
        /// deletes the named view sheet set.
        /// </summary>
        public bool SaveAs(string name) => true;
        public bool Delete() => true;
    }

    /// <summary>Print settings of a document. Printing is the host's: SubmitPrint prints nothing and answers false.</summary>
    public class PrintManager : Element
    {
        public PrintSetup PrintSetup { get; } = new PrintSetup();
        public ViewSheetSetting ViewSheetSetting { get; } = new ViewSheetSetting();
        public string PrintToFileName { get; set; } = "";
        public bool PrintToFile { get; set; }
        public bool CombinedFile { get; set; }
        public PrintRange PrintRange { get; set; }
        public string PrinterName { get; private set; } = "";
        public PaperSizeSet PaperSizes { get; } = new PaperSizeSet { new PaperSize { Name = "A4" }, new PaperSize { Name = "A3" } };
        /// <summary>
        /// In this stub Apply does nothing. In Revit it commits the current print settings to the
        /// document.
        /// </summary>
        public void Apply() { }
        public void SelectNewPrintDriver(string name) => PrinterName = name;
        /// <summary>Prints the selected view set (or the active view) to PrintToFileName, as a PDF printer driver does:
        /// the stand-in has no renderer, so it writes a minimal PDF of one blank page a view, of the view's outline size
        /// (feet, 864 points a foot).</summary>
        public bool SubmitPrint() => Print(PrintRange == PrintRange.Select ? ViewSheetSetting.CurrentViewSheetSet.Views.ToList() : new List<View> { Document?.ActiveView });
        public bool SubmitPrint(View v) => Print(new List<View> { v });

        private bool Print(List<View> views)
        {
            views.RemoveAll(v => v == null);
            if (string.IsNullOrEmpty(PrintToFileName) || views.Count == 0) return false;
            var pdf = new System.Text.StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            void Obj(string body) { offsets.Add(pdf.Length); pdf.Append(offsets.Count).Append(" 0 obj\n").Append(body).Append("\nendobj\n"); }
            Obj("<< /Type /Catalog /Pages 2 0 R >>");
            Obj("<< /Type /Pages /Kids [" + string.Join(" ", views.Select((v, i) => (3 + i) + " 0 R")) + "] /Count " + views.Count + " >>");
            foreach (var v in views)
                Obj(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {(v.Outline.Max.U - v.Outline.Min.U) * 864:0.##} {(v.Outline.Max.V - v.Outline.Min.V) * 864:0.##}] >>"));
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(offsets.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(offsets.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            System.IO.File.WriteAllText(PrintToFileName, pdf.ToString(), System.Text.Encoding.ASCII);
            return true;
        }
    }

    public class ModelPath : APIObject
    {
        internal readonly string Path;
        public ModelPath(string path) { Path = path; }
        public bool ServerPath => Path != null && Path.StartsWith("RSN://", StringComparison.OrdinalIgnoreCase);
        public string CentralServerPath => ServerPath ? Path.Substring(6).Split('/')[0] : "";
        /// <summary>
        /// In this stub both identifiers are always Guid.Empty. Revit returns the model's and the
        /// project's identifiers.
        /// </summary>
        public Guid GetModelGUID() => Guid.Empty;
        public Guid GetProjectGUID() => Guid.Empty;
        public bool Empty => string.IsNullOrEmpty(Path);
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);
        public static string ConvertModelPathToUserVisiblePath(ModelPath p) => p?.Path ?? "";
    }

    public class OpenOptions : APIObject
    {
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public bool Audit { get; set; }
        public bool AllowOpeningLocalByWrongUser { get; set; }
        public WorksetConfiguration WorksetConfiguration { get; private set; }
        public void SetOpenWorksetsConfiguration(WorksetConfiguration c) => WorksetConfiguration = c;
    }

    public class WorksetConfiguration : APIObject
    {
        public WorksetConfigurationOption Option { get; }
        public List<WorksetId> Opened { get; } = new List<WorksetId>();
        public List<WorksetId> Closed { get; } = new List<WorksetId>();
        public WorksetConfiguration() { }
        public WorksetConfiguration(WorksetConfigurationOption option) { Option = option; }
        public void Open(IList<WorksetId> ids) => Opened.AddRange(ids);
        public void Open(WorksetId id) => Opened.Add(id);
        public void Close(IList<WorksetId> ids) => Closed.AddRange(ids);
    }

    public class ReloadLatestOptions : APIObject { }
    public class TransactWithCentralOptions : APIObject { }
    /// <summary>
    /// In this stub the flag is ignored. In Revit it decides whether all owned elements and
    /// worksets are given up.
    /// </summary>
    public class RelinquishOptions : APIObject { public RelinquishOptions(bool all) { } }

    public class WorksharingTooltipInfo : APIObject
    {
        public string Creator { get; set; } = "";
        public string LastChangedBy { get; set; } = "";
        public string Owner { get; set; } = "";
    }

    public static class WorksharingUtils
    {
        /// <summary>
        /// In this stub these answer default values, an empty workset list and an empty result
        /// without reading the model or its central file, and RelinquishOwnership gives up nothing.
        /// Revit queries and changes ownership in the worksharing model.
        /// </summary>
        public static CheckoutStatus GetCheckoutStatus(Document doc, ElementId id) => default;
        public static ModelUpdatesStatus GetModelUpdatesStatus(Document doc, ElementId id) => default;
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document doc, ElementId id) => new WorksharingTooltipInfo();
        public static IList<WorksetPreview> GetUserWorksetInfo(ModelPath path) => new List<WorksetPreview>();
        public static RelinquishedItems RelinquishOwnership(Document doc, RelinquishOptions o, TransactWithCentralOptions t) => new RelinquishedItems();
    }
    public class RelinquishedItems : APIObject { }

    public class FailureMessageAccessor : APIObject
    {
        public FailureSeverity Severity { get; set; } = FailureSeverity.Warning;
        public string Description { get; set; } = "";
        public List<ElementId> FailingElements { get; } = new List<ElementId>();
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Description;
        public ICollection<ElementId> GetFailingElementIds() => FailingElements;
    }

    public class FailuresAccessor : APIObject
    {
        private readonly Document _doc;
        public List<FailureMessageAccessor> Messages { get; } = new List<FailureMessageAccessor>();
        public FailuresAccessor(Document doc) { _doc = doc; }
        public IList<FailureMessageAccessor> GetFailureMessages() => Messages;
        public void DeleteWarning(FailureMessageAccessor m) => Messages.Remove(m);
        public void DeleteElements(IList<ElementId> ids) => _doc.Delete(ids.ToList());
        public Document GetDocument() => _doc;
    }

    public static class LabelUtils
    {
        /// <summary>
        /// Here the labels are enum names, with categories stripped of their OST_ prefix. They are
        /// not the localized, user-visible names that Revit returns.
        /// </summary>
        public static string GetLabelFor(BuiltInParameter p) => p.ToString();
        public static string GetLabelFor(BuiltInParameterGroup g) => g == BuiltInParameterGroup.INVALID ? "Other" : g.ToString();
        public static string GetLabelFor(BuiltInCategory c) => c.ToString().Replace("OST_", "");
        public static string GetLabelFor(Category c) => c?.Name ?? "";
        public static string GetLabelFor(UnitType u) => u.ToString();
    }

    /// <summary>Formats a value in internal units (feet) for display: lengths in metres, areas in m², volumes in m³, angles in degrees.</summary>
    public static class UnitFormatUtils
    {
        /// <summary>
        /// In this stub the units, maxAccuracy and forEditing arguments are ignored, so the
        /// document's unit settings never change the text. Revit formats by those settings.
        /// </summary>
        public static string Format(Units units, UnitType type, double value, bool maxAccuracy, bool forEditing)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            switch (type)
            {
                case UnitType.UT_Length: return (value * 0.3048).ToString("0.###", ci) + " m";
                case UnitType.UT_Area: return (value * 0.3048 * 0.3048).ToString("0.###", ci) + " m²";
                case UnitType.UT_Volume: return (value * 0.3048 * 0.3048 * 0.3048).ToString("0.###", ci) + " m³";
                case UnitType.UT_Angle: return (value * 180 / Math.PI).ToString("0.##", ci) + "°";
                default: return value.ToString("0.###", ci);
            }
        }
    }

    public static class UnitUtils
    {
        /// <summary>
        /// In this stub only metres, centimetres, millimetres and decimal inches are converted, and
        /// any other display unit passes the value through unchanged. Revit converts every unit.
        /// For example, 10 feet to DUT_MILLIMETERS gives 3048.
        /// </summary>
        public static double ConvertFromInternalUnits(double v, DisplayUnitType u) =>
            u == DisplayUnitType.DUT_METERS ? v * 0.3048 : u == DisplayUnitType.DUT_CENTIMETERS ? v * 30.48 : u == DisplayUnitType.DUT_MILLIMETERS ? v * 304.8 : u == DisplayUnitType.DUT_DECIMAL_INCHES ? v * 12 : v;
        /// <summary>
        /// The value is divided by the factor for one foot, so 3048 millimetres gives 10 feet. A
        /// unit the stub doesn't convert divides by 1 and comes back unchanged.
        /// </summary>
        public static double ConvertToInternalUnits(double v, DisplayUnitType u) => v / ConvertFromInternalUnits(1, u);
    }

    public static class ExportUtils
    {
        /// <summary>The GUID of an element for export: its unique id's episode GUID with the element id folded into its last part.</summary>
        public static Guid GetExportId(Document doc, ElementId id)
        {
            var e = doc.GetElement(id);
            if (e == null || e.UniqueId.Length < 36 || !Guid.TryParse(e.UniqueId.Substring(0, 36), out var g)) return Guid.Empty;
            var b = g.ToByteArray();
            int idPart = e.UniqueId.Length > 37 ? Convert.ToInt32(e.UniqueId.Substring(37), 16) : 0;
            var last = BitConverter.ToInt32(b, 12) ^ idPart;
            Array.Copy(BitConverter.GetBytes(last), 0, b, 12, 4);
            return new Guid(b);
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }
    public class RevitAPIPreEventArgs : RevitAPIEventArgs { }
    public class RevitAPIPostEventArgs : RevitAPIEventArgs { public RevitAPIEventStatus Status { get; set; } = RevitAPIEventStatus.Succeeded; }
    public class DocumentOpenedEventArgs : RevitAPIPostEventArgs { public Document Document { get; } public DocumentOpenedEventArgs(Document d) { Document = d; } }
    public class DocumentCreatedEventArgs : RevitAPIPostEventArgs { public Document Document { get; } public DocumentCreatedEventArgs(Document d) { Document = d; } }
    public class DocumentClosingEventArgs : RevitAPIPreEventArgs { public Document Document { get; } public int DocumentId { get; } public DocumentClosingEventArgs(Document d) { Document = d; } }
    public class DocumentClosedEventArgs : RevitAPIPostEventArgs { public int DocumentId { get; set; } }
    public class DocumentSavedAsEventArgs : RevitAPIPostEventArgs
    {
        public Document Document { get; } public string OriginalPath { get; }
        public DocumentSavedAsEventArgs(Document d, string originalPath) { Document = d; OriginalPath = originalPath; }
    }
    public class DocumentWorksharingEnabledEventArgs : RevitAPIEventArgs
    {
        private readonly Document _d; public DocumentWorksharingEnabledEventArgs(Document d) { _d = d; }
        public Document GetDocument() => _d;
    }
    public class FailuresProcessingEventArgs : RevitAPIPreEventArgs
    {
        private readonly FailuresAccessor _a;
        public FailureProcessingResult ProcessingResult { get; private set; } = FailureProcessingResult.Continue;
        public FailuresProcessingEventArgs(FailuresAccessor a) { _a = a; }
        public FailuresAccessor GetFailuresAccessor() => _a;
        public void SetProcessingResult(FailureProcessingResult r) => ProcessingResult = r;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;

    public class ControlledApplication : APIObject
    {
        public string VersionName { get; set; } = "Autodesk Revit 2019";
        public string VersionNumber { get; set; } = "2019";
        public event EventHandler<DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;
        public void RaiseDocumentOpened(Document d) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(d));
        public void RaiseDocumentCreated(Document d) => DocumentCreated?.Invoke(this, new DocumentCreatedEventArgs(d));
        public void RaiseDocumentClosing(Document d) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(d));
        public void RaiseDocumentClosed() => DocumentClosed?.Invoke(this, new DocumentClosedEventArgs());
        public void RaiseDocumentSavedAs(Document d, string original) => DocumentSavedAs?.Invoke(this, new DocumentSavedAsEventArgs(d, original));
        public void RaiseFailuresProcessing(FailuresAccessor a) => FailuresProcessing?.Invoke(this, new FailuresProcessingEventArgs(a));
        public bool HasFailuresProcessing => FailuresProcessing != null;
    }

    /// <summary>The Revit session: its version, language, open documents and material assets.</summary>
    public class Application : APIObject
    {
        public ControlledApplication Controlled { get; } = new ControlledApplication();
        public string VersionName => Controlled.VersionName;
        public string VersionNumber => Controlled.VersionNumber;
        public string VersionBuild { get; set; } = "20190101_0000(x64)";
        public Autodesk.Revit.ApplicationServices.LanguageType Language { get; set; } = LanguageType.English_USA;
        public string RecordingJournalFilename { get; set; } = "";
        public string Username { get; set; } = Environment.UserName;
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public List<Document> Documents { get; } = new List<Document>();
        public List<Autodesk.Revit.DB.Visual.Asset> Assets { get; } = new List<Autodesk.Revit.DB.Visual.Asset>();
        /// <summary>
        /// In this stub the type argument is ignored and every asset is returned. Revit lists only
        /// the assets of the given type.
        /// </summary>
        public IList<Autodesk.Revit.DB.Visual.Asset> get_Assets(Autodesk.Revit.DB.Visual.AssetType type) => Assets;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing
        {
            add => Controlled.FailuresProcessing += value; remove => Controlled.FailuresProcessing -= value;
        }
        public event EventHandler<DocumentWorksharingEnabledEventArgs> DocumentWorksharingEnabled;
        /// <summary>Opens a document: an open one with that path, else a new empty document with that path.</summary>
        public Document OpenDocumentFile(ModelPath path, OpenOptions options) => OpenDocumentFile(ModelPathUtils.ConvertModelPathToUserVisiblePath(path));
        public Document OpenDocumentFile(string path)
        {
            var d = Documents.FirstOrDefault(x => x.PathName == path && x.IsValidObject);
            if (d == null)
            {
                d = new Document(this) { PathName = path, Title = System.IO.Path.GetFileNameWithoutExtension(path) };
                Documents.Add(d);
                Controlled.RaiseDocumentOpened(d);
            }
            return d;
        }
    }

    public enum LanguageType { Unknown = -1, English_USA = 0, German, Spanish, French, Italian, Dutch, Chinese_Simplified, Chinese_Traditional, Japanese, Korean, Russian, Czech, Polish, Hungarian, Brazilian_Portuguese, English_GB }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public Autodesk.Revit.DB.Options NewGeometryOptions() => new Autodesk.Revit.DB.Options();
    }
}

namespace Autodesk.Revit.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute { public RegenerationOption Option { get; } public RegenerationAttribute(RegenerationOption o) { Option = o; } }
    [AttributeUsage(AttributeTargets.Class)]
    public class JournalingAttribute : Attribute { public JournalingMode Mode { get; } public JournalingAttribute(JournalingMode m) { Mode = m; } }
    public enum TransactionMode { Manual, ReadOnly }
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionMode Mode { get; } public TransactionAttribute(TransactionMode m) { Mode = m; } }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException { public ApplicationException() { } public ApplicationException(string m) : base(m) { } }
    public class InternalException : ApplicationException { public InternalException(string m = "") : base(m) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string m = "") : base(m) { } }
    public class CentralModelException : ApplicationException { public CentralModelException(string m = "") : base(m) { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string m = "") : base(m) { } }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement { public Solid ClosedShellSolid { get; set; } public GeometryElement ClosedShell => Geometry; }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement { public GeometryElement ClosedShell => Geometry; }
}

namespace Autodesk.Revit.DB.PointClouds
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CloudPoint
    {
        public float X; public float Y; public float Z; public int Color;
        public CloudPoint(double x, double y, double z, int color) { X = (float)x; Y = (float)y; Z = (float)z; Color = color; }
    }

    public class PointCollection : IEnumerable<CloudPoint>, IDisposable
    {
        private readonly CloudPoint[] _points; private GCHandle _handle;
        public PointCollection(IList<CloudPoint> points) { _points = points.ToArray(); }
        public int Count => _points.Length;
        public IntPtr GetPointBufferPointer() { if (!_handle.IsAllocated) _handle = GCHandle.Alloc(_points, GCHandleType.Pinned); return _handle.AddrOfPinnedObject(); }
        public IEnumerator<CloudPoint> GetEnumerator() => ((IEnumerable<CloudPoint>)_points).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { if (_handle.IsAllocated) _handle.Free(); }
    }

    public class PointCloudFilter : IDisposable
    {
        public IList<Plane> Planes { get; }
        public PointCloudFilter(IList<Plane> planes) { Planes = planes; }
        public void Dispose() { }
    }

    public static class PointCloudFilterFactory
    {
        public static PointCloudFilter CreateMultiPlaneFilter(IList<Plane> planes) => new PointCloudFilter(planes);
        /// <summary>
        /// In this stub exactPlaneCount is ignored, and the filter only holds its planes without
        /// testing any points. Revit's filter tests points against the planes.
        /// </summary>
        public static PointCloudFilter CreateMultiPlaneFilter(IList<Plane> planes, int exactPlaneCount) => new PointCloudFilter(planes);
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty : APIObject
    {
        public string Name { get; set; } = "";
        public AssetPropertyType Type { get; set; }
        public List<Asset> Connected { get; } = new List<Asset>();
        public int NumberOfConnectedProperties => Connected.Count;
        public AssetProperty GetConnectedProperty(int i) => Connected[i];
        public IList<AssetProperty> GetAllConnectedProperties() => Connected.Cast<AssetProperty>().ToList();
    }
    public class AssetProperties : AssetProperty, IEnumerable<AssetProperty>
    {
        public List<AssetProperty> Properties { get; } = new List<AssetProperty>();
        public int Size => Properties.Count;
        public AssetProperty this[int i] => Properties[i];
        public AssetProperty this[string name] => Properties.FirstOrDefault(p => p.Name == name);
        public AssetProperty FindByName(string name) => this[name];
        public IEnumerator<AssetProperty> GetEnumerator() => Properties.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class Asset : AssetProperties
    {
        public string LibraryName { get; set; } = "";
        public string Title { get; set; } = "";
        public AssetType AssetType { get; set; } = AssetType.Appearance;
    }
    public class AssetPropertyString : AssetProperty { public string Value { get; set; } = ""; public AssetPropertyString() { Type = AssetPropertyType.APT_String; } }
    public class AssetPropertyBoolean : AssetProperty { public bool Value { get; set; } public AssetPropertyBoolean() { Type = AssetPropertyType.APT_Boolean; } }
    public class AssetPropertyInteger : AssetProperty { public int Value { get; set; } public AssetPropertyInteger() { Type = AssetPropertyType.APT_Integer; } }
    public class AssetPropertyDouble : AssetProperty { public double Value { get; set; } public AssetPropertyDouble() { Type = AssetPropertyType.APT_Double; } }
    public class AssetPropertyDistance : AssetProperty
    {
        public double Value { get; set; } public DisplayUnitType DisplayUnitType { get; set; } = DisplayUnitType.DUT_DECIMAL_INCHES;
        public AssetPropertyDistance() { Type = AssetPropertyType.APT_Distance; }
    }
    public class AssetPropertyDoubleArray2d : AssetProperty { public double[] Value { get; set; } = new double[2]; public AssetPropertyDoubleArray2d() { Type = AssetPropertyType.APT_DoubleArray2d; } }
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        public double[] Values { get; set; } = new double[4];
        public IList<double> GetValueAsDoubles() => Values;
        public AssetPropertyDoubleArray4d() { Type = AssetPropertyType.APT_DoubleArray4d; }
    }
    public class AssetPropertyList : AssetProperty
    {
        public List<AssetProperty> Items { get; } = new List<AssetProperty>();
        public IList<AssetProperty> GetValue() => Items;
        public AssetPropertyList() { Type = AssetPropertyType.APT_List; }
    }
    public class AssetPropertyReference : AssetProperty { public AssetPropertyReference() { Type = AssetPropertyType.APT_Reference; } }
}

// Stand-in for MicroStation CONNECT's Bentley.DgnPlatformNET elements, views, levels, EC properties
// and graphics output: only what the MicroStation plug-in (021) uses. An element keeps its
// geometry as a triangle mesh (points and index triples) in model UORs; Process hands it on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Bentley.GeometryNET;
using Bentley.DgnPlatformNET.Elements;

namespace Bentley.DgnPlatformNET.Elements
{
    public enum MSElementType
    {
        CellHeader = 2, Line = 3, LineString = 4, Shape = 6, Curve = 11, ComplexShape = 14, Ellipse = 15, Arc = 16,
        Surface = 18, Solid = 19, BsplineCurve = 27, SharedCellInstance = 35, ExtendedElement = 106
    }

    public class Element
    {
        static readonly Dictionary<IntPtr, Element> byRef = new Dictionary<IntPtr, Element>();
        /// <summary>The element's native record, as the host's native libraries read it (LP64):
        /// int32 level id, int32 0, int64 point count, double* XYZ, byte* RGB, char* file name.</summary>
        readonly IntPtr nativeRef = Marshal.AllocHGlobal(40);
        internal readonly List<Element> children = new List<Element>();

        public MSElementType ElementType { get; }
        public virtual string TypeName => ElementType.ToString();
        public DgnModel Model { get; internal set; }
        public DgnModel DgnModel => Model;
        public DgnModelRef DgnModelRef => Model;
        public ElementId ElementId { get; internal set; }
        public LevelId LevelId { get; set; }
        public string Description { get; set; } = "";
        public bool IsGraphics { get; set; } = true;
        public bool IsInvisible { get; set; }
        public bool IsValid => Model != null;
        public string AuthoringToolId { get; set; }
        /// <summary>The geometry, in model UORs: points and triangles (three indexes each).</summary>
        public List<DPoint3d> Points { get; } = new List<DPoint3d>();
        public List<int> Triangles { get; } = new List<int>();
        /// <summary>Line color as TBGR, fill color as RGBA bytes, transparency 0..1.</summary>
        public uint LineColor { get; set; }
        public uint FillColor { get; set; }
        /// <summary>EC properties: instance class name, then property name and value.</summary>
        public List<DgnEC.ECInstance> Properties { get; } = new List<DgnEC.ECInstance>();

        public Element(MSElementType type)
        {
            ElementType = type;
            for (int i = 0; i < 40; i += 8) Marshal.WriteInt64(nativeRef, i, 0);
            lock (byRef) byRef[nativeRef] = this;
        }
        /// <summary>The element a native element ref stands for (the host's own lookup).</summary>
        public static Element FromNativeElementRef(IntPtr r) { lock (byRef) return byRef.TryGetValue(r, out var e) ? e : null; }
        /// <summary>The native record, written from the element as it is now.</summary>
        public virtual IntPtr GetNativeElementRef()
        {
            Marshal.WriteInt32(nativeRef, 0, (int)LevelId);
            if (this is PointCloudElement cloud)
            {
                for (int i = 16; i < 40; i += 8) Marshal.FreeHGlobal(Marshal.ReadIntPtr(nativeRef, i));
                var xyz = Points.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray();
                IntPtr pXyz = Marshal.AllocHGlobal(Math.Max(1, xyz.Length * 8)), pRgb = Marshal.AllocHGlobal(Math.Max(1, cloud.Colors.Count));
                Marshal.Copy(xyz, 0, pXyz, xyz.Length);
                Marshal.Copy(cloud.Colors.ToArray(), 0, pRgb, cloud.Colors.Count);
                Marshal.WriteInt64(nativeRef, 8, Points.Count);
                Marshal.WriteIntPtr(nativeRef, 16, pXyz);
                Marshal.WriteIntPtr(nativeRef, 24, pRgb);
                Marshal.WriteIntPtr(nativeRef, 32, cloud.FileName == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(cloud.FileName));
            }
            return nativeRef;
        }
        public IEnumerable<Element> GetChildren() => children;
        public void AddChild(Element e) { e.Model = Model; children.Add(e); }
        public StatusInt AddToModel() => Model == null ? StatusInt.Error : Model.Add(this);
        public StatusInt AddToModel(DgnModel model) => model.Add(this);
        public StatusInt DeleteFromModel() => Model == null ? StatusInt.Error : Model.Remove(this);
        internal void SetModel(DgnModel m) { Model = m; }
        public DRange3d Range => DRange3d.FromArray(Points);
    }

    public class DisplayableElement : Element
    {
        public DisplayableElement(MSElementType type) : base(type) { }
        public StatusInt CalcElementRange(out DRange3d range)
        {
            range = Range;
            return Points.Count == 0 ? StatusInt.Error : StatusInt.Success;
        }
        public Material Material { get; set; }
        public MaterialPropertiesExtension GetAsMaterialPropertiesExtension() => new MaterialPropertiesExtension(this);
    }

    public class MaterialPropertiesExtension
    {
        readonly DisplayableElement element;
        internal MaterialPropertiesExtension(DisplayableElement e) { element = e; }
        /// <summary>
        /// In this stub the projection is always None, and at 103 the parameters stay empty and the
        /// call returns false; MicroStation reads both from the material attached to the element.
        /// </summary>
        public ProjectionAttachmentType FindMaterialProjection() => ProjectionAttachmentType.None;
        public Material FindMaterialAttachment(DgnModelRef modelRef) => element.Material;
        public bool GetMaterialProjectionParameters(ProjectionAttachmentType type, MapUnits units, out MaterialProjectionParameters parameters)
        {
            parameters = new MaterialProjectionParameters();
            return false;
        }
    }

    public class PointCloudElement : DisplayableElement
    {
        /// <summary>Points (XYZ in UORs) and their colours (RGB).</summary>
        public List<byte> Colors { get; } = new List<byte>();
        public string FileName { get; set; }
        public PointCloudElement() : base(MSElementType.ExtendedElement) { }
        public override string TypeName => "Point Cloud";
    }

    public class RasterFrameElement : DisplayableElement
    {
        public RasterFrameElement() : base(MSElementType.ExtendedElement) { }
        public override string TypeName => "Raster Frame";
    }

    public class Type { }

    /// <summary>A complex element (cell, shape or boundary) holding others.</summary>
    public class Type2Element : DisplayableElement
    {
        readonly string typeName;
        public Type2Element(string typeName) : base(MSElementType.CellHeader) { this.typeName = typeName; }
        public override string TypeName => typeName;
    }
}

namespace Bentley.DgnPlatformNET
{
    public class Material
    {
        public string Name { get; set; }
    }

    public class MaterialProjectionParameters { }

    /// <summary>A point cloud element seen as a query.</summary>
    public class PointCloudQuery : Element
    {
        public PointCloudElement Cloud { get; }
        PointCloudQuery(PointCloudElement e) : base(e.ElementType) { Cloud = e; Model = e.Model; ElementId = e.ElementId; }
        public static PointCloudQuery GetAsPointCloudQuery(Element e) => e is PointCloudElement pc ? new PointCloudQuery(pc) : null;
        public new DgnModel DgnModel => Cloud.DgnModel;
        public new string Description => Cloud.FileName;
        public override IntPtr GetNativeElementRef() => Cloud.GetNativeElementRef();
    }

    public class ElementDisplayParameters
    {
        public uint LineColor { get; set; }
        public uint LineColorTBGR { get; set; }
        public bool IsLineColorTBGR { get; set; }
        public LevelId Level { get; set; }
        public double Transparency { get; set; }
    }

    public class ElementMatSymbology
    {
        public uint FillColor { get; set; }
        public uint LineColor { get; set; }
    }

    /// <summary>The element's triangles, as the host hands them to a graphics processor.</summary>
    public class PolyfaceHeader
    {
        public IList<DPoint3d> Point { get; }
        public IList<int> PointIndex { get; }
        public PolyfaceHeader(IList<DPoint3d> points, IList<int> indexes) { Point = points; PointIndex = indexes; }
    }

    public abstract class ElementGraphicsProcessor
    {
        public virtual void AnnounceTransform(DTransform3d trans) { }
        public virtual void AnnounceElementDisplayParameters(ElementDisplayParameters displayParams) { }
        public virtual void AnnounceElementMatSymbology(ElementMatSymbology matSymb) { }
        public virtual bool ProcessAsFacets(bool isPolyface) => true;
        public virtual BentleyStatus ProcessFacets(PolyfaceHeader meshData, bool filled) => BentleyStatus.Success;
    }

    public enum BentleyStatus { Success = 0, Error = 32768 }

    public static class ElementGraphicsOutput
    {
        /// <summary>Announces the element's symbology, then its facets (and its children's).</summary>
        public static void Process(Element element, ElementGraphicsProcessor processor)
        {
            // Every element is announced with an identity transform here, and its facets are its
            // stored Points and Triangles as they stand, not facets MicroStation strokes from the
            // element's geometry.
            processor.AnnounceTransform(DTransform3d.Identity);
            processor.AnnounceElementDisplayParameters(new ElementDisplayParameters { LineColor = element.LineColor, LineColorTBGR = element.LineColor, IsLineColorTBGR = true, Level = element.LevelId });
            processor.AnnounceElementMatSymbology(new ElementMatSymbology { FillColor = element.FillColor, LineColor = element.LineColor });
            if (element.Triangles.Count > 0)
                processor.ProcessFacets(new PolyfaceHeader(element.Points, element.Triangles), true);
            foreach (var child in element.GetChildren())
                Process(child, processor);
        }
    }

    public class ElementPropertiesSetter
    {
        double? transparency;
        LevelId? level;
        public void SetTransparency(double t) { transparency = t; }
        public void SetLevel(LevelId l) { level = l; }
        public bool Apply(Element e)
        {
            // Only the level is applied, and the result is always true; the value given to
            // SetTransparency is kept but never reaches the element, whereas MicroStation's setter
            // applies the transparency too.
            if (level.HasValue) e.LevelId = level.Value;
            return true;
        }
    }

    public static class DraftingElementSchema
    {
        /// <summary>A solid as an element: the extruded profile's corners.</summary>
        public static Element ToElement(DgnModel model, SolidPrimitive solid, Element templateElement)
        {
            // The template element is ignored, and only the profile's corners and their extruded
            // copies are stored, with no triangles, so Process announces no facets for this
            // element; MicroStation builds a solid element that takes its symbology from the
            // template.
            var e = new DisplayableElement(MSElementType.Solid);
            e.SetModel(model);
            var ex = solid.Extrusion;
            foreach (var p in ex.BaseCurve.Points) { e.Points.Add(p); e.Points.Add(p + ex.ExtrusionVector); }
            return e;
        }
    }

    public class CameraInformation
    {
        public double FocalLength { get; set; }
        public DPoint3d Position { get; set; }
        public double LensAngle { get; set; } = Math.PI / 4;
    }

    public class ViewFlags
    {
        public bool NoClipVolume { get; set; } = true;
        public bool Camera { get; set; }
    }

    public class ViewGeometryInformation
    {
        public CameraInformation CameraInformation { get; set; } = new CameraInformation();
        public ViewFlags ViewFlags { get; } = new ViewFlags();
        public DPoint3d Origin { get; set; }
        public DVector3d Extent { get; set; } = new DVector3d(1, 1, 1);
    }

    public class ViewInformation
    {
        static readonly Dictionary<IntPtr, ViewInformation> byPtr = new Dictionary<IntPtr, ViewInformation>();
        static int nextPtr = 1;
        readonly IntPtr native;
        readonly ViewGeometryInformation geometry = new ViewGeometryInformation();
        public int ViewNumber { get; }
        public DgnModel RootModel { get; set; }
        public DMatrix3d Rotation { get; set; } = DMatrix3d.Identity;
        public ElementId ClipElementId { get; set; }
        public ViewInformation(int viewNumber, DgnModel root)
        {
            ViewNumber = viewNumber; RootModel = root;
            lock (byPtr) { native = new IntPtr(nextPtr++); byPtr[native] = this; }
        }
        public static ViewInformation FromNativeP(IntPtr p) { lock (byPtr) return byPtr.TryGetValue(p, out var v) ? v : null; }
        public ViewGeometryInformation GetGeometryInformation() => geometry;
        /// <summary>
        /// The flag is ignored in this stub, so the stored RootModel comes back either way.
        /// </summary>
        public DgnModel GetRootModel(bool getFromViewController) => RootModel;
        public bool TreatViewAs3D() => RootModel != null && RootModel.Is3d;
        public IntPtr GetNativeP() => native;
    }

    /// <summary>A view group: eight view slots and the model they show.</summary>
    public class ViewGroup
    {
        readonly ViewInformation[] views = new ViewInformation[8];
        public string Name { get; }
        public bool[] Open { get; } = new bool[8];
        public ViewGroup(string name, DgnModel root)
        {
            Name = name;
            for (int i = 0; i < 8; i++) views[i] = new ViewInformation(i, root);
            Open[0] = true;
        }
        public DgnModel GetFirstRootModel() => views[0].RootModel;
        /// <summary>True when every view shows the same model, given as its id.</summary>
        public bool AllViewsOneModel(out ModelId id)
        {
            id = views[0].RootModel?.GetModelId() ?? default(ModelId);
            var first = views[0].RootModel;
            return first != null && views.All(v => v.RootModel == first);
        }
        public ViewInformation GetViewInformation(int viewIndex) => viewIndex >= 0 && viewIndex < 8 ? views[viewIndex] : null;
        public bool FindFirstOpenView(out int viewIndex)
        {
            viewIndex = Array.IndexOf(Open, true);
            if (viewIndex >= 0) return true;
            viewIndex = 0;
            return false;
        }
    }

    public class ViewGroupCollection : IEnumerable<ViewGroup>
    {
        readonly List<ViewGroup> groups = new List<ViewGroup>();
        ViewGroup active;
        public void Add(ViewGroup vg) { groups.Add(vg); if (active == null) active = vg; }
        public ViewGroup GetActive() => active;
        public ViewGroupStatus MakeActive(ViewGroup vg, bool updateViews)
        {
            // The updateViews argument is ignored, so no view is redrawn when the active group
            // changes; in MicroStation, passing true updates the views.
            if (!groups.Contains(vg)) return ViewGroupStatus.InvalidView;
            active = vg;
            return ViewGroupStatus.Success;
        }
        public IEnumerator<ViewGroup> GetEnumerator() => groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NamedView
    {
        static int nextPtr = 1;
        readonly IntPtr native = new IntPtr(nextPtr++);
        public string Name { get; set; }
        public Element ClipElement { get; set; }
        public IntPtr GetNativeP() => native;
    }

    public class NamedViewCollection : List<NamedView> { }

    /// <summary>Elements collected for display (selection, isolation).</summary>
    public class ElementAgendaDisplayable : List<Element> { }

    /// <summary>The chain of attachments from the root to an element.</summary>
    public class DisplayPath : List<DgnModelRef> { }
}

namespace Bentley.DgnPlatformNET.DgnEC
{
    public enum ECQueryProcessFlags { SearchAllClasses = 0 }

    /// <summary>The EC instances on an element, as they were put on it.</summary>
    public class DgnECManager
    {
        public static DgnECManager Manager { get; } = new DgnECManager();
        public IEnumerable<ECInstance> GetElementProperties(Element element, ECQueryProcessFlags flags) => element.Properties;
    }

    /// <summary>One EC instance on an element: its class and its property values.</summary>
    public class ECInstance
    {
        public string ClassName { get; }
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();
        public ECInstance(string className) { ClassName = className; }
    }
}

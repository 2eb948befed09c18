// Stand-in for Autodesk Inventor's API (interop assembly Autodesk.Inventor.Interop), written from what the
// Inventor add-in (006) calls. No Inventor runs here: the application holds the documents a host program puts
// in, documents hold their component definitions, occurrences, bodies, faces with their facets, appearances,
// property sets, attributes, drawing sheets and views. Occurrence transforms compose and bodies seen through an
// occurrence give their facets in assembly space, as Inventor's proxies do. Lengths are in centimetres
// (Inventor's database unit). COM indexed properties (x.Value["k"], x.HasSaveCopyAsOptions[a, b, c]) are
// properties returning an object with an indexer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using stdole;

namespace Inventor
{
    public enum EventTimingEnum { kBefore, kAfter }
    public enum HandlingCodeEnum { kEventNotHandled, kEventHandled }
    public enum CommandTypesEnum { kShapeEditCmdType, kNonShapeEditCmdType }
    public enum ButtonDisplayEnum { kAlwaysDisplayText, kNoTextWithIcon }
    public enum ValueTypeEnum { kStringType, kIntegerType, kDoubleType }
    public enum AppearanceSourceTypeEnum { kBodyAppearance, kFeatureAppearance, kOverrideAppearance }
    public enum AssetValueTypeEnum { kAssetValueTypeColor, kAssetValueTextureType, kAssetValueTypeBoolean, kAssetValueTypeFloat, kAssetValueTypeReference }
    public enum IOMechanismEnum { kFileBrowseIOMechanism }
    public enum PrintRangeEnum { kPrintAllSheets, kPrintSheetRange }
    public enum ObjectTypeEnum { kComponentOccurrenceObject, kComponentOccurrenceProxyObject, kSurfaceBodyObject, kSurfaceBodyProxyObject, kViewObject }

    public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap Context);
    public delegate void UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler(NameValueMap Context);
    public delegate void ApplicationEventsSink_OnCloseDocumentEventHandler(Document DocumentObject, string FullDocumentName, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);
    public delegate void ApplicationEventsSink_OnActivateDocumentEventHandler(Document DocumentObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode);

    /// <summary>What Inventor calls on an add-in it loads from an .addin manifest.</summary>
    public interface ApplicationAddInServer
    {
        void Activate(ApplicationAddInSite AddInSiteObject, bool FirstTime);
        void Deactivate();
        void ExecuteCommand(int CommandID);
        object Automation { get; }
    }

    public class ApplicationAddInSite
    {
        public ApplicationAddInSite(Application application) { Application = application; }
        public Application Application { get; }
    }

    public class SoftwareVersion
    {
        /// <summary>
        /// Fixed at "2020", where Inventor reports the version that is actually running.
        /// </summary>
        public string DisplayName { get; set; } = "2020";
    }

    public class Application
    {
        Document activeDocument;
        public SoftwareVersion SoftwareVersion { get; } = new SoftwareVersion();
        public Documents Documents { get; }
        public ApplicationAddIns ApplicationAddIns { get; } = new ApplicationAddIns();
        public TransientGeometry TransientGeometry { get; } = new TransientGeometry();
        public TransientObjects TransientObjects { get; } = new TransientObjects();
        public UserInterfaceManager UserInterfaceManager { get; } = new UserInterfaceManager();
        public CommandManager CommandManager { get; } = new CommandManager();
        public ApplicationEvents ApplicationEvents { get; } = new ApplicationEvents();

        public Application() { Documents = new Documents(this); ApplicationAddIns.Add(new PdfTranslatorAddIn()); }

        /// <summary>The document on screen; setting it raises OnActivateDocument before and after.</summary>
        public Document ActiveDocument
        {
            get { return activeDocument; }
            set
            {
                ApplicationEvents.RaiseActivate(value, EventTimingEnum.kBefore);
                activeDocument = value;
                ApplicationEvents.RaiseActivate(value, EventTimingEnum.kAfter);
            }
        }

        public View ActiveView => activeDocument?.Views.FirstOrDefault();
    }

    public class ApplicationEvents
    {
        public event ApplicationEventsSink_OnCloseDocumentEventHandler OnCloseDocument;
        public event ApplicationEventsSink_OnActivateDocumentEventHandler OnActivateDocument;

        /// <summary>
        /// The HandlingCode a handler sets is thrown away, so a handler here cannot cancel the
        /// close. In Inventor, a before-event handler can cancel it.
        /// </summary>
        internal void RaiseClose(Document doc, EventTimingEnum timing) { OnCloseDocument?.Invoke(doc, doc.FullDocumentName, timing, new NameValueMap(), out _); }
        internal void RaiseActivate(Document doc, EventTimingEnum timing) { if (doc != null) OnActivateDocument?.Invoke(doc, timing, new NameValueMap(), out _); }
    }

    /// <summary>The documents the application knows; Open finds one by its full file name.</summary>
    public class Documents : IEnumerable<Document>
    {
        readonly Application app;
        readonly List<Document> docs = new List<Document>();
        internal Documents(Application app) { this.app = app; }

        /// <summary>
        /// Takes a document the caller has already built, where Inventor's Add creates a new one
        /// from a document type and a template. The document is tied to this application so that
        /// its Close raises the application's events.
        /// </summary>
        public T Add<T>(T doc) where T : Document { doc.app = app; docs.Add(doc); return doc; }

        public Document Open(string FullDocumentName, bool OpenVisible = true)
        {
            // Only documents put in with Add can be found. Inventor reads the file from disk, but
            // here a name that was never added throws FileNotFoundException. OpenVisible is
            // ignored, and a closed document can be opened again from the list.
            var doc = docs.FirstOrDefault(d => string.Equals(d.FullDocumentName, FullDocumentName, StringComparison.OrdinalIgnoreCase));
            if (doc == null) throw new System.IO.FileNotFoundException("Inventor: can't open " + FullDocumentName);
            doc.IsOpen = true;
            return doc;
        }

        public IEnumerator<Document> GetEnumerator() => docs.Where(d => d.IsOpen).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class _Document
    {
        public string DisplayName { get; set; }
        public string FullFileName { get; set; }
        public PropertySets PropertySets { get; } = new PropertySets();
    }

    public class Document : _Document
    {
        internal Application app;
        public bool IsOpen { get; set; } = true;
        public string FullDocumentName { get => FullFileName; set => FullFileName = value; }
        public Views Views { get; } = new Views();
        public ReferenceKeyManager ReferenceKeyManager { get; } = new ReferenceKeyManager();

        /// <summary>The documents this one references, at every level.</summary>
        public virtual DocumentsEnumerator AllReferencedDocuments => new DocumentsEnumerator(new List<Document>());

        public void Close(bool SkipSave = false)
        {
            // SkipSave is ignored and nothing is ever written, unlike Inventor, which can save the
            // document when it closes. The document stays in Documents with IsOpen set to false.
            app?.ApplicationEvents.RaiseClose(this, EventTimingEnum.kBefore);
            IsOpen = false;
            app?.ApplicationEvents.RaiseClose(this, EventTimingEnum.kAfter);
        }
    }

    public class DocumentsEnumerator : IEnumerable<Document>
    {
        readonly List<Document> docs;
        public DocumentsEnumerator(List<Document> docs) { this.docs = docs; }
        public int Count => docs.Count;
        public IEnumerator<Document> GetEnumerator() => docs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DocumentDescriptor
    {
        public string FullDocumentName { get; set; }
    }

    /// <summary>Reference keys of occurrences: bytes that name an occurrence within its document.</summary>
    public class ReferenceKeyManager
    {
        public string KeyToString(ref byte[] ReferenceKey) => Convert.ToBase64String(ReferenceKey);
    }

    public class PartDocument : Document
    {
        public PartDocument() { ComponentDefinition = new PartComponentDefinition(this); }
        public PartComponentDefinition ComponentDefinition { get; }
        public ComponentDefinitions ComponentDefinitions => new ComponentDefinitions { ComponentDefinition };
    }

    public class AssemblyDocument : Document
    {
        public AssemblyDocument() { ComponentDefinition = new AssemblyComponentDefinition(this); }
        public AssemblyComponentDefinition ComponentDefinition { get; }
        public ComponentDefinitions ComponentDefinitions => new ComponentDefinitions { ComponentDefinition };

        public override DocumentsEnumerator AllReferencedDocuments
        {
            get
            {
                // Only documents reached through occurrences are found, which leaves a part with
                // none, unlike Inventor. A document placed many times is walked only once.
                var found = new List<Document>();
                void Walk(ComponentDefinition def)
                {
                    foreach (var co in def.Occurrences)
                        if (!found.Contains(co.Definition.Document))
                        {
                            found.Add(co.Definition.Document);
                            Walk(co.Definition);
                        }
                }
                Walk(ComponentDefinition);
                return new DocumentsEnumerator(found);
            }
        }
    }

    public class DrawingDocument : Document
    {
        public Sheets Sheets { get; } = new Sheets();
        public List<ComponentDefinition> AutoCADBlockDefinitions { get; } = new List<ComponentDefinition>();
    }

    public class ComponentDefinitions : List<ComponentDefinition> { }

    public class ComponentDefinition
    {
        public ComponentDefinition(Document document) { Document = document; Occurrences = new ComponentOccurrences(this); }
        public Document Document { get; }
        public SurfaceBodies SurfaceBodies { get; } = new SurfaceBodies();
        public ComponentOccurrences Occurrences { get; }
    }

    public class PartComponentDefinition : ComponentDefinition
    {
        public PartComponentDefinition(Document document) : base(document) { }
        public List<WorkSurface> WorkSurfaces { get; } = new List<WorkSurface>();
    }

    public class AssemblyComponentDefinition : ComponentDefinition
    {
        public AssemblyComponentDefinition(Document document) : base(document) { }
    }

    public class WorkSurface
    {
        public SurfaceBodies SurfaceBodies { get; } = new SurfaceBodies();
    }

    public class ComponentOccurrences : IEnumerable<ComponentOccurrence>
    {
        readonly ComponentDefinition owner;
        readonly List<ComponentOccurrence> items = new List<ComponentOccurrence>();
        internal ComponentOccurrences(ComponentDefinition owner) { this.owner = owner; }

        /// <summary>Places the definition in the owner with the given position; names it "Doc:n".</summary>
        public ComponentOccurrence AddByComponentDefinition(ComponentDefinition definition, Matrix Position)
        {
            int n = 1 + items.Count(o => o.Definition == definition);
            var co = new ComponentOccurrence(definition, Position, null, string.Format("{0}:{1}", definition.Document.DisplayName, n));
            items.Add(co);
            return co;
        }

        public int Count => items.Count;
        public IEnumerator<ComponentOccurrence> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// An occurrence of a part or assembly. One reached through a parent occurrence (SubOccurrences) is a
    /// proxy: its Transformation and its bodies are in the top assembly's space.
    /// </summary>
    public class ComponentOccurrence
    {
        readonly ComponentOccurrence parent;
        readonly ComponentOccurrence native;
        readonly Matrix position;
        static long nextKey;
        readonly long key;

        internal ComponentOccurrence(ComponentDefinition definition, Matrix position, ComponentOccurrence parent, string name, ComponentOccurrence native = null)
        {
            Definition = definition;
            this.position = position;
            this.parent = parent;
            this.native = native;
            Name = name;
            key = native?.key ?? ++nextKey;
        }

        public ComponentDefinition Definition { get; }
        public string Name { get; set; }
        public string _DisplayName => Name;
        /// <summary>
        /// Unlike on an Inventor proxy, a Visible or Appearance value set on an occurrence reached
        /// through SubOccurrences is stored but never read back. The getters go to the occurrence
        /// it shows.
        /// </summary>
        public bool Visible { get => native?.Visible ?? visible; set => visible = value; }
        bool visible = true;
        /// <summary>The occurrence's own appearance, else its first body's (Inventor always answers one).</summary>
        public Asset Appearance
        {
            get => native != null ? native.Appearance : appearance ?? Definition.SurfaceBodies.Select(b => b.Appearance).FirstOrDefault() ?? Asset.Default;
            set => appearance = value;
        }
        Asset appearance;
        public ObjectTypeEnum Type => parent == null ? ObjectTypeEnum.kComponentOccurrenceObject : ObjectTypeEnum.kComponentOccurrenceProxyObject;
        public DocumentDescriptor ReferencedDocumentDescriptor => new DocumentDescriptor { FullDocumentName = Definition.Document.FullDocumentName };

        /// <summary>Position in the top assembly: the parent's transformation times this occurrence's own.</summary>
        public Matrix Transformation
        {
            get
            {
                var m = parent == null ? new Matrix() : parent.Transformation;
                m.PostMultiplyBy(position);
                return m;
            }
        }

        /// <summary>The definition's bodies as seen through this occurrence (in assembly space).</summary>
        public IEnumerable<SurfaceBody> SurfaceBodies => Definition.SurfaceBodies.Select(b => new SurfaceBody(b, Transformation));

        public IEnumerable<ComponentOccurrence> SubOccurrences =>
            Definition.Occurrences.Select(c => new ComponentOccurrence(c.Definition, c.position, this, c.Name, c));

        public void GetReferenceKey(ref byte[] ReferenceKey, int KeyContext = 0)
        {
            var path = new List<byte>();
            // KeyContext is ignored. The key is this stub's own path of counters, 8 bytes per
            // level from the top, and a proxy reuses its original's counter.
            for (var o = this; o != null; o = o.parent) path.InsertRange(0, BitConverter.GetBytes(o.key));
            ReferenceKey = path.ToArray();
        }
    }

    public class SurfaceBodies : List<SurfaceBody> { }

    public class PartFeature
    {
        public string Name { get; set; }
        public Asset Appearance { get; set; }
    }

    /// <summary>A solid or surface body: its faces with their facets. A proxy shows a body through an occurrence's transformation.</summary>
    public class SurfaceBody
    {
        readonly SurfaceBody native;
        readonly Matrix transform;
        readonly List<Face> faces = new List<Face>();

        public SurfaceBody() { }
        internal SurfaceBody(SurfaceBody native, Matrix transform) { this.native = native; this.transform = transform; }

        public string Name { get => native?.Name ?? name; set => name = value; }
        string name;
        /// <summary>
        /// On a body seen through an occurrence, the setters of Name, Visible, Appearance and
        /// CreatedByFeature store values that the getters never read, unlike an Inventor proxy.
        /// </summary>
        public bool Visible { get => native?.Visible ?? visible; set => visible = value; }
        bool visible = true;
        public Asset Appearance { get => native != null ? native.Appearance : appearance ?? Asset.Default; set => appearance = value; }
        Asset appearance;
        public PartFeature CreatedByFeature { get => native != null ? native.CreatedByFeature : feature; set => feature = value; }
        PartFeature feature;
        public AttributeSets AttributeSets => native?.AttributeSets ?? attributeSets;
        readonly AttributeSets attributeSets = new AttributeSets();
        public ObjectTypeEnum Type => native == null ? ObjectTypeEnum.kSurfaceBodyObject : ObjectTypeEnum.kSurfaceBodyProxyObject;

        public Face AddFace(double[] coordinates, int[] indices, double[] textureCoordinates, Asset appearance = null)
        {
            var f = new Face(this, coordinates, indices, textureCoordinates, appearance);
            faces.Add(f);
            return f;
        }

        public IEnumerable<Face> Faces => native == null ? faces : native.faces.Select(f => f.Through(this, transform));

        /// <summary>The tolerances at which facets are stored: Face.Tolerance of every face, once each.</summary>
        public void GetExistingFacetTolerances(out int ToleranceCount, out double[] ExistingTolerances)
        {
            // Inventor lists the tolerances that facets have actually been computed at. Here the
            // result is always the one fixed Face.Tolerance, or an empty array for a body with no
            // faces.
            ExistingTolerances = (native ?? this).faces.Select(f => Face.Tolerance).Distinct().ToArray();
            ToleranceCount = ExistingTolerances.Length;
        }
    }

    /// <summary>A face with its triangles: vertex coordinates (x, y, z each), 1-based vertex indices (three a triangle), texture coordinates (u, v each).</summary>
    public class Face
    {
        public const double Tolerance = 0.01;
        readonly SurfaceBody body;
        readonly double[] coordinates, textureCoordinates;
        readonly int[] indices;
        readonly Asset appearance;

        internal Face(SurfaceBody body, double[] coordinates, int[] indices, double[] textureCoordinates, Asset appearance)
        {
            this.body = body; this.coordinates = coordinates; this.indices = indices; this.textureCoordinates = textureCoordinates; this.appearance = appearance;
        }

        internal Face Through(SurfaceBody proxy, Matrix m)
        {
            var pts = new double[coordinates.Length];
            for (int i = 0; i < coordinates.Length; i += 3)
                m.TransformPoint(coordinates[i], coordinates[i + 1], coordinates[i + 2], out pts[i], out pts[i + 1], out pts[i + 2]);
            return new Face(proxy, pts, indices, textureCoordinates, appearance);
        }

        /// <summary>The face's own appearance (an override) or else its body's.</summary>
        public Asset Appearance => appearance ?? body.Appearance;
        /// <summary>
        /// Never kFeatureAppearance: a face without its own appearance is reported as taking its
        /// body's, where Inventor can report a feature's appearance.
        /// </summary>
        public AppearanceSourceTypeEnum AppearanceSourceType => appearance != null ? AppearanceSourceTypeEnum.kOverrideAppearance : AppearanceSourceTypeEnum.kBodyAppearance;

        public void GetExistingFacetsAndTextureMap(double Tolerance, out int VertexCount, out int FacetCount, out double[] VertexCoordinates, out double[] NormalVectors, out int[] VertexIndices, out double[] TextureCoordinates)
        {
            // The Tolerance argument is ignored. The stored arrays are handed out as they are, not
            // copied as Inventor's results are, so a caller that writes into them changes the
            // face.
            VertexCount = coordinates.Length / 3;
            FacetCount = indices.Length / 3;
            VertexCoordinates = coordinates;
            VertexIndices = indices;
            TextureCoordinates = textureCoordinates;
            // Normals here come from each triangle, not from the surface as in Inventor. A vertex
            // shared by several triangles keeps the normal of the last one written, and a vertex
            // in no triangle keeps zeros.
            NormalVectors = new double[coordinates.Length];
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                int a = (indices[t] - 1) * 3, b = (indices[t + 1] - 1) * 3, c = (indices[t + 2] - 1) * 3;
                double ux = coordinates[b] - coordinates[a], uy = coordinates[b + 1] - coordinates[a + 1], uz = coordinates[b + 2] - coordinates[a + 2];
                double vx = coordinates[c] - coordinates[a], vy = coordinates[c + 1] - coordinates[a + 1], vz = coordinates[c + 2] - coordinates[a + 2];
                var n = new Vector(uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
                n.Normalize();
                foreach (var v in new[] { a, b, c }) { NormalVectors[v] = n.X; NormalVectors[v + 1] = n.Y; NormalVectors[v + 2] = n.Z; }
            }
        }
    }

    // ---- appearances (assets) ----
    public class Asset : IEnumerable<AssetValue>
    {
        /// <summary>The appearance of what has none assigned: Inventor's grey "Default".</summary>
        public static readonly Asset Default = new Asset { Name = "Default", DisplayName = "Default", CategoryName = "Default" };
        static Asset() { Default.Add(new ColorAssetValue { Name = "generic_diffuse", Value = new Color(128, 128, 128) }); }

        readonly List<AssetValue> values = new List<AssetValue>();
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string CategoryName { get; set; }
        public int Count => values.Count;
        public T Add<T>(T value) where T : AssetValue { values.Add(value); return value; }
        public IEnumerator<AssetValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AssetTexture : Asset { }

    public abstract class AssetValue
    {
        public string Name { get; set; }
        public abstract AssetValueTypeEnum ValueType { get; }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue, double opacity = 1.0) { Red = red; Green = green; Blue = blue; Opacity = opacity; }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public double Opacity { get; set; }
    }

    public class ColorAssetValue : AssetValue
    {
        public override AssetValueTypeEnum ValueType => AssetValueTypeEnum.kAssetValueTypeColor;
        public Color Value { get; set; }
        public AssetTexture ConnectedTexture { get; set; }
    }

    public class TextureAssetValue : AssetValue
    {
        public override AssetValueTypeEnum ValueType => AssetValueTypeEnum.kAssetValueTextureType;
        public AssetTexture Value { get; set; } = new AssetTexture();
    }

    public class BooleanAssetValue : AssetValue
    {
        public override AssetValueTypeEnum ValueType => AssetValueTypeEnum.kAssetValueTypeBoolean;
        public bool Value { get; set; }
    }

    public class FloatAssetValue : AssetValue
    {
        public override AssetValueTypeEnum ValueType => AssetValueTypeEnum.kAssetValueTypeFloat;
        public double Value { get; set; }
    }

    // ---- iProperties and attributes ----
    public class Property
    {
        public string DisplayName { get; set; }
        public object Value { get; set; }
    }

    public class PropertySet : IEnumerable<Property>
    {
        readonly List<Property> props = new List<Property>();
        public string DisplayName { get; set; }
        public Property Add(object value, string name) { var p = new Property { DisplayName = name, Value = value }; props.Add(p); return p; }
        public IEnumerator<Property> GetEnumerator() => props.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertySets : IEnumerable<PropertySet>
    {
        readonly List<PropertySet> sets = new List<PropertySet>();
        public PropertySet Add(string name) { var s = new PropertySet { DisplayName = name }; sets.Add(s); return s; }
        public IEnumerator<PropertySet> GetEnumerator() => sets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Attribute
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public ValueTypeEnum ValueType { get; set; }
    }

    /// <summary>The attributes attached to an object.</summary>
    public class AttributeSets : IEnumerable<Attribute>
    {
        readonly List<Attribute> attributes = new List<Attribute>();
        public Attribute Add(string name, ValueTypeEnum type, object value) { var a = new Attribute { Name = name, ValueType = type, Value = value }; attributes.Add(a); return a; }
        public IEnumerator<Attribute> GetEnumerator() => attributes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ---- geometry ----
    public class Point
    {
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class Vector
    {
        public Vector(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public void Normalize() { double l = Length; if (l > 0) { X /= l; Y /= l; Z /= l; } }
    }

    /// <summary>4x4 matrix acting on column vectors (translation in the last column), starting as identity.</summary>
    public class Matrix
    {
        readonly double[] c = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        /// <summary>The 16 cells row by row.</summary>
        public void GetMatrixData(ref double[] MatrixData)
        {
            if (MatrixData == null || MatrixData.Length < 16) MatrixData = new double[16];
            Array.Copy(c, MatrixData, 16);
        }

        public Vector Translation => new Vector(c[3], c[7], c[11]);

        public void SetTranslation(Vector Translation)
        {
            c[3] = Translation.X; c[7] = Translation.Y; c[11] = Translation.Z;
        }

        /// <summary>this = this * other: other's transformation is applied first, then this one.</summary>
        public void PostMultiplyBy(Matrix other)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += c[i * 4 + k] * other.c[k * 4 + j];
            Array.Copy(r, c, 16);
        }

        /// <summary>Rotation by Angle (radians, right hand) about Axis through Center.</summary>
        public void SetToRotation(double Angle, Vector Axis, Point Center)
        {
            var a = new Vector(Axis.X, Axis.Y, Axis.Z);
            a.Normalize();
            double cos = Math.Cos(Angle), sin = Math.Sin(Angle), t = 1 - cos;
            double[] rot =
            {
                t * a.X * a.X + cos,       t * a.X * a.Y - sin * a.Z, t * a.X * a.Z + sin * a.Y,
                t * a.X * a.Y + sin * a.Z, t * a.Y * a.Y + cos,       t * a.Y * a.Z - sin * a.X,
                t * a.X * a.Z - sin * a.Y, t * a.Y * a.Z + sin * a.X, t * a.Z * a.Z + cos,
            };
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) c[i * 4 + j] = rot[i * 3 + j];
                // the centre stays where it is: T = Center - R * Center
                c[i * 4 + 3] = (i == 0 ? Center.X : i == 1 ? Center.Y : Center.Z)
                    - (rot[i * 3] * Center.X + rot[i * 3 + 1] * Center.Y + rot[i * 3 + 2] * Center.Z);
            }
            c[12] = c[13] = c[14] = 0; c[15] = 1;
        }

        internal void TransformPoint(double x, double y, double z, out double tx, out double ty, out double tz)
        {
            tx = c[0] * x + c[1] * y + c[2] * z + c[3];
            ty = c[4] * x + c[5] * y + c[6] * z + c[7];
            tz = c[8] * x + c[9] * y + c[10] * z + c[11];
        }

        internal static Matrix FromColumns(Vector x, Vector y, Vector z, Point origin)
        {
            var m = new Matrix();
            double[] cols = { x.X, y.X, z.X, origin.X, x.Y, y.Y, z.Y, origin.Y, x.Z, y.Z, z.Z, origin.Z, 0, 0, 0, 1 };
            Array.Copy(cols, m.c, 16);
            return m;
        }
    }

    public class TransientGeometry
    {
        public Matrix CreateMatrix() => new Matrix();
        public Point CreatePoint(double XCoord = 0, double YCoord = 0, double ZCoord = 0) => new Point(XCoord, YCoord, ZCoord);
        public Vector CreateVector(double XCoord = 0, double YCoord = 0, double ZCoord = 0) => new Vector(XCoord, YCoord, ZCoord);
    }

    public class Box { }

    /// <summary>A camera looking from Eye at Target with UpVector; its view frame has X right, Y up and Z towards the eye.</summary>
    public class Camera
    {
        public Point Eye { get; set; } = new Point(0, 0, 10);
        public Point Target { get; set; } = new Point(0, 0, 0);
        public Vector UpVector { get; set; } = new Vector(0, 1, 0);

        public Matrix ViewToWorld
        {
            get
            {
                var z = new Vector(Eye.X - Target.X, Eye.Y - Target.Y, Eye.Z - Target.Z);
                z.Normalize();
                var x = new Vector(UpVector.Y * z.Z - UpVector.Z * z.Y, UpVector.Z * z.X - UpVector.X * z.Z, UpVector.X * z.Y - UpVector.Y * z.X);
                x.Normalize();
                var y = new Vector(z.Y * x.Z - z.Z * x.Y, z.Z * x.X - z.X * x.Z, z.X * x.Y - z.Y * x.X);
                return Matrix.FromColumns(x, y, z, Eye);
            }
        }

        /// <summary>The inverse of ViewToWorld.</summary>
        public Matrix ModelToViewTransformation
        {
            get
            {
                var d = new double[16];
                ViewToWorld.GetMatrixData(ref d);
                var x = new Vector(d[0], d[1], d[2]); var y = new Vector(d[4], d[5], d[6]); var z = new Vector(d[8], d[9], d[10]);
                var t = new Point(-(x.X * Eye.X + x.Y * Eye.Y + x.Z * Eye.Z), -(y.X * Eye.X + y.Y * Eye.Y + y.Z * Eye.Z), -(z.X * Eye.X + z.Y * Eye.Y + z.Z * Eye.Z));
                return Matrix.FromColumns(new Vector(d[0], d[4], d[8]), new Vector(d[1], d[5], d[9]), new Vector(d[2], d[6], d[10]), t);
            }
        }

        /// <summary>No renderer here: there is no image of the view.</summary>
        public IPictureDisp CreateImage(int Width = 0, int Height = 0) => null;
    }

    public class View
    {
        public Camera Camera { get; set; } = new Camera();
        public ObjectTypeEnum Type => ObjectTypeEnum.kViewObject;
    }

    public class Views : List<View> { }

    // ---- drawings ----
    public class DrawingView
    {
        public string Name { get; set; }
        public Point2d Center { get; set; } = new Point2d(0, 0);
        public double Width { get; set; }
        public double Height { get; set; }
        public double Scale { get; set; } = 1;
        public Camera Camera { get; set; } = new Camera();
    }

    public class Sheet
    {
        public string _DisplayName { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Revision { get; set; } = "";
        public List<DrawingView> DrawingViews { get; } = new List<DrawingView>();
    }

    /// <summary>The sheets of a drawing; the indexer counts from 1.</summary>
    public class Sheets : IEnumerable<Sheet>
    {
        readonly List<Sheet> sheets = new List<Sheet>();
        public Sheet Add(Sheet sheet) { sheets.Add(sheet); return sheet; }
        public int Count => sheets.Count;
        public Sheet this[int Index] => sheets[Index - 1];
        public IEnumerator<Sheet> GetEnumerator() => sheets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ---- transient objects and translators ----
    /// <summary>Name-value pairs; Value["name"] reads and writes them (a COM indexed property).</summary>
    public class NameValueMap : IEnumerable
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public NameValueMap Value => this;
        public object this[string Name]
        {
            // A missing name gives null here, where Inventor raises an error. The setter also adds
            // a name that was missing, which Inventor allows only through Add.
            get { values.TryGetValue(Name, out var v); return v; }
            set { values[Name] = value; }
        }
        public int Count => values.Count;
        public IEnumerator GetEnumerator() => values.GetEnumerator();
    }

    public class TranslationContext
    {
        public IOMechanismEnum Type { get; set; }
    }

    public class DataMedium
    {
        public string FileName { get; set; }
    }

    public class TransientObjects
    {
        public TranslationContext CreateTranslationContext() => new TranslationContext();
        public NameValueMap CreateNameValueMap() => new NameValueMap();
        public DataMedium CreateDataMedium() => new DataMedium();
    }

    public class ApplicationAddIn
    {
        public string ClassIdString { get; set; }
    }

    /// <summary>The add-ins loaded in the application, found by class id ("{...}").</summary>
    public class ApplicationAddIns : IEnumerable<ApplicationAddIn>
    {
        readonly List<ApplicationAddIn> addIns = new List<ApplicationAddIn>();
        public void Add(ApplicationAddIn addIn) { addIns.Add(addIn); }
        /// <summary>
        /// An unknown id gives null here, unlike Inventor, which raises an error.
        /// </summary>
        public ApplicationAddIn get_ItemById(string ClientId) =>
            addIns.FirstOrDefault(a => string.Equals(a.ClassIdString, ClientId, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<ApplicationAddIn> GetEnumerator() => addIns.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A translator add-in: HasSaveCopyAsOptions[document, context, options] fills the default options and tells whether it can save the document.</summary>
    public abstract class TranslatorAddIn : ApplicationAddIn
    {
        public TranslatorAddIn HasSaveCopyAsOptions => this;
        public bool this[object SourceObject, TranslationContext Context, NameValueMap Options] => FillSaveCopyAsOptions(SourceObject, Options);
        protected abstract bool FillSaveCopyAsOptions(object source, NameValueMap options);
        public abstract void SaveCopyAs(object SourceObject, TranslationContext Context, NameValueMap Options, DataMedium TargetData);
    }

    // ---- user interface ----
    public class UserInterfaceEvents
    {
        public event UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler OnResetRibbonInterface;
        public void ResetRibbonInterface() { OnResetRibbonInterface?.Invoke(new NameValueMap()); }
    }

    public class UserInterfaceManager
    {
        public Ribbons Ribbons { get; } = new Ribbons();
        public UserInterfaceEvents UserInterfaceEvents { get; } = new UserInterfaceEvents();
    }

    /// <summary>Keyed collection: the indexer makes the item on first use (Inventor's ribbons and tabs exist before add-ins load).</summary>
    public class Named<T> : IEnumerable<T> where T : new()
    {
        readonly Dictionary<string, T> items = new Dictionary<string, T>();
        public T this[string Name] { get { if (!items.TryGetValue(Name, out var v)) items[Name] = v = new T(); return v; } }
        public IEnumerator<T> GetEnumerator() => items.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Ribbons : Named<Ribbon> { }
    public class Ribbon { public Named<RibbonTab> RibbonTabs { get; } = new Named<RibbonTab>(); }
    public class RibbonTab { public RibbonPanels RibbonPanels { get; } = new RibbonPanels(); }

    public class RibbonPanels : List<RibbonPanel>
    {
        /// <summary>
        /// TargetPanelInternalName and InsertBeforeTargetPanel are ignored: the panel always goes
        /// last instead of beside the target panel, as it would in Inventor.
        /// </summary>
        public RibbonPanel Add(string DisplayName, string InternalName, string ClientId, string TargetPanelInternalName = "", bool InsertBeforeTargetPanel = false)
        {
            var p = new RibbonPanel { DisplayName = DisplayName, InternalName = InternalName, ClientId = ClientId };
            base.Add(p);
            return p;
        }
    }

    public class RibbonPanel
    {
        public string DisplayName { get; set; }
        public string InternalName { get; set; }
        public string ClientId { get; set; }
        public CommandControls CommandControls { get; } = new CommandControls();
    }

    public class CommandControl { public ButtonDefinition ControlDefinition { get; set; } }

    public class CommandControls : List<CommandControl>
    {
        /// <summary>
        /// UseLargeIcon, ShowText, TargetControlInternalName and InsertBeforeTargetControl are
        /// ignored: the button always goes last in the panel.
        /// </summary>
        public CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon = false, bool ShowText = true, string TargetControlInternalName = "", bool InsertBeforeTargetControl = false)
        {
            var c = new CommandControl { ControlDefinition = ButtonDefinition };
            base.Add(c);
            return c;
        }
    }

    public class ButtonDefinition
    {
        public string DisplayName { get; set; }
        public string InternalName { get; set; }
        public string ClientId { get; set; }
        public string DescriptionText { get; set; }
        public string ToolTipText { get; set; }
        public IPictureDisp StandardIcon { get; set; }
        public IPictureDisp LargeIcon { get; set; }
        public event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;
        /// <summary>What a click on the button does.</summary>
        public void Execute() { OnExecute?.Invoke(new NameValueMap()); }
    }

    public class ControlDefinitions : IEnumerable<ButtonDefinition>
    {
        readonly List<ButtonDefinition> defs = new List<ButtonDefinition>();
        /// <summary>
        /// An unknown name gives null here, where Inventor raises an error.
        /// </summary>
        public ButtonDefinition this[string InternalName] => defs.FirstOrDefault(d => d.InternalName == InternalName);

        public ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification, string ClientId = "",
            string DescriptionText = "", string ToolTipText = "", object StandardIcon = null, object LargeIcon = null,
            ButtonDisplayEnum ButtonDisplay = ButtonDisplayEnum.kAlwaysDisplayText)
        {
            // Inventor refuses a duplicate name with a COM error, not ArgumentException.
            // Classification and ButtonDisplay are ignored here, and an icon that is not an
            // IPictureDisp becomes null.
            if (this[InternalName] != null) throw new ArgumentException("A control definition named " + InternalName + " exists");
            var b = new ButtonDefinition
            {
                DisplayName = DisplayName, InternalName = InternalName, ClientId = ClientId, DescriptionText = DescriptionText,
                ToolTipText = ToolTipText, StandardIcon = StandardIcon as IPictureDisp, LargeIcon = LargeIcon as IPictureDisp
            };
            defs.Add(b);
            return b;
        }

        public IEnumerator<ButtonDefinition> GetEnumerator() => defs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CommandManager
    {
        public ControlDefinitions ControlDefinitions { get; } = new ControlDefinitions();
    }
}

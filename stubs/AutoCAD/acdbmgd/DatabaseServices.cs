// Stand-in for AutoCAD's Autodesk.AutoCAD.DatabaseServices (acdbmgd): a drawing database that holds the
// objects put into it (block table with model space, layers, materials, views), transactions that open them,
// and entities that draw themselves through the GraphicsInterface classes the plug-in passes in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public enum UnitsValue
    {
        Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7,
        MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14
    }

    public static class UnitsConverter
    {
        // metres per unit
        static double Meters(UnitsValue u)
        {
            switch (u)
            {
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Feet: return 0.3048;
                case UnitsValue.Miles: return 1609.344;
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Centimeters: return 0.01;
                case UnitsValue.Kilometers: return 1000;
                case UnitsValue.MicroInches: return 0.0254e-6;
                case UnitsValue.Mils: return 0.0254e-3;
                case UnitsValue.Yards: return 0.9144;
                case UnitsValue.Angstroms: return 1e-10;
                case UnitsValue.Nanometers: return 1e-9;
                case UnitsValue.Microns: return 1e-6;
                case UnitsValue.Decimeters: return 0.1;
                default: return 1;
            }
        }
        /// <summary>The factor that turns a length in <paramref name="from"/> into <paramref name="to"/>.</summary>
        public static double GetConversionFactor(UnitsValue from, UnitsValue to) => Meters(from) / Meters(to);
    }

    public struct Handle
    {
        public long Value { get; }
        public Handle(long value) { Value = value; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId
    {
        readonly DBObject obj;
        internal ObjectId(DBObject o) { obj = o; }
        internal DBObject Object => obj;
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => obj == null;
        public bool IsValid => obj != null && !obj.IsErased;
        public bool IsErased => obj != null && obj.IsErased;
        public Handle Handle => obj?.Handle ?? default(Handle);
        public Database Database => obj?.Database;
        public static bool operator ==(ObjectId a, ObjectId b) => a.obj == b.obj;
        public static bool operator !=(ObjectId a, ObjectId b) => a.obj != b.obj;
        public override bool Equals(object o) => o is ObjectId id && id.obj == obj;
        public override int GetHashCode() => obj == null ? 0 : obj.GetHashCode();
        public override string ToString() => "(" + Handle.Value + ")";
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public class DBObjectCollection : List<DBObject> { }

    public struct Extents3d
    {
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Extents3d Add(Point3d p) => new Extents3d(new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z)),
            new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z)));
        internal static Extents3d? Of(IEnumerable<Point3d> points)
        {
            Extents3d? e = null;
            foreach (var p in points) e = e == null ? new Extents3d(p, p) : e.Value.Add(p);
            return e;
        }
    }

    public struct Extents2d
    {
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
    }

    public struct Transparency
    {
        readonly bool byAlpha;
        public byte Alpha { get; }
        public Transparency(byte alpha) { Alpha = alpha; byAlpha = true; }
        public bool IsByAlpha => byAlpha;
        public bool IsByLayer => !byAlpha;
    }

    public enum LineWeight { ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0 }
    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }

    /// <summary>An object of a drawing database: its handle and id are given when it is added to a database.</summary>
    public class DBObject : Drawable
    {
        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public bool IsErased { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public override ObjectId Id => Database == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId ObjectId => Id;
        /// <summary>
        /// Sets the flag with no check in this stub, whereas AutoCAD throws unless the object is
        /// open for write.
        /// </summary>
        public void Erase() { IsErased = true; }
        /// <summary>
        /// Does nothing here because no open mode is tracked, whereas AutoCAD switches an object
        /// opened for read to write.
        /// </summary>
        public void UpgradeOpen() { }
    }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();
        /// <summary>
        /// A name not in the table gives ObjectId.Null here, while AutoCAD's indexer throws
        /// eKeyNotFound; Has relies on that null.
        /// </summary>
        public ObjectId this[string name] => records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))?.Id ?? ObjectId.Null;
        public bool Has(string name) => !this[name].IsNull;
        /// <summary>
        /// A record whose name already exists is added without complaint here, unlike AutoCAD,
        /// which rejects the duplicate name.
        /// </summary>
        public ObjectId Add(SymbolTableRecord record)
        {
            Database.AddObject(record);
            record.OwnerId = Id;
            records.Add(record);
            return record.Id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => records.Select(r => r.Id).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class ViewportTable : SymbolTable { }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        readonly List<Entity> entities = new List<Entity>();
        public BlockTableRecord() { }
        /// <summary>The layout of a model or paper space block (null for other blocks).</summary>
        public ObjectId LayoutId { get; internal set; }
        public bool IsLayout => !LayoutId.IsNull;
        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new InvalidOperationException("the block is not in a database");
            Database.AddObject(entity);
            entity.OwnerId = Id;
            entity.BlockId = Id;
            if (entity.LayerId.IsNull) entity.LayerId = Database.LayerZero;
            entities.Add(entity);
            return entity.Id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(e => !e.IsErased).Select(e => e.Id).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
    }

    public class ViewportTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double Height { get; set; } = 100;
        public double Width { get; set; } = 150;
        public double ViewTwist { get; set; }
        public bool PerspectiveEnabled { get; set; }
    }

    public class ViewTableRecord : SymbolTableRecord, IDisposable
    {
        public Point2d CenterPoint { get; set; }
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double Height { get; set; } = 100;
        public double Width { get; set; } = 150;
        public double ViewTwist { get; set; }
        public bool PerspectiveEnabled { get; set; }
        public bool FrontClipAtEye { get; set; }
        public void Dispose() { }
    }

    public class DatabaseSummaryInfo
    {
        public string RevisionNumber { get; set; } = "";
        public string Title { get; set; } = "";
    }

    /// <summary>A drawing: the objects added to it by handle, its block table (model space) and layer table.</summary>
    public class Database : IDisposable
    {
        long nextHandle = 0x10;
        readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId ViewportTableId { get; }
        public ObjectId CurrentViewportTableRecordId { get; }
        internal ObjectId LayerZero { get; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        public bool TileMode { get; set; } = true;
        public Point3d Extmin { get; private set; } = new Point3d(1e20, 1e20, 1e20);
        public Point3d Extmax { get; private set; } = new Point3d(-1e20, -1e20, -1e20);
        public string Filename { get; set; } = "";
        public DatabaseSummaryInfo SummaryInfo { get; set; } = new DatabaseSummaryInfo();
        public TransactionManager TransactionManager { get; }

        /// <summary>
        /// Both arguments are ignored: every database gets model and paper space, layer 0 and an
        /// active viewport, even where AutoCAD would build an empty database to read a file into.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            var blocks = new BlockTable();
            BlockTableId = AddObject(blocks);
            AddLayout(blocks, BlockTableRecord.ModelSpace, "Model", 0);
            AddLayout(blocks, BlockTableRecord.PaperSpace, "Layout1", 1);
            var layers = new LayerTable();
            LayerTableId = AddObject(layers);
            LayerZero = layers.Add(new LayerTableRecord { Name = "0" });
            var vports = new ViewportTable();
            ViewportTableId = AddObject(vports);
            CurrentViewportTableRecordId = vports.Add(new ViewportTableRecord { Name = "*Active" });
        }

        void AddLayout(BlockTable blocks, string blockName, string layoutName, int tab)
        {
            var block = new BlockTableRecord { Name = blockName };
            blocks.Add(block);
            var layout = new Layout(tab == 0) { LayoutName = layoutName, TabOrder = tab, BlockTableRecordId = block.Id };
            block.LayoutId = AddObject(layout);
        }

        /// <summary>Adds an object that is in no table (a material, a dictionary entry) and returns its id.</summary>
        public ObjectId AddDBObject(DBObject obj) => AddObject(obj);

        internal ObjectId AddObject(DBObject obj)
        {
            if (obj.Database != null) throw new InvalidOperationException("the object is already in a database");
            obj.Database = this;
            obj.Handle = new Handle(nextHandle++);
            objects.Add(obj.Handle.Value, obj);
            return obj.Id;
        }

        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int reserved) =>
            objects.TryGetValue(handle.Value, out var o) ? o.Id : ObjectId.Null;

        /// <summary>Recomputes the drawing extents from the model space entities.</summary>
        public void UpdateExt(bool bBestFit)
        {
            var ms = (BlockTableRecord)((BlockTable)BlockTableId.Object)[BlockTableRecord.ModelSpace].Object;
            var ext = Extents3d.Of(ms.Select(id => (Entity)id.Object).Where(e => e.Bounds.HasValue)
                .SelectMany(e => new[] { e.Bounds.Value.MinPoint, e.Bounds.Value.MaxPoint }));
            if (ext != null) { Extmin = ext.Value.MinPoint; Extmax = ext.Value.MaxPoint; }
        }

        public void Dispose() { }
    }

    public class TransactionManager
    {
        readonly Database db;
        internal TransactionManager(Database db) { this.db = db; }
        public Transaction StartTransaction() => new Transaction(db);
    }

    public class Transaction : IDisposable
    {
        readonly Database db;
        internal Transaction(Database db) { this.db = db; }
        public bool IsCommitted { get; private set; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        /// <summary>
        /// The open mode and the locked-layer flag are ignored, so any object comes back usable for
        /// writing, whereas AutoCAD refuses write access on a locked layer.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new Exception("eNullObjectId");
            if (id.IsErased && !openErased) throw new Exception("eWasErased");
            return id.Object;
        }
        /// <summary>
        /// A no-op here, so new objects are never tied to the transaction, whereas AutoCAD
        /// registers them so that an abort removes them.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { IsCommitted = true; }
        /// <summary>
        /// Abort does nothing, and disposing without Commit keeps every change here, whereas
        /// AutoCAD rolls back an aborted or uncommitted transaction.
        /// </summary>
        public void Abort() { }
        public void Dispose() { }
    }

    public sealed class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
        public static HostApplicationServices Current { get; set; } = new HostApplicationServices();
        /// <summary>The product's roaming folder, whose name tells the vertical (Plant 3D, C3D, ACA) apart.</summary>
        public string RoamableRootFolder { get; set; } = "AutoCAD";
    }

    public class SummaryInfo { }

    // ---- entities ----

    public class Entity : DBObject
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public EntityColor EntityColor => Color.EntityColor;
        public ObjectId LayerId { get; set; }
        public string Layer => LayerId.IsNull ? "0" : ((LayerTableRecord)LayerId.Object).Name;
        public ObjectId BlockId { get; internal set; }
        public ObjectId MaterialId { get; set; }
        public string Material => MaterialId.IsNull ? "ByLayer" : ((Material)MaterialId.Object).Name;
        public Transparency Transparency { get; set; }
        public bool Visible { get; set; } = true;
        public bool IsHighlighted { get; private set; }
        public void Highlight() { IsHighlighted = true; }
        public void Unhighlight() { IsHighlighted = false; }
        public void Draw() { }
        /// <summary>Extents of what the entity draws, in world coordinates.</summary>
        public virtual Extents3d? Bounds => null;
        /// <summary>Moves the entity: applies the matrix to its own points.</summary>
        public virtual void TransformBy(Matrix3d transform) { }
        /// <summary>
        /// Only BlockReference overrides this in the stub, while AutoCAD also explodes curves such
        /// as polylines into simpler entities.
        /// </summary>
        public virtual void Explode(DBObjectCollection entitySet) => throw new Exception("eNotApplicable");

        /// <summary>
        /// The host's part of a draw: it sets the entity's colour, layer and material into the traits, then
        /// lets the entity draw its primitives into the geometry.
        /// </summary>
        protected override void SetTraits(SubEntityTraits traits)
        {
            if (Color.IsByAci) traits.Color = Color.ColorIndex;
            if (Color.IsByColor) traits.TrueColor = Color.EntityColor;
            traits.Layer = LayerId;
            if (!MaterialId.IsNull) traits.Material = MaterialId;
        }
    }

    public abstract class Curve : Entity
    {
        public abstract Point3d StartPoint { get; }
        public abstract Point3d EndPoint { get; }
        public virtual double Length => 0;
        public virtual Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        internal abstract IList<Point3d> Sample();
        public override Extents3d? Bounds => Extents3d.Of(Sample());
        protected override bool SubWorldDraw(WorldDraw wd) => wd.Geometry.Polyline(new Point3dCollection(Sample().ToArray()), Normal, IntPtr.Zero);
        protected override void SubViewportDraw(ViewportDraw vd) => vd.Geometry.Polyline(new Point3dCollection(Sample().ToArray()), Normal, IntPtr.Zero);
    }

    public class Line : Curve
    {
        Point3d start, end;
        public Line() { }
        public Line(Point3d start, Point3d end) { this.start = start; this.end = end; }
        public override Point3d StartPoint => start;
        public override Point3d EndPoint => end;
        public void SetPoints(Point3d s, Point3d e) { start = s; end = e; }
        public override double Length => start.DistanceTo(end);
        internal override IList<Point3d> Sample() => new[] { start, end };
        public override void TransformBy(Matrix3d m) { start = m * start; end = m * end; }
    }

    public class Circle : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public override Point3d StartPoint => Center + Matrix3d.PlaneToWorld(Normal) * new Vector3d(Radius, 0, 0);
        public override Point3d EndPoint => StartPoint;
        public override double Length => 2 * Math.PI * Radius;
        internal override IList<Point3d> Sample() => Arc.Points(Center, Normal, Radius, 0, 2 * Math.PI);
        public override void TransformBy(Matrix3d m) { Center = m * Center; Normal = (m * Normal).GetNormal(); }
    }

    public class Arc : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public Arc() { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        { Center = center; Normal = normal; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        double Sweep => EndAngle >= StartAngle ? EndAngle - StartAngle : EndAngle - StartAngle + 2 * Math.PI;
        public override Point3d StartPoint => Points(Center, Normal, Radius, StartAngle, 0)[0];
        public override Point3d EndPoint => Points(Center, Normal, Radius, StartAngle + Sweep, 0)[0];
        public override double Length => Radius * Sweep;
        internal override IList<Point3d> Sample() => Points(Center, Normal, Radius, StartAngle, Sweep);
        internal static Point3d[] Points(Point3d center, Vector3d normal, double radius, double start, double sweep)
        {
            var toWorld = Matrix3d.PlaneToWorld(normal);
            int n = sweep == 0 ? 0 : 16;
            return Enumerable.Range(0, n + 1).Select(i => start + sweep * i / Math.Max(n, 1))
                .Select(a => center + toWorld * new Vector3d(radius * Math.Cos(a), radius * Math.Sin(a), 0)).ToArray();
        }
        public override void TransformBy(Matrix3d m) { Center = m * Center; Normal = (m * Normal).GetNormal(); }
    }

    /// <summary>
    /// Polyline, Polyline3d and Spline keep Entity's empty TransformBy, so transforming them
    /// changes nothing, unlike AutoCAD, which moves their points.
    /// </summary>
    public class Polyline : Curve
    {
        readonly List<Point2d> vertices = new List<Point2d>();
        public double Elevation { get; set; }
        public bool Closed { get; set; }
        public int NumberOfVertices => vertices.Count;
        /// <summary>
        /// Bulge and widths are dropped, so every segment is straight and GetBulgeAt always gives
        /// 0. AutoCAD stores these values per vertex and draws bulged segments as arcs.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => vertices.Insert(index, pt);
        public Point3d GetPoint3dAt(int index) => Matrix3d.PlaneToWorld(Normal) * new Point3d(vertices[index].X, vertices[index].Y, Elevation);
        public Point2d GetPoint2dAt(int index) => vertices[index];
        public double GetBulgeAt(int index) => 0;
        public override Point3d StartPoint => GetPoint3dAt(0);
        public override Point3d EndPoint => GetPoint3dAt(NumberOfVertices - 1);
        internal override IList<Point3d> Sample() => Enumerable.Range(0, NumberOfVertices).Select(GetPoint3dAt).Concat(Closed && NumberOfVertices > 0 ? new[] { GetPoint3dAt(0) } : new Point3d[0]).ToList();
        public override double Length { get { var p = Sample(); double l = 0; for (int i = 1; i < p.Count; i++) l += p[i].DistanceTo(p[i - 1]); return l; } }
    }

    public class PolylineVertex3d : Entity
    {
        public Point3d Position { get; set; }
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d position) { Position = position; }
    }

    /// <summary>A 3D polyline; enumerating it gives the ids of its vertices, as in AutoCAD.</summary>
    public class Polyline3d : Curve, IEnumerable
    {
        readonly List<PolylineVertex3d> vertices = new List<PolylineVertex3d>();
        public Poly3dType PolyType { get; set; }
        public bool Closed { get; set; }
        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        { PolyType = type; Closed = closed; foreach (var p in vertices) this.vertices.Add(new PolylineVertex3d(p)); }
        public ObjectId AppendVertex(PolylineVertex3d v)
        {
            if (Database != null && v.Database == null) Database.AddObject(v);
            vertices.Add(v);
            return v.Id;
        }
        internal override IList<Point3d> Sample() => vertices.Select(v => v.Position).Concat(Closed && vertices.Count > 0 ? new[] { vertices[0].Position } : new Point3d[0]).ToList();
        public override Point3d StartPoint => vertices[0].Position;
        public override Point3d EndPoint => vertices[vertices.Count - 1].Position;
        public override double Length { get { var p = Sample(); double l = 0; for (int i = 1; i < p.Count; i++) l += p[i].DistanceTo(p[i - 1]); return l; } }
        public IEnumerator GetEnumerator()
        {
            foreach (var v in vertices) if (v.Database == null && Database != null) Database.AddObject(v);
            return vertices.Select(v => v.Id).ToList().GetEnumerator();
        }
    }

    public class Spline : Curve
    {
        readonly List<Point3d> fit = new List<Point3d>();
        public Spline() { }
        /// <summary>
        /// Order and fit tolerance are ignored, and the fit points are joined by straight segments,
        /// where AutoCAD builds a smooth curve through them; Length stays 0 from Curve.
        /// </summary>
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance) { fit.AddRange(fitPoints); }
        public override Point3d StartPoint => fit[0];
        public override Point3d EndPoint => fit[fit.Count - 1];
        internal override IList<Point3d> Sample() => fit;
    }

    /// <summary>
    /// An entity whose body is a shell: points and faces in the GraphicsInterface shell format (a vertex count,
    /// then that many point indices). It draws itself as one Shell call.
    /// </summary>
    public abstract class ShellEntity : Entity
    {
        internal Point3dCollection points = new Point3dCollection();
        internal IntegerCollection faces = new IntegerCollection();
        /// <summary>Adds a face of three or more points.</summary>
        public void AddFace(params Point3d[] corners)
        {
            faces.Add(corners.Length);
            foreach (var c in corners) { faces.Add(points.Count); points.Add(c); }
        }
        public override Extents3d? Bounds => Extents3d.Of(points);
        public override void TransformBy(Matrix3d m) { for (int i = 0; i < points.Count; i++) points[i] = m * points[i]; }
        protected override bool SubWorldDraw(WorldDraw wd) => DrawShell(wd.Geometry);
        protected bool DrawShell(Autodesk.AutoCAD.GraphicsInterface.Geometry g)
        {
            g.Shell(points, faces, null, null, null, false);
            return true;
        }
    }

    public class Solid3d : ShellEntity
    {
        /// <summary>A box centred on the origin, each side one four-sided face.</summary>
        public void CreateBox(double xLen, double yLen, double zLen)
        {
            points.Clear(); faces.Clear();
            Point3d C(int i) => new Point3d(((i & 1) - 0.5) * xLen, ((i >> 1 & 1) - 0.5) * yLen, ((i >> 2 & 1) - 0.5) * zLen);
            int[][] sides = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            foreach (var s in sides) AddFace(s.Select(C).ToArray());
        }
    }

    public class Surface : ShellEntity { }
    public class PolyFaceMesh : ShellEntity { }

    public class Face : ShellEntity
    {
        public Face() { }
        /// <summary>
        /// The four edge-visibility flags are ignored here, while AutoCAD keeps them to hide edges.
        /// </summary>
        public Face(Point3d p0, Point3d p1, Point3d p2, Point3d p3, bool e0, bool e1, bool e2, bool e3) { AddFace(p0, p1, p2, p3); }
    }

    public class Region : ShellEntity
    {
        /// <summary>
        /// Each closed curve becomes its own region, and curves are never joined into loops as
        /// AutoCAD joins them. For example, three lines forming a triangle give three two-point
        /// samples, each one is skipped, and no region results.
        /// </summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curves)
        {
            var regions = new DBObjectCollection();
            foreach (var c in curves.OfType<Curve>())
            {
                var pts = c.Sample().ToList();
                if (pts.Count > 1 && pts[0].IsEqualTo(pts[pts.Count - 1])) pts.RemoveAt(pts.Count - 1);
                if (pts.Count < 3) continue;
                var r = new Region();
                r.AddFace(pts.ToArray());
                regions.Add(r);
            }
            return regions;
        }
        public new void Dispose() { }
    }

    /// <summary>An insert of a block: draws its block's entities under its transform.</summary>
    public class BlockReference : Entity
    {
        public ObjectId BlockTableRecord { get; set; }
        public Point3d Position { get; set; }
        public Matrix3d BlockTransform { get; set; } = Matrix3d.Identity;
        public string Name => BlockTableRecord.IsNull ? "" : ((BlockTableRecord)BlockTableRecord.Object).Name;
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position; BlockTableRecord = blockTableRecord;
            BlockTransform = Matrix3d.Displacement(position.GetAsVector());
        }
        public override void TransformBy(Matrix3d m) { BlockTransform = m * BlockTransform; Position = m * Position; }
        public override Extents3d? Bounds => Extents3d.Of(((BlockTableRecord)BlockTableRecord.Object).Select(id => ((Entity)id.Object).Bounds)
            .Where(b => b.HasValue).SelectMany(b => new[] { BlockTransform * b.Value.MinPoint, BlockTransform * b.Value.MaxPoint }));
        protected override bool SubWorldDraw(WorldDraw wd)
        {
            wd.Geometry.PushModelTransform(BlockTransform);
            wd.Geometry.Draw((BlockTableRecord)BlockTableRecord.Object);
            wd.Geometry.PopModelTransform();
            return true;
        }
        public override void Explode(DBObjectCollection entitySet)
        {
            // Hands back the block's own entities, untransformed and still in the database,
            // whereas AutoCAD makes new copies placed by the block transform.
            foreach (var id in (BlockTableRecord)BlockTableRecord.Object) entitySet.Add(id.Object);
        }
    }

    public class PointCloudDefEx : DBObject
    {
        public long totalPointsCount { get; set; }
        public string ActiveFileName { get; set; }
    }

    public class PointCloudEx : Entity
    {
        public string ActiveFileName { get; set; }
        public ObjectId PointCloudDefExId { get; set; }
        public Point3d Location { get; set; }
        public double Rotation { get; set; }
        public double Scale { get; set; } = 1;
        public Extents3d NativeExtents { get; set; }
    }

    public class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double CustomScale { get; set; } = 1;
        public double TwistAngle { get; set; }
        public Point2d ViewCenter { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public Point3d ViewTarget { get; set; }
    }

    // ---- materials ----

    public enum Method { UseCurrent = 0, Override = 1 }
    public class MaterialColor
    {
        public Method Method { get; }
        public double Factor { get; }
        public EntityColor Color { get; }
        public MaterialColor() { }
        public MaterialColor(Method method, double factor, EntityColor color) { Method = method; Factor = factor; Color = color; }
    }
    public class MaterialTexture { }
    public class ImageFileTexture : MaterialTexture { public string SourceFileName { get; set; } }
    public class WoodTexture : MaterialTexture { }
    public class MaterialMap
    {
        public MaterialTexture Texture { get; set; }
        public Mapper Mapper { get; set; }
    }
    public class MaterialDiffuseComponent
    {
        public MaterialColor Color { get; set; } = new MaterialColor();
        public MaterialMap Map { get; set; } = new MaterialMap();
        public MaterialDiffuseComponent() { }
        public MaterialDiffuseComponent(MaterialColor color, MaterialMap map) { Color = color; Map = map ?? new MaterialMap(); }
    }
    public class MaterialOpacityComponent
    {
        public double Percentage { get; set; } = 1;
    }
    public class Material : DBObject
    {
        public string Name { get; set; }
        public MaterialDiffuseComponent Diffuse { get; set; } = new MaterialDiffuseComponent();
        public MaterialOpacityComponent Opacity { get; set; } = new MaterialOpacityComponent();
        public MaterialMap Bump { get; set; } = new MaterialMap();
        public double Reflectivity { get; set; }
    }

    // ---- layouts and plotting settings ----

    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType) { ModelType = modelType; }
        public bool ModelType { get; }
        /// <summary>
        /// Copies nothing in this stub, while AutoCAD copies the other object's plot settings.
        /// </summary>
        public void CopyFrom(DBObject other) { }
    }

    public class Layout : PlotSettings
    {
        public Layout() : base(false) { }
        public Layout(bool modelType) : base(modelType) { }
        public string LayoutName { get; set; }
        public string CanonicalMediaName { get; set; } = "ISO_A3_(420.00_x_297.00_MM)";
        public PlotRotation PlotRotation { get; set; }
        public Point2d PlotPaperSize { get; set; } = new Point2d(420, 297);
        public Extents2d Limits { get; set; } = new Extents2d(new Point2d(0, 0), new Point2d(420, 297));
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
        /// <summary>
        /// Always empty here, while AutoCAD lists the layout's viewports.
        /// </summary>
        public ObjectIdCollection GetViewports() => new ObjectIdCollection();
    }

    public class LayoutManager : RXObject
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        public string CurrentLayout { get; set; } = "Model";
    }

    public class PlotSettingsValidator : RXObject
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();
        /// <summary>
        /// Each setter here leaves the settings unchanged, whereas AutoCAD checks the value against
        /// the plot device and stores it.
        /// </summary>
        public void SetPlotType(PlotSettings settings, PlotType type) { }
        public void SetUseStandardScale(PlotSettings settings, bool use) { }
        public void SetPlotConfigurationName(PlotSettings settings, string device, string media) { }
        public void SetPlotRotation(PlotSettings settings, PlotRotation rotation) { }
        public void SetPlotCentered(PlotSettings settings, bool centered) { }
    }
}

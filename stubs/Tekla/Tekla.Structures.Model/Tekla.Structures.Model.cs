// Stand-in for the Tekla Structures API assembly Tekla.Structures.Model (no Tekla here): the open
// model, which holds the objects inserted into it (parts, assemblies, bolts, reinforcement, grids,
// reference models, base points) with their user-defined attributes and phases; part solids (faces,
// loops, vertices) computed from the part's line and rectangular profile; the selection and the
// views of the model UI; the catalog (user property definitions, materials, printers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    // The model open in Tekla: every Model object is a connection to the same one.
    public class Model
    {
        /// <summary>
        /// Imitates the Tekla model API with one in-process list: every Model shares the static
        /// Objects list. Insert on any object appends it there with the next integer ID, and with a
        /// new GUID when it has none. Selectors, bolts, surface treatments and default view work
        /// areas all scan that list, so an object shows up in them only after Insert. Part solids
        /// are rebuilt on each call from the part's line and a rectangular profile, and their boxes
        /// drive bounding-box queries. Clear empties objects, selection, views and base points
        /// together, but IDs keep counting across it.
        /// </summary>
        internal static readonly List<ModelObject> Objects = new List<ModelObject>();
        static readonly ModelInfo info = new ModelInfo();
        static readonly ProjectInfo projectInfo = new ProjectInfo();
        static int nextId = 1;

        public ModelInfo GetInfo() => info;
        public ProjectInfo GetProjectInfo() => projectInfo;
        public ModelObjectSelector GetModelObjectSelector() => new ModelObjectSelector();

        public ModelObject SelectModelObject(Identifier id) =>
            Objects.FirstOrDefault(o => o.Identifier.ID == id.ID || (id.ID == 0 && o.Identifier.GUID == id.GUID));

        // Closes the model: its objects, selection and views are gone.
        public static void Clear()
        {
            Objects.Clear();
            UI.ModelObjectSelector.Selected.Clear();
            UI.ViewHandler.Views.Clear();
            ProjectInfo.BasePoints.Clear();
        }

        internal static void Add(ModelObject mo)
        {
            mo.Identifier.ID = nextId++;
            if (mo.Identifier.GUID == Guid.Empty) mo.Identifier.GUID = Guid.NewGuid();
            Objects.Add(mo);
        }
    }

    public class ModelInfo
    {
        public string ModelName { get; set; } = "Model.db1";
        public string ModelPath { get; set; } = "";
        public double NorthDirection { get; set; }
    }

    public class ProjectInfo
    {
        internal static readonly List<BasePoint> BasePoints = new List<BasePoint>();
        public string GUID { get; set; } = Guid.NewGuid().ToString();

        public static BasePoint GetProjectBasePoint() => BasePoints.FirstOrDefault(b => b.IsProjectBasePoint);
        public static List<BasePoint> GetBasePoints() => BasePoints.ToList();
    }

    // A named coordinate system of the project: the point LocationInModel of the model is
    // (EastWest, NorthSouth, Elevation) there, its east AngleToNorth (radians) from the model's X
    // (counter-clockwise): (cos, sin) in the model.
    public class BasePoint
    {
        public string Name { get; set; } = "";
        public bool IsProjectBasePoint { get; set; }
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double LocationInModelX { get; set; }
        public double LocationInModelY { get; set; }
        public double LocationInModelZ { get; set; }
        public double AngleToNorth { get; set; }

        public bool Insert() { ProjectInfo.BasePoints.Add(this); return true; }

        // A point given in this base point's coordinates, in model coordinates.
        public Point ConvertFromBasePoint(Point p)
        {
            double dx = p.X - EastWest, dy = p.Y - NorthSouth, c = Math.Cos(AngleToNorth), s = Math.Sin(AngleToNorth);
            return new Point(c * dx - s * dy + LocationInModelX, s * dx + c * dy + LocationInModelY, p.Z - Elevation + LocationInModelZ);
        }
    }

    public class Phase
    {
        public int PhaseNumber { get; set; } = 1;
        public string PhaseName { get; set; } = "Phase 1";
        public string PhaseComment { get; set; } = "";

        public Phase() { }
        public Phase(int number, string name, string comment) { PhaseNumber = number; PhaseName = name; PhaseComment = comment; }
    }

    public class NumberingSeries
    {
        public string Prefix { get; set; } = "";
        public int StartNumber { get; set; } = 1;

        public NumberingSeries() { }
        public NumberingSeries(string prefix, int startNumber) { Prefix = prefix; StartNumber = startNumber; }
    }

    public abstract class ModelObject
    {
        public enum ModelObjectEnum { UNKNOWN, BEAM, POLYBEAM, CONTOURPLATE, BOLT_ARRAY, REBAR, ASSEMBLY, GRID, GRID_PLANE, REFERENCE_MODEL, SURFACE_TREATMENT }

        public Identifier Identifier { get; set; } = new Identifier();
        Phase phase = new Phase();
        readonly Dictionary<string, object> userProperties = new Dictionary<string, object>();

        internal abstract ModelObjectEnum Kind { get; }

        public virtual bool Insert() { Model.Add(this); return true; }

        public bool GetPhase(out Phase phase) { phase = this.phase; return phase != null; }

        public bool SetUserProperty(string name, string value) { userProperties[name] = value; return true; }
        public bool SetUserProperty(string name, int value) { userProperties[name] = value; return true; }
        public bool SetUserProperty(string name, double value) { userProperties[name] = value; return true; }

        public bool GetAllUserProperties(ref Hashtable values)
        {
            foreach (var p in userProperties) values[p.Key] = p.Value;
            return userProperties.Count > 0;
        }

        // The report properties asked for by name, each in the list of its type: the user-defined
        // attributes and the object's own report values.
        public bool GetAllReportProperties(ArrayList stringNames, ArrayList doubleNames, ArrayList intNames, ref Hashtable values)
        {
            int found = 0;
            foreach (var names in new[] { stringNames, doubleNames, intNames })
                foreach (string name in names)
                {
                    object v = userProperties.TryGetValue(name, out var u) ? u : GetReportValue(name);
                    if (v == null) continue;
                    if (names == stringNames) v = Convert.ToString(v, CultureInfo.InvariantCulture);
                    else if (names == doubleNames) v = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    else v = Convert.ToInt32(v, CultureInfo.InvariantCulture);
                    values[name] = v;
                    found++;
                }
            return found > 0;
        }

        protected virtual object GetReportValue(string name) => null;

        // The object's box in the model, or null when it has no geometry.
        internal virtual AABB GetBox() => null;
    }

    public class ModelObjectEnumerator : IEnumerator, IEnumerable
    {
        readonly List<ModelObject> items;
        int index = -1;

        public ModelObjectEnumerator(IEnumerable<ModelObject> items) { this.items = items.ToList(); }

        /// <summary>
        /// Setting this changes nothing here, because every object is already held in full. In
        /// Tekla, false gives objects with only their identifier filled in.
        /// </summary>
        public bool SelectInstances { get; set; } = true;
        public ModelObject Current => index >= 0 && index < items.Count ? items[index] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
        public int GetSize() => items.Count;
        public IEnumerator GetEnumerator() => this;
    }

    public class ModelObjectSelector
    {
        public ModelObjectEnumerator GetAllObjectsWithType(ModelObject.ModelObjectEnum type) =>
            new ModelObjectEnumerator(Model.Objects.Where(o => o.Kind == type));

        public ModelObjectEnumerator GetAllObjectsWithType(Type[] types) =>
            new ModelObjectEnumerator(Model.Objects.Where(o => types.Any(t => t.IsInstanceOfType(o))));
    }

    public class Material
    {
        public string MaterialString { get; set; } = "";
    }

    public class Profile
    {
        public string ProfileString { get; set; } = "";
    }

    public class Position
    {
        public enum PlaneEnum { MIDDLE, LEFT, RIGHT }
        public enum RotationEnum { FRONT, TOP, BACK, BELOW }
        public enum DepthEnum { MIDDLE, FRONT, BEHIND }

        public PlaneEnum Plane { get; set; }
        public double PlaneOffset { get; set; }
        public RotationEnum Rotation { get; set; }
        public double RotationOffset { get; set; }
        public DepthEnum Depth { get; set; }
        public double DepthOffset { get; set; }
    }

    public abstract class Part : ModelObject
    {
        public enum CastUnitTypeEnum { PRECAST, CAST_IN_PLACE }

        public string Name { get; set; } = "";
        public Material Material { get; set; } = new Material();
        public Profile Profile { get; set; } = new Profile();
        public string Class { get; set; } = "1";
        public string Finish { get; set; } = "";
        public NumberingSeries PartNumber { get; set; } = new NumberingSeries("P", 1);
        public NumberingSeries AssemblyNumber { get; set; } = new NumberingSeries("A", 1);
        public Position Position { get; set; } = new Position();
        public CastUnitTypeEnum CastUnitType { get; set; }

        internal Assembly assembly;

        // A part inserted alone becomes the main part of an assembly of its own, as in Tekla.
        public override bool Insert()
        {
            base.Insert();
            if (assembly == null)
            {
                assembly = new Assembly { Name = Name, AssemblyNumber = AssemblyNumber, mainPart = this };
                assembly.Insert();
            }
            return true;
        }

        public Assembly GetAssembly() => assembly;

        public ModelObjectEnumerator GetBolts() =>
            new ModelObjectEnumerator(Model.Objects.OfType<BoltArray>().Where(b => b.PartToBoltTo == this || b.PartToBeBolted == this));

        public Solid GetSolid() => GetSolid(Solid.SolidCreationTypeEnum.NORMAL);
        /// <summary>
        /// The creation type is not used, so RAW, NORMAL, FITTED and HIGH_ACCURACY all give the
        /// same solid. In Tekla they differ; RAW, for instance, leaves out cuts and fittings.
        /// </summary>
        public Solid GetSolid(Solid.SolidCreationTypeEnum type) => CreateSolid();

        protected abstract Solid CreateSolid();

        internal override AABB GetBox() => CreateSolid()?.GetBox();

        /// <summary>
        /// Only these four names, and LENGTH for a beam, give a report value here, whereas Tekla
        /// knows many more report properties.
        /// </summary>
        protected override object GetReportValue(string name)
        {
            switch (name)
            {
                case "NAME": return Name;
                case "PROFILE": return Profile.ProfileString;
                case "MATERIAL": return Material.MaterialString;
                case "CLASS": return Class;
                default: return null;
            }
        }

        // Height and width of a rectangular profile ("400*300", "PL20*200", "BL200*100"), or none.
        protected bool GetRectangle(out double height, out double width)
        {
            height = width = 0;
            var dims = Profile.ProfileString.TrimStart('A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z').Split('*', 'X', 'x');
            return dims.Length == 2
                && double.TryParse(dims[0], NumberStyles.Float, CultureInfo.InvariantCulture, out height)
                && double.TryParse(dims[1], NumberStyles.Float, CultureInfo.InvariantCulture, out width)
                && height > 0 && width > 0;
        }
    }

    public class Beam : Part
    {
        public enum BeamTypeEnum { BEAM, PANEL, SLAB, STRIP_FOOTING, COLUMN }

        public Point StartPoint { get; set; } = new Point();
        public Point EndPoint { get; set; } = new Point();
        public BeamTypeEnum Type { get; set; }

        public Beam() { }
        public Beam(Point startPoint, Point endPoint) { StartPoint = startPoint; EndPoint = endPoint; }

        internal override ModelObjectEnum Kind => ModelObjectEnum.BEAM;

        public ModelObjectEnumerator GetSurfaceTreatments() =>
            new ModelObjectEnumerator(Model.Objects.OfType<SurfaceTreatment>().Where(s => s.Father == this));

        protected override object GetReportValue(string name) =>
            name == "LENGTH" ? new Vector(EndPoint - StartPoint).GetLength() : base.GetReportValue(name);

        // A box around the line from StartPoint to EndPoint: the profile's height across the beam in
        // the vertical plane through it (along X for a column), its width across that. An empty
        // solid for a profile that is not a rectangle.
        protected override Solid CreateSolid()
        {
            // Position (plane, rotation, depth and their offsets) is not used, so the box is
            // always centred on the line. In Tekla it shifts and turns the profile about the line.
            var axis = new Vector(EndPoint - StartPoint);
            if (!GetRectangle(out double h, out double w) || axis.GetLength() == 0)
                return new Solid(new List<List<List<Point>>>());
            axis.Normalize();
            var up = Math.Abs(axis.Z) > 0.999 ? new Vector(1, 0, 0) : new Vector(0, 0, 1);
            var side = axis.Cross(up).GetNormal();
            var height = side.Cross(axis).GetNormal();
            Point Corner(Point p, int i, int j) => p + height * (i * h / 2) + side * (j * w / 2);
            Point[] s = { Corner(StartPoint, -1, -1), Corner(StartPoint, -1, 1), Corner(StartPoint, 1, 1), Corner(StartPoint, 1, -1) };
            Point[] e = { Corner(EndPoint, -1, -1), Corner(EndPoint, -1, 1), Corner(EndPoint, 1, 1), Corner(EndPoint, 1, -1) };
            var faces = new List<List<List<Point>>>
            {
                new List<List<Point>> { new List<Point> { s[0], s[3], s[2], s[1] } },
                new List<List<Point>> { new List<Point> { e[0], e[1], e[2], e[3] } },
            };
            for (int i = 0; i < 4; i++)
            {
                int k = (i + 1) % 4;
                faces.Add(new List<List<Point>> { new List<Point> { s[i], s[k], e[k], e[i] } });
            }
            return new Solid(faces);
        }
    }

    // A plate folded along lines; the stand-in has no geometry for it.
    public class BentPlate : Part
    {
        public double Thickness { get; set; }
        internal override ModelObjectEnum Kind => ModelObjectEnum.CONTOURPLATE;
        protected override Solid CreateSolid() => new Solid(new List<List<List<Point>>>());
    }

    public class SurfaceTreatment : ModelObject
    {
        public Part Father { get; set; }
        public double Thickness { get; set; }
        internal override ModelObjectEnum Kind => ModelObjectEnum.SURFACE_TREATMENT;
    }

    public class Assembly : ModelObject
    {
        public enum AssemblyTypeEnum { STEEL_ASSEMBLY, PRECAST_ASSEMBLY, IN_SITU_ASSEMBLY, TIMBER_ASSEMBLY }

        public string Name { get; set; } = "";
        public NumberingSeries AssemblyNumber { get; set; } = new NumberingSeries("A", 1);
        public AssemblyTypeEnum AssemblyType { get; set; }
        internal Part mainPart;
        readonly ArrayList secondaries = new ArrayList();

        internal override ModelObjectEnum Kind => ModelObjectEnum.ASSEMBLY;

        public AssemblyTypeEnum GetAssemblyType() => AssemblyType;
        public ModelObject GetMainPart() => mainPart;
        public ArrayList GetSecondaries() => new ArrayList(secondaries);

        // Moves a part into this assembly as a secondary (its own assembly is dropped).
        public bool Add(Part part)
        {
            if (part.assembly != null && part.assembly != this) Model.Objects.Remove(part.assembly);
            part.assembly = this;
            secondaries.Add(part);
            return true;
        }
    }

    public class BoltArray : ModelObject
    {
        public enum BoltTypeEnum { BOLT_TYPE_SITE, BOLT_TYPE_WORKSHOP }

        public Part PartToBoltTo { get; set; }
        public Part PartToBeBolted { get; set; }
        public double BoltSize { get; set; } = 20;
        public string BoltStandard { get; set; } = "7990";
        public BoltTypeEnum BoltType { get; set; }
        public double CutLength { get; set; } = 100;
        public double ExtraLength { get; set; }
        public double Length { get; set; }
        public double Tolerance { get; set; } = 2;
        public List<double> DistX { get; } = new List<double>();
        public List<double> DistY { get; } = new List<double>();

        internal override ModelObjectEnum Kind => ModelObjectEnum.BOLT_ARRAY;

        public double GetBoltDistX(int index) => DistX[index];
        public int GetBoltDistXCount() => DistX.Count;
        public double GetBoltDistY(int index) => DistY[index];
        public int GetBoltDistYCount() => DistY.Count;
        public ModelObjectEnumerator GetChildren() => new ModelObjectEnumerator(new ModelObject[0]);
        // Bolt solids are not modelled by the stand-in.
        public Solid GetSolid() => null;
    }

    public class PolyLine
    {
        public ArrayList Points { get; set; } = new ArrayList();
    }

    public class RebarGeometry
    {
        public double Diameter { get; set; }
        public PolyLine Shape { get; set; } = new PolyLine();
    }

    // A bar along a polyline; its geometry is the line and the bar's diameter.
    public class Reinforcement : ModelObject
    {
        public string Name { get; set; } = "REBAR";
        public int Class { get; set; } = 2;
        public string Grade { get; set; } = "";
        public NumberingSeries NumberingSeries { get; set; } = new NumberingSeries("R", 1);
        public List<Point> Polygon { get; } = new List<Point>();
        public double Diameter { get; set; } = 10;

        internal override ModelObjectEnum Kind => ModelObjectEnum.REBAR;

        /// <summary>
        /// withHooks is not used, and the one geometry is the polygon as given, whereas Tekla adds
        /// the hooks to the shape when it is true.
        /// </summary>
        public ArrayList GetRebarGeometries(bool withHooks)
        {
            var shape = new PolyLine();
            foreach (var p in Polygon) shape.Points.Add(new Point(p));
            return new ArrayList { new RebarGeometry { Diameter = Diameter, Shape = shape } };
        }

        /// <summary>
        /// Always null here, whereas Tekla gives the bar's solid.
        /// </summary>
        public Solid GetSolid() => null;
    }

    public class Plane
    {
        public Point Origin { get; set; } = new Point();
        public Vector AxisX { get; set; } = new Vector(1, 0, 0);
        public Vector AxisY { get; set; } = new Vector(0, 1, 0);
    }

    // A grid: spacings as Tekla writes them ("0 2*6000 4500"), labels separated by spaces.
    public class Grid : ModelObject
    {
        public Point Origin { get; set; } = new Point();
        public string CoordinateX { get; set; } = "";
        public string CoordinateY { get; set; } = "";
        public string CoordinateZ { get; set; } = "";
        public string LabelX { get; set; } = "";
        public string LabelY { get; set; } = "";
        public string LabelZ { get; set; } = "";

        internal override ModelObjectEnum Kind => ModelObjectEnum.GRID;

        // The grid's planes are inserted with it: one horizontal plane a level, spanning the grid
        // (its axes as long as the X and Y extents), and one vertical plane a line.
        public override bool Insert()
        {
            base.Insert();
            var xs = Positions(CoordinateX); var ys = Positions(CoordinateY); var zs = Positions(CoordinateZ);
            double lx = xs.LastOrDefault(), ly = ys.LastOrDefault(), lz = zs.LastOrDefault();
            var lz_ = LabelZ.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var lx_ = LabelX.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var ly_ = LabelY.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < zs.Count; i++)
                new GridPlane { Father = this, Label = i < lz_.Length ? lz_[i] : "", Plane = new Plane { Origin = Origin + new Point(0, 0, zs[i]), AxisX = new Vector(lx, 0, 0), AxisY = new Vector(0, ly, 0) } }.Insert();
            for (int i = 0; i < xs.Count; i++)
                new GridPlane { Father = this, Label = i < lx_.Length ? lx_[i] : "", Plane = new Plane { Origin = Origin + new Point(xs[i], 0, 0), AxisX = new Vector(0, ly, 0), AxisY = new Vector(0, 0, lz) } }.Insert();
            for (int i = 0; i < ys.Count; i++)
                new GridPlane { Father = this, Label = i < ly_.Length ? ly_[i] : "", Plane = new Plane { Origin = Origin + new Point(0, ys[i], 0), AxisX = new Vector(lx, 0, 0), AxisY = new Vector(0, 0, lz) } }.Insert();
            return true;
        }

        static List<double> Positions(string spacings)
        {
            var r = new List<double>();
            double at = 0;
            foreach (var item in spacings.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = item.Split('*');
                int n = parts.Length == 2 ? int.Parse(parts[0], CultureInfo.InvariantCulture) : 1;
                double d = double.Parse(parts[parts.Length - 1], CultureInfo.InvariantCulture);
                for (int i = 0; i < n; i++) { at += d; r.Add(at); }
            }
            return r;
        }
    }

    public class GridPlane : ModelObject
    {
        public Grid Father { get; set; }
        public string Label { get; set; } = "";
        public Plane Plane { get; set; } = new Plane();
        internal override ModelObjectEnum Kind => ModelObjectEnum.GRID_PLANE;
    }

    public class ReferenceModel : ModelObject
    {
        public enum VisibilityEnum { HIDDEN, VISIBLE }

        public string Filename { get; set; } = "";
        public Point Position { get; set; } = new Point();
        public double Rotation { get; set; }
        public double Scale { get; set; } = 1;
        public VisibilityEnum Visibility { get; set; } = VisibilityEnum.VISIBLE;

        internal override ModelObjectEnum Kind => ModelObjectEnum.REFERENCE_MODEL;
    }

    // A solid as faces; each face is its loops (the outline first, then holes), each loop its vertices.
    public class Solid
    {
        public enum SolidCreationTypeEnum { RAW, NORMAL, FITTED, HIGH_ACCURACY }

        readonly List<List<List<Point>>> faces;

        public Solid(List<List<List<Point>>> faces) { this.faces = faces; }

        public FaceEnumerator GetFaceEnumerator() => new FaceEnumerator(faces.Select(f => new Face(f)));

        internal AABB GetBox()
        {
            var pts = faces.SelectMany(f => f).SelectMany(l => l).ToList();
            if (pts.Count == 0) return null;
            return new AABB(new Point(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                            new Point(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
        }
    }

    public class Face
    {
        readonly List<List<Point>> loops;
        internal Face(List<List<Point>> loops) { this.loops = loops; }
        public LoopEnumerator GetLoopEnumerator() => new LoopEnumerator(loops.Select(l => new Loop(l)));
    }

    public class Loop
    {
        readonly List<Point> vertices;
        internal Loop(List<Point> vertices) { this.vertices = vertices; }
        public VertexEnumerator GetVertexEnumerator() => new VertexEnumerator(vertices.Select(v => new Point(v)));
    }

    public class SolidEnumerator<T> : IEnumerator where T : class
    {
        readonly List<T> items;
        int index = -1;
        internal SolidEnumerator(IEnumerable<T> items) { this.items = items.ToList(); }
        public T Current => index >= 0 && index < items.Count ? items[index] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
    }

    public class FaceEnumerator : SolidEnumerator<Face> { internal FaceEnumerator(IEnumerable<Face> f) : base(f) { } }
    public class LoopEnumerator : SolidEnumerator<Loop> { internal LoopEnumerator(IEnumerable<Loop> l) : base(l) { } }
    public class VertexEnumerator : SolidEnumerator<Point> { internal VertexEnumerator(IEnumerable<Point> v) : base(v) { } }
}

namespace Tekla.Structures.Model.UI
{
    public class Color
    {
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
        public double Transparency { get; set; }

        public Color() { }
        public Color(double red, double green, double blue) { Red = red; Green = green; Blue = blue; }
        public Color(double red, double green, double blue, double transparency) : this(red, green, blue) { Transparency = transparency; }
    }

    public static class ModelObjectVisualization
    {
        // Tekla's colours of the part classes 0..14 (class numbers above repeat them).
        static readonly double[][] classColors =
        {
            new[] { 0.5, 0.5, 0.5 }, new[] { 0.6, 0.6, 0.6 }, new[] { 1.0, 0.0, 0.0 }, new[] { 0.0, 1.0, 0.0 },
            new[] { 0.0, 0.0, 1.0 }, new[] { 0.0, 1.0, 1.0 }, new[] { 1.0, 1.0, 0.0 }, new[] { 1.0, 0.0, 1.0 },
            new[] { 0.5, 0.3, 0.1 }, new[] { 0.0, 0.5, 0.0 }, new[] { 0.0, 0.0, 0.5 }, new[] { 0.0, 0.5, 0.5 },
            new[] { 1.0, 0.6, 0.6 }, new[] { 1.0, 0.5, 0.0 }, new[] { 0.6, 0.6, 1.0 },
        };

        // The colour a part is drawn with: its class colour.
        public static bool GetRepresentation(ModelObject mo, ref Color color)
        {
            if (!(mo is Part part) || !int.TryParse(part.Class, out int cls)) return false;
            var c = classColors[Math.Abs(cls) % classColors.Length];
            color = new Color(c[0], c[1], c[2], 0);
            return true;
        }
    }

    public class ModelObjectSelector
    {
        // The objects picked in the model views.
        internal static readonly List<ModelObject> Selected = new List<ModelObject>();

        public bool Select(ArrayList objects)
        {
            Selected.Clear();
            Selected.AddRange(objects.Cast<ModelObject>());
            return true;
        }

        public ModelObjectEnumerator GetSelectedObjects() => new ModelObjectEnumerator(Selected);

        // The objects with geometry whose box meets the box from min to max.
        public ModelObjectEnumerator GetObjectsByBoundingBox(Point min, Point max, View view)
        {
            var box = new AABB(min, max);
            return new ModelObjectEnumerator(Model.Objects.Where(o => o.GetBox() is AABB b && b.Collide(box)));
        }
    }

    // A model view: its name, its coordinate systems and the work area that it shows.
    public class View
    {
        public string Name { get; set; } = "3d";
        public CoordinateSystem ViewCoordinateSystem { get; set; } = new CoordinateSystem();
        public CoordinateSystem DisplayCoordinateSystem { get; set; } = new CoordinateSystem();
        public bool IsVisible { get; set; } = true;
        AABB workArea;

        // Unless set, the work area fits the whole model, as Tekla does for a new view.
        public AABB WorkArea
        {
            get
            {
                if (workArea != null) return workArea;
                var boxes = Model.Objects.Select(o => o.GetBox()).Where(b => b != null).ToList();
                if (boxes.Count == 0) return new AABB();
                return new AABB(new Point(boxes.Min(b => b.MinPoint.X), boxes.Min(b => b.MinPoint.Y), boxes.Min(b => b.MinPoint.Z)),
                                new Point(boxes.Max(b => b.MaxPoint.X), boxes.Max(b => b.MaxPoint.Y), boxes.Max(b => b.MaxPoint.Z)));
            }
            set => workArea = value;
        }

        public bool Insert() { ViewHandler.Views.Add(this); return true; }
    }

    public class ModelViewEnumerator : IEnumerator
    {
        readonly List<View> views;
        int index = -1;
        internal ModelViewEnumerator(IEnumerable<View> views) { this.views = views.ToList(); }
        public View Current => index >= 0 && index < views.Count ? views[index] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < views.Count;
        public void Reset() { index = -1; }
    }

    public static class ViewHandler
    {
        internal static readonly List<View> Views = new List<View>();

        public static ModelViewEnumerator GetAllViews() => new ModelViewEnumerator(Views);
        public static ModelViewEnumerator GetVisibleViews() => new ModelViewEnumerator(Views.Where(v => v.IsVisible));
    }
}

namespace Tekla.Structures.Catalogs
{
    public enum PropertyTypeEnum { TYPE_INT, TYPE_DOUBLE, TYPE_STRING, TYPE_DATE }

    public class UserPropertyItem
    {
        public string Name { get; set; } = "";
        public PropertyTypeEnum Type { get; set; } = PropertyTypeEnum.TYPE_STRING;
    }

    public class MaterialItem
    {
        public string MaterialName { get; set; } = "";

        // Loads the catalog material of that name into this item.
        public bool Select(string name)
        {
            var m = CatalogHandler.Materials.FirstOrDefault(x => x.MaterialName == name);
            if (m == null) return false;
            MaterialName = m.MaterialName;
            return true;
        }
    }

    public class PrinterItem
    {
        public string Name { get; set; } = "";
    }

    public class CatalogEnumerator<T> : IEnumerator where T : class
    {
        readonly List<T> items;
        int index = -1;
        internal CatalogEnumerator(IEnumerable<T> items) { this.items = items.ToList(); }
        public T Current => index >= 0 && index < items.Count ? items[index] : (items.Count > 0 && index < 0 ? items[0] : null);
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
        public int GetSize() => items.Count;
    }

    public class UserPropertyItemEnumerator : CatalogEnumerator<UserPropertyItem> { internal UserPropertyItemEnumerator(IEnumerable<UserPropertyItem> i) : base(i) { } }
    public class MaterialItemEnumerator : CatalogEnumerator<MaterialItem> { internal MaterialItemEnumerator(IEnumerable<MaterialItem> i) : base(i) { } }
    public class PrinterItemEnumerator : CatalogEnumerator<PrinterItem> { internal PrinterItemEnumerator(IEnumerable<PrinterItem> i) : base(i) { } }

    // The catalogs of the environment: user property definitions, materials and printers.
    public class CatalogHandler
    {
        public static readonly List<UserPropertyItem> UserProperties = new List<UserPropertyItem>();
        public static readonly List<MaterialItem> Materials = new List<MaterialItem>();
        public static readonly List<PrinterItem> Printers = new List<PrinterItem>();

        /// <summary>
        /// Always true here, whereas in Tekla it is false when no running Tekla Structures can be
        /// connected to.
        /// </summary>
        public bool GetConnectionStatus() => true;
        public UserPropertyItemEnumerator GetUserPropertyItems() => new UserPropertyItemEnumerator(UserProperties);
        public MaterialItemEnumerator GetMaterialItems() => new MaterialItemEnumerator(Materials.Select(m => new MaterialItem { MaterialName = m.MaterialName }));
        public PrinterItemEnumerator GetPrinterItems() => new PrinterItemEnumerator(Printers);
    }

    public static class ProfileConversion
    {
        // The profile's dimensions, in millimetres in the model, in the current unit.
        public static bool ConvertToCurrentUnits(string profile, ref string converted)
        {
            if (string.IsNullOrEmpty(profile)) return false;
            var unit = Tekla.Structures.Datatype.Distance.CurrentUnitType;
            converted = System.Text.RegularExpressions.Regex.Replace(profile, @"\d+(\.\d+)?", m =>
                new Tekla.Structures.Datatype.Distance(double.Parse(m.Value, CultureInfo.InvariantCulture)).ConvertTo(unit).ToString("0.###", CultureInfo.InvariantCulture));
            return true;
        }
    }
}

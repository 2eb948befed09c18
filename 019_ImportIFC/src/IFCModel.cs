/*
 * Reads an IFC file through the native engine's SDAI calls. Load opens the model and records every
 * IfcProduct as an IFCItem keyed by its instance handle, and LoadUnits gathers the project's unit
 * assignment. RetrieveGeometry later fills one item's triangles: for each representation item it
 * collects triangles from a triangulated face set or a faceted brep, moves every corner into model
 * space with the product's placement chain, and closes a material run coloured from the item's
 * styled item. Attribute names go to the engine as UTF-16 bytes, and a read that returns zero is
 * treated as absent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using vim;
using static IfcEngine.x86_64;

namespace ImportIFC
{
    /// <summary>
    /// A colour of the engine's material list; every channel 0..1.
    /// </summary>
    public struct STRUCT_COLOR
    {
        /// <summary>
        /// SetColour fills R, G and B from the surface colour and always sets A to 1; the
        /// transparency goes to the material instead.
        /// </summary>
        public float R, G, B, A;
    }

    /// <summary>
    /// Material of a run of faces. ambientColor is the packed ambient colour; DefaultColor marks a
    /// face run whose file states no colour.
    /// </summary>
    public class STRUCT_MATERIAL
    {
        public const int DefaultColor = 180882175;
        /// <summary>
        /// Keeps DefaultColor unless SetColour finds a surface colour and packs it as red, green
        /// and blue bytes.
        /// </summary>
        public long ambientColor = DefaultColor;
        public long specularColor;
        public STRUCT_COLOR ambient, diffuse, specular;
        public double transparency;
        public double shininess;
    }

    /// <summary>
    /// One run of faces and lines of an item with its material; the runs of an item are linked by next.
    /// </summary>
    public class STRUCT_MATERIALS
    {
        public STRUCT_MATERIAL material = new STRUCT_MATERIAL();
        public STRUCT_MATERIALS next;
        /// <summary>
        /// Offset into the item's face index array where the run starts, counted in indexes, not
        /// triangles.
        /// </summary>
        public long __indexArrayOffset;
        /// <summary>
        /// Number of triangles in the run.
        /// </summary>
        public long __noPrimitivesForFaces;
        public long __noPrimitivesForLines;
    }

    /// <summary>
    /// A product of the model and, once RetrieveGeometry ran, its triangles in model coordinates:
    /// six floats a vertex (position, normal) and three vertex indexes a face.
    /// </summary>
    public class IFCItem
    {
        /// <summary>
        /// The engine's instance handle, used both as the key in Items and to read the product's
        /// attributes.
        /// </summary>
        public long ifcID;
        public string _ifcType;
        public string globalID;
        /// <summary>
        /// The arrays start empty rather than null, so an item with no retrieved geometry still
        /// reads as zero-length.
        /// </summary>
        public float[] _vertices = new float[0];
        public int[] _facesIndices = new int[0];
        public int[] _linesIndices = new int[0];
        public STRUCT_MATERIALS _materials;
        public bool hasGeometry;
        internal bool retrieved;
    }

    /// <summary>
    /// A unit of the project's unit assignment, keyed by its type (LENGTHUNIT, AREAUNIT, ...).
    /// </summary>
    public class IFCUnit
    {
        public string Type;
        public string Prefix = string.Empty;
        public string Name = string.Empty;

        /// <summary>
        /// Returns an empty dictionary when the project has no UnitsInContext. Otherwise each unit
        /// in the assignment's list is keyed by its type: the first unit of a type wins, and a unit
        /// without a type is skipped.
        /// </summary>
        public static Dictionary<string, IFCUnit> LoadUnits(long model, long iProjectInstance)
        {
            var units = new Dictionary<string, IFCUnit>();
            if (sdaiGetAttrBN(iProjectInstance, Encoding.Unicode.GetBytes("UnitsInContext"), sdaiINSTANCE, out long assignment) == 0)
                return units;
            sdaiGetAttrBN(assignment, Encoding.Unicode.GetBytes("Units"), sdaiAGGR, out long list);
            long count = sdaiGetMemberCount(list);
            for (long i = 0; i < count; i++)
            {
                engiGetAggrElement(list, i, sdaiINSTANCE, out long unit);
                var u = new IFCUnit
                {
                    Type = Text(unit, "UnitType"),
                    Prefix = Text(unit, "Prefix") ?? string.Empty,
                    Name = Text(unit, "Name") ?? string.Empty
                };
                if (u.Type != null && !units.ContainsKey(u.Type))
                    units.Add(u.Type, u);
            }
            return units;
        }

        // Enumerations come as ".METRE."; the unit keeps the bare name.
        static string Text(long instance, string attribute)
        {
            sdaiGetAttrBN(instance, Encoding.Unicode.GetBytes(attribute), sdaiUNICODE, out IntPtr ptr);
            // A missing attribute gives a null pointer and so null here; Prefix and Name then fall
            // back to empty, while a null Type makes LoadUnits skip the unit.
            return Marshal.PtrToStringUni(ptr)?.Trim('.');
        }
    }

    /// <summary>
    /// The IFC file opened through the engine: its products, and their geometry on request.
    /// The engine stand-in tessellates nothing, so the geometry read here is what the file states as
    /// triangles: IfcTriangulatedFaceSet, and the three-point faces of an IfcFacetedBrep.
    /// </summary>
    public class IFCModel
    {
        public long Model { get; private set; }
        public string FilePath { get; private set; }
        public Dictionary<long, IFCItem> Items { get; } = new Dictionary<long, IFCItem>();

        /// <summary>
        /// Opens the file (the engine reads the schema that the file names) and lists its products.
        /// </summary>
        public void Load(string path)
        {
            FilePath = path;
            // A zero handle means the engine could not open the file, and Load stops with an
            // exception before listing anything.
            Model = sdaiOpenModelBN(0, path, null);
            if (Model == 0)
                throw new NotSupportedException("Not an IFC file : " + path);

            long products = sdaiGetEntityExtentBN(Model, Encoding.Unicode.GetBytes("IfcProduct"));
            long count = sdaiGetMemberCount(products);
            for (long i = 0; i < count; i++)
            {
                engiGetAggrElement(products, i, sdaiINSTANCE, out long instance);
                // The entity name comes from the instance's actual type, so _ifcType names the
                // concrete type and not IfcProduct.
                engiGetEntityName(sdaiGetInstanceType(instance), sdaiUNICODE, out IntPtr type);
                sdaiGetAttrBN(instance, Encoding.Unicode.GetBytes("GlobalId"), sdaiUNICODE, out IntPtr gid);
                Items[instance] = new IFCItem { ifcID = instance, _ifcType = Marshal.PtrToStringUni(type), globalID = Marshal.PtrToStringUni(gid) };
            }
        }

        public IEnumerable<Positioning> GetAvailablePositionings(double scale)
        {
            // Uses the handle set by Load, so Load must have run first.
            return Utils.GetAvailablePositionings(Model, scale);
        }

        /// <summary>
        /// Fills the item's vertices, faces and material runs once: each representation item is one
        /// run, with the colour of its styled item, placed by the product's placement chain.
        /// </summary>
        public void RetrieveGeometry(long model, IFCItem item)
        {
            if (item.retrieved) return;
            // The flag is set before reading, so a later call returns at once, even when this one
            // found no triangles.
            item.retrieved = true;
            // The placement matrix is computed once per item and applied to every corner of every
            // run.
            double[] placement = Placement(item.ifcID);
            var vertices = new List<float>();
            var faces = new List<int>();
            STRUCT_MATERIALS last = null;

            sdaiGetAttrBN(item.ifcID, Encoding.Unicode.GetBytes("Representation"), sdaiINSTANCE, out long shape);
            sdaiGetAttrBN(shape, Encoding.Unicode.GetBytes("Representations"), sdaiAGGR, out long representations);
            for (long r = 0; r < sdaiGetMemberCount(representations); r++)
            {
                engiGetAggrElement(representations, r, sdaiINSTANCE, out long representation);
                sdaiGetAttrBN(representation, Encoding.Unicode.GetBytes("Items"), sdaiAGGR, out long repItems);
                for (long k = 0; k < sdaiGetMemberCount(repItems); k++)
                {
                    engiGetAggrElement(repItems, k, sdaiINSTANCE, out long geometry);
                    int first = faces.Count;
                    foreach (var triangle in Triangles(geometry))
                        foreach (var point in triangle)
                        {
                            // Every corner gets its own six-float vertex, so its index is the
                            // float count divided by six: the first triangle takes indexes 0, 1, 2
                            // and 18 floats, the second takes 3, 4, 5.
                            faces.Add(vertices.Count / 6);
                            var p = Apply(placement, point);
                            // The three normal floats are written as zeros.
                            vertices.AddRange(new[] { (float)p[0], (float)p[1], (float)p[2], 0f, 0f, 0f });
                        }
                    // A representation item with no triangles adds no run.
                    if (faces.Count == first) continue;
                    // Two triangles, then one, give runs at offsets 0 and 6 with sizes 2 and 1.
                    var run = new STRUCT_MATERIALS { __indexArrayOffset = first, __noPrimitivesForFaces = (faces.Count - first) / 3 };
                    SetColour(geometry, run.material);
                    // Runs are appended in reading order to a singly linked list whose head is
                    // _materials.
                    if (last == null) item._materials = run; else last.next = run;
                    last = run;
                }
            }
            item._vertices = vertices.ToArray();
            item._facesIndices = faces.ToArray();
            // hasGeometry is true only when at least one triangle was read; _linesIndices is left
            // as it was.
            item.hasGeometry = faces.Count > 0;
        }

        static List<double[][]> Triangles(long geometry)
        {
            var triangles = new List<double[][]>();
            // A geometry with CoordIndex is read as a triangulated face set, otherwise one with
            // Outer as a faceted brep, and anything else yields an empty list. In both branches
            // only three-corner entries are kept, so quads and larger polygons are dropped.
            if (sdaiGetAttrBN(geometry, Encoding.Unicode.GetBytes("CoordIndex"), sdaiAGGR, out long index) != 0)
            {
                sdaiGetAttrBN(geometry, Encoding.Unicode.GetBytes("Coordinates"), sdaiINSTANCE, out long pointList);
                sdaiGetAttrBN(pointList, Encoding.Unicode.GetBytes("CoordList"), sdaiAGGR, out long coords);
                for (long i = 0; i < sdaiGetMemberCount(index); i++)
                {
                    engiGetAggrElement(index, i, sdaiAGGR, out long corners);
                    if (sdaiGetMemberCount(corners) != 3) continue;
                    var triangle = new double[3][];
                    for (int c = 0; c < 3; c++)
                    {
                        engiGetAggrElement(corners, c, sdaiINTEGER, out long n);
                        // CoordIndex entries are 1-based, hence n - 1 when picking the point from
                        // CoordList: index 1 picks the first point.
                        engiGetAggrElement(coords, n - 1, sdaiAGGR, out long xyz);
                        triangle[c] = Point(xyz);
                    }
                    triangles.Add(triangle);
                }
            }
            else if (sdaiGetAttrBN(geometry, Encoding.Unicode.GetBytes("Outer"), sdaiINSTANCE, out long shell) != 0)
            {
                sdaiGetAttrBN(shell, Encoding.Unicode.GetBytes("CfsFaces"), sdaiAGGR, out long cfsFaces);
                for (long i = 0; i < sdaiGetMemberCount(cfsFaces); i++)
                {
                    engiGetAggrElement(cfsFaces, i, sdaiINSTANCE, out long face);
                    sdaiGetAttrBN(face, Encoding.Unicode.GetBytes("Bounds"), sdaiAGGR, out long bounds);
                    // Only the face's first bound is read, so any further bounds of a face are
                    // ignored.
                    engiGetAggrElement(bounds, 0, sdaiINSTANCE, out long bound);
                    sdaiGetAttrBN(bound, Encoding.Unicode.GetBytes("Bound"), sdaiINSTANCE, out long loop);
                    sdaiGetAttrBN(loop, Encoding.Unicode.GetBytes("Polygon"), sdaiAGGR, out long polygon);
                    if (sdaiGetMemberCount(polygon) != 3) continue;
                    var triangle = new double[3][];
                    for (int c = 0; c < 3; c++)
                    {
                        engiGetAggrElement(polygon, c, sdaiINSTANCE, out long point);
                        sdaiGetAttrBN(point, Encoding.Unicode.GetBytes("Coordinates"), sdaiAGGR, out long xyz);
                        triangle[c] = Point(xyz);
                    }
                    triangles.Add(triangle);
                }
            }
            return triangles;
        }

        static double[] Point(long aggregate)
        {
            var p = new double[3];
            // Reads at most three reals and stops early on a shorter list, so a 2D point (5, 2)
            // becomes (5, 2, 0).
            for (int i = 0; i < 3 && i < sdaiGetMemberCount(aggregate); i++)
                engiGetAggrElement(aggregate, i, sdaiREAL, out p[i]);
            return p;
        }

        // The item's colour: its IfcStyledItem's surface style (directly or through a style assignment).
        static void SetColour(long geometry, STRUCT_MATERIAL material)
        {
            sdaiGetAttrBN(geometry, Encoding.Unicode.GetBytes("StyledByItem"), sdaiAGGR, out long styledBy);
            if (sdaiGetMemberCount(styledBy) == 0) return;
            // Only the first styled item and its first style are used.
            engiGetAggrElement(styledBy, 0, sdaiINSTANCE, out long styled);
            sdaiGetAttrBN(styled, Encoding.Unicode.GetBytes("Styles"), sdaiAGGR, out long styles);
            engiGetAggrElement(styles, 0, sdaiINSTANCE, out long style);
            // A style that reads no Side attribute is taken as a style assignment, and its first
            // listed style is used instead.
            if (sdaiGetAttrBN(style, Encoding.Unicode.GetBytes("Side"), sdaiENUM, out IntPtr _) == 0)
            {
                sdaiGetAttrBN(style, Encoding.Unicode.GetBytes("Styles"), sdaiAGGR, out long assigned);
                engiGetAggrElement(assigned, 0, sdaiINSTANCE, out style);
            }
            sdaiGetAttrBN(style, Encoding.Unicode.GetBytes("Styles"), sdaiAGGR, out long elements);
            engiGetAggrElement(elements, 0, sdaiINSTANCE, out long shading);
            // Without a surface colour the material keeps its defaults.
            if (sdaiGetAttrBN(shading, Encoding.Unicode.GetBytes("SurfaceColour"), sdaiINSTANCE, out long rgb) == 0) return;
            sdaiGetAttrBN(rgb, Encoding.Unicode.GetBytes("Red"), sdaiREAL, out double red);
            sdaiGetAttrBN(rgb, Encoding.Unicode.GetBytes("Green"), sdaiREAL, out double green);
            sdaiGetAttrBN(rgb, Encoding.Unicode.GetBytes("Blue"), sdaiREAL, out double blue);
            sdaiGetAttrBN(shading, Encoding.Unicode.GetBytes("Transparency"), sdaiREAL, out double transparency);
            var colour = new STRUCT_COLOR { R = (float)red, G = (float)green, B = (float)blue, A = 1 };
            material.ambient = material.diffuse = colour;
            // Each channel is scaled to 0..255 with truncation and packed as 0xRRGGBB: red 1,
            // green 0.5 and blue 0 give 255 << 16 | 127 << 8 | 0 = 16744192.
            material.ambientColor = ((long)(red * 255) << 16) | ((long)(green * 255) << 8) | (long)(blue * 255);
            material.transparency = transparency;
        }

        // Row-major 3x4 matrix of the placement chain (IfcLocalPlacement / IfcAxis2Placement3D).
        static double[] Placement(long instance)
        {
            // Starts from identity, so a product without ObjectPlacement keeps its coordinates.
            var m = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };
            sdaiGetAttrBN(instance, Encoding.Unicode.GetBytes("ObjectPlacement"), sdaiINSTANCE, out long local);
            while (local != 0)
            {
                sdaiGetAttrBN(local, Encoding.Unicode.GetBytes("RelativePlacement"), sdaiINSTANCE, out long axis2);
                sdaiGetAttrBN(axis2, Encoding.Unicode.GetBytes("Location"), sdaiINSTANCE, out long location);
                sdaiGetAttrBN(location, Encoding.Unicode.GetBytes("Coordinates"), sdaiAGGR, out long o);
                // A missing Axis defaults to Z and a missing RefDirection to X.
                var z = Direction(axis2, "Axis", new double[] { 0, 0, 1 });
                var x = Direction(axis2, "RefDirection", new double[] { 1, 0, 0 });
                // x loses its component along z and is normalized again, then y = z × x completes
                // a right-handed frame. With z (0, 0, 1) and RefDirection (1, 1, 0), x becomes
                // (0.707, 0.707, 0) and y becomes (-0.707, 0.707, 0).
                double d = x[0] * z[0] + x[1] * z[1] + x[2] * z[2];
                x = Normalize(new[] { x[0] - d * z[0], x[1] - d * z[1], x[2] - d * z[2] });
                var y = new[] { z[1] * x[2] - z[2] * x[1], z[2] * x[0] - z[0] * x[2], z[0] * x[1] - z[1] * x[0] };
                var origin = Point(o);
                var l = new double[12];
                for (int r = 0; r < 3; r++)
                {
                    // The columns of the local matrix are x, y, z and the origin, so it maps local
                    // coordinates into the parent's.
                    l[r * 4] = x[r]; l[r * 4 + 1] = y[r]; l[r * 4 + 2] = z[r]; l[r * 4 + 3] = origin[r];
                }
                // Each parent is multiplied on the left as the loop climbs PlacementRelTo, giving
                // parent × ... × own, which maps the product's coordinates into the top
                // placement's; the loop ends when PlacementRelTo reads zero.
                m = Multiply(l, m);
                sdaiGetAttrBN(local, Encoding.Unicode.GetBytes("PlacementRelTo"), sdaiINSTANCE, out local);
            }
            return m;
        }

        static double[] Direction(long axis2, string attribute, double[] fallback)
        {
            // The fallback is returned as is, while a stated direction is normalized, so ratios
            // (0, 0, 2) give (0, 0, 1).
            if (sdaiGetAttrBN(axis2, Encoding.Unicode.GetBytes(attribute), sdaiINSTANCE, out long direction) == 0) return fallback;
            sdaiGetAttrBN(direction, Encoding.Unicode.GetBytes("DirectionRatios"), sdaiAGGR, out long ratios);
            return Normalize(Point(ratios));
        }

        static double[] Normalize(double[] v)
        {
            double length = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            // A zero-length vector comes back unchanged rather than being divided by zero.
            return length > 0 ? new[] { v[0] / length, v[1] / length, v[2] / length } : v;
        }

        // a * b, both 3x4 with an implied last row 0 0 0 1.
        static double[] Multiply(double[] a, double[] b)
        {
            var m = new double[12];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 4; c++)
                    m[r * 4 + c] = a[r * 4] * b[c] + a[r * 4 + 1] * b[4 + c] + a[r * 4 + 2] * b[8 + c] + (c == 3 ? a[r * 4 + 3] : 0);
            return m;
        }

        static double[] Apply(double[] m, double[] p)
        {
            var q = new double[3];
            for (int r = 0; r < 3; r++)
                q[r] = m[r * 4] * p[0] + m[r * 4 + 1] * p[1] + m[r * 4 + 2] * p[2] + m[r * 4 + 3];
            return q;
        }
    }
}

// Stand-in for FbxWrapper, the C++/CLI wrapper over the Autodesk FBX SDK that the FBX importer calls.
// Only the members the importer uses. Real .fbx files need the SDK: Scene.Import here reads a small
// plain-text scene instead, one statement a line ('#' starts a comment):
//   units <meters|feet|...>            the scene's unit name
//   node <name> ... end                a child of the node that is open (the root at first)
//   category <text> / family <text>    the node's category and family names
//   transform <m00 m01 m02 m10 .. m32> the node's local matrix (12 numbers, translation in m30..m32)
//   geometry <12 numbers>              the node's geometry (pivot) matrix
//   camera / light                     a node attribute
//   material <name> <r> <g> <b> [<diffuse texture>]   later faces of the node use it
//   v <x> <y> <z> [<u> <v>]            a vertex, with its texture coordinate
//   f <i> <j> <k> ...                  a polygon of vertex indices
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;

namespace FbxWrapper
{
    public enum NodeAttributeType { UNKNOWN, MESH, CAMERA, LIGHT }

    public class NodeAttribute
    {
        public NodeAttributeType Type;
    }

    public class Vector3
    {
        public double X, Y, Z;
        public Vector3(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    // Row-vector matrix: a point p maps to p * M, the translation is m30..m32.
    public class Matrix4
    {
        public double m00 = 1, m01, m02, m03, m10, m11 = 1, m12, m13, m20, m21, m22 = 1, m23, m30, m31, m32, m33 = 1;

        double[] Cells => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };

        static Matrix4 FromCells(double[] c)
        {
            return new Matrix4 { m00 = c[0], m01 = c[1], m02 = c[2], m03 = c[3], m10 = c[4], m11 = c[5], m12 = c[6], m13 = c[7],
                m20 = c[8], m21 = c[9], m22 = c[10], m23 = c[11], m30 = c[12], m31 = c[13], m32 = c[14], m33 = c[15] };
        }

        internal static Matrix4 FromRows(double[] v)
        {
            return FromCells(new[] { v[0], v[1], v[2], 0, v[3], v[4], v[5], 0, v[6], v[7], v[8], 0, v[9], v[10], v[11], 1 });
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            double[] x = a.Cells, y = b.Cells, c = new double[16];
            for (int r = 0; r < 4; r++)
                for (int k = 0; k < 4; k++)
                    c[r * 4 + k] = x[r * 4] * y[k] + x[r * 4 + 1] * y[4 + k] + x[r * 4 + 2] * y[8 + k] + x[r * 4 + 3] * y[12 + k];
            return FromCells(c);
        }

        internal Vector3 Apply(Vector3 p)
        {
            return new Vector3(p.X * m00 + p.Y * m10 + p.Z * m20 + m30, p.X * m01 + p.Y * m11 + p.Z * m21 + m31, p.X * m02 + p.Y * m12 + p.Z * m22 + m32);
        }
    }

    public class Polygon
    {
        public int[] Indices;
        internal int Material;
    }

    public class MaterialWrap
    {
        public string Name;
        public Vector3 Diffuse = new Vector3(0.8, 0.8, 0.8);
        public string DiffuseTexture;
        public string BumpTexture;
        public double BumpAmount;
        public bool isNormalMap;
        public Vector3 Scale = new Vector3(1, 1, 1);
        public double Transparent;
    }

    public class Mesh
    {
        internal readonly List<Vector3> vertices = new List<Vector3>();
        internal readonly List<double> uvs = new List<double>();
        internal readonly List<Polygon> polygons = new List<Polygon>();

        public bool isCreated => vertices.Count > 0;
        public Vector3[] Vertices => vertices.ToArray();
        public Polygon[] Polygons => polygons.ToArray();

        public int GetMaterialId(int polygon)
        {
            return polygons[polygon].Material;
        }

        // Texture coordinates (u, v pairs): per vertex, or per polygon corner for polygons from..to-1.
        // They are added to uv and written as floats to accessor, either of which may be null; the
        // answer is the number of pairs.
        public long GetTexCoords(List<double> uv, MemoryMappedViewAccessor accessor = null, int from = -1, int to = -1)
        {
            if (uvs.Count == 0)
                return 0;
            var pairs = from < 0 ? Enumerable.Range(0, vertices.Count)
                : polygons.Skip(from).Take(to - from).SelectMany(p => p.Indices);
            long count = 0;
            foreach (var i in pairs)
            {
                uv?.Add(uvs[i * 2]);
                uv?.Add(uvs[i * 2 + 1]);
                accessor?.Write(count * 8, (float)uvs[i * 2]);
                accessor?.Write(count * 8 + 4, (float)uvs[i * 2 + 1]);
                count++;
            }
            return count;
        }
    }

    public class SceneNode
    {
        public string Name, CategoryName, FamilyName;
        public List<SceneNode> ChildNodes = new List<SceneNode>();
        public List<NodeAttribute> Attributes = new List<NodeAttribute>();
        public Mesh Mesh = new Mesh();
        public List<MaterialWrap> Materials = new List<MaterialWrap>();
        public Matrix4 Transform3D = new Matrix4();
        public Matrix4 GeometryTransform3D = new Matrix4();
        // The node's local-to-world matrix: its own transform, then its parents'.
        public Matrix4 World3D = new Matrix4();
    }

    public class Scene
    {
        public SceneNode RootNode = new SceneNode { Name = "RootNode" };
        public string UnitType = "centimeters";
        public Vector3 Min = new Vector3(0, 0, 0), Max = new Vector3(0, 0, 0);

        // The scene read from the file, or null when the file can't be read.
        public static Scene Import(string path)
        {
            var scene = new Scene();
            var open = new Stack<SceneNode>();
            open.Push(scene.RootNode);
            try
            {
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Split('#')[0].Trim();
                    if (line.Length == 0)
                        continue;
                    var parts = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    string rest = parts.Length > 1 ? parts[1].Trim() : "";
                    var node = open.Peek();
                    Func<double[]> numbers = () => rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    switch (parts[0])
                    {
                        case "units": scene.UnitType = rest; break;
                        case "node":
                            var child = new SceneNode { Name = rest };
                            node.ChildNodes.Add(child);
                            open.Push(child);
                            break;
                        case "end": open.Pop(); break;
                        case "category": node.CategoryName = rest; break;
                        case "family": node.FamilyName = rest; break;
                        case "transform": node.Transform3D = Matrix4.FromRows(numbers()); break;
                        case "geometry": node.GeometryTransform3D = Matrix4.FromRows(numbers()); break;
                        case "camera": node.Attributes.Add(new NodeAttribute { Type = NodeAttributeType.CAMERA }); break;
                        case "light": node.Attributes.Add(new NodeAttribute { Type = NodeAttributeType.LIGHT }); break;
                        case "material":
                            var m = rest.Split(new[] { ' ', '\t' }, 5, StringSplitOptions.RemoveEmptyEntries);
                            node.Materials.Add(new MaterialWrap
                            {
                                Name = m[0],
                                Diffuse = new Vector3(double.Parse(m[1], CultureInfo.InvariantCulture), double.Parse(m[2], CultureInfo.InvariantCulture), double.Parse(m[3], CultureInfo.InvariantCulture)),
                                DiffuseTexture = m.Length > 4 ? m[4] : null
                            });
                            break;
                        case "v":
                            var v = numbers();
                            node.Mesh.vertices.Add(new Vector3(v[0], v[1], v[2]));
                            node.Mesh.uvs.AddRange(v.Skip(3).Take(2));
                            break;
                        case "f":
                            node.Mesh.polygons.Add(new Polygon { Indices = numbers().Select(d => (int)d).ToArray(), Material = Math.Max(0, node.Materials.Count - 1) });
                            break;
                        default:
                            throw new InvalidDataException("unknown statement: " + line);
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidDataException || ex is IndexOutOfRangeException || ex is InvalidOperationException)
            {
                return null;
            }
            foreach (var c in scene.RootNode.ChildNodes)
                UpdateWorld(c, new Matrix4());
            return scene;
        }

        static void UpdateWorld(SceneNode node, Matrix4 parentWorld)
        {
            node.World3D = node.Transform3D * parentWorld;
            foreach (var c in node.ChildNodes)
                UpdateWorld(c, node.World3D);
        }

        // The box of every mesh vertex in world coordinates.
        public void ComputeBBox()
        {
            var points = Nodes(RootNode).SelectMany(n => n.Mesh.vertices.Select(p => (n.GeometryTransform3D * n.World3D).Apply(p))).ToList();
            if (points.Count == 0)
                return;
            Min = new Vector3(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            Max = new Vector3(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
        }

        static IEnumerable<SceneNode> Nodes(SceneNode node)
        {
            return new[] { node }.Concat(node.ChildNodes.SelectMany(Nodes));
        }
    }
}

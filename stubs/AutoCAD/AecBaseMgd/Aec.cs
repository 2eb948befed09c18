// Stand-in for AutoCAD Architecture's base assembly AecBaseMgd (Autodesk.Aec): modeler bodies, display
// materials, property sets attached to entities, and the project with its sheet files.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Aec.Modeler
{
    public enum PointInBodyLocation { PointInBody = 0, PointOnBody = 1, PointOutsideBody = 2 }

    public class Vertex { public Point3d Point { get; set; } }
    public class Edge { public Vertex Vertex { get; set; } }
    public class Face { public Edge[] Edges { get; set; } }

    /// <summary>A body of triangular faces.</summary>
    public class Body
    {
        public List<Face> Faces { get; } = new List<Face>();
        public void AddTriangle(Point3d a, Point3d b, Point3d c) =>
            Faces.Add(new Face { Edges = new[] { a, b, c }.Select(p => new Edge { Vertex = new Vertex { Point = p } }).ToArray() });
        /// <summary>
        /// This does nothing in this stub, unlike AutoCAD Architecture, which triangulates the
        /// faces. Faces made by AddTriangle are already triangles.
        /// </summary>
        public void TriangulateAllFaces() { }
        /// <summary>Inside when within the box of the body's vertices (the stand-in's bodies are boxes).</summary>
        public PointInBodyLocation Contains(Point3d p)
        {
            var pts = Faces.SelectMany(f => f.Edges.Select(e => e.Vertex.Point)).ToList();
            if (pts.Count == 0) return PointInBodyLocation.PointOutsideBody;
            bool inside = p.X >= pts.Min(q => q.X) && p.X <= pts.Max(q => q.X) && p.Y >= pts.Min(q => q.Y) && p.Y <= pts.Max(q => q.Y)
                && p.Z >= pts.Min(q => q.Z) && p.Z <= pts.Max(q => q.Z);
            return inside ? PointInBodyLocation.PointInBody : PointInBodyLocation.PointOutsideBody;
        }
    }
}

namespace Autodesk.Aec.DatabaseServices
{
    public class OverrideDisplayProperties { public ObjectId DisplayPropertyId { get; set; } }
    public class MaterialDefinition : DBObject { public List<OverrideDisplayProperties> Overrides { get; } = new List<OverrideDisplayProperties>(); }
    public class DisplayPropertiesMaterial : DBObject { public ObjectId SurfaceRenderingMaterialId { get; set; } }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    public class PropertyDefinition { public string Name { get; set; } }

    public class PropertySetDefinition : DBObject
    {
        public string Name { get; set; }
        public List<PropertyDefinition> Definitions { get; } = new List<PropertyDefinition>();
    }

    /// <summary>The values of one property set definition on one entity.</summary>
    public class PropertySet : DBObject
    {
        public ObjectId PropertySetDefinition { get; set; }
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
        PropertySetDefinition Definition => (PropertySetDefinition)Database.TransactionManager.StartTransaction().GetObject(PropertySetDefinition, OpenMode.ForRead);
        public string PropertySetDefinitionName => Definition.Name;
        public int PropertyNameToId(string name) => Definition.Definitions.FindIndex(d => d.Name == name);
        public object GetAt(int id) => Values.TryGetValue(Definition.Definitions[id].Name, out var v) ? v : null;
    }

    public static class PropertyDataServices
    {
        static readonly Dictionary<ObjectId, List<ObjectId>> sets = new Dictionary<ObjectId, List<ObjectId>>();
        /// <summary>Attaches a property set (already in the entity's database) to the entity.</summary>
        public static void AddPropertySet(Entity ent, PropertySet set)
        {
            if (!sets.TryGetValue(ent.Id, out var l)) sets[ent.Id] = l = new List<ObjectId>();
            l.Add(set.Id);
        }
        public static ObjectIdCollection GetPropertySets(DBObject obj) =>
            new ObjectIdCollection(sets.TryGetValue(obj.Id, out var l) ? l.ToArray() : new ObjectId[0]);
        public static ObjectIdCollection GetPropertySetDefinitionsUsed(DBObject obj) =>
            new ObjectIdCollection(GetPropertySets(obj).Select(id => ((PropertySet)obj.Database.TransactionManager.StartTransaction().GetObject(id, OpenMode.ForRead)).PropertySetDefinition).Distinct().ToArray());
    }
}

namespace Autodesk.Aec.Project
{
    public class ProjectFileKey
    {
        public string Name { get; set; }
        public int Id { get; set; }
    }

    public class ProjectFile
    {
        public ProjectFileKey Key { get; set; } = new ProjectFileKey();
        public string FileFullPath { get; set; }
        public string DrawingFullPath { get; set; }
        public string FileLogicalPath { get; set; }
        public bool IsCategory { get; set; }
        public bool DwgExists { get; set; }
    }

    public class Project
    {
        public List<ProjectFile> Sheets { get; } = new List<ProjectFile>();
        public ProjectFile[] GetSheets() => Sheets.ToArray();
    }

    public class ProjectFileName { public string Path { get; set; } }

    public class ProjectBaseManager
    {
        public Project CurrentProject { get; set; }
        public ProjectFileName CurrentProjectFileName { get; set; } = new ProjectFileName();
        public bool HasCurrentProject => CurrentProject != null;
        /// <summary>
        /// This stub ignores both the mode and the path and returns whatever CurrentProject already
        /// holds, which may be null. AutoCAD Architecture opens the project found at the path.
        /// </summary>
        public Project OpenProject(OpenMode mode, string path) => CurrentProject;
    }

    public class ProjectBaseServices
    {
        public static ProjectBaseServices Service { get; } = new ProjectBaseServices();
        public ProjectBaseManager ProjectManager { get; } = new ProjectBaseManager();
    }
}

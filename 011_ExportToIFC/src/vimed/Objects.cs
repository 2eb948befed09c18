using System.Collections.Generic;
using ExportToIFC;
using vim;
using ralveto.db;
using AttribValue = ralveto.Project.Props5.AttribValue;

namespace vimed
{
    /// <summary>
    /// A node of the scene's hierarchy handed to the exporter, with its properties (read once, by Reader).
    /// </summary>
    public interface IObject
    {
        Hierarhy item { get; }
        List<AttribValue> props { get; set; }
        bool IsSourceFileIfc { get; set; }
        /// <summary>
        /// The IFC type of the nearest ancestor that names one, when the source file was IFC.
        /// </summary>
        string IfcTypeFromHierarchy { get; set; }
    }

    /// <summary>
    /// A node without geometry of its own (a level, a composite element).
    /// </summary>
    public class HierarchyObject : IObject
    {
        public HierarchyObject(Hierarhy item)
        {
            this.item = item;
        }

        public Hierarhy item { get; }
        public List<AttribValue> props { get; set; }
        public bool IsSourceFileIfc { get; set; }
        public string IfcTypeFromHierarchy { get; set; }
    }

    /// <summary>
    /// A placed object of the part (def: its fragments) at loc (metres, world), under the composite whose parts it is.
    /// </summary>
    public class MeshObject : HierarchyObject
    {
        public MeshObject(Hierarhy item, IObject compositeParent) : base(item)
        {
            CompositeParent = compositeParent;
        }

        public IObject CompositeParent { get; }
        public Object3Def def { get; set; }
        public ralveto.Matrix4 loc { get; set; }
        public double ModelScaleX { get; set; } = 1;
        public double ModelScaleY { get; set; } = 1;
        public double ModelScaleZ { get; set; } = 1;
    }

    /// <summary>
    /// One mesh of the part: triangles (three indices each) over its vertices, in the part's units, and its material.
    /// </summary>
    public class Fragment
    {
        public int id { get; set; }
        public POINT3D[] vertices { get; set; }
        public int[] indices { get; set; }
        public v5.Material material { get; set; }
    }

    /// <summary>
    /// A mesh and its instance in the output, made once and shared by every object that draws the mesh.
    /// </summary>
    public class InstantiableFragment<T>
    {
        public Fragment Mesh { get; set; }
        public T Instance { get; set; }
        public bool IsInstantiated { get; set; }
    }
}

namespace vimed.v5
{
    /// <summary>
    /// A material of the part: its record and the files of its diffuse and normal maps (null without).
    /// </summary>
    public class Material
    {
        public Material(Material3Def def, string diffuseMap, string normalMap)
        {
            Def = def;
            DiffuseMap = diffuseMap;
            NormalMap = normalMap;
        }

        public Material3Def Def { get; }
        public string DiffuseMap { get; }
        public string NormalMap { get; }
        public Color diffuse => Def.diffuse;
        public float transparency => Def.transparency;
    }
}

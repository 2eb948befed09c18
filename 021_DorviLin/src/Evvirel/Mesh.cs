using System.Collections.Generic;

namespace Evvirel
{
    /// <summary>
    /// One mesh of the export: an element's facets (points in scene units, triangles, its
    /// material) or a chunk of a point cloud (points and their colours).
    /// </summary>
    public class Mesh : vim.Vimexp2.vMesh
    {
        private readonly List<MaterialDesc> _skinMaterials = new List<MaterialDesc>();

        public void AddMaterial(MaterialDesc material)
        {
            _skinMaterials.Add(material);
        }

        /// <summary>
        /// The mesh is a point cloud: no triangles, one colour (three values) per point.
        /// </summary>
        public void SetUpAsPointCloud()
        {
            data.topology = vimexp.MeshDesc.TopologyType.Points;
        }

        /// <summary>
        /// Closes the geometry: one surface over all triangles (none for a point cloud), moved
        /// near the origin (vOffset), and the id from the content.
        /// </summary>
        public void End()
        {
            if (data.topology == vimexp.MeshDesc.TopologyType.Triangles)
                data.surfaces.Add(new vimexp.SurfaceDef { first_face = 0, face_count = Indexes.Count / 3, type = vimexp.SurfaceDef.SurfaceType.ST_Regular });
            CheckFarMesh(true);
            CalculateGuid();
        }

        /// <summary>
        /// Stores each material in the current scene, then a linker that refers to them, and
        /// returns the linker's id.
        /// </summary>
        public int StoreMaterials()
        {
            var scene = Export.GetScene();
            var linker = new MaterialLinker();
            foreach (var mat in _skinMaterials)
            {
                if (mat.m_textureDesc != null)
                    scene.Add(mat.m_textureDesc);
                scene.Add(mat);
            }
            linker.SetMaterials(_skinMaterials);
            return scene.Add(linker);
        }
    }
}

/*
 * Collects textures, materials and per-level meshes for one exported scene, then writes them out
 * as nested entities. Callers set m_cont to a MeshContainer holding the transform and then call
 * Add with a mesh, grouping it by level name. SaveObjects walks every level and every mesh in it,
 * opening a level entity and one child entity per mesh, and adds node data with the mesh offset as
 * geometry transform. Done ends the entity export, so it must follow SaveObjects.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LitJson;
using amazon.lib;
using vim;
using ralveto;

namespace Evvirel
{
    /// <summary>
    /// Pairs one mesh with its placement and its property array until SaveObjects writes them.
    /// </summary>
    public class MeshContainer
    {
        public Mesh m_mesh;
        public Transform_d m_transform;
        public object m_props;

        /// <summary>
        /// o must be an Array of at least 12 boxed doubles: BasisX, BasisY, BasisZ, then origin,
        /// three values each.
        /// </summary>
        public MeshContainer(object o)
        {
            var trn_arr = (o as Array);
            m_transform = new Transform_d()
            {
                BasisX = new vim.Vector3d()
                {
                    x = (double)trn_arr.GetValue(0),
                    y = (double)trn_arr.GetValue(1),
                    z = (double)trn_arr.GetValue(2)
                },
                BasisY = new vim.Vector3d()
                {
                    x = (double)trn_arr.GetValue(3),
                    y = (double)trn_arr.GetValue(4),
                    z = (double)trn_arr.GetValue(5)
                },
                BasisZ = new vim.Vector3d()
                {
                    x = (double)trn_arr.GetValue(6),
                    y = (double)trn_arr.GetValue(7),
                    z = (double)trn_arr.GetValue(8)
                },
                Orig = new vim.Vector3d()
                {
                    x = (double)trn_arr.GetValue(9),
                    y = (double)trn_arr.GetValue(10),
                    z = (double)trn_arr.GetValue(11)
                }
            };
        }
    }

    /// <summary>
    /// Scene that buffers meshes per level and writes them with entity records.
    /// </summary>
    class Scene : vimexp.Scene
    {
        DateTime m_StartedExportTime;
        private readonly System.Globalization.CultureInfo m_culture = new System.Globalization.CultureInfo("en-US");
        public String m_scene_name = String.Empty;

        /// <summary>
        /// Maps a caller's texture index to the stored texture Id; only the first texture per index
        /// is kept.
        /// </summary>
        public Dictionary<int, vimexp.Guid> m_textures { get; private set; }
        public Dictionary<String, List<MeshContainer>> m_meshes { get; private set; }
        public Dictionary<int, MaterialDesc> m_materials { get; private set; }
        public MeshContainer m_cont;

        private string sceneName;

        private ArchiCADEntityExport _entityExport;

        /// <summary>
        /// Entity export exists only when the descriptor has an EntityStorage; AddLevels and Done
        /// skip it otherwise.
        /// </summary>
        public Scene(vimexp.Project.SceneStorageDesc sc)
            : base(sc, true)
        {
            // Gives the node a box when it has none, so bbox and the node share one non-null box.
            if (sc.node.aabb == null)
            {
                sc.node.aabb = new vim.BoundingBoxXYZ();
            }
            this.bbox = sc.node.aabb;
            m_textures = new Dictionary<int, vimexp.Guid>();
            m_meshes = new Dictionary<String, List<MeshContainer>>();
            m_materials = new Dictionary<int, MaterialDesc>();

            if (sc.EntityStorage != null)
            {
                _entityExport = new ArchiCADEntityExport(sc.EntityStorage);
            }
            sceneName = sc.node.DisplayName;
            this.m_sceneDesc = Evvirel.SceneDesc.NewSceneDesc();
        }

        /// <summary>
        /// Closes the export and drops it, so later AddLevels calls do nothing.
        /// </summary>
        public void Done()
        {
            if (_entityExport != null)
                _entityExport.Done();
            _entityExport = null;
        }

        public void AddLevels(vim.LevelDefCollection levels)
        {
            if (_entityExport != null)
            {
                _entityExport.StoreLevels(sceneName, levels, null);
            }
        }

        /// <summary>
        /// Repeat calls with a known index are ignored, so the scene gets each index's texture
        /// once.
        /// </summary>
        public void Add(TextureDesc tex, int index)
        {
            if (!m_textures.ContainsKey(index))
            {
                m_textures.Add(index, tex.Id);
                this.Add((vim.Vimexp2.SceneTexture)tex);
            }
        }

        public void Add(MaterialDesc mat, int index)
        {
            if (!m_materials.ContainsKey(index))
            {
                m_materials.Add(index, mat);
            }
        }

        /// <summary>
        /// Does nothing when m_cont is null; the same m_cont object goes into the list, so callers
        /// need a new container before each call or entries share one object.
        /// </summary>
        public void Add(Mesh mesh, String level_name, object props)
        {
            if (m_cont != null)
            {
                m_cont.m_mesh = mesh;
                // Blank or whitespace level names are grouped under "NoLevel".
                level_name = String.IsNullOrWhiteSpace(level_name) ? "NoLevel" : level_name;
                List<MeshContainer> cont_list = null;

                // First mesh of a level creates its list; later ones reuse it.
                if (!m_meshes.TryGetValue(level_name, out cont_list))
                {
                    cont_list = new List<MeshContainer>();
                    m_meshes.Add(level_name, cont_list);

                }
                m_cont.m_props = props;
                m_cont.m_mesh = mesh;
                cont_list.Add(m_cont);
            }
        }

        /// <summary>
        /// Needs _entityExport, which exists only when the scene had an EntityStorage and Done has
        /// not run.
        /// </summary>
        public void SaveObjects()
        {
            foreach (KeyValuePair<string, List<MeshContainer>> _level in m_meshes)
            {
                // Opens a parent entity per level; each mesh entity below is opened and closed
                // inside it.
                _entityExport.StartEntity(_level.Key);
                this.PushEntity();

                foreach (MeshContainer cam_container in _level.Value)
                {
                    // Properties are passed as an Array; a non-array m_props arrives as null.
                    var entityId = _entityExport.StartEntity(cam_container.m_props as System.Array, _level.Key);
                    this.PushEntity();
                    // Materials are stored before the mesh so the skin id is ready for the node
                    // data.
                    int skinId = cam_container.m_mesh.StoreMaterials();
                    int meshID = this.Add((vim.Vimexp2.vMesh)cam_container.m_mesh);
                    var nData = new vimexp.NodeData
                    {
                        meshId = meshID,
                        meshCount = 1,
                        skinId = skinId,
                        geometryTransform = Transform_d.CreateIdentity(),
                        transform = cam_container.m_transform
                    };
                    // The mesh offset becomes the geometry origin, so vertices stored relative to
                    // vOffset land in place under the node transform.
                    nData.geometryTransform.Orig = new vim.Vector3d(cam_container.m_mesh.vOffset.x, cam_container.m_mesh.vOffset.y, cam_container.m_mesh.vOffset.z);
                    // Node key is the hash of the mesh Id; -1 is passed as the last argument.
                    this.AddNodeData(cam_container.m_mesh.Id.GetHashCode(), entityId, nData, -1);
                    _entityExport.DoneEntity();
                }
                _entityExport.DoneEntity();
            }
        }
    }
    /// <summary>
    /// Default scene settings: camera at the origin looking along +X with +Y up, units in
    /// millimetres.
    /// </summary>
    class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        public static SceneDesc NewSceneDesc()
        {
            return new SceneDesc();
        }

        public SceneDesc()
        {
            this.data.cam_pos = new vim.Vector3()
            {
                x = 0.0f,
                y = 0.0f,
                z = 0.0f
            };
            this.data.cam_dir = new vim.Vector3()
            {
                x = 1.0f,
                y = 0.0f,
                z = 0.0f
            };
            this.data.cam_up = new vim.Vector3()
            {
                x = 0.0f,
                y = 1.0f,
                z = 0.0f
            };
            this.data.units = vimexp.Units.MILLIMETERS;
        }
    }
}

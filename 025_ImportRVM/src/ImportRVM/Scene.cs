/*
 * Holds the scene being built for one RVM file and turns group and geometry events into nested
 * entities with mesh nodes. A static stack of group names and JSON, reset by each new Scene,
 * mirrors the open groups; the id generator and the entity export read it. StartGroup opens an
 * entity and pushes it, and EndGroup pops and closes it. AddGeometry attaches a mesh to the open
 * entity or wraps it in an entity of its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using amazon.lib;
using LitJson;
using vim;

namespace ImportRVM
{
    public class SceneDesc : vim.Vimexp2.SceneDescriptor
    {
        public static double scale = 1.0d;

        // RVM uses meters
        private double toMeters = 1 / 0.3048d;

        public SceneDesc()
        {
            data.cam_pos = new vim.Vector3();
            data.cam_up = (new vim.Vector3 { x = 0, y = 1, z = 0 });
            data.cam_dir = (new vim.Vector3 { x = 0, y = 0, z = 1 });
            data.units = vimexp.Units.METERS;
            // toMeters is 1 / 0.3048 ≈ 3.281, so scale becomes 0.3048.
            scale = 1.0d / toMeters;
        }
    }

    public class Scene : vimexp.Scene
    {
        public static readonly object balanceLock = new object();

        public static readonly object hierLock = new object();

        private List<vim.LevelDef> m_levels;

        private GridDefCollection m_grids;

        private RVMEntityExport _entityExport;

        private readonly CultureInfo m_culture = new CultureInfo("en-US");

        private double m_scale = 1.0d;

        private string sceneName;

        public static Stack<KeyValuePair<string, JsonData>> group_stack;

        private Evvirel.ProgressBar exportProgress;

        private int m_products_count;

        private int m_currentId;

        public Scene(vimexp.Project.SceneStorageDesc sc, Evvirel.ProgressBar _pb) : base(sc, true)
        {
            exportProgress = _pb;
            group_stack = new Stack<KeyValuePair<string, JsonData>>();

            // A node without a box gets a new one, so bbox is not null when Close divides it.
            if (sc.node.aabb == null)
                sc.node.aabb = new vim.BoundingBoxXYZ();
            bbox = sc.node.aabb;
            m_levels = new List<vim.LevelDef>();

            _entityExport = new RVMEntityExport(sc.EntityStorage);
            sceneName = sc.node.DisplayName;
            m_sceneDesc = new SceneDesc();
            amazon.lib.Log.Write("mesh storage path = '" + sc.MeshStorage.FilePath + "'");
        }

        public Stack<KeyValuePair<string, JsonData>> GetGroupStack()
        {
            return group_stack;
        }

        public static int GetLevel()
        {
            return group_stack.Count;
        }

        /// <summary>
        /// Closes every group still open, innermost first.
        /// </summary>
        public void CheckClosedEntities()
        {
            while (group_stack.Count > 0)
            {
                _entityExport.DoneEntity();
                group_stack.Pop();
            }
        }

        public void StartModel()
        {
        }

        public void StartGroup(JsonData data, bool hasGeometry)
        {
            // A group flagged with geometry becomes a CObject entity, and any other a plain group.
            // Both store the name in current_group_name, which is then pushed with the data.
            m_currentId = hasGeometry
                ? _entityExport.StartEntity(data, ActionType.CObject)
                : _entityExport.StartEntity(data, ActionType.biginGroup);

            base.PushEntity();
            exportProgress.PerformStep(RVMEntityExport.current_group_name);
            group_stack.Push(new KeyValuePair<string, JsonData>(RVMEntityExport.current_group_name, data));
        }

        /// <summary>
        /// m_currentId becomes -1 even though a parent group may still be open, so geometry
        /// arriving next gets its own entity.
        /// </summary>
        public void EndGroup()
        {
            m_currentId = -1;
            amazon.lib.Log.Write("Entity ended: {0}", RVMEntityExport.current_group_name);
            group_stack.Pop();
            _entityExport.DoneEntity();
        }

        /// <summary>
        /// m_currentId starts at 0 and is -1 only after an EndGroup. In that case the mesh is
        /// wrapped in a temporary Geometry entity, named after the innermost open group, and that
        /// entity is closed again at the end.
        /// </summary>
        public void AddGeometry(Mesh mesh)
        {
            mesh.CloseMesh();
            var no_current_entity = m_currentId == -1;
            if (no_current_entity)
            {
                m_currentId = _entityExport.StartEntity(null, ActionType.Geometry);
                base.PushEntity();
            }

            int meshSkin = mesh.StoreMaterials();

            int meshId = Add(mesh);
            var nodeData = new vimexp.NodeData
            {
                meshId = meshId,
                meshCount = 1,
                skinId = meshSkin,
                geometryTransform = vim.Transform_d.CreateIdentity(),
                transform = vim.Transform_d.CreateIdentity()
            };

            // The node key is the hash of a new GUID string, so it differs between runs.
            AddNodeData(Guid.NewGuid().ToString().GetHashCode(), m_currentId, nodeData, -1);
            AddBBoxPoint(mesh, nodeData?.transform);
            amazon.lib.Log.Write("Current entity: {0}, id = {1}", RVMEntityExport.current_group_name,
                m_currentId.ToString());
            if (no_current_entity)
            {
                _entityExport.DoneEntity();
                m_currentId = -1;
            }
        }

        public void Done()
        {
            _entityExport.Done();
            _entityExport = null;
        }

        /// <summary>
        /// m_scale is 1.0, so the box is only logged, not changed.
        /// </summary>
        public void Close()
        {
            bbox.maxPt = bbox.maxPt / m_scale;
            bbox.minPt = bbox.minPt / m_scale;
            amazon.lib.Log.Write("Scene box MaxPt: {0}, minPt: {1}", bbox.maxPt.ToString(), bbox.minPt.ToString());
        }
    }
}

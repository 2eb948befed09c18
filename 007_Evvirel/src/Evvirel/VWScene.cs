using System.Collections.Generic;
using LitJson;
using vim;
using vimexp;

namespace Evvirel
{
    /// <summary>
    /// The scene part that the native plug-in's stream fills: objects arrive one by one (OnMesh, or
    /// bracketed by OnObjectBegin/OnObjectEnd when they hold other objects) and are kept by storey
    /// until SaveObjects writes them as storey, object and mesh entities with their geometry.
    /// </summary>
    public class VWScene : vimexp.Scene
    {
        private VWEntityExport _entityExport;
        private readonly string sceneName;

        /// <summary>
        /// Top-level objects by storey name, in arrival order.
        /// </summary>
        public Dictionary<string, List<HYR>> m_objects { get; } = new Dictionary<string, List<HYR>>();

        /// <summary>
        /// Objects begun and not yet ended, innermost on top, and the storey of the outermost.
        /// </summary>
        private readonly Stack<HYR> m_open = new Stack<HYR>();
        private string m_openLevel;

        public VWScene(Project.SceneStorageDesc sc) : base(sc, true)
        {
            if (sc.node.aabb == null)
                sc.node.aabb = new vim.BoundingBoxXYZ();
            bbox = sc.node.aabb;
            _entityExport = new VWEntityExport(sc.EntityStorage);
            SetEntityExport(_entityExport);
            sceneName = sc.node.DisplayName;
            m_sceneDesc = new SceneDesc();
        }

        public void AddLevels(LevelDefCollection levels)
        {
            _entityExport.StoreLevels(sceneName, levels, null);
        }

        /// <summary>
        /// json: the object's node { "name", "type", "uuid", "child": [] }.
        /// </summary>
        public void OnStartObject(string json_source)
        {
            m_open.Push(new HYR(JsonMapper.ToObject(json_source)));
        }

        public void onEndObject()
        {
            var hyr = m_open.Pop();
            if (m_open.Count > 0)
                m_open.Peek().m_child.Add(hyr);
            else
            {
                AddToLevel(m_openLevel ?? "NoLevel", hyr);
                m_openLevel = null;
            }
        }

        public void AddMesh(string level, HYR hyr)
        {
            if (m_open.Count == 0)
            {
                AddToLevel(level, hyr);
                return;
            }
            m_open.Peek().m_child.Add(hyr);
            if (m_openLevel == null)
                m_openLevel = level;
        }

        private void AddToLevel(string level, HYR hyr)
        {
            if (!m_objects.TryGetValue(level, out var objects))
                m_objects.Add(level, objects = new List<HYR>());
            objects.Add(hyr);
        }

        public void SaveObjects()
        {
            foreach (var level in m_objects)
            {
                _entityExport.StartEntity(level.Key);
                PushEntity();
                foreach (var hyr in level.Value)
                    SaveObject(hyr);
                _entityExport.DoneEntity();
            }
        }

        private void SaveObject(HYR hyr)
        {
            _entityExport.StartEntity(hyr);
            PushEntity();
            foreach (var mesh in hyr.m_meshes)
            {
                int entityId = _entityExport.StartEntity(mesh.m_porps);
                PushEntity();

                var material = mesh.m_material;
                if (material.m_texture != null && MaterialDesc.m_merged_images.Add(material.m_texture.path))
                    Add(material.m_texture);
                Add(material);
                Add((vim.Vimexp2.vMesh)mesh);
                StoreMeshData(mesh, new List<vimexp.Guid> { material.Id }, out int meshId, out int skinId);

                // CheckFarMesh moved the points by vOffset; the geometry transform moves them back.
                var geometryTransform = Transform_d.CreateIdentity();
                geometryTransform.Orig = new vim.Vector3d(mesh.vOffset.x, mesh.vOffset.y, mesh.vOffset.z);
                AddNodeData(0, entityId, new NodeData
                {
                    meshId = meshId,
                    meshCount = 1,
                    skinId = skinId,
                    geometryTransform = geometryTransform,
                    transform = mesh.m_transform
                });
                AddBBoxPoint(mesh, mesh.m_transform);
                _entityExport.DoneEntity();
            }
            foreach (var child in hyr.m_child)
                SaveObject(child);
            _entityExport.DoneEntity();
        }

        public void Done()
        {
            _entityExport?.Done();
            _entityExport = null;
        }
    }
}

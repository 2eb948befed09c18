/*
 * Collects one exported scene. Materials, material linkers, textures and meshes are deduplicated
 * by Guid, each new one gets a dense index in first-seen order and is written once through the
 * saver, while entities and node data go to separate storages. Entity building follows a push/pop
 * protocol: StartNode opens an entity and raises a depth counter, and DoneEntity lowers it and
 * also tries to close a node instance. Mesh placements grow a running bounding box. Close trims
 * far-off points from that box, stores it on the tree node, writes the scene descriptor and stats,
 * and then runs Cleanup.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ralveto.db;
using vim;
using vim.Vimexp2;
using ralveto;
using System.Runtime.CompilerServices;
using LitJson;
using System.Collections.Concurrent;
using ralveto.scene;

namespace vimexp
{
    public abstract class Scene
    {
        /// <summary>
        /// CheckFarScene uses this for the unit scale; when it is null the far-checked box is
        /// stored without rescaling.
        /// </summary>
        protected SceneDescriptor m_sceneDesc;

        public SceneDescriptor SceneDesc {
            get { return m_sceneDesc; }
            set { m_sceneDesc = value; }
        }

        protected Saver m_saver;
        protected EntityExport entityExport;

        public VimedTreeNode Node {
            get;
        }

        public bool IsHidden {
            get {
                return Node?.invisible ?? false;
            }
        }

        /// <summary>
        /// Fixed at construction from the export status; Close only cleans up a skipped scene.
        /// </summary>
        public bool IsSkipped {
            get;
        }

        public int refCount {
            get; 
            set;
        }

        public string SceneId => Node == null ? "" : Node.vimed_id;

        public virtual string DisplayName => Node == null ? "" : Node.display_name;
        protected virtual int MeshesCount => m_meshes.Count;

        public Scene.Stats stats;
        /// <summary>
        /// The index of a new Guid is the map's count at insertion, so indices run 0, 1, 2 in
        /// first-add order; the linker, texture and mesh maps below work the same way.
        /// </summary>
        private readonly Dictionary<Guid, int> m_materials = new Dictionary<Guid, int>();
        /// <summary>
        /// Guids of added materials that reference a diffuse or bump map.
        /// </summary>
        private readonly HashSet<Guid> texturedMats = new HashSet<Guid>();
        private readonly Dictionary<Guid, int> m_matLinkers = new Dictionary<Guid, int>();
        private readonly Dictionary<Guid, int> m_textures = new Dictionary<Guid, int>();
        private readonly Dictionary<Guid, int> m_meshes = new Dictionary<Guid, int>();

        public vim.BoundingBoxXYZ bbox;
        /// <summary>
        /// One point per mesh placement, recorded even when the box rejects it, so checkFarBox can
        /// rebuild the box from them.
        /// </summary>
        public List<Vector3d> boxPoints = new List<Vector3d>();
        /// <summary>
        /// Scratch copy used to roll bbox back when a point would make it too large.
        /// </summary>
        vim.BoundingBoxXYZ tmp = new vim.BoundingBoxXYZ();

        public virtual string SceneName => "unnamed scene";
        /// <summary>
        /// Set once Close has run; later Close calls return it without repeating any work.
        /// </summary>
        ResultInfo? closedRes;

        public BindingData BindData { get; }
        /// <summary>
        /// Instance hash to node-data id, so repeated instances can reuse existing node data; hash
        /// 0 is never stored.
        /// </summary>
        private readonly Dictionary<int, int> _nodeDataIdByInstanceHash = new Dictionary<int, int>();

        protected Scene(Project.SceneStorageDesc sc, bool usePosList = false)
        {
            Node = sc.node;
            bbox = new vim.BoundingBoxXYZ();
            m_saver = sc.MeshStorage;
            EntityStorage = sc.EntityStorage;
            NodeDataStorage = sc.NodeDataStorage;
            BindData = new BindingData { bindId = sc.bindData, worldTransform = sc.node.worldTransform };
            stats = new Stats(this);
            IsSkipped = sc.Status == Project.LinkExportStatus.Skipped;
        }

        protected void SetEntityExport(EntityExport entityExport)
        {
            this.entityExport = entityExport;
        }

        /// <summary>
        /// Logs the stats as indented JSON. A serialization failure is logged and swallowed, and
        /// the bbox line is written either way.
        /// </summary>
        private void printStats()
        {
            Log.Write("Stats for '{0}'", SceneName);
            try
            {
                JsonWriter w = new JsonWriter { PrettyPrint = true, IndentValue = 2 };
                JsonMapper.ToJson(stats, w);
                Log.Write(w.ToString());
            }
            catch (Exception err)
            {
                Log.WriteError("printStats", err);
            }
            Log.Write($"scene bbox : {bbox}");
        }

        /// <summary>
        /// Grows the scene box by the mesh placed with trans. If the result fails Utils.CheckBBox,
        /// the box is restored from tmp and false is returned. A null mesh is ignored and counts as
        /// success.
        /// </summary>
        public bool AddBBoxPoint(vMesh mesh, Transform_d trans)
        {
            if (mesh == null)
                return true;

            tmp.Set(bbox);

            Vector3d tc = bbox.AddPoint(mesh, trans);
            boxPoints.Add(tc);

            // check too big split:
            if (!Utils.CheckBBox(bbox)) {
                Log.WriteOnce($"bbox is too large : tc='{tc}', mc={(mesh != null ? mesh.bbox.GetCenter().ToString() : "null mesh")}'");
                bbox.Set(tmp);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the box unchanged when it passes Utils.CheckBBox. Otherwise it rebuilds a box
        /// from boxPoints over up to ten passes, each keeping only points near the mean of the
        /// points kept by the previous pass.
        /// </summary>
        private vim.BoundingBoxXYZ checkFarBox(vim.BoundingBoxXYZ bbox)
        {
            if (Utils.CheckBBox(bbox))
                return bbox;
            var res = new vim.BoundingBoxXYZ();
            using (var stopwatch = new ralveto.Utils.LogStopwatch($"removing far box points", null, false, false, 10))
            {
                double lastSceneSize = 0;
                var center = default(Vector3d);
                // Each pass must keep at least nine tenths of the previous pass's count, rounded
                // down by integer division (25 points give 22).
                int needCount = 9 * boxPoints.Count / 10;
                if (needCount == 0)
                    needCount = 0;
                int iters = 10;
                int newCount = 0;

                do
                {
                    var newcenter = default(Vector3d);
                    res = new vim.BoundingBoxXYZ();
                    // This is a squared length, 0.7 of the previous box's squared extent, compared
                    // below against squared distances from the previous center.
                    double dist = lastSceneSize * 0.7;
                    newCount = 0;
                    for (int i = 0; i < boxPoints.Count; ++i)
                    {
                        var tc = boxPoints[i]; // check infinity points
                        if (Double.IsInfinity(tc.x) || Double.IsNaN(tc.x) || Double.IsInfinity(tc.y) || Double.IsNaN(tc.y) || Double.IsInfinity(tc.z) || Double.IsNaN(tc.z)) continue;

                        // The first pass has lastSceneSize 0, so it keeps every finite point and
                        // only sets the center and size.
                        if (lastSceneSize > 0)
                        {
                            if ((tc - center).LenghtSquared > dist) continue;
                        }
                        res.AddPoint(tc.x, tc.y, tc.z);
                        newcenter.x += tc.x;
                        newcenter.y += tc.y;
                        newcenter.z += tc.z;
                        newCount++;
                    }

                    // The loop stops when a pass drops too many points, and the box built in that
                    // pass is returned. Example: with 100 points, pass one keeps all 100 and sets
                    // the bar at 90; if pass two keeps 85, the loop stops here with an 85-point
                    // box.
                    if (newCount < needCount)
                    {
                        Log.Write("too many far point");
                        break;
                    }

                    needCount = 9 * newCount / 10;
                    if (needCount == 0)
                        needCount = 0;

                    center.x = newcenter.x / newCount;
                    center.y = newcenter.y / newCount;
                    center.z = newcenter.z / newCount;

                    lastSceneSize = res.GetExtent().LenghtSq();
                    iters--;
                }
                while (iters > 0 && newCount > needCount && lastSceneSize > ralveto.Utils.maxFarSceneDistSq);
                // Counts every recorded point the final pass left out, including infinite or NaN
                // ones.
                stopwatch.ExtInfo = $"{boxPoints.Count - newCount} removed";

            }
            return res;
        }

        public bool IsClosed { get { return closedRes.HasValue; } }

        /// <summary>
        /// Hidden, skipped or cancelled scenes only run Cleanup. Otherwise the far-box check,
        /// descriptor write and stats output run first. The finally block marks the scene closed
        /// even when an exception is rethrown, so a later Close returns Ok without retrying.
        /// </summary>
        public ResultInfo Close(bool cancel)
        {
            if (closedRes.HasValue)
                return closedRes.Value;

            if (IsHidden || IsSkipped || cancel)
            {
                using (new ralveto.Utils.LogStopwatch("Scene.Cleanup", null, true, true, 10))
                {
                    Cleanup();
                    closedRes = ResultInfo.Ok;
                }
                return ResultInfo.Ok;
            }

            using (var stopwatch = new ralveto.Utils.LogStopwatch("Scene.Close", null, true, true, 10))
            {
                try
                {
                    CheckFarScene();
                    Add(m_sceneDesc);
                    printStats();
                    // Stores null when ToSceneStats finds no faces, meshes or mesh objects.
                    if (Node != null)
                        Node.stats = stats.ToSceneStats();
                }
                catch (Exception e)
                {
                    stopwatch.ExceptionWasThrown = true;
                    stopwatch.ExtInfo = e.Message;
                    throw;
                }
                finally
                {
                    Log.Write("vimexp.Guid: from System.Guid : {0}, to : {1}", Guid.num_converts, Guid.num_converts_to);
                    Cleanup();
                    closedRes = ResultInfo.Ok;
                }
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Moves the box center through the transform and takes absolute values of the transformed
        /// extent, giving min = center - extent and max = center + extent. An invalid input yields
        /// a new default box.
        /// </summary>
        vim.BoundingBoxXYZ transformBox(vim.BoundingBoxXYZ box, Transform_d transform)
        {
            var newbox = new vim.BoundingBoxXYZ();
            if (box.IsValid)
            {
                var newCenter = transform.TransformPoint(box.GetCenter());
                var extent = transform.TransformVector(box.GetExtent());
                extent.x = Math.Abs(extent.x);
                extent.y = Math.Abs(extent.y);
                extent.z = Math.Abs(extent.z);

                newbox.minPt = newCenter - extent;
                newbox.maxPt = newCenter + extent;
            }
            return newbox;
        }

        protected void CheckFarScene()
        {
            if (Node != null)
            {
                var bb = checkFarBox(bbox);
                // the bbox will be transformed with unit scale , so we revert the scale back
                Node.aabb = bb;
                if (m_sceneDesc != null)
                {
                    // Example: with a unit scale of 0.5 the stored box is scaled by 2.
                    double t = 1 / m_sceneDesc.GetUnitScale();
                    Node.aabb.Scale(t);
                }
            }
        }

        protected virtual void Cleanup()
        {
        }

        /// <summary>
        /// Builds the material, computes its Guid, optionally registers it, and adds the elapsed
        /// milliseconds of the scene-wide stopwatch to timings.mats.
        /// </summary>
        public SceneMaterial CreateMaterial(Func<SceneMaterial> newMaterial, bool add = false)
        {
            var s = stats._sw.ElapsedMilliseconds;
            var mat = newMaterial();
            mat.CalculateId();
            if (add)
                Add(mat);
            stats.timings.mats += stats._sw.ElapsedMilliseconds - s;
            return mat;
        }
        public bool HasMaterial(Guid id)
        {
            return m_materials.ContainsKey(id);
        }
        public bool GetMaterialId(in Guid id, out int idx)
        {
            return m_materials.TryGetValue(id, out idx);
        }
        public bool IsMaterialTextured(Guid id)
        {
            return texturedMats.Contains(id);
        }

        /// <summary>
        /// A repeated Guid returns its existing index and counts a repeat. A new material is
        /// written and marked textured when either map id is non-empty.
        /// </summary>
        public int Add(SceneMaterial mat)
        {
            Guid v = mat.Id;
            if (!m_materials.TryGetValue(v, out int idx))
            {
                idx = m_materials.Count;
                m_materials.Add(v, idx);

                if (!mat.data.diffuse_map_id.IsEmpty() || !mat.data.bump_map_id.IsEmpty())
                    texturedMats.Add(mat.Id);

                m_saver.WriteSceneObjectInMainThread(mat);
            }
            else
            {
                stats.mats_repeat++;
            }
            return idx;
        }
        /// <summary>
        /// Linkers with an equal Id share one index and are written once; repeats are not counted.
        /// </summary>
        public int Add(vMaterialLinker matLinker)
        {
            Guid v = matLinker.Id;
            if (!m_matLinkers.TryGetValue(v, out int idx))
            {
                idx = m_matLinkers.Count;
                m_matLinkers.Add(v, idx);
                m_saver.WriteSceneObjectInMainThread(matLinker);
            }
            return idx;
        }
        public int Add(SceneTexture texture)
        {
            Guid v = texture.Id;
            if (!m_textures.TryGetValue(v, out int idx))
            {
                idx = m_textures.Count;
                m_textures.Add(v, idx);
                m_saver.WriteSceneObjectInMainThread(texture);
            }
            return idx;
        }
        /// <summary>
        /// Faces grow on every call, repeats included, by Indexes.Count / 3 (36 indexes add 12
        /// faces). NodeDataStorage turns the shared mesh index into a per-placement instance id,
        /// which is stored on the mesh and returned.
        /// </summary>
        public int Add(vMesh mesh)
        {
            Guid v = mesh.Id;
            stats.geom.faces += (ulong)mesh.Indexes.Count / 3;
            if (!m_meshes.TryGetValue(v, out int idx))
            {
                idx = m_meshes.Count;
                m_meshes.Add(v, idx);
                m_saver.WriteSceneObjectInMainThread(mesh);
            }
            else
            {
                stats.meshes__repeat++;
            }

            return mesh.InstanceId = NodeDataStorage.AddMeshInstance(idx);
        }
        /// <summary>
        /// Meaningful only after Add(vMesh) has set InstanceId on this mesh.
        /// </summary>
        public int GetMeshId(vMesh mesh)
        {
            return mesh.InstanceId;
        }
        public void Add(SceneDescriptor sd)
        {
            m_saver.WriteSceneObjectInMainThread(sd);
        }
        public bool HasGrids { get; private set; }
        public void Add(vGrid vgrid)
        {
            // Each grid call overwrites HasGrids, so it reflects only the latest one.
            HasGrids = vgrid != null && vgrid.HasData;
            m_saver.WriteSceneObjectInMainThread(vgrid);
        }
        public void Add(vLevels levels)
        {
            m_saver.WriteSceneObjectInMainThread(levels);
        }
        public void Add(string gridSystemName, LevelDefCollection levels, GridDefCollection grids)
        {
            HasGrids = grids != null && grids.grids != null && grids.grids.Count > 0;
            EntityStorage.AddLevelsGrids(gridSystemName, levels, grids);
        }

        public void StoreMeshData(vMesh mesh, List<Guid> skinMaterials, out int meshId, out int skinId)
        {
            StoreSkinData(skinMaterials, out skinId);
            meshId = GetMeshId(mesh);
        }

        /// <summary>
        /// Every Guid must already be registered through Add(SceneMaterial), or
        /// InvalidOperationException is thrown before the linker is added. The linker itself is
        /// deduplicated by its Id.
        /// </summary>
        public void StoreSkinData(List<Guid> skinMaterials, out int skinId)
        {
            var skin = new vMaterialLinker();
            foreach (var m in skinMaterials)
            {
                if (!HasMaterial(m))
                    throw new InvalidOperationException("Matrial must be already added to scene");
            }

            skin.SetMaterials(skinMaterials);
            skinId = Add(skin);
        }

        /// <summary>
        /// Reuses node data recorded under the same nonzero hash by adding only an instance for
        /// entityIdx. Returns false when nothing matches, and the caller must then add node data.
        /// </summary>
        public bool AddNodeInstance(int instanceHashCode, int entityIdx)
        {
            if (instanceHashCode != 0 && _nodeDataIdByInstanceHash.TryGetValue(instanceHashCode, out int nodeDataId))
            {
                NodeDataStorage.AddNodeInstance(entityIdx, nodeDataId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The storage creates the data and its first instance together. A nonzero hash then maps
        /// to it, replacing any earlier mapping for that hash.
        /// </summary>
        public void AddNodeData(int instanceHashCode, int entityIdx, NodeData nodeData, int nodeId = -1)
        {
            if (nodeData == null)
                return;

            stats.nodes++;
            if (nodeData.meshCount > 0)
                stats.meshobj++;

            int nodeDataId = NodeDataStorage.AddNodeDataAndInstance(entityIdx, nodeData, nodeId);
            if (instanceHashCode != 0)
                _nodeDataIdByInstanceHash[instanceHashCode] = nodeDataId;
        }

        // A hierarchy node without geometry (ElementInfo's level, category, family and type nodes).
        public void AddNodeData(int instanceHashCode, int entityIdx)
        {
            AddNodeData(instanceHashCode, entityIdx, new NodeData());
        }

        public bool StartCategory(string categoryName, int categoryId, EntityPath path, out int entityId)
        {
            return StartNode(categoryName ?? "No category", Constants.CategoryDisplayName, categoryId, path, out entityId);
        }

        public bool StartCategory(string categoryName, int categoryId, out int entityId)
        {
            return StartNode(categoryName ?? "No category", Constants.CategoryDisplayName, categoryId, null, out entityId);
        }

        public bool StartPointCloud(string pointCloudTypeName, out int entityId)
        {
            return StartNode(pointCloudTypeName, "PointCloudType", null, null, out entityId);
        }

        /// <summary>
        /// Opens an entity, exports its category attributes and stores its path, built from the
        /// name when none is given, then raises the entity depth, so DoneEntity must close it. A
        /// null hash uses the entity id as the reuse key. The return value says whether existing
        /// node data was reused.
        /// </summary>
        public bool StartNode(string name, string typeName, int? instanceHashCode, EntityPath path, out int entityId, int discipline = 0, HierarchyNodeType nodeType = HierarchyNodeType.Revit)
        {
            entityId = EntityStorage.StartEntity();
            entityExport.ExportCategoryAttributes(entityId, name, typeName);

            if (path == null)
            {
                path = EntityPath.CreateFromName(name);
            }
            EntityStorage.StoreEvvirelParams(entityId, nodeType, null, null, path, discipline);

            var result = AddNodeInstance(instanceHashCode ?? entityId, entityId);
            PushEntity();
            return result;
        }

        public bool StartNode(string name, string typeName, int? instanceHashCode, out int entityId)
        {
            return StartNode(name, typeName, instanceHashCode, null, out entityId);
        }
     
        /// <summary>
        /// A null element does nothing, not even closing the entity. Otherwise the node data is
        /// stored under hash 0, so it is never reused, then the entity is closed with the element's
        /// current node as parent before its hierarchy nodes are saved.
        /// </summary>
        public void DoneNode(ElementInfo curElemInfo, NodeData curNodeData)
        {
            if (curElemInfo == null)
                return;

            AddNodeData(0, curElemInfo.entityId, curNodeData);
            DoneEntity(curElemInfo.currentNodeId);
            curElemInfo.SaveHierNodes(this);
        }
        /// <summary>
        /// NodeDataStorage closes an instance only when the node depth was above zero; otherwise
        /// false is returned.
        /// </summary>
        public bool DoneNodeInstance(int parent = -1)
        {
            bool result = PopNodeEntity();
            if (result)
            {
                NodeDataStorage.DoneInstance(parent);
            }
            return result;
        }
        /// <summary>
        /// Closes the entity only if one is open, but always also tries to close a node instance,
        /// with the default parent.
        /// </summary>
        public bool DoneEntity(int parent = -1)
        {
            bool result = PopEntity();
            if (result)
            {
                EntityStorage.DoneEntity(parent);
            }
            DoneNodeInstance();
            return result;
        }

        protected EntityStorage EntityStorage { get; }
        protected NodeDataStorage NodeDataStorage { get; }

        /// <summary>
        /// Depths of open entities and node instances; a pop at zero is refused, so they never go
        /// negative.
        /// </summary>
        private int _currentEntityDepth;
        private int _currentNodeDepth;
        protected void PushEntity()
        {
            _currentEntityDepth++;
        }
        protected bool PopEntity()
        {
            if (_currentEntityDepth == 0)
                return false;
            _currentEntityDepth--;
            return true;
        }
        protected void PushNodeEntity()
        {
            _currentNodeDepth++;
        }
        protected bool PopNodeEntity()
        {
            if (_currentNodeDepth == 0)
                return false;
            _currentNodeDepth--;
            return true;
        }

        public class CadStats
        {
        }

        /// <summary>
        /// meshes and mats read the live maps, so their values reflect the scene when read. _sw
        /// runs from construction and feeds the timing fields.
        /// </summary>
        public class Stats
        {
            Scene sc;
            public int nodes;
            public CadStats cad;
            public int meshes__repeat;
            public int empty_meshes;
            public struct Geom
            {
                public ulong faces, points, lines;
                public ulong degenerated_faces;
            }
            public Geom geom;

            public uint meshobj;
            public int meshes => sc.m_meshes.Count;
            public int mats => sc.m_materials.Count;
            public int mats_repeat;

            public int cylinderMeshesCount;
            public int instance_repeat;
            [Hidden]
            public Stopwatch _sw;
            public Stats(Scene _sc)
            {
                sc = _sc;
                _sw = Stopwatch.StartNew();
            }
            public vim.SceneStats ToSceneStats()
            {
                if (geom.faces != 0 || meshes > 0 || meshobj > 0)
                {
                    return new vim.SceneStats
                    {
                        faces = geom.faces,
                        meshes = (uint)meshes,
                        objects = meshobj
                    };
                }
                return null;
            }

            public struct Timings
            {
                public long props, mats, meshes, meshes_triangle, rpc;
            }
            public Timings timings;
        }
    }
}

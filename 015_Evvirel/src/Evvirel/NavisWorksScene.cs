/*
 * Exports Navisworks model items into a scene as entities, node data, meshes and skins, sharing
 * geometry between items that report the same instance hash code. ExportModelItem starts an entity
 * and pushes the item's transform onto a stack seeded with the scene's own local-to-world
 * transform, and DoneEntity pops both, so each export call is paired with one DoneEntity. The
 * first item with a given hash exports its mesh once into a GeometryInstanceCollection. Later
 * items with that hash reuse the mesh and add node data only for a new skin or geometry transform.
 * Done finishes the entity exporter after the last entity.
 */
using Matrix4 = ralveto.Matrix4;
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Evvirel
{
    using amazon.lib;
    using Autodesk.Navisworks.Api.ComApi;
    using vim;
    using vimexp;
    using static vimexp.Utils;
    using SceneStorageDesc = vimexp.Project.SceneStorageDesc;

    using ModelItem = Autodesk.Navisworks.Api.ModelItem;
    using Transform3D = Autodesk.Navisworks.Api.Transform3D;
    using Color = Autodesk.Navisworks.Api.Color;


    public class NavisworksScene : Scene
    {
        private string sceneName = "Unknown";
        public override string SceneName => sceneName;

        private string displayName = "Unknown";
        public override string DisplayName => displayName;

        internal void SetSceneUIName(string name)
        {
            sceneName = name;

            // Names longer than 16 characters are cut to their first 14 plus an ellipsis, so a
            // 20-character name shows as "[" + 14 characters + "...] : ". Names of 16 characters
            // or fewer are shown whole inside the brackets.
            if (sceneName.Length > 16)
            {
                displayName = "[" + sceneName.Substring(0, 14) + "...] : ";
            }
            else
            {
                displayName = "[" + sceneName + "] : ";
            }
        }

        private readonly MeshExport _meshExport;
        private readonly ExportOptionsProvider _options;

        // local-to-world transform
        // - peek it to get the world transform of the current model item
        // - pop it when leaving the model item
        private readonly Matrix4 _localToWorldTransform;
        /// <summary>
        /// Created lazily, so it is read through LocalToWorldTransformHierarchy and never through
        /// this field directly.
        /// </summary>
        private Stack<Matrix4> _localToWorldTransformHierarchy;

        private NavisworksEntityExport _entityExport;
        /// <summary>
        /// Inverse of the transform on top of the stack. It is recomputed by each PushTransform and
        /// handed to the mesh export for the current item.
        /// </summary>
        private Matrix4 CurrentWorldToLocalTransform { get; set; }
        private Stack<Matrix4> LocalToWorldTransformHierarchy
        {
            get
            {
                if (_localToWorldTransformHierarchy == null)
                {
                    _localToWorldTransformHierarchy = new Stack<Matrix4>();
                    // Seeding the stack with the scene's own transform gives the first
                    // PushTransform a parent to multiply by.
                    _localToWorldTransformHierarchy.Push(_localToWorldTransform);
                }

                return _localToWorldTransformHierarchy;
            }
        }

        public NavisworksScene(
            SceneStorageDesc sc,
            ModelItem mi,
            NavisworksScene parent,
            ExportOptionsProvider optionsProvider
        ) : base(sc)
        {
            var mtyp = ClashUtils.GetModelType(mi);
            _options = optionsProvider;

            _entityExport = new NavisworksEntityExport(sc.EntityStorage, mtyp, optionsProvider.RenderAppearance);
            _meshExport = new MeshExport(this, _options);

            SetSceneUIName(sc.node.DisplayName);
            m_sceneDesc = Evvirel.SceneDesc.NewSceneDesc();

            // Composes the root item's transform with the parent scene's local-to-world transform,
            // so nested scenes accumulate their ancestors' placement.
            _localToWorldTransform = Utils.Transform3D_To_Matrix4(mi.Transform) * parent?._localToWorldTransform;
        }

        /// <summary>
        /// Keyed by ModelItem.InstanceHashCode. The first item with a key records how it was
        /// exported, and later items with the same key reuse that record.
        /// </summary>
        private readonly Dictionary<int, InstanceDescriptor> _instanceByHashcode = new Dictionary<int, InstanceDescriptor>();
        /// <summary>
        /// One placement of a shared mesh: a skin plus the geometry transform reported for this
        /// occurrence. Two placements are the same when InstancesEqual holds.
        /// </summary>
        public readonly struct GeometryInstance
        {
            public readonly int SkinId;
            public readonly vim.Transform_d GeometryTransform;

            public GeometryInstance(int skinId, vim.Transform_d geometryTransform)
            {
                SkinId = skinId;
                GeometryTransform = geometryTransform;
            }
        }

        public readonly struct GeometryAppearance : IEquatable<GeometryAppearance>
        {
            private readonly uint _rgba;

            /// <summary>
            /// Packs colour and transparency, each taken as 0..1, into one byte apiece: red in the
            /// low byte, then green, then blue, with transparency at the top. The casts truncate,
            /// so green 0.5 becomes 127 and red 1.0 becomes 255. Two appearances that truncate to
            /// the same bytes count as equal and share a skin.
            /// </summary>
            public GeometryAppearance(Autodesk.Navisworks.Api.Color color, double transparency) => _rgba =
                ((uint)(color.R * 255.0) & 0xFFu) |
                (((uint)(color.G * 255.0) & 0xFFu) << 8) |
                (((uint)(color.B * 255.0) & 0xFFu) << 16) |
                (((uint)(transparency * 255.0) & 0xFFu) << 24);

            public bool Equals(GeometryAppearance other) => _rgba == other._rgba;

            public override int GetHashCode() => (int)_rgba;
        }

        /// <summary>
        /// Holds the per-hash state: the mesh stored once for all occurrences, the skins made for
        /// it, the cached fragments, and each distinct (instance, node data id) pair already
        /// written.
        /// </summary>
        public class GeometryInstanceCollection
        {
            private readonly List<(GeometryInstance, int)> _instances = new List<(GeometryInstance, int)>();

            public readonly Dictionary<GeometryAppearance, int> SkinsByAppearance = new Dictionary<GeometryAppearance, int>();

            /// <summary>
            /// Passed to ProcessMesh as lastFragIdx and replaced by its out value after each call.
            /// </summary>
            public int PrevInstFragIdx = 1;
            public InwNodeFragsColl Fragments = null;

            public vim.Transform_d ModelItemTransform { get; }
            public vim.Vector3d MeshOffset;

            public int MeshId;

            public int MeshCount;

            public int RenderSkinId;

            public bool MeshIsExported;

            public GeometryInstanceCollection(Transform3D transform)
            {
                ModelItemTransform = Utils.GetTransform(transform);
            }

            public void AddInstance(GeometryInstance inst, int nodeDataId)
            {
                _instances.Add((inst, nodeDataId));
            }

            public bool FindNodeDataIdByInstance(GeometryInstance inst, out int nodeDataId)
            {
                // This is a linear search. With no match, nodeDataId is -1 and the caller creates
                // new node data.
                int index = _instances.FindIndex(item => InstancesEqual(item.Item1, inst));
                if (index >= 0)
                {
                    nodeDataId = _instances[index].Item2;
                    return true;
                }

                nodeDataId = -1;
                return false;
            }

            internal static bool InstancesEqual(GeometryInstance left, GeometryInstance right)
            {
                // Skins must match exactly, while transforms are compared with a 1e-9 tolerance so
                // tiny floating differences do not create duplicate node data.
                return left.SkinId.Equals(right.SkinId) && left.GeometryTransform.Equals(right.GeometryTransform, 1e-09);
            }
        }

        private void AddGeometryInstance(GeometryInstanceCollection instanceCollection, in GeometryInstance inst, out int nodeDataId)
        {
            // Reuses the node data of an equal instance. Otherwise it writes node data that points
            // at the collection's shared mesh range with this skin and transform, and remembers
            // that node data for later occurrences.
            if (!instanceCollection.FindNodeDataIdByInstance(inst, out nodeDataId))
            {
                var nodeData = new NodeData
                {
                    meshId = instanceCollection.MeshId,
                    meshCount = instanceCollection.MeshCount,
                    skinId = inst.SkinId,
                    geometryTransform = inst.GeometryTransform,
                    transform = instanceCollection.ModelItemTransform
                };

                AddNodeData(nodeData, out nodeDataId);
                instanceCollection.AddInstance(inst, nodeDataId);
            }
        }

        private bool ExportGeometry(
            Autodesk.Navisworks.Api.ModelGeometry geometry,
            GeometryInstanceCollection geometryInstanceCollection,
            Matrix4 worldToLocalTransform,
            out int nodeDataId
        )
        {
            // Zero when timing is off, which also skips the timing update in finally.
            var ts = ExportStats.timingEnabled ? ExportStats.TimeStamp : 0;
            nodeDataId = 0;

            try
            {
                // The mesh is built only the first time this collection is exported; later calls
                // pass false for it.
                var lazyProcessMesh = !geometryInstanceCollection.MeshIsExported;
                bool lazyProcessSkin;
                int skinId;
                GeometryAppearance geometryAppearance = default;

                // With render appearance, one skin per collection is built together with the mesh.
                // Otherwise skins are keyed by the geometry's active colour and transparency, so
                // the same mesh under a different colour override gets its own skin.
                if (_options.RenderAppearance)
                {
                    lazyProcessSkin = lazyProcessMesh;
                    skinId = geometryInstanceCollection.RenderSkinId;
                }
                else
                {
                    geometryAppearance =
                        new GeometryAppearance(geometry.ActiveColor, geometry.ActiveTransparency);
                    lazyProcessSkin =
                        !geometryInstanceCollection.SkinsByAppearance.TryGetValue(geometryAppearance, out skinId);
                }


                int lastFragIdx = geometryInstanceCollection.PrevInstFragIdx;
                // Fragments are fetched through the COM path only once per collection and cached
                // below.
                var fragments = geometryInstanceCollection.Fragments ?? geometry.Item.ToInwOaPath().Fragments();

                if (!_meshExport.ProcessMesh(
                    geometry,
                    fragments,
                    _entityExport._materialStorage,
                    worldToLocalTransform,
                    lazyProcessMesh,
                    lazyProcessSkin,
                    lastFragIdx,
                    _options.ExportLines,
                    out geometryInstanceCollection.PrevInstFragIdx)
                ) {
                    // nodeDataId stays 0 here, which ExportModelItem treats as no exported
                    // geometry.
                    return false;
                }

                if (lazyProcessMesh)
                {
                    // Mesh id, count and offset are kept on the collection so later occurrences
                    // can build node data without re-exporting the mesh.
                    _meshExport.StoreMeshes(out geometryInstanceCollection.MeshId, out geometryInstanceCollection.MeshCount);
                    geometryInstanceCollection.MeshOffset = _meshExport.GetMeshOffset();
                    geometryInstanceCollection.MeshIsExported = true;
                }

                if (lazyProcessSkin)
                {
                    _meshExport.StoreMaterials(out skinId);

                    if (_options.RenderAppearance)
                    {
                        geometryInstanceCollection.RenderSkinId = skinId;
                    }
                    else
                    {
                        geometryInstanceCollection.SkinsByAppearance[geometryAppearance] = skinId;
                    }
                }

                if (geometryInstanceCollection.Fragments == null)
                {
                    // fragment offsets don't change
                    geometryInstanceCollection.Fragments = fragments;
                }

                // The transform is taken relative to the mesh offset stored at first export, which
                // every occurrence shares.
                var meshTransform = _meshExport.GetGeometryTransform(in geometryInstanceCollection.MeshOffset);
                var geometryInstance = new GeometryInstance(skinId, meshTransform);
                AddGeometryInstance(geometryInstanceCollection, geometryInstance, out nodeDataId);

            }
            catch (Exception e)
            {
                // nodeDataId is set only by the final AddGeometryInstance, so after a logged
                // failure it is still 0.
                Log.WriteError("CreateMesh", e);
                return false;
            }
            finally
            {
                if (ts != 0) ExportStats.UpdateTiming(ExportStats.Subject.Meshes, ts);
            }

            return true;
        }

        private bool GeometryIsValid(Autodesk.Navisworks.Api.ModelGeometry geometry)
        {
            // Rejects geometry with no fragments or primitives, or whose primitive types share no
            // bit with the allowed mask.
            if (
                geometry.FragmentCount <= 0 ||
                geometry.PrimitiveCount <= 0 ||
                (geometry.PrimitiveTypes & _options.ValidPrimitiveTypes) == 0
                )
                return false;

            var boundingBox = geometry.BoundingBox;

            if (boundingBox == null)
            {
                return false;
            }

            var sizeLengthSqr = boundingBox.Size.LengthSquared;
            if (double.IsInfinity(sizeLengthSqr) || double.IsNaN(sizeLengthSqr))
            {
                // It seems that Navisworks can sometimes specify empty bounding boxes. 
                // There are also cases where a bounding box is NaN or Infinity. eg.
                // https://forums.autodesk.com/t5/navisworks-api-plug-ins-and-macros/infinity-bounding-box/m-p/10037412#M6079 
                Log.WriteOnce($"Warning : Geometry Box is NaN or Infinity : [{geometry.Item.DisplayName}]");
                return false;
            }

            return true;
        }

        private void PushTransform(Transform3D transform)
        {
            // The item's world transform is its own transform times the parent world transform on
            // top of the stack.
            var wt = Utils.Transform3D_To_Matrix4(transform) * LocalToWorldTransformHierarchy.Peek();
            LocalToWorldTransformHierarchy.Push(wt);

            var w2l = new Matrix4(wt);
            w2l.inverse();
            CurrentWorldToLocalTransform = w2l;
        }

        private void PopTransform()
        {
            LocalToWorldTransformHierarchy.Pop();
        }

        public void StoreLevels(string gridSystemName, LevelDefCollection levels)
        {
            // A null level collection is ignored.
            if (levels!=null) _entityExport.StoreLevels(gridSystemName, levels);
        }

        /// <summary>
        /// Each call must be matched by DoneEntity, which pops the entity and transform pushed
        /// here. instanceExists is true when an item with the same InstanceHashCode was already
        /// exported.
        /// </summary>
        public void ExportModelItem(
            ModelItem modelItem,
            out bool instanceExists
        ) {
            var entityId = _entityExport.StartEntity(modelItem);

            var transform = modelItem.Transform;
            PushEntity();
            PushTransform(transform);

            int nodeDataid = 0;
            int key = modelItem.InstanceHashCode;

            if (_instanceByHashcode.TryGetValue(key, out InstanceDescriptor instanceDesc))
            {
                instanceExists = true;

                if (instanceDesc.GeometryInstanceCollection != null)
                {
                    // For shared geometry, ExportGeometry runs again with this item's own
                    // appearance and transform. The stored mesh is reused, and node data is added
                    // only for a new skin or placement.
                    if (modelItem.HasGeometry && GeometryIsValid(modelItem.Geometry))
                    {
                        ExportStats.num_modelitems_with_mesh++;
                        ExportGeometry(
                            modelItem.Geometry,
                            instanceDesc.GeometryInstanceCollection,
                            CurrentWorldToLocalTransform,
                            out nodeDataid
                        );
                    }
                }
                else
                {
                    // The earlier item had no geometry, so its transform-only node data is reused.
                    nodeDataid = instanceDesc.NodeDataId;
                }

                // A value of 0 means geometry export failed, so this entity gets no instance.
                if (nodeDataid > 0)
                {
                    NodeDataStorage.AddNodeInstance(entityId, nodeDataid, 0);
                }
            }
            else
            {
                if (modelItem.HasGeometry && GeometryIsValid(modelItem.Geometry))
                {
                    ExportStats.num_modelitems_with_mesh++;
                    var geometryInstanceCollection = new GeometryInstanceCollection(transform);
                    var success = ExportGeometry(
                        modelItem.Geometry,
                        geometryInstanceCollection,
                        CurrentWorldToLocalTransform,
                        out nodeDataid
                    );

                    if (success)
                    {
                        NodeDataStorage.AddNodeInstance(entityId, nodeDataid, 0);
                        instanceDesc = new InstanceDescriptor(geometryInstanceCollection);
                    }
                }

                // Reached when the item has no valid geometry or its export failed. The entity
                // still gets node data holding just its transform.
                if (nodeDataid == 0)
                {
                    var nodeData = new NodeData()
                    {
                        transform = Utils.GetTransform(transform)
                    };

                    nodeDataid = NodeDataStorage.AddNodeDataAndInstance(entityId, nodeData);
                    instanceDesc = new InstanceDescriptor(nodeDataid);
                }

                // Stored even when geometry export failed, so later items with this hash reuse the
                // transform-only node data instead of retrying the export.
                _instanceByHashcode[key] = instanceDesc;
                instanceExists = false;
            }
        }

        private void AddNodeData(vimexp.NodeData nodeData, out int nodeDataId)
        {
            // Stored with nodeId -1; ExportModelItem attaches it to entities through
            // AddNodeInstance.
            nodeDataId = NodeDataStorage.AddNodeData(nodeData, nodeId: -1);
        }

        /// <summary>
        /// Holds either the collection for items with geometry, with NodeDataId 0, or the node data
        /// id for items without geometry, with a null collection. ExportModelItem tests the
        /// collection to tell the two apart.
        /// </summary>
        private readonly struct InstanceDescriptor
        {
            public readonly GeometryInstanceCollection GeometryInstanceCollection;
            public readonly int NodeDataId;

            public InstanceDescriptor(GeometryInstanceCollection geometryInstanceCollection)
            {
                GeometryInstanceCollection = geometryInstanceCollection;
                NodeDataId = 0;
            }

            public InstanceDescriptor(int nodeDataId)
            {
                GeometryInstanceCollection = null;
                NodeDataId = nodeDataId;
            }
        }

        public bool DoneEntity()
        {
            // The entity is finished and the item's transform popped only when the base PopEntity
            // succeeds, keeping the transform stack in step with the entity stack.
            var res = PopEntity();
            if (res)
            {
                _entityExport.DoneEntity();
                PopTransform();
            }

            return res;
        }

        public void Done()
        {
            // Releases the entity exporter. ExportModelItem, StoreLevels and DoneEntity all use
            // it, so they belong before this call.
            _entityExport.Done();
            _entityExport = null;
        }
    }
}

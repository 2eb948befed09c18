/*
 * Builds and maintains the scene tree of one CAD model. Init reads the Hierarhy table inside one
 * transaction and creates a NodeModel per row. For nodes bound to a scene part it opens the part's
 * folder storage and creates a regular or point-cloud part and a render instance. It then walks
 * the hierarchy from entity 1, composing each node's stored transform with its parent's and
 * caching the result in nodes_world_transform, which OffsetNodes reuses later. Invisibility is
 * spread down subtrees and up to parents to build the visible-state bitset, updateAfterLoadUnload
 * registers or clears the nested factories of loaded parts, and two enumerators list a node's
 * visible or selected children.
 */
using amazon.lib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using vim;
using static ralveto.Utils.GlobalConfig;
using ArrayStates = ralveto.Project.Props5.ArrayStates;
using SQLite;

/// <summary>
/// Класс для создания, обновления и разрушения геометрии сцены.
/// </summary>
public sealed partial class SceneBuilder
{
    /// <summary>
    /// Хранит данные/состояние деревьев моделей сцены, фабрик (EntitiesFactory) и их объектов(Entity), загруженых геометрий.
    /// Обеспечивает загрузку (по необходимости), обновления/разрушения геометрии сцены и пометки моделей как IsSelected.
    /// </summary>
    private partial class EntitiesFactoryCad : IEntitiesFactory
    {
        /// <summary>
        /// One entry of the nodes array, indexed by the hierarchy row id; holds the node's tree
        /// links and, when the node references a scene part, the render instance and the factory
        /// slot reserved for that part.
        /// </summary>
        internal class NodeModel
        {
            public bool HeadLoaded = false;
            public EntitiesFactoryCad cadModel;
            public int id;
            /// <summary>
            /// Last id of this node's subtree: the code treats ids id+1 through right_id as its
            /// descendants, so a node with id == right_id has no children.
            /// </summary>
            public int right_id;
            public int parent_id;
            /// <summary>
            /// Top-level entities (parent 0) of the nested part's own database, tagged with this
            /// node's nested factory id; refilled by updateAfterLoadUnload.
            /// </summary>
            public List<EntityID> roots = new List<EntityID>();
            public SceneBuilder.InstanceCadPart instanceCadPart; //соответствующий экземпляр CadPart под задачи рендера
            /// <summary>
            /// Index in treeModel.entitiesFactories reserved for the nested factory of this node's
            /// part; Init sets it only when an instance is created, otherwise it stays 0.
            /// </summary>
            public int EntitiesFactoryId;
            long? evvirelId;
            public long uniqueId;
            public int ifcEnumAttrib, ifcEnumFormat;
            /// <summary>
            /// Backing flag used only while instanceCadPart is null.
            /// </summary>
            bool invisible;
            /// <summary>
            /// Looks the id up through the owning CAD's database on first call, using this node's
            /// id in the parent factory, and returns the cached value afterwards.
            /// </summary>
            public long GetEvvirelId(EntitiesFactoryCad THIS)
            {
                if (!evvirelId.HasValue)
                {
                    evvirelId = THIS.cad.dbc.GetEvvirelIdByEntityId(new EntityID(THIS.cad.dbc.EntitiesFactoryId, id));
                }
                return evvirelId.Value;
            }
            public int IsSelectedStatesRevizion = -1;
            public bool Visible { get { return !Invisible; } }
            public bool HasGeometry { get { return instanceCadPart?.HasGeometry ?? false; } }
            /// <summary>
            /// Cвойство для инициализации и использования меток видимости 
            /// (vib.db.EntityAttributes_v3.EntityAttrib_sceneNodeInvisible)
            /// до загрузки геометрии.
            /// </summary>
            public bool Invisible
            {
                // Reads and writes the render instance's flag once an instance exists, otherwise
                // the local field, so flags can be set before any geometry is loaded.
                get { return instanceCadPart?.Invisible ?? invisible; }
                set
                {
                    if (instanceCadPart != null)
                        instanceCadPart.Invisible = value;
                    else
                        invisible = value;
                }
            }
        }

        /// <summary>
        /// Reapplies matrices to every node that has an instance, using the transforms cached by
        /// traverseNode together with a caller-supplied model matrix and offset. It needs
        /// UpdateNodesTransfrom to have run first; nodes missing from the cache are logged and left
        /// unchanged.
        /// </summary>
        internal void OffsetNodes(Transform_d modelMatrix, Vector3d offset)
        {
            var combinedMatrix = cad.CombinedMatrix;

            foreach (var node in nodes)
                if (node != null && node.instanceCadPart != null)
                {
                    Log.Write(FLAG_DEBUG, "name: " + node.instanceCadPart.Name);
                    SceneBuilder.SceneTransformInfo info;
                    if (nodes_world_transform.TryGetValue(node, out info))
                    {
                        var nodeLocalToViewerTransform = new Transform_d(info.transformCadCS);
                        node.instanceCadPart.setMatrices_d(modelMatrix, combinedMatrix, cad.north_rotation, nodeLocalToViewerTransform,
                            info.sceneCenterViewerCS, offset, info.invisible);
                    }
                    else
                        Log.Write("ACHTUNG! node not found at nodes_world_transform");
                }
        }

        /// <summary>
        /// For each node with an instance: if its part's properties are accessible and the node's
        /// factory slot does not yet hold that part's database, the database is initialized with
        /// the slot index and owning entity, stored in the slot, and its roots and path are
        /// refreshed. If the properties are not accessible, the slot is set to null. The reference
        /// comparison skips parts that are already registered, so repeated calls do no extra work.
        /// </summary>
        public void updateAfterLoadUnload()
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                var node = nodes[i];

                if (node == null)
                    continue;

                if (node.instanceCadPart == null)
                    continue;

                if (node.instanceCadPart.AccessibleProps)
                {
                    if (treeModel.entitiesFactories[node.EntitiesFactoryId] != node.instanceCadPart.dbc)
                    {
                        node.instanceCadPart.dbc.InitEntitiesFactory(
                            node.EntitiesFactoryId,
                            new EntityID(cad.dbc.EntitiesFactoryId, node.id));
                        node.instanceCadPart.dbc.InitIFCAttribs(node.ifcEnumAttrib, node.ifcEnumFormat);
                        node.instanceCadPart.dbc.userCancelState = treeModel.userCancelState;
                        treeModel.entitiesFactories[node.EntitiesFactoryId] = node.instanceCadPart.dbc;

                        // Cleared before reloading so a second registration does not duplicate
                        // roots.
                        node.roots.Clear();
                        node.instanceCadPart.dbc.try_transaction(sqlc =>
                        {
                            // Rows with parent 0 are the part's top-level entities; the
                            // enumerators list them as children of this node.
                            foreach (var row in sqlc.Table<ralveto.db.Hierarhy>().Where(row => row.parent == 0))
                                node.roots.Add(new EntityID(node.EntitiesFactoryId, row.id));
                            return ResultInfo.Ok;
                        });

                        // Path of the owning node in the parent CAD, so entities of the nested
                        // factory can be located under it.
                        node.instanceCadPart.dbc.entityFactoryPath =
                            cad.dbc.EntityPath(new EntityID(cad.dbc.EntitiesFactoryId, node.id));
                    }
                }
                else
                    treeModel.entitiesFactories[node.EntitiesFactoryId] = null;
            }
        }

        /// <summary>
        /// Reads scene_box from the part's scene definition: 3 values give only the center, and 6
        /// give the center followed by the extents, e.g. [10,0,5,2,2,1] gives center (10,0,5) and
        /// extents (2,2,1). Any other count, or an instance of another type such as the invisible
        /// placeholder, leaves both at zero; only a visible instance of an unknown type is logged.
        /// </summary>
        private void GetSceneCenterAndExtents(InstanceCadPart icp, out Vector3d sceneCenter, out Vector3d sceneExtents)
        {
            sceneCenter = new Vector3d();
            sceneExtents = new Vector3d();

            List<double> scene_box = null;

            if (icp is InstanceCadPartRegular)
                scene_box = ((InstanceCadPartRegular)icp).cadPart.sceneDef.scene_box;
            else if (icp is InstanceCadPartPointCloud)
                scene_box = ((InstanceCadPartPointCloud)icp).cadPart.sceneDef.scene_box;
            else if (!icp.Invisible)
                Log.Write($"GetSceneCenterAndExtents: unknown visible InstanceCadPart type: {icp}");

            if (scene_box != null)
            {
                if (scene_box.Count == 3)
                {
                    sceneCenter = new Vector3d(scene_box[0], scene_box[1], scene_box[2]);

                    Log.Write(FLAG_DEBUG, $"center: {sceneCenter}");
                }
                else if (scene_box.Count == 6)
                {
                    sceneCenter = new Vector3d(scene_box[0], scene_box[1], scene_box[2]);
                    sceneExtents = new Vector3d(scene_box[3], scene_box[4], scene_box[5]);

                    Log.Write(FLAG_DEBUG, $"center: {sceneCenter}, extents: {sceneExtents}");
                }
                else
                    UnityEngine.Debug.LogWarning($"Unexpected sceneDef.scene_center item count ({scene_box.Count})");
            }
        }

        /// <summary>
        /// Depth-first walk. It reads the node's serialized scene data, composes the node's local
        /// transform with the parent's world transform, and updates the node's flags and ids. For a
        /// node with an instance it also sets the name and matrices and records the transform info.
        /// It then recurses into the children with the node's world transform; a node without a
        /// blob passes its parent's transform down unchanged.
        /// </summary>
        private void traverseNode(SQLite.QueryProxy<ralveto.db.ValueBlob> itemSceneDataQuery,
            EntityID entityId,
            Transform_d world_transform)
        {
            var node_world_transform = world_transform;
            // The stopwatch is created only when debug logging is on; a using block over null is
            // allowed in C#.
            using (GlobalConfig.LogFlags.HasFlag(FLAG_DEBUG) ? LogStopwatch.New($"scene factory: {entityId.IdInFactory}") : null)
            {
                var sceneDataRow = itemSceneDataQuery.With(entityId.IdInFactory).FirstOrDefault();
                var blob = sceneDataRow?.value;
                if (blob != null)
                {
                    var sceneData = vim.VimedTreeNode.Deserialize(blob);

                    if (sceneData.transform != null)
                    {
                        // Without a local transform the node inherits its parent's world
                        // transform.
                        node_world_transform = Transform_d.RelToAbs(world_transform, sceneData.transform);
                    }

                    // IdInFactory indexes nodes directly; children below come from this CAD's own
                    // database, so the id belongs to this factory.
                    var node = nodes[entityId.IdInFactory];

                    if (node.Invisible && !sceneData.invisible)
                    {
                        Log.Write("VimedTreeNode '" + sceneData.DisplayName + "' 'invisible' flag not setted");
                    }

                    // The flag is only ever set here, never cleared: a node already marked
                    // invisible stays invisible, and the log above reports that mismatch.
                    if (sceneData.invisible)
                        node.Invisible = true;

                    // The IFC attributes stored here are later passed to the nested database by
                    // updateAfterLoadUnload.
                    node.uniqueId = (long)sceneData.unique_id;
                    node.ifcEnumAttrib = sceneData.ifcGuidAttrib;
                    node.ifcEnumFormat = sceneData.ifcGuidFormat;

                    if (node.instanceCadPart != null)
                    {
                        string name = "";
                        string fullname = sceneData.DisplayName;
                        if (!string.IsNullOrEmpty(fullname))
                        {
                            // Only the last backslash-separated segment is shown, e.g. "Site\Level
                            // 1\Wall" becomes "Wall".
                            string[] names = fullname.Split('\\');
                            name = names[names.Length - 1];
                        }
                        node.instanceCadPart.Name = name;

                        Log.Write(FLAG_DEBUG, "name: " + name);

                        Vector3d sceneCenter, sceneExtents;
                        GetSceneCenterAndExtents(node.instanceCadPart, out sceneCenter, out sceneExtents);

                        // A null offset is passed here and setMatrices_d returns the computed
                        // offset; it is cached below, while OffsetNodes later supplies an offset
                        // explicitly.
                        Vector3d offset = node.instanceCadPart.setMatrices_d(cad.model_matrix_d, cad.CombinedMatrix, cad.north_rotation, node_world_transform,
                            sceneCenter, null, sceneData.invisible);

                        Log.Write(FLAG_DEBUG, $"offset: {offset}");

                        // Extents are rotated by the model matrix, then by the instance's
                        // transform, and then made absolute so they stay non-negative under any
                        // rotation; e.g. (2,0,0) turned 180° gives (-2,0,0) and is stored as
                        // (2,0,0).
                        Vector3d rotatedExtents = cad.model_matrix_d.TransformVector(sceneExtents);

                        rotatedExtents = node.instanceCadPart.transform.TransformVector(rotatedExtents);
                        rotatedExtents.Set(Math.Abs(rotatedExtents.x), Math.Abs(rotatedExtents.y), Math.Abs(rotatedExtents.z));

                        // Cache keyed by NodeModel and read by OffsetNodes.
                        nodes_world_transform.Add(node, new SceneBuilder.SceneTransformInfo
                        {
                            transformCadCS = node_world_transform,
                            offsetViewerCS = offset,
                            sceneExtents = rotatedExtents,
                            sceneCenterViewerCS = sceneCenter,
                            invisible = node.Invisible
                        });
                    }
                    else
                        Log.Write(FLAG_DEBUG, "no instanceCadPart");
                }

                foreach (var child in cad.dbc.EntityChildren(entityId))
                    traverseNode(itemSceneDataQuery, child, node_world_transform);
                return;
            }
        }

        /// <summary>
        /// Starts the walk at entity 1, the tree root, with an identity transform; a prepared query
        /// can be passed in to reuse one built in the same transaction.
        /// </summary>
        internal void UpdateNodesTransfrom(SQLite.SQLiteConnection sqlc, SQLite.QueryProxy<ralveto.db.ValueBlob> requestItemSceneData = null)
        {
            requestItemSceneData = requestItemSceneData ?? GetSceneDataQueryProxy(sqlc);
            traverseNode(requestItemSceneData, new EntityID(EntitiesFactoryId, 1), Transform_d.CreateIdentity());
        }

        /// <summary>
        /// Finds the attribute row for scene node data and builds a parametrized query over value
        /// blobs; With(id) later selects one entity's row. First throws if the attribute row is
        /// absent.
        /// </summary>
        SQLite.QueryProxy<ralveto.db.ValueBlob> GetSceneDataQueryProxy(SQLite.SQLiteConnection sqlc)
        {
            var attrib = sqlc.Table<ralveto.db.Attrib>().First(row =>
                           row.category_name == ralveto.db.EntityAttributes.EvvirelSceneNodeDataAttrib.category_name &&
                           row.name == ralveto.db.EntityAttributes.EvvirelSceneNodeDataAttrib.name);

            var request_value_blob = cad.dbc.makeRequestValueBlob(attrib);
            return sqlc.QueryWith<ralveto.db.ValueBlob>(request_value_blob);
        }

        /// <summary>
        /// Same lookup as above for the scene id attribute, read as strings instead of blobs.
        /// </summary>
        SQLite.QueryProxy<ralveto.db.ValueString> GetSceneUidQueryProxy(SQLite.SQLiteConnection sqlc)
        {
            var attrib = sqlc.Table<ralveto.db.Attrib>().First(row =>
                           row.category_name == ralveto.db.EntityAttributes.EvvirelSceneIdAttrib.category_name &&
                           row.name == ralveto.db.EntityAttributes.EvvirelSceneIdAttrib.name);

            var request_value_blob = cad.dbc.makeRequestValueBlob(attrib);
            return sqlc.QueryWith<ralveto.db.ValueString>(request_value_blob);
        }

        /// <summary>
        /// Registers this factory, builds all nodes, their parts and instances, transforms and
        /// visibility in one transaction, and returns whether it succeeded. On failure it removes
        /// itself from the tree model's lists again. The registration order matters: this factory's
        /// index is the list count at the moment it is added, and nested slots are reserved after
        /// it.
        /// </summary>
        public bool Init(SceneBuilder THIS, TreeModelScene treeModel, Cad cad)
        {
            this.THIS = THIS;
            this.treeModel = treeModel;
            this.cad = cad;
            cad_hash_uuid = (int)vim.Hash.Int(cad.prj_cad.UUID, 0);

            cad.model = this;
            // The index passed is the count before the Add below, so it equals this factory's
            // position in the list; the owner is EntityID.Empty because this is a top-level
            // factory.
            cad.dbc.InitEntitiesFactory(treeModel.entitiesFactories.Count, EntityID.Empty);
            cad.dbc.userCancelState = treeModel.userCancelState;
            treeModel.entitiesFactories.Add(this);
            treeModel.items.Add(this);
            // Node array and selection bitset share the size of the selection states, so every
            // hierarchy id must be below that count.
            nodes = new NodeModel[cad.dbc.IsSelectedStates.Count];
            IsSelectedHeadStates = new ArrayStates(cad.dbc.IsSelectedStates.Count);

            var try_result = cad.dbc.try_transaction(sqlc =>
            {
                var sceneUIDRow = GetSceneUidQueryProxy(sqlc);
                var itemSceneDataCoreRow = GetSceneDataQueryProxy(sqlc);

                var host_info_row = cad.dbc.GetValue(new EntityID(cad.dbc.EntitiesFactoryId, 1), ralveto.db.EntityAttributes.EvvirelHostAppIdAttrib);
                if (host_info_row != null)
                    cad_HostAppId = host_info_row.Long;

                foreach (var hierarhyRow in sqlc.Table<ralveto.db.Hierarhy>())
                {
                    var node = new NodeModel
                    {
                        cadModel = this,
                        id = hierarhyRow.id,
                        right_id = hierarhyRow.right,
                        parent_id = hierarhyRow.parent
                    };
                    // Slot 0 is never checked below; every id from 1 up to the array length must
                    // be filled.
                    nodes[hierarhyRow.id] = node;
                    // Root rows (parent 0) get no scene part; they trigger the user and CAD matrix
                    // update for entity 1 instead.
                    if (hierarhyRow.parent != 0)
                    {
                        // A node gets a part only if it has both a non-empty scene uid and a scene
                        // data blob.
                        var uid_row = sceneUIDRow.With(hierarhyRow.id).FirstOrDefault();
                        if (uid_row != null && !string.IsNullOrEmpty(uid_row.value))
                        {
                            var scene_part_uid = uid_row.value;
                            var node_scene_data_row = itemSceneDataCoreRow.With(hierarhyRow.id).FirstOrDefault();
                            if (node_scene_data_row?.value != null)
                            {
                                //Scene
                                CadPart cad_scene = null;

                                var s = THIS.project.Prj5_GetCadPart(scene_part_uid);
                                if (s?.scene_definition != null)
                                {
                                    var scene_full_path = s.scene_definition.FullLocalPathByIndex(0);
                                    if (!string.IsNullOrEmpty(scene_full_path))
                                    {
                                        vim.FolderStorage3 storage = null;
                                        // Open failures are logged and treated as no storage,
                                        // which leaves cad_scene null.
                                        try
                                        {
                                            storage = vim.FolderStorage3.Open(scene_full_path);
                                        }
                                        catch (Exception e3)
                                        {
                                            Log.Write(e3.ToString());
                                        }

                                        if (storage != null)
                                        {
                                            // A point-cloud description with a non-zero content
                                            // hash selects the point-cloud part; anything else is
                                            // loaded as a regular part.
                                            if (storage.scene3Def.point_cloud_js != null && storage.scene3Def.point_cloud_js.content_hash != 0)
                                            {
                                                cad_scene = new CadPartPointCloud(cad, s, storage);
                                                cad.cadParts.Add(cad_scene);
                                            }
                                            else
                                            {
                                                cad_scene = new CadPartRegular(cad, s, storage);
                                                cad.cadParts.Add(cad_scene);
                                            }
                                        }
                                    }
                                }

                                SceneBuilder.InstanceCadPart instance_scene = null;

                                switch (cad_scene)
                                {
                                    // The index is the current count of THIS.instanceCadParts,
                                    // which is the position the instance takes when it is added
                                    // below.
                                    case CadPartRegular cpr: instance_scene = new InstanceCadPartRegular(cpr, THIS.instanceCadParts.Count); break;
                                    case CadPartPointCloud cpr: instance_scene = new InstanceCadPartPointCloud(cpr, THIS.instanceCadParts.Count); break;
                                }

                                // A leaf node (id equal to right_id) with no loadable part still
                                // gets an invisible placeholder instance, so it keeps a slot and a
                                // factory id.
                                if (instance_scene == null
                                    && node.id == node.right_id) //недорисованный фрейм
                                {
                                    instance_scene = new InstanceCadPart() { Invisible = true, index = THIS.instanceCadParts.Count };
                                }

                                if (instance_scene != null)
                                {
                                    cad.instanceCadParts.Add(instance_scene);
                                    THIS.instanceCadParts.Add(instance_scene);
                                    instance_scene.entityID = new EntityID(EntitiesFactoryId, node.id);
                                    node.instanceCadPart = instance_scene;

                                    // Reserves a slot: e.g. with 3 factories registered the node
                                    // gets id 3, and slot 3 holds null until updateAfterLoadUnload
                                    // fills it.
                                    node.EntitiesFactoryId = treeModel.entitiesFactories.Count;
                                    treeModel.entitiesFactories.Add(null); //чтобы выдерживать соответствить
                                    //entitiesFactories.index == 'фабрика созданныех объектов'
                                }
                            }
                        }
                    }
                    else
                    {
                        cad.UpdateUserAndCadMatrix(new EntityID(EntitiesFactoryId, 1));
                    }
                }
                // Any gap in ids 1..Length-1 fails the transaction with FAILED_BADFORMAT, so the
                // loops below index nodes without null checks.
                for (int node_index = 1; node_index < nodes.Length; node_index++)
                {
                    var node = nodes[node_index];
                    if (node == null)
                    {
                        Log.Write("Cad " + cad.Name + " contains empty nodes - ignored");
                        return new ResultInfo(Result.FAILED_BADFORMAT);
                    }
                }
                bool unusedFlag = false;
                // The model matrix and north rotation must be built before the walk, because
                // traverseNode reads cad.model_matrix_d.
                cad.model_matrix_d = vim.CoordinateSystem.BuildTransform(cad.prj_cad.link.coordinate_system, out cad.north_rotation, out unusedFlag, false);
                UpdateNodesTransfrom(sqlc, itemSceneDataCoreRow);

                //empty geometry nodes handling
                bool test_set_invisible = false;
                // Quick scan: the propagation below runs only if at least one node is invisible.
                for (int n = 1; n < nodes.Length; n++)
                {
                    if (nodes[n].Invisible)
                    {
                        test_set_invisible = true;
                        break;
                    }
                }

                if (test_set_invisible)
                {
                    // Downward pass: an invisible node hides its whole subtree id+1..right_id, and
                    // the scan resumes after it; e.g. node 4 with right_id 7 hides 5, 6 and 7, and
                    // node 8 is checked next.
                    for (int node_index = 1; node_index < nodes.Length;)
                    {
                        var node = nodes[node_index];
                        if (node.Invisible)
                        {
                            ++node_index;
                            for (; node_index <= node.right_id && node_index < nodes.Length; ++node_index)
                            {
                                nodes[node_index].Invisible = true;
                            }
                        }
                        else
                            ++node_index;
                    }
                    //расширяем вверх до фрейма

                    ArrayStates result = new ArrayStates(cad.dbc.IsSelectedStates.Count);

                    // Marks each invisible node's bit to seed the upward pass.
                    for (int node_index = 1; node_index < nodes.Length; ++node_index)
                    {
                        if (nodes[node_index].Invisible)
                        {
                            result.Set(node_index, true);
                        }
                    }
                    // Upward pass from the highest set bit. If bit bi is its parent's first child
                    // (bi == parent + 1) and has no geometry, and every bit from parent+1 through
                    // the parent's right_id is set, the parent is marked and checked next, so
                    // hiding climbs while whole subtrees are hidden. Otherwise the scan moves to
                    // the next lower set bit. Example: parent 3 with right_id 5, bits 4 and 5 set,
                    // and node 4 without geometry, so bit 3 is set.
                    for (int bi = result.PreviousSetBit(result.Count); bi > 0;)
                    {
                        var p_bi = cad.dbc.ParentId(bi);
                        if (p_bi > 0 && bi - p_bi == 1 && !nodes[bi].HasGeometry)
                        {
                            var right_bi = cad.dbc.RightId(p_bi);

                            bool bset = result.AllAreSet(p_bi + 1, right_bi + 1);
                            if (bset)
                            {
                                result.Set(p_bi, true);
                                bi = p_bi;
                                continue;
                            }
                        }
                        bi = result.PreviousSetBit(bi - 1);
                    }
                    // After inversion the bits mean visible; bit 0 is cleared, the root (1) is
                    // forced visible, and node flags are rewritten from the bitset.
                    result.Invert();
                    result.Set(0, false);
                    result.Set(1, true);
                    for (int bi = 1; bi < nodes.Length; ++bi)
                    {
                        nodes[bi].Invisible = result.IsSet(bi) == false;
                    }

                    cad.dbc.IsVisibleStates = result;
                }

                return ResultInfo.Ok;
            });

            // Only non-zero unique ids are mapped to their node; when the same id appears again,
            // the first node registered keeps it.
            if (try_result.IsOk)
            {
                for (int n = 1; n < nodes.Length; n++)
                {
                    var node = nodes[n];
                    if (node.uniqueId != 0 && !treeModel.mapSceneBindUniqueId2Head.ContainsKey(node.uniqueId))
                        treeModel.mapSceneBindUniqueId2Head.Add(node.uniqueId, new EntityID(EntitiesFactoryId, node.id));
                }
            }
            else
            {
                // Undoes the list registration made at the start of Init.
                treeModel.entitiesFactories.Remove(this);
                treeModel.items.Remove(this);
            }

            return try_result.IsOk;
        }

        /// <summary>
        /// Lists the children of `entity`, which must be set before enumerating. An invisible node
        /// yields nothing. Otherwise it first yields the nested part's roots when the part's
        /// properties are accessible, then the visible direct children, found by scanning
        /// id+1..right_id for parent_id == id.
        /// </summary>
        class EntitiesEnumerator : IEnumerable<EntityID>
        {
            EntitiesFactoryCad THIS;
            public EntityID entity;

            public EntitiesEnumerator(EntitiesFactoryCad THIS)
            {
                this.THIS = THIS;
            }

            public IEnumerator<EntityID> GetEnumerator()
            {
                NodeModel root = THIS.nodes[entity.IdInFactory];

                if (root.Invisible)
                    yield break;

                if (root != null && root.instanceCadPart != null && root.instanceCadPart.AccessibleProps)
                    foreach (var node_id in root.roots)
                        yield return node_id;

                for (int n = root.id + 1; n <= root.right_id; ++n)
                    if (THIS.nodes[n].parent_id == root.id && THIS.nodes[n].Visible)
                        yield return new EntityID(THIS.EntitiesFactoryId, n);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        /// <summary>
        /// Yields the nested part's roots that are selected or have a selected descendant, then
        /// this CAD's children in the same state as reported by its database; visibility is not
        /// checked here.
        /// </summary>
        class EntitiesSelectedEnumerator : IEnumerable<EntityID>
        {
            EntitiesFactoryCad THIS;
            public EntityID entity;

            public EntitiesSelectedEnumerator(EntitiesFactoryCad THIS)
            {
                this.THIS = THIS;
            }

            public IEnumerator<EntityID> GetEnumerator()
            {
                NodeModel root = THIS.nodes[entity.IdInFactory];

                if (root != null && root.instanceCadPart != null && root.instanceCadPart.AccessibleProps)
                {
                    foreach (var node_id in root.roots)
                        if (root.instanceCadPart.dbc.EntityGetIsSelected(node_id) || root.instanceCadPart.dbc.EntityIsAnyChildsSelected(node_id))
                            yield return node_id;
                }

                foreach (var e in THIS.cad.dbc.EntityChildrenIsSelectedOrIsAnyChildsSelected(entity))
                    yield return e;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }

    /// <summary>
    /// Bind3D adapter that forwards lookups between permanent part ids, entity ids and transforms
    /// to the owning SceneBuilder's treeModelSceneImpl.
    /// </summary>
    private class ViewerBind3D : Bind3D
    {
        readonly SceneBuilder THIS;
        public override bool Find(PermanentInstanceCadPartId permanentId, out ralveto.Project.Props5.EntityID entityId)
        {
            return THIS.treeModelSceneImpl.Find(permanentId, out entityId);
        }

        public override bool Find(ralveto.Project.Props5.EntityID entityId, out PermanentInstanceCadPartId permanentId)
        {
            return THIS.treeModelSceneImpl.Find(entityId, out permanentId);
        }

        public override long GetCadHostAppId(ralveto.Project.Props5.EntityID entityId)
        {
            return THIS.treeModelSceneImpl.GetCadHostAppId(entityId);
        }

        /// <summary>
        /// Возвращает матрицу трансформации объекта СП (part) в единую систему координат сцены (и сторонних объектов, вроде Markup), для преобразования Xform->CoordinateSystem.
        /// Возвращает матрицу преобразования из локальной для узла системы координат CAD-модели в измеренную в [метрах] единую систему (viewer) для загрузки в Unity 
        /// и отрисовки движком вместе с прочими объектами сцены (обычно это координаты BIM-модели).
        /// </summary>
        public override bool GetTransform(Props5.EntityID instanceCadPartEntityId, out Transform_d transformWorldToViewer, bool virt)
        {
            return THIS.treeModelSceneImpl.GetInstanceCadPartTransform(instanceCadPartEntityId, out transformWorldToViewer, virt);
        }

        public override bool GetTransform(PermanentInstanceCadPartId permanentId, out Transform_d transformLocalToWorld, bool virt)
        {
            // An unknown permanent id yields the identity transform and false.
            if (Find(permanentId, out var instanceCadPartEntityId))
            {
                return THIS.treeModelSceneImpl.GetInstanceCadPartTransform(instanceCadPartEntityId, out transformLocalToWorld, virt);
            }
            transformLocalToWorld = Transform_d.CreateIdentity();
            return false;
        }

        public override bool GetUserTransform(PermanentInstanceCadPartId permanentId, out Transform_d transformLocalToWorld, bool virt)
        {
            // Same lookup as above, but returns the user transform of the instance.
            if (Find(permanentId, out var instanceCadPartEntityId))
            {
                return THIS.treeModelSceneImpl.GetInstanceCadPartUserTransform(instanceCadPartEntityId, out transformLocalToWorld, virt);
            }
            transformLocalToWorld = Transform_d.CreateIdentity();
            return false;
        }

        /// <summary>
        /// projectOffset is assigned to a base class member.
        /// </summary>
        public ViewerBind3D(SceneBuilder THIS, Transform_d projectOffset)
        {
            this.THIS = THIS;
            this.projectOffset = projectOffset;
        }
    }

    /// <summary>
    /// Обёртка над CadPart
    /// </summary>
    private partial class CadPart
    {
        /// <summary>
        /// Owning CAD model, the project's part record, the opened storage and its scene
        /// definition.
        /// </summary>
        public Cad cad;
        public ralveto.Project.CadPart prj_cad_part;
        public vim.FolderStorage3 storage;
        public vim.Scene3Def sceneDef;
        
        public bool Loaded { get; protected set; }
        public bool ErrorLoad { get; protected set; }
        /// <summary>
        /// Drawing is possible exactly when the part is loaded.
        /// </summary>
        public bool AccessibleDraw { get { return Loaded; } }
        public int useCounter { get; private set; }

        public MemUsage memUsage;
        public TextureMem[] textures;
        public MaterialMem[] materials;
        public Fragment[] fragments;

        /// <summary>
        /// Returns null when there is no definition or blob list, or when the index is out of
        /// range.
        /// </summary>
        public string getBlobPath(int index)
        {
            if (sceneDef == null || index < 0 || sceneDef.blobs == null || index >= sceneDef.blobs.Count)
                return null;
            return sceneDef.blobs[index].path;
        }

        /// <summary>
        /// Cache of resolved file names, one per blob index.
        /// </summary>
        string[] entryFullFileName;
        public string getEntryFullFileName(int index)
        {
            // The bounds checked are those of the cache array.
            if (index < 0 || index >= entryFullFileName.Length)
                return null;
            // Each name is resolved through the storage on first request and cached for later
            // calls.
            if (entryFullFileName[index] == null)
                entryFullFileName[index] = storage.EntryFullFileName(getBlobPath(index));
            return entryFullFileName[index];
        }
    }
}

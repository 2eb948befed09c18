/*
 * Answers geometry, identity and attribute queries for the scene's tree model, and applies model
 * transform changes and visual-operation merges. An entity id is resolved to a factory through
 * TryGetFactory or by index into entitiesFactories, and a CAD factory is routed to its cad.dbc, so
 * attribute writes, deletes and unit-transform reads all end up on one DBConnection. Box queries
 * over several entities borrow the shared IsSelectedStates flags: they save them, mark the
 * requested entities, let every CAD link in items add the boxes of marked objects, and restore
 * them on every return path. Attribute changes bump UserPropValuesModifyCounter, and
 * SetUnitTransform writes the serialized transform through the same attribute path before it
 * rebuilds the CAD matrices and node transforms.
 */
using amazon.lib;
using aux;
using iGUI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using vim;
using static vim.Marker;
using unvim = vim;
using static SceneBuilder;
using Debug = UnityEngine.Debug;
using Vector3 = UnityEngine.Vector3;


public sealed partial class SceneBuilder {
    partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback {

        /// <summary>
        /// Returns the world box of one entity. A CAD factory answers directly. A DBConnection
        /// answers only when its owner is a drawable regular instance, by merging the boxes of the
        /// objects mapped to the marked entities. Every other case, including an empty id, an
        /// unknown factory or a hidden instance, falls through to the whole-scene box and returns
        /// true.
        /// </summary>
        public bool GetAABB(EntityID entityId, out Vector3 aabbMin, out Vector3 aabbMax) {
            Wait();

            if (!entityId.IsEmpty) {
                var ief = TryGetFactory(entityId);
                if (ief != null) {
                    if (ief is EntitiesFactoryCad efc_cad) {
                        return efc_cad.GetAABB(entityId, out aabbMin, out aabbMax);
                    } else if (ief is DBConnection dbc) {
                        if (dbc.ownerObject is InstanceCadPartRegular instanceCadPart && instanceCadPart.AccessibleDraw) {
                            // The state array is borrowed from the pool, marked at this entity's
                            // index and passed to MakeBelow before the loop tests each object's
                            // entity against it. It must go back to the pool once the loop ends.
                            var states = dbc.poolArrayStates.Get();
                            states.Set(entityId.IdInFactory, true);
                            dbc.MakeBelow(states, false);

                            var aabbExist = false;
                            var aabbMinAll = default(Vector3);
                            var aabbMaxAll = default(Vector3);
                            var quantBvh = instanceCadPart.cadPart.tree;

                            // Walks every object index of the part; an object counts when the
                            // entity it maps to is marked, and when its BVH node is known
                            // (tree_index >= 0). Objects without a node add nothing.
                            var objToEntLength = dbc.objectToEntityMap.Length;
                            for (int i = 0; i < objToEntLength; ++i) {
                                if (states.IsSet(dbc.objectToEntityMap[i])) {
                                    var objectMem = instanceCadPart.cadPart.getObject(i);
                                    if (objectMem.tree_index >= 0) {
                                        var node = quantBvh.m_quantizedContiguousNodes[objectMem.tree_index];
                                        // Node bounds are stored quantized in the part's tree and
                                        // must be unquantized before they are compared or merged.
                                        var aabbMinOne = quantBvh.unQuantize(ref node.aabbMin);
                                        var aabbMaxOne = quantBvh.unQuantize(ref node.aabbMax);

                                        // The first box found seeds the result and later ones
                                        // widen it, e.g. (0,0,0)-(1,1,1) and (2,-1,0)-(3,0,1) give
                                        // (0,-1,0)-(3,1,1).
                                        if (aabbExist) {
                                            aabbMinAll = Vector3.Min(aabbMinAll, aabbMinOne);
                                            aabbMaxAll = Vector3.Max(aabbMaxAll, aabbMaxOne);
                                        } else {
                                            aabbExist = true;
                                            aabbMinAll = aabbMinOne;
                                            aabbMaxAll = aabbMaxOne;
                                        }
                                    }
                                }
                            }

                            dbc.poolArrayStates.Put(states);

                            aabbMinAll = Vector3.Min(aabbMinAll, aabbMaxAll);
                            aabbMaxAll = Vector3.Max(aabbMinAll, aabbMaxAll);

                            // The merged box is in the part's local space and is carried into the
                            // scene by the instance matrix. When no object matched, a zero box is
                            // transformed but false is returned.
                            var b = EntitiesFactoryCad.TransformMinMax(aabbMinAll, aabbMaxAll, instanceCadPart.matrix);
                            aabbMin = b.min;
                            aabbMax = b.max;
                            return aabbExist;
                        }
                    }
                }
            }

            // Fallback for everything not resolved above: the box of all scene objects, reported
            // as found.
            THIS.GetAaBbObjects(out aabbMin, out aabbMax);
            return true;
        }

        /// <summary>
        /// Any empty id in the list short-circuits to the whole-scene box. Ids whose factory is not
        /// found are skipped without error.
        /// </summary>
        public bool GetAABB(List<EntityID> entities, out Vector3 aabbMin, out Vector3 aabbMax) {
            Wait();
            aabbMin = aabbMax = default;

            // The selection flags are reused as a marker for GetAABBList, so the user's current
            // selection is saved here and must be restored before each return.
            SaveIsSelectedStates();

            foreach (var ii in entities) {
                if (ii.IsEmpty) {
                    THIS.GetAaBbObjects(out aabbMin, out aabbMax);
                    RestoreIsSelectedStates();
                    return true;
                }

                var ief = TryGetFactory(ii);
                if (ief != null) {
                    if (ief is EntitiesFactoryCad efc_cad) {
                        efc_cad.cad.dbc.IsSelectedStates.Set(ii.IdInFactory, true);
                    } else if (ief is DBConnection dbc) {
                        dbc.IsSelectedStates.Set(ii.IdInFactory, true);
                    }
                }
            }

            // The flag starts true and is passed by ref to every CAD link, so the result is true
            // only if some link has cleared it by contributing a box.
            var aabbNotExist = true;

            foreach (var cadLink in items) {
                cadLink.GetAABBList(ref aabbNotExist, ref aabbMin, ref aabbMax);
            }

            RestoreIsSelectedStates();

            return aabbNotExist == false;
        }

        /// <summary>
        /// A point-cloud clash has no entity geometry, so its box is a cube of
        /// PCloudSectionHalfSizeBox around the clash centre; e.g. centre (10,0,0) with half size h
        /// gives (10-h,-h,-h)-(10+h,h,h). Other clashes use the entity box.
        /// </summary>
        public bool GetAABB(ClashV70Item clashV70Item, out Vector3 aabbMin, out Vector3 aabbMax) {
            if (IsPCloud(clashV70Item.Entity)) {
                var halfSize = new Vector3(PCloudSectionHalfSizeBox, PCloudSectionHalfSizeBox, PCloudSectionHalfSizeBox);
                aabbMin = clashV70Item.Center - halfSize;
                aabbMax = clashV70Item.Center + halfSize;
                return true;
            } else {
                return GetAABB(clashV70Item.Entity, out aabbMin, out aabbMax);
            }
        }

        /// <summary>
        /// Point-cloud clashes are merged straight into aabbMin/aabbMax, and other clashes only
        /// mark their entities. Because the same aabbEmpty flag and box are then handed to
        /// GetAABBList, the result covers both kinds together.
        /// </summary>
        public bool GetAABB(List<ClashV70Item> clashV70Items, out Vector3 aabbMin, out Vector3 aabbMax) {
            Wait();
            var aabbEmpty = true;
            aabbMin = aabbMax = default;

            SaveIsSelectedStates();

            foreach (var clash in clashV70Items) {
                if (clash.Entity.IsEmpty) {
                    THIS.GetAaBbObjects(out aabbMin, out aabbMax);
                    RestoreIsSelectedStates();
                    return true;
                }

                if (IsPCloud(clash.Entity)) {
                    var halfSize = new Vector3(PCloudSectionHalfSizeBox, PCloudSectionHalfSizeBox, PCloudSectionHalfSizeBox);
                    var clashMin = clash.Center - halfSize;
                    var clashMax = clash.Center + halfSize;
                    if (aabbEmpty) {
                        aabbMin = clashMin;
                        aabbMax = clashMax;
                        aabbEmpty = false;
                    } else {
                        aabbMin = Vector3.Min(aabbMin, clashMin);
                        aabbMax = Vector3.Max(aabbMax, clashMax);
                    }


                } else {
                    var ief = TryGetFactory(clash.Entity);
                    if (ief != null) {
                        if (ief is EntitiesFactoryCad efc_cad) {
                            efc_cad.cad.dbc.IsSelectedStates.Set(clash.Entity.IdInFactory, true);
                        } else if (ief is DBConnection dbc) {
                            dbc.IsSelectedStates.Set(clash.Entity.IdInFactory, true);
                        }
                    }
                }
            }

            foreach (var cadLink in items) {
                cadLink.GetAABBList(ref aabbEmpty, ref aabbMin, ref aabbMax);
            }

            RestoreIsSelectedStates();

            return aabbEmpty == false;
        }

        /// <summary>
        /// Wraps a raw entity index of dbc in an EntityID (third part 0) and lets SelectionResolver
        /// choose the ancestor matching the selection type.
        /// </summary>
        EntityID resolveParentEntityId(int entityId, DBConnection dbc, SelectionResolver.SelectionResolutionType selectionType) {
            var EntityId = new EntityID(dbc.EntitiesFactoryId, entityId, 0);
            return SelectionResolver.ResolveParentOfSelectedEntity(selectionType, EntityId, dbc);
        }

        /// <summary>
        /// Only rendered objects resolve. When the first accessor is valid, its object index is
        /// mapped to an entity through objectToEntityMap, with a bounds check on the index, and
        /// then raised to the parent; otherwise a valid second accessor gives the instance's own
        /// entity. Anything else returns EntityID.Empty.
        /// </summary>
        public EntityID EntityIDbyObj(Obj obj, SelectionResolver.SelectionResolutionType selectionType) {

            if (obj is ObjRender objr) {
                THIS.GetObjAccess(objr.ObjId, out var access, out var access2);
                if (access.IsValid) {
                    var dbc = access.instanceCadPart.dbc;
                    if (dbc != null && access.indxObj < dbc.objectToEntityMap.Length) {
                        var entityId = dbc.objectToEntityMap[access.indxObj];
                        return resolveParentEntityId(entityId, dbc, selectionType);
                    }

                } else if (access2.IsValid) {
                    return access2.instanceCadPart.entityID;
                }
            }

            return EntityID.Empty;
        }

        /// <summary>
        /// Finds every object of the same instance that maps to the same entity; e.g. a map [5,7,5]
        /// and object index 2 give entity 5 and objects 0 and 2. An object that cannot be resolved
        /// returns a one-item list holding the input.
        /// </summary>
        public List<Obj> GetAllObjsOfSameEntity(Obj obj) {
            if (obj is ObjRender objr) {
                THIS.GetObjAccess(objr.ObjId, out var access, out var access2);
                if (access.IsValid) {
                    var dbc = access.instanceCadPart.dbc;
                    if (dbc != null && access.indxObj < dbc.objectToEntityMap.Length) {
                        var entityId = dbc.objectToEntityMap[access.indxObj];
                        var res = new List<Obj>();

                        var objToEntLength = dbc.objectToEntityMap.Length;
                        for (int i = 0; i < objToEntLength; ++i) {
                            if (dbc.objectToEntityMap[i] == entityId)
                                res.Add(new ObjRender(new ObjID(access.instanceCadPart.index, i)));
                        }
                        return res;
                    }
                }
            }
            return new List<Obj>() { obj };
        }

        /// <summary>
        /// смена значения атрибута
        /// </summary>
        public ResultInfo InsertOrReplace(EntityID entity, UserAttrib userAttrib, Value value) {
            // A CAD factory stores attributes in its cad.dbc, while a DBConnection factory is the
            // store itself; any other factory, or none, leaves dbc null and yields
            // ERROR_INVALID_PARAMS.
            DBConnection dbc = null;
            var ief = TryGetFactory(entity);
            if (ief != null) {
                if (ief is EntitiesFactoryCad efc_cad) {
                    dbc = efc_cad.cad.dbc;
                } else if (ief is DBConnection _dbc) {
                    dbc = _dbc;
                }
            }

            if (dbc != null) {
                // The counter is bumped before the write, so it also advances when the write
                // returns an error.
                UserPropValuesModifyCounter++;
                return dbc.InsertOrReplace(new List<int> { entity.IdInFactory }, userAttrib, value);
            }
            return new ResultInfo(Result.ERROR_INVALID_PARAMS);
        }


        /// <summary>
        /// Same resolution as the single InsertOrReplace, calling Delete with a one-item index
        /// list.
        /// </summary>
        public ResultInfo Delete(EntityID entity, UserAttrib userAttrib) {
            DBConnection dbc = null;
            var ief = TryGetFactory(entity);
            if (ief != null) {
                if (ief is EntitiesFactoryCad efc_cad) {
                    dbc = efc_cad.cad.dbc;
                } else if (ief is DBConnection _dbc) {
                    dbc = _dbc;
                }
            }
            if (dbc != null) {
                UserPropValuesModifyCounter++;
                return dbc.Delete(new List<int> { entity.IdInFactory }, userAttrib);
            }
            return new ResultInfo(Result.ERROR_INVALID_PARAMS);
        }


        /// <summary>
        /// Groups entity indexes by factory id for batched writes, e.g. (1,4),(2,9),(1,6),(0,3)
        /// give {1:[4,6], 2:[9]}. Id 0 is rejected because slot 0 is the null placeholder, ids past
        /// the list end are dropped, and duplicate indexes are kept.
        /// </summary>
        Dictionary<int, List<int>> entitiesToFactoryMap(List<EntityID> entities) {
            var dict = new Dictionary<int, List<int>>();
            foreach (var entityID in entities) {
                if (entityID.FactoryId > 0 && entityID.FactoryId < entitiesFactories.Count) {
                    if (!dict.TryGetValue(entityID.FactoryId, out var list)) {
                        list = new List<int>();
                        dict[entityID.FactoryId] = list;
                    }
                    list.Add(entityID.IdInFactory);
                }
            }
            return dict;
        }

        /// <summary>
        /// смены значений атрибутов
        /// </summary>
        /// <param name="entities">Список идентификаторов</param>
        /// <param name="userAttrib">ассоциированный атрибут</param>
        /// <param name="value">новое значение</param>
        public ResultInfo InsertOrReplace(List<EntityID> entities, UserAttrib userAttrib, Value value) {
            // Writes one batch per factory. The first failing batch is returned at once, leaving
            // earlier factories already changed and the counter untouched; null slots and
            // factories of other types are skipped.
            var dict = entitiesToFactoryMap(entities);
            foreach (var kvp in dict) {
                var list = kvp.Value;
                var ief = entitiesFactories[kvp.Key];
                DBConnection dbc = null;

                if (ief != null) {
                    if (ief is EntitiesFactoryCad efc_cad) {
                        dbc = efc_cad.cad.dbc;
                    } else if (ief is DBConnection _dbc) {
                        dbc = _dbc;
                    } else {
                        continue;
                    }

                    var resInfo = dbc.InsertOrReplace(list, userAttrib, value);
                    if (!resInfo.IsOk) {
                        return resInfo;
                    }
                }
            }

            // Bumped once for the whole call, even when the list was empty or nothing was written.
            UserPropValuesModifyCounter++;
            return ResultInfo.Ok;
        }


        /// <summary>
        /// Mirrors the batched InsertOrReplace: one Delete per factory, stopping at the first
        /// failure, and one counter bump on success.
        /// </summary>
        public ResultInfo Delete(List<EntityID> entities, UserAttrib userAttrib) {
            var dict = entitiesToFactoryMap(entities);
            foreach (var kvp in dict) {
                var list = kvp.Value;
                var ief = entitiesFactories[kvp.Key];
                DBConnection dbc = null;

                if (ief != null) {
                    if (ief is EntitiesFactoryCad efc_cad) {
                        dbc = efc_cad.cad.dbc;
                    } else if (ief is DBConnection _dbc) {
                        dbc = _dbc;
                    } else {
                        continue;
                    }

                    var resInfo = dbc.Delete(list, userAttrib);
                    if (!resInfo.IsOk) {
                        return resInfo;
                    }
                }
            }

            UserPropValuesModifyCounter++;
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Concatenates the main and the custom positioning lists. When both are empty it returns
        /// null rather than an empty list.
        /// </summary>
        List<Positioning> GetPositionings(DBConnection dbc, EntityID entity) {
            var mainList = GetPositioningsFromDB(dbc, entity, EntityAttributes.EvvirelPositioningAttrib);
            var customList = GetPositioningsFromDB(dbc, entity, EntityAttributes.EvvirelCustomPositioningAttrib);
            var summaryList = mainList.Concat(customList).ToList();

            if (!summaryList.Any()) {
                return null; // Backward compatible
            }
            return summaryList;
        }

        /// <summary>
        /// Both attributes are checked against the value type of the main positioning attribute. A
        /// missing value or another type is logged and yields an empty sequence.
        /// </summary>
        private static IEnumerable<Positioning> GetPositioningsFromDB(DBConnection dbc, EntityID entity, Attrib attrib) {
            var representBlob = dbc.GetValue(entity, attrib);
            if (representBlob is not null) {
                if (representBlob.Type == EntityAttributes.EvvirelPositioningAttrib.value_type_enum) {
                    var bytes = representBlob.Blob;
                    var positionings = Positionings.Deserialize(bytes);
                    return positionings.list;
                }
            }
            Log.Write("positioningBlob.Type != AttribBase.ValueType.Binary");
            return Enumerable.Empty<Positioning>();
        }
        /// <summary>
        /// Only a CAD factory with an import record gives data, and a null cad_id becomes "". In
        /// every other case the host id is the default and both strings are empty.
        /// </summary>
        public void GetSourceFileInfo(EntityID entity, out string cadId, out HostApp.Id hostAppId, out string sourceFilePath) {
            if (TryGetFactory(entity) is EntitiesFactoryCad efc) {
                var sourceFile = efc.cad.prj_cad.import_local;
                if (sourceFile != null) {
                    cadId = sourceFile.cad_id ?? "";
                    hostAppId = (HostApp.Id)sourceFile.cad_host_app_id;
                    sourceFilePath = sourceFile.cad_file_path;
                    return;
                }
            }
            hostAppId = default;
            cadId = string.Empty;
            sourceFilePath = string.Empty;
        }

        /// <summary>
        /// Starts from UnitTransform.DefaultValue and overlays the stored blob only when its type
        /// matches, warning otherwise. Positionings are attached in both cases; without a dbc the
        /// plain default is returned with no positionings attached.
        /// </summary>
        public UnitTransform GetUnitTransform(EntityID entity) {
            DBConnection dbc = null;
            var ief = TryGetFactory(entity);
            if (ief != null) {
                if (ief is EntitiesFactoryCad efc_cad) {
                    dbc = efc_cad.cad.dbc;
                } else if (ief is DBConnection _dbc) {
                    dbc = _dbc;
                }
            }
            if (dbc != null) {
                var unitTransform = UnitTransform.DefaultValue;
                var value = dbc.GetValue(entity, EntityAttributes.EvvirelUnitsAndTrasformAttrib);
                if (value != null) {
                    if (value.Type == EntityAttributes.EvvirelUnitsAndTrasformAttrib.value_type_enum) {
                        unitTransform = UnitTransform.Deserialize(value.Blob, ref unitTransform);
                        unitTransform.ValidateOrigin_d();
                    } else {
                        Debug.LogWarning($"GetUnitTransform : invalid value type: {value.Type}");
                    }
                }
                unitTransform.positionings = GetPositionings(dbc, entity);

                return unitTransform;
            }
            Debug.LogWarning("GetUnitTransform : dbc is null");
            return UnitTransform.DefaultValue;

        }

        /// <summary>
        /// The angle is in degrees and converted to radians, e.g. 90 becomes PI/2. The rotation is
        /// placed between translations by -pos and +pos, where pos is the rotation point relative
        /// to Origin, so it turns about that point; the identity is returned when no rotation point
        /// is used.
        /// </summary>
        private static Matrix4 makeRotateAroundPointMatrix(in UnitTransform ut, float ut_rotationAngle) {
            if (!ut.useRotationPoint) {
                return Matrix4.CreateIdentity();
            }

            var rotation = vim.Transform_d.FromAxisAngle(ut.rotationVector.x, ut.rotationVector.y, ut.rotationVector.z, System.Math.PI * ut_rotationAngle / 180);
            var pos = ut.rotationPoint - ut.Origin;
            var tfm = vim.Transform_d.CreateTranslation(pos.x, pos.y, pos.z);
            var tfm_inv = vim.Transform_d.CreateTranslation(-pos.x, -pos.y, -pos.z);

            return tfm_inv.ToMatrix4() * rotation.ToMatrix4() * tfm.ToMatrix4();
        }

        // Перемещает точку вращения так чтобы смещения модели не сказывалось на её положении в глобальных координатах
        private static void RotateAroundPoint2(ref UnitTransform ut, in UnitTransform prev_ut) {
            // The rotation point is moved by the same amount as the origin. Only the change of
            // angle since prev_ut is applied, e.g. 30 now and 10 before rotate by 20, and the new
            // origin is read from that rotation applied to a matrix placed at the origin.
            if (!ut.useRotationPoint) {
                return;
            }
            var prev_origin = ut.Origin;
            ut.rotationPoint += ut.Origin - prev_ut.Origin;

            var ut_rotationAngle = ut.rotationAngle - prev_ut.rotationAngle;
            var pivot = makeRotateAroundPointMatrix(in ut, ut_rotationAngle);

            var transfromPrev = Matrix4.CreateIdentity();
            transfromPrev.SetPosition(prev_origin);

            var transfrom = pivot * transfromPrev;
            ut.Origin = transfrom.GetPosition();
        }

        public ResultInfo SetUnitTransform(EntityID entity, ref UnitTransform unitTransform, in Vector3? rotationPoint, bool fromUndoRedo) {

            // Undo and redo hand in a stored transform, which is written back as is. A fresh edit
            // is first expressed relative to the transform currently saved for the entity.
            if (!fromUndoRedo) {
                var prevUT = SceneProps.Instance.GetUnitTransform(entity);
                if (rotationPoint != null) {
                    var viewerRotPoint = rotationPoint.Value.ToVimVector3d();
                    // The viewer point goes to world space, or stays unchanged when no 3D binding
                    // exists, and then to CAD space through the model matrix or, without one,
                    // through the fixed fallback conversion.
                    var worldRotPoint = Instance?.project?.bind3D?.ConvertViewerToWorld(viewerRotPoint) ?? viewerRotPoint;
                    vim.Vector3d viewerRotPointInCadSpace;
                    if (SceneProps.Instance.GetCadModelMatrix(entity, out var cMatrix)) {
                        viewerRotPointInCadSpace = cMatrix.TransformVector(worldRotPoint);
                    } else {
                        viewerRotPointInCadSpace = vim.Vector3d.ConvertToNavis(worldRotPoint);
                    }
                    unitTransform.useRotationPoint = true;
                    unitTransform.rotationPoint = viewerRotPointInCadSpace;

                    RotateAroundPoint2(ref unitTransform, in prevUT);
                } else {
                    // Without a pivot, the old rotation point is moved along with the origin and
                    // switched off.
                    unitTransform.rotationPoint += unitTransform.Origin - prevUT.Origin;
                    unitTransform.useRotationPoint = false;
                }
            }

            unitTransform.Validate();

            // The transform is saved like any user attribute, so this also bumps
            // UserPropValuesModifyCounter.
            var b = InsertOrReplace(new List<EntityID> { entity }, EntityAttributes.EvvirelUnitsAndTrasformAttrib
                , new Value(AttribBase.ValueType.Binary, UnitTransform.SerializeToBytes(unitTransform)));
            if (b.IsOk) {
                // Only a CAD factory has matrices to rebuild. Node transforms of every CAD link
                // are refreshed in their own transactions; a failure is only logged and does not
                // change the returned result.
                if (entitiesFactories[entity.FactoryId] is EntitiesFactoryCad efc_cad) {
                    efc_cad.cad.prj_cad.UpdateUserMatrix(unitTransform);
                    efc_cad.cad.prj_cad.UpdateCadMatrix(unitTransform);

                    foreach (var ef in items) {
                        var res = ef.cad.dbc.try_transaction(sqlc => { ef.UpdateNodesTransfrom(sqlc); return ResultInfo.Ok; });
                        if (!res.IsOk) {
                            Debug.LogWarning($"error at UpdateNodesTransfrom : {res}");
                        }
                    }

                    // Runs after all links are refreshed, so the project offset is derived from
                    // the updated transforms.
                    Instance.UpdateProjectOffset();

                }

            } else {
                Debug.LogWarning($"error at {nameof(SetUnitTransform)} : {b}");
            }
            return b;
        }



        public void updateAfterLoadUnload() {
            foreach (var efcCad in items)
                efcCad.updateAfterLoadUnload();
        }

        /// <summary>
        /// Returns whatever Init reports for the new CAD factory, built against both the scene and
        /// this model.
        /// </summary>
        public bool AddCad(Cad cad) {
            var cadEF = new EntitiesFactoryCad();
            return cadEF.Init(THIS, this, cad);
        }

        /// <summary>
        /// Each CAD link is offset through the transform built from its own link coordinate system.
        /// The timing is logged only when it exceeds 10 ms.
        /// </summary>
        internal void OffsetScenes(vim.Vector3d offset) {
            using (LogStopwatch.New($"TreeModel: apply offset: {offset}", threshold_mS: 10)) {
                foreach (var cadEF in items) {
                    var conState = cadEF.cad.prj_cad.link.coordinate_system;
                    var mtx = vim.CoordinateSystem.BuildTransform(conState, false);
                    cadEF.OffsetNodes(mtx, offset);
                }
            }

        }

        SavedHeadsLoadedStorage savedHeadsLoadedStorage = new SavedHeadsLoadedStorage();
        /// <summary>
        /// CAD link factories that every box query, offset, load update and transform refresh
        /// iterates.
        /// </summary>
        public List<EntitiesFactoryCad> items = new List<EntitiesFactoryCad>();
        public Dictionary<long, EntityID> mapSceneBindUniqueId2Head = new Dictionary<long, EntityID>();
        public Search Search = new Search();
        public DBConnection.UserCancelState userCancelState = new DBConnection.UserCancelState();
        List<EntityID> emptyListEntities = new List<EntityID>();
        /// <summary>
        /// Visual operations applied so far; mergeVisualOperations compares new lists against it.
        /// </summary>
        List<VisualOperation> visualOperations = new List<VisualOperation>();
        int visualOperations_linksLoadUnloadCounter = -1;
        int clashesRevision = -1;
        /// <summary>
        /// Reused by each merge, with prev and cur re-initialised every time.
        /// </summary>
        MergeVO mergeVO = new MergeVO() { equalsContext = new Search.ConditionEqualsContext() };

        /// <summary>
        /// Slot 0 of entitiesFactories is filled with null, so factory ids start at 1 and id 0
        /// never resolves in entitiesToFactoryMap.
        /// </summary>
        public TreeModelScene(SceneBuilder THIS) {
            this.THIS = THIS;
            smartSelection = new SmartSelectionRW();
            entitiesFactories = new List<ralveto.Project.Props5.IEntitiesFactory>();
            entitiesFactories.Add(null);
            Search.DoSectionBoxCondition = doSectionBoxtCondition;
            THIS.project.UserProps.Open(THIS.project, SQLiteIcu.ActionInit, true);
            THIS.project.UpdateViewerBranchChanges();
        }

        bool smartSelectionChanged {
            get => _smartSelectionChanged;
            // Every assignment advances the change counter, and setting true also marks the cached
            // selection count invalid.
            set {
                _smartSelectionChanged = value;
                if (value) {
                    selectionCountValid = false;
                }
                _smartSelectionChangedCounter++;
            }
        }

        public bool IsBatchMode => batchModeCounter > 0;

        /// <summary>
        /// Calls are removed at compile time unless TRACE_VISUAL_OPERATIONS is defined. When
        /// present, it throws if this model belongs to a scene other than Instance.
        /// </summary>
        [System.Diagnostics.Conditional("TRACE_VISUAL_OPERATIONS")]
        void trace(string method) {
            Log.Write("Invoke {0}", method);
            if (!ReferenceEquals(THIS, Instance)) {
                throw new System.Exception("THIS != Instance");
            }
        }

        /// <summary>
        /// Empties the stored list and records the current search-set revision, environment
        /// revision and both modify counters alongside it.
        /// </summary>
        void visualOperationsClear() {
            visualOperations.Clear();
            cur_markerSearchSetStateRevision = vim.Marker.api.SearchSets.StateRevision;
            cur_revision_combined = THIS.env.revision_combined;
            cur_UserPropsModifyCounter = THIS.project.UserProps.ModifyCounter;
            cur_UserPropValuesModifyCounter = UserPropValuesModifyCounter;
        }

        /// <summary>
        /// Compares new visual operations with the stored ones group by group. Returns false, with
        /// a null ignore list, when every group differs; otherwise it clears the stored state,
        /// issues a reset for each changed group and marks the operations of unchanged groups as
        /// ignored.
        /// </summary>
        bool mergeVisualOperations(List<VisualOperation> vops, out List<bool> ignore_list) {
            ignore_list = null;
            mergeVO.prev.Init(this, getVisualOperations());
            mergeVO.cur.Init(this, vops);
            var source = new MergeSourceState { vops = vops };

            var resetHide = !isVisualOperationsEqual(VOsHide, false, ref source);
            var resetTransparent = !isVisualOperationsEqual(VOsTransparent, true, ref source);
            // Hide and transparency are reset together when only one changed but either side holds
            // combined hide-and-transparent operations.
            if (resetHide != resetTransparent) {
                if (mergeVO.prev.Exist(VOsHideAndTransparent) || mergeVO.cur.Exist(VOsHideAndTransparent)) {
                    resetHide = resetTransparent = true;
                }
            }

            var skipColor = false;
            var resetColor = !isVisualOperationsEqual(VOsColor, true, ref source);
            // When color operations are new and only the current list has a Cur entry, the
            // operations before Cur are ignored and no color reset is issued.
            if (resetColor && mergeVO.prev.Cur == null && mergeVO.cur.Cur != null) {
                mergeVO.cur.SetIgnoreBeforeCur();
                resetColor = false;
                skipColor = true;
            }

            var resetRequire = !isVisualOperationsEqual(VOsRequire, false, ref source);
            var skipSelect = !isVisualOperationsEqual(VOsSelect, false, ref source);
            if (resetHide && resetTransparent && resetColor && resetRequire && skipSelect) {
                return false;
            }
            // Any reset or skipped color leaves selection operations unmarked, so they are applied
            // again.
            if (resetHide || resetTransparent || resetColor || skipColor || resetRequire) {
                skipSelect = true;
            }

            // The stored list is cleared before the groups are applied; each doVisualOperation here adds
            // to it again, and a merged group's operations are marked ignored, to be recorded unapplied.
            visualOperationsClear();

            if (resetHide) {
                doVisualOperation(VisualOperationEnum.UnhideAll, default(Color32));
            } else {
                markIgnoredOperations(VOsHide, ref source);
            }

            if (resetTransparent) {
                doVisualOperation(VisualOperationEnum.ResetAllTransparency, default(Color32));
            } else {
                markIgnoredOperations(VOsTransparent, ref source);
            }

            if (!skipColor) {
                if (resetColor) {
                    doVisualOperation(VisualOperationEnum.ResetAllColor, default(Color32));
                } else {
                    markIgnoredOperations(VOsColor, ref source);
                }
            }

            if (resetRequire) {
                doVisualOperation(VisualOperationEnum.UnrequireAll, default(Color32));
            } else {
                markIgnoredOperations(VOsRequire, ref source);
            }

            if (!skipSelect) {
                markIgnoredOperations(VOsSelect, ref source);
            }

            ignore_list = mergeVO.cur.ignore_list;
            return true;
        }
    }
}

/*
 * Aggregates selection and visibility queries across the scene's factories, runs search conditions
 * (including clash and range-clash markers) as a phased parallel search over every cad connection
 * and accessible part connection, and converts selections to and from packed storage records for
 * saving and reloading. Async entry points open a request with request_start, do their work inside
 * Task.Run and close it with request_end, while the callback variants pass results through
 * tryCatchAnswer. Each search first rebuilds live entity lists from stored selections, and save
 * preparation performs the reverse conversion. Selection changes set smartSelectionChanged and
 * invalidate hierarchy states, which UpdateVisualSelected later rebuilds. Cancellation is polled
 * through userCancelState.request throughout.
 */
using amazon.lib;
using aux;
using JsonFx.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

public sealed partial class SceneBuilder {

    #region TreeModelScene

    private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback {

        #region ISceneProps

        /// <summary>
        /// Sums what each factory with a non-zero CountSelected adds through its own
        /// GetAllSelectedAndNotPostSelected; factories with no selection are skipped, and the
        /// return value is the sum of the counts they report.
        /// </summary>
        public int GetAllSelectedAndNotPostSelected(List<ralveto.Project.Props5.EntityID> buffer) {

            Wait();

            int _count = 0;
            foreach(var e in items) {
                if (e.CountSelected > 0) {
                    _count += e.GetAllSelectedAndNotPostSelected(buffer);
                }
            }
            return _count;
        }

        /// <summary>
        /// Copies a window of the overall selection, starting at position indx and spanning count
        /// entries, by walking the factories in order and letting each one supply what it can;
        /// returns how many entries were delivered.
        /// </summary>
        public int GetPathSelected(List<int> index, List<ralveto.Project.Props5.EntityID> buffer, int indx, int count) {

            Wait();

            // An out-of-range start or a non-positive count returns 0 without touching the
            // buffers.
            if(indx < 0 || indx >= CountSelected || count <= 0) {
                return 0;
            }
            // Clamp: with CountSelected 10, indx 8 and count 5, count becomes 2, so only positions
            // 8 and 9 are requested.
            if (indx + count > CountSelected) {
                count = CountSelected - indx;
            }
            int left_count = count;

            // offset is the number of selected entries held by the factories already passed, and
            // each factory receives it along with the global indx.
            int offset = 0;
            foreach (var e in items) {
                int e_count = e.CountSelected;
                if (e_count > 0) {
                    // Each factory reports how many entries it supplied; indx advances and
                    // left_count shrinks by that amount, so the next factory continues where this
                    // one stopped.
                    int path_count = e.GetPathSelected(offset, index, buffer, indx, left_count);
                    indx += path_count;
                    left_count -= path_count;
                    // Stops as soon as the window is filled; offset is not advanced afterwards
                    // because no later factory reads it.
                    if (left_count <= 0) {
                        break;
                    }
                    offset += e_count;
                }
            }

            // A non-zero remainder means the factories supplied fewer entries than CountSelected
            // promised; it is only logged, and the shortfall shows up in the return value.
            if (left_count != 0) {
                Log.Write("OOPS!!! TreeModel.GetPathSelected.cnt = {0}", left_count);
            }

            // Entries actually delivered, e.g. 2 requested with nothing left over gives 2 - 0 = 2.
            return count - left_count;
        }

        /// <summary>
        /// Forwards the invalidation to every factory; it runs after a selection change, and
        /// MakeSelectedStatesInInHierarchy rebuilds the states later.
        /// </summary>
        void InvalidSelectedStatesInInHierarchy() {
            foreach (var e in items) {
                e.InvalidSelectedStatesInInHierarchy();
            }
        }

        /// <summary>
        /// Rebuilds the hierarchy selection states in every factory; UpdateVisualSelected calls it
        /// before refreshing visuals.
        /// </summary>
        public void MakeSelectedStatesInInHierarchy() {
            foreach (var e in items) {
                e.MakeSelectedStatesInInHierarchy();
            }
        }

        /// <summary>
        /// Does work only outside batch mode and only after a selection change. Hierarchy states
        /// are rebuilt before the per-factory visual refresh, and the flag is cleared first so each
        /// change is processed once.
        /// </summary>
        public void UpdateVisualSelected() {
            if (!IsBatchMode && smartSelectionChanged) {
                MakeSelectedStatesInInHierarchy();
                smartSelectionChanged = false;
                foreach (var e in items) {
                    e.updateVisualSelected();
                }
            }
        }

        public bool IsAllSelectedAreHidden() {

            // An empty selection counts as not hidden, so the method never returns true when
            // nothing is selected.
            if(CountSelected == 0) {
                return false;
            }
            // Any factory that reports a selected entity as not hidden makes the whole answer
            // false.
            foreach(var e in items) {
                if (!e.IsAllSelectedAreHidden()) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Asks the factory that owns the entity; an entity with no factory is reported as not
        /// hidden.
        /// </summary>
        public bool GetIsHiden(ralveto.Project.Props5.EntityID entityID) {

            var factory = TryGetFactory(entityID);
            if (factory != null) {
                return factory.EntityGetIsHidden(entityID);
            }
            return false;
        }

        /// <summary>
        /// Same lookup as GetIsHiden, but for the state inherited through the hierarchy; unknown
        /// entities give false.
        /// </summary>
        public bool GetIsHidenInHierarchy(ralveto.Project.Props5.EntityID entityID) {

            var factory = TryGetFactory(entityID);
            if (factory != null) {
                return factory.EntityGetIsHiddenInHierarchy(entityID);
            }
            return false;
        }

        /// <summary>
        /// Yields at most one pair, built from the first factory only: the key is -1 when its
        /// poolArrayStates.Size is negative and 0 otherwise, and both cases carry that factory's
        /// hidden-in-hierarchy states. With no factories nothing is yielded. Because this is an
        /// iterator, Wait() runs on the first MoveNext, not when the method is called.
        /// </summary>
        public IEnumerable<KeyValuePair<int, ralveto.Project.Props5.ArrayStates>> GetAllHiddenAndUnloadedStates() {
            Wait();
            foreach (var e in items) {
                var dbc = e.cad.dbc;
                if (dbc.poolArrayStates.Size < 0) {
                    yield return new KeyValuePair<int, ralveto.Project.Props5.ArrayStates>(-1, dbc.IsHiddenStatesInHierarchy);
                    break;
                }
                else {
                    yield return new KeyValuePair<int, ralveto.Project.Props5.ArrayStates>(0, dbc.IsHiddenStatesInHierarchy);
                    break;
                }
            }
        }

        /// <summary>
        /// Required flag from the owning factory; false when no factory owns the entity.
        /// </summary>
        public bool GetIsRequired(ralveto.Project.Props5.EntityID entityID) {

            var factory = TryGetFactory(entityID);
            if (factory != null) {
                return factory.EntityGetIsRequired(entityID);
            }
            return false;
        }

        /// <summary>
        /// Required flag inherited through the hierarchy; false when no factory owns the entity.
        /// </summary>
        public bool GetIsRequiredInHierarchy(ralveto.Project.Props5.EntityID entityID) {

            var factory = TryGetFactory(entityID);
            if (factory != null) {
                return factory.EntityGetIsRequiredInHierarchy(entityID);
            }
            return false;
        }

        /// <summary>
        /// Replaces the selection with the result of one search condition. The request is opened
        /// and the batch guard created on the calling thread, the work runs on the thread pool, and
        /// the notification and guard disposal happen after it finishes.
        /// </summary>
        public async Task<TreeModelResult> SetIsSelectedAsync(ralveto.Project.Props5.Search.Condition condition, TreeModelCancelToken token = null, double timeout_sec = 0) {

            request_start(token, timeout_sec);
            BatchModeGuard batch = new BatchModeGuard(this);

            var result = await Task.Run(async () => {
                TreeModelResult result = TreeModelResult.UnexpectedError;
                try {

                    // unSelectedAll runs before the search, whatever the search later returns.
                    unSelectedAll();

                    result = await search(condition);
                    // A smart selection condition goes to internalSet, and any other condition is
                    // appended to smartSelection.Items; nothing is recorded unless the search
                    // returned OK.
                    if (result == TreeModelResult.OK) {
                        if (condition is ralveto.Project.Props5.Search.SmartSelectionCondition) {
                            smartSelection.internalSet(condition as ralveto.Project.Props5.Search.SmartSelectionCondition, false);
                        }
                        else {
                            smartSelection.Items.Add(condition);
                        }

                        // The change flag and the invalidation happen only on success here,
                        // whereas the clash path applies them for every result.
                        smartSelectionChanged = true;

                        InvalidSelectedStatesInInHierarchy();
                    }

                    return result;
                }
                catch (Exception e) {
                    // An exception is logged, and the method returns the result held at that
                    // point: UnexpectedError unless search had already returned.
                    Log.Write(e.ToString());
                }
                finally {
                    // request_end runs on every path and pairs with the request_start above.
                    request_end();
                }
                return result;
            });

            // The notification is sent for every outcome, including cancel and error.
            THIS.sendChangedVisualState(new ChangedVisualState {
                Selection = true
            });

            // Disposed only after the notification has been sent.
            batch.Dispose();

            return result;
        }

        /// <summary>
        /// Callback form with no token or timeout. As an async void method it cannot be awaited, so
        /// the result reaches the caller only through answer, and tryCatchAnswer logs any
        /// exceptions answer throws.
        /// </summary>
        public async void RequestSetIsSelected(ralveto.Project.Props5.Search.Condition condition, Action<TreeModelResult> answer) {
            var res = await SetIsSelectedAsync(condition);
            tryCatchAnswer(answer, res);
        }

        #endregion

        #region marker clash

        /// <summary>
        /// Selects the entities matched by a clash marker. The plain clash group is used when it
        /// has items, and the range-clash group otherwise; with neither, UnexpectedError is
        /// returned before any request is opened. A null clashIndex appends the built condition to
        /// smartSelection.Items, while a value replaces that history slot through setHistory.
        /// </summary>
        public async Task<TreeModelResult> SetIsSelectedClashAsync(vim.Marker marker, int? clashIndex) {

            var clash_group = marker.clash;
            // A group counts as valid only when it and its Items are non-null and Items is
            // non-empty.
            bool valid_clash_group = clash_group == null || clash_group.Items == null || clash_group.Items.Count == 0 ? false : true;

            var rclash_group = marker.rclash;
            bool valid_rclash_group = rclash_group == null || rclash_group.Items == null || rclash_group.Items.Count == 0 ? false : true;

            if (!valid_clash_group && !valid_rclash_group) {
                return TreeModelResult.UnexpectedError;
            }

            request_start();
            BatchModeGuard batch = new BatchModeGuard(this);

            var res = await Task.Run(() => {
                try {

                // The clash group takes precedence when both groups are valid.
                if (valid_clash_group) {

                    var clash_cond = new ralveto.Project.Props5.Search.ClashCondition { IsNot = clash_group.IsNot, Tolerance = clash_group.Tolerance };
                    foreach (var item in clash_group.Items) {
                        // Each group item's first VIMSLIS record is restored into CadsItems, so
                        // every item needs at least one record.
                        restore(item.VIMSLIS.Items[0], clash_cond.CadsItems);
                        // On each pass the query scans the whole group: an item with a non-zero
                        // bind_uid that is found in mapSceneBindUniqueId2Head and resolves to an
                        // entity path contributes the second element of that path, and an item
                        // failing any of these steps is skipped.
                        clash_cond.LinksItems.AddRange(
                            from s in clash_group.Items
                            where s.bind_uid != 0
                            let eids = mapSceneBindUniqueId2Head.TryGetValue(s.bind_uid, out ralveto.Project.Props5.EntityID eid) ? TryGetFactory(eid)?.EntityPath(eid) : null
                            where eids != null
                            select eids[1]
                            );
                    }
                    // Compiled only after all cad and link items have been added.
                    clash_cond.Compile();

                    // Blocks on the search inside the pool task; only Item1 of the result is used.
                    var res = SafeSearchAsync(clash_cond).GetAwaiter().GetResult();

                    if (res.Item1 == TreeModelResult.OK) {
                        if (clashIndex == null) {
                            smartSelection.Items.Add(clash_cond);
                        }
                        else {
                            smartSelection.setHistory(clashIndex.Value, clash_cond);
                        }
                    }

                    // The change flag and the invalidation are applied whether or not the search
                    // succeeded.
                    smartSelectionChanged = true;

                    InvalidSelectedStatesInInHierarchy();
                    return res.Item1;
                }
                else if (valid_rclash_group) {

                    // Range-clash condition carrying the group's IsNot flag and its distance
                    // limits.
                    var rclash_cond = new ralveto.Project.Props5.Search.RClashCondition {
                        IsNot = rclash_group.IsNot,
                        MinDistance = rclash_group.MinDistance,
                        MaxDistance = rclash_group.MaxDistance
                    };

                    // Group1 fills the first cad and link lists and Group2 the second, using the
                    // same restore and link query as the clash branch; a null group leaves its
                    // lists empty.
                    if (rclash_group.Group1 != null) {
                        foreach (var item in rclash_group.Group1.Items) {
                            restore(item.VIMSLIS.Items[0], rclash_cond.CadsItems1);
                            rclash_cond.LinksItems1.AddRange(
                                from s in rclash_group.Group1.Items
                                where s.bind_uid != 0
                                let eids = mapSceneBindUniqueId2Head.TryGetValue(s.bind_uid, out ralveto.Project.Props5.EntityID eid) ? TryGetFactory(eid)?.EntityPath(eid) : null
                                where eids != null
                                select eids[1]
                                );
                        }
                    }

                    if (rclash_group.Group2 != null) {
                        foreach (var item in rclash_group.Group2.Items) {
                            restore(item.VIMSLIS.Items[0], rclash_cond.CadsItems2);
                            rclash_cond.LinksItems2.AddRange(
                                from s in rclash_group.Group2.Items
                                where s.bind_uid != 0
                                let eids = mapSceneBindUniqueId2Head.TryGetValue(s.bind_uid, out ralveto.Project.Props5.EntityID eid) ? TryGetFactory(eid)?.EntityPath(eid) : null
                                where eids != null
                                select eids[1]
                                );
                        }
                    }

                    // Compiled after both groups have been collected.
                    rclash_cond.Compile();

                    var res = SafeSearchAsync(rclash_cond).GetAwaiter().GetResult();
                    // The history rule is the same as in the clash branch: append when clashIndex
                    // is null, otherwise replace that slot.
                    if (res.Item1 == TreeModelResult.OK) {
                    if (clashIndex == null)
                    {
                        smartSelection.Items.Add(rclash_cond);
                    }
                    else
                    {
                        smartSelection.setHistory(clashIndex.Value, rclash_cond);
                    }
                }

                    smartSelectionChanged = true;

                    InvalidSelectedStatesInInHierarchy();
                    return res.Item1;
                };
                return TreeModelResult.OK;
                }
                catch (Exception e) {
                    // Any exception is logged and reported as UnexpectedError; request_end still
                    // runs.
                    Log.Write(e.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally {
                    request_end();
                }
            });

            // The notification is sent for every outcome, as in SetIsSelectedAsync.
            THIS.sendChangedVisualState(new ChangedVisualState {
                Selection = true
            });

            batch.Dispose();

            return res;

        }

        #endregion

        #region mm
        /// <summary>
        /// The entity last interacted with, or null; it changes only through SetLastInteracted.
        /// </summary>
        public ralveto.Project.Props5.EntityID? LastInteracted {
            get; private set;
        }

        /// <summary>
        /// Stores the entity, null included, and raises a change notification flagged
        /// LastInteracted.
        /// </summary>
        public void SetLastInteracted(ralveto.Project.Props5.EntityID? entity) {
            LastInteracted = entity;
            THIS.sendChangedVisualState(new ChangedVisualState {
                LastInteracted = true
            });
        }

        /// <summary>
        /// Resolves storage records to a distinct list of entity IDs across every registered
        /// factory. Cad factories first try each record's LIIL form and fall back to the authoring
        /// tool id through their main connection only when the LIIL helper returns false; link
        /// connections use only the authoring tool id. data is enumerated once per factory, so it
        /// must support repeated enumeration.
        /// </summary>
        public List<ralveto.Project.Props5.EntityID> TEST_GetEntityIDs(IEnumerable<vim.SearchProto.SelectionStorageItemLIILS> data) {

            HashSet<ralveto.Project.Props5.EntityID> entityIDs = new HashSet<ralveto.Project.Props5.EntityID>();

            // Adds every ID the connection maps to the authoring tool id; returns false when the
            // connection returns null.
            bool GetEntityIDsFromAuthoringToolID(ralveto.Project.Props5.DBConnection dbConnection, string authoringToolID) {

                var ids = dbConnection.GetEntityIDsByAuthoringToolID(authoringToolID);
                if (ids == null) {
                    return false;
                }
                // The lock serializes writes to the shared set.
                lock (entityIDs) {
                    entityIDs.UnionWith(ids);
                }
                return true;
            }

            // Restores one LIIL record through the cad factory into a fresh list and merges the
            // entries into the shared set.
            bool GetEntitiesFromLIIL(EntitiesFactoryCad entitiesFactoryCad, vim.SearchProto.SelectionStorageItemLIIL liil) {

                var entity_items = new List<ralveto.Project.Props5.EntityID>();

                entitiesFactoryCad.restore(liil, entity_items);

                if (entity_items == null) {
                    return false;
                }
                lock (entityIDs) {
                    entityIDs.UnionWith(entity_items);
                }
                return true;
            }

            // iterate entitiesFactories in the system at all, common task for cads and links
            foreach (var iface in entitiesFactories) {

                // iface could be cad or link
                EntitiesFactoryCad entitiesFactoryCad = null;
                ralveto.Project.Props5.DBConnection dbConnection = null;

                // The type tests choose the path: a cad factory supplies both itself and its main
                // connection, a link connection supplies only itself, and any other factory leaves
                // both null and adds nothing.
                if (iface is EntitiesFactoryCad) {
                    entitiesFactoryCad = iface as EntitiesFactoryCad;
                    dbConnection = entitiesFactoryCad.cad.dbc;
                }
                else if (iface is ralveto.Project.Props5.DBConnection) {
                    dbConnection = iface as ralveto.Project.Props5.DBConnection;
                }

                foreach (var storageItemLILS in data) {

                    if (entitiesFactoryCad != null) {
                        if (GetEntitiesFromLIIL(entitiesFactoryCad, storageItemLILS.ToLIIL())) {
                            continue;
                        }
                    }
                    if (dbConnection != null) {
                        GetEntityIDsFromAuthoringToolID(dbConnection, storageItemLILS.authoring_tool_id);
                    }
                }
            }

            // The HashSet drops IDs that several factories return; the order of the resulting list
            // is not defined.
            return entityIDs.ToList();
        }

        /// <summary>
        /// Public form that calls Wait() first; the lowercase variant is the one called from inside
        /// the request tasks in this file.
        /// </summary>
        public bool GetSelectionStorageItemLIIL(ralveto.Project.Props5.EntityID entityId, out vim.SearchProto.SelectionStorageItemLIIL item) {
            Wait();
            return getSelectionStorageItemLIIL(entityId, out item);
        }

        /// <summary>
        /// Builds a storage record for one entity. A cad entity is handled by its own factory; for
        /// a link entity, the connection's entityFactoryParent names the parent cad, and that cad
        /// factory builds the record from both the cad id and the entity. Any failure yields the
        /// default record and false.
        /// </summary>
        public bool getSelectionStorageItemLIIL(ralveto.Project.Props5.EntityID entityId, out vim.SearchProto.SelectionStorageItemLIIL item) {
            var factory = TryGetFactory(entityId);
            if (factory != null) {

                if (factory is EntitiesFactoryCad) {
                    if ((factory as EntitiesFactoryCad).getSelectionStorageItemLIIL(entityId, out item)) {
                        return true;
                    }
                }
                // link?
                else if (factory is ralveto.Project.Props5.DBConnection) {
                    var dbc = factory as ralveto.Project.Props5.DBConnection;
                    var cad_id = dbc.entityFactoryParent;
                    var cad_factory = TryGetFactory(cad_id) as EntitiesFactoryCad;
                    if (cad_factory != null) {
                        if (cad_factory.getSelectionStorageItemLIIL(cad_id, entityId, out item)) {
                            return true;
                        }
                    }
                }
            }

            item = default(vim.SearchProto.SelectionStorageItemLIIL);
            return false;
        }

        /// <summary>
        /// Packs the records into one byte array as raw struct memory: with S as the record size,
        /// record i occupies bytes i*S through (i+1)*S-1, so three records take 3*S bytes.
        /// getSelectionStorageSlotLIIL reads them back with the same layout.
        /// </summary>
        unsafe vim.SearchProto.SelectionStorageSlot makeSelectionStorageSlot(List<vim.SearchProto.SelectionStorageItemLIIL> items) {
            var retval = new vim.SearchProto.SelectionStorageSlot() {
                count = items.Count
            };

            if (retval.count > 0) {

                retval.storage = new byte[retval.count * sizeof(vim.SearchProto.SelectionStorageItemLIIL)];

                fixed (byte* basePtr = retval.storage) {
                    for (int i = 0; i < retval.count; i++) {
                        *(((vim.SearchProto.SelectionStorageItemLIIL*)basePtr) + i) = items[i];
                    }
                }

                // The hash and the LIIL format tag are set only for a non-empty slot; an empty
                // slot gets a zero-length array and keeps the default hash and format.
                retval.storage_hash = (long)vim.Hash.Long(retval.storage);
                retval.storage_format = (int)vim.SearchProto.SelectionStorageSlot.FormatEnum.LIIL;
            }
            else {
                retval.storage = new byte[0];
            }

            return retval;
        }

        /// <summary>
        /// Fills the storage slot of one selection condition only if it has none; a condition that
        /// already has a slot is left unchanged.
        /// </summary>
        void prepareForSave(ralveto.Project.Props5.Search.SelectionCondition selectionCondition) {
            if (selectionCondition.storage_slot == null) {
                if (selectionCondition.Count > 0) {
                    List<vim.SearchProto.SelectionStorageItemLIIL> items = new List<vim.SearchProto.SelectionStorageItemLIIL>(selectionCondition.Count);
                    foreach (var entityID in selectionCondition.Items) {
                        // On cancel the method returns before setStorage, so the slot stays null
                        // and is built again on the next save.
                        if (userCancelState.request) {
                            return;
                        }

                        // Entities that cannot be turned into a record are dropped, so the slot's
                        // count can be lower than selectionCondition.Count.
                        if (getSelectionStorageItemLIIL(entityID, out var item)) {
                            items.Add(item);
                        }
                    }

                    selectionCondition.setStorage(makeSelectionStorageSlot(items));
                }
                else {
                    // An empty condition still receives a slot with a zero-length array, so it is
                    // not revisited.
                    selectionCondition.setStorage(new vim.SearchProto.SelectionStorageSlot() { storage = new byte[0] });
                }
            }
        }

        /// <summary>
        /// Fills every storage in the set, then serializes the set into mss.proto_set; on cancel,
        /// proto_set is left untouched.
        /// </summary>
        TreeModelResult _prepareForSave(vim.MarkerSearchSet mss, ralveto.Project.Props5.Search.Set set) {
            set.TraverseStorages(prepareForSave);
            if (userCancelState.request) {
                return TreeModelResult.UserCancel;
            }

            mss.proto_set = set.create(true);

            return TreeModelResult.OK;
        }

        /// <summary>
        /// Fills the storages of each operation's selection, checking for cancel before each
        /// operation and again at the end; asAppearSet is passed through to TraverseStorages.
        /// </summary>
        TreeModelResult _prepareForSave(List<VisualOperation> vops, bool asAppearSet) {
            foreach (var vop in vops) {
                if (userCancelState.request) {
                    return TreeModelResult.UserCancel;
                }
                vop.Selection.TraverseStorages(prepareForSave, asAppearSet);
            }
            if (userCancelState.request) {
                return TreeModelResult.UserCancel;
            }
            return TreeModelResult.OK;
        }

        /// <summary>
        /// Runs the set conversion on the thread pool within a request; exceptions are logged and
        /// mapped to UnexpectedError, and request_end always runs.
        /// </summary>
        public async Task<TreeModelResult> PrepareForSaveAsync(vim.MarkerSearchSet mss, ralveto.Project.Props5.Search.Set set, TreeModelCancelToken token = null, double timeout_sec = 0) {
            request_start(token, timeout_sec);

            return await Task.Run(() => {
                try {
                    return _prepareForSave(mss, set);
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally {
                    request_end();
                }
            });
        }

        /// <summary>
        /// Callback form of the set overload; every result, errors included, reaches answer through
        /// tryCatchAnswer.
        /// </summary>
        public async void RequestPrepareForSave(vim.MarkerSearchSet mss, ralveto.Project.Props5.Search.Set set, Action<TreeModelResult> answer, TreeModelCancelToken token = null, double timeout_sec = 0) {
            var res = await PrepareForSaveAsync(mss, set, token, timeout_sec);
            tryCatchAnswer(answer, res);
        }

        /// <summary>
        /// Follows the same request pattern as the set overload, applied to a list of visual
        /// operations.
        /// </summary>
        public async Task<TreeModelResult> PrepareForSaveAsync(List<VisualOperation> vops, bool asAppearSet = false, TreeModelCancelToken token = null, double timeout_sec = 0) {
            request_start(token, timeout_sec);

            return await Task.Run(() => {
                try {
                    return _prepareForSave(vops, asAppearSet);
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally {
                    request_end();
                }
            });
        }

        /// <summary>
        /// Stores a record for each named selection. A null argument returns OK at once, without
        /// opening a request.
        /// </summary>
        public async Task<TreeModelResult> PrepareForSaveAsync(vim.Marker.SelectionNames selectionNames, TreeModelCancelToken token = null, double timeout_sec = 0) {
            if (selectionNames == null) {
                return TreeModelResult.OK;
            }

            request_start(token, timeout_sec);

            return await Task.Run(() => {

                try {
                    foreach (var selectionName in selectionNames.Items) {
                        if (userCancelState.request) {
                            return TreeModelResult.UserCancel;
                        }
                        // Only the first entity of each name is converted; names with no entities,
                        // or whose first entity yields no record, keep their old storage.
                        if (selectionName.Entities != null && selectionName.Entities.Count != 0) {
                            if (getSelectionStorageItemLIIL(selectionName.Entities[0], out var selectionStorageItemLIIL)) {
                                selectionName.UpdateStorage(selectionStorageItemLIIL);
                            }
                        }
                    }
                    // Stamping the load/unload counter lets RestoreEntitiesAsync skip the reverse
                    // conversion while nothing has been loaded or unloaded since; a cancelled pass
                    // does not stamp it.
                    selectionNames.cacheRevision = loadUnloadCounter;
                    return TreeModelResult.OK;
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally {
                    request_end();
                }
            });
        }

        /// <summary>
        /// Rebuilds entity lists from the stored records; skipped when selectionNames is null or
        /// its cacheRevision already equals loadUnloadCounter.
        /// </summary>
        public async Task<TreeModelResult> RestoreEntitiesAsync(vim.Marker.SelectionNames selectionNames, TreeModelCancelToken token = null, double timeout_sec = 0) {
            if (selectionNames == null || selectionNames.cacheRevision == loadUnloadCounter) {
                return TreeModelResult.OK;
            }

            request_start(token, timeout_sec);

            return await Task.Run(() => {

                try {
                    foreach (var selectionName in selectionNames.Items) {
                        if (userCancelState.request) {
                            return TreeModelResult.UserCancel;
                        }

                        List<ralveto.Project.Props5.EntityID> entities = new List<ralveto.Project.Props5.EntityID>();
                        restore(selectionName.StorageItem, entities);
                        // An empty result is stored as null rather than as an empty list.
                        if (entities.Count == 0) {
                            entities = null;
                        }
                        selectionName.UpdateEntities(entities);
                    }
                    selectionNames.cacheRevision = loadUnloadCounter;
                    return TreeModelResult.OK;
                }
                catch (Exception e) {
                    Log.Write(e.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally {
                    request_end();
                }
            });
        }

        /// <summary>
        /// Public form that calls Wait() before restoring; restored entries are appended to
        /// entity_items.
        /// </summary>
        public void Restore(vim.SearchProto.SelectionStorageItemLIIL itemLIIL, List<ralveto.Project.Props5.EntityID> entity_items) {
            Wait();
            restore(itemLIIL, entity_items);
        }

        /// <summary>
        /// Resolves one record to entity IDs appended to entity_items, trying three routes in
        /// order.
        /// </summary>
        void restore(vim.SearchProto.SelectionStorageItemLIIL itemLIIL, List<ralveto.Project.Props5.EntityID> entity_items) {

            // first, we translate by SceneBindUniqueId
            if (itemLIIL.sceneBindUniqueId != 0 && mapSceneBindUniqueId2Head.TryGetValue(itemLIIL.sceneBindUniqueId, out var head_ent_id)) {
                // Route one: a non-zero scene bind id found in the map, whose head entity belongs
                // to a cad factory that restores by unique id using the head's IdInFactory;
                // success ends the method.
                if (TryGetFactory(head_ent_id) is EntitiesFactoryCad cadFactory && cadFactory.restoreByUniqueId(itemLIIL, head_ent_id.IdInFactory, entity_items)) {
                    return;
                }
            }

            // Route two: a non-zero cad_id selects the first factory whose cad_hash_uuid matches,
            // and only that factory is asked.
            EntitiesFactoryCad trgCad = null;
            if (itemLIIL.cad_id != 0) {
                trgCad = items.FirstOrDefault(t => t.cad_hash_uuid == itemLIIL.cad_id); // optimization, hash values used
            }
            if (trgCad != null) {
                trgCad.restore(itemLIIL, entity_items);
            }
            else {
                // Route three: when cad_id is zero or no factory matches, every factory is asked,
                // so several may append entries.
                items.ForEach(t => t.restore(itemLIIL, entity_items));
            }
        }

        /// <summary>
        /// A record with a non-zero entity_id goes through the LIIL route; otherwise a non-empty
        /// authoring tool id is resolved by every factory; a record with neither adds nothing.
        /// </summary>
        void restore(vim.SearchProto.SelectionStorageItemLIILS itemLIILS, List<ralveto.Project.Props5.EntityID> entity_items) {
            if (itemLIILS.entity_id != 0) {
                restore(itemLIILS.ToLIIL(), entity_items);
            }
            else if (!string.IsNullOrEmpty(itemLIILS.authoring_tool_id)) {
                items.ForEach(t => t.restore(itemLIILS.authoring_tool_id, entity_items));
            }
        }

        /// <summary>
        /// Reads record indx from a packed LIIL array written by makeSelectionStorageSlot.
        /// </summary>
        unsafe bool getSelectionStorageSlotLIIL(byte[] storage, int indx, out vim.SearchProto.SelectionStorageItemLIIL item) {

            item = default(vim.SearchProto.SelectionStorageItemLIIL);

            // Checks where the record would end: with S bytes per record and a 2*S-byte array,
            // indx 1 ends at 2*S and passes, while indx 2 ends at 3*S and fails.
            if ((indx + 1) * sizeof(vim.SearchProto.SelectionStorageItemLIIL) > storage.Length) {
                return false;
            }

            fixed (byte* basePtr = storage) {
                item = *(((vim.SearchProto.SelectionStorageItemLIIL*)basePtr) + indx);
            }

            return true;
        }

        /// <summary>
        /// Walks the postfix form of the current search, so it must run after TranslateToPostfix.
        /// For each selection condition whose live items are missing, or whose stored count differs
        /// from them, it rebuilds the items from storage.
        /// </summary>
        void restoreSelectionFromStorages() {

            Search.ForeachPostfix((ralveto.Project.Props5.Search.Condition _condition) => {
                _condition.TraverseStorages(selectionCondition => {
                    if (userCancelState.request) {
                        return;
                    }
                    // && binds tighter than ||, so the test reads (Items null and storage present)
                    // or (storage present and count differs from Items.Count). When Items is null,
                    // the second part is reached only if storage is null, and it then stops at the
                    // null check before reaching Items.Count.
                    if (selectionCondition.Items == null &&
                        selectionCondition.storage_slot?.storage != null ||
                        (selectionCondition.storage_slot?.storage != null && selectionCondition.storage_slot.count != selectionCondition.Items.Count)) {

                        var slot = selectionCondition.storage_slot;
                        var entity_items = new List<ralveto.Project.Props5.EntityID>(slot.count);

                        // LIIL storage is decoded record by record; any record the bounds check
                        // rejects is skipped.
                        if (slot.storage_format == (int)vim.SearchProto.SelectionStorageSlot.FormatEnum.LIIL) {
                            for (int i = 0; i < slot.count; i++) {
                                // Cancel returns from the lambda before setItemsFromStorage, so
                                // this condition keeps its old items.
                                if (userCancelState.request) {
                                    return;
                                }
                                if (getSelectionStorageSlotLIIL(slot.storage, i, out var itemLIIL)) {
                                    restore(itemLIIL, entity_items);
                                }
                            }
                        }
                        else if (slot.storage_format == (int)vim.SearchProto.SelectionStorageSlot.FormatEnum.LIILS) {
                            // LIILS storage is a serialized message; a deserialization error is
                            // logged, and the entities gathered so far, possibly none, are still
                            // applied.
                            try {
                                var itemLILS = vim.SearchProto.SelectionStorageItemsLIILS.Deserialize(slot.storage);
                                if (itemLILS.items != null) {
                                    foreach (var _itemLILS in itemLILS.items) {
                                        if (userCancelState.request) {
                                            return;
                                        }
                                        restore(_itemLILS, entity_items);
                                    }
                                }

                            }
                            catch (Exception e) {
                                Log.Write(e.ToString());
                            }
                        }
                        // A storage_format that is neither LIIL nor LIILS arrives here with an
                        // empty list.
                        selectionCondition.setItemsFromStorage(entity_items);
                    }
                });
            });
        }

        #endregion

        #region ITreeModelSwitchback

        /// <summary>
        /// Interface entry point that runs a search with both flags false.
        /// </summary>
        Task<(TreeModelResult, List<ralveto.Project.Props5.EntityID>)> ITreeModelSwitchback.SearchCondition(ralveto.Project.Props5.Search.Condition condition) {
            return SafeSearchAsync(condition, false, false);
        }

        /// <summary>
        /// Runs search and maps its result: OK gives OK with a new, empty list, and any other
        /// result gives that result with null.
        /// </summary>
        internal async Task<(TreeModelResult, List<ralveto.Project.Props5.EntityID>)> SafeSearchAsync(ralveto.Project.Props5.Search.Condition condition, bool Internal = false, bool doPruneBelow = false) {

            var retval = new List<ralveto.Project.Props5.EntityID>();

            var res = await search(condition);
            if (res == TreeModelResult.OK) {
                return (TreeModelResult.OK, retval);
            }
            return (res, null);
        }

        #endregion

        #region requests of Scene.ITreeModel interface

        /// <summary>
        /// Executes one condition over all cad connections and accessible part connections in
        /// lockstep phases. Each phase starts one task per connection or factory and waits for all
        /// of them, so phases never overlap.
        /// </summary>
        async Task<TreeModelResult> search(ralveto.Project.Props5.Search.Condition condition) {

            List<Task> tasks = new List<Task>();

            // Condition executors
            Action<object> workStep = (state) => {
                // Each executor receives its connection, or its factory, as the task's state
                // object.
                Search.ExecStep(state as ralveto.Project.Props5.DBConnection);
            };

            Action<object> workBelowStep = (state) => {
                ralveto.Project.Props5.DBConnection dbc = state as ralveto.Project.Props5.DBConnection;
                dbc.MakeBelow(dbc.SearchContext.synced, dbc.SearchContext.isAnyParentSelected);
            };

            Action<object> workPruneBelowStep = (state) => {
                ralveto.Project.Props5.DBConnection dbc = state as ralveto.Project.Props5.DBConnection;
                dbc.MakePruneBelow(dbc.SearchContext.synced, dbc.SearchContext.isAnyParentSelected);
            };

            // The cads flag adds each factory's main connection and the links flag adds each
            // accessible instance part's connection. After the wait, the shared tasks list is
            // cleared so the next phase waits only on its own tasks.
            Action<Action<object>, bool, bool> execTasks = (work, cads, links) => {
                foreach (var factory in items) {
                    if (cads) {
                        tasks.Add(Task.Factory.StartNew(work, factory.cad.dbc));
                    }
                    if (links) {
                        foreach (var cp in factory.cad.instanceCadParts) {
                            if (cp.AccessibleProps) {
                                tasks.Add(Task.Factory.StartNew(work, cp.dbc));
                            }
                        }
                    }
                }
                Task.WaitAll(tasks.ToArray());
                tasks.Clear();
            };

            Action<object> workSetIsAnyParentSelectedStep = (state) => {
                (state as EntitiesFactoryCad).SearchSetIsAnyParentSelected();
            };

            Action<Action<object>> execCadTasks = (work) => {
                foreach (var factory in items) {
                    tasks.Add(Task.Factory.StartNew(work, factory));
                }
                Task.WaitAll(tasks.ToArray());
                tasks.Clear();
            };

            // Begin search processing
            try {
                // Search state is reset both before and after the run, so a previous or failed
                // search cannot carry into this one.
                Search.Reset();

                var append_context = new ralveto.Project.Props5.Search.AppendContext { cancellationToken = userCancelState.Token };

                // isLink comes from a smart selection condition and is false for any other
                // condition type.
                append_context.isLink = (condition as ralveto.Project.Props5.Search.SmartSelectionCondition)?.IsLink ?? false;

                var result = await Search.Append(condition, append_context);
                if (!result.IsOk) {
                    // Append failures map to UserCancel when the library reports cancellation and
                    // to UnexpectedError otherwise; the finally block still resets all state.
                    if (result.res == amazon.lib.Result.UserCancel) {
                        return TreeModelResult.UserCancel;
                    }
                    return TreeModelResult.UnexpectedError;
                }

                Search.TranslateToPostfix(THIS.project);

                // Stored selections must become live entity lists before the steps read them.
                restoreSelectionFromStorages();

                // The step result is read from the first factory's main connection only, so at
                // least one factory is required.
                var mainDBC = items[0].cad.dbc;

                // Each iteration runs one step on every connection and then acts on the reported
                // result, until End is reported or cancel is requested.
                while (!userCancelState.request) {

                    execTasks(workStep, true, true);
                    var stepResult = mainDBC.SearchContext.resultStep;

                    if (stepResult == ralveto.Project.Props5.Search.ResultExecStep.End) {
                        break;
                    }


                    // Below: cad connections run first, then the per-factory parent-selected
                    // flags, then the link connections; each phase waits for the previous one and
                    // is skipped once cancel is requested.
                    if (stepResult == ralveto.Project.Props5.Search.ResultExecStep.Below) {
                        execTasks(workBelowStep, true, false);
                        if (!userCancelState.request) {
                            execCadTasks(workSetIsAnyParentSelectedStep);
                            if (!userCancelState.request) {
                                execTasks(workBelowStep, false, true);
                            }
                        }
                    }
                    else if (stepResult == ralveto.Project.Props5.Search.ResultExecStep.PruneBelow) {
                        // PruneBelow: the same first two phases, then pruning on cad and link
                        // connections together.
                        execTasks(workBelowStep, true, false);
                        if (!userCancelState.request) {
                            execCadTasks(workSetIsAnyParentSelectedStep);
                            if (!userCancelState.request) {
                                execTasks(workPruneBelowStep, true, true);
                            }
                        }
                    }
                }
            }
            finally {
                // Resets the search and every connection's search context and state pool on
                // return, exception and cancel paths alike.
                Search.Reset();
                foreach (EntitiesFactoryCad i in items) {
                    i.cad.dbc.SearchContext.Reset(i.cad.dbc);
                    i.cad.dbc.poolArrayStates.Reset();
                    foreach (InstanceCadPart p in i.cad.instanceCadParts) {
                        if (p.AccessibleProps) {
                            p.dbc.SearchContext.Reset(p.dbc);
                            p.dbc.poolArrayStates.Reset();
                        }
                    }
                }
            }

            // Cancel is checked last, so a cancel during the final step still reports UserCancel.
            return userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
        }

        /// <summary>
        /// Marks the entities whose triangles meet a six-plane section box. It acts only for a
        /// regular instance part that is drawable and has a tree, and only when exactly six cuts
        /// are given; otherwise states is left untouched.
        /// </summary>
        void doSectionBoxtCondition(ralveto.Project.Props5.ArrayStates states, ralveto.Project.Props5.DBConnection dbc, ralveto.Project.Props5.Search.SectionBoxCondition condition) {

            InstanceCadPartRegular ip = dbc.ownerObject as InstanceCadPartRegular;
            if (ip != null && ip.AccessibleDraw) {
                if (ip.cadPart.tree != null) {

                    if (condition.Sectioncuts != null && condition.Sectioncuts.Count == 6) {
                        Plane[] planes = new Plane[6];
                        for (int i = 0; i < 6; ++i) {
                            var pl = condition.Sectioncuts[i];
                            planes[i] = new Plane(TypeHelper.ToV3(pl.normal), pl.dist);
                        }
                        // The planes are transformed in place by the instance matrix before the
                        // tree query.
                        THIS.transformPlanes(ip.matrix, planes, planes);

                        ip.cadPart.tree.reportPlanesOverlappingNodex((int subPart, int triangleIndex) => {
                            // Packs sub-part and triangle into one index: sub-part 2 and triangle
                            // 5 give 2*65536+5 = 131077; the OR equals this sum only while
                            // triangleIndex is below 65536.
                            int indx = (subPart << 16) | triangleIndex;
                            // Indices outside objectToEntityMap, negative ones included, are
                            // ignored.
                            if (indx < 0 || indx >= dbc.objectToEntityMap.Length) {
                                return;
                            }
                            int eid = dbc.objectToEntityMap[indx];
                            states.Set(eid, true);
                        }, planes);

                        // Runs once, after all overlapping entities have been marked.
                        SelectionResolver.GroupResolveSelection(states, dbc);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Invokes a result callback when one is given; its exceptions are logged rather than
        /// rethrown, which keeps them out of the async void callers.
        /// </summary>
        void tryCatchAnswer<T>(Action<T> action, T param) {
            if (action == null) return;
            try {
                action(param);
            }
            catch (Exception e) {
                Log.WriteError(nameof(tryCatchAnswer), e);
            }
        }
    }

    #endregion
}

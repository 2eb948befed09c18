/*
 * Applies clash highlighting to the scene, rebuilds zone lookups from a saved search set, and
 * compares visual operation lists for merging. Each clash entry point starts a request, holds a
 * BatchModeGuard, clears earlier highlighting by taking a new clash revision, does the marking
 * inside Task.Run, then refreshes the render and disposes the guard after the await. Marking
 * stamps a DBConnection's IsSelectedStatesInHierarchy with the current revision, sets entity bits
 * in it, and then has every item apply the clash step for that revision. Zone rebuilding records
 * success or failure state, which tryUpdateZonesAsync reads to avoid repeating a search that
 * already failed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using bcf;
using fts;
using JsonFx.Json;
using ICSharpCode.SharpZipLib.Zip;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using aux;

using ralveto;
using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;
using vim;
using project.settings;
using Debug = UnityEngine.Debug;
using static UnityEngine.Object;
using static bcf.Topic;
using Notifier.protocol;
using static Notifier.protocol.ShareClashes;
using Vector3 = UnityEngine.Vector3;



/// <summary>
/// ############# Scene model
/// </summary>
public sealed partial class SceneBuilder
{
    private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
    {
        #region ClashShare

        /// <summary>
        /// Highlights one clash of the marker's clash group. ui_clash is wrapped in a one-element
        /// list, which is applied and, only when the result is OK, posted to the network master. A
        /// cancel or error result is not posted. When the marker has no clash items,
        /// UnexpectedError is returned before any request is started.
        /// </summary>
        public async Task<TreeModelResult> ApplyClashOneAsync(vim.Marker marker, ClashSingleV50 ui_clash, bool redIsOpaque, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            var clash_group = marker.clash;
            if (clash_group == null || clash_group.Items == null || clash_group.Items.Count == 0)
                return TreeModelResult.UnexpectedError;

            {
                // request_start must come before the worker runs. request_end in the worker's
                // finally pairs with it on every path, exceptions included.
                request_start(token, timeout_sec);
                var batch = new BatchModeGuard(this);
                // Clears the highlighting of any earlier apply before the new group is marked, so
                // only this clash is shown afterwards.
                resetClashes();

                List<ClashSingleV50> lst = null;
                // Marking runs inside Task.Run, and every exception is caught in the lambda and
                // turned into UnexpectedError, so the await yields a result instead of throwing.
                var res = await Task.Run(() =>
                {
                    try
                    {
                        // Group entities must be restored before applayClash. On a non-OK result
                        // the worker returns that result and lst stays null, which also suppresses
                        // the network post.
                        var res = restoreClashGroupEntities(clash_group);
                        if (res != TreeModelResult.OK)
                            return res;

                        lst = new List<ClashSingleV50>() { ui_clash };

                        applayClash(clash_group, redIsOpaque, lst);

                        // The cancel flag is read once, after applayClash returns. Nothing here
                        // undoes the marking already made when UserCancel is returned.
                        return userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        return TreeModelResult.UnexpectedError;
                    }
                    finally
                    {
                        request_end();
                    }
                });

                // The refresh and the guard disposal run after the worker finishes, whatever its
                // result.
                RefreshRender(false);
                batch.Dispose();

                // result ok except user cancel
                if (res == TreeModelResult.OK && lst != null)
                    Singleton<NetworkControl>.Instance.Client?.TryMasterPostClashes(marker, lst, redIsOpaque);
                return res;
            }
        }

        /// <summary>
        /// Highlights every clash of the group. Each ui_clashes entry becomes a ClashSingleV50
        /// whose index is its position in ui_clashes and whose red flags are copied from it. The
        /// result is posted to the network master only when it is OK.
        /// </summary>
        public async Task<TreeModelResult> ApplyClashAllAsync(vim.Marker marker, List<ClashV50> ui_clashes, bool redIsOpaque, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            var clash_group = marker.clash;
            if (clash_group == null || clash_group.Items == null || clash_group.Items.Count == 0)
                return TreeModelResult.UnexpectedError;

            {
                request_start(token, timeout_sec);
                var batch = new BatchModeGuard(this);
                resetClashes();

                List<ClashSingleV50> lst = null;
                var res = await Task.Run(() =>
                {
                    try
                    {
                        var res = restoreClashGroupEntities(clash_group);
                        if (res != TreeModelResult.OK)
                            return res;

                        int count = clash_group.Items.Count;

                        // count is the smaller of the two sizes and only sets the list's initial
                        // capacity. The loop adds one entry per ui_clashes element. Example: 5
                        // group items and 3 ui entries give capacity 3 and entries with indexes 0,
                        // 1 and 2.
                        if (count > ui_clashes.Count) count = ui_clashes.Count;

                        lst = new List<ClashSingleV50>(count);
                        int i = 0;
                        foreach(var item in ui_clashes)
                            lst.Add(new ClashSingleV50 { index = i++, IsRedFirst = item.IsRedFirst, IsRedSecond = item.IsRedSecond });

                        applayClash(clash_group, redIsOpaque, lst);

                        return userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        return TreeModelResult.UnexpectedError;
                    }
                    finally
                    {
                        request_end();
                    }
                });

                RefreshRender(false);
                batch.Dispose();

                // result ok except user cancel
                if (res == TreeModelResult.OK && lst != null)
                    Singleton<NetworkControl>.Instance.Client?.TryMasterPostClashes(marker, lst, redIsOpaque);
                return res;
            }
        }

        /// <summary>
        /// Highlights clashes given as entity lists. Each clash with entities gets its own
        /// revision: its entities are marked in their DBConnection state, and then every item
        /// applies the clash's opacity and color for that revision. A clash whose Entities is null
        /// is skipped and takes no revision. The cancel flag is read only after all clashes are
        /// done.
        /// </summary>
        public async Task<TreeModelResult> ApplyClashesAsync(List<ClashV60> itemsV60, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            if (itemsV60 == null || itemsV60.Count == 0)
                return TreeModelResult.UnexpectedError;

            request_start(token, timeout_sec);
            var batch = new BatchModeGuard(this);
            resetClashes();

            var res = await Task.Run(() =>
            {
                try
                {
                    foreach (var clash in itemsV60)
                    {
                        var ents = clash.Entities;
                        if (ents != null)
                        {
                            // A fresh revision for each clash keeps one clash's marks apart from
                            // the next, because a state stamped with an older revision is reset
                            // the first time it is touched below.
                            incClashesRevision();
                            var revision = clashesRevision;
                            foreach (var ent in ents)
                            {
                                var entities = TryGetFactory(ent);
                                if (entities is DBConnection dbc)
                                {
                                    var clash_revision_state = dbc.IsSelectedStatesInHierarchy;
                                    // This is a lazy reset: only the first entity of a factory
                                    // seen in this clash clears the state. Example: a factory last
                                    // stamped 7 with the revision now 9 is reset and stamped 9,
                                    // and later entities of that factory in the same clash only
                                    // add bits.
                                    if (clash_revision_state.Revision != revision)
                                    {
                                        clash_revision_state.Reset();
                                        clash_revision_state.Revision = revision;
                                    }
                                    clash_revision_state.Set(ent.IdInFactory, true);
                                }
                            }

                            // This runs after every entity of the clash is marked, so each item
                            // sees the complete set for this revision.
                            foreach (var item in items)
                                item.applayClashStep(clash.IsOpaque, clash.color, revision);
                        }
                    }

                    return userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally
                {
                    request_end();
                }
            });

            RefreshRender(false);
            batch.Dispose();
            return res;
        }

        /// <summary>
        /// Highlights shared clashes. Items name a scene part by sceneBindUniqueId. Regular CAD
        /// parts with props and draw access are marked through their DBConnection state, as in
        /// ApplyClashesAsync. Point cloud parts instead get a ClashV70Item with a center and
        /// contact points, applied straight to their factory. Ids that cannot be resolved are
        /// skipped without a log. The cancel flag is checked before each item and stops all
        /// remaining clashes.
        /// </summary>
        public async Task<TreeModelResult> ApplyShareClashesAsync(List<Notifier.protocol.ShareClashes.ClashV70> sclashesV70, TreeModelCancelToken token = null, double timeout_sec = 0)
        {
            if (sclashesV70 == null || sclashesV70.Count == 0)
                return TreeModelResult.UnexpectedError;

            request_start(token, timeout_sec);
            var batch = new BatchModeGuard(this);
            resetClashes();

            var res = await Task.Run(() =>
            {
                // One list is reused for every item's entity lookup and is cleared before each
                // use.
                var ids = new List<EntityID>();

                try
                {
                    foreach (var sclash in sclashesV70)
                    {
                        var items = sclash.items;
                        if (items != null)
                        {
                            incClashesRevision();
                            var revision = clashesRevision;
                            // The packed color is read as RGBA from the high byte to the low byte.
                            // Example: 0xFF000080 gives r 255, g 0, b 0, a 128.
                            var color = unchecked((uint)sclash.color);
                            var c = new Color32(unchecked((byte)(color >> 24 & 0x00ff)), unchecked((byte)(color >> 16 & 0x00ff)), unchecked((byte)(color >> 8 & 0x00ff)), unchecked((byte)(color >> 0 & 0x00ff))); ;

                            foreach (var item in items)
                            {
                                if (userCancelState.request)
                                    break;

                                // In an unchecked context this narrowing conversion never throws,
                                // so out-of-range values convert by bit truncation.
                                var perm = new PermanentInstanceCadPartId { sceneBindUniqueId = unchecked((long)item.sceneBindUniqueId) };
                                if (Find(perm, out EntityID entity_part))
                                {
                                    var i = GetInstanceCadPart(entity_part);
                                    if (i is InstanceCadPartRegular irp)
                                    {
                                        if (irp.AccessibleProps && irp.AccessibleDraw)
                                        {
                                            ids.Clear();
                                            // One evvirel id can map to several entities, and all
                                            // of them get marked. A count of zero leaves the state
                                            // untouched, including its revision.
                                            var cnt = i.dbc.GetEntityIDsByEvvirelId(unchecked((long)item.evvirelId), ids);
                                            if (cnt > 0)
                                            {
                                                var clash_revision_state = i.dbc.IsSelectedStatesInHierarchy;
                                                if (clash_revision_state.Revision != revision)
                                                {
                                                    clash_revision_state.Reset();
                                                    clash_revision_state.Revision = revision;
                                                }
                                                foreach (var ent in ids)
                                                    clash_revision_state.Set(ent.IdInFactory, true);
                                            }
                                        }
                                    }
                                    else if (i is InstanceCadPartPointCloud pcp)
                                    {
                                        // center holds flat floats: the first triple is the clash
                                        // center and any later triples are contact points, so at
                                        // least three values are required.
                                        var clash_item = new ClashV70Item
                                        {
                                            Center = new Vector3(item.center[0], item.center[1], item.center[2]),
                                            Entity = pcp.entityID,
                                        };

                                        if (item.center.Count > 3)
                                        {
                                            // This counts the whole triples after the center, and
                                            // integer division drops a trailing partial triple.
                                            // Example: 9 values give 2 contacts, read at k = 3 and
                                            // k = 6; 10 values still give 2.
                                            var cnt = item.center.Count / 3 - 1;
                                            clash_item.Contacts = new List<Vector3>(cnt);
                                            for (int j = 0; j < cnt; j++)
                                            {
                                                var k = (1 + j) * 3;
                                                clash_item.Contacts.Add(new Vector3(
                                                    item.center[k],
                                                    item.center[k + 1],
                                                    item.center[k + 2]));
                                            }
                                        }

                                        (TryGetFactory(pcp.entityID) as EntitiesFactoryCad)?.applayClashStep(sclash.isOpaque, c, clash_item);
                                    }
                                }
                            }

                            // A cancel breaks the item loop first, and this check then leaves the
                            // clash loop before the partly marked clash is applied to items.
                            if (userCancelState.request)
                                break;

                            // this.items is needed because the local items shadows the field here.
                            foreach (var item in this.items)
                                item.applayClashStep(sclash.isOpaque, c, revision);
                        }
                    }

                    return userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    return TreeModelResult.UnexpectedError;
                }
                finally
                {
                    request_end();
                }
            });

            RefreshRender(false);
            batch.Dispose();
            return res;
        }

        /// <summary>
        /// Taking a new revision makes every state stamped earlier out of date, and each item is
        /// then told to drop its clash look for that revision. It neither renders nor notifies the
        /// network.
        /// </summary>
        void resetClashes()
        {
            incClashesRevision();
            var revision = clashesRevision;
            foreach (var item in items)
                item.applayClashReset(revision);
        }

        /// <summary>
        /// The public form also refreshes rendering and, when a client exists, sends the reset to
        /// the network master.
        /// </summary>
        public void ResetClashes()
        {
            resetClashes();
            RefreshRender(false);
            Singleton<NetworkControl>.Instance.Client?.TryMasterPostResetClashes();
        }


        #endregion ClashShare

        #region zones

        /// <summary>
        /// Rebuilds zones only when an update is flagged as required. It skips the rebuild when the
        /// last failure was for the same search set GUID and the search sets change counter has not
        /// moved since. It returns true whenever an update was started, whatever that update's
        /// outcome.
        /// </summary>
        async Task<bool> tryUpdateZonesAsync()
        {
            if (!THIS.IsRequiresUpdateZones)
                return false;

            {
                if (THIS.zonesSearchSetRefEror != null && THIS.zonesSearchSetRef?.GUID == THIS.zonesSearchSetRefEror.GUID
                    && THIS.zonesCacheSearchSetsApiChangesCounter == vim.Marker.api.SearchSets.ChangesCounter)
                    return false;
            }

            await UpdateZonesAsync(CancellationToken.None, true);
            return true;
        }

        internal async Task<ResultInfo> UpdateZonesAsync(CancellationToken cancellationToken, bool Internal = false)
        {
            // Only a call that is not internal logs cancellation.
            if (!Internal)
                cancellationToken.Register(() => Log.Write("request update scene zones cancel from user"));
            Search.SetRef setRef;
            // The search set always comes from the current zone settings, not from an argument.
            setRef = global::project.settings.VisualTabModelImpl.Instance.Zones.SearchSetRef;

            var res = await updateZonesAsync(setRef, Internal);
            // The state written here drives tryUpdateZonesAsync. Success records the set and the
            // change counter. A user cancel only clears the error, so the next attempt retries.
            // Any other failure records the failing set and the counter at that moment, which
            // suppresses retries until the counter changes.
            if (res.IsOk)
            {
                THIS.zonesSearchSetRefEror = null;
                THIS.zonesSearchSetRef = setRef;
                THIS.zonesCacheSearchSetsApiChangesCounter = vim.Marker.api.SearchSets.ChangesCounter;
            }
            else if (res.res == Result.UserCancel)
            {
                THIS.zonesSearchSetRefEror = null;
            }
            else
            {
                THIS.zonesSearchSetRefEror = setRef;
                THIS.zonesCacheSearchSetsApiChangesCounter = vim.Marker.api.SearchSets.ChangesCounter;
            }
            return res;
        }

        async Task<ResultInfo> updateZonesAsync(Search.SetRef setRef, bool Internal = false)
        {
            // All three maps are cleared first, so an error or a null setRef leaves zones empty.
            THIS.zones.Clear();
            THIS.entityToZoneMap.Clear();
            THIS.objToEntityZoneMap.Clear();

            if (setRef != null)
            {
                var cond = new global::ralveto.Project.Props5.Search.SetCondition(setRef, null);


                var (res, entityes) = await SafeSearchAsync(cond, Internal, true);
                if (res != TreeModelResult.OK)
                {
                    Log.Write($"Zones search set '{setRef.GUID}' : '{setRef.Path.Last()}' error: {res}");
                    return TreeModelResult2ResultInfo(res);
                }

                // A zone's name is the first property value of the name attribute, or "name not
                // found" when there is none. nameMap is indexed below by each found entity.
                var (raw_res, nameMap) = await AttribValuesAsync(entityes, EntityAttributes.EvvirelNameAttrib, true, AttribBase.FlagsEnum.None, Internal, "Zones",
                        (TreeModelResultQuickAttribValues.Item item) => item.Props != null && item.Props.Count > 0 ? item.Props[0]?.Value.String : "name not found");
                if (!raw_res.IsOk)
                    return raw_res;

                {
                    int cnt_not_dbconnections = 0;
                    int cnt_not_linkLoad = 0;
                    int cnt_not_objects = 0;
                    // An entity becomes a zone only if it resolves to a DBConnection whose owner
                    // is a drawable regular CAD part with render objects. Other entities are
                    // counted by reason and logged after the loop rather than treated as errors.
                    foreach (var entity in entityes)
                    {
                        var ent = TryGetFactory(entity) as DBConnection;
                        if (ent == null)
                        {
                            cnt_not_dbconnections++;
                            continue;
                        }
                        var ip = ent.ownerObject as InstanceCadPartRegular;
                        if (ip == null || !ip.AccessibleDraw)
                        {
                            cnt_not_linkLoad++;
                            continue;
                        }

                        var objs = ent.GetAllObjectsEntityId(entity);
                        if (objs == null || objs.Count == 0)
                        {
                            cnt_not_objects++;
                            continue;
                        }

                        // ObjID pairs the part index with each render object, and it is the key of
                        // objToEntityZoneMap.
                        var objIDs = new List<ObjID>(objs.Count);
                        foreach (var obj in objs)
                            objIDs.Add(new ObjID(ip.index, obj));

                        var z = new ZoneData(entity, nameMap[entity], objIDs);
                        THIS.zones.Add(z);

                        THIS.entityToZoneMap.Add(entity, z);
                        // When zones share an object, the first zone added keeps it.
                        foreach (var objid in objIDs)
                            if (!THIS.objToEntityZoneMap.ContainsKey(objid))
                                THIS.objToEntityZoneMap.Add(objid, entity);
                    }

                    if (cnt_not_dbconnections != 0)
                        Log.Write($"Zones: {cnt_not_dbconnections} not objects");
                    if (cnt_not_linkLoad != 0)
                        Log.Write($"Zones: {cnt_not_linkLoad} objects in link not loaded");
                    if (cnt_not_objects != 0)
                        Log.Write($"Zones: {cnt_not_objects} objects not found render objects");
                }
            }
            return ResultInfo.Ok;
        }


        #endregion zones

        #region project 

        /// <summary>
        /// Explicit ISceneProps implementation that forwards every argument to the class's own
        /// SetUnitTransform.
        /// </summary>
        ResultInfo ISceneProps.SetUnitTransform(EntityID entity, ref UnitTransform unitTransform,
            in Vector3? rotationPoint, bool fromUndoRedo)
        {
            return SetUnitTransform(entity, ref unitTransform, in rotationPoint, fromUndoRedo);
        }

        #endregion project
        #region merge
        /// <summary>
        /// The new operation list a merge reads (cur's list, whose ignore_list entries it marks).
        /// </summary>
        struct MergeSourceState
        {
            public List<VisualOperation> vops;
        }

        /// <summary>
        /// The operations a merge reads and, once one differs, the result list copied from them.
        /// </summary>
        struct MergeResultState
        {
            public List<VisualOperation> vops;
            public List<VisualOperation> res;
        }

        /// <summary>
        /// Walks the prev and cur operation cursors in lockstep, both filtered to VOs. The lists
        /// are equal only when both end together and each pair matches in Op, in color when
        /// checkColor is set, and in selection. A selection also counts as different when something
        /// it depends on changed after cur's counters were captured: the search set state revision,
        /// the user property counters or the combined environment revision.
        /// </summary>
        bool isVisualOperationsEqual(HashSet<VisualOperationEnum> VOs, bool checkColor, ref MergeSourceState state)
        {
            var result = true;
            mergeVO.prev.Reset(VOs);
            mergeVO.prev.Next();
            mergeVO.cur.Reset(VOs); mergeVO.cur.Next();
            while (true)
            {
                // When cur is exhausted, the lists are equal only if prev is exhausted too. If
                // prev runs out first, cur has extra operations.
                if (mergeVO.cur.Cur == null)
                {
                    result = mergeVO.prev.Cur == null;
                    break;
                }
                if (mergeVO.prev.Cur == null)
                {
                    result = false; break;
                }
                if (mergeVO.prev.Cur.Op != mergeVO.cur.Cur.Op)
                {
                    result = false; break;
                }

                if (checkColor)
                {
                    // Casting to object selects the object overload of Equals.
                    if (!mergeVO.prev.Cur.Color.Equals((object)mergeVO.cur.Cur.Color))
                    {
                        result = false; break;
                    }
                }

                // The context is reset for each pair, so flags set by an earlier selection do not
                // carry over.
                mergeVO.equalsContext.Reset(mergeVO.cur.Cur.Selection.IsLink);
                // Distinct selection objects are compared by content, while the same object is
                // only checked for staleness in the else branch.
                if (mergeVO.cur.Cur.Selection != mergeVO.prev.Cur.Selection)
                {
                    if (!mergeVO.cur.Cur.Selection.Equals(mergeVO.prev.Cur.Selection, mergeVO.equalsContext))
                    {
                        result = false;
                        break;
                    }

                    if (mergeVO.equalsContext.existMarkerSearchSet && cur_markerSearchSetStateRevision != vim.Marker.api.SearchSets.StateRevision)
                    {
                        result = false;
                        break;
                    }

                    if (mergeVO.equalsContext.existPropertyCondition)
                    {
                        if (cur_UserPropsModifyCounter != THIS.project.UserProps.ModifyCounter ||
                            cur_UserPropValuesModifyCounter != UserPropValuesModifyCounter)
                        {
                            result = false;
                            break;
                        }
                    }

                    // Search sets and section boxes also depend on the environment, which is
                    // checked through revision_combined.
                    if (mergeVO.equalsContext.existMarkerSearchSet || mergeVO.equalsContext.existSectionBox)
                    {
                        if (cur_revision_combined != THIS.env.revision_combined)
                        {
                            result = false;
                            break;
                        }
                    }

                    // Only after every check passes does cur's selection take over prev's through
                    // internalSet with false.
                    mergeVO.cur.Cur.Selection.internalSet(mergeVO.prev.Cur.Selection, false);
                }
                else
                {
                    mergeVO.cur.Cur.Selection.FillEqualsContext(mergeVO.equalsContext);

                    if (mergeVO.equalsContext.existMarkerSearchSet && cur_markerSearchSetStateRevision != vim.Marker.api.SearchSets.StateRevision)
                    {
                        result = false;
                        break;
                    }

                    // In this branch a search set dependency also triggers the user property
                    // counter check.
                    if (mergeVO.equalsContext.existMarkerSearchSet || mergeVO.equalsContext.existPropertyCondition)
                    {
                        if (cur_UserPropsModifyCounter != THIS.project.UserProps.ModifyCounter ||
                            cur_UserPropValuesModifyCounter != UserPropValuesModifyCounter)
                        {
                            result = false;
                            break;
                        }
                    }

                    if (mergeVO.equalsContext.existMarkerSearchSet || mergeVO.equalsContext.existSectionBox)
                    {
                        if (cur_revision_combined != THIS.env.revision_combined)
                        {
                            result = false;
                            break;
                        }
                    }
                }
                mergeVO.prev.Next();
                mergeVO.cur.Next();
            }

            return result;
        }
        /// <summary>
        /// Sets cur's ignore_list flag for every operation whose Op is in VOs. ignore_list is
        /// indexed like state.vops, so state.vops must be cur's list.
        /// </summary>
        void markIgnoredOperations(HashSet<VisualOperationEnum> VOs, ref MergeSourceState state)
        {
            var count = state.vops.Count;
            for (int i = 0; i < count; i++)
            {
                if (VOs.Contains(state.vops[i].Op))
                {
                    mergeVO.cur.ignore_list[i] = true;
                }
            }
        }
        /// <summary>
        /// Creates the result list the first time it is needed, as a copy of the first count
        /// operations of vops. Later calls keep the existing list. count must not exceed
        /// vops.Count.
        /// </summary>
        void ensureResultList(int count, ref MergeResultState state)
        {
            if (state.res == null)
            {
                state.res = new List<VisualOperation>();
                for (int i = 0; i < count; i++)
                    state.res.Add(state.vops[i]);
            }
        }
        /// <summary>
        /// Reference-equal selections match without touching the shared equalsContext. Otherwise
        /// the context is reset for s0's link state and content equality decides.
        /// </summary>
        bool isSelectionEqual(SmartSelection s0, SmartSelection s1, ref MergeResultState state)
        {
            if (s0 == s1)
                return true;

            mergeVO.equalsContext.Reset(s0.IsLink);
            return s0.Equals(s1, mergeVO.equalsContext);
        }

        #endregion merge
    }
}

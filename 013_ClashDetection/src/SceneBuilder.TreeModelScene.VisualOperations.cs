/*
 * Keeps and applies the scene's list of visual operations (hide, isolate, colour, transparency,
 * require) and paints clash results onto scene entities. An incoming list is cleaned by
 * removeDublicates and makeIgnoreVisualOperations, then applied one operation at a time: each
 * operation's selection is made current (searched first if it is not resolved yet), the operation
 * is sent to every factory in items, and it is recorded in visualOperations.
 * removeNotRelevantVisualOperationsAndCheckAdd prunes that record as new operations arrive, so
 * getVisualOperations can return a short history that replays to the same state. The public async
 * entry points bracket their work with request_start/request_end and a BatchModeGuard, and do the
 * heavy work on the thread pool. The clash methods share clashesRevision, loadUnloadCounter and
 * the per-factory selected-state arrays.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon;
using amazon.lib;

using Newtonsoft.Json;
using static ralveto.Project;
using static ralveto.Project.Props5;
using vim;
using System.Linq;
using UnityEngine.EventSystems;
using Vector3 = UnityEngine.Vector3;
using ArrayStates = ralveto.Project.Props5.ArrayStates;

    public sealed partial class SceneBuilder
    {
        private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
        {
            /// <summary>
            /// Returns a list with redundant operations dropped, judged only against the operations
            /// kept before it. An operation is dropped when it repeats the last kept operation with
            /// the same colour and an equal selection. A three-step flip-flop on one selection
            /// (Hide, Unhide, Hide or Unhide, Hide, Unhide) collapses to its first step. If nothing
            /// is dropped, the same list instance comes back, so callers must not rely on getting a
            /// copy.
            /// </summary>
            private List<VisualOperation> removeDublicates(List<VisualOperation> vops)
            {
                // Stays null until the first drop, so an input with no duplicates costs no
                // allocation.
                List<VisualOperation> res = null;
                // Copies the first count inputs into res on the first drop. Every input before
                // that index has been kept, because res is still null, so the copy is exactly the
                // kept prefix.
                void tryClone(int count)
                {
                    if (res == null)
                    {
                        res = new List<VisualOperation>(); ;
                        for (int i = 0; i < count; i++)
                        {
                            res.Add(vops[i]);
                        }
                    }
                }
                // Identical references match at once. Otherwise the selections are compared
                // through the shared mergeVO.equalsContext.
                bool eqSelection(SmartSelection s0, SmartSelection s1)
                {
                    if (object.ReferenceEquals(s0, s1) == true)
                    {
                        return true;
                    }
                    // The shared context is reset before each comparison, with the first
                    // selection's IsLink, so state from an earlier comparison does not carry over.
                    mergeVO.equalsContext.Reset(s0.IsLink);
                    return s0.Equals(s1, mergeVO.equalsContext);
                }

                int cnt = vops.Count;
                // hide and unhide are the second-to-last and the last kept operations, whatever
                // their Op. They are not tied to the Hide and Unhide values.
                VisualOperation hide = null;
                VisualOperation unhide = null;
                for (int i = 0; i < cnt; i++)
                {
                    VisualOperation current = vops[i];
                    bool IsDublicate = false;
                    // Exact repeat: e.g. [Color red on S, Color red on S] keeps only the first
                    // entry. The same Op with a different colour or selection is kept.
                    if (unhide != null && unhide.Op == current.Op)
                    {
                        if (unhide.Color.Equals(current.Color) && eqSelection(unhide.Selection, current.Selection))
                        {
                            tryClone(i);
                            IsDublicate = true;
                        }
                    }
                    if (IsDublicate == false && unhide != null && hide != null)
                    {
                        // Flip-flop: e.g. [Hide S, Unhide S, Hide S]. At i = 2, tryClone(2) copies
                        // [Hide S, Unhide S], then the Unhide is removed below, leaving [Hide S].
                        if ((hide.Op == VisualOperationEnum.Hide && unhide.Op == VisualOperationEnum.Unhide && current.Op == VisualOperationEnum.Hide) ||
                            (hide.Op == VisualOperationEnum.Unhide && unhide.Op == VisualOperationEnum.Hide && current.Op == VisualOperationEnum.Unhide))
                        {
                            if (eqSelection(hide.Selection, unhide.Selection) && eqSelection(unhide.Selection, current.Selection))
                            {
                                // Виртуально вычищаем их
                                tryClone(i);
                                IsDublicate = true;

                                // res is non-null here because tryClone just ran, and its last
                                // entry is always the operation held in unhide.
                                res.RemoveAt(res.Count - 1);
                                // The window slides back one step. hide becomes null, so another
                                // flip-flop can only be found once two more operations have been
                                // kept.
                                unhide = hide;
                                hide = null;
                            }
                        }
                    }
                    if (IsDublicate == false)
                    {
                        hide = unhide;
                        unhide = current;
                        // While res is null, nothing is copied; tryClone rebuilds the prefix later
                        // if needed.
                        res?.Add(current);
                    }
                }
                // No drop happened, so the input already is the answer.
                if (res == null)
                {
                    return vops;
                }
                return res;
            }

            /// <summary>
            /// Hides every room, space, area and zone entity. It runs after UnhideAll and ShowAll,
            /// so those helper volumes stay hidden when the model is revealed. Entities whose
            /// factory cannot be found are skipped.
            /// </summary>
            private void HideRoomsAndOther()
            {
                bool b = false;
                if (THIS.IsExistRooms == true)
                {
                    foreach (var item in THIS.Rooms)
                    {
                        EntityID eid = item.EntityId;
                        IEntitiesFactory factory = TryGetFactory(eid);
                        factory?.EntitySetIsHidden(eid, true);
                    }
                    b = true;
                }
                if (THIS.IsExistSpaces == true)
                {
                    foreach (var item in THIS.Spaces)
                    {
                        EntityID eid = item.EntityId;
                        IEntitiesFactory factory = TryGetFactory(eid);
                        factory?.EntitySetIsHidden(eid, true);
                    }
                    b = true;
                }
                if (THIS.IsExistAreas == true)
                {
                    foreach (var item in THIS.Areas)
                    {
                        EntityID eid = item.EntityId;
                        IEntitiesFactory factory = TryGetFactory(eid);
                        factory?.EntitySetIsHidden(eid, true);
                    }
                    b = true;
                }
                if (THIS.IsExistZonesCache == true)
                {
                    foreach (var item in THIS.zones)
                    {
                        EntityID eid = item.EntityId;
                        IEntitiesFactory factory = TryGetFactory(eid);
                        factory?.EntitySetIsHidden(eid, true);
                    }
                    b = true;
                }
                // Factories are refreshed and a Hidden change is sent only if at least one of the
                // four categories exists. Otherwise nothing was touched.
                if (b == true)
                {
                    foreach (var item2 in items)
                    {
                        item2.EntitiesHiden(false);
                    }
                    THIS.sendChangedVisualState(new ChangedVisualState() { Hidden = true});
                }
            }

            /// <summary>
            /// Brings the scene back to its neutral state. The record is cleared first, and the
            /// four global resets go through doVisualOperation directly, so none of them is added
            /// to visualOperations.
            /// </summary>
            private void resetVisualOperations()
            {
                visualOperationsClear();
                doVisualOperation(VisualOperationEnum.UnhideAll, default);
                doVisualOperation(VisualOperationEnum.UnrequireAll, default);
                doVisualOperation(VisualOperationEnum.ResetAllColor, default);
                doVisualOperation(VisualOperationEnum.ResetAllTransparency, default);
            }

            /// <summary>
            /// Appends operations to the current state without resetting it. Duplicates are removed
            /// first. Any exception inside the worker is logged and returned as UnexpectedError,
            /// and request_end runs in the worker's finally whatever the outcome.
            /// </summary>
            public async Task<TreeModelResult> AddVisualOperationsAsync(List<VisualOperation> vops)
            {
                request_start();
                BatchModeGuard batch = new BatchModeGuard(this);
                TreeModelResult result = await Task.Run(async () =>
                {
                    try
                    {
                        // Zones are brought up to date before any selection is searched or
                        // operation applied, so the operations act on current zone entities.
                        await tryUpdateZonesAsync();
                        return await addVisualOperations(vops);
                    }
                    catch (Exception error)
                    {
                        Log.Write(error.ToString());
                        return TreeModelResult.UnexpectedError;
                    }
                    finally
                    {
                        request_end();
                    }
                });
                // A Selection change is sent after every call, even a failed one, because
                // addVisualOperations may have changed or cleared the selection on the way.
                THIS.sendChangedVisualState(new ChangedVisualState() { Selection = true });
                batch.Dispose();
                return result;
            }

            /// <summary>
            /// Entry point for a fresh list: optionally removes duplicates, builds the ignore
            /// flags, then applies. SetVisualOperationsAsync passes false because it has already
            /// removed duplicates itself.
            /// </summary>
            private async Task<TreeModelResult> addVisualOperations(List<VisualOperation> vops, bool tryRemoveDublicates = true)
            {
                if (tryRemoveDublicates == true)
                {
                    vops = removeDublicates(vops);
                }
                makeIgnoreVisualOperations(vops, out List<bool> ignore_list);
                return await addVisualOperations(vops, ignore_list);
            }

            /// <summary>
            /// Applies vops in order, using ignore_list as a parallel flag per index; both lists
            /// must have the same length. An ignored operation is only recorded, with its own
            /// selection, and never executed. Every other operation replaces the current selection
            /// with its own, resolves it by search when needed, and then is recorded and executed
            /// against it.
            /// </summary>
            private async Task<TreeModelResult> addVisualOperations(List<VisualOperation> vops, List<bool> ignore_list)
            {
                int cnt = vops.Count;
                VisualOperationEnum lastVisualOperation = VisualOperationEnum.None;
                for (int i = 0; i < cnt; i++)
                {
                    VisualOperation vop = vops[i];
                    // A None entry only carries a selection, so an ignored None leaves nothing to
                    // record.
                    if (ignore_list[i] == true)
                    {
                        if (vop.Op != VisualOperationEnum.None)
                        {
                            addVisualOperation(vop.Selection, vop.Op, vop.Color);
                        }
                        continue;
                    }
                    // The previous selection is dropped before the next one is installed, so
                    // operations do not act on the union of both selections.
                    if (smartSelection.Empty == false)
                    {
                        unSelectedAll();
                    }
                    // The link-found status is taken once. A status of 0 means the selection still
                    // has to be searched before it can be applied.
                    vop.Selection.ExecLinkFoundStatus = vop.Selection.CurrentLinkFoundStatus;
                    if (vop.Selection.ExecLinkFoundStatus == 0)
                    {
                        TreeModelResult result = await search(vop.Selection);
                        if (result != TreeModelResult.OK)
                        {
                            // A failed search stops the whole list. Operations already applied
                            // stay applied and recorded.
                            unSelectedAll();
                            return result;
                        }
                    }
                    // The operation's own selection object becomes the current one.
                    // smartSelectionChanged and the hierarchy invalidation make later code rebuild
                    // the selected states from it.
                    smartSelection.internalSet(vop.Selection, true);
                    smartSelectionChanged = true;
                    InvalidSelectedStatesInInHierarchy();
                    lastVisualOperation = vop.Op;
                    if (vop.Op != VisualOperationEnum.None)
                    {
                        addVisualOperation(vop.Op, vop.Color);
                        doVisualOperation(vop.Op, vop.Color);
                    }
                }
                // After a real operation, the selection is cleared. When the last applied entry is
                // a None, e.g. the trailing entry from getVisualOperations, its selection stays
                // current, which restores the user's selection on replay.
                if (lastVisualOperation != VisualOperationEnum.None)
                {
                    unSelectedAll();
                }
                return TreeModelResult.OK;
            }

            /// <summary>
            /// Отфильтровывает из коллекцию визуальных операций те, которые не влияют на состояние визуала. 
            /// </summary>
            /// <param name="vops"></param>
            /// <param name="forAppearSet"></param>
            /// <returns>Возвращаем коллекцию которая влияет на визуал</returns>
            public List<VisualOperation> RemoveIgnoredVisualOperations(List<VisualOperation> vops, bool forAppearSet)
            {
                int cnt = vops.Count;
                makeIgnoreVisualOperations(vops, out List<bool> ignore_list);
                List<VisualOperation> ret = new List<VisualOperation>(cnt);
                for (int i = 0; i < cnt; i++)
                {
                    if (ignore_list[i] == true)
                    {
                        continue;
                    }
                    VisualOperation vop = vops[i];
                    // For an appearance set, bare None entries carry no visual effect and are
                    // dropped.
                    if (forAppearSet == true)
                    {
                        if (vop.Op == VisualOperationEnum.None)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Otherwise only operations whose selection still reports a link-found
                        // status of 0 are kept.
                        if (vop.Selection.CurrentLinkFoundStatus != 0)
                        {
                            continue;
                        }
                    }
                    ret.Add(vop);
                }
                return ret;
            }

            /// <summary>
            /// Replaces the current visual state with vops. When zones did not change, link load
            /// state matches the last full apply, and mergeVisualOperations accepts the list, only
            /// the merge result is applied. Otherwise everything is reset and the whole list is
            /// replayed.
            /// </summary>
            public async Task<TreeModelResult> SetVisualOperationsAsync(List<VisualOperation> vops, TreeModelCancelToken token = null, double timeout_sec = 0)
            {
                request_start(token, timeout_sec);
                var batch = new BatchModeGuard(this);
                // The counter is sampled before the work, so a Selection change is sent only if
                // the selection actually changed during this call.
                long prevCounter = _smartSelectionChangedCounter;
                TreeModelResult result = await Task.Run(async () =>
                {
                    try
                    {
                        bool IsChanged = await tryUpdateZonesAsync();
                        vops = removeDublicates(vops);
                        List<bool> merged_ignore_list;
                        // visualOperations_linksLoadUnloadCounter is set only after a successful
                        // full apply. Any link load or unload since then forces the full path.
                        if ((IsChanged == false) && (visualOperations_linksLoadUnloadCounter == SceneBuilder.loadUnloadCounter) &&
                            mergeVisualOperations(vops, out merged_ignore_list) == true)
                        {
                            return await addVisualOperations(vops, merged_ignore_list);
                        }
                        else
                        {
                            // Full path: clear the record, undo all hide, require, colour and
                            // transparency effects, and drop the selection, so the list is applied
                            // from a neutral scene.
                            resetVisualOperations();
                            if (smartSelection.Empty == false)
                            {
                                unSelectedAll();
                            }
                            // Duplicates were already removed above, so the second removal is
                            // skipped.
                            TreeModelResult res = await addVisualOperations(vops, false);
                            if (res == TreeModelResult.OK)
                            {
                                // Stamped only on success. A failed full apply makes the next call
                                // take the full path again.
                                visualOperations_linksLoadUnloadCounter = SceneBuilder.loadUnloadCounter;
                            }
                            return res;
                        }
                    }
                    catch (Exception error)
                    {
                        Log.Write(error.ToString());
                        return TreeModelResult.UnexpectedError;
                    }
                    finally
                    {
                        request_end();
                    }
                });
                if (prevCounter != _smartSelectionChangedCounter)
                {
                    THIS.sendChangedVisualState(new ChangedVisualState() { Selection = true });
                }
                batch.Dispose();
                return result;
            }

            public List<VisualOperation> GetVisualOperations()
            {
                Wait();
                return getVisualOperations();
            }
            /// <summary>
            /// Copies the record and appends a None operation holding a clone of the current
            /// selection. Feeding this list back through SetVisualOperationsAsync restores both the
            /// appearance and the selection.
            /// </summary>
            private List<VisualOperation> getVisualOperations()
            {
                List<VisualOperation> visOp = new List<VisualOperation>(visualOperations.Count + 1);
                foreach (var item in visualOperations)
                {
                    visOp.Add(item);
                }
                visOp.Add(VisualOperation.CreateNone(smartSelection.Clone()));
                return visOp;
            }

            public SmartSelection GetCurrentSelection()
            {
                Wait();
                return getCurrentSelection();
            }
            private SmartSelection getCurrentSelection()
            {
                // A clone, so callers cannot change the live selection through the returned
                // object.
                return smartSelection.Clone();
            }

            /// <summary>
            /// Applies one operation to the current selection. It returns OK on every path that
            /// does not throw.
            /// </summary>
            public async Task<TreeModelResult> DoVisualOperation(VisualOperationEnum op, Color32 color, TreeModelCancelToken token = null, double timeout_sec = 0)
            {
                // None has no visual effect.
                if (op == VisualOperationEnum.None)
                {
                    return TreeModelResult.OK;
                }
                if (op == VisualOperationEnum.UnhideAll || op == VisualOperationEnum.ShowAll)
                {
                    // UnhideAll and ShowAll also call HideRoomsAndOther, which needs current
                    // zones. When zones are stale, the update and the operation run on the thread
                    // pool inside request and batch brackets. Exceptions on this path are not
                    // caught here; the finally blocks still end the request and dispose the batch.
                    if (THIS.IsRequiresUpdateZones == true)
                    {
                        request_start(token, timeout_sec);
                        BatchModeGuard batch = new BatchModeGuard(this);
                        try
                        {
                            await Task.Run(async () =>
                            {
                                try
                                {
                                    await tryUpdateZonesAsync();
                                    await Task.Run(() =>
                                    {
                                        addVisualOperation(op, color);
                                        doVisualOperation(op, color);
                                    });
                                }
                                finally
                                {
                                    request_end();
                                }
                            });
                        }
                        finally
                        {
                            batch.Dispose();
                        }
                        // Skips the synchronous path, so the operation is not applied a second
                        // time.
                        goto __return;
                    }
                }
                // Synchronous path: the operation is recorded and applied on the calling thread
                // inside a CollectChangedVisualState scope.
                Wait();
                using (new CollectChangedVisualState(false))
                {
                    addVisualOperation(op, color);
                    doVisualOperation(op, color);
                }
            // The render refresh gets true for operations that change visibility or requirement.
            // Colour, transparency and their resets pass false.
            __return:
                RefreshRender((op == VisualOperationEnum.Hide) || (op == VisualOperationEnum.Unhide) || (op == VisualOperationEnum.Isolate) ||
                    (op == VisualOperationEnum.IsolateInTransparency) || (op == VisualOperationEnum.UnhideAll) ||
                    (op == VisualOperationEnum.Require) || (op == VisualOperationEnum.Unrequire) || (op == VisualOperationEnum.UnrequireAll) || (op == VisualOperationEnum.ShowAll));
                return TreeModelResult.OK;
            }

            /// <summary>
            /// Builds one flag per operation, true when a later Isolate or IsolateInTransparency
            /// makes it irrelevant. Every earlier Hide, Unhide, UnhideAll, Transparent or isolate
            /// is flagged; Color, Require and the reset operations are not. E.g. [Hide A, Color B,
            /// Isolate C] gives [true, false, false]. The last isolate is never flagged.
            /// </summary>
            private void makeIgnoreVisualOperations(List<VisualOperation> vops, out List<bool> ignore_list)
            {
                int cnt = vops.Count;
                ignore_list = new List<bool>(cnt);
                for (int i = 0; i < cnt; i++)
                {
                    ignore_list.Add(false);
                }
                for (int i = 0; i < cnt; i++)
                {
                    VisualOperationEnum op = vops[i].Op;
                    switch (op)
                    {
                        case VisualOperationEnum.Isolate:
                        case VisualOperationEnum.IsolateInTransparency:
                            {
                                // Every earlier index is rescanned for each isolate, so the cost
                                // grows with the square of the count when the list holds many
                                // isolates.
                                for (int j = 0; j < i; j++)
                                {
                                    VisualOperationEnum prev_op = vops[j].Op;
                                    switch (prev_op)
                                    {
                                        case VisualOperationEnum.Hide:
                                        case VisualOperationEnum.Unhide:
                                        case VisualOperationEnum.UnhideAll:
                                        case VisualOperationEnum.Transparent:
                                        case VisualOperationEnum.Isolate:
                                        case VisualOperationEnum.IsolateInTransparency:
                                            {
                                                ignore_list[j] = true;
                                                break;
                                            }
                                    }
                                }
                                break;
                            }
                    }
                }
            }

            /// <summary>
            /// Removes recorded operations made obsolete by add_op and returns whether add_op
            /// itself should be recorded. Operations not listed below are always recorded and
            /// remove nothing.
            /// </summary>
            private bool removeNotRelevantVisualOperationsAndCheckAdd(VisualOperationEnum add_op)
            {
                switch (add_op)
                {
                    case VisualOperationEnum.UnhideAll:
                        {
                            // UnhideAll clears all recorded hide state. It is kept only if an
                            // Isolate is still on record. An IsolateInTransparency alone does not
                            // keep it.
                            visualOperations.RemoveAll(item => (((item.Op == VisualOperationEnum.Hide) || (item.Op == VisualOperationEnum.Unhide) || (item.Op == VisualOperationEnum.UnhideAll))));
                            return visualOperations.Exists(item => (((item.Op == VisualOperationEnum.Isolate))));
                        }
                    case VisualOperationEnum.Isolate:
                    case VisualOperationEnum.IsolateInTransparency:
                        {
                            // A new isolate supersedes any previous isolate of either kind.
                            visualOperations.RemoveAll(item => (((item.Op == VisualOperationEnum.Isolate) || (item.Op == VisualOperationEnum.IsolateInTransparency))));
                            return true;
                        }
                    case VisualOperationEnum.UnrequireAll:
                        {
                            // The global resets for requirement and colour wipe their whole family
                            // and are not recorded, because the state they leave is the default.
                            visualOperations.RemoveAll(item => (((item.Op == VisualOperationEnum.Require) || (item.Op == VisualOperationEnum.Unrequire) || (item.Op == VisualOperationEnum.UnrequireAll))));
                            return false;
                        }
                    case VisualOperationEnum.ResetAllColor:
                        {
                            visualOperations.RemoveAll(item => (((item.Op == VisualOperationEnum.Color) || (item.Op == VisualOperationEnum.ResetColor) || (item.Op == VisualOperationEnum.ResetAllColor))));
                            return false;
                        }
                    case VisualOperationEnum.ResetAllTransparency:
                        {
                            visualOperations.RemoveAll(item => (((item.Op == VisualOperationEnum.Transparent) || (item.Op == VisualOperationEnum.ResetTransparency) || (item.Op == VisualOperationEnum.ResetAllTransparency))));
                            // ResetAllTransparency is kept only while an IsolateInTransparency
                            // remains on record.
                            return visualOperations.Exists(item => (((item.Op == VisualOperationEnum.IsolateInTransparency))));
                        }
                    case VisualOperationEnum.ShowAll:
                        {
                            // ShowAll clears the hide, transparency and isolate families and is
                            // itself not recorded. Recorded Color and Require entries survive it.
                            visualOperations.RemoveAll(item => (((item.Op == VisualOperationEnum.Hide) || (item.Op == VisualOperationEnum.Unhide) || (item.Op == VisualOperationEnum.UnhideAll) ||
                                (item.Op == VisualOperationEnum.Transparent) || (item.Op == VisualOperationEnum.Isolate) || (item.Op == VisualOperationEnum.IsolateInTransparency))));
                            return false;
                        }
                }
                return true;
            }

            /// <summary>
            /// Records op against the current selection. Global operations get an empty-condition
            /// selection, because they do not depend on what is selected.
            /// </summary>
            private void addVisualOperation(VisualOperationEnum op, Color32 color)
            {
                if (removeNotRelevantVisualOperationsAndCheckAdd(op) == false)
                {
                    return;
                }
                SmartSelection selection = null;
                if ((op == VisualOperationEnum.ResetAllColor) || (op == VisualOperationEnum.ResetAllTransparency) || (op == VisualOperationEnum.ShowAll) || (op == VisualOperationEnum.UnhideAll) || (op == VisualOperationEnum.UnrequireAll))
                {
                    selection = new SmartSelection(default(Search.SmartSelectionCondition.ModeEnum), new List<Search.Condition>());
                }
                else
                {
                    // A clone, so later changes to the live selection do not alter the recorded
                    // entry.
                    selection = smartSelection.Clone();
                }
                visualOperations.Add(VisualOperation.UnsafeCreate(op, selection, color));
            }

            /// <summary>
            /// Records op with the caller's selection object as it is, with no clone. This is used
            /// for ignored operations that are kept only in the record.
            /// </summary>
            private void addVisualOperation(SmartSelection smartSelection, VisualOperationEnum op, Color32 color)
            {
                if (removeNotRelevantVisualOperationsAndCheckAdd(op) == true)
                {
                    visualOperations.Add(VisualOperation.UnsafeCreate(op, smartSelection, color));
                }
            }

            /// <summary>
            /// Sends op to every factory in items, then reports which visual aspects changed.
            /// Operations without a case, e.g. None, do nothing and send nothing.
            /// </summary>
            private void doVisualOperation(VisualOperationEnum op, Color32 color)
            {
                switch (op)
                {
                    // Hide, Unhide, Require and Unrequire act on the factories' selected entities
                    // without rebuilding the hierarchy states first.
                    case VisualOperationEnum.Hide:
                        {
                            foreach (var item in items)
                            {
                                item.EntitiesSelectedHide(false);
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Hidden = true });
                            break;
                        }
                    case VisualOperationEnum.Unhide:
                        {
                            foreach (var item in items)
                            {
                                item.EntitiesSelectedUnhide(false);
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Hidden = true });
                            break;
                        }
                    // Isolate, Color, IsolateInTransparency, Transparent, ResetColor and
                    // ResetTransparency call MakeSelectedStatesInInHierarchy first, so the
                    // factories see the selected states built for the whole hierarchy.
                    case VisualOperationEnum.Isolate:
                        {
                            MakeSelectedStatesInInHierarchy();
                            foreach (var item in items)
                            {
                                item.EntitiesSelectedIsolate(false);
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Hidden = true, Transparency = true });
                            break;
                        }
                    case VisualOperationEnum.Color:
                        {
                            MakeSelectedStatesInInHierarchy();
                            foreach (var item in items)
                            {
                                item.EntitiesSelectedColor(color);
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Color = true });
                            break;
                        }
                    // Reveals everything, then hides rooms, spaces, areas and zones again. ShowAll
                    // below does the same and also reports a transparency change.
                    case VisualOperationEnum.UnhideAll:
                        {
                            foreach (var item in items)
                            {
                                item.EntitiesUnhideAll();
                            }
                            HideRoomsAndOther();
                            THIS.sendChangedVisualState(new ChangedVisualState() { Hidden = true });
                            break;
                        }
                    case VisualOperationEnum.IsolateInTransparency:
                        {
                            MakeSelectedStatesInInHierarchy();
                            foreach (var item in items)
                            {
                                item.EntitiesSelectedIsolateInTransparency(color);
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Hidden = true, Transparency = true });
                            break;
                        }
                    case VisualOperationEnum.Transparent:
                        {
                            MakeSelectedStatesInInHierarchy();
                            foreach (var item in items)
                            {
                                item.EntitiesSelectedTransparent(color);
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Transparency = true });
                            break;
                        }
                    case VisualOperationEnum.ResetColor:
                        {
                            MakeSelectedStatesInInHierarchy();
                            foreach (var item in items)
                            {
                                item.EntitiesSelectedResetColor();
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Color = true });
                            break;
                        }
                    case VisualOperationEnum.ResetTransparency:
                        {
                            MakeSelectedStatesInInHierarchy();
                            foreach (var item in items)
                            {
                                item.EntitiesSelectedResetTransparency();
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Transparency = true });
                            break;
                        }
                    case VisualOperationEnum.ResetAllColor:
                        {
                            foreach (var item in items)
                            {
                                item.EntitiesResetColor();
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Color = true });
                            break;
                        }
                    case VisualOperationEnum.ResetAllTransparency:
                        {
                            foreach (var item in items)
                            {
                                item.EntitiesResetTransparency();
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Transparency = true });
                            break;
                        }
                    case VisualOperationEnum.Require:
                        {
                            foreach (var item in items)
                            {
                                item.EntitiesSelectedRequire(false);
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Require = true });
                            break;
                        }
                    case VisualOperationEnum.Unrequire:
                        {
                            foreach (var item in items)
                            {
                                item.EntitiesSelectedUnrequire(false);
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Require = true });
                            break;
                        }
                    case VisualOperationEnum.UnrequireAll:
                        {
                            foreach (var item in items)
                            {
                                item.EntitiesUnrequireAll();
                            }
                            THIS.sendChangedVisualState(new ChangedVisualState() { Require = true });
                            break;
                        }
                    case VisualOperationEnum.ShowAll:
                        {
                            foreach (var item in items)
                            {
                                item.EntitiesShowAll();
                            }
                            HideRoomsAndOther();
                            THIS.sendChangedVisualState(new ChangedVisualState() { Hidden = true, Transparency = true });
                            break;
                        }
                }
            }

            /// <summary>
            /// The foreach casts each entry of items to EntitiesFactoryCad, so an entry of another
            /// type would throw InvalidCastException.
            /// </summary>
            private void updateObjectsAllHideRequireSelect()
            {
                foreach (EntitiesFactoryCad item in items)
                {
                    item.updateObjectsAllHideRequireSelect();
                }
            }

            /// <summary>
            /// Despite the name, it moves clashesRevision one step down; each call gives the next
            /// value of the negative sequence. E.g. -1 becomes -2.
            /// </summary>
            private void incClashesRevision()
            {
                // If the value was 0 or above, or the step wrapped past the minimum to a positive
                // number, the check below puts it back to -1.
                clashesRevision--;
                if (clashesRevision >= 0)
                {
                    //Переполнение, сбрасываем счётчик до -1
                    clashesRevision = -1;
                }
            }

            /// <summary>
            /// An RClash is preferred when present; otherwise the plain clash is restored.
            /// </summary>
            Task<TreeModelResult> ITreeModelSwitchback.RestoreClashGroupEntities(vim.Marker clashData)
            {
                if (clashData.rclash != null)
                {
                    return restoreClashGroupEntitiesAsync(clashData.rclash);
                }
                return restoreClashGroupEntitiesAsync(clashData.clash);
            }

            /// <summary>
            /// RClash groups need no restoring and complete at once with OK.
            /// </summary>
            private Task<TreeModelResult> restoreClashGroupEntitiesAsync(vim.Marker.RClash clashGroup)
            {
                return Task.FromResult(TreeModelResult.OK);
            }

            private async Task<TreeModelResult> restoreClashGroupEntitiesAsync(vim.Marker.Clash clashGroup)
            {
                // Fast path: the group's caches were already rebuilt for the current link load
                // state, so no request is started.
                if (clashGroup.cacheRevision == loadUnloadCounter)
                {
                    return TreeModelResult.OK;
                }
                request_start();
                return await Task.Run(() =>
                {
                    try
                    {
                        return restoreClashGroupEntities(clashGroup);
                    }
                    catch (Exception error)
                    {
                        Log.Write(error.ToString());
                        return TreeModelResult.UnexpectedError;
                    }
                    finally
                    {
                        request_end();
                    }
                });
            }

            /// <summary>
            /// Rebuilds the clash group's entity caches through every DBConnection in
            /// entitiesFactories, in parallel, and stamps the group with the current
            /// loadUnloadCounter on success.
            /// </summary>
            private TreeModelResult restoreClashGroupEntities(vim.Marker.Clash clash_group)
            {
                // Checked again because the scene may have been restored between the async check
                // and the start of this worker.
                if (clash_group.cacheRevision == SceneBuilder.loadUnloadCounter)
                {
                    return TreeModelResult.OK;
                }
                List<Task> tasks = new List<Task>();
                foreach (var entitiesFactory in entitiesFactories)
                {
                    // A cancel request stops new tasks from starting. Tasks already started still
                    // run to the end below.
                    if (userCancelState.request == true)
                    {
                        break;
                    }
                    if ((entitiesFactory == null) || !(entitiesFactory is DBConnection))
                    {
                        continue;
                    }
                    // The factory is passed as task state and cast back inside the task.
                    tasks.Add(Task.Factory.StartNew((_dbc) => (_dbc as DBConnection).RestoreClashGroupEntities(clash_group), entitiesFactory));
                }
                // Task.WaitAll throws AggregateException if any restore task faults. The async
                // wrapper then returns UnexpectedError, and the group is not stamped.
                Task.WaitAll(tasks.ToArray());
                // A cancelled restore is not stamped, so the next call tries the whole group
                // again.
                if (userCancelState.request == true)
                {
                    return TreeModelResult.UserCancel;
                }
                clash_group.cacheRevision = SceneBuilder.loadUnloadCounter;
                return TreeModelResult.OK;
            }


            /// <summary>
            /// Converts clash groups into the share protocol form. Each entity is resolved through
            /// its scene bind id; regular parts keep their evvirelId and point-cloud parts carry
            /// coordinates. Groups that end up with no items are left out.
            /// </summary>
            private List<Notifier.protocol.ShareClashes.ClashV70> prepareForShare(List<SceneBuilder.ClashV70> itemsV70)
            {
                List<Notifier.protocol.ShareClashes.ClashV70> ret = new List<Notifier.protocol.ShareClashes.ClashV70>(itemsV70.Count);
                foreach (SceneBuilder.ClashV70 item in itemsV70)
                {
                    // The colour is packed into one integer as R, G, B, A from high to low byte.
                    // E.g. r = 255, g = 0, b = 0, a = 255 gives the bits 0xFF0000FF.
                    Notifier.protocol.ShareClashes.ClashV70 prepared_item = new Notifier.protocol.ShareClashes.ClashV70()
                    {
                        color = ((item.color.r) << 24) |
                        ((item.color.g) << 16) |
                        ((item.color.b) << 8) |
                        (item.color.a),
                        isOpaque = item.IsOpaque,
                        items = new List<Notifier.protocol.ShareClashes.ClashV70Item>(item.Items.Count)
                    };

                    // Only the previous pair of ids is tracked, so only runs of adjacent repeats
                    // collapse. Because the pair starts at 0 and 0, a leading item whose two ids
                    // are both 0 is treated as a repeat and skipped.
                    ulong prevUniqueId = 0; ulong prevRevitId = 0;

                    foreach (ClashV70Item item2 in item.Items)
                    {
                        if (prevUniqueId != item2.sceneBindUniqueId || prevRevitId != item2.evvirelId)
                        {
                            prevUniqueId = item2.sceneBindUniqueId;
                            prevRevitId = item2.evvirelId;

                            PermanentInstanceCadPartId permanentId = new PermanentInstanceCadPartId()
                            {
                                sceneBindUniqueId = (long)item2.sceneBindUniqueId
                            };
                            // Items whose scene bind id does not map to a loaded entity are
                            // skipped.
                            if (Find(permanentId, out EntityID entityId))
                            {
                                Notifier.protocol.ShareClashes.ClashV70Item prepared_item_add = new Notifier.protocol.ShareClashes.ClashV70Item()
                                {
                                    sceneBindUniqueId = item2.sceneBindUniqueId
                                };
                                SceneBuilder.InstanceCadPart instanceCadPart = GetInstanceCadPart(entityId);
                                // Regular parts are sent with their evvirelId. Point-cloud parts
                                // are sent with coordinates. Other part kinds are dropped.
                                if (instanceCadPart is SceneBuilder.InstanceCadPartRegular)
                                {
                                    prepared_item_add.evvirelId = item2.evvirelId;
                                    prepared_item.items.Add(prepared_item_add);
                                }
                                else if (instanceCadPart is SceneBuilder.InstanceCadPartPointCloud)
                                {
                                    // center is a flat float list: the centre first, then every
                                    // contact point. E.g. one contact gives 6 values, (cx, cy, cz,
                                    // px, py, pz).
                                    prepared_item_add.center = new List<float>() { item2.Center.x, item2.Center.y, item2.Center.z };
                                    if (item2.Contacts?.Count > 0)
                                    {
                                        foreach (Vector3 pnt in item2.Contacts)
                                        {
                                            prepared_item_add.center.Add(pnt.x);
                                            prepared_item_add.center.Add(pnt.y);
                                            prepared_item_add.center.Add(pnt.z);
                                        }
                                    }
                                    prepared_item.items.Add(prepared_item_add);
                                }
                            }
                        }
                    }

                    // A group is shared only if at least one of its items survived.
                    if (prepared_item.items.Count > 0)
                    {
                        ret.Add(prepared_item);
                    }
                }
                return ret;
            }

            /// <summary>
            /// Marks the entities of one side of each clash in their DBConnection's selected-state
            /// array under the given revision, then has every CAD factory apply that step with the
            /// colour and opacity. Per clash, cache0 is chosen when the first side's red flag
            /// equals IsRed and cache1 when the second side's does; when both match, cache1 is the
            /// one used.
            /// </summary>
            private void applayClashStep(vim.Marker.Clash clash_group, List<SceneBuilder.ClashSingleV50> lst, bool IsRed, bool IsOpaque, Color32 color, int revizion)
            {
                foreach (SceneBuilder.ClashSingleV50 item in lst)
                {
                    List<EntityID> cache = null;
                    if (item.IsRedFirst == IsRed)
                    {
                        cache = clash_group.Items[item.index].cache0;
                    }
                    if (item.IsRedSecond == IsRed)
                    {
                        cache = clash_group.Items[item.index].cache1;
                    }
                    if (cache != null)
                    {
                        foreach (EntityID instancePartID in cache)
                        {
                            IEntitiesFactory factory = TryGetFactory(instancePartID);
                            if (factory is DBConnection dbc)
                            {
                                ArrayStates stt = dbc.IsSelectedStatesInHierarchy;
                                // An array that still holds another revision is cleared first.
                                // Marks from an earlier step are discarded this way, and only in
                                // factories this step touches.
                                if (stt.Revision != revizion)
                                {
                                    stt.Reset();
                                    stt.Revision = revizion;
                                }
                                stt.Set(instancePartID.IdInFactory, true);
                            }
                        }
                    }
                }
                // Every CAD factory is called, whether or not it received marks in this step.
                foreach (EntitiesFactoryCad cadfactory in items)
                {
                    cadfactory.applayClashStep(IsOpaque, color, revizion);
                }
            }

            /// <summary>
            /// Paints a clash group in two passes, each under a fresh revision: red sides in
            /// Color_Red with redIsOpaque, then the other sides in Color_Green with the opposite
            /// opacity. E.g. starting from -5, the red pass uses -6 and the green pass uses -7.
            /// </summary>
            private void applayClash(vim.Marker.Clash clash_group, bool redIsOpaque, List<SceneBuilder.ClashSingleV50> lst)
            {
                incClashesRevision();
                applayClashStep(clash_group, lst, true, redIsOpaque, Color_Red, clashesRevision);
                incClashesRevision();
                // The second revision change makes the green pass clear the red marks in any array
                // it touches, instead of adding to them.
                applayClashStep(clash_group, lst, false, !redIsOpaque, Color_Green, clashesRevision);
            }
        }
    }

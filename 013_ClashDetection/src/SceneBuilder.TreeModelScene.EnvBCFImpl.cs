/*
 * Converts between BCF viewpoint components and the scene's visual operations in both directions,
 * finds a camera target point, tracks which heads are loaded together with their persisted form,
 * guards nested batch updates, and walks lists of visual operations. EnvBCFImpl registers a cancel
 * listener and starts a model request in its constructor, and Finish undoes both, so each import
 * or export session runs between those two calls. Cancellation reaches import through the tree
 * model token and reaches export through the CancellationTokenSource. SavedHeadsLoadedStorage
 * loads its state lazily from the project and writes it back as a packed byte array of permanent
 * ids.
 */
using amazon.lib;
using iGUI;
using RTL;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using static ralveto.Project.Props5;
using System.Runtime.CompilerServices;
using FTS;
using db = ralveto.db;
using Evvirel.Clashes;
using bcf;
using Component = bcf.Component;

public sealed partial class SceneBuilder
{
    private partial class TreeModelScene : ITreeModel, ISceneProps, IHeads, ITreeModelSwitchback
    {
        private partial class EnvBCFImpl : IEnvBCFImpl, vim.MarkerAPI.IEnvBCF
        {
            /// <summary>
            /// Builds the visual operations in a fixed order: isolate first, then one color
            /// operation per usable coloring entry, then the selection as a None operation. If no
            /// component group yields anything, the result stays Ok and VisualOperations is left
            /// unset.
            /// </summary>
            public vim.MarkerAPI.EnvBCFImportResult ImportVisual(bcf.Components components)
            {
                var result = new vim.MarkerAPI.EnvBCFImportResult();
                result.Result = ResultInfo.Ok; // success
                List<VisualOperation> vops = null;
                // Isolation is imported only when default visibility is explicitly specified and
                // false and there are exceptions; a default-visible viewpoint with hidden
                // exceptions produces no operation at all.
                if (components.Visibility != null && components.Visibility.DefaultVisibilitySpecified && !components.Visibility.DefaultVisibility && components.Visibility.Exceptions != null && components.Visibility.Exceptions.Length > 0)
                {
                    var ss_isolate = model.SelectionByBCFComponets(components.Visibility.Exceptions);
                    // Every selection lookup is followed by a cancel check, so a cancel during any
                    // lookup returns UserCancelled with no visual operations attached.
                    if (model.userCancelState.request)
                    {
                        result.Result = new ResultInfo(amazon.lib.Result.UserCancelled);
                        return result;
                    }
                    if (ss_isolate != null)
                    {
                        if (vops == null) vops = new List<VisualOperation>();
                        // Isolate carries no real color, so Color.clear is passed as the color
                        // argument.
                        vops.Add(VisualOperation.UnsafeCreate(VisualOperationEnum.Isolate, ss_isolate, UnityEngine.Color.clear));
                    }
                }
                if (components.Coloring != null && components.Coloring.Length > 0)
                {
                    foreach (var cc in components.Coloring)
                    {
                        var color_str = cc.Color;
                        // Entries whose color string does not parse, or that list no components,
                        // are skipped silently rather than failing the import.
                        if (TryBCFColor2Color(color_str, out Color32 color) && cc.Component != null && cc.Component.Length > 0)
                        {
                            var ss_coloring = model.SelectionByBCFComponets(cc.Component);
                            if (model.userCancelState.request)
                            {
                                result.Result = new ResultInfo(amazon.lib.Result.UserCancelled);
                                return result;
                            }
                            if (ss_coloring != null)
                            {
                                if (vops == null) vops = new List<VisualOperation>();
                                vops.Add(VisualOperation.UnsafeCreate(VisualOperationEnum.Color, ss_coloring, color));
                            }
                        }
                    }
                }
                if (components.Selection != null && components.Selection.Length > 0)
                {
                    // Current selection states are saved before the BCF selection is applied;
                    // Finish calls RestoreIsSelectedStates to put them back.
                    model.SaveIsSelectedStates();
                    var ss = model.SelectionByBCFComponets(components.Selection);
                    if (model.userCancelState.request)
                    {
                        result.Result = new ResultInfo(amazon.lib.Result.UserCancelled);
                        return result;
                    }
                    if (ss != null)
                    {
                        if (vops == null) vops = new List<VisualOperation>();
                        vops.Add(VisualOperation.CreateNone(ss));
                    }
                }
                if (vops != null)
                {
                    // Only the OK outcome attaches storage; a cancel or any other outcome returns
                    // an error with VisualOperations left unset.
                    switch (model._prepareForSave(vops, false))
                    {
                        case TreeModelResult.OK:
                            result.VisualOperations = model.THIS.makeVisualOperationsStorage(vops, false);
                            break;
                        case TreeModelResult.UserCancel:
                            result.Result = new ResultInfo(amazon.lib.Result.UserCancelled);
                            return result;
                        case TreeModelResult.UnexpectedError:
                        default:
                            result.Result = new ResultInfo(amazon.lib.Result.UnexpectedError);
                            return result;
                    }
                }
                return result;
            }

            /// <summary>
            /// Tries a ray cast from the marker camera against the currently selected objects
            /// first, then falls back to the centre of the box formed by the section-cut planes,
            /// and converts a found point from viewer to world coordinates.
            /// </summary>
            public vim.MarkerAPI.EnvBCFFindTargetResult FindTarget(vim.Marker.CameraTransform marker_camera, List<vim.Marker.Plane> marker_sectioncuts)
            {
                var result = new vim.MarkerAPI.EnvBCFFindTargetResult();
                result.Result = ResultInfo.Ok; // success
                result.Finded = false;

                var objs = model.ObjectsBySelected();
                // A cancel here returns Ok with Finded false, not UserCancelled, so callers see it
                // as "no target".
                if (model.userCancelState.request) return result;

                var v3 = MarkersHelper.RayCastColliders(marker_camera, objs);
                if (v3.HasValue)
                {
                    result.target_world_coords = aux.TypeHelper.ToMrkrV3(v3.Value);
                    result.Finded = true;
                }
                else
                {
                    var v3_2 = MarkersHelper.GetCubeCenter(marker_sectioncuts);
                    if (v3_2.HasValue)
                    {
                        result.target_world_coords = aux.TypeHelper.ToMrkrV3(v3_2.Value);
                        result.Finded = true;
                    }
                }

                if (result.Finded)
                {
                    var b3d = model.THIS.project.bind3D;
                    result.target_world_coords = b3d.ConvertViewerToWorld(result.target_world_coords);
                }

                return result;
            }

            /// <summary>
            /// Undoes the constructor: restores the selection states saved by ImportVisual, removes
            /// the cancel listener and ends the request started with request_start.
            /// </summary>
            public void Finish()
            {
                model.RestoreIsSelectedStates();
                progress.RemCancelRequestListener(requestCancel);
                model.request_end();
            }

            /// <summary>
            /// Called by the progress object on a cancel request; it cancels both channels, the
            /// tree model token checked by import and the token source passed to
            /// GetVisualOpsFromMarker in export.
            /// </summary>
            private void requestCancel()
            {
                model.RequestCancel(treeModelCancelToken);
                cancelSource.Cancel();
            }

            /// <summary>
            /// Registers the cancel listener and starts the model request immediately, so every
            /// instance needs a matching Finish call to release both.
            /// </summary>
            public EnvBCFImpl(TreeModelScene model, ProgressAsyncInterface progress)
            {
                this.model = model;
                this.progress = progress;

                this.AllowRClashExport = model.THIS.project.Params.allowClashBCFExport;

                treeModelCancelToken = new TreeModelCancelToken();
                cancelSource = new CancellationTokenSource();
                progress.AddCancelRequestListener(requestCancel);
                model.request_start(treeModelCancelToken, 0);
            }

            /// <summary>
            /// Starts from default components: everything visible with no exceptions, empty
            /// selection and coloring, and fixed view setup hints. These defaults are then
            /// overwritten by the marker's visual operations. result.Components points at the same
            /// object throughout, so an early error return still carries whatever was filled in
            /// before it.
            /// </summary>
            public async Task<vim.MarkerAPI.EnvBCFExportResult> ExportVisualAsync(vim.Marker marker)
            {
                var result = new vim.MarkerAPI.EnvBCFExportResult();
                result.Result = ResultInfo.Ok; // success

                bcf.Components components = new bcf.Components();
                components.ViewSetupHints = new bcf.ViewSetupHints()
                {
                    SpacesVisible = true,
                    SpacesVisibleSpecified = true,
                    SpaceBoundariesVisible = false,
                    SpaceBoundariesVisibleSpecified = true,
                    OpeningsVisible = false,
                    OpeningsVisibleSpecified = true,
                };
                components.Selection = new Component[0];
                components.Visibility = new bcf.ComponentVisibility()
                {
                    DefaultVisibility = true,
                    DefaultVisibilitySpecified = true,
                    Exceptions = new Component[0],
                };
                components.Coloring = new ComponentColoringColor[0];
                result.Components = components;

                var voresult = await model.THIS.GetVisualOpsFromMarker(cancelSource.Token, marker);
                // When the marker's operations cannot be read, the default components are returned
                // with the failing result info.
                if (!voresult.resInfo.IsOk)
                {
                    result.Result = voresult.resInfo;
                    return result;
                }
                else if (voresult.visual_operations?.Count > 0)
                {
                    ComponentVisibility visibility = null;
                    List<ComponentColoringColor> coloring = null;
                    
                    foreach (var vg in voresult.visual_operations)
                    {
                        switch (vg.Op)
                        {
                            // A later Isolate operation replaces the visibility built by an
                            // earlier one; only the last one is exported.
                            case VisualOperationEnum.Isolate:
                                {
                                    var resComponets = await fillComponets(vg.Selection, marker, "isolate");
                                    if (resComponets.Item1.IsOk)
                                    {
                                        visibility = new bcf.ComponentVisibility();
                                        visibility.DefaultVisibility = false;
                                        visibility.DefaultVisibilitySpecified = true;
                                        visibility.Exceptions = resComponets.Item2;
                                    }
                                    else
                                    {
                                        result.Result = resComponets.Item1;
                                        return result;
                                    }
                                    break;
                                }
                            // Each Color operation adds its own coloring entry, so several colors
                            // can be exported together.
                            case VisualOperationEnum.Color:
                                {
                                    var resComponets = await fillComponets(vg.Selection, marker, "coloring");
                                    if (resComponets.Item1.IsOk)
                                    {
                                        if (coloring == null)
                                            coloring = new List<ComponentColoringColor>();
                                        var color = Color2BCFColor(vg.Color);
                                        ComponentColoringColor cc = new ComponentColoringColor()
                                        {
                                            Color = color,
                                            Component = resComponets.Item2,
                                        };
                                        coloring.Add(cc);
                                    }
                                    else
                                    {
                                        result.Result = resComponets.Item1;
                                        return result;
                                    }
                                    break;
                                }
                            // A None operation carries the selection; if there are several, the
                            // last one wins.
                            case VisualOperationEnum.None:
                                {
                                    var resComponets = await fillComponets(vg.Selection, marker, "selection");
                                    if (resComponets.Item1.IsOk)
                                    {
                                        components.Selection = resComponets.Item2;
                                    }
                                    else
                                    {
                                        result.Result = resComponets.Item1;
                                        return result;
                                    }
                                    break;
                                }
                            default:
                                break;
                        }
                    }

                    // The defaults are replaced only when an operation actually produced
                    // visibility or coloring.
                    if (visibility != null)
                        components.Visibility = visibility;
                    if (coloring != null)
                        components.Coloring = coloring.ToArray();
                }
                return result;
            }
        }

        /// <summary>
        /// Holds the loaded heads twice: as local EntityIDs in headsLoaded and in persisted form in
        /// savedHeadsLoaded (format 0, an all flag and a byte array of PermanentInstanceCadPartId
        /// values). On first query it loads lazily from the project.
        /// </summary>
        private class SavedHeadsLoadedStorage
        {
            public vim.SavedHeadsLoaded savedHeadsLoaded;
            private bool inited;
            public UInt64 storage_hash;

            HashSet<Props5.EntityID> headsLoaded = new HashSet<Props5.EntityID>();

            /// <summary>
            /// Returns a copy, so callers can change the list without touching the set; the order
            /// follows hash-set enumeration.
            /// </summary>
            public List<Props5.EntityID> GetHeadsLoaded()
            {
                var res = new List<Props5.EntityID>(headsLoaded.Count);
                foreach (var h in headsLoaded)
                    res.Add(h);
                return res;
            }

            /// <summary>
            /// Sets inited before decoding, so tryInit never reloads after this call. Init adds to
            /// headsLoaded without clearing it first.
            /// </summary>
            public unsafe void Init(vim.SavedHeadsLoaded _savedHeadsLoaded)
            {
                savedHeadsLoaded = _savedHeadsLoaded;
                inited = true;
                if (savedHeadsLoaded != null)
                {
                    if (savedHeadsLoaded.format == 0)
                    {
                        if (!savedHeadsLoaded.all)
                        {
                            if (savedHeadsLoaded.storage != null)
                            {
                                // Integer division ignores trailing bytes that do not fill a whole
                                // id; for example, if the struct were 16 bytes, a 40-byte array
                                // would yield 2 ids.
                                int count = savedHeadsLoaded.storage.Length / sizeof(PermanentInstanceCadPartId);
                                fixed (byte* init_storage = savedHeadsLoaded.storage)
                                {
                                    for (var i = 0; i < count; i++)
                                    {
                                        var pid = ((PermanentInstanceCadPartId*)init_storage)[i];
                                        EntityID child;
                                        // Permanent ids that the tree model cannot resolve are
                                        // dropped without error.
                                        if (SceneBuilder.THIS.treeModelSceneImpl.Find(pid, out child))
                                        {
                                            if (!headsLoaded.Contains(child))
                                                headsLoaded.Add(child);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // очищаем чужой формат
                        savedHeadsLoaded.format = 0;
                        // The passed-in object is reset in place to "all loaded", and headsLoaded
                        // is left as it was.
                        savedHeadsLoaded.all = true;
                        savedHeadsLoaded.storage = null;
                    }
                }
                else
                {
                    // A project with no saved state is treated as having all heads loaded.
                    savedHeadsLoaded = new vim.SavedHeadsLoaded() { format = 0, all = true, storage = null };
                }
            }

            /// <summary>
            /// Used by every query, so the project is read only on the first query unless Init or
            /// UpdateHeadsLoadedFromHeadsIsSelected ran before it.
            /// </summary>
            private void tryInit()
            {
                if (!inited)
                {
                    Init(SceneBuilder.THIS.project.GetSavedHeadsLoaded());
                }
            }

            public bool IsAllHeadsLoaded()
            {
                tryInit();
                return savedHeadsLoaded.all;
            }

            /// <summary>
            /// Same test as IsHeadLoaded: true when the all flag is set, otherwise membership of
            /// the exact id in headsLoaded.
            /// </summary>
            public bool IsAllChildrenHeadsLoaded(EntityID entityId)
            {
                tryInit();
                if (savedHeadsLoaded.all)
                    return true;
                return headsLoaded.Contains(entityId);
            }

            public bool IsHeadLoaded(EntityID entityId)
            {
                tryInit();
                if (savedHeadsLoaded.all)
                    return true;
                return headsLoaded.Contains(entityId);
            }

            /// <summary>
            /// Rebuilds both forms from the current head selection in the tree model and, by
            /// default, stores the persisted form in the project.
            /// </summary>
            public unsafe void UpdateHeadsLoadedFromHeadsIsSelected(bool save_to_project = true)
            {
                inited = true;
                headsLoaded.Clear();
                // A fresh object starts with all false and storage null, and only one of the two
                // branches below fills it in.
                savedHeadsLoaded = new vim.SavedHeadsLoaded() { format = 0 };
                var treeModel = SceneBuilder.THIS.treeModelSceneImpl;
                if (treeModel.IsAllHeadsIsSelected())
                {
                    savedHeadsLoaded.all = true;
                }
                else
                {
                    foreach (var factory in treeModel.items)
                    {
                        // Each factory adds its selected heads into the shared set.
                        factory.UpdateHeadsIsSelected(headsLoaded);
                    }
                    // тут конвертим локальные headIds
                    var res = new List<PermanentInstanceCadPartId>(headsLoaded.Count);
                    foreach (var h in headsLoaded)
                    {
                        // Local ids without a permanent id stay in headsLoaded but are not
                        // written, so the stored form can hold fewer heads than the in-memory set.
                        if (treeModel.Find(h, out PermanentInstanceCadPartId pind))
                        { 
                            res.Add(pind);
                        }
                    }
                    // The buffer holds exactly one id per entry, for example 3 ids take 3 times
                    // the struct size, which is the layout Init reads back.
                    savedHeadsLoaded.storage = new byte[sizeof(PermanentInstanceCadPartId) * res.Count];
                    fixed (byte* init_storage = savedHeadsLoaded.storage)
                    {
                        for (var i = 0; i < res.Count; i++)
                            ((PermanentInstanceCadPartId*)init_storage)[i] = res[i];
                    }
                }
                if (save_to_project)
                {
                    SceneBuilder.THIS.project.SetSavedHeadsLoaded(savedHeadsLoaded);
                }
            }

        }

        /// <summary>
        /// Counts nested batch scopes on the model under a lock on the model. Only the outermost
        /// scope, when it is not in onlyBlockUpdateAndEvents mode, recomputes selected states and
        /// the hide flags on Dispose.
        /// </summary>
        private class BatchModeGuard : IDisposable
        {
            TreeModelScene model;
            CollectChangedVisualState collect;
            bool onlyBlockUpdateAndEvents;

            public BatchModeGuard(TreeModelScene model, bool onlyBlockUpdateAndEvents = false)
            {
                this.model = model;
                this.onlyBlockUpdateAndEvents = onlyBlockUpdateAndEvents;
                lock (model)
                {
                    model.batchModeCounter++;
                }
                // The collector is created after the counter is raised and is disposed only after
                // the final recomputation, so that recomputation runs inside it.
                collect = new CollectChangedVisualState(onlyBlockUpdateAndEvents);
            }

            public void Dispose()
            {
                var cntr = 0;
                lock (model)
                {
                    model.batchModeCounter--;
                    // The value is read inside the same lock as the decrement, so exactly one
                    // guard sees zero even when several are disposed on different threads.
                    cntr = model.batchModeCounter;
                }
                if (cntr == 0 && !onlyBlockUpdateAndEvents)
                {
                    model.MakeSelectedStatesInInHierarchy();
                    model.updateObjectsAllHideRequireSelect();
                }
                collect.Dispose();
                collect = null;
                model = null;
            }
        }


        #region VOCursor
        /// <summary>
        /// A struct cursor over a list of visual operations that visits only operations whose Op is
        /// in VOs and whose ignore_list entry is false. Copies keep their own indexes but share
        /// ignore_list. Reset must run before Next, because Next reads VOs.
        /// </summary>
        private struct VOCursor
        {
            TreeModelScene THIS;
            List<VisualOperation> vops;
            public List<bool> ignore_list;
            HashSet<VisualOperationEnum> VOs;

            int prev_indx;
            int cur_indx;

            public VisualOperation Prev
            {
                get
                {
                    if (prev_indx < 0 || prev_indx >= vops.Count)
                        return null;
                    return vops[prev_indx];
                }
            }

            public VisualOperation Cur
            {
                get
                {
                    if (cur_indx < 0 || cur_indx >= vops.Count)
                        return null;
                    return vops[cur_indx];
                }
            }

            /// <summary>
            /// Moves to the next visible, matching operation; when none is left, cur_indx stops at
            /// vops.Count, so Cur is null and later calls do nothing. For example, with ops Color,
            /// Isolate, Color and VOs holding only Color, successive calls after Reset give indexes
            /// 0, 2 and then 3, where Cur becomes null.
            /// </summary>
            public void Next()
            {
                if (cur_indx >= vops.Count)
                    return;
                prev_indx = cur_indx;
                do
                {
                    cur_indx++;
                } while (cur_indx < vops.Count && (ignore_list[cur_indx] || !VOs.Contains(vops[cur_indx].Op)));
            }

            /// <summary>
            /// Scans the whole list against the set passed in, ignoring the cursor's position and
            /// VOs; only ignore_list is taken into account.
            /// </summary>
            public bool Exist(HashSet<VisualOperationEnum> vos)
            {
                for (int max = vops.Count, i = 0; i < max; i++)
                {
                    if (!ignore_list[i] && vos.Contains(vops[i].Op))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Marks every not-yet-ignored matching operation before the current one as ignored and
            /// stops at the first match at or after it. When cur_indx is -1 nothing is marked. The
            /// change is made to the shared list, so later passes and Exist skip those entries.
            /// </summary>
            public void SetIgnoreBeforeCur()
            {
                for (int max = vops.Count, i = 0; i < max; i++)
                {
                    if (!ignore_list[i] && VOs.Contains(vops[i].Op))
                    {
                        if (i >= cur_indx)
                            break;
                        ignore_list[i] = true;
                    }
                }
            }

            /// <summary>
            /// ignore_list comes from makeIgnoreVisualOperations; Init does not set VOs or the
            /// indexes.
            /// </summary>
            public void Init(TreeModelScene THIS, List<VisualOperation> vops)
            {
                this.THIS = THIS;
                this.vops = vops;
                THIS.makeIgnoreVisualOperations(vops, out ignore_list);
            }

            public void Reset(HashSet<VisualOperationEnum> VOs)
            {
                this.VOs = VOs;
                prev_indx = cur_indx = -1;
            }

            public VOCursor(TreeModelScene THIS, List<VisualOperation> vops)
            {
                // Assigning a new value zeroes every field, including setting both indexes to 0
                // and VOs to null, before Init fills in the list and ignore flags.
                this = new VOCursor();
                this.Init(THIS, vops);
            }
        }
        #endregion
    }
}

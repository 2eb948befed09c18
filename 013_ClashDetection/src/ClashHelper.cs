/*
 * Shows clash-detection results in the 3D scene and reports how clash runs ended. The main path is
 * SetClashesVewAsync. It takes the clash presenters, fits a section box and builds an isolation
 * operation plus scene-color operations. It then hands color-grouped entity lists to
 * ClashOperation and finally flies the camera. Coloring goes through the generic
 * IHighClashesList/IHighClash/ILowClash interfaces, so marker clashes and ClashBase presenters
 * share one pipeline: each Apply*ColorsForEachClash method gives a per-mode colorer to
 * ApplyColorStrategy, which decides how clashes outside the highlight are painted. Property and
 * appearance colors are cached on the low clashes, and flags in RuntimeClashViewSettingsController
 * say whether that cache can be reused.
 */
using amazon.lib;
using aux;
using ClashDetection;
using ClashDetection.ResultsPanel;
using project.settings;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using vim;
using Box = Evvirel.Clashes.ClashesAPI.Box;

/// <summary>
/// The class is static and not nested, which C# requires for the extension methods it hosts
/// (AllNames, FindNextOrFirst, FindPreviousOrFirst).
/// </summary>
public static class ClashHelper
{
    /// <summary>
    /// When true, SetClashesVewAsync logs DebugString as a warning at the end of each run and then
    /// empties it; nothing in this class appends to the string.
    /// </summary>
    public static bool debug = false;
    public static string DebugString = string.Empty;

    /// <summary>
    /// Set to true just before SetClashesVewAsync awaits SetVisualOperationsAsync and back to false
    /// right after, so listeners see true for exactly the span in which that call changes the
    /// scene's operations.
    /// </summary>
    private static EventedProperty<bool> isChangingSelectionProp = new EventedProperty<bool>();

    /// <summary>
    /// Read-only view of the flag above for subscribers; only this class writes it.
    /// </summary>
    public static IGetEventedProperty<bool> IsChangingSelectionProp => isChangingSelectionProp;

    /// <summary>
    /// True for every OtherClashesColor mode except NONE, that is whenever clashes outside the
    /// highlight are painted too (dimmed, grey or same color); SetClashesVewAsync repeats this test
    /// on the settings passed to it rather than calling this.
    /// </summary>
    public static bool IncludeAllClashes()
    {
        return LSingleton<RuntimeClashViewSettingsController>.Instance.OtherClashesColor != OtherClashesColor.NONE;
    }

    /// <summary>
    /// Thin pass-through to the controller singleton; SetCurrentClashesV6View_WithBlockerUI reads
    /// it when the queued operation starts.
    /// </summary>
    public static RuntimeClashViewSettings GetRuntimeClashViewSettings()
    {
        return LSingleton<RuntimeClashViewSettingsController>.Instance.GetRuntimeClashViewSettings();
    }

    /// <summary>
    /// Without an active test customization it falls back to zoom factor 0.5, half box size 15 and
    /// no level model, and logs an error; GetCurrentColors logs its own error in that case, so a
    /// missing test yields two log lines.
    /// </summary>
    public static ClashTestViewSettings GetClashTestViewSettings()
    {
        var colors = GetCurrentColors();
        float cameraZoomFactor = 0.5f;
        float halfBoxSize = 15;
        EntityID? defineBoxSizeByNeighbouringModelLevels = null;
        // Null when there is no current test or it lacks a revision or customization.
        var custom = TryGetCurrentClashCustomization();
        if (custom != null)
        {
            var viewSettings = custom.IssueViewSettings;
            cameraZoomFactor = viewSettings.DefaultZoomFactor;
            halfBoxSize = viewSettings.DefaultBoxSize;
            defineBoxSizeByNeighbouringModelLevels = GetLevelsIdToUse(custom);
        }
        else
        {
            UnityEngine.Debug.LogError("no active clash test");
        }

        return new ClashTestViewSettings(colors, cameraZoomFactor, halfBoxSize, defineBoxSizeByNeighbouringModelLevels);
    }

    /// <summary>
    /// Returns the entity id of the level model whose neighbouring levels bound the section box
    /// height, or null when the customization doesn't ask for level-based height.
    /// </summary>
    public static EntityID? GetLevelsIdToUse(IClashesTestCustomization custom)
    {
        EntityID? defineBoxSizeByNeighbouringModelLevels = null;
        if (custom.IssueViewSettings.HeightIsDefinedByNeigboringLevels)
        {
            // The customization's own linked level model takes precedence; without one the level
            // link currently set in VisualTabModelImpl is used.
            if (custom.LevelModel.LinkIdNamed != null)
            {
                defineBoxSizeByNeighbouringModelLevels = custom.LevelModel.LinkIdNamed.Value.EntityId;
            }
            else
            {
                defineBoxSizeByNeighbouringModelLevels = VisualTabModelImpl.Instance.Level.LinkIdNamed.EntityId;
            }
        }

        if (defineBoxSizeByNeighbouringModelLevels != null)
        {
            // An empty id is turned into null, so callers only need one null check to know that
            // levels are not used.
            if (defineBoxSizeByNeighbouringModelLevels.Value.IsEmpty)
            {
                defineBoxSizeByNeighbouringModelLevels = null;
            }
        }

        return defineBoxSizeByNeighbouringModelLevels;
    }

    /// <summary>
    /// Reads the A, B and resolved/ignored colors from the current test's issue view settings,
    /// converted from their stored RGBA form.
    /// </summary>
    public static ClashABSolvedColors GetCurrentColors()
    {
        var cd = ClashTestsManager.Instance.GetCurrentTest();
        // All three links (test, revision, customization) must exist; any missing one drops to the
        // fallback below.
        if (cd != null && cd.Revision != null && cd.Revision.Customization != null)
        {
            return GetColors(cd.Revision.Customization.IssueViewSettings);
        }

        UnityEngine.Debug.LogError("no active clash test");
        // Fallback palette: red for side A, green for side B, and halfway between cyan and grey
        // for resolved; with Unity's cyan (0,1,1) and grey (0.5,0.5,0.5), Lerp at 0.5 gives (0.25,
        // 0.75, 0.75).
        return new ClashABSolvedColors(UnityEngine.Color.red, UnityEngine.Color.green, UnityEngine.Color.Lerp(UnityEngine.Color.cyan, UnityEngine.Color.grey, 0.5f));
    }

    private static ClashABSolvedColors GetColors(Evvirel.Clashes.SClashesTestIssueViewSettings viewSettings)
    {
        return new ClashABSolvedColors(viewSettings.ClashColorSelectionA.RGBAToColor(), viewSettings.ClashColorSelectionB.RGBAToColor(), viewSettings.ClashColorResolvedIgnored.RGBAToColor());
    }

    /// <summary>
    /// Null-propagating lookup: null when there is no current test, revision or customization.
    /// </summary>
    private static IClashesTestCustomization TryGetCurrentClashCustomization()
    {
        var cd = ClashTestsManager.Instance.GetCurrentTest();
        return cd?.Revision?.Customization;
    }

    /// <summary>
    /// Try-pattern wrapper around TryGetCurrentClashCustomization; settings is left at default when
    /// it returns false.
    /// </summary>
    private static bool TryGetCurrentClashIssueViewSettings(out SClashesTestIssueViewSettings settings)
    {
        var custom = TryGetCurrentClashCustomization();
        if (custom != null)
        {
            settings = custom.IssueViewSettings;
            return true;
        }
        else
        {
            settings = default;
            return false;
        }
    }

    /// <summary>
    /// Snapshot of the view applied to one clash, keyed by the clash GUID; lastCalculated holds the
    /// one from the most recent SetClashesVewAsync, and TrySaveCameraAndBoxForCurrentClash can
    /// compare the live view against such a snapshot.
    /// </summary>
    public struct ClashCameraAndBox
    {
        public Guid clashGuid;
        public Box box;
        public Camera camera;

        public ClashCameraAndBox(Guid clashGuid, Box box, Camera camera)
        {
            this.clashGuid = clashGuid;
            this.box = box;
            this.camera = camera;
        }
    }

    /// <summary>
    /// Stores the live section box and camera on the one clash the selection reduces to. With a
    /// snapshot it saves only if the snapshot belongs to that same clash and the box or camera
    /// moved beyond the SameBox/SameCamera tolerances; a snapshot for another clash means no save.
    /// Without a snapshot it always saves. flushChanges is passed on to the save.
    /// </summary>
    public static void TrySaveCameraAndBoxForCurrentClash(bool flushChanges, ClashCameraAndBox? saveOnlyIfCameraOrBoxAreChanged = null)
    {
        // Either of these can be null, for example when no section box is active; nothing is saved
        // in that case.
        var box = SectionBoxHelper.GetCurrentSectionBox();
        var cameraTransform = aux.UnityHelpers.CameraTransform;
        var camera = ClashCameraHelper.GetClashCamera(cameraTransform.position, cameraTransform.forward);
        if (box != null && camera != null)
        {
            var highClashes = ClashTestsManager.Instance.Clashes;
            // The two lookups exclude each other: the first needs a selected high clash, and any
            // selected high clash makes the second return null, so the order only decides which
            // one is tried first.
            var singleClash = IsSelectedOnlyOneHighClashWithHisChildren(highClashes);
            if (singleClash == null)
            {
                singleClash = IsSelectedOnlyOneSubClash(highClashes);
            }

            if (singleClash != null)
            {
                var save = false;
                if (saveOnlyIfCameraOrBoxAreChanged != null)
                {
                    // The GUID must match before anything is compared, so a snapshot taken for
                    // another clash never triggers a save.
                    if (singleClash.GUID == saveOnlyIfCameraOrBoxAreChanged.Value.clashGuid)
                    {
                        //only if they are different
                        save = !SameBox(box, saveOnlyIfCameraOrBoxAreChanged.Value.box)
                            || !SameCamera(camera, saveOnlyIfCameraOrBoxAreChanged.Value.camera);
                    }
                }
                else
                {
                    save = true;
                }

                if (save)
                {
                    SaveCameraAndBox(singleClash, box, camera, flushChanges);
                }
            }
        }
    }

    /// <summary>
    /// Runs SetClashesVewAsync on the current ClashTestsManager clashes through the
    /// WindowWaitingForOperationsEnd queue and awaits it; the Result it produces is not passed
    /// back. A null clash list does nothing.
    /// </summary>
    public static async Task SetCurrentClashesV6View_WithBlockerUI(bool moveCamera = true)
    {
        var highClashes = ClashTestsManager.Instance.Clashes;
        if (highClashes != null)
        {
            // highClashes is captured now, but both settings structs are read inside the lambda,
            // that is when the queued operation actually starts.
            await WindowWaitingForOperationsEnd.EnqueueThreadingOperation<Result>("SetCurrentClashesV6View",
                cancelToken => SetClashesVewAsync(cancelToken, highClashes, moveCamera, GetRuntimeClashViewSettings(), GetClashTestViewSettings()));
        }
    }

    /// <summary>
    /// Filled only when SetClashesVewAsync narrows to one clash and also places a camera; it is
    /// reset to null at the start of every call, so a multi-selection, locked camera or early
    /// return leaves it null.
    /// </summary>
    public static ClashCameraAndBox? lastCalculated { get; private set; }
    /// <summary>
    /// Applies the whole clash view and returns the first failing step's Result, otherwise the
    /// result of the coloring step. The order is: section box, then isolation plus scene colors in
    /// one SetVisualOperationsAsync call, then clash colors through ApplyClashesColors, then the
    /// camera. Every step runs inside the scope from V50.UndoRedo3D.AccumulateChangesS, which the
    /// using statement disposes on every return path.
    /// </summary>
    public static async Task<Result> SetClashesVewAsync(CancellationToken cancelTokenParam, List<ClashBase> highClashes, bool moveCamera,
        RuntimeClashViewSettings rtSettings, ClashTestViewSettings ctSettings)
    {
        // Cleared first, so an early return never leaves the snapshot from an earlier run.
        lastCalculated = null;
        // Without a scene tree model there is nothing to show, so the call succeeds with no
        // change.
        var treeModel = SceneBuilder.Instance?.TreeModel;
        if (treeModel == null)
        {
            return Result.Ok;
        }

        //weird implicit casting issue
        var clashesWrapper = new PresentersListWrapper(highClashes);

        // The scope is disposed on every exit below, including the cancellation and error returns.
        using (var changes = V50.UndoRedo3D.AccumulateChangesS())
        {
            //section box
            ClashBase singleClash = null;
            // Lazy enumeration of the selected, unfiltered clashes; Any() is called on it here and
            // again before the camera step, and each call walks the presenters anew.
            var clashesToShow = GetEnumerationOfClashesToHightlightIn3D(highClashes);
            Box sectionBox;
            // With something highlighted, the box is fitted to it and applied unless the box is
            // locked. With nothing highlighted, the existing box is kept, or a quick box over all
            // clashes is computed but not applied to the scene.
            if (clashesToShow.Any())
            {
                (sectionBox, singleClash) = GetClashesSectionBox(highClashes, ctSettings.halfBoxSize, ctSettings.defineBoxSizeByNeighbouringModelLevels);
                // A null box is only logged here; the coloring step further down then returns
                // ParamsError and the camera is not moved.
                if (sectionBox != null)
                {
                    if (!rtSettings.lockSectionBox)
                    {
                        ApplyClashSectionSettings(sectionBox);
                    }
                }
                else
                {
                    UnityEngine.Debug.LogError("custom clash sb is null");
                }
            }
            else
            {
                // Reusing the live box keeps the user's current cut when the selection is empty.
                sectionBox = SectionBoxHelper.GetCurrentSectionBox();
                if (sectionBox == null)
                {
                    sectionBox = SectionBoxHelper.CalculateQuickSectionBox(highClashes, ctSettings.halfBoxSize, ctSettings.defineBoxSizeByNeighbouringModelLevels);
                }
            }

            //isolation operation
            var isIncludeAll = rtSettings.othersColor != OtherClashesColor.NONE;
            var clashIsolationOP = GetClashIsolationOperation(clashesWrapper, isIncludeAll, ClashSettings.Isolation);
            //colors operation
            List<SceneBuilder.VisualOperation> colorVisualOps = null;
            // WHITE replaces every scene operation with one all-white operation. CURRENT keeps the
            // tree model's present operations. USER_APPEARANCE_TEMPLATE turns the template into
            // operations. A null template or an unknown value ends with an empty list.
            switch (rtSettings.sceneColor)
            {
                case SceneColor.WHITE:
                    colorVisualOps = new List<SceneBuilder.VisualOperation>();
                    colorVisualOps.Add(HelperV5.GetColorAllWhiteVOP());
                    break;
                case SceneColor.CURRENT:
                    // The tree model may return null; an empty list keeps the later merge and
                    // apply steps simple.
                    colorVisualOps = treeModel.GetVisualOperations() ?? new List<SceneBuilder.VisualOperation>();
                    break;
                case SceneColor.USER_APPEARANCE_TEMPLATE:
                    var sceneAT = rtSettings.sceneAT;
                    if (sceneAT != null)
                    {
                        var vopsRes = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(cancelTokenParam, sceneAT);
                        // Cancellation is checked after the await because the conversion can
                        // finish after the token fired; a cancel ends the whole call with
                        // UserCancel, and any other failure returns the conversion's own result.
                        if (vopsRes.resInfo.IsOk && !cancelTokenParam.IsCancellationRequested)
                        {
                            colorVisualOps = vopsRes.visual_operations;
                        }
                        else
                        {
                            if (cancelTokenParam.IsCancellationRequested)
                            {
                                return Result.UserCancel;
                            }
                            return vopsRes.resInfo.res;
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogError("template is null");
                        colorVisualOps = null;
                    }
                    break;
                default:
                    colorVisualOps = null;
                    break;
            }
            // Normalizes every null case from the switch to an empty list before the isolation
            // operation is merged in.
            if (colorVisualOps == null)
            {
                colorVisualOps = new List<SceneBuilder.VisualOperation>();
            }

            //add isolation operation and change colors operations
            HelperV5.RemoveIsolationAndPlaceAsFirst(clashIsolationOP, colorVisualOps);

            //do ops
            isChangingSelectionProp.Value = true;
            // Isolation and scene colors are applied as one list; the second argument is true here
            // and false where the appearance mode applies template operations temporarily.
            var selectRes = await HelperV5.SetVisualOperationsAsync(cancelTokenParam, colorVisualOps, true);
            isChangingSelectionProp.Value = false;
            // A failure here returns before clash colors or the camera are touched, leaving the
            // undo scope to close.
            if (selectRes != SceneBuilder.TreeModelResult.OK)
            {
                return HelperV5.TreeModelResult2amazonLibResult(selectRes);
            }

            Result applyClashesRes;
            // Reaches here when neither GetClashesSectionBox nor the quick box produced a box;
            // colors are skipped and ParamsError is returned, and the camera step below is skipped
            // too because it needs a box.
            if (sectionBox == null)
            {
                UnityEngine.Debug.LogError("box can not be null");
                applyClashesRes = Result.ParamsError;
            }
            else
            {
                // Side opacities come from the global ClashSettings, not from the test
                // customization.
                var opaqueA = ClashSettings.IsClashAOpaque;
                var opaqueB = ClashSettings.IsClashBOpaque;

                applyClashesRes = await ApplyClashesColors(clashesWrapper, rtSettings, ctSettings.colors, opaqueA, opaqueB, sectionBox, cancelTokenParam);
            }

            Camera cameraSet = null;
            // The camera moves only when there is a box, moveCamera is set, the camera is not
            // locked and something is highlighted; the undo system is told about the camera change
            // before the fly starts.
            if (sectionBox != null && moveCamera && !rtSettings.lockCamera && clashesToShow.Any())
            {
                V50.UndoRedo3D.Instance.NotifyCameraChanged();
                cameraSet = ApplyClashesCamera(highClashes, sectionBox, ctSettings.cameraZoomFactor);
            }

            // Debug output is written once per run, after all visual steps.
            if (debug)
            {
                UnityEngine.Debug.LogWarning(DebugString);
                DebugString = string.Empty;
            }

            // singleClash is set only for a lone selected high clash or a lone selected sub clash,
            // so any wider selection never records a snapshot.
            if (singleClash != null && sectionBox != null && cameraSet != null)
            {
                lastCalculated = new ClashCameraAndBox(singleClash.GUID, sectionBox, cameraSet);
            }
            return applyClashesRes;
        }
    }

    /// <summary>
    /// Adapts a marker's RClash to IHighClash. With an index it exposes only that one item,
    /// otherwise all of them in order. Colors start black and randomColorsCalculated starts false.
    /// </summary>
    public struct RClashWrapper : IHighClash<RLowClashWrapper>
    {
        vim.Marker.RClash highclash;
        int? index;
        public RClashWrapper(vim.Marker.RClash highclash, int? index)
        {
            this.highclash = highclash;
            this.index = index;
            this.randomColorsCalculated = false;
            this.colorA = UnityEngine.Color.black;
            this.colorB = UnityEngine.Color.black;
        }

        /// <summary>
        /// Lets GetRandomColorsForEachGroup compute the group color once and reuse it on later
        /// passes.
        /// </summary>
        public bool randomColorsCalculated { get; set; }

        public UnityEngine.Color32 colorA { get; set; }
        public UnityEngine.Color32 colorB { get; set; }

        public long Number { get { return this.highclash.Number; } }

        /// <summary>
        /// Yields a fresh RLowClashWrapper per item each time it is enumerated.
        /// </summary>
        public IEnumerable<RLowClashWrapper> GetEnumerationOfClashes()
        {
            // A set index narrows the group to Items[index] alone; this is how a ClashPair's index
            // restricts a marker to one clash.
            if (index != null)
            {
                yield return new RLowClashWrapper(highclash.Items[index.Value]);
            }
            else
            {
                foreach (var item in highclash.Items)
                {
                    yield return new RLowClashWrapper(item);
                }
            }
        }
    }

    /// <summary>
    /// Adapts one RClashItem to ILowClash; every property reads straight from the item, so nothing
    /// is cached here except the two colors.
    /// </summary>
    public struct RLowClashWrapper : ILowClash
    {
        public readonly vim.Marker.RClashItem clash;
        public RLowClashWrapper(vim.Marker.RClashItem lowClash)
        {
            this.clash = lowClash;
            this.colorA = UnityEngine.Color.black;
            this.colorB = UnityEngine.Color.black;
        }

        public UnityEngine.Color32 colorA { get; set; }
        public UnityEngine.Color32 colorB { get; set; }

        public bool IsStillClashing { get { return clash.IsClashing; } }

        public bool IsApproved { get { return clash.IsApproved; } }

        /// <summary>
        /// Recomputed against LoadedProject.Instance on every read and converted to a Unity vector.
        /// </summary>
        public UnityEngine.Vector3 Center { get { return clash.GetCenter(LoadedProject.Instance).ToV3(); } }

        public bool IsCollideAsFirstObject { get { return clash.IsCollideAsFirstObject; } }

        /// <summary>
        /// Null when the item reports no contacts; otherwise a newly converted list on every read.
        /// </summary>
        public List<UnityEngine.Vector3> OtherContacts
        {
            get
            {
                var contacts = clash.GetContacts(LoadedProject.Instance);
                if (contacts != null)
                    return contacts.ConvertAll(contactVim => contactVim.ToV3());
                else return null;
            }
        }

        /// <summary>
        /// Routes to SceneBuilder.FirstObject or SceneBuilder.Geometry depending on
        /// IsCollideAsFirstObject; second false asks for the A side, true for the B side. With no
        /// SceneBuilder instance nothing is added to result.
        /// </summary>
        public void GetClashingItem(bool second, List<EntityID> result)
        {
            if (clash.IsCollideAsFirstObject)
            {
                SceneBuilder.Instance?.FirstObject(clash, second, result);
            }
            else
            {
                SceneBuilder.Instance?.Geometry(clash, second, result);
            }
        }


        /// <summary>
        /// Same routing for the ClashV70Item overload that the coloring code uses.
        /// </summary>
        public void GetClashingItem(bool second, List<SceneBuilder.ClashV70Item> result)
        {
            if (clash.IsCollideAsFirstObject)
            {
                SceneBuilder.Instance?.FirstObject(clash, second, result);
            }
            else
            {
                SceneBuilder.Instance?.Geometry(clash, second, result);
            }
        }

        /// <summary>
        /// These static accessors match Func&lt;RLowClashWrapper, T&gt;, so the list wrappers can
        /// return them as method groups from GetAreaFunc and its siblings.
        /// </summary>
        public static string Area(RLowClashWrapper lowClash)
        {
            return lowClash.clash.Area;
        }

        public static SGrid Grid(RLowClashWrapper lowClash)
        {
            return lowClash.clash.ClosestGrid;
        }

        public static string Level(RLowClashWrapper lowClash)
        {
            return lowClash.clash.Level;
        }

        public static string Room(RLowClashWrapper lowClash)
        {
            return lowClash.clash.Room;
        }

        public static string Space(RLowClashWrapper lowClash)
        {
            return lowClash.clash.Space;
        }

        public static string Zone(RLowClashWrapper lowClash)
        {
            return lowClash.clash.Zone;
        }
    }

    /// <summary>
    /// Single-entry IHighClashesList over a marker's rclash, optionally narrowed to one item by
    /// index. All three enumeration functions return every item the wrapper exposes, so the
    /// highlighted, dimmed and same-color sets are the same.
    /// </summary>
    public struct MarkerClashWrapper : IHighClashesList<RClashWrapper, RLowClashWrapper>
    {
        vim.Marker.RClash highclash;
        public RClashWrapper wrapper { get; private set; }

        public MarkerClashWrapper(vim.Marker marker, int? index)
        {
            // Reads rclash without a null check; ApplyClashesNew builds this wrapper only after
            // ApplyClashes has seen a non-null rclash.
            this.highclash = marker.rclash;
            wrapper = new RClashWrapper(this.highclash, index);
        }

        /// <summary>
        /// includeAllClashes has no effect here: every exposed item contributes both sides.
        /// </summary>
        void IHighClashesList<RClashWrapper, RLowClashWrapper>.AddIdsFromClashes(bool includeAllClashes, List<EntityID> entities)
        {
            ClashHelper.AddIdsFromClashes(wrapper, entities);
        }

        /// <summary>
        /// Always a one-element sequence holding the single group wrapper.
        /// </summary>
        IEnumerable<RClashWrapper> IHighClashesList<RClashWrapper, RLowClashWrapper>.Enumeration()
        {
            return new RClashWrapper[] { wrapper };
        }

        Func<RClashWrapper, IEnumerable<RLowClashWrapper>> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetEnumerationOfClashesForSameColor_FUNC()
        {
            return someWrapper => someWrapper.GetEnumerationOfClashes();
        }

        Func<RClashWrapper, IEnumerable<RLowClashWrapper>> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetEnumerationOfClashesDimmed_FUNC()
        {
            return someWrapper => someWrapper.GetEnumerationOfClashes();
        }

        Func<RClashWrapper, IEnumerable<RLowClashWrapper>> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetEnumerationOfClashesToHightlightIn3D_FUNC()
        {
            return someWrapper => someWrapper.GetEnumerationOfClashes();
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetAreaFunc()
        {
            return RLowClashWrapper.Area;
        }

        Func<RLowClashWrapper, SGrid> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetGridFunc()
        {
            return RLowClashWrapper.Grid;
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetLevelFunc()
        {
            return RLowClashWrapper.Level;
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetRoomFunc()
        {
            return RLowClashWrapper.Room;
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetSpaceFunc()
        {
            return RLowClashWrapper.Space;
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetZoneFunc()
        {
            return RLowClashWrapper.Zone;
        }
    }

    /// <summary>
    /// Same adapter as MarkerClashWrapper, built straight from an RClash and never narrowed to one
    /// item, so every item of the clash is included.
    /// </summary>
    public struct RClashListWrapper : IHighClashesList<RClashWrapper, RLowClashWrapper>
    {
        vim.Marker.RClash highclash;
        public RClashWrapper wrapper { get; private set; }
        public RClashListWrapper(vim.Marker.RClash highclash)
        {
            this.highclash = highclash;
            wrapper = new RClashWrapper(highclash, null);
        }

        void IHighClashesList<RClashWrapper, RLowClashWrapper>.AddIdsFromClashes(bool includeAllClashes, List<EntityID> entities)
        {
            ClashHelper.AddIdsFromClashes(wrapper, entities);
        }

        Func<RClashWrapper, IEnumerable<RLowClashWrapper>> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetEnumerationOfClashesForSameColor_FUNC()
        {
            return someWrapper => someWrapper.GetEnumerationOfClashes();
        }

        Func<RClashWrapper, IEnumerable<RLowClashWrapper>> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetEnumerationOfClashesDimmed_FUNC()
        {
            return someWrapper => someWrapper.GetEnumerationOfClashes();
        }

        Func<RClashWrapper, IEnumerable<RLowClashWrapper>> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetEnumerationOfClashesToHightlightIn3D_FUNC()
        {
            return someWrapper => someWrapper.GetEnumerationOfClashes();
        }

        IEnumerable<RClashWrapper> IHighClashesList<RClashWrapper, RLowClashWrapper>.Enumeration()
        {
            return new RClashWrapper[] { wrapper};
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetAreaFunc()
        {
            return RLowClashWrapper.Area;
        }

        Func<RLowClashWrapper, SGrid> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetGridFunc()
        {
            return RLowClashWrapper.Grid;
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetLevelFunc()
        {
            return RLowClashWrapper.Level;
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetRoomFunc()
        {
            return RLowClashWrapper.Room;
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetSpaceFunc()
        {
            return RLowClashWrapper.Space;
        }

        Func<RLowClashWrapper, string> IHighClashesList<RClashWrapper, RLowClashWrapper>.GetZoneFunc()
        {
            return RLowClashWrapper.Zone;
        }
    }

    /// <summary>
    /// Adapts a ClashBase presenter list to the generic interface, with ClashBase serving as both
    /// the high and the low clash type. Its enumerations follow selection and filtering:
    /// highlighted clashes via GetEnumerationOfClashesToHightlightIn3D, the exact complement via
    /// GetEnumerationOfClashesDimmed2, and every child for the same-color mode.
    /// </summary>
    public class PresentersListWrapper : IHighClashesList<ClashBase, ClashBase>
    {
        List<ClashBase> highClashes;
        public PresentersListWrapper(List<ClashBase> highClashes)
        {
            this.highClashes = highClashes;
        }

        public void AddIdsFromClashes(bool includeAllClashes, List<EntityID> entities)
        {
            ClashHelper.AddIdsFromClashes(highClashes, includeAllClashes, entities);
        }

        public IEnumerable<ClashBase> Enumeration()
        {
            return this.highClashes;
        }

        /// <summary>
        /// Same-color mode paints every clash, ignoring selection and filters.
        /// </summary>
        public Func<ClashBase, IEnumerable<ClashBase>> GetEnumerationOfClashesForSameColor_FUNC()
        {
            return ClashHelper.GetEnumerationOfAllClashes;
        }

        /// <summary>
        /// The complement of the highlight set for each high clash, so DIMMED mode paints each
        /// presenter clash exactly once.
        /// </summary>
        public Func<ClashBase, IEnumerable<ClashBase>> GetEnumerationOfClashesDimmed_FUNC()
        {
            return ClashHelper.GetEnumerationOfClashesDimmed2;
        }

        public Func<ClashBase, IEnumerable<ClashBase>> GetEnumerationOfClashesToHightlightIn3D_FUNC()
        {
            return ClashHelper.GetEnumerationOfClashesToHightlightIn3D;
        }

        public Func<ClashBase, string> GetAreaFunc()
        {
            return ClashHelper.GetArea;
        }

        public Func<ClashBase, SGrid> GetGridFunc()
        {
            return ClashHelper.GetGrid;
        }

        public Func<ClashBase, string> GetLevelFunc()
        {
            return ClashHelper.GetLevel;
        }

        public Func<ClashBase, string> GetRoomFunc()
        {
            return ClashHelper.GetRoom;
        }

        public Func<ClashBase, string> GetSpaceFunc()
        {
            return ClashHelper.GetSpace;
        }

        public Func<ClashBase, string> GetZoneFunc()
        {
            return ClashHelper.GetZone;
        }
    }

    /// <summary>
    /// Gathers both sides' entity ids into one Add condition; an entity involved in several clashes
    /// is listed once per occurrence.
    /// </summary>
    public static SelectionCondition GetSelectionConditionFromClashes<HC, LC>(IHighClashesList<HC, LC> highClashes, bool includeAllClashes)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        List<EntityID> entities = new List<EntityID>();
        highClashes.AddIdsFromClashes(includeAllClashes, entities);
        return new SelectionCondition(SelectionCondition.OperationEnum.Add, entities);
    }

    /// <summary>
    /// Builds an isolate or isolate-in-transparency operation over the clash entities. It returns
    /// null for AS_IS, for unknown values, and when there is no tree model.
    /// </summary>
    public static SceneBuilder.VisualOperation GetClashIsolationOperation<HC, LC>(IHighClashesList<HC, LC> highClashes, bool includeAllClashes, ClashSettings.Visual clashOP)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        // Checked first, so no selection is built when the scene is not ready.
        if (SceneBuilder.Instance?.TreeModel == null)
        {
            return null;
        }

        switch (clashOP)
        {
            case ClashSettings.Visual.AS_IS:
                return null;
            case ClashSettings.Visual.ISOLATE:
                return SceneBuilder.VisualOperation.SafeCreate(GetSelectionFromClashes(highClashes, includeAllClashes), SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.Isolate));

            case ClashSettings.Visual.ISOLATE_IN_TRASPARENCY:
                return SceneBuilder.VisualOperation.SafeCreate(GetSelectionFromClashes(highClashes, includeAllClashes), SceneBuilder.VisualOpData.DefaultIsolateInTransparency());
            default:
                return null;
        }
    }


    /// <summary>
    /// includeAllClashes switches between every child of every high clash (selection and filters
    /// ignored) and only the highlighted clashes.
    /// </summary>
    public static void AddIdsFromClashes(List<ClashBase> highClashes, bool includeAllClashes, List<EntityID> entities)
    {
        IEnumerable<ClashBase> enumerationOfClashes;
        if (includeAllClashes)
        {
            enumerationOfClashes = GetEnumerationOfAllClashes(highClashes);
        }
        else
        {
            enumerationOfClashes = GetEnumerationOfClashesToHightlightIn3D(highClashes);
        }

        foreach (var highClash in enumerationOfClashes)
        {
            // Clashes without ClashData have no entities and are skipped; for the others the A
            // side is appended first, then the B side.
            if (highClash.ClashData != null)
            {
                highClash.GetClashingItem(false, entities);
                highClash.GetClashingItem(true, entities);
            }
        }
    }

    /// <summary>
    /// Marker overload: both sides of every item the wrapper exposes, with no selection or filter
    /// check.
    /// </summary>
    public static void AddIdsFromClashes(RClashWrapper clash, List<EntityID> entities)
    {
        var enumerationOfClashes = clash.GetEnumerationOfClashes();
        foreach (var lowClash in enumerationOfClashes)
        {
            lowClash.GetClashingItem(false, entities);
            lowClash.GetClashingItem(true, entities);
        }
    }

    /// <summary>
    /// Wraps the condition from GetSelectionConditionFromClashes in a SmartSelection in Selected
    /// mode, which is the form the visual operations accept.
    /// </summary>
    public static SceneBuilder.SmartSelection GetSelectionFromClashes<HC, LC>(IHighClashesList<HC, LC> highClashes, bool includeAllClashes)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        var selectionCond = GetSelectionConditionFromClashes(highClashes, includeAllClashes);
        return new SceneBuilder.SmartSelection(SmartSelectionCondition.ModeEnum.Selected, new List<Condition>() { selectionCond });
    }

    /// <summary>
    /// Selects the marker's clashes in the tree model and then builds the isolation from whatever
    /// the model reports as its current selection, so the selection is left changed afterwards. It
    /// returns Ok with a null operation when there is no tree model or the marker has no clashes.
    /// UserCancel from the selection step is passed on.
    /// </summary>
    public static async Task<(Result, SceneBuilder.VisualOperation VisualOperation)> GetClashIsolationOperationButChangeSelection(vim.Marker data, ClashPair? clashId, ClashSettings.Visual clashOP)
    {
        clashId = null;
        SceneBuilder.VisualOperation visualOP = null;
        var model = SceneBuilder.Instance?.TreeModel;
        if (model == null)
        {
            return (Result.Ok, visualOP);
        }

        if (MarkersHelper.HasClashes(data))
        {
            // The selection result decides the branch: OK builds the operation, UserCancel aborts,
            // and any other result falls through to Ok with a null operation.
            var markerSelRes = await model.SetIsSelectedClashAsync(data, clashId?.index);
            switch (markerSelRes)
            {
                case SceneBuilder.TreeModelResult.OK:
                    // The selection is read back from the model rather than rebuilt from the
                    // marker, so the isolation covers exactly what the model selected.
                    var selection = model.GetCurrentSelection();
                    switch (clashOP)
                    {
                        case ClashSettings.Visual.AS_IS:
                            visualOP = null;
                            break;
                        case ClashSettings.Visual.ISOLATE:
                            {
                                visualOP = SceneBuilder.VisualOperation.SafeCreate(selection, SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.Isolate));
                            }
                            break;
                        case ClashSettings.Visual.ISOLATE_IN_TRASPARENCY:
                            {
                                visualOP = SceneBuilder.VisualOperation.SafeCreate(selection, SceneBuilder.VisualOpData.DefaultIsolateInTransparency());
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                case SceneBuilder.TreeModelResult.UserCancel:
                    return (Result.UserCancel, visualOP);
            }
        }
        return (Result.Ok, visualOP);
    }

    /// <summary>
    /// Box overload: with CutSectionBox on, the box becomes the scene's section box; otherwise
    /// clipping is switched off entirely. A null box changes nothing.
    /// </summary>
    public static void ApplyClashSectionSettings(Box box)
    {
        if (box == null)
        {
            return;
        }

        if (ClashSettings.CutSectionBox)
        {
            Singleton<SectionBoxModel>.Instance.SetSectionBox(box);
        }
        else
        {
            SceneBuilder.Instance.DisableClipping();
        }
    }

    /// <summary>
    /// Marker overload: with CutSectionBox on, one stored section cut becomes a section plane and
    /// exactly six become a section box built from the marker; a null list, an empty list or any
    /// other count leaves clipping as it is. With the setting off, clipping is switched off
    /// whatever the cuts are.
    /// </summary>
    public static void ApplyClashSectionSettings(vim.Marker marker)
    {
        if (marker == null)
        {
            return;
        }

        if (ClashSettings.CutSectionBox)
        {
            var planes = marker.Sectioncuts;
            if (planes != null && planes.Count > 0)
            {
                if (planes.Count == 1)
                {
                    Singleton<SectionPlaneModel>.Instance.SetSectionPlane(MarkersHelper.toMinusUnityPlane(planes[0]), UnityEngine.Vector3.zero);
                }
                else if (planes.Count == 6)
                {
                    Singleton<SectionBoxModel>.Instance.SetSectionBox(marker);
                }
            }
        }
        else
        {
            SceneBuilder.Instance.DisableClipping();
        }
    }

    /// <summary>
    /// Dispatches on the selected-color mode; every mode except the two A/B ones shares
    /// ApplyColorStrategy with a different colorer.
    /// </summary>
    public static async Task<Result> ApplyClashesColors<HC, LC>(IHighClashesList<HC, LC> highClashes, RuntimeClashViewSettings rtSettings,
        ClashABSolvedColors colors, bool isOpaqueA, bool isOpaqueB, Box sectionBox, CancellationToken cancelTokenParam)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        // These maps live on the controller singleton, so colors chosen for a metadata value
        // persist across calls and runs.
        var stringMeta2color = LSingleton<RuntimeClashViewSettingsController>.Instance.stringMeta2color;
        var gridMeta2color = LSingleton<RuntimeClashViewSettingsController>.Instance.gridMeta2color;
        var others = rtSettings.othersColor;

        switch (rtSettings.slectedColor)
        {
            case SelectedClashColor.A_B:
                return await InnerApplyColorsMode(highClashes, isOpaqueA, isOpaqueB, sectionBox, false, others, colors, cancelTokenParam);

            case SelectedClashColor.A_B_SOLVED:
                return await InnerApplyColorsMode(highClashes, isOpaqueA, isOpaqueB, sectionBox, true, others, colors, cancelTokenParam);

            case SelectedClashColor.COLOR_EACH_GROUP_DIFFERENTLY:
                return await ApplyRandomColorsForEachGroup(highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);

            case SelectedClashColor.COLOR_EACH_GROUP_BY_LEVEL:
                // Level, area, zone, room and space all share the string map, so the same text
                // appearing as a level and as a room gets the same color; only grid uses its own
                // map.
                return await ApplyMetaColorsForEachClash(stringMeta2color, highClashes.GetLevelFunc(), highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);

            case SelectedClashColor.COLOR_EACH_GROUP_BY_AREA:
                return await ApplyMetaColorsForEachClash(stringMeta2color, highClashes.GetAreaFunc(), highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);
            case SelectedClashColor.COLOR_EACH_GROUP_BY_EVVIREL_ZONE:
                return await ApplyMetaColorsForEachClash(stringMeta2color, highClashes.GetZoneFunc(), highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);

            case SelectedClashColor.COLOR_EACH_GROUP_BY_ROOM:
                return await ApplyMetaColorsForEachClash(stringMeta2color, highClashes.GetRoomFunc(), highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);

            case SelectedClashColor.COLOR_EACH_GROUP_BY_SPACE:
                return await ApplyMetaColorsForEachClash(stringMeta2color, highClashes.GetSpaceFunc(), highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);

            case SelectedClashColor.COLOR_EACH_GROUP_BY_GRID:
                return await ApplyMetaColorsForEachClash(gridMeta2color, highClashes.GetGridFunc(), highClashes, isOpaqueA, isOpaqueB, others, sectionBox, cancelTokenParam);

            case SelectedClashColor.BY_PROPERTY:
                return await ApplyProperyColorsForEachClash(highClashes, isOpaqueA, isOpaqueB, others, sectionBox, rtSettings.property, cancelTokenParam);

            case SelectedClashColor.USER_APPEARANCE_TEMPLATE:
                return await ApplyAppearanceColorsForEachClash(highClashes, isOpaqueA, isOpaqueB, others, sectionBox, rtSettings.selectedAT, cancelTokenParam);

            // An unknown mode paints nothing and still reports success.
            default:
                return Result.Ok;
        }
    }

    /// <summary>
    /// Variant for issue screenshots: colors come from the test's issue view settings, and clashes
    /// outside the set are never painted. A ClashColors setting of 0 colors resolved clashes
    /// separately; any other value uses plain A/B colors.
    /// </summary>
    public static async Task<Result> ApplyClashesColors(RClashListWrapper wrapper, bool isOpaqueA, bool isOpaqueB, SClashesTestIssueViewSettings viewSettings, Box sectionBox, CancellationToken cancellationToken)
    {
        var colors = GetColors(viewSettings);
        var others = OtherClashesColor.NONE;
        if (viewSettings.IssueScreenshotSettings.ClashColors == 0)
        {
            return await InnerApplyColorsMode(wrapper, isOpaqueA, isOpaqueB, sectionBox, true, others, colors, cancellationToken);
        }
        else
        {
            return await InnerApplyColorsMode(wrapper, isOpaqueA, isOpaqueB, sectionBox, false, others, colors, cancellationToken);
        }
    }

    /// <summary>
    /// These accessors return null when a presenter has no ClashData; GetMetaColorsDict paints such
    /// clashes black.
    /// </summary>
    private static string GetLevel(ClashBase clash)
    {
        return clash.ClashData?.Level;
    }

    private static string GetSpace(ClashBase clash)
    {
        return clash.ClashData?.Space;
    }

    private static string GetZone(ClashBase clash)
    {
        return clash.ClashData?.Zone;
    }

    private static string GetRoom(ClashBase clash)
    {
        return clash.ClashData?.Room;
    }

    private static string GetArea(ClashBase clash)
    {
        return clash.ClashData?.Area;
    }

    /// <summary>The items' names joined by commas, in list order (the run summary's completed tests).</summary>
    private static string AllNames<T>(this IEnumerable<T> items, Func<T, string> name)
    {
        return string.Join(", ", items.Select(name));
    }

    private static SGrid GetGrid(ClashBase clash)
    {
        return clash.ClashData?.ClosestGrid;
    }

    /// <summary>
    /// The metadata colorer runs synchronously and is wrapped in a completed task to fit
    /// ApplyColorStrategy's async signature.
    /// </summary>
    private static async Task<Result> ApplyMetaColorsForEachClash<META_TYPE, HC, LC>(Dictionary<META_TYPE, UnityEngine.Color32> meta2color, Func<LC, META_TYPE> GetMeta, IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA, bool isOpaqueB, OtherClashesColor others, Box sectionBox, CancellationToken cancelTokenParam)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        return await ApplyColorStrategy(highClashes, others, sectionBox, (presenters, isDimmed, enumerator) =>
        {
            var (colorsDict, clashcount) = GetMetaColorsDict(meta2color, GetMeta, presenters, isOpaqueA, isOpaqueB, isDimmed, enumerator);
            return Task.FromResult((colorsDict, clashcount));
        }, cancelTokenParam);
    }

    /// <summary>
    /// Gives each low clash one color, shared by both of its sides, taken from its metadata value,
    /// and returns the entity lists by color plus the number of low clashes visited. Known values
    /// reuse their entry in meta2color; new values get a seeded random color that is stored back,
    /// so equal values always map to one color.
    /// </summary>
    private static (ClashColors, int) GetMetaColorsDict<META_TYPE, HC, LC>(Dictionary<META_TYPE, UnityEngine.Color32> meta2color,
        Func<LC, META_TYPE> GetMeta, IHighClashesList<HC, LC> highClashes, bool isOpaqueA, bool isOpaqueB, bool isDimmed, Func<HC, IEnumerable<LC>> enumerator)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        var colorsDict = new ClashColors();
        var auxList = new List<SceneBuilder.ClashV70Item>();
        int clashcount = 0;

        foreach (var highClash in highClashes.Enumeration())
        {
            // The enumerator decides which low clashes count on this pass (highlighted, dimmed or
            // all), as chosen by ApplyColorStrategy.
            var enumOfClashes = enumerator(highClash);
            if (enumOfClashes.Any())
            {
                foreach (var lowClash in enumOfClashes)
                {
                    var meta = GetMeta(lowClash);
                    UnityEngine.Color32 color;
                    if (meta != null)
                    {
                        if (!meta2color.TryGetValue(meta, out color))
                        {
                            // The value's hash code seeds the generator, so the color is
                            // reproducible; two different values with equal hashes also get equal
                            // colors.
                            color = GenerateRandomNotGreyColor(meta.GetHashCode());
                            meta2color[meta] = color;
                        }
                    }
                    else
                    {
                        // Clashes without the metadata value are grouped together in opaque black.
                        color = new UnityEngine.Color32(0, 0, 0, 255);
                    }


                    // Dimming happens after the lookup, so the shared map always keeps the
                    // undimmed color.
                    var newColor = isDimmed ? DimColor(color) : color;

                    AddEntities(colorsDict, auxList, lowClash, newColor, false, isOpaqueA);
                    AddEntities(colorsDict, auxList, lowClash, newColor, true, isOpaqueB);

                    clashcount++;
                }
            }
        }

        return (colorsDict, clashcount);
    }

    /// <summary>
    /// Fetches one side's entities into the reusable auxList and files them under (color, opacity).
    /// </summary>
    private static void AddEntities(ClashColors colors, List<SceneBuilder.ClashV70Item> auxList, ILowClash data, UnityEngine.Color32 color, bool clashesB, bool isOpaque)
    {
        // Cleared first because auxList is a shared buffer; the previous call's items must not be
        // filed again.
        auxList.Clear();
        data.GetClashingItem(clashesB, auxList);
        List<SceneBuilder.ClashV70Item> list;
        var key = (color, isOpaque);
        if (colors.dict.TryGetValue(key, out list))
        {
            list.AddRange(auxList);
        }
        else
        {
            // A new key gets a copy of the buffer, because the buffer is cleared and refilled on
            // the next call; existing keys have the items appended instead.
            colors.dict[key] = new List<SceneBuilder.ClashV70Item>(auxList);
        }
    }

    /// <summary>
    /// Property mode: the colorer awaits GetProperyColorsForEachClash on each pass that
    /// ApplyColorStrategy runs.
    /// </summary>
    private static async Task<Result> ApplyProperyColorsForEachClash<HC, LC>(IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA, bool isOpaqueB, OtherClashesColor others, Box sectionBox, ralveto.db.AttribBase property, CancellationToken cancelTokenParam)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        return await ApplyColorStrategy(highClashes, others, sectionBox, async (presenters, isDimmed, enumerator) =>
        {
            return await GetProperyColorsForEachClash(presenters, isOpaqueA, isOpaqueB, isDimmed, enumerator, property, cancelTokenParam);
        }, cancelTokenParam);
    }

    /// <summary>
    /// Works in two phases. While the controller's property color cache is invalid, it queries the
    /// property for the first entity on each side of every low clash, colors each distinct first
    /// value, stores the colors in the low clashes' colorA/colorB and marks the cache valid. Then
    /// it files the stored colors of the clashes the enumerator picks, dimmed if asked. A null
    /// property, a failed query or a cancel returns an empty result with count 0.
    /// </summary>
    private static async Task<(ClashColors, int)> GetProperyColorsForEachClash<HC, LC>(IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA, bool isOpaqueB, bool dimColor, Func<HC, IEnumerable<LC>> GetEnumerationOfClashesToHightlightIn3D_FUNC, ralveto.db.AttribBase property, CancellationToken cancelTokenParam)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        var colorsDict = new ClashColors();
        int clashcount = 0;
        var auxList = new List<EntityID>();
        // With a valid cache the query is skipped and the colors already stored on the low clashes
        // are reused.
        if (!LSingleton<RuntimeClashViewSettingsController>.Instance.IsProprtyColorsCacheValid)
        {
            if (property != null)
            {
                var entities = new List<EntityID>();

                foreach (var highClash in highClashes.Enumeration())
                {
                    // Clears the flag so the random-group mode regenerates its colors the next
                    // time it runs.
                    highClash.randomColorsCalculated = false;
                    var enumeration = highClash.GetEnumerationOfClashes();
                    foreach (var lowClash in enumeration)
                    {
                        auxList.Clear();
                        lowClash.GetClashingItem(false, auxList);
                        // Only the first entity of each side is queried; that entity alone decides
                        // the side's color below.
                        if (auxList.Count > 0)
                        {
                            entities.Add(auxList[0]);
                        }

                        auxList.Clear();
                        lowClash.GetClashingItem(true, auxList);
                        if (auxList.Count > 0)
                        {
                            entities.Add(auxList[0]);
                        }
                    }
                }

                // The query covers every low clash, with selection and filters ignored, so later
                // passes with a different enumerator can reuse the cache.
                var result = await SceneProps.Instance.GetQuickAttribValuesAsync(
                    entities, new List<ralveto.db.AttribBase>() { property }, false, default(ralveto.db.AttribBase.FlagsEnum),
                    HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam));

                // A cancel and an error both return the empty result, and the cache stays invalid,
                // so the next call queries again.
                if (result.Result == SceneBuilder.TreeModelResult.OK && !cancelTokenParam.IsCancellationRequested)
                {
                    Dictionary<ralveto.Project.Props5.Value, UnityEngine.Color32> values2colors = new Dictionary<ralveto.Project.Props5.Value, UnityEngine.Color32>();
                    Dictionary<EntityID, ralveto.Project.Props5.Value> entityid2props = new Dictionary<EntityID, ralveto.Project.Props5.Value>();
                    foreach (var item in result.Items)
                    {
                        // Only the first property value of an entity counts; entities without a
                        // value get no mapping and end up black below.
                        if (item.Props?.Count > 0 && item.Props[0].Value != null)
                        {
                            var firstvalue = item.Props[0].Value;
                            entityid2props[item.EntityID] = firstvalue;
                            if (!values2colors.ContainsKey(firstvalue))
                            {
                                // The value's Hash seeds the color, so the same value gets the
                                // same color on every run.
                                values2colors[firstvalue] = GenerateRandomNotGreyColor((int)firstvalue.Hash);
                            }
                        }
                    }

                    // Color for sides whose first entity has no mapped value.
                    UnityEngine.Color32 defaultColor = UnityEngine.Color.black;
                    foreach (var highClash in highClashes.Enumeration())
                    {
                        var enumeration = highClash.GetEnumerationOfClashes();
                        foreach (var lowClash in enumeration)
                        {
                            auxList.Clear();
                            lowClash.GetClashingItem(false, auxList);
                            if (auxList.Count > 0)
                            {
                                ralveto.Project.Props5.Value value;
                                UnityEngine.Color32 color;
                                // Both lookups must hit; a side with no entities at all keeps
                                // whatever color it held before.
                                if (entityid2props.TryGetValue(auxList[0], out value) && values2colors.TryGetValue(value, out color))
                                {
                                    lowClash.colorA = color;
                                }
                                else
                                {
                                    lowClash.colorA = defaultColor;
                                }
                            }

                            auxList.Clear();
                            lowClash.GetClashingItem(true, auxList);
                            if (auxList.Count > 0)
                            {
                                ralveto.Project.Props5.Value value;
                                UnityEngine.Color32 color;
                                if (entityid2props.TryGetValue(auxList[0], out value) && values2colors.TryGetValue(value, out color))
                                {
                                    lowClash.colorB = color;
                                }
                                else
                                {
                                    lowClash.colorB = defaultColor;
                                }
                            }
                        }
                    }

                    // From here on, later calls reuse the stored colors until something clears the
                    // flag; GetRandomColorsForEachGroup is one place that does.
                    LSingleton<RuntimeClashViewSettingsController>.Instance.SetIsProprtyColorsCacheValid(true);
                }
                else
                {
                    if (cancelTokenParam.IsCancellationRequested)
                    {
                        return (colorsDict, clashcount);
                    }
                    //error
                    return (colorsDict, clashcount);
                }
            }
            else
            {
                // Without a property there is nothing to query, so nothing is painted and the
                // count is 0.
                return (colorsDict, clashcount);
            }
        }

        // A second buffer with the item type that AddEntities files; auxList above holds plain ids
        // for the query.
        var auxList1 = new List<SceneBuilder.ClashV70Item>();


        foreach (var highClash in highClashes.Enumeration())
        {
            // Unlike the fill phase, which covers every clash, this pass uses the enumerator from
            // ApplyColorStrategy.
            var enumeration = GetEnumerationOfClashesToHightlightIn3D_FUNC(highClash);
            if (enumeration.Any())
            {
                foreach (var lowClash in enumeration)
                {
                    // Stored colors are dimmed on the fly, so the cache always keeps the
                    // full-strength colors.
                    UnityEngine.Color32 colorA = dimColor ? DimColor(lowClash.colorA) : lowClash.colorA;
                    UnityEngine.Color32 colorB = dimColor ? DimColor(lowClash.colorB) : lowClash.colorB;
                    AddEntities(colorsDict, auxList1, lowClash, colorA, false, isOpaqueA);
                    AddEntities(colorsDict, auxList1, lowClash, colorB, true, isOpaqueB);
                    clashcount++;
                }
            }
        }

        return (colorsDict, clashcount);
    }


    /// <summary>
    /// Appearance-template mode: the colorer awaits GetAppearanceColorsForClash on each pass.
    /// </summary>
    private static async Task<Result> ApplyAppearanceColorsForEachClash<HC, LC>(IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA, bool isOpaqueB, OtherClashesColor others, Box sectionBox, vim.AppearSet selectedAT, CancellationToken cancelTokenParam)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        return await ApplyColorStrategy(highClashes, others, sectionBox, async (presenters, isDimmed, enumerator) =>
        {
            return await GetAppearanceColorsForClash(presenters, isOpaqueA, isOpaqueB, isDimmed, enumerator, selectedAT, cancelTokenParam);
        }, cancelTokenParam);
    }

    /// <summary>
    /// Decides which clashes the colorer paints according to OtherClashesColor, sums the counts,
    /// and sends the lists with the box to ClashOperation. With no tree model it returns Ok without
    /// painting anything.
    /// </summary>
    private static async Task<Result> ApplyColorStrategy<HC, LC>(IHighClashesList<HC, LC> highClashes,
        OtherClashesColor others, Box sectionBox, Func<IHighClashesList<HC, LC>, bool, Func<HC, IEnumerable<LC>>, Task<(ClashColors, int)>> function, CancellationToken cancelTokenParam)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        if (SceneBuilder.Instance?.TreeModel != null)
        {
            List<SceneBuilder.ClashV70> clashColors;
            int clashcount;
            // NONE paints only the highlighted clashes, at full color.
            if (others == OtherClashesColor.NONE)
            {
                var (colorsDict, clashcount1) = await function(highClashes, false, highClashes.GetEnumerationOfClashesToHightlightIn3D_FUNC());
                clashcount = clashcount1;
                clashColors = GetColorsListFromDict(colorsDict);
            }
            else if (others == OtherClashesColor.DIMMED)
            {
                // DIMMED runs the dimmed pass before the highlighted one and then merges the two
                // per color; for presenter lists the two sets are complements, so each clash is
                // painted once.
                var (colorsDictDim, clashcountDim) = await function(highClashes, true, highClashes.GetEnumerationOfClashesDimmed_FUNC());
                var (colorsDict, clashcount2) = await function(highClashes, false, highClashes.GetEnumerationOfClashesToHightlightIn3D_FUNC());
                clashcount = clashcountDim + clashcount2;
                clashColors = MergeSelectedAndDimmed(colorsDictDim, colorsDict);
            }
            else if (others == OtherClashesColor.GREY)
            {
                // GREY paints the dimmed set in plain grey first, and the highlighted colors are
                // appended after it in the same list.
                var (unselectedGreyColors, clashcountDim) = GetAllUnselectedAsGrey(highClashes);
                var (colorsDict, clashcount2) = await function(highClashes, false, highClashes.GetEnumerationOfClashesToHightlightIn3D_FUNC());
                clashcount = clashcountDim + clashcount2;
                clashColors = unselectedGreyColors;
                AddColorsToListFromDict(colorsDict, clashColors);
            }
            else
            {
                // Any other value, SAME included, paints the same-color set at full color in a
                // single pass.
                var (colorsDict, clashcount1) = await function(highClashes, false, highClashes.GetEnumerationOfClashesForSameColor_FUNC());
                clashcount = clashcount1;
                clashColors = GetColorsListFromDict(colorsDict);
            }

            // The total count and the merged lists go to ClashOperation together with the box.
            return await ApplyClashesAndSaveBox_ClashDetection(sectionBox, clashColors, clashcount, cancelTokenParam);
        }
        return Result.Ok;
    }

    /// <summary>
    /// While the appearance cache is invalid, it saves the scene's current visual operations and
    /// applies the template's operations. It then reads the tree model's colors for the first
    /// entity on each side of every low clash, restores the saved operations, stores the colors on
    /// the low clashes (black where the model returned none) and marks the cache valid. Any failure
    /// before the cache is filled returns an empty result.
    /// </summary>
    private static async Task<(ClashColors, int)> GetAppearanceColorsForClash<HC, LC>(IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA, bool isOpaqueB, bool dimColor, Func<HC, IEnumerable<LC>> GetEnumerationOfClashesToHightlightIn3D_FUNC,
        vim.AppearSet selectedAT, CancellationToken cancelTokenParam)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        var colorsDict = new ClashColors();
        int clashcount = 0;
        var auxList = new List<EntityID>();

        // With a valid cache the scene is not touched; the colors stored earlier are reused.
        if (!LSingleton<RuntimeClashViewSettingsController>.Instance.IsAppearanceColorsCacheValid)
        {
            if (selectedAT != null)
            {
                // Snapshot of what is shown now, restored after the template colors have been
                // read.
                var savedVops = SceneBuilder.Instance.TreeModel.GetVisualOperations() ?? new List<SceneBuilder.VisualOperation>();
                //get vops
                var vopsRes = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(cancelTokenParam, selectedAT);
                // If the template can't be turned into operations, or the call was cancelled, the
                // scene was never changed, so nothing needs restoring.
                if (vopsRes.resInfo.IsOk && !cancelTokenParam.IsCancellationRequested)
                {
                    //apply vops
                    var selectRes = await HelperV5.SetVisualOperationsAsync(cancelTokenParam, vopsRes.visual_operations, false);

                    //get colors
                    var entities = new List<EntityID>();
                    // First entities of both sides for every low clash, selection and filters
                    // ignored, as in the property mode.
                    foreach (var highClash in highClashes.Enumeration())
                    {
                        highClash.randomColorsCalculated = false;
                        var enumeration = highClash.GetEnumerationOfClashes();
                        foreach (var lowClash in enumeration)
                        {
                            auxList.Clear();
                            lowClash.GetClashingItem(false, auxList);
                            if (auxList.Count > 0)
                            {
                                entities.Add(auxList[0]);
                            }

                            auxList.Clear();
                            lowClash.GetClashingItem(true, auxList);
                            if (auxList.Count > 0)
                            {
                                entities.Add(auxList[0]);
                            }
                        }
                    }
                    // Color for sides whose entity has no color in the model's answer.
                    UnityEngine.Color32 defaultColor = UnityEngine.Color.black;
                    // The colors are read while the template's operations are in effect, so they
                    // reflect the template rather than the user's own scene coloring.
                    var (ar, resColorsDict) = await SceneBuilder.Instance.TreeModel.ColorsSetAsync(entities, 
                        HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam));

                    // Restoring uses CancellationToken.None on both branches, so even a cancelled
                    // read puts the user's operations back.
                    if (ar == SceneBuilder.TreeModelResult.OK)
                    {
                        //set back old vops
                        var resetVopsRes = await HelperV5.SetVisualOperationsAsync(CancellationToken.None, savedVops, false);
                        // The cache is filled only if the restore succeeded; otherwise the call
                        // returns empty and the next call tries again.
                        if (resetVopsRes == SceneBuilder.TreeModelResult.OK)
                        {
                            foreach (var highClash in highClashes.Enumeration())
                            {
                                var enumeration = highClash.GetEnumerationOfClashes();
                                foreach (var lowClash in enumeration)
                                {
                                    auxList.Clear();
                                    lowClash.GetClashingItem(false, auxList);
                                    if (auxList.Count > 0)
                                    {
                                        UnityEngine.Color32 color;
                                        if (resColorsDict.TryGetValue(auxList[0], out color))
                                        {
                                            lowClash.colorA = color;
                                        }
                                        else
                                        {
                                            lowClash.colorA = defaultColor;
                                        }
                                    }

                                    auxList.Clear();
                                    lowClash.GetClashingItem(true, auxList);
                                    if (auxList.Count > 0)
                                    {
                                        UnityEngine.Color32 color;
                                        if (resColorsDict.TryGetValue(auxList[0], out color))
                                        {
                                            lowClash.colorB = color;
                                        }
                                        else
                                        {
                                            lowClash.colorB = defaultColor;
                                        }
                                    }
                                }
                            }

                            // From here on the stored colors are reused until the flag is cleared.
                            LSingleton<RuntimeClashViewSettingsController>.Instance.SetIsAppearanceColorCacheValid(true);
                        }
                        else
                        {
                            return (colorsDict, clashcount);
                        }
                    }
                    else
                    {
                        // Restores the saved operations even though reading the colors failed,
                        // then gives up with an empty result.
                        await HelperV5.SetVisualOperationsAsync(CancellationToken.None, savedVops, false);
                        return (colorsDict, clashcount);
                    }
                }
                else
                {
                    // A cancel and a failed template conversion end the same way, with nothing
                    // painted.
                    if (cancelTokenParam.IsCancellationRequested)
                    {
                        return (colorsDict, clashcount);
                    }
                    return (colorsDict, clashcount);
                }
            }
            else
            {
                return (colorsDict, clashcount);
            }
        }

        var auxList1 = new List<SceneBuilder.ClashV70Item>();


        foreach (var highClash in highClashes.Enumeration())
        {
            var enumeration = GetEnumerationOfClashesToHightlightIn3D_FUNC(highClash);
            if (enumeration.Any())
            {
                foreach (var lowClash in enumeration)
                {
                    var colorA = dimColor ? DimColor(lowClash.colorA) : lowClash.colorA;
                    var colorB = dimColor ? DimColor(lowClash.colorB) : lowClash.colorB;
                    AddEntities(colorsDict, auxList1, lowClash, colorA, false, isOpaqueA);
                    AddEntities(colorsDict, auxList1, lowClash, colorB, true, isOpaqueB);
                    clashcount++;
                }
            }
        }

        return (colorsDict, clashcount);
    }

    /// <summary>
    /// Random-per-group mode: the colorer runs synchronously and is wrapped in a completed task.
    /// </summary>
    private static async Task<Result> ApplyRandomColorsForEachGroup<HC, LC>(IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA, bool isOpaqueB, OtherClashesColor others, Box sectionBox, CancellationToken cancelTokenParam)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        return await ApplyColorStrategy(highClashes, others, sectionBox, (highClashesP, isDimmed, enumerator) =>
        {
            var (colorsDict, clashcount) = GetRandomColorsForEachGroup(highClashesP, isOpaqueA, isOpaqueB, isDimmed, enumerator);
            return Task.FromResult((colorsDict, clashcount));
        }, cancelTokenParam);
    }

    /// <summary>
    /// Gives every high clash one random color seeded by its Number, shared by both sides of all
    /// its low clashes, and files it, dimmed if asked.
    /// </summary>
    private static (ClashColors, int) GetRandomColorsForEachGroup<HC, LC>(IHighClashesList<HC, LC> highClashes,
        bool isOpaqueA, bool isOpaqueB, bool isDimmed, Func<HC, IEnumerable<LC>> enumerator)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        var colorsDict = new ClashColors();
        int clashcount = 0;
        var auxList = new List<SceneBuilder.ClashV70Item>();

        // Both cache flags are cleared here. For ClashBase presenters a non-group clash can be its
        // own low clash, so writing its colorA/colorB below can overwrite colors those modes
        // cached.
        LSingleton<RuntimeClashViewSettingsController>.Instance.SetIsAppearanceColorCacheValid(false);
        LSingleton<RuntimeClashViewSettingsController>.Instance.SetIsProprtyColorsCacheValid(false);

        foreach (var highClash in highClashes.Enumeration())
        {
            // The color is computed once per high clash and reused on later passes; a group
            // numbered 42 always seeds 42 and so always gets the same color.
            if (!highClash.randomColorsCalculated)
            {
                highClash.colorA = GenerateRandomNotGreyColor((int)highClash.Number);
                highClash.colorB = highClash.colorA;
                highClash.randomColorsCalculated = true;
            }
            // Only colorA is used, for both sides.
            var color = isDimmed ? DimColor(highClash.colorA) : highClash.colorA;

            var enumOfClashes = enumerator(highClash);
            if (enumOfClashes.Any())
            {
                foreach (var lowClash in enumOfClashes)
                {
                    AddEntities(colorsDict, auxList, lowClash, color, false, isOpaqueA);
                    AddEntities(colorsDict, auxList, lowClash, color, true, isOpaqueB);
                    clashcount++;
                }
            }
        }

        return (colorsDict, clashcount);
    }

    /// <summary>
    /// With a seed it resets Unity's global random state, so the same seed always yields the same
    /// color, and any later UnityEngine.Random call continues from that state. It draws two
    /// channels; when they are closer than minColorOffsetFromGrey, the third channel is pushed away
    /// from them so the result isn't near grey. Alpha is always 255.
    /// </summary>
    private static UnityEngine.Color32 GenerateRandomNotGreyColor(int? seed)
    {
        // A null seed keeps the current global state, giving a color that can't be reproduced.
        if (seed != null)
        {
            UnityEngine.Random.InitState(seed.Value);
        }

        var randA = UnityEngine.Random.Range(0, 256);
        var randB = UnityEngine.Random.Range(0, 256);
        var copy = minColorOffsetFromGrey;
        // Two channels within 20 of each other would make a greyish color if the third were close
        // to them too.
        if (UnityEngine.Mathf.Abs(randA - randB) < copy)
        {
            // The third channel lands between 20 and 235 above the larger channel, before
            // wrapping.
            var randC = UnityEngine.Mathf.Max(randA, randB) + UnityEngine.Random.Range(copy, 256 - copy);
            // Wraps past 255 by subtracting 255: with channels 200 and 210 and an offset draw of
            // 100, 310 becomes 55.
            if (randC > 255)
            {
                randC -= 255;
            }

            // The far channel is placed at a random position among r, g and b, so the pushed
            // channel isn't always blue.
            switch (UnityEngine.Random.Range(0, 3))
            {
                case 0:
                    return new UnityEngine.Color32((byte)randA, (byte)randB, (byte)randC, 255);
                case 1:
                    return new UnityEngine.Color32((byte)randC, (byte)randB, (byte)randA, 255);
                default:
                    return new UnityEngine.Color32((byte)randA, (byte)randC, (byte)randB, 255);
            }
        }
        else
        {
            // Channels already far apart make the color non-grey, so the third channel is free.
            var randC = UnityEngine.Random.Range(0, 256);
            return new UnityEngine.Color32((byte)randA, (byte)randB, (byte)randC, 255);
        }
    }

    private const int minColorOffsetFromGrey = 20; // If Difference between 2 colors < 20 -  they are grey

    /// <summary>
    /// A/B-color mode: the colorer takes colorA, colorB and the solved color, lightens all three
    /// with DimColor on the dimmed pass, and delegates the filing to InnerGetColors.
    /// </summary>
    public static async Task<Result> InnerApplyColorsMode<HC, LC>(IHighClashesList<HC, LC> highClashes, bool isOpaqueA, bool isOpaqueB, Box sectionBox,
        bool colorSolvedDifferently, OtherClashesColor others, ClashABSolvedColors colors, CancellationToken cancelTokenParam)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        return await ApplyColorStrategy(highClashes, others, sectionBox, (highClashesP, isDimmed, enumerator) =>
        {
            var colorA = colors.colorA;
            var colorB = colors.colorB;
            var solvedColor = colors.solvedColor;
            ClashColors colorsDict;
            int clashcount;
            // Only the dimmed pass from ApplyColorStrategy sets isDimmed.
            if (!isDimmed)
            {
                (colorsDict, clashcount) = InnerGetColors(colorA, colorB, solvedColor, isOpaqueA, isOpaqueB, highClashesP, colorSolvedDifferently, enumerator);
                return Task.FromResult((colorsDict, clashcount));
            }
            else
            {
                (colorsDict, clashcount) = InnerGetColors(DimColor(colorA), DimColor(colorB), DimColor(solvedColor), isOpaqueA, isOpaqueB, highClashesP, colorSolvedDifferently, enumerator);
                return Task.FromResult((colorsDict, clashcount));
            }
        }, cancelTokenParam);
    }

    /// <summary>
    /// Puts each entity on side A or B via DetermineClashesABAndResolved, collects both sides of
    /// every low clash, and files each entity under its side's color and opacity. The count is the
    /// number of low clashes. With no tree model it returns an empty result.
    /// </summary>
    private static (ClashColors, int) InnerGetColors<HC, LC>(UnityEngine.Color32 colorA, UnityEngine.Color32 colorB,
        UnityEngine.Color32 solvedColor, bool isOpaqueA, bool isOpaqueB, IHighClashesList<HC, LC> highClashes,
        bool colorSolvedDifferently, Func<HC, IEnumerable<LC>> enumerator)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        var colorsDict = new ClashColors();
        int clashcount = 0;
        if (SceneBuilder.Instance?.TreeModel != null)
        {
            // Lazy flattening that is walked twice, once by DetermineClashesABAndResolved and once
            // by the loop below; each walk calls enumerator again for every high clash.
            var lowClashes = CombinedEnumeration(highClashes.Enumeration(), enumerator);

            HashSet<EntityID> unresolvedClashes;
            // The unresolved set is collected only when resolved clashes get their own color; null
            // tells DetermineClashesABAndResolved to skip collecting.
            if (colorSolvedDifferently)
            {
                unresolvedClashes = new HashSet<EntityID>();
            }
            else
            {
                unresolvedClashes = null;
            }
            DetermineClashesABAndResolved(lowClashes, out var selectionA, ref unresolvedClashes);
            var auxList = new List<SceneBuilder.ClashV70Item>();


            // auxList is not cleared between clashes, so it ends up holding the items of all low
            // clashes; an entity in several clashes is filed once per occurrence.
            foreach (var lowClash in lowClashes)
            {
                clashcount++;

                lowClash.GetClashingItem(false, auxList);
                lowClash.GetClashingItem(true, auxList);
            }

            // With resolved coloring, an entity that belongs to no still-clashing, unapproved low
            // clash gets the solved color but keeps its side's opacity.
            if (colorSolvedDifferently)
            {
                foreach (var auxItem in auxList)
                {
                    bool isInA = selectionA.Contains(auxItem.Entity);
                    // True when the entity is missing from unresolvedClashes, meaning none of its
                    // clashes is still open; such entities take solvedColor below.
                    bool isUnresolved = !unresolvedClashes.Contains(auxItem.Entity);

                    (UnityEngine.Color32, bool) colorKey;
                    if (isInA)
                    {
                        if (!isUnresolved)
                        {
                            colorKey = (colorA, isOpaqueA);
                        }
                        else
                        {
                            colorKey = (solvedColor, isOpaqueA);
                        }
                    }
                    else
                    {
                        if (!isUnresolved)
                        {
                            colorKey = (colorB, isOpaqueB);
                        }
                        else
                        {
                            colorKey = (solvedColor, isOpaqueB);
                        }
                    }

                    AddEntity(colorsDict, auxItem, colorKey);
                }
            }
            else
            {
                // Without resolved coloring, membership in selectionA alone decides: A color and
                // opacity, otherwise B.
                foreach (var auxItem in auxList)
                {
                    bool isInA = selectionA.Contains(auxItem.Entity);

                    (UnityEngine.Color32, bool) colorKey = (isInA ? colorA : colorB, isInA ? isOpaqueA : isOpaqueB);
                    AddEntity(colorsDict, auxItem, colorKey);
                }
            }
        }

        return (colorsDict, clashcount);
    }


    /// <summary>
    /// Single-item counterpart of AddEntities: creates the list for a new key and appends
    /// otherwise.
    /// </summary>
    private static void AddEntity(ClashColors colors, SceneBuilder.ClashV70Item entityId, (UnityEngine.Color32, bool) colorKey)
    {
        List<SceneBuilder.ClashV70Item> list;
        if (colors.dict.TryGetValue(colorKey, out list))
        {
            list.Add(entityId);
        }
        else
        {
            colors.dict[colorKey] = new List<SceneBuilder.ClashV70Item>() { entityId };
        }
    }

    /// <summary>
    /// Entries whose key appears in both dictionaries are merged into the dimmed entry, with the
    /// dimmed items first, and removed from the selected dictionary; the output lists every dimmed
    /// entry and then the selected entries that remain. Keys can match, for example for white,
    /// which DimColor leaves unchanged.
    /// </summary>
    private static List<SceneBuilder.ClashV70> MergeSelectedAndDimmed(ClashColors colorsDim, ClashColors colorsSelected)
    {
        var clashColors = new List<SceneBuilder.ClashV70>();
        foreach (var kv in colorsDim.dict)
        {
            List<SceneBuilder.ClashV70Item> selectedList;
            // Only colorsSelected is modified while colorsDim is being enumerated, so the removal
            // inside this loop is allowed.
            if (colorsSelected.dict.TryGetValue(kv.Key, out selectedList))
            {
                colorsSelected.dict.Remove(kv.Key);
                kv.Value.AddRange(selectedList);
            }
        }
        // Order of the output: dimmed (and merged) entries first, then the selected-only entries.
        AddColorsToListFromDict(colorsDim, clashColors);
        AddColorsToListFromDict(colorsSelected, clashColors);
        return clashColors;
    }

    /// <summary>
    /// Links the caller's token into a tree-model cancel token and converts the tree-model result
    /// into a Result.
    /// </summary>
    private static async Task<Result> ApplyClashesAndSaveBox_ClashDetection(Box sectionBox, List<SceneBuilder.ClashV70> clashColors, int clashcount, CancellationToken cancelTokenParam)
    {
        var clashesOperation = LSingleton<ClashOperation>.Instance;
        var an = HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam);
        return HelperV5.TreeModelResult2amazonLibResult(await clashesOperation.ApplyClashesAndSaveBox(clashcount, clashColors, sectionBox, an));
    }

    /// <summary>
    /// Issue-tracker counterpart: it passes the marker and clash index instead of a box and clash
    /// count.
    /// </summary>
    private static async Task<Result> ApplyNewClashes_IssueTracker(vim.Marker marker, int? clashIndex, List<SceneBuilder.ClashV70> clashColors, CancellationToken cancelTokenParam)
    {
        var clashesOperation = LSingleton<ClashOperation>.Instance;
        var an = HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam);
        return HelperV5.TreeModelResult2amazonLibResult(await clashesOperation.ApplyNewClashes_IssueTracker(marker, clashIndex, clashColors, an));
    }

    /// <summary>
    /// Turns one dictionary into the ClashV70 list form that ClashOperation takes.
    /// </summary>
    private static List<SceneBuilder.ClashV70> GetColorsListFromDict(ClashColors colorsDict)
    {
        var clashColors = new List<SceneBuilder.ClashV70>();
        AddColorsToListFromDict(colorsDict, clashColors);
        return clashColors;
    }

    /// <summary>
    /// Chooses the path by which clash data the marker carries, rclash before the older clash data;
    /// with neither, the clash display is cleared and Ok is returned.
    /// </summary>
    public static async Task<Result> ApplyClashes(CancellationToken cancelTokenParam, vim.Marker marker, ClashPair? clashIdP)
    {
        if (marker.rclash != null)
        {
            return await ApplyClashesNew(cancelTokenParam, marker, clashIdP);
        }
        else if (marker.clash != null)
        {
            return await ApplyClashesOld(cancelTokenParam, marker, clashIdP);
        }
        else
        {
            LSingleton<ClashOperation>.Instance.Clear();
            return Result.Ok;
        }
    }

    /// <summary>
    /// Colors a marker's newer clashes with the colors stored on its rclash. Resolved clashes
    /// always get their own color, and a ClashPair narrows the work to the one item at its index.
    /// </summary>
    private static async Task<Result> ApplyClashesNew(CancellationToken cancelTokenParam, vim.Marker marker, ClashPair? clashIdP)
    {
        int? clashIndex = null;
        if (clashIdP != null)
        {
            clashIndex = clashIdP.Value.index;
        }

        // Typed as the interface, so the explicit interface members of the struct can be called.
        IHighClashesList<RClashWrapper, RLowClashWrapper> clashes = new MarkerClashWrapper(marker, clashIndex);
        bool isOpaqueA = ClashSettings.IsClashAOpaque;
        bool isOpaqueB = ClashSettings.IsClashBOpaque;
        // Colors come from the marker itself, not from the current test's settings.
        var colorA = marker.rclash.ColorSelectionA.ToColor32();
        var colorB = marker.rclash.ColorSelectionB.ToColor32();
        var solvedColor = marker.rclash.ColorResolvedIgnored.ToColor32();

        (var colorsDict, var clashcount) = InnerGetColors(colorA, colorB, solvedColor, isOpaqueA, isOpaqueB, clashes, true, clashes.GetEnumerationOfClashesToHightlightIn3D_FUNC());
        // The marker path ignores the other-clashes settings and paints only the wrapper's items.
        var clashColors = GetColorsListFromDict(colorsDict);
        return await ApplyNewClashes_IssueTracker(marker, clashIndex, clashColors, cancelTokenParam);
    }

    /// <summary>
    /// Older marker clashes: DetermineClashRedIds decides, per clash id, which side is flagged red.
    /// With a ClashPair only that one clash is sent; otherwise one entry is sent for each clash
    /// index.
    /// </summary>
    private static async Task<Result> ApplyClashesOld(CancellationToken cancelTokenParam, vim.Marker marker, ClashPair? clashId)
    {
        if (SceneBuilder.Instance?.TreeModel == null)
        {
            return Result.Ok;
        }

        // The same count drives both the list capacity and the loop below.
        var count = MarkersHelper.GetClashesCount(marker);
        HashSet<ClashId5> unResolvedClashes = null;
        bool isOpaqueA = ClashSettings.IsClashAOpaque;
        // Ids in this set are flagged red on either side of a clash.
        unResolvedClashes = DetermineClashRedIds(marker);

        if (clashId != null)
        {
            var id = clashId.Value;
            var clashSingle = new SceneBuilder.ClashSingleV50() { index = id.index, IsRedFirst = unResolvedClashes.Contains(id.id1), IsRedSecond = unResolvedClashes.Contains(id.id2) };
            // Only UserCancel is reported; every other result of the one-clash call becomes Ok.
            switch (await LSingleton<ClashOperation>.Instance.ApplyClashOneAsync(marker, clashSingle, isOpaqueA, HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam)))
            {
                case SceneBuilder.TreeModelResult.UserCancel:
                    return Result.UserCancel;
            }
        }
        else
        {
            // Capacity is preset to the clash count, since exactly one entry is added per index.
            var list = new List<SceneBuilder.ClashV50>(count);

            for (int i = 0; i < count; i++)
            {
                var id = MarkersHelper.CreateClashIDs(marker, i);
                var newClash = new SceneBuilder.ClashV50() { IsRedFirst = unResolvedClashes.Contains(id.id1), IsRedSecond = unResolvedClashes.Contains(id.id2) };
                list.Add(newClash);
            }

            // As with the one-clash call, only UserCancel leaves this method as a failure.
            if ((await LSingleton<ClashOperation>.Instance.ApplyClashAllAsync(marker, list, isOpaqueA, HelperV5.CreateAndLinkTreeModelCancelToken(cancelTokenParam)))
                == SceneBuilder.TreeModelResult.UserCancel)
            {
                return Result.UserCancel;
            }
        }

        return Result.Ok;
    }

    /// <summary>
    /// Replaces only the isolation for a marker. It remembers the current selection, lets
    /// GetClashIsolationOperationButChangeSelection select the marker's clashes to build the
    /// isolation, swaps that in for the previous isolation, and then restores the remembered
    /// selection. The selection has to be read first because the middle step overwrites it. All
    /// steps run inside one AccumulateChangesS scope.
    /// </summary>
    public static async Task<Result> ChangeClashIsolationButKeepEverythingElse(vim.Marker data, ClashPair? clashId)
    {
        var model = SceneBuilder.Instance?.TreeModel;
        if (model == null)
        {
            return Result.Ok;
        }

        using (var changes = V50.UndoRedo3D.AccumulateChangesS())
        {
            //cache current selection and set to isolated clash
            var sel = model.GetCurrentSelection();
            // A non-Ok result here (only UserCancel comes back as such) ends the call before the
            // isolation is touched.
            var (isOKOP, vop) = await GetClashIsolationOperationButChangeSelection(data, clashId, ClashSettings.Isolation);
            if (isOKOP != Result.Ok)
            {
                return isOKOP;
            }

            //apply isolation in place of previous isolation
            var isolationSetRes = await HelperV5.ReplaceIsolationAndApply(vop);
            // Every failure other than UserCancel becomes ParamsError, both here and after the
            // restore below.
            if (isolationSetRes != SceneBuilder.TreeModelResult.OK)
            {
                switch (isolationSetRes)
                {
                    case SceneBuilder.TreeModelResult.UserCancel:
                        return Result.UserCancel;
                    default:
                        return Result.ParamsError;
                }
            }

            //restore selection
            var restoreSelRes = await model.SetIsSelectedAsync(sel, null);
            if (restoreSelRes != SceneBuilder.TreeModelResult.OK)
            {
                switch (restoreSelRes)
                {
                    case SceneBuilder.TreeModelResult.UserCancel:
                        return Result.UserCancel;
                    default:
                        return Result.ParamsError;
                }
            }
        }
        return Result.Ok;
    }

    /// <summary>
    /// Builds the isolation straight from the clash entities, so the selection is never touched and
    /// only the isolation is replaced.
    /// </summary>
    public static async Task<Result> ChangeClashIsolationButKeepEverythingElse<HC, LC>(IHighClashesList<HC, LC> highClashes, bool includeAllClashes)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        var model = SceneBuilder.Instance?.TreeModel;
        if (model == null)
        {
            return Result.Ok;
        }
        using (var changes = V50.UndoRedo3D.AccumulateChangesS())
        {
            // A null operation (AS_IS or no tree model) is still handed to
            // ReplaceIsolationAndApply.
            var vop = GetClashIsolationOperation(highClashes, includeAllClashes, ClashSettings.Isolation);

            //apply isolation in place of previous isolation
            var isolationSetRes = await HelperV5.ReplaceIsolationAndApply(vop);
            if (isolationSetRes != SceneBuilder.TreeModelResult.OK)
            {
                switch (isolationSetRes)
                {
                    case SceneBuilder.TreeModelResult.UserCancel:
                        return Result.UserCancel;
                    default:
                        return Result.ParamsError;
                }
            }
        }

        return Result.Ok;
    }

    /// <summary>
    /// Produces one ClashV70 per (color, opacity) key; each key's list is passed as the same list
    /// object, not copied.
    /// </summary>
    private static void AddColorsToListFromDict(ClashColors colors, List<SceneBuilder.ClashV70> clashColors)
    {
        foreach (var kv in colors.dict)
        {
            var clash = new SceneBuilder.ClashV70()
            {
                color = kv.Key.Item1,
                IsOpaque = kv.Key.Item2,
                Items = kv.Value
            };
            clashColors.Add(clash);
        }
    }

    /// <summary>
    /// Entity lists grouped by color and opacity, one list per distinct pair; the colorers fill it,
    /// and AddColorsToListFromDict turns each pair into one ClashV70.
    /// </summary>
    private class ClashColors
    {
        /// <summary>
        /// Keys compare by all four color bytes plus the opacity flag, so equal colors with
        /// different opacity stay in separate entries.
        /// </summary>
        public readonly Dictionary<(UnityEngine.Color32, bool), List<SceneBuilder.ClashV70Item>> dict;

        public ClashColors()
        {
            dict = new Dictionary<(UnityEngine.Color32, bool), List<SceneBuilder.ClashV70Item>>();
        }
    }


    /// <summary>
    /// Moves each RGB channel 70% of the way toward 255 and leaves alpha alone: 255 − 0.3·(255 −
    /// c). For example 0 becomes 178 (178.5 truncated by the byte cast), 200 becomes 238 and 255
    /// stays 255.
    /// </summary>
    private static UnityEngine.Color32 DimColor(UnityEngine.Color32 color)
    {
        float coef = 0.3f;
        color.r = (byte)(255 - coef * (255 - color.r));
        color.g = (byte)(255 - coef * (255 - color.g));
        color.b = (byte)(255 - coef * (255 - color.b));
        return color;
    }

    /// <summary>
    /// Paints the dimmed set grey: all A sides go into one entry and all B sides into another, with
    /// the A and B opacity settings, and a side with no entities adds no entry. The count is the
    /// number of dimmed low clashes.
    /// </summary>
    private static (List<SceneBuilder.ClashV70>, int) GetAllUnselectedAsGrey<HC, LC>(IHighClashesList<HC, LC> highClashes)
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        var unselectedColor = UnityEngine.Color.grey;
        var clashCount = 0;
        // Uses the list's own dimmed function, so for presenter lists this includes filtered
        // clashes.
        var enumerationOfClashesDimmed_FUNC = highClashes.GetEnumerationOfClashesDimmed_FUNC();

        // Unlike the colorers, these buffers are never cleared; each one gathers a whole side
        // across all clashes.
        var list1 = new List<SceneBuilder.ClashV70Item>();
        var list2 = new List<SceneBuilder.ClashV70Item>();

        foreach (var highClash in highClashes.Enumeration())
        {
            foreach (var lowClash in enumerationOfClashesDimmed_FUNC(highClash))
            {
                clashCount++;
                lowClash.GetClashingItem(false, list1);
                lowClash.GetClashingItem(true, list2);
            }
        }

        var clashColors = new List<SceneBuilder.ClashV70>();
        if (list1.Any())
        {
            var item = new SceneBuilder.ClashV70
            {
                color = unselectedColor,
                IsOpaque = ClashSettings.IsClashAOpaque,
                Items = list1
            };
            clashColors.Add(item);
        }
        if (list2.Any())
        {
            var item = new SceneBuilder.ClashV70
            {
                color = unselectedColor,
                IsOpaque = ClashSettings.IsClashBOpaque,
                Items = list2
            };
            clashColors.Add(item);
        }

        return (clashColors, clashCount);
    }

    /// <summary>
    /// Lazy flattening: enumerator is called again for each outer item on every enumeration.
    /// </summary>
    private static IEnumerable<Y> CombinedEnumeration<X, Y>(IEnumerable<X> list, Func<X, IEnumerable<Y>> enumerator)
    {
        foreach (var item in list)
        {
            var innerEnum = enumerator(item);
            foreach (var innerItem in innerEnum)
            {
                yield return innerItem;
            }
        }
    }

    /// <summary>
    /// Picks the box from how narrow the selection is. A lone selected high clash uses its stored
    /// box or a computed one. A lone selected sub clash always gets a newly computed box. A single
    /// group with only some children selected gets a computed box, and anything else gets a quick
    /// box over all clashes. The returned clash is set only in the first two cases.
    /// </summary>
    private static (Box, ClashBase) GetClashesSectionBox(List<ClashBase> highClashes, float boxHalfSize, EntityID? useLevelsForSectionBox)
    {
        Box sectionBox;
        ClashBase singleClash = null;
        var onlyOneHighClashOrHisChildren = IsSelectedOnlyOneHighClashWithHisChildren(highClashes);
        if (onlyOneHighClashOrHisChildren != null)
        {
            // A box saved earlier on the group wins over a computed one; sub clashes below don't
            // get this lookup.
            var stored_box = onlyOneHighClashOrHisChildren.Box;
            if (stored_box == null)
            {
                stored_box = SectionBoxHelper.CalculateSectionBox(onlyOneHighClashOrHisChildren, boxHalfSize, useLevelsForSectionBox);
            }
            sectionBox = stored_box;
            singleClash = onlyOneHighClashOrHisChildren;
        }
        else
        {
            var onlyOneSubClashOrHisChildren = IsSelectedOnlyOneSubClash(highClashes);
            if (onlyOneSubClashOrHisChildren != null)
            {
                sectionBox = SectionBoxHelper.CalculateSectionBoxForLowClash(onlyOneSubClashOrHisChildren, boxHalfSize, useLevelsForSectionBox);
                singleClash = onlyOneSubClashOrHisChildren;
            }
            else
            {
                // Reached, for example, when several children of one group are selected: that
                // group is returned and its box is computed, but no single clash is reported.
                onlyOneHighClashOrHisChildren = IsSelectedOnlyOneHighClashOrHisChildren(highClashes);
                if (onlyOneHighClashOrHisChildren != null)
                {
                    sectionBox = SectionBoxHelper.CalculateSectionBox(onlyOneHighClashOrHisChildren, boxHalfSize, useLevelsForSectionBox);
                }
                else
                {
                    // The quick box covers everything passed in; the extra true argument is used
                    // only on this path.
                    sectionBox = SectionBoxHelper.CalculateQuickSectionBox(highClashes, boxHalfSize, useLevelsForSectionBox, true);
                }
            }
        }

        return (sectionBox, singleClash);
    }

    /// <summary>
    /// Chooses the camera in this order: the stored camera of a lone selected high clash or its
    /// best computed view; then the stored camera of a lone selected sub clash or its computed
    /// view; then a view framing the box's extent. The chosen camera is flown to and returned.
    /// </summary>
    private static Camera ApplyClashesCamera(List<ClashBase> highClashes, Box sectionBox, float zoomFactor01)
    {
        if (sectionBox == null)
        {
            UnityEngine.Debug.LogError("section box null");
            return null;
        }

        // Clamped to 0..1 before use; for example 1.4 becomes 1 and −0.2 becomes 0.
        zoomFactor01 = UnityEngine.Mathf.Clamp01(zoomFactor01);
        Camera cameraToSet = null;
        //check if only one group is checked
        var onlyOneHighClashOrHisChildren = IsSelectedOnlyOneHighClashWithHisChildren(highClashes);
        // The same selection tests as GetClashesSectionBox, so camera and box are chosen for the
        // same clash.
        if (onlyOneHighClashOrHisChildren != null)
        {
            //try to get camera from clash that was saved from last time
            if (onlyOneHighClashOrHisChildren.Camera != null)
            {
                cameraToSet = onlyOneHighClashOrHisChildren.Camera;
            }
            else
            {
                cameraToSet = ClashCameraHelper.GetBestCameraPositionForGroup<ClashBase, ClashBase>(onlyOneHighClashOrHisChildren, sectionBox, zoomFactor01);
            }
        }
        else
        {
            //check if only one subclash is checked
            var onlyOneSubClash = IsSelectedOnlyOneSubClash(highClashes);
            if (onlyOneSubClash != null)
            {
                //try to get camera from clash that was saved from last time
                if (onlyOneSubClash.Camera != null)
                {
                    cameraToSet = onlyOneSubClash.Camera;
                }
                else
                {
                    cameraToSet = ClashCameraHelper.GetBestCameraPositionForSingleSubclash(onlyOneSubClash, sectionBox, zoomFactor01);
                }
            }
        }

        // Fallback for every wider selection, and for a computed view that came back null.
        if (cameraToSet == null && sectionBox != null)
        {
            // Corners are center ± extent: center (0,0,0) with extent (2,3,4) gives (−2,−3,−4) and
            // (2,3,4). The box's Right and Up vectors are not used here.
            var min = sectionBox.Center - sectionBox.Ext;
            var max = sectionBox.Center + sectionBox.Ext;
            cameraToSet = Singleton<AdvancedCamera>.Instance.GetCameraByAABB(min, max, zoomFactor01);
        }
        if (cameraToSet != null)
        {
            // Position, forward and up are all passed, though SameCamera later compares only
            // position and forward.
            Singleton<AdvancedCamera>.Instance.FlyCamera(cameraToSet.Position, cameraToSet.Forward, cameraToSet.Up, false);
        }
        return cameraToSet;
    }

    /// <summary>
    /// A group stores camera and box together with its children's clash data; a single clash stores
    /// them on itself. flushChanges asks ClashTestsManager to flush the current test after the
    /// write.
    /// </summary>
    public static void SaveCameraAndBox(ClashBase сlash, Box sectionBox, Camera camera, bool flushChanges)
    {
        if (сlash.IsGroup)
        {
            SaveCameraAndBoxForHighClash(сlash, sectionBox, camera, flushChanges);
        }
        else
        {
            SaveCameraAndBoxForLowClash(сlash, sectionBox, camera, flushChanges);
        }
    }

    /// <summary>
    /// Needs group data and at least one child; otherwise nothing is stored and nothing is flushed.
    /// </summary>
    private static void SaveCameraAndBoxForHighClash(ClashBase highClash, Box sectionBox, Camera camera, bool flushChanges)
    {
        if (highClash.ClashGroupData != null)
        {
            // Each child's ClashData is cast with as, so a child whose data isn't an IClash
            // contributes a null entry.
            var clash = highClash.Children?.ConvertAll(child => child.ClashData as IClash);
            if (clash != null && clash.Any())
            {
                highClash.SetCameraAndBox(clash, camera, sectionBox);

                if (flushChanges)
                {
                    ClashTestsManager.Instance.CurrentTest_FlushChanges();
                }
            }
        }
    }

    /// <summary>
    /// A single clash stores only when it has ClashData.
    /// </summary>
    private static void SaveCameraAndBoxForLowClash(ClashBase lowClash, Box sectionBox, Camera camera, bool flushChanges)
    {
        var clash = lowClash.ClashData;
        if (clash != null)
        {
            lowClash.SetCameraAndBox(camera, sectionBox);

            if (flushChanges)
            {
                ClashTestsManager.Instance.CurrentTest_FlushChanges();
            }
        }
    }

    /// <summary>
    /// Position and vector tolerance for SameBox, passed to ApproximatelySame.
    /// </summary>
    static float boxCompareDelta = 0.05f;
    /// <summary>
    /// Much tighter tolerance for SameCamera.
    /// </summary>
    static float cameraCompareDelta = 0.001f;

    /// <summary>
    /// Compares position and forward only, so a camera that differs only in its up vector counts as
    /// the same.
    /// </summary>
    private static bool SameCamera(Camera camera1, Camera camera2)
    {
        return aux.MarkupHelper.Math2d.ApproximatelySame(camera1.Position, camera2.Position, cameraCompareDelta)
            && aux.MarkupHelper.Math2d.ApproximatelySame(camera1.Forward, camera2.Forward, cameraCompareDelta);
    }

    /// <summary>
    /// All four box vectors must match within boxCompareDelta.
    /// </summary>
    private static bool SameBox(Box box1, Box box2)
    {
        return aux.MarkupHelper.Math2d.ApproximatelySame(box1.Center, box2.Center, boxCompareDelta)
            && aux.MarkupHelper.Math2d.ApproximatelySame(box1.Ext, box2.Ext, boxCompareDelta)
            && aux.MarkupHelper.Math2d.ApproximatelySame(box1.Right, box2.Right, boxCompareDelta)
            && aux.MarkupHelper.Math2d.ApproximatelySame(box1.Up, box2.Up, boxCompareDelta);
    }

    /// <summary>
    /// Mirror of SaveCameraAndBox: the same group/single split and the same data checks, then the
    /// stored camera and box are cleared.
    /// </summary>
    public static void ClearCameraAndBox(ClashBase сlash, bool flushChanges)
    {
        if (сlash.IsGroup)
        {
            ClearCameraAndBoxForHighClash(сlash, flushChanges);
        }
        else
        {
            ClearCameraAndBoxForLowClash(сlash, flushChanges);
        }
    }

    /// <summary>
    /// Needs group data; otherwise nothing is cleared or flushed.
    /// </summary>
    private static void ClearCameraAndBoxForHighClash(ClashBase highClash, bool flushChanges)
    {
        if (highClash.ClashGroupData != null)
        {
            highClash.ClearCameraAndBox();

            if (flushChanges)
            {
                ClashTestsManager.Instance.CurrentTest_FlushChanges();
            }
        }
    }

    /// <summary>
    /// A single clash is cleared only when it has ClashData.
    /// </summary>
    private static void ClearCameraAndBoxForLowClash(ClashBase lowClash, bool flushChanges)
    {
        var clash = lowClash.ClashData;
        if (clash != null)
        {
            lowClash.ClearCameraAndBox();

            if (flushChanges)
            {
                ClashTestsManager.Instance.CurrentTest_FlushChanges();
            }
        }
    }

    /// <summary>
    /// Returns the one unfiltered high clash that is selected or has selected unfiltered children,
    /// or null when the selection points to none or to two different ones. For example, two
    /// selected children of group G give G, while a child of G and a child of H give null. Children
    /// of a selected high clash are not examined.
    /// </summary>
    public static ClashBase IsSelectedOnlyOneHighClashOrHisChildren(List<ClashBase> highClashes)
    {
        ClashBase onlyOneHighClashOrHisChildren = null;
        foreach (var highClash in highClashes)
        {
            // A filtered high clash is ignored together with all of its children.
            if (highClash.IsFiltered)
            {
                continue;
            }

            // A second selected high clash ends the search with null right away.
            if (highClash.IsSelected)
            {
                if (onlyOneHighClashOrHisChildren != null)
                {
                    return null;
                }
                onlyOneHighClashOrHisChildren = highClash;
            }
            else if (highClash?.Children?.Count > 0)
            {
                foreach (var child in highClash.Children)
                {

                    // Several selected children of the same group keep the same answer; a child of
                    // a different group clears it.
                    if (SelectedAndNotFiltered(child))
                    {
                        if (onlyOneHighClashOrHisChildren == null)
                        {
                            onlyOneHighClashOrHisChildren = highClash;
                        }
                        else if (onlyOneHighClashOrHisChildren != highClash)
                        {
                            return null;
                        }
                    }
                }
            }
        }
        return onlyOneHighClashOrHisChildren;
    }

    /// <summary>
    /// Stricter check: returns the only selected unfiltered high clash, and null as soon as a
    /// second one is selected or any unselected high clash has a selected unfiltered child. With
    /// nothing selected it returns null.
    /// </summary>
    public static ClashBase IsSelectedOnlyOneHighClashWithHisChildren(List<ClashBase> highClashes)
    {
        ClashBase onlyOneHighClashOrHisChildren = null;
        foreach (var highClash in highClashes)
        {
            if (highClash.IsFiltered)
            {
                continue;
            }

            if (highClash.IsSelected)
            {
                if (onlyOneHighClashOrHisChildren != null)
                {
                    return null;
                }
                onlyOneHighClashOrHisChildren = highClash;
            }
            else if (highClash?.Children?.Count > 0)
            {
                foreach (var child in highClash.Children)
                {
                    // Any partly selected group disqualifies the whole selection, even if another
                    // high clash is fully selected.
                    if (SelectedAndNotFiltered(child))
                    {
                        return null;
                    }
                }
            }
        }
        return onlyOneHighClashOrHisChildren;
    }

    /// <summary>
    /// Returns the single selected unfiltered child across all unfiltered high clashes. Any
    /// selected unfiltered high clash, or a second selected child, gives null.
    /// </summary>
    public static ClashBase IsSelectedOnlyOneSubClash(List<ClashBase> highClashes)
    {
        ClashBase foundOne = null;
        foreach (var highClash in highClashes)
        {
            if (highClash.IsFiltered)
            {
                continue;
            }

            // Any selected high clash returns null at once, so this never agrees with
            // IsSelectedOnlyOneHighClashWithHisChildren.
            if (highClash.IsSelected)
            {
                return null;
            }

            if (highClash?.Children?.Count > 0)
            {
                foreach (var child in highClash.Children)
                {
                    // Children are checked for their own filter flag here as well as their
                    // parent's.
                    if (!child.IsFiltered && child.IsSelected)
                    {
                        if (foundOne == null)
                        {
                            foundOne = child;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
        }

        return foundOne;
    }

    /// <summary>
    /// Lazy concatenation over the list; SetClashesVewAsync uses it both for coloring and as its
    /// test for whether anything is shown.
    /// </summary>
    public static IEnumerable<ClashBase> GetEnumerationOfClashesToHightlightIn3D(List<ClashBase> highClashes)
    {
        foreach (var highClash in highClashes)
        {
            foreach (var innerClashes in GetEnumerationOfClashesToHightlightIn3D(highClash))
            {
                yield return innerClashes;
            }
        }
    }

    /// <summary>
    /// For each high clash: a filtered one yields nothing; a selected group yields all its
    /// unfiltered children; an unselected group yields only its selected, unfiltered children; a
    /// non-group yields itself when selected.
    /// </summary>
    public static IEnumerable<ClashBase> GetEnumerationOfClashesToHightlightIn3D(ClashBase highClash)
    {
        if (highClash.IsFiltered)
        {
            yield break;
        }

        // Selecting a group highlights all its unfiltered children, even ones not selected
        // themselves.
        if (highClash.IsGroup)
        {
            if (highClash.IsSelected)
            {
                var children = GetChildren(highClash, NotFiltered);
                foreach (var lowClash in children)
                {
                    yield return lowClash;
                }
            }
            else
            {
                var children = GetChildren(highClash, SelectedAndNotFiltered);
                foreach (var child in children)
                {
                    yield return child;
                }
            }
        }
        else
        {
            if (highClash.IsSelected)
            {
                yield return highClash;
            }
        }
    }

    /// <summary>
    /// Yields the clashes that pass the filter, whatever their selection state.
    /// </summary>
    public static IEnumerable<ClashBase> GetEnumerationOfAllFilteredClashes(List<ClashBase> highClashes)
    {
        foreach (var highClash in highClashes)
        {
            foreach (var innerClashes in GetEnumerationOfAllFilteredClashes(highClash))
            {
                yield return innerClashes;
            }
        }
    }

    /// <summary>
    /// A filtered high clash yields nothing, a group yields its unfiltered children, and a
    /// non-group yields itself.
    /// </summary>
    public static IEnumerable<ClashBase> GetEnumerationOfAllFilteredClashes(ClashBase highClash)
    {
        if (highClash.IsFiltered)
        {
            yield break;
        }

        if (highClash.IsGroup)
        {
            var children = GetChildren(highClash, NotFiltered);
            foreach (var lowClash in children)
            {
                yield return lowClash;
            }
        }
        else
        {
            yield return highClash;
        }
    }

    /// <summary>
    /// Ignores both selection and filters: each group contributes all its children and each
    /// non-group contributes itself.
    /// </summary>
    public static IEnumerable<ClashBase> GetEnumerationOfAllClashes(List<ClashBase> highClashes)
    {
        foreach (var highClash in highClashes)
        {
            foreach (var innerClashes in GetEnumerationOfAllClashes(highClash))
            {
                yield return innerClashes;
            }
        }
    }

    /// <summary>
    /// Lazy concatenation of the per-clash overload below.
    /// </summary>
    public static IEnumerable<ClashBase> GetEnumerationOfClashesDimmed(List<ClashBase> highClashes)
    {
        foreach (var highClash in highClashes)
        {
            foreach (var innerClashes in GetEnumerationOfClashesDimmed(highClash))
            {
                yield return innerClashes;
            }
        }
    }

    /// <summary>
    /// The unselected, unfiltered part: nothing for filtered high clashes or selected groups, the
    /// unselected unfiltered children of an unselected group, and a non-group itself when
    /// unselected.
    /// </summary>
    public static IEnumerable<ClashBase> GetEnumerationOfClashesDimmed(ClashBase highClash)
    {
        if (highClash.IsFiltered)
        {
            yield break;
        }

        if (highClash.IsGroup)
        {
            if (!highClash.IsSelected)
            {
                var children = GetChildren(highClash, NotSelectedAndNotFiltered);
                foreach (var lowClash in children)
                {
                    yield return lowClash;
                }
            }
        }
        else
        {
            if (!highClash.IsSelected)
            {
                yield return highClash;
            }
        }
    }

    /// <summary>
    /// Exact complement of GetEnumerationOfClashesToHightlightIn3D for the same high clash,
    /// filtered clashes included. For example, an unselected group with children a (selected), b
    /// (unselected) and c (selected but filtered) highlights a, and this yields b and c.
    /// </summary>
    public static IEnumerable<ClashBase> GetEnumerationOfClashesDimmed2(ClashBase highClash)
    {
        // A filtered high clash shows nothing in the highlight set, so all of its clashes end up
        // here.
        if (highClash.IsFiltered)
        {
            foreach (var child in GetEnumerationOfAllClashes(highClash))
            {
                yield return child;
            }
            yield break;
        }

        if (highClash.IsGroup)
        {
            if (highClash.IsSelected)
            {
                var children = GetChildren(highClash, Filtered);
                foreach (var lowClash in children)
                {
                    yield return lowClash;
                }
            }
            else
            {
                var children = GetChildren(highClash, FilteredOrNotSelected);
                foreach (var child in children)
                {
                    yield return child;
                }
            }
        }
        else
        {
            if (!highClash.IsSelected)
            {
                yield return highClash;
            }
        }
    }

    /// <summary>
    /// A group with no children yields nothing; a non-group yields itself.
    /// </summary>
    public static IEnumerable<ClashBase> GetEnumerationOfAllClashes(ClashBase highClash)
    {
        if (highClash.IsGroup)
        {
            if (highClash?.Children?.Count > 0)
            {
                foreach (var child in highClash.Children)
                {
                    yield return child;
                }
            }
        }
        else
        {
            yield return highClash;
        }
    }

    /// <summary>
    /// Null-safe filter over Children; missing or empty children yield nothing.
    /// </summary>
    private static IEnumerable<ClashBase> GetChildren(ClashBase highClash, Predicate<ClashBase> condition)
    {
        if (highClash?.Children?.Count > 0)
        {
            foreach (var child in highClash.Children)
            {
                if (condition(child))
                {
                    yield return child;
                }
            }
        }
    }

    /// <summary>
    /// Child predicates used by the enumerations above; each one reads only the child's own flags.
    /// </summary>
    private static bool SelectedAndNotFiltered(ClashBase child)
    {
        return child.IsSelected && !child.IsFiltered;
    }

    private static bool NotSelectedAndNotFiltered(ClashBase child)
    {
        return !child.IsSelected && !child.IsFiltered;
    }
    private static bool FilteredOrNotSelected(ClashBase child)
    {
        return !child.IsSelected || child.IsFiltered;
    }

    private static bool Filtered(ClashBase child)
    {
        return child.IsFiltered;
    }

    private static bool NotFiltered(ClashBase child)
    {
        return !child.IsFiltered;
    }

    /// <summary>
    /// Splits entities into sides A and B so that an entity shared by several clashes keeps one
    /// side, and returns only set A; callers treat every other entity as B. When none of a clash's
    /// entities is known yet, its A-side items go to A and its B-side items to B. When one is
    /// known, the other side's items go to the set opposite the known entity, and nothing is added
    /// if one of them already sits in the known entity's set.
    /// </summary>
    public static void DetermineClashesABAndResolved<LC>(IEnumerable<LC> lowClashes, out HashSet<EntityID> selectionA, ref HashSet<EntityID> unresolvedClashes)
        where LC : ILowClash
    {
        var selectionATemp = new HashSet<EntityID>();
        var selectionBTemp = new HashSet<EntityID>();

        var listA = new List<SceneBuilder.ClashV70Item>();
        var listB = new List<SceneBuilder.ClashV70Item>();

        // Clashes are walked in order, so the first clash that mentions an entity fixes that
        // entity's side.
        foreach (var lowClash in lowClashes)
        {
            listA.Clear();
            lowClash.GetClashingItem(false, listA);

            listB.Clear();
            lowClash.GetClashingItem(true, listB);

            // Four lookups: whether any A-side or B-side item is already in set A (…1) or in set B
            // (…2).
            var matchFromA1 = listA.Exists(id => selectionATemp.Contains(id.Entity));
            var matchFromA2 = listA.Exists(id => selectionBTemp.Contains(id.Entity));

            var matchFromB1 = listB.Exists(id => selectionATemp.Contains(id.Entity));
            var matchFromB2 = listB.Exists(id => selectionBTemp.Contains(id.Entity));

            // Only the first matching rule applies, and new items on the matched side itself are
            // not added. Example: clash 1 (A x, B y) gives A={x}, B={y}; clash 2 (A z, B x) finds
            // x from its B side in set A, so z goes to B.
            if (matchFromA1 || matchFromA2 || matchFromB1 || matchFromB2)
            {
                if (matchFromA1)
                {
                    PutIntoHashIfNotPresent(listB, matchFromB1, selectionBTemp);
                }
                else if (matchFromA2)
                {
                    PutIntoHashIfNotPresent(listB, matchFromB2, selectionATemp);
                }
                else if (matchFromB2)
                {
                    PutIntoHashIfNotPresent(listA, matchFromA2, selectionATemp);
                }
                else if (matchFromB1)
                {
                    PutIntoHashIfNotPresent(listA, matchFromA1, selectionBTemp);
                }
            }
            else
            {
                foreach (var item in listA)
                {
                    selectionATemp.Add(item.Entity);
                }
                foreach (var item in listB)
                {
                    selectionBTemp.Add(item.Entity);
                }
            }

            // With unresolvedClashes given, every entity on either side of a clash that still
            // clashes and isn't approved is collected, whichever side it was put on.
            if (unresolvedClashes != null)
            {
                if (lowClash.IsStillClashing && !lowClash.IsApproved)
                {
                    foreach (var item in listA)
                    {
                        unresolvedClashes.Add(item.Entity);
                    }
                    foreach (var item in listB)
                    {
                        unresolvedClashes.Add(item.Entity);
                    }
                }
            }
        }

        // Set B is discarded; only A is needed to tell the two sides apart.
        selectionA = selectionATemp;
    }

    /// <summary>
    /// Adds all ids unless inOtherHash is true, in which case the whole list is skipped.
    /// </summary>
    private static void PutIntoHashIfNotPresent(List<SceneBuilder.ClashV70Item> ids, bool inOtherHash, HashSet<EntityID> hash)
    {
        if (!inOtherHash)
        {
            foreach (var id in ids)
            {
                hash.Add(id.Entity);
            }
        }
    }

    /// <summary>
    /// Runs the same side-consistency walk over an older marker's clash id pairs and returns the
    /// set ApplyClashesOld flags red. A pair with no known id puts id1 in the returned set and id2
    /// in the opposite one. A pair touching a known id places its other id opposite the known one,
    /// unless it already sits with it. Example: pairs (p,q) then (r,p) return {p}, with q and r on
    /// the other side.
    /// </summary>
    public static HashSet<ClashId5> DetermineClashRedIds(vim.Marker data)
    {
        HashSet<ClashId5> selectionA = new HashSet<ClashId5>();
        var count = MarkersHelper.GetClashesCount(data);
        // Zero clashes return an empty set.
        if (count > 0)
        {
            Func<int, ClashPair> getIdFunc = indx => MarkersHelper.CreateClashIDs(data, indx);

            var selectionATemp = new HashSet<ClashId5>();
            for (int i = 0; i < count; i++)
            {
                var id = getIdFunc(i);
                var ID1 = id.id1;
                var ID2 = id.id2;
                // Each id is checked against both sets, and the first matching rule below decides
                // which id is placed where.
                bool thisIdisAlreadyInA = selectionA.Contains(ID1);
                bool thisIdIsInTempA = selectionATemp.Contains(ID1);
                bool oppositeIdisAlreadyInA = selectionA.Contains(ID2);
                bool oppositeIdIsInTempA = selectionATemp.Contains(ID2);
                if (thisIdisAlreadyInA || thisIdIsInTempA || oppositeIdisAlreadyInA || oppositeIdIsInTempA)
                {
                    if (thisIdisAlreadyInA)
                    {
                        PutIntoHashIfNotPresent(ID2, oppositeIdisAlreadyInA, selectionATemp);
                    }
                    else if (thisIdIsInTempA)
                    {
                        PutIntoHashIfNotPresent(ID2, oppositeIdIsInTempA, selectionA);
                    }
                    else if (oppositeIdIsInTempA)
                    {
                        PutIntoHashIfNotPresent(ID1, thisIdIsInTempA, selectionA);
                    }
                    else if (oppositeIdisAlreadyInA)
                    {
                        PutIntoHashIfNotPresent(ID1, thisIdisAlreadyInA, selectionATemp);
                    }
                }
                else
                {
                    // An unconnected pair starts a new A/opposite split.
                    selectionA.Add(ID1);
                    selectionATemp.Add(ID2);
                }
            }
        }

        return selectionA;
    }

    /// <summary>
    /// Single-id overload of the helper above.
    /// </summary>
    private static void PutIntoHashIfNotPresent(ClashId5 id, bool inOtherHash, HashSet<ClashId5> hash)
    {
        if (!inOtherHash)
        {
            hash.Add(id);
        }
    }

    /// <summary>
    /// Outputs the first entity on each side, or null for a side that has none; auxList is cleared
    /// and reused for both lookups.
    /// </summary>
    public static void GetFirstEnities<LC>(List<SceneBuilder.ClashV70Item> auxList, LC lowClash, out SceneBuilder.ClashV70Item? entityA, out SceneBuilder.ClashV70Item? entityB)
        where LC : ILowClash
    {
        auxList.Clear();
        lowClash.GetClashingItem(false, auxList);
        entityA = null;
        if (auxList.Count > 0)
        {
            entityA = auxList[0];
        }

        auxList.Clear();
        lowClash.GetClashingItem(true, auxList);
        entityB = null;
        if (auxList.Count > 0)
        {
            entityB = auxList[0];
        }
    }

    /// <summary>
    /// The answers the popup below can report to its callback.
    /// </summary>
    public enum eAllOrOnlyVisibleState
    {
        AllClashes,
        OnlyVisible,
    }

    /// <summary>
    /// Three-choice confirmation: the first two answers pass AllClashes or OnlyVisible to the
    /// callback, and cancel closes the popup without calling it. A null callback is tolerated.
    /// </summary>
    public static void OpenSelectionAllOrOnlyVisibleClashesWindow(Action<eAllOrOnlyVisibleState> doneCallback)
    {
        var popupParams = new @async.InterruptionViewParams()
        {
            iconType = @async.IconTypeEnum.Confirmation,

            DecisionTitle1 = UserText.ClashDetection_ResultPanel_WarningAnsw_AllSelected,
            DecisionReaction1 = () =>
            {
                doneCallback?.Invoke(eAllOrOnlyVisibleState.AllClashes);
            },
            DecisionTitle2 = UserText.ClashDetection_ResultPanel_WarningAnsw_VisibleSelected,
            DecisionReaction2 = () =>
            {
                doneCallback?.Invoke(eAllOrOnlyVisibleState.OnlyVisible);
            },
            DecisionTitle3 = UserText.Cancel,
            DecisionReaction3 = () =>
            {
                //dismiss
            },
        };
        // The popup is shown at once and this method returns before the user answers.
        MessageBoxPopup.Instance.ShowMessage(UserText.ClashDetection_ResultPanel_WarningActionWithVisibleOrAllClashes, popupParams);
    }

    /// <summary>
    /// Folds the per-test stats into one summary, keeps a copy of the list for the message, and
    /// shows the text as information, or as an error when any test or relinquish failed.
    /// </summary>
    public static void ShowCDFinishedMessage(List<RunTestStat> stats, CD_Operation op)
    {
        var summary = new ClashRunSummary();

        foreach (var scanTest in stats)
        {
            UpdateSummary(summary, scanTest);
        }

        // A copy, so the message is built from the list as it was at this point.
        summary.stats = new List<RunTestStat>(stats);

        var (message, hasError) = GetCDFinishedMessage(summary, op);

        if (!hasError)
        {
            MessageBoxPopup.Instance.ShowInformation(message);
        }
        else
        {
            MessageBoxPopup.Instance.ShowError(message);
        }
    }

    /// <summary>
    /// Totals across a run; each tests* counter counts the tests that added a positive amount to
    /// its total.
    /// </summary>
    private class ClashRunSummary
    {
        public int testsWithNewClashes;
        public long newClashes;
        public long newGroups;

        internal long clashesResolved;
        internal int testsWithClashesResolved;

        public int testsWithIssuesClosed;
        public long issuesClosed;

        public int testsWithIssuesReopened;
        public long issuesReopened;

        public int screenshotsDone;
        public bool anyIssueStatusChanged;

        public long createdIssues;
        public int testsWithIssuesCreated;
        public List<RunTestStat> stats;
    }

    /// <summary>
    /// Adds one test's stats; only positive values count. For example 5 added clashes, 2 groups and
    /// 1 single group add 5 to newClashes, 3 to newGroups and 1 to testsWithNewClashes.
    /// </summary>
    private static void UpdateSummary(ClashRunSummary summary, RunTestStat runTestStat)
    {
        if (runTestStat.addedClashesCount > 0)
        {
            summary.newClashes += runTestStat.addedClashesCount;
            // Groups and single groups are counted together in one group total.
            summary.newGroups += runTestStat.addedGroupsCount + runTestStat.addedSingleGroupsCount;
            summary.testsWithNewClashes++;
        }

        //resolved clashes
        if (runTestStat.clashesResolved > 0)
        {
            summary.clashesResolved += runTestStat.clashesResolved;
            summary.testsWithClashesResolved++;
        }

        //issue tracker updated
        if (runTestStat.closedIssuesCount > 0)
        {
            summary.issuesClosed += runTestStat.closedIssuesCount;
            summary.testsWithIssuesClosed++;
        }
        if (runTestStat.reopenedIssuesCount > 0)
        {
            summary.issuesReopened += runTestStat.reopenedIssuesCount;
            summary.testsWithIssuesReopened++;
        }
        if (runTestStat.screenshotsTaken > 0)
        {
            summary.screenshotsDone += runTestStat.screenshotsTaken;
        }
        // Once any test sets this, it stays set for the whole run.
        if (runTestStat.anyIssueStatusChanged)
        {
            summary.anyIssueStatusChanged = true;
        }
        if (runTestStat.createdIssuesCount > 0)
        {
            summary.createdIssues += runTestStat.createdIssuesCount;
            summary.testsWithIssuesCreated++;
        }
    }

    /// <summary>
    /// Builds the message in sections: a headline, relinquish and completed-test lines for runs
    /// with several tests, clash lines unless the run was a pure sync, issue-tracker lines, a
    /// roll-back hint when any issue line appeared, and finally one error line per failed test or
    /// relinquish.
    /// </summary>
    private static (string message, bool hasError) GetCDFinishedMessage(ClashRunSummary summary, CD_Operation op)
    {
        // Each bullet starts on a new line indented by three spaces.
        var listItem = "\n   ";

        // Unity rich-text tags: erroSignal prefixes error lines, and numberClass/numberClassOff
        // wrap the issue counts to change their color and size.
        var erroSignal = "<color=#C83F22><b>[Error]</b></color> ";
        var numberClass = "<color=#000000><size=15>";
        var numberClassOff = "</size></color>";

        string name;
        // The operation only chooses the localized name that appears in the headline and error
        // lines.
        switch (op)
        {
            case CD_Operation.SYNC:
                name = UserText.GetLocalizedString("Sync with issue tracker");
                break;
            case CD_Operation.RUN_SYNC:
                name = UserText.GetLocalizedString("Clash detection and sync with issue tracker");
                break;
            default:
                name = UserText.GetLocalizedString("Clash detection");
                break;
        }

        var text = "";
        var hasError = false;
        // Headline: a single test is named directly; otherwise the run reads as all passed, all
        // failed, or a passed line followed by a failed line. An empty stats list takes the
        // all-passed wording with a count of 0.
        int allTestsCount = summary.stats.Count;
        // A test counts as failed whenever its result is not Ok; relinquish results are counted
        // separately below.
        int okTestsCount = summary.stats.Count(s => s.TestResult.res == Result.Ok);
        if (okTestsCount != allTestsCount)
        {
            hasError = true;
        }
        // A relinquish failure also makes the message an error, even when every test itself
        // succeeded.
        int okRelinquishTestsCount = summary.stats.Count(s => s.RelinquishResult.res == Result.Ok);
        if (okRelinquishTestsCount != allTestsCount)
        {
            hasError = true;
        }

        //grouped tests part
        if (allTestsCount == 1)
        {
            // With one test the headline names it, whether it passed or failed.
            var run = summary.stats[0];
            var testName = run.clashTestName;
            if (run.TestResult.res == Result.Ok)
            {
                text = string.Format(UserText.GetLocalizedString("{0} has completed on test {1}"), name, testName);
            }
            else
            {
                text = erroSignal + string.Format(UserText.GetLocalizedString("{0} failed on test {1}"), name, testName);
            }
        }
        else if (okTestsCount == allTestsCount)
        {
            text = string.Format(UserText.GetLocalizedString("{0} completed on all {1} selected tests."), name, allTestsCount);
        }
        else if (okTestsCount == 0)
        {
            // All failed: the failed count and the total are the same number.
            text = erroSignal + string.Format(UserText.GetLocalizedString("{0} failed on {1} of {2} tests."), name, allTestsCount, allTestsCount);
        }
        else
        {
            // Mixed outcome, for example 3 of 5 completed followed by 2 of 5 failed.
            text = string.Format(UserText.GetLocalizedString("{0} completed on {1} of {2} tests."), name, okTestsCount, allTestsCount);
            text += "\n";
            text += erroSignal + string.Format(UserText.GetLocalizedString("{0} failed on {1} of {2} tests."), name, allTestsCount - okTestsCount, allTestsCount);
        }
        // Skipped for a single test; its relinquish failure still appears in the per-test error
        // lines at the end.
        if (okRelinquishTestsCount != allTestsCount && allTestsCount > 1)
        {
            text += "\n\n";
            text += erroSignal + string.Format(UserText.GetLocalizedString("Failed to relinquish {0} of {1} tests."),
                allTestsCount - okRelinquishTestsCount, allTestsCount);
        }

        // The list of completed tests is shown only when there are several tests, joined with
        // AllNames in list order.
        if (allTestsCount > 1)
        {
            var okStats = summary.stats.FindAll(st => st.TestResult.res == Result.Ok);
            if (okStats.Count > 0)
            {
                text += "\n\n";
                text += string.Format(UserText.GetLocalizedString("Completed tests: {0}"), okStats.AllNames(t => t.clashTestName));
            }
        }

        var hasIssueTracker = false;
        // A pure SYNC run skips the lines about found and resolved clashes.
        if (op != CD_Operation.SYNC)
        {
            text += "\n";
            //new clashes
            if (summary.newClashes > 0)
            {
                text += listItem;
                text += string.Format(UserText.GetLocalizedString("{0} new clashes were found, and grouped into {1} groups across {2} tests"),
                    summary.newClashes, summary.newGroups, summary.testsWithNewClashes);
            }
            else
            {
                text += listItem;
                text += string.Format(UserText.GetLocalizedString("No new clashes were found across {0} tests"), allTestsCount);
            }

            //resolved clashes
            if (summary.clashesResolved > 0)
            {
                text += listItem;
                text += string.Format(UserText.GetLocalizedString("{0} clashes are not clashing anymore across {1} tests"), summary.clashesResolved, summary.testsWithClashesResolved);
            }

        }

        //issue tracker updated
        if (summary.testsWithIssuesClosed > 0)
        {
            hasIssueTracker = true;
            text += listItem;
            text += string.Format(UserText.GetLocalizedString("{0} issues were {1}closed{2} across {3} tests"),
                numberClass + summary.issuesClosed + numberClassOff, numberClass, numberClassOff, summary.testsWithIssuesClosed);
        }
        if (summary.testsWithIssuesReopened > 0)
        {
            hasIssueTracker = true;
            text += listItem;
            text += string.Format(UserText.GetLocalizedString("{0} issues were {1}reopened{2} across {3} tests"),
                numberClass + summary.issuesReopened + numberClassOff, numberClass, numberClassOff, summary.testsWithIssuesReopened);
        }
        if (summary.testsWithIssuesCreated > 0)
        {
            hasIssueTracker = true;
            text += listItem;
            text += string.Format(UserText.GetLocalizedString("{0} issues were {1}created{2} across {3} tests"),
                numberClass + summary.createdIssues + numberClassOff, numberClass, numberClassOff, summary.testsWithIssuesCreated);
        }
        if (summary.anyIssueStatusChanged)
        {
            hasIssueTracker = true;
            text += listItem;
            text += UserText.GetLocalizedString("Statuses of issues sub-clashes were updated");
        }
        // Screenshots beyond the issues created in this run count as updated screenshots: 7
        // screenshots with 3 created issues report 4, and a zero or negative difference adds no
        // line.
        var onlyScreenshotIssuesDone = summary.screenshotsDone - summary.createdIssues;
        if (onlyScreenshotIssuesDone > 0)
        {
            hasIssueTracker = true;
            text += listItem;
            text += string.Format(UserText.GetLocalizedString("Screenshots of {0} issues were updated"), onlyScreenshotIssuesDone);
        }
        // The roll-back hint appears only after at least one issue-tracker line.
        if (hasIssueTracker)
        {
            text += "\n\n" + UserText.GetLocalizedString("In case you would need to roll back the issues, you can go to version history of the target clash test, revert it to a previous version and sync it with the issue tracker.");
        }

        //errors part
        foreach (var run in summary.stats)
        {
            // Per-test error lines follow all summary lines, test failures first and then
            // relinquish failures.
            if (run.TestResult.res != Result.Ok)
            {
                text += "\n\n" + erroSignal + string.Format(UserText.GetLocalizedString("{0} failed on test {1}: {2}."), name, run.clashTestName, run.TestResult.res);
            }
        }
        foreach (var run in summary.stats)
        {
            if (run.RelinquishResult.res != Result.Ok)
            {
                text += "\n\n" + erroSignal + string.Format(UserText.GetLocalizedString("Failed to relinquish test {0}: {1}."),
                    run.clashTestName, run.RelinquishResult.res);
            }
        }

        return (text, hasError);
    }

    /// <summary>
    /// Returns the item after target, or target itself when it is the last item, or the first item
    /// when target is absent. For example, with [a, b, c]: b gives c, c gives c and x gives a. An
    /// empty sequence returns default.
    /// </summary>
    public static T FindNextOrFirst<T>(this IEnumerable<T> enumOfItems, T target)
    {
        bool found = false;
        // Items are compared with Equals on the item, not with ==.
        foreach (var item in enumOfItems)
        {
            if (found)
            {
                return item;
            }
            if (item.Equals(target))
            {
                found = true;
            }
        }

        // Target was the last item, so there is no next one and the target is returned.
        if (found)
        {
            return target;
        }
        // Target not found; this enumerates the sequence a second time.
        return enumOfItems.FirstOrDefault();
    }

    /// <summary>
    /// Returns the item before target, or target itself when it is first, or the first item when
    /// target is absent. For example, with [a, b, c]: b gives a, a gives a and x gives a. An empty
    /// sequence returns null.
    /// </summary>
    public static T FindPreviousOrFirst<T>(this IEnumerable<T> enumOfItems, T target)
        where T : class
    {
        T previous = null;
        foreach (var item in enumOfItems)
        {
            if (item.Equals(target))
            {
                // Target is the first item, so there is no previous one and the target is
                // returned.
                if (previous == null)
                {
                    return target;
                }
                return previous;
            }
            previous = item;
        }

        // Target not found; this enumerates the sequence a second time.
        return enumOfItems.FirstOrDefault();
    }

    /// <summary>
    /// Kind of run reported by the finished message: SYNC drops the clash-count lines, and each
    /// value selects the operation name shown.
    /// </summary>
    public enum CD_Operation
    {
        RUN,
        SYNC,
        RUN_SYNC
    }

    /// <summary>
    /// One clash between an A-side and a B-side set of entities. GetClashingItem with second false
    /// returns the A side and with true the B side. colorA/colorB hold the colors that the property
    /// and appearance modes cache.
    /// </summary>
    public interface ILowClash
    {
        UnityEngine.Color32 colorA { get; set; }
        UnityEngine.Color32 colorB { get; set; }
        bool IsStillClashing { get; }
        bool IsApproved { get; }
        UnityEngine.Vector3 Center { get; }
        List<UnityEngine.Vector3> OtherContacts { get; }
        bool IsCollideAsFirstObject { get; }
        void GetClashingItem(bool second, List<EntityID> auxList);
        void GetClashingItem(bool second, List<SceneBuilder.ClashV70Item> auxList);
    }

    /// <summary>
    /// A group of low clashes. Number seeds its random color, and randomColorsCalculated says
    /// whether colorA/colorB already hold that color.
    /// </summary>
    public interface IHighClash<LC> where LC : ILowClash
    {
        long Number { get; }
        bool randomColorsCalculated { get; set; }
        UnityEngine.Color32 colorA { get; set; }
        UnityEngine.Color32 colorB { get; set; }
        IEnumerable<LC> GetEnumerationOfClashes();
    }

    /// <summary>
    /// What the coloring pipeline needs from a clash collection: its high clashes; three functions
    /// choosing which low clashes count as highlighted, dimmed, or painted in same-color mode; and
    /// accessors for the level, area, zone, room, space and grid of a low clash.
    /// </summary>
    public interface IHighClashesList<HC, LC>
        where HC : IHighClash<LC>
        where LC : ILowClash
    {
        void AddIdsFromClashes(bool includeAllClashes, List<EntityID> entities);
        IEnumerable<HC> Enumeration();
        Func<HC, IEnumerable<LC>> GetEnumerationOfClashesToHightlightIn3D_FUNC();
        Func<HC, IEnumerable<LC>> GetEnumerationOfClashesForSameColor_FUNC();
        Func<HC, IEnumerable<LC>> GetEnumerationOfClashesDimmed_FUNC();
        Func<LC, string> GetLevelFunc();
        Func<LC, string> GetAreaFunc();
        Func<LC, string> GetZoneFunc();
        Func<LC, string> GetRoomFunc();
        Func<LC, string> GetSpaceFunc();
        Func<LC, SGrid> GetGridFunc();
    }

    /// <summary>
    /// How SetClashesVewAsync colors the rest of the scene before the clash colors are applied.
    /// </summary>
    public enum SceneColor
    {
        WHITE, CURRENT, USER_APPEARANCE_TEMPLATE
    }

    /// <summary>
    /// Coloring modes dispatched by ApplyClashesColors; A_B_SOLVED differs from A_B only in giving
    /// entities with no open clash the solved color.
    /// </summary>
    public enum SelectedClashColor
    {
        A_B_SOLVED,
        A_B,
        COLOR_EACH_GROUP_DIFFERENTLY,
        COLOR_EACH_GROUP_BY_LEVEL,
        COLOR_EACH_GROUP_BY_GRID,
        COLOR_EACH_GROUP_BY_ROOM,
        COLOR_EACH_GROUP_BY_EVVIREL_ZONE,
        COLOR_EACH_GROUP_BY_AREA,
        COLOR_EACH_GROUP_BY_SPACE,
        BY_PROPERTY,
        USER_APPEARANCE_TEMPLATE
    }

    /// <summary>
    /// How ApplyColorStrategy treats clashes outside the highlight set; SAME reaches its final
    /// branch and paints everything at full color.
    /// </summary>
    public enum OtherClashesColor
    {
        NONE, DIMMED, GREY, SAME
    }

    /// <summary>
    /// View choices passed to SetClashesVewAsync, set only through the constructor. sceneAT is read
    /// only for the template scene color, selectedAT only for the template coloring mode, and
    /// property only for BY_PROPERTY.
    /// </summary>
    public struct RuntimeClashViewSettings
    {
        public SceneColor sceneColor { get; private set; }
        public vim.AppearSet sceneAT { get; private set; }
        public SelectedClashColor slectedColor { get; private set; }
        public vim.AppearSet selectedAT { get; private set; }
        public ralveto.db.AttribBase property { get; private set; }
        public OtherClashesColor othersColor { get; private set; }
        public bool lockCamera { get; private set; }
        public bool lockSectionBox { get; private set; }
        public RuntimeClashViewSettings(SceneColor sceneColor, vim.AppearSet sceneAT, SelectedClashColor selectedColor, vim.AppearSet selectedAT, ralveto.db.AttribBase property, OtherClashesColor othersColor,
                bool lockCamera, bool lockSectionBox)
        {
            this.sceneColor = sceneColor;
            this.sceneAT = sceneAT;
            this.slectedColor = selectedColor;
            this.selectedAT = selectedAT;
            this.property = property;
            this.othersColor = othersColor;
            this.lockCamera = lockCamera;
            this.lockSectionBox = lockSectionBox;
        }
    }

    /// <summary>
    /// The A, B and resolved/ignored colors used by the A/B coloring modes.
    /// </summary>
    public struct ClashABSolvedColors
    {
        public UnityEngine.Color32 colorA { get; private set; }
        public UnityEngine.Color32 colorB { get; private set; }
        public UnityEngine.Color32 solvedColor { get; private set; }

        public ClashABSolvedColors(UnityEngine.Color32 colorA, UnityEngine.Color32 colorB, UnityEngine.Color32 solvedColor)
        {
            this.colorA = colorA;
            this.colorB = colorB;
            this.solvedColor = solvedColor;
        }
    }

    /// <summary>
    /// Per-test view parameters: the camera zoom factor (clamped to 0..1 where the camera is
    /// placed), the section box half size, and the optional level model that bounds the box height.
    /// </summary>
    public struct ClashTestViewSettings
    {
        public ClashABSolvedColors colors { get; private set; }
        public float cameraZoomFactor { get; private set; }
        public float halfBoxSize { get; private set; }
        /// <summary>
        /// Unlike the other members this is a public field, writable after construction; null means
        /// the box height is not bound by levels.
        /// </summary>
        public EntityID? defineBoxSizeByNeighbouringModelLevels;

        public ClashTestViewSettings(ClashABSolvedColors colors, float cameraZoomFactor, float boxSize, EntityID? defineBoxSizeByNeighbouringModelLevels)
        {
            this.colors = colors;
            this.cameraZoomFactor = cameraZoomFactor;
            this.halfBoxSize = boxSize;
            this.defineBoxSizeByNeighbouringModelLevels = defineBoxSizeByNeighbouringModelLevels;
        }
    }
}

/*
 * Keeps the tree of saved camera viewpoints and their folders for the loaded project, and
 * captures, stores and restores the scene state each viewpoint holds. Capturing reads the camera,
 * section cut, sheet, walk mode and tree visual operations into an SViewPoint5. One copy in viewer
 * coordinates goes on the node, and a transformed copy is saved to the project document. Applying
 * reverses that transform, then drives the camera, section tools, fly mode and visual operations,
 * and records the node as the applied viewpoint. A throttled poll compares the live scene with the
 * applied node's RawData5 and clears the applied viewpoint once they differ. Tree edits go to the
 * project first and are then mirrored into the node hierarchy inherited from DocumentsManager.
 */
using aux;
using static Extension;
using static RevisionControl;
using static SceneBuilder;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using vim;
using static vim.SearchProto;
using Vector3 = UnityEngine.Vector3;
using Result = amazon.lib.Result;
using ResultInfo = amazon.lib.ResultInfo;
using LogStopwatch = ralveto.Utils.LogStopwatch;

namespace documents
{
    /// <summary>
    /// Plugs viewpoint-specific node builders and document filters into DocumentsManager; the Add,
    /// Remove and Change overrides pass only ViewPoint items and View-subtype folders on to the
    /// base.
    /// </summary>
    public sealed class ViewpointsManager : DocumentsManager
    {
        #region Parameters

        /// <summary>
        /// An unchanged assignment is ignored; otherwise the typed event receives the old and new
        /// values before the general FireOnWasChanged is raised.
        /// </summary>
        public SceneChangeTypeEnum SceneChangeTypeFilter
        {
            get => _sceneChangeTypeFilter;
            set
            {
                if (_sceneChangeTypeFilter == value)
                    return;

                var oldValue = _sceneChangeTypeFilter;
                _sceneChangeTypeFilter = value;
                OnSceneChangeTypeFilterWasChanged?.Invoke(oldValue, _sceneChangeTypeFilter);
                FireOnWasChanged();
            }
        }
        public event Action<SceneChangeTypeEnum, SceneChangeTypeEnum> OnSceneChangeTypeFilterWasChanged;

        /// <summary>
        /// The public setter raises FireOnWasChanged, while Add(ViewPoint) writes the backing field
        /// directly so that loading descriptors raises no change events.
        /// </summary>
        public ViewpointNode HomeViewPoint
        {
            get => _homeViewPoint;
            set
            {
                if (_homeViewPoint == value)
                    return;
                _homeViewPoint = value;
                FireOnWasChanged();
            }
        }

        /// <summary>
        /// This setter raises no events. Before switching, it clears RawData5 on the previously
        /// applied node, so WasViewpointStateChanged returns false for that node until it is
        /// applied or filled again.
        /// </summary>
        private ViewpointNode AppliedViewPointSilent
        {
            get => _appliedViewPoint;
            set
            {
                if (_appliedViewPoint == value)
                    return;

                UnityEngine.Debug.Log($"Applied viewpoint will be changed: '{_appliedViewPoint?.Document.FullPath()}' => '{value?.Document.FullPath()}'");
                if (_appliedViewPoint != null)
                    _appliedViewPoint.RawData5 = null;
                _appliedViewPoint = value;
            }
        }

        /// <summary>
        /// Acts only on a different value and then raises OnViewpointWasApplied through
        /// ForciblyApply; assigning null is how the applied state is cleared elsewhere in this
        /// class.
        /// </summary>
        public ViewpointNode AppliedViewPoint
        {
            get => AppliedViewPointSilent;
            set
            {
                if (AppliedViewPointSilent == value)
                    return;
                ForciblyApply(value);
            }
        }

        /// <summary>
        /// Stores the node and raises OnViewpointWasApplied even when the node equals the current
        /// one, because the silent setter's early return does not skip the event; re-applying the
        /// same viewpoint still notifies listeners.
        /// </summary>
        private void ForciblyApply(ViewpointNode value)
        {
            AppliedViewPointSilent = value;
            FireOnViewpointWasApplied(AppliedViewPointSilent);
        }

        /// <summary>
        /// Restores a viewpoint's camera, section cut, mode and height. A null value just clears
        /// the applied state and succeeds. On success the node becomes applied; on failure the
        /// applied viewpoint is cleared and the failing ResultInfo is returned unchanged.
        /// </summary>
        public async Task<ResultInfo> ApplyViewPointAsync(CancellationToken cancelToken, ViewpointNode value, bool doesChangePositionImmediately = false, bool applyVOPs = true)
        {
            if (value == null)
            {
                ForciblyApply(null);
                return ResultInfo.Ok;
            }

            // doesChangePositionImmediately is passed through to the camera move, and applyVOPs
            // decides whether the stored visual operations are sent to the tree model.
            var res = await ApplySettingsStoredInViewpointAsync(cancelToken, value, doesChangePositionImmediately, applyVOPs);
            if (res.IsOk)
                ForciblyApply(value);
            else
                AppliedViewPoint = null;

            return res;
        }

        /// <summary>
        /// Restores the viewpoint without its own visual operations and applies the home appearance
        /// instead. A failure in either step sets value to null, so ForciblyApply clears the
        /// applied viewpoint and the event fires with null. The result of the last step attempted
        /// is returned.
        /// </summary>
        public async Task<ResultInfo> ApplyViewPointAndHomeAppearance(CancellationToken cancelToken, ViewpointNode value, bool doesChangePositionImmediately = false)
        {
            if (value == null)
            {
                ForciblyApply(null);
                return ResultInfo.Ok;
            }

            var res = await ApplySettingsStoredInViewpointAsync(cancelToken, value, doesChangePositionImmediately, false);
            if (res.IsOk)
            {
                var res2 = await HelperV5.ApplyHomeAppearanceAsync(cancelToken, false);
                // Converts the tree-model result into the amazon.lib ResultInfo type, so both
                // steps report through the same result variable.
                res = new ResultInfo(HelperV5.TreeModelResult2amazonLibResult(res2));
                if (!res.IsOk)
                    value = null;
            }
            else
                value = null;

            ForciblyApply(value);
            return res;
        }

        /// <summary>
        /// Finds the node whose id matches the project's home viewpoint UUID and applies it with an
        /// immediate camera move; a missing node is logged and reported as unknownError.
        /// </summary>
        public async Task<ResultInfo> ApplyHomeViewPointAsync(CancellationToken cancelToken, bool applyVOPs)
        {
            var documentNode = Find(LoadedProject.Instance.HomeViewPointUUID, Root);
            if (documentNode == null)
            {
                Debug.LogError($"Can't find home viewpoint /{LoadedProject.Instance.HomeViewPointUUID}/ in scene descriptors");
                return new ResultInfo(Result.unknownError);
            }

            // The as cast yields null for a node that is not a viewpoint, and ApplyViewPointAsync
            // treats null as clearing the applied viewpoint.
            return await ApplyViewPointAsync(cancelToken, documentNode as ViewpointNode, true, applyVOPs);
        }

        public event Action<ViewpointNode> OnViewpointWasApplied;
        private void FireOnViewpointWasApplied(ViewpointNode node)
        {
            OnViewpointWasApplied?.Invoke(node);
        }

        /// <summary>
        /// Adds the project's home-change handler after the base subscriptions; without a
        /// ProjectManager only the base subscriptions are made. Unsubscribe mirrors this.
        /// </summary>
        public override void Subscribe()
        {
            base.Subscribe();
            if (ProjectManager.Instance == null)
                return;

            ProjectManager.Instance.Prj4_ChangedHomeViewPoint += ChangeHomeViewPoint;
        }
        public override void Unsubscribe()
        {
            base.Unsubscribe();
            if (ProjectManager.Instance == null)
                return;

            ProjectManager.Instance.Prj4_ChangedHomeViewPoint -= ChangeHomeViewPoint;
        }

        /// <summary>
        /// Clears both tracked nodes after the base reset; AppliedViewPoint = null raises
        /// OnViewpointWasApplied(null) only if a viewpoint was applied.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            HomeViewPoint = null;
            AppliedViewPoint = null;
        }

        #endregion //Parameters

        #region Check Applied Viewpoint State

        /// <summary>
        /// True when any live aspect of the scene differs from the stored RawData5. A null node, or
        /// one whose RawData5 was cleared by AppliedViewPointSilent, never counts as changed. The
        /// || chain stops at the first difference, so later checks and their log lines are skipped.
        /// </summary>
        public bool WasViewpointStateChanged(ViewpointNode node)
        {
            if (node == null || node.RawData5 == null)
                return false;

            return CheckCameraPosition(node) || CheckSectionCut(node) || CheckObjectVisibility(node) || CheckFlyMode(node) || CheckSheet(node);
        }

        /// <summary>
        /// The countdown drops by each call's Time.deltaTime, and the comparison runs only once the
        /// countdown reaches zero, after which it restarts at the full interval. For example, at
        /// 0.016 s per call, 0.4 / 0.016 = 25 calls pass between comparisons. A detected change
        /// clears the applied viewpoint and raises its event.
        /// </summary>
        public void CheckAppliedViewpointState()
        {
            checkViewpointStateModificationCurrentTime -= Time.deltaTime;
            if (checkViewpointStateModificationCurrentTime > 0)
                return;

            checkViewpointStateModificationCurrentTime = checkViewpointStateModificationInterval;
            if (WasViewpointStateChanged(AppliedViewPoint))
                AppliedViewPoint = null;
        }

        /// <summary>
        /// Compares camera position and forward vector axis by axis with the stored camera, using
        /// movementDelta and rotationDelta as tolerances. Example: a stored x of 10.0 and a live x
        /// of 10.15 differ by 0.15 &gt; 0.1, so the camera counts as moved. Returns false while no
        /// 3D camera exists or a fly animation is running.
        /// </summary>
        static bool CheckCameraPosition(ViewpointNode node)
        {
            if (UnityHelpers.Camera3d == null)
                return false;

            if (Singleton<AdvancedCamera>.Instance.IsFlyCoroutineRunning)  //при перелетах телепортация камеры запрещена
                return false;

            var transform = UnityHelpers.Camera3d.transform;
            var raw = node.RawData5.camera;

            // Viewpoints stored without a camera cannot be compared, so the camera is treated as
            // unchanged.
            if (raw == null)
                return false;

            // Both stored vectors are converted to Unity vectors first, so the differences are
            // taken in the same viewer space that ApplySettingsStoredInViewpointAsync restored.
            var diffPos = transform.position - raw.position.toUnity2();
            var diffForward = transform.forward - raw.forward.toUnity2();
            var posChanged = Mathf.Abs(diffPos.x) > movementDelta || Mathf.Abs(diffPos.y) > movementDelta || Mathf.Abs(diffPos.z) > movementDelta;
            var forwardChanged = Mathf.Abs(diffForward.x) > rotationDelta || Mathf.Abs(diffForward.y) > rotationDelta || Mathf.Abs(diffForward.z) > rotationDelta;

            if (posChanged || forwardChanged)
                Debug.LogFormat("{0} (id: {1}) - camera was changed", node.Title, node.Id);
            return posChanged || forwardChanged;
        }

        /// <summary>
        /// Hands the stored section planes, which may be null, to TestSection.Test for comparison;
        /// the check is skipped while no SceneBuilder exists.
        /// </summary>
        static bool CheckSectionCut(ViewpointNode node)
        {
            if (SceneBuilder.Instance == null)
                return false;

            var res = TestSection.Test(node.RawData5.sections);
            if (res)
                Debug.LogFormat("{0} (id: {1}) - section cut was changed", node.Title, node.Id);
            return res;
        }

        static bool CheckObjectVisibility(ViewpointNode node)
        {
            var res = false;
            if (res)
                Debug.LogFormat("{0} (id: {1}) - visibility was changed", node.Title, node.Id);
            return res;
        }

        /// <summary>
        /// Counts as changed if fly mode differs. In walk mode the settings' camera height must
        /// also match node.CameraHeight within Mathf.Approximately; in fly mode the height is
        /// ignored, matching how applying sets the height only for walk mode.
        /// </summary>
        static bool CheckFlyMode(ViewpointNode node)
        {
            var res = Singleton<FeaturesHlp>.Instance.FlyMode != node.FlyMode ||
                (!Singleton<FeaturesHlp>.Instance.FlyMode && !Mathf.Approximately(node.CameraHeight, Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight));

            if (res)
                Debug.LogFormat("{0} (id: {1}) - scene fly mode was changed", node.Title, node.Id);
            return res;
        }

        /// <summary>
        /// Missing sheet data on either side becomes string.Empty, so "no sheet shown" and
        /// "viewpoint without sheet" compare equal. A difference in guid or viewport id counts as a
        /// change. If both match and the viewpoint has a sheet, the sheet plane must also lie
        /// within 0.03 of the stored sheet position.
        /// </summary>
        static bool CheckSheet(ViewpointNode node)
        {
            var currentSheet = Singleton<SceneSheet>.Instance.IsVisible() ? Singleton<SceneSheet>.Instance.currentSSheet : null;
            string currentSheetGuid = currentSheet?.guid ?? string.Empty;

            var currentSheetViewport = Singleton<SceneSheet>.Instance.IsVisible() ? Singleton<SceneSheet>.Instance.sheetPort : null;
            string currentSheetViewportId = currentSheetViewport?.Id ?? string.Empty;

            var viewpointSheetGuid = string.IsNullOrEmpty(node.RawData5.sheetGuid) ? string.Empty : node.RawData5.sheetGuid;
            var viewpointSheetViewportId = string.IsNullOrEmpty(node.RawData5.sheetViewPortId) ? string.Empty : node.RawData5.sheetViewPortId;

            bool res = (currentSheetGuid != viewpointSheetGuid);
            res |= (currentSheetViewportId != viewpointSheetViewportId);

            Plane plane = Singleton<SceneSheet>.Instance.GetPlane();
            Vector3 viewpointOffset = node.RawData5.sheetPosition.toUnity2();

            // Example: a stored sheetPosition 0.05 from the current sheet plane gives diff 0.05 >
            // 0.03, so the sheet is reported as moved.
            if (!res && !string.IsNullOrEmpty(node.RawData5.sheetGuid))
            {
                float diff = Mathf.Abs(plane.GetDistanceToPoint(viewpointOffset));
                res |= diff > 0.03f;
            }
            if (res)
                Debug.LogFormat("{0} (id: {1}) - sheet was changed", node.Title, node.Id);

            return res;
        }

        #endregion //Check Applied Viewpoint State

        #region Hierarhy

        /// <summary>
        /// Only raises the change event so listeners rebuild from the current tree; the tree itself
        /// is left untouched.
        /// </summary>
        public void ReinitHierarhy()
        {
            FireOnWasChanged();
        }

        /// <summary>
        /// Rebuilds the tree from the loaded project. Reset clears it first, folders are added
        /// before viewpoints so their catalogs exist, and any document whose UUID is already in the
        /// tree is skipped. Returns false when no project is loaded; otherwise it is true once any
        /// reorder was triggered, because res keeps its initial true.
        /// </summary>
        public bool LoadViewpointDescriptors()
        {
            bool res = true;
            bool needToReorderBefore = false;
            Reset();

            var project = LoadedProject.Instance;
            if (project == null)
                return false;

            foreach (Project.Folder item in project.GetFolders())
            {
                if (Find(item.UUID, Root) != null)
                    continue;

                var node = Add(item);
                if (node != null)
                {
                    // A folder node is the fake child inside the catalog it stands for, since its
                    // path ends with '.', so the catalog's own parent is the container that gets
                    // reordered. A viewpoint reorders its direct parent below.
                    var parentCatalog = node.Parent as CatalogNode;
                    if (parentCatalog != null)
                    {
                        var parentParentCatalog = parentCatalog.Parent as CatalogNode;
                        if (parentParentCatalog != null)
                        {
                            parentParentCatalog.ReorderChildrenContainer();
                            needToReorderBefore |= res;
                        }
                    }
                }
            }

            foreach (ViewPoint item in project.GetViewPoints())
            {
                if (Find(item.UUID, Root) != null)
                    continue;

                var node = Add(item);
                if (node != null)
                {
                    var parentCatalog = node.Parent as CatalogNode;
                    if (parentCatalog != null)
                    {
                        parentCatalog.ReorderChildrenContainer();
                        needToReorderBefore |= res;
                    }
                }
            }
            return needToReorderBefore;
        }

        /// <summary>
        /// Handles the project's home-change event: resolves the node by UUID, using an empty id
        /// when data is null, and changes HomeViewPoint only when a viewpoint node matches.
        /// </summary>
        private void ChangeHomeViewPoint(ViewPoint data)
        {
            var id = data != null ? data.UUID : string.Empty;
            var node = Find(id, Root) as ViewpointNode;
            if (node == null)
                return;

            HomeViewPoint = node;
        }

        /// <summary>
        /// Routes by runtime type. Anything that is not a ViewPoint is cast to Folder, so any other
        /// document becomes null and is rejected by that overload.
        /// </summary>
        protected override DocumentNode Add(IDocument item)
        {
            if (item is ViewPoint)
                return Add(item as ViewPoint);
            return Add(item as Project.Folder);
        }
        
        /// <summary>
        /// Adds the node through the base and, if its UUID matches the project's home UUID, records
        /// it as home through the field so that no change event fires during loading.
        /// </summary>
        DocumentNode Add(ViewPoint item)
        {
            if (item == null)
                return null;

            var node = base.Add(item) as ViewpointNode;

            var uuid = LoadedProject.Instance?.HomeViewPointUUID;
            if (uuid != null && item.UUID == uuid)
            {
                _homeViewPoint = node;
            }
            return node;
        }

        /// <summary>
        /// Only View-subtype folders belong to this tree. A folder path needs a name plus a
        /// trailing "." marker. Paths of fewer than two pieces are rejected; a path without the
        /// marker is logged and has "." appended to item.path before adding, e.g.
        /// ["Plans","Level1"] becomes ["Plans","Level1","."].
        /// </summary>
        DocumentNode Add(Project.Folder item)
        {
            if (item == null || item.SubType != Project.Folder.SubTypeEnum.View)
                return null;

            var path = item.path;
            if (path.Count < 2)
            {
                UnityEngine.Debug.LogWarningFormat("incorrect document folder path: {0}",
                    String.Join("/", path.ToArray()));
                return null;
            }
            if (path[path.Count - 1] != ".")
            {
                UnityEngine.Debug.LogWarningFormat("incorrect document folder path: {0}",
                    String.Join("/", path.ToArray()));
                path.Add(".");
            }

            return base.Add(item);
        }

        /// <summary>
        /// Uses the same type routing as Add; null folders and folders of another subtype are
        /// refused with false.
        /// </summary>
        protected override bool Remove(IDocument item)
        {
            if (item is ViewPoint)
                return Remove(item as ViewPoint);
            return Remove(item as Project.Folder);
        }

        bool Remove(ViewPoint item)
        {
            return base.Remove(item);
        }

        bool Remove(Project.Folder item)
        {
            if (item == null || item.SubType != Project.Folder.SubTypeEnum.View)
                return false;

            return base.Remove(item);
        }

        /// <summary>
        /// Uses the same routing for change notifications; a null item or a folder that is not
        /// View-subtype yields no node.
        /// </summary>
        protected override DocumentNode Change(IDocument item, Project.DocumentChange.Field chageType)
        {
            if (item is ViewPoint)
                return Change(item as ViewPoint, chageType);
            return Change(item as Project.Folder, chageType);
        }

        DocumentNode Change(ViewPoint item, Project.DocumentChange.Field chageType)
        {
            if (item == null)
                return null;

            return base.Change(item, chageType);
        }

        DocumentNode Change(Project.Folder item, Project.DocumentChange.Field chageType)
        {
            if (item == null || item.SubType != Project.Folder.SubTypeEnum.View)
                return null;

            return base.Change(item, chageType);
        }

        /// <summary>
        /// Creates a uniquely named subfolder under parent at position order. CreateFakeFolderNode
        /// registers the folder document with the project, FindOrCreateCatalog returns the catalog
        /// for the path, and ReasignOrder is then called with CreateNewFakeCatalog as its callback.
        /// Any exception is logged and yields null.
        /// </summary>
        public DocumentNode CreateNewFolder(ViewpointCatalogNode parent, int order)
        {
            if (parent == null)
                return null;

            try
            {
                if (LoadedProject.Instance == null)
                    return null;

                List<string> parentPath = new List<string>();
                // Node ids are '/'-separated paths, and empty pieces from leading, trailing or
                // doubled slashes are dropped. Example: "/Site/Level 1/" gives ["Site","Level 1"].
                foreach (string parentPathPiece in parent.Id.Split('/'))
                {
                    if (string.IsNullOrEmpty(parentPathPiece))
                        continue;
                    parentPath.Add(parentPathPiece);
                }

                // ValidateNewTitle appends .1, .2 and so on while the default folder title is
                // already used by a child of parent.
                var defaultName = ValidateNewTitle(UserText.DefaultFolderTitle, parent);
                parentPath.Add(defaultName);
                // parentPath, without the marker, locates the catalog; fullPath adds the "."
                // marker that names the folder document itself.
                List<string> fullPath = new List<string>(parentPath);
                fullPath.Add(".");

                FakeCatalogNode newFolderDoc = CreateFakeFolderNode(fullPath);
                newFolderDoc.Order = order;
                CatalogNode newFolderNode = FindOrCreateCatalog(parentPath, newFolderDoc);
                
                parent.AddChild(newFolderNode, order);
                parent.ReasignOrder(CreateNewFakeCatalog);

                return newFolderNode;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Caller-supplied capture data for CreateOrUpdateViewpointAsync, used instead of reading
        /// the live camera and clipping state; viewpointPath is relative to the parent's id.
        /// </summary>
        public struct ParametersOfViewpointCreation
        {
            public string viewpointPath;
            public ViewpointCatalogNode parent;
            public int order;
            public Vector3 cameraPosision;
            public Vector3 cameraForward;
            public Vector3 cameraUp;
            public float cameraFOV;
            public IReadOnlyList<Plane> sectionCutPlanes;
        }

        /// <summary>
        /// Pairs the outcome with the created or updated node; document stays null on every failure
        /// path.
        /// </summary>
        public struct ViewpointOperationResult
        {
            public ResultInfo resInfo;
            public DocumentNode document;
        }

        /// <summary>
        /// Saves the supplied camera and section data under the parent's path plus viewpointPath.
        /// The scene data is captured first. An existing viewpoint at that full path is then
        /// overwritten through UpdateSceneData; otherwise a new project viewpoint is created with a
        /// fresh id and mirrored as a node. The applied viewpoint is not touched.
        /// </summary>
        public async Task<ViewpointOperationResult> CreateOrUpdateViewpointAsync(CancellationToken cancelToken, ParametersOfViewpointCreation parameters)
        {
            ViewpointOperationResult res = new ViewpointOperationResult() { resInfo = ResultInfo.Ok };
            if (parameters.parent == null)
            {
                res.resInfo = new ResultInfo(Result.nullArg);
                return res;
            }

            try
            {
                var project = LoadedProject.Instance;
                if (project == null || SceneBuilder.Instance == null)
                {
                    res.resInfo = new ResultInfo(Result.nullArg);
                    return res;
                }

                var parentPath = new List<string>();
                foreach (string parentPathPiece in parameters.parent.Id.Split('/'))
                {
                    if (string.IsNullOrEmpty(parentPathPiece))
                        continue;
                    parentPath.Add(parentPathPiece);
                }
                var viewpointTitle = string.Empty;
                // Example: parent id "/A" and viewpointPath "B/C" give the path ["A","B","C"] and
                // the title "C"; the last non-empty piece becomes the title used in error
                // messages.
                foreach (string parentPathPiece in parameters.viewpointPath.Split('/'))
                {
                    if (string.IsNullOrEmpty(parentPathPiece))
                        continue;
                    parentPath.Add(parentPathPiece);
                    viewpointTitle = parentPathPiece;
                }

                var param = new FillSViewpointParameters
                {
                    cameraPosision = parameters.cameraPosision,
                    cameraForward = parameters.cameraForward,
                    cameraUp = parameters.cameraUp,
                    cameraFOV = parameters.cameraFOV,
                    sectionCutPlanes = parameters.sectionCutPlanes
                };

                var fillRes = await FillSViewpointAsync(cancelToken, param);
                if (!fillRes.resInfo.IsOk)
                {
                    res.resInfo = fillRes.resInfo;
                    return res;
                }

                // An existing viewpoint at exactly this path is updated rather than duplicated.
                var node = Find(parentPath) as ViewpointNode;
                if (node == null)
                {
                    ViewPoint rawData;
                    // Guid format "N" gives 32 hex digits without dashes. The project stores the
                    // transformed saveSViewPoint5, while the node keeps the viewer-space
                    // viewSViewPoint5 set below.
                    var added = project.AddUserViewPoint(Guid.NewGuid().ToString("N"), parentPath, parameters.order, fillRes.saveSViewPoint5, out rawData);
                    if (!added.IsOk)
                    {
                        var error = string.Format(UserText.ErrorWhileAddingViepoint, viewpointTitle);
                        Trace.Error(error);
                        res.resInfo = added;
                        return res;
                    }

                    node = Add(rawData) as ViewpointNode;

                    parameters.parent.ReasignOrder(CreateNewFakeCatalog);
                    // RawData5 is set after insertion so WasViewpointStateChanged has viewer-space
                    // data to compare against.
                    node.RawData5 = fillRes.viewSViewPoint5;
                }
                else
                {
                    var update = UpdateSceneData(node, fillRes);
                    if (!update.IsOk)
                    {
                        var error = string.Format(UserText.ErrorWhileChangingViepoint, viewpointTitle);
                        Trace.Error(error);
                        res.resInfo = update;
                        return res;
                    }
                }

                res.document =  node;
                return res;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                res.resInfo = new ResultInfo(Result.unknownError, e.Message, e);
                return res;
            }
        }

        /// <summary>
        /// Captures the live camera, clipping and scene state into a new viewpoint under parent
        /// with a unique default title. The new node becomes the applied viewpoint silently, with
        /// no OnViewpointWasApplied, since the scene already matches the data just captured.
        /// </summary>
        public async Task<ViewpointOperationResult> CreateNewViewpointAsync(CancellationToken cancelToken, ViewpointCatalogNode parent, int order)
        {
            ViewpointOperationResult res = new ViewpointOperationResult() { resInfo = ResultInfo.Ok };
            if (parent == null)
            {
                res.resInfo = new ResultInfo(Result.nullArg);
                return res;
            }

            try
            {
                var project = LoadedProject.Instance;
                if (project == null || SceneBuilder.Instance == null)
                {
                    res.resInfo = new ResultInfo(Result.nullArg);
                    return res;
                }

                // An empty value makes ValidateNewTitle start from UserText.DefaultViewpointTitle
                // and append .1, .2 and so on while that name is taken.
                var viewpointTitle = ValidateNewTitle(string.Empty, parent);
                var parentPath = new List<string>();
                foreach (string parentPathPiece in parent.Id.Split('/'))
                {
                    if (string.IsNullOrEmpty(parentPathPiece))
                        continue;
                    parentPath.Add(parentPathPiece);
                }
                parentPath.Add(viewpointTitle);


                var fillRes = await FillSViewpointAsync(cancelToken);
                if (!fillRes.resInfo.IsOk)
                {
                    res.resInfo = fillRes.resInfo;
                    return res;
                }

                ViewPoint rawData;
                var added = project.AddUserViewPoint(Guid.NewGuid().ToString("N"), parentPath, order, fillRes.saveSViewPoint5, out rawData);
                if (!added.IsOk)
                {
                    string error = string.Format(UserText.ErrorWhileAddingViepoint, viewpointTitle);
                    Debug.LogError(error);
                    Trace.Error(error);
                    res.resInfo = added;
                    return res;
                }

                var node = Add(rawData) as ViewpointNode;
                parent.ReasignOrder(CreateNewFakeCatalog);
                node.RawData5 = fillRes.viewSViewPoint5;
                AppliedViewPointSilent = node;

                res.document = node;
                return res;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                res.resInfo = new ResultInfo(Result.unknownError, e.Message, e);
                return res;
            }
        }

        /// <summary>
        /// Creates the folder document for an existing catalog: the catalog's path plus the "."
        /// marker is added to the project and attached as a child of that catalog. CreateNewFolder
        /// and the viewpoint creators pass this method to ReasignOrder.
        /// </summary>
        public DocumentNode CreateNewFakeCatalog(CatalogNode parent)
        {
            if (parent == null)
                return null;
            try
            {
                List<string> parentPath = new List<string>();
                foreach (string parentPathPiece in parent.Id.Split('/'))
                {
                    if (string.IsNullOrEmpty(parentPathPiece))
                        continue;
                    parentPath.Add(parentPathPiece);
                }
                parentPath.Add(".");

                FakeCatalogNode newFolderNode = CreateFakeFolderNode(parentPath);
                if (newFolderNode != null)
                    parent.AddChild(newFolderNode);

                return newFolderNode;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Raw capture inputs shared by both FillSViewpointAsync overloads.
        /// </summary>
        private struct FillSViewpointParameters
        {
            public Vector3 cameraPosision;
            public Vector3 cameraForward;
            public Vector3 cameraUp;
            public float cameraFOV;
            public IReadOnlyList<Plane> sectionCutPlanes;
        }

        /// <summary>
        /// Copies the 3D camera's pose and field of view; without a camera every value is zero.
        /// </summary>
        static void DumpcameraPositionData(ref FillSViewpointParameters p)
        {
            var camera = UnityHelpers.Camera3d;
            var transform = camera?.transform;
            p.cameraPosision = transform?.position ?? Vector3.zero;
            p.cameraForward = transform?.forward ?? Vector3.zero;
            p.cameraUp = transform?.up ?? Vector3.zero;
            p.cameraFOV = camera?.fieldOfView ?? 0;
        }

        /// <summary>
        /// Requires SceneBuilder.Instance to be non-null, as it is dereferenced directly. Returns
        /// null when clipping or section clipping is off. A single clipping plane is returned as a
        /// new one-element list; a clipping cube returns SceneBuilder's own clippingBoxPlanes list.
        /// </summary>
        internal static IReadOnlyList<Plane> GetSectionCutPlanes()
        {
            var sceneBuilder = SceneBuilder.Instance;
            if (!sceneBuilder.Clipping || !sceneBuilder.IsSectionClipping)
                return null;

            if (!SceneBuilder.Instance.IsClippingCube)
            {
                var tmp = new List<Plane>();
                var plane = sceneBuilder.ClippingPlane;
                tmp.Add(new Plane(plane.normal, plane.distance));
                return tmp;
            }
            else
                return sceneBuilder.clippingBoxPlanes;
        }

        /// <summary>
        /// viewSViewPoint5 is in viewer coordinates for RawData5; saveSViewPoint5 is the copy
        /// converted for storage in the project document.
        /// </summary>
        struct FillSViewpointResult
        {
            public ResultInfo resInfo;
            public SViewPoint5 viewSViewPoint5;
            public SViewPoint5 saveSViewPoint5;
        }

        /// <summary>
        /// Builds an SViewPoint5 from the given camera and planes plus the live sheet, walk mode,
        /// camera height and tree visual operations, then derives the stored copy. When the scene
        /// binds to a CAD part instance, the stored data is expressed through the inverse of that
        /// part's transform and carries the part ids. Otherwise only bind3D.projectOffset is
        /// applied. ApplySettingsStoredInViewpointAsync performs the reverse conversion.
        /// </summary>
        async Task<FillSViewpointResult> FillSViewpointAsync(CancellationToken cancelToken, FillSViewpointParameters parameters)
        {
            using (LogStopwatch.New("FillSViewpointAsync"))
            {
                var data = new SViewPoint5();

                data.camera = new CameraTransform5() { type = vim.CameraTransform5.CameraType.Perspective };
                UnityHelpers.FillCameraTransform(data.camera, parameters.cameraPosision, parameters.cameraForward, parameters.cameraUp, parameters.cameraFOV);

                // Section planes are stored with both normal and distance negated, and
                // ApplySectionCut negates them back. Example: a Unity plane with normal (0,1,0)
                // and distance -2 is saved as normal (0,-1,0) and dist 2.
                var needToSaveSectionParameters = ((parameters.sectionCutPlanes?.Count ?? 0) > 0);
                if (needToSaveSectionParameters)
                {
                    // Exactly six planes are kept as a box; any other positive count keeps only
                    // the first plane.
                    if (parameters.sectionCutPlanes.Count == 6)
                    {
                        var planes = new List<SPlane5>(parameters.sectionCutPlanes.Count);
                        foreach (var plane in parameters.sectionCutPlanes)
                        {
                            var planePOD = new SPlane5
                            {
                                normal = (-plane.normal).ToVimVector3(),
                                dist = -plane.distance
                            };
                            planes.Add(planePOD);
                        }
                        data.sections = planes;
                    }
                    else
                    {
                        var plane = parameters.sectionCutPlanes[0];

                        var planePOD = new SPlane5()
                        {
                            normal = (plane.normal * -1f).ToVimVector3(),
                            dist = -plane.distance
                        };
                        data.sections = new List<SPlane5>() { planePOD };
                    }
                }
                else
                {
                    data.sections = null;
                }

                // Sheet data is recorded only together with a section cut and a visible sheet;
                // otherwise empty ids and a zero position are stored, which CheckSheet treats as
                // "no sheet".
                if (needToSaveSectionParameters && Singleton<SceneSheet>.Instance.IsVisible())
                {
                    var currentSheet = Singleton<SceneSheet>.Instance.currentSSheet;
                    var sheetport = Singleton<SceneSheet>.Instance.sheetPort;

                    data.sheetGuid = currentSheet.guid;
                    data.sheetViewPortId = sheetport.Id;
                    data.sheetPosition = Singleton<SceneSheet>.Instance.GetSheetContainer().position.ToVimVector3d();
                }
                else
                {
                    data.sheetGuid = String.Empty;
                    data.sheetViewPortId = String.Empty;
                    data.sheetPosition = new Vector3d();
                }

                data.walkMode = !Singleton<FeaturesHlp>.Instance.FlyMode;
                data.cameraHeight = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;

                var result = new FillSViewpointResult() { resInfo = ResultInfo.Ok };

                if (SceneBuilder.Instance != null) 
                {
                    List<SceneBuilder.VisualOperation> operations = SceneBuilder.Instance.TreeModel.GetVisualOperations();

                    // Cancelling the outer token forwards a cancel request to the tree model for
                    // this preparation token only.
                    var prepareCancelToken = new TreeModelCancelToken();
                    
                    cancelToken.Register(() => { SceneBuilder.Instance?.TreeModel?.Cancel(prepareCancelToken); });

                    operations = SceneBuilder.Instance.TreeModel.RemoveIgnoredVisualOperations(operations, false);

                    // Remove AR/VR mark from Viewpoint document (Viewpoint is settings independent document).
                    // Like all other documents, it should have no AR/VR. However, old incorrect Viewpoints can contain this VOP.
                    for (int i = operations.Count - 1; i >= 0; i--)
                    {
                        if (operations[i].Op == VisualOperationEnum.Ghost)
                        {
                            operations.RemoveAt(i);
                            break;
                        }
                    }

                    // Any result other than OK aborts the capture; UserCancel maps to userCancel
                    // so callers can tell a cancellation from a failure.
                    var res = await SceneBuilder.Instance.TreeModel.PrepareForSaveAsync(operations, false, prepareCancelToken);
                    if (res != SceneBuilder.TreeModelResult.OK)
                    {
                        result.resInfo = res == SceneBuilder.TreeModelResult.UserCancel ? new ResultInfo(Result.userCancel) : new ResultInfo(Result.unknownError);
                        return result;
                    }

                    // Operations are converted to the serialised vim form with create(); without a
                    // SceneBuilder, visualOperations is left unset.
                    data.visualOperations = new List<vim.SearchProto.VisualOperation>();
                    foreach (var vop in operations)
                    {
                        data.visualOperations.Add(vop.create());
                    }
                }

                // Both fields first reference the same object; saveSViewPoint5 is replaced below
                // by a customClone so the storage transform does not alter the viewer copy.
                result.viewSViewPoint5 = data;
                result.saveSViewPoint5 = data;

                var sceneBinding = new SceneBinding(data);
                var cadPartEntityId = sceneBinding.SceneEntityID;
                var transformedBySceneBinding = false;
                // Binding applies only when the entity id is set, its instance transform is
                // available and a permanent id exists for it; if any of these fails, the project
                // offset fallback below is used.
                if (cadPartEntityId.IsEmpty == false)
                {
                    if (SceneBuilder.Instance.TreeModel.GetInstanceCadPartTransform(cadPartEntityId, out Transform_d part_transform, false) &&
                        SceneBuilder.Instance.project.bind3D.Find(cadPartEntityId, out PermanentInstanceCadPartId permanent))
                    {
                        result.saveSViewPoint5 = customClone(data);

                        // The inverse of the part's transform, combined with the project offset
                        // through RelToAbs, maps viewer coordinates into part-relative ones.
                        // rel_to_abs and the permanent ids stored below let loading find the part
                        // again and reverse the mapping.
                        var matrix = part_transform.ToMatrix4();
                        matrix.inverse();
                        var transform = Transform_d.RelToAbs(
                            new Transform_d(matrix),
                            SceneBuilder.Instance.project.bind3D.projectOffset);
                        result.saveSViewPoint5.ApplyTransform(transform);

                        // Debug dump
                        {
                            Debug.Log(string.Format("pos: virt: {0} -> real : {1}", data.camera.position, result.saveSViewPoint5.camera.position));
                        }

                        result.saveSViewPoint5.rel_to_abs = part_transform;
                        result.saveSViewPoint5.cad_id = permanent.cad_id;
                        result.saveSViewPoint5.instance_cad_part_id = permanent.instance_cad_part_id;
                        result.saveSViewPoint5.sceneBindUniqueId = permanent.sceneBindUniqueId;
                        transformedBySceneBinding = true;
                    }
                }

                if (!transformedBySceneBinding)
                {
                    result.saveSViewPoint5 = customClone(data);
                    // Unbound viewpoints are stored with bind3D.projectOffset applied; loading
                    // applies the inverse matrix.
                    result.saveSViewPoint5.ApplyTransform(SceneBuilder.Instance.project.bind3D.projectOffset);
                }

                return result;
            }
        }

        /// <summary>
        /// Capture from the live scene: section planes come from GetSectionCutPlanes and the camera
        /// pose from DumpcameraPositionData.
        /// </summary>
        async Task<FillSViewpointResult> FillSViewpointAsync(CancellationToken cancelToken)
        {
            var param = new FillSViewpointParameters()
            {
                sectionCutPlanes = GetSectionCutPlanes()
            };
            DumpcameraPositionData(ref param);

            return await FillSViewpointAsync(cancelToken, param);
        }

        /// <summary>
        /// Builds a new SViewPoint5 with its own CameraTransform5 and its own section list, so
        /// transforming the clone does not replace the source's camera object or list. The list
        /// entries and the visualOperations list are assigned as they are.
        /// </summary>
        static SViewPoint5 customClone(SViewPoint5 from)
        {
            var to = new SViewPoint5();
            
            if (from.camera != null)
            {
                to.camera = new CameraTransform5
                {
                    forward = from.camera.forward,
                    up = from.camera.up,
                    position = from.camera.position,
                    fov = from.camera.fov,
                    type = from.camera.type,
                    viewToWorldScale = from.camera.viewToWorldScale
                };
            }

            if (from.sections != null)
            {
                to.sections = new List<vim.SPlane5>(from.sections.Count);
                foreach(var plane in from.sections)
                    to.sections.Add(plane);
            }

            to.sheetGuid = from.sheetGuid;
            to.sheetViewPortId = from.sheetViewPortId;
            to.sheetPosition = from.sheetPosition;
            to.walkMode = from.walkMode;
            to.cameraHeight = from.cameraHeight;
            to.visualOperations = from.visualOperations;

            return to;
        }

        /// <summary>
        /// Re-captures the live scene into an existing viewpoint. If the save succeeds, the
        /// viewpoint becomes the applied one, raising OnViewpointWasApplied when it was not already
        /// applied.
        /// </summary>
        public async Task<ResultInfo> UpdateSceneDataAsync(CancellationToken cancelToken, ViewpointNode node)
        {
            if (node == null || LoadedProject.Instance == null)
                return new ResultInfo(Result.nullArg);

            var res = await FillSViewpointAsync(cancelToken);
            if (!res.resInfo.IsOk)
                return res.resInfo;

            var update = UpdateSceneData(node, res);
            if (update.IsOk)
                AppliedViewPoint = node;

            return update;
        }

        /// <summary>
        /// Writes the storage copy to the ViewPoint document first. Only after SaveChanges succeeds
        /// does RawData5 take the viewer copy, so a failed save leaves the node's comparison data
        /// unchanged.
        /// </summary>
        private ResultInfo UpdateSceneData(ViewpointNode node, FillSViewpointResult data)
        {
            if (node == null || LoadedProject.Instance == null)
                return new ResultInfo(Result.nullArg);

            if (!data.resInfo.IsOk)
                return data.resInfo;

            try
            {
                var res = (node.Document as ViewPoint).SaveChanges(data.saveSViewPoint5);
                if (!res.IsOk)
                {
                    Trace.Error(string.Format(UserText.ErrorWhileChangingViepoint, node.Title));
                    return res;
                }

                node.RawData5 = data.viewSViewPoint5;
                UnityEngine.Debug.LogFormat("data of '{0}' was updated, {1}", node.Id, data.viewSViewPoint5.ToString2());
                return ResultInfo.Ok;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                return new ResultInfo(Result.unknownError, e.Message, e);
            }
        }

        /// <summary>
        /// Sets the project's home viewpoint and reads it back, comparing UUIDs, to confirm the
        /// project accepted it. Returns false for null, no project, an unchanged home or a rejected
        /// change. On success the preview is refreshed and HomeViewPoint raises the change event.
        /// </summary>
        public bool SetHome(ViewpointNode node)
        {
            if (node == null)
                return false;

            var vp = node.Document as Project.ViewPoint;
            var project = LoadedProject.Instance;
            if (project == null || project.HomeViewPoint == vp)
                return false;

            project.HomeViewPoint = vp;
            if (project.HomeViewPoint == null || project.HomeViewPoint.UUID != vp.UUID)
            {
                UnityEngine.Debug.LogError("Can't change home view point");
                var nodeTitle = vp != null ? node.Title : string.Empty;
                Trace.Error(string.Format(UserText.ErrorWhileSettingHomeViepoint, nodeTitle));
                return false;
            }

            Singleton<ScreenshotMaker>.Instance.UpdatePreview();
            HomeViewPoint = node;
            return true;
        }
        
        #endregion //Hierarhy  
        
        #region Remove and Modify


        /// <summary>
        /// When the home viewpoint is among the documents to delete, it is removed from
        /// deletedDocuments and kept. The loop climbs from its parent while each catalog's folder
        /// document is being deleted or the catalog is selected. Example: with home in /A/B and
        /// both B and A being deleted, the loop stops at A's parent, and home moves there at A's
        /// index.
        /// </summary>
        private void RelocateHomeViewpointIfNeeded(ICollection<IDocument> deletedDocuments, ICollection<DocumentNode> selectedNodes)
        {
            if (HomeViewPoint == null || deletedDocuments == null || !deletedDocuments.Contains(HomeViewPoint.Document))
                return;

            deletedDocuments.Remove(HomeViewPoint.Document);
            var currentParent = HomeViewPoint.Parent as CatalogNode;
            var upperCatalog = currentParent;
            while(upperCatalog != null && ((upperCatalog.FakeNode != null && deletedDocuments.Contains(upperCatalog.FakeNode.Document)) || (selectedNodes != null && selectedNodes.Contains(upperCatalog))))
            {
                currentParent = upperCatalog;
                upperCatalog = upperCatalog.Parent as CatalogNode;
            }
            // The loop never ran, so the direct parent is not being deleted and the home viewpoint
            // stays where it is.
            if (upperCatalog == currentParent)
                return;

            // Relocate Home Viewpoint to non deleted folder
            (HomeViewPoint.Parent as CatalogNode).RemoveChild(HomeViewPoint);
            // Home is inserted where the outermost deleted folder sits; ChangePath then rebuilds
            // its id from the new parent's id.
            var indexOfDeleted = upperCatalog.IndexOf(currentParent);
            upperCatalog.AddChild(HomeViewPoint, indexOfDeleted);
            //rebluid id
            var newId = upperCatalog.Id;
            ChangePath(HomeViewPoint, newId);
        }

        /// <summary>
        /// Deletes the documents under the given nodes from the project and then their nodes from
        /// the tree. Returns null for an empty list, no project, or nothing deleted. A document
        /// that fails to remove, or has no node or parent, is logged and skipped, and an exception
        /// for one document does not stop the rest.
        /// </summary>
        public override System.Collections.Generic.IList<DocumentNode> DeleteNodes(System.Collections.Generic.IList<DocumentNode> nodes)
        {
            if (nodes.Count == 0 )
                return null;
            if(LoadedProject.Instance == null)
            {
                UnityEngine.Debug.LogError("loaded project is null, can't delete viewpoints");
                return null;
            }

            var rawdocs = GetHierarchyDocuments(nodes);
            // Must run before the deletion loop, since it takes the home document out of rawdocs
            // so it is not removed.
            RelocateHomeViewpointIfNeeded(rawdocs, nodes);
            // Nodes with no documents anywhere in their subtree fall back to the base deletion.
            if (rawdocs == null || rawdocs.Count == 0)
                return base.DeleteNodes(nodes);

            // Collects the nodes actually removed from the tree; this set, not rawdocs, is what
            // gets announced and returned.
            var areProcessedDocuments = new HashSet<DocumentNode>();
            foreach (var rawDoc in rawdocs)
            {
                try
                {
                    var docId = rawDoc.UUID;
                    var docTitle = rawDoc.FullPath();
                    // The project document is removed first, and the tree node is touched only
                    // after that succeeds, which keeps the project and the tree in step.
                    if (!rawDoc.Remove())
                    {
                        UnityEngine.Debug.LogErrorFormat("Can't delete document: {0}", docTitle);
                        continue;
                    }
                    
                    var documentNode = Find(docId, Root);
                    if(documentNode == null)
                    {
                        UnityEngine.Debug.LogErrorFormat("can't find node for delete: {0}", docTitle);
                        continue;
                    }

                    var prntNode = documentNode.Parent as CatalogNode;
                    if (prntNode == null)
                    {
                        UnityEngine.Debug.LogErrorFormat("can't get parent for node to delete child, id: {0}", documentNode.Id);
                        continue;
                    }

                    // DeleteChild returns the affected nodes, and the set merges overlaps when a
                    // parent and one of its descendants were both in rawdocs.
                    areProcessedDocuments.UnionWith(prntNode.DeleteChild(documentNode));
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }

            if (areProcessedDocuments.Count == 0)
                return null;

            FireOnWasDeleted(areProcessedDocuments);
            return new System.Collections.Generic.List<DocumentNode>(areProcessedDocuments);
        }

        /// <summary>
        /// Gathers the documents of every given node and all its descendants into one set, so
        /// selecting a folder and an item inside it yields each document once. Nodes with neither a
        /// document nor children are skipped; an empty input returns null.
        /// </summary>
        public ICollection<IDocument> GetHierarchyDocuments(IList<DocumentNode> nodes)
        {
            if (nodes.Count == 0)
                return null;

            var collectedNodes = new HashSet<IDocument>();
            foreach (var node in nodes)
            {
                if (node.Document != null || node.ChildrenCount != 0)
                {
                    CollectDocuments(node, collectedNodes);
                }
            }
            return collectedNodes;
        }

        /// <summary>
        /// Depth-first walk; a child that is not a DocumentNode arrives as null and returns at the
        /// null check.
        /// </summary>
        private void CollectDocuments(DocumentNode node, HashSet<IDocument> documents)
        {
            if (node == null)
                return;

            if (node.Document != null)
                documents.Add(node.Document);

            for (int i = 0; i < node.ChildrenCount; i++)
                CollectDocuments(node.GetChild(i) as DocumentNode, documents);
        }

        /// <summary>
        /// Renames items and catalogs, ignoring other node types and an unchanged title. The change
        /// event fires only when the rename succeeded.
        /// </summary>
        public void ChangeTitle(DocumentNode node, string newTitle)
        {
            if (node == null || node.Title == newTitle)
                return;

            using (new Watcher(string.Format("title will be changed {0} => {1}", node.Title, newTitle)))
            {
                switch (node.NodeType)
                {
                    case DocumentNodeTypeEnum.Item:
                        if (ChangeTitle(node as ViewpointNode, newTitle))
                            FireOnWasChanged();
                        break;
                    case DocumentNodeTypeEnum.Catalog:
                        if (ChangeTitle(node as ViewpointCatalogNode, newTitle))
                            FireOnWasChanged();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// The title is made unique among the siblings, with '/' replaced, and then saved through
        /// the document. Example: with siblings "View" and "View.1", a requested "View" becomes
        /// "View.2".
        /// </summary>
        bool ChangeTitle(ViewpointNode node, string newTitle)
        {
            newTitle = ValidateNewTitle(newTitle, node.Parent);
            try
            {
                node.Title = newTitle;
                if (!node.Document.SaveChanges())
                {
                    Trace.Error(string.Format(UserText.ErrorWhileChangingViepoint, newTitle));
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Renaming a catalog changes its id, so each direct child's path is rebuilt from the new
        /// id through ChangePath; this method makes no SaveChanges call.
        /// </summary>
        bool ChangeTitle(ViewpointCatalogNode node, string newTitle)
        {
            newTitle = ValidateNewTitle(newTitle, node.Parent);
            try
            {
                node.Title = newTitle;
                var newNodeId = node.Id;
                for (int i = 0; i < node.ChildrenCount; i++)
                {
                    if(node.GetChild(i) is DocumentNode childNode)
                    {
                        ChangePath(childNode, newNodeId);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Makes value unique among parent's children. Empty input starts from the default
        /// viewpoint title, '/' becomes '.', and .1, .2 and so on are appended until no child has
        /// that title. Example: "Lobby" with children "Lobby" and "Lobby.1" returns "Lobby.2".
        /// </summary>
        string ValidateNewTitle(string value, INode parent)
        {
            var postfix = string.IsNullOrEmpty(value) ? UserText.DefaultViewpointTitle : ReplaceWrongSymbols(value);
            var oldFolderTitle = postfix;

            var position = 0;
            while (DoesTitlePresent(oldFolderTitle, parent))
                oldFolderTitle = string.Format("{0}.{1}", postfix, ++position);

            return oldFolderTitle;
        }

        /// <summary>
        /// '/' separates the pieces of a node id, so it cannot appear inside a title.
        /// </summary>
        static string ReplaceWrongSymbols(string value)
        {
            value = value.Replace('/', '.');
            return value;
        }

        /// <summary>
        /// Uses an exact, case-sensitive comparison against each child's title; a null parent has
        /// no children to clash with.
        /// </summary>
        bool DoesTitlePresent(string title, INode parent)
        {
            if (parent == null)
                return false;

            for (int i = 0; i < parent.ChildrenCount; i++)
            {
                var nn = parent.GetChild(i) as DocumentNode;
                if (string.Equals(nn.Title, title, StringComparison.InvariantCulture))
                    return true;
            }
            return false;
        }

        #endregion //Remove and Modify

        #region Apply Viewpoint

        /// <summary>
        /// Loads the viewpoint's stored data, converts it back to viewer coordinates, and applies
        /// the camera, section cut, fly mode, camera height and, if asked, the visual operations.
        /// The camera-change notice is sent before the AccumulateChangesS scope opens, and all
        /// scene changes below happen inside that scope.
        /// </summary>
        private async Task<ResultInfo> ApplySettingsStoredInViewpointAsync(CancellationToken cancelToken, ViewpointNode node, bool doesChangePositionImmediately, bool applyVOPs)
        {
            V50.UndoRedo3D.Instance.NotifyCameraChanged(true);
            using (V50.UndoRedo3D.AccumulateChangesS())
            using (LogStopwatch.New("ApplyViewpoint"))
            {
                if (node == null || Scene.vimRoot == null)
                    return new ResultInfo(Result.nullArg);

                var viewpoint = node.Document as ViewPoint;
                if (viewpoint == null)
                    return new ResultInfo(Result.nullArg);

                // The loader's callback downloads content with a progress object whose
                // cancellation is tied to cancelToken, and returns only the first element of the
                // download result.
                var loaded = await viewpoint.LoadRawData5Async(async (IContent content, int index) =>
                {
                    var progress = new ProgressAsync(null, false);
                    cancelToken.Register(() => { progress.CancelRequest(); });
                    return (await amazon.lib.RevisionControl.DownloadContentByIndexAsync(content, index, progress, -1, 1)).Item1;
                });

                var rawData = loaded.Item2;
                var loadResult = loaded.Item1.res;
                // Only ok and unknownError continue; an unknownError then depends on whether raw
                // data was produced.
                if (loadResult != Result.unknownError && loadResult != Result.ok)
                    return loaded.Item1;

                // Unreadable data marks the viewpoint's last path piece with brokenMark, only once
                // thanks to the Contains check, and flags the node as invalid.
                if (rawData == null)
                {
                    var lastPathPiece = viewpoint.path[viewpoint.path.Count - 1];
                    var brokenMark = "(old format or broken raw data)*";
                    if (!lastPathPiece.Contains(brokenMark))
                        viewpoint.path[viewpoint.path.Count - 1] = lastPathPiece + " " + brokenMark;

                    node.IsRawDataValid = false;
                    return new ResultInfo(Result.unknownError);
                }

                // For part-bound data, the bound part instance's current transform is preferred,
                // so the viewpoint follows a moved part; if the binding or transform cannot be
                // found, the stored rel_to_abs is used. Both go through ConvertWorldToViewer.
                if (rawData.rel_to_abs != null)
                {
                    Transform_d transform = null;
                    var permanent = new PermanentInstanceCadPartId()
                    {
                        sceneBindUniqueId = rawData.sceneBindUniqueId,
                        cad_id = rawData.cad_id,
                        instance_cad_part_id = rawData.instance_cad_part_id
                    };

                    if (SceneBuilder.Instance.project.bind3D.Find(permanent, out var cadPartEntityId))
                    {
                        if (SceneBuilder.Instance.TreeModel.GetInstanceCadPartTransform(cadPartEntityId, out Transform_d part_transform, false))
                            transform = SceneBuilder.Instance.project.bind3D.ConvertWorldToViewer(part_transform);
                    }
                    else
                        Debug.Log("can't find binding");

                    if (transform == null)
                        transform = SceneBuilder.Instance.project.bind3D.ConvertWorldToViewer(rawData.rel_to_abs);

                    var realPosition = new Vector3d(rawData.camera.position);
                    rawData.ApplyTransform(transform);
                    Debug.Log(string.Format("vp pos: real: {0} -> virt : {1}", realPosition, rawData.camera.position));
                }
                else
                {
                    // Unbound data was saved with projectOffset applied, so applying its inverse
                    // restores viewer coordinates.
                    var matrix = SceneBuilder.Instance.project.bind3D.projectOffset.ToMatrix4();
                    matrix.inverse();
                    rawData.ApplyTransform(new Transform_d(matrix));
                }

                // RawData5 now holds viewer-space data, which is the baseline for later
                // WasViewpointStateChanged checks.
                node.RawData5 = rawData;
                Debug.LogFormat("_____________ apply setting stored in view point, doesChangePositionImmediately: {0}\n{1}", doesChangePositionImmediately, node.RawData5.ToString2());
                ApplyCamera(node.RawData5.camera, doesChangePositionImmediately);
                ApplySectionCut(node.RawData5);
                Singleton<FeaturesHlp>.Instance.FlyMode = node.FlyMode;
                // Walk mode takes the stored height, while fly mode restores the height the user
                // set.
                Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightSilence = !Singleton<FeaturesHlp>.Instance.FlyMode
                    ? node.CameraHeight
                    : Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightSetByUser;

                var resInfo = ResultInfo.Ok;
                // With applyVOPs false, nothing is sent to the tree model. A null stored list
                // results in an empty list being passed.
                if (applyVOPs && SceneBuilder.Instance != null)
                {
                    var operations = new List<SceneBuilder.VisualOperation>();
                    if (node.RawData5.visualOperations != null)
                    {
                        foreach (var vop in node.RawData5.visualOperations)
                            operations.Add(new SceneBuilder.VisualOperation(vop));
                    }

                    var setVisualCancelToken = new TreeModelCancelToken();
                    cancelToken.Register(() => { SceneBuilder.Instance?.TreeModel?.Cancel(setVisualCancelToken); });

                    // The result of SetVisualOperationsAsync is not inspected, so resInfo stays
                    // Ok.
                    await SceneBuilder.Instance.TreeModel.SetVisualOperationsAsync(operations, setVisualCancelToken);
                }
                return resInfo;
            }
        }

        /// <summary>
        /// Converts the stored vectors to Unity vectors and passes immediately through to
        /// FlyCamera.
        /// </summary>
        private void ApplyCamera(CameraTransform5 data, bool immediately)
        {
            if (data == null)
                return;

            var position = data.position.toUnity2();
            var forward = data.forward.toUnity2();
            var up = data.up.toUnity2();
            Singleton<AdvancedCamera>.Instance.FlyCamera(position, forward, up, immediately, null);
        }

        /// <summary>
        /// Null sections turn clipping off. Six planes rebuild a section box. One plane sets a
        /// section plane, plus the sheet if the stored sheet and viewport still exist. Any other
        /// count turns clipping off. The sheet is cleared whenever it is not applied.
        /// </summary>
        private void ApplySectionCut(SViewPoint5 rawData5)
        {
            var sections = rawData5.sections;
            if (sections == null)
            {
                SceneBuilder.Instance?.DisableClipping(false);
                Singleton<SectionPlaneModel>.Instance.ClearSheet();
                return;
            }

            if (sections.Count == 6)
            {
                // Groups the six planes into three pairs whose normals have an absolute dot
                // product above 0.8. Example: normals +X, -X, +Y, -Y, +Z, -Z give pairedIndices
                // [0,1,2,3,4,5]. The box is set only if all six planes end up paired.
                var pairedIndices = new List<int>(6);
                for (int i = 0; i < 6; i++)
                {
                    if (pairedIndices.Contains(i))
                        continue;

                    var section = sections[i];
                    for (int j = 0; j < 6; j++)
                    {
                        if (j != i && Mathf.Abs(Vector3.Dot(section.normal.ToV3(), sections[j].normal.ToV3())) > 0.8f)
                        {
                            pairedIndices.Add(i);
                            pairedIndices.Add(j);
                            break;
                        }
                    }
                }

                var normals = new List<Vector3>();
                var distances = new List<float>();
                foreach (var section in sections)
                {
                    normals.Add(section.normal.toUnity2());
                    distances.Add((float)section.dist);
                }

                if (pairedIndices.Count == 6)
                {
                    Debug.LogFormat("_____________ set section ___________\nplane 1, n: {0} d: {1}\nplane 2, n: {2} d: {3}\nplane 3, n: {4} d: {5}\nplane 4, n: {6} d: {7}\nplane 5, n: {8} d: {9}\nplane 6, n: {10} d: {11}",
                        sections[0].normal.ToV3(), sections[0].dist,
                        sections[1].normal.ToV3(), sections[1].dist,
                        sections[2].normal.ToV3(), sections[2].dist,
                        sections[3].normal.ToV3(), sections[3].dist,
                        sections[4].normal.ToV3(), sections[4].dist,
                        sections[5].normal.ToV3(), sections[5].dist);
                    Debug.LogFormat("_____________ transformed ___________\nplane 1, n: {0} d: {1}\nplane 2, n: {2} d: {3}\nplane 3, n: {4} d: {5}\nplane 4, n: {6} d: {7}\nplane 5, n: {8} d: {9}\nplane 6, n: {10} d: {11}",
                        normals[pairedIndices[0]], distances[pairedIndices[0]],
                        normals[pairedIndices[1]], distances[pairedIndices[1]],
                        normals[pairedIndices[2]], distances[pairedIndices[2]],
                        normals[pairedIndices[3]], distances[pairedIndices[3]],
                        normals[pairedIndices[4]], distances[pairedIndices[4]],
                        normals[pairedIndices[5]], distances[pairedIndices[5]]);

                    // Each pair passes the first plane's normal and both distances, all negated to
                    // undo the sign flip applied when saving.
                    Singleton<SectionBoxModel>.Instance.SetSectionBox(
                        -normals[pairedIndices[0]], -distances[pairedIndices[0]], -distances[pairedIndices[1]],
                        -normals[pairedIndices[2]], -distances[pairedIndices[2]], -distances[pairedIndices[3]],
                        -normals[pairedIndices[4]], -distances[pairedIndices[4]], -distances[pairedIndices[5]],
                        false);
                }
                else
                {
                    Debug.LogError("invalid cut form");
                }

                Singleton<SectionPlaneModel>.Instance.ClearSheet();
                return;
            }

            if (sections.Count == 1)
            {
                var section = sections[0];
                var distance = (float)section.dist;
                var normal = section.normal.toUnity2();
                // Negation restores the Unity plane saved by FillSViewpointAsync; for example,
                // stored normal (0,-1,0) with dist 2 gives normal (0,1,0) with distance -2.
                var plane = new Plane(-normal, -distance);
                Singleton<SectionPlaneModel>.Instance.SetSectionPlane(plane, Vector3.zero);

                var sheetWasApplied = false;
                // The sheet is restored only if both the sheet document and its viewport are still
                // found by their stored ids.
                var sheetDocument = SheetsHelper.GetSheetDocByUnknownId(rawData5.sheetGuid);
                if (sheetDocument != null && sheetDocument.sheet != null)
                {
                    var viewPort = SheetsHelper.GetViewPort(sheetDocument.sheet, rawData5.sheetViewPortId);
                    if (viewPort != null)
                    {
                        Singleton<SceneSheet>.Instance.SetSheet(sheetDocument, viewPort, rawData5.sheetPosition.toUnity2(), false);
                        sheetWasApplied = true;
                    }
                }

                if (!sheetWasApplied)
                    Singleton<SectionPlaneModel>.Instance.ClearSheet();
            }
            else
            {
                SceneBuilder.Instance?.DisableClipping(false);
                Singleton<SectionPlaneModel>.Instance.ClearSheet();
            }
        }

        #endregion //Apply Viewpoint

        #region Folders

        /// <summary>
        /// Adds a View folder document for fullPath to the project and wraps it in a
        /// FakeCatalogNode; an empty path or no loaded project yields null.
        /// </summary>
        internal override FakeCatalogNode CreateFakeFolderNode(List<string> fullPath)
        {
            if (fullPath == null || fullPath.Count == 0)
                return null;

            var loadedProject = LoadedProject.Instance;
            if (loadedProject == null)
                return null;

            Project.Folder document = loadedProject.AddFolder(fullPath, Project.Folder.SubTypeEnum.View);
            return Build(DocumentNodeTypeEnum.FakeCatalog, document) as FakeCatalogNode;
        }

        #endregion //Folders

        #region Builders

        /// <summary>
        /// Only the root can be built without data; every other type throws.
        /// </summary>
        protected override DocumentNode Build(DocumentNodeTypeEnum type)
        {
            if (type == DocumentNodeTypeEnum.Root)
                return new ViewpointRootNode();

            throw new ArgumentOutOfRangeException(nameof(type));
        }

        /// <summary>
        /// Root and Catalog are built from a title; FakeCatalog and every other type throw here.
        /// </summary>
        protected override DocumentNode Build(DocumentNodeTypeEnum type, string title)
        {
            switch (type)
            {
                case DocumentNodeTypeEnum.Root:
                    return new ViewpointRootNode();
                case DocumentNodeTypeEnum.Catalog:
                    return new ViewpointCatalogNode(title);
                case DocumentNodeTypeEnum.FakeCatalog:
                default:
                    break;
            }
            throw new ArgumentOutOfRangeException(nameof(type));
        }

        /// <summary>
        /// Items and fake catalogs are built around a document; Catalog and every other type throw
        /// here.
        /// </summary>
        protected override DocumentNode Build(DocumentNodeTypeEnum type, IDocument rawData)
        {
            switch (type)
            {
                case DocumentNodeTypeEnum.Item:
                    return new ViewpointNode(rawData);
                case DocumentNodeTypeEnum.FakeCatalog:
                    return new FakeCatalogNode(rawData);
                case DocumentNodeTypeEnum.Catalog:
                default:
                    break;
            }
            throw new ArgumentOutOfRangeException(nameof(type));
        }
        #endregion // Builders

        /// <summary>
        /// Seconds between scene state comparisons, counted down with Time.deltaTime.
        /// </summary>
        private const float checkViewpointStateModificationInterval = 0.4f;
        /// <summary>
        /// Per-axis tolerance on camera position in CheckCameraPosition.
        /// </summary>
        private const float movementDelta = 0.1f;
        /// <summary>
        /// Per-axis tolerance on the components of the camera's forward vector.
        /// </summary>
        private const float rotationDelta = 0.002f;

        private SceneChangeTypeEnum _sceneChangeTypeFilter;

        private ViewpointNode _homeViewPoint;
        private ViewpointNode _appliedViewPoint;

        /// <summary>
        /// Starts at the full interval, so the first comparison runs only after one interval has
        /// passed.
        /// </summary>
        float checkViewpointStateModificationCurrentTime = checkViewpointStateModificationInterval;
    }
}

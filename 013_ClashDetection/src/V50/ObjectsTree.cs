/*
 * Presents the scene's entity hierarchy as a lazily built tree window and keeps it in step with
 * the scene's selection and visibility state. Nodes are created on demand from the shared tree
 * model. Folders either get all their children or only a few children plus an info node and a
 * loader node, depending on child count and depth. Mouse, checkbox and hotkey handlers change
 * selection through the model and move the pivot node. Visual-state events are applied at once
 * while the window is visible and active, and are accumulated and replayed on show otherwise. The
 * context menu is rebuilt from indexed predicates each time it opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ralveto;
using vim;
using input2;
using ui5;
using aux;
using AppProfiler;
using ui6.windows;
using Debug = UnityEngine.Debug;
namespace V50
{
    /// <summary>
    /// Acts as the presenter for its view and as the listener every regular node reports clicks to,
    /// because CreateNode passes this instance to each node.
    /// </summary>
    public class ObjectsTree : BaseWindowPresenter<ObjectsTreeV50_UI>, ObjectsTreeNodeRegular.IListener
    {
        /// <summary>
        /// Raised after a double-click on a node, once the camera has been focused on the current
        /// selection.
        /// </summary>
        public event Action OnShowPropsRequested;



        /// <summary>
        /// Evaluated on each access and null while no SceneBuilder instance exists, so callers
        /// either null-check it or use the ?. operator. It is distinct from the static
        /// ObjectsTreeNode.model, which Rebuild sets and Clear nulls.
        /// </summary>
        private static SceneBuilder.ITreeModel model{
            get {
                return SceneBuilder.Instance?.TreeModel;
            }
        }
        /// <summary>
        /// Hidden root with an empty entity id and level -1, so top-level entities get level 0. It
        /// is never shown as a selectable row: walks use the WithoutSelf enumerations, and the left
        /// arrow stops at it.
        /// </summary>
        private ObjectsTreeNodeRegular root;
        /// <summary>
        /// Anchor for arrow-key navigation and the start of shift-range selection. It is reset to
        /// null by Rebuild, and is then replaced by the first row or the first top-level child.
        /// </summary>
        private ObjectsTreeNodeRegular pivotNode;
        /// <summary>
        /// Together with the next constant, decides in ShouldLoadAllChldrenOnExpand whether a
        /// folder gets all children at once or only the partial or loader form.
        /// </summary>
        const int EXPAND_THRESHOLD = 100;
        const int EXPAND_THRESHOLD_LEVEL = 2;
        /// <summary>
        /// Upper bound on how many children the partial expansion creates before the loader node
        /// takes over.
        /// </summary>
        public const int FEW_CHILDREN_LIMIT = 4;


        private UpDownArrowsConsumer arrowsHotkeys;
        private List<TriggerData> triggers;

        /// <summary>
        /// Supplies the entity paths that lead to the currently selected objects, and is asked to
        /// release its memory when the scene closes or the project unloads.
        /// </summary>
        private CurrentSelectionPathsCalculator currentSelectionPathsCalculator = new CurrentSelectionPathsCalculator();
        

        /// <summary>
        /// Order matters here. The root must exist before the list builder links it, and handlers
        /// are attached before Rebuild fills the tree from whatever model is already present. The
        /// context menu predicates are registered last.
        /// </summary>
        public ObjectsTree() : base(Singleton<ObjectsTreeV50_UI>.Instance)
        {
            InitHotkeys();
            root = new ObjectsTreeNodeRegular(this, null, ralveto.Project.Props5.EntityID.Empty, -1);
            view.listBuilder.LinkRootNode(root);
            Scene3DHelper.OnLoadedLinksChanged += HandleLoadedLinksChanged;
            SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;
            SceneLoader.Instance.SceneClosed += HandleSceneClosed;
            LoadedProject.OnProjectWillUnloaded += HandleProjectUnloading;
            
            SceneBuilder.OnChangedAliasEvvirelName += HandleChangedAliasEvvirelName;
            GlobalObservers.hasHideOrTransparencyOrIsolateOpeation.OnChanged += HasHideOrTransparencyOrIsolateOpeation_OnChanged;
            SubscribeToView();
            Rebuild();
            InitContextMenu();
        }

        /// <summary>
        /// The show-all button is usable only while some hide, transparency or isolate operation is
        /// in effect.
        /// </summary>
        private void HasHideOrTransparencyOrIsolateOpeation_OnChanged(bool value)
        {
            view.showAllButton.interactable = value;
        }

        public override void RefreshCanvasHack()
        {
            view.layoutElement.RefreshCanvasHack();
        }

        /// <summary>
        /// Both the closed state and the visible-but-deactivated state route to Close, so visual
        /// changes are accumulated there instead of redrawn.
        /// </summary>
        protected override void EnterClosedState()
        {
            base.EnterClosedState();
            Close();
        }
        
        protected override void EnterVisibleDeactivatedState()
        {
            base.EnterVisibleDeactivatedState();
            Close();
        }
        
        protected override void EnterVisibleActiveState()
        {
            base.EnterVisibleActiveState();
            Show();
        }

        /// <summary>
        /// The handlers are switched to apply mode before the stored flags are replayed, so no
        /// change is lost between the two steps. The context menu button is refreshed first,
        /// because its predicates may have changed while hidden.
        /// </summary>
        private void Show()
        {
            Toggle(true);
            RefreshSubscribe(true);
            RefreshContextMenuButton();
            ApplyAccumalatedChanges();
        }

        /// <summary>
        /// Switches to accumulate mode before disabling the canvas, so events arriving from now on
        /// go into accumulatedChanges.
        /// </summary>
        private void Close()
        {
            RefreshSubscribe(false);
            Toggle(false);
        }
        
        private void Toggle(bool value)
        {
            view.canvas.enabled = value;
            view.listBuilder.IsActive = value;
        }

        /// <summary>
        /// Replays the ORed flags once and then resets them. For example, three hide events and one
        /// selection event while hidden become a single redraw with the selection refresh included.
        /// </summary>
        private void ApplyAccumalatedChanges()
        {
            ApplyChanges(accumulatedChanges.any, accumulatedChanges.selectionChange);
            accumulatedChanges.Clear();
        }

        /// <summary>
        /// Both handler variants are always removed first, so each event ends up with exactly one
        /// of them attached, however often this is called. The clash observer is attached only in
        /// apply mode.
        /// </summary>
        private void RefreshSubscribe(bool applyImmedeately)
        {
            GlobalObservers.hasClashOperationObserver.OnChanged -= HandleClashOperationChanged;
            if (applyImmedeately)
            {
                GlobalObservers.hasClashOperationObserver.OnChanged += HandleClashOperationChanged;
            }

            SceneBuilder.OnChangedVisualState -= HandleChangedVisualState_Apply;
            SceneBuilder.OnChangedVisualState -= HandleChangedVisualState_Accumulate;

            if (applyImmedeately)
            {
                SceneBuilder.OnChangedVisualState += HandleChangedVisualState_Apply;
            }
            else
            {
                SceneBuilder.OnChangedVisualState += HandleChangedVisualState_Accumulate;
            }
        }

        private void HandleClashOperationChanged(bool val)
        {
            RefreshContextMenuButton();
        }

        /// <summary>
        /// Forwards the name change to each node yielded by the root's children-heads enumeration,
        /// so those nodes can refresh their labels.
        /// </summary>
        void HandleChangedAliasEvvirelName()
        {
            foreach (ObjectsTreeNodeRegular sub in root.GetRecursiveEnumerationChildrenHeads())
            {
                sub.HandleChangedAliasEvvirelName();
            }
        }

        protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData)
        {
            // While the find panel has focus, keys belong to its text field, so no tree navigation
            // hotkeys are processed.
            if (view.findPanel.IsFocused()) return;

            arrowsHotkeys.Consume(inputData);

            Strategy.Consume(inputData, triggers);
        }

        protected override void FillWindowSpecificHotkeys(Input2Log log)
        {
        }

        /// <summary>
        /// Up and down arrows go through a dedicated consumer. Every other key binding is a
        /// TriggerData entry consumed by Strategy in ConsumeWindowSpecificHotkeys.
        /// </summary>
        private void InitHotkeys()
        {
            arrowsHotkeys = new UpDownArrowsConsumer();
            arrowsHotkeys.HandleArrow += HotKeys_VerticalArrowsPressHandler;

            triggers = new List<TriggerData>();
            triggers.Add(new TriggerData("Open Node", HandlerRightArrow, new HotKeyConfig(KeyCode.RightArrow, HotkeyOptions.ArrowLike)));
            triggers.Add(new TriggerData("Close node/Select parent node", HandlerLeftArrow, new HotKeyConfig(KeyCode.LeftArrow, HotkeyOptions.ArrowLike)));
            triggers.AddRange(PageUpPageDownHelper.GetPageUpDownTriggerDatas(PageUpDownHandler));
            triggers.Add(new TriggerData("Home", KeyHomeHandler, KeyCode.Home));
            triggers.Add(new TriggerData("End", KeyEndHandler, KeyCode.End));
            triggers.Add(new TriggerData("Select all top head", KeyCtrlAHandler, new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)));
        }

        /// <summary>
        /// Replaces the selection with every top-level entity of the model. The model's own
        /// children of the empty id are used, not the loaded nodes, so top-level entities are
        /// selected even when their rows are not created. The collector stays alive until all
        /// SetIsSelected calls are done.
        /// </summary>
        private void KeyCtrlAHandler()
        {
            using (SceneBuilder.CollectChangedVisualState collector = new SceneBuilder.CollectChangedVisualState(false))
            {
                UnselectAll(collector);
                foreach (var sub in model?.GetChildren(ralveto.Project.Props5.EntityID.Empty) ?? Enumerable.Empty<ralveto.Project.Props5.EntityID>())
                {
                    model?.SetIsSelected(sub, true);
                }
            }
        }

        private void PageUpDownHandler(bool down)
        {
            PageUpPageDownHelper.ScrollToNextPage(down, view.listBuilder.scrollMiddle);
        }

        /// <summary>
        /// Uses the full content height as the top offset, which moves the view to the end of the
        /// list.
        /// </summary>
        private void KeyEndHandler()
        {
            view.listBuilder.scrollMiddle.SetTopOffset(view.listBuilder.scrollMiddle.content.rect.height);
        }

        private void KeyHomeHandler()
        {
            view.listBuilder.scrollMiddle.SetTopOffset(0f);
        }

        /// <summary>
        /// On a collapsed folder this expands it. A top-level folder with exactly one child also
        /// opens that child, saving one key press for single-wrapper hierarchies. On a leaf or an
        /// already expanded folder, the pivot moves instead to the next folder below it.
        /// </summary>
        private void HandlerRightArrow()
        {
            if (pivotNode != null && pivotNode.IsFolder && !pivotNode.IsExpandedFolder)
            {
                ExpandNodeByUser(pivotNode);
                
                if(pivotNode.level == 0 && pivotNode.children != null && pivotNode.children.Count == 1){
                    ExpandNodeByUser(pivotNode.children[0]);
                }
            }
            else if(pivotNode != null)
            {
                SelectNextPresenterWithChilds(pivotNode);
            }
        }

        /// <summary>
        /// Walks the flattened visible order of rows and picks the first folder after the target.
        /// If nothing follows, the selection and pivot stay unchanged.
        /// </summary>
        private void SelectNextPresenterWithChilds(ObjectsTreeNodeRegular target)
        {
            var all = root.GetRecursiveEnumerationAllReqularWithoutSelf();
            bool foundTarget = false;
            ObjectsTreeNodeRegular nextWithChilds = null;
            foreach (ObjectsTreeNodeRegular presenter in all)
            {
                if(presenter == target) foundTarget = true;
                else if(foundTarget && presenter.IsFolder){
                    nextWithChilds = presenter;
                    break;
                }
            }

            if(nextWithChilds != null) {
                SetAsSingleselectedAndSetAsPivot(nextWithChilds);
            }
        }

        /// <summary>
        /// Collapses an expanded folder. Otherwise it selects the parent, but it never climbs to
        /// the hidden root, so a top-level row stays put.
        /// </summary>
        private void HandlerLeftArrow()
        {
            if (pivotNode != null)
            {
                if (pivotNode.IsFolder && pivotNode.IsExpandedFolder)
                {
                    CollapseNode(pivotNode);
                }
                else if (pivotNode.parent != null && pivotNode.parent != root)
                {
                    SetAsSingleselectedAndSetAsPivot(pivotNode.parent);
                }
            }
        }

        /// <summary>
        /// The pivot is assigned before selecting, so that the selected row and the keyboard anchor
        /// match. The scroll brings the row just inside the nearest edge of the viewport.
        /// </summary>
        private void SetAsSingleselectedAndSetAsPivot(ObjectsTreeNodeRegular node)
        {
            using (SceneBuilder.CollectChangedVisualState collector = new SceneBuilder.CollectChangedVisualState(false))
            {
                pivotNode = node;
                UnselectAll(collector);
                ToggleSelection(collector, pivotNode, true, true); // horizontal select
                view.listBuilder.ScrollTo(pivotNode, ObjectsTree_ListBuilderV50.FocusOptions.ELEMENT_TO_THE_CLOSEST_EDGE);
            }
        }

        /// <summary>
        /// Moves the pivot one row in the flattened visible order, clamped at both ends. Example:
        /// pivot at index 5 with the down arrow gives 6, and at the last index it stays there. With
        /// no pivot it starts from row 0. The new pivot becomes the only selected entity.
        /// </summary>
        private void HotKeys_VerticalArrowsPressHandler(bool down, IReusableData inputData)
        {
            int currentIndex = 0;
            var all = root.GetRecursiveEnumerationAllReqularWithoutSelf();
            if (pivotNode != null)
            {
                currentIndex = GetIndexIn(pivotNode, all);
                currentIndex = currentIndex + (down ? 1 : -1);
                currentIndex = Mathf.Clamp(currentIndex, 0, all.Count() - 1);
            }

            // When there is no pivot, the index stays 0 and the first visible row is taken.
            pivotNode = all.ElementAt(currentIndex);
            using (SceneBuilder.CollectChangedVisualState collector = new SceneBuilder.CollectChangedVisualState(false))
            {
                UnselectAll(collector);
                ToggleSelection(collector, pivotNode, true, true); // vertical select
                view.listBuilder.ScrollToIndex(currentIndex, ObjectsTree_ListBuilderV50.FocusOptions.ELEMENT_TO_THE_CLOSEST_EDGE);
            }
        }

        public override IGestureHandler TryGetGestureBlockerHandler()
        {
            return view.guiBlockers;
        }

        /// <summary>
        /// Ignored unless the window is visible and active. Auto-expanded folders off the given
        /// path are collapsed first, so the tree doesn't keep growing with every pick made in the
        /// scene.
        /// </summary>
        public void HandleUserSelectedElementInScene(List<ralveto.Project.Props5.EntityID> path)
        {
            if (state != WindowState.VISIBLE_ACTIVE)
            {
                return;
            }
            CollapseAutoExpandedExceptFor(path);
            // Expands down to the parent of the last element. The scroll then targets that last
            // element, if its row was created, and plays its highlight animation.
            var node = ExpandPath(path, false, false);
            ScrollToChildOrSelfInPath(path, node, true);
        }

        /// <summary>
        /// Every selection path is expanded after all auto-expansions are cleared. The first path
        /// is expanded once more, only to get its deepest expanded node to scroll to. No animation
        /// is played here, unlike the single-entity methods.
        /// </summary>
        public void ExpandToCurrentSelection()
        {
            if (state != WindowState.VISIBLE_ACTIVE)
            {
                return;
            }

            CollapseAutoExpandedExceptFor(null);
            var paths = currentSelectionPathsCalculator.GetPathsToExpandFromCurrentSelection();
            foreach (var path in paths)
            {
                ExpandPath(path, false, false);
            }
            if (paths.Any())
            {
                var pathToScroll = paths.First();
                var node = ExpandPath(pathToScroll, false, false);
                ScrollToChildOrSelfInPath(pathToScroll, node, false);
            }
        }

        /// <summary>
        /// Logs an error and does nothing when no scene model exists, since the path to the entity
        /// cannot be computed.
        /// </summary>
        public void ExpandPathToEntityAndAnimate(ralveto.Project.Props5.EntityID entity)
        {
            if (state != WindowState.VISIBLE_ACTIVE)
            {
                return;
            }
            if(model == null)
            {
                Debug.LogError("Exception: called ExpandPathToEntity when no scene loaded");
                return;
            }

            CollapseAutoExpandedExceptFor(null);
            var path = model.GetPath(entity);
            var node = ExpandPath(path, false, false);
            ScrollToChildOrSelfInPath(path, node, true);
        }

        
        /// <summary>
        /// Options for the right-click menu. The list is cleared and refilled by RefreshContextMenu
        /// each time the menu opens.
        /// </summary>
        private readonly List<DropdownOptions> contextMenuOptions = new();
        /// <summary>
        /// Predicates for the menu sections. The integer fields below hold each predicate's
        /// position in this list, so they must keep matching the order of the Add calls in
        /// InitContextMenu.
        /// </summary>
        private readonly List<Func<bool>> contextMenuCheckOptions = new();
        private int HAS_SELECTED;
        private int IS_PC;
        private int HAS_CLASH;
        private int CAN_EDIT_TRANSFORM;
        private int CAN_EDIT_CUSTOM_PROPS;

        /// <summary>
        /// The reset dropdown gets four fixed options, each of which runs a scene-wide visual
        /// operation through ContextMenu_SelectedVisual. Then the five predicates are registered,
        /// and each index field is set right after its Add.
        /// </summary>
        private void InitContextMenu()
        {
            

            List<DropdownOptions> options = new List<DropdownOptions>();
            options.Add(new DropdownOptions(UserText.UnhideAll, null, null, () => ContextMenu_SelectedVisual(SceneBuilder.VisualOperationEnum.UnhideAll), 0, true, "", ""));
            options.Add(new DropdownOptions(UserText.ResetTransparencyAll, null, null, () => ContextMenu_SelectedVisual(SceneBuilder.VisualOperationEnum.ResetAllTransparency), 0, true, "", ""));
            options.Add(new DropdownOptions(UserText.ResetColorsAll, null, null, () => ContextMenu_SelectedVisual(SceneBuilder.VisualOperationEnum.ResetAllColor), 0, true, "", ""));
            options.Add(new DropdownOptions(UserText.ResetRequireAll, null, null, () => ContextMenu_SelectedVisual(SceneBuilder.VisualOperationEnum.UnrequireAll), 0, true, "", ""));
            view.resetMenu.SetOptions(options);

            contextMenuCheckOptions.Add(() => SceneBuilder.Instance?.TreeModel.CountSelected > 0);
            HAS_SELECTED = 0;
            contextMenuCheckOptions.Add(() => GlobalObservers.IsPC_Standalone.Value);
            IS_PC = 1;
            contextMenuCheckOptions.Add(() => LSingleton<ClashOperation>.Instance.Exists);
            HAS_CLASH = 2;
            // True only when both project operations are enabled and exactly one top-level root is
            // selected or contains a selection. Example: roots A and B, with a selection under
            // each, count 2 and give false.
            contextMenuCheckOptions.Add(() =>
            {
                if (LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.EDIT_TRANSFORM) && LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.EDIT_SETTINGS))
                {
                    var roots = SceneBuilder.Instance?.TreeModel.GetChildren(ralveto.Project.Props5.EntityID.Empty);
                    if (roots != null)
                    {
                        int cnt = 0;
                        foreach (var sub in roots)
                        {
                            if (SceneBuilder.Instance.TreeModel.GetIsSelected(sub) || SceneBuilder.Instance.TreeModel.GetIsAnyChildsSelected(sub))
                            {
                                ++cnt;
                            }
                        }
                        return cnt == 1;
                    }
                }
                return false;
            });
            CAN_EDIT_TRANSFORM = 3;
            contextMenuCheckOptions.Add(() => GlobalObservers.isAssignOrManageObjectPropertiesEnabled.Value && SceneBuilder.Instance?.TreeModel.CountSelected > 0);
            CAN_EDIT_CUSTOM_PROPS = 4;
        }

        private void RefreshContextMenuButton()
        {
            view.ContextMenuBtn.interactable = DetermineContextMenuInteractable();
        }

        /// <summary>
        /// The button is enabled if any single predicate holds. The right-click on empty space uses
        /// the same rule to decide whether to open the menu at all.
        /// </summary>
        private bool DetermineContextMenuInteractable()
        {
            foreach (var check in contextMenuCheckOptions)
            {
                if (check.Invoke())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each predicate is evaluated once, and then options are appended section by section.
        /// topIndex goes up by one between sections, so every section carries its own index value
        /// even when it adds nothing.
        /// </summary>
        private void RefreshContextMenu()
        {
            contextMenuOptions.Clear();
            bool has_selected = contextMenuCheckOptions[HAS_SELECTED].Invoke();
            bool is_pc = contextMenuCheckOptions[IS_PC].Invoke();
            bool has_clash = contextMenuCheckOptions[HAS_CLASH].Invoke();
            bool can_can_edit_transform = contextMenuCheckOptions[CAN_EDIT_TRANSFORM].Invoke();
            bool can_can_edit_custom_props = contextMenuCheckOptions[CAN_EDIT_CUSTOM_PROPS].Invoke();

            int topIndex = 0;
            if (has_selected)
            {
                // The visual-operation section starts at the current index and returns the index
                // to continue from. Without a selection this section is left out.
                topIndex = LSingleton<AppearanceProfilerFilterData>.Instance.BuildVisualOptionsList(contextMenuOptions, ContextMenu_SelectedVisual, topIndex);
            }
            ++topIndex;
            if (has_selected)
            {
                contextMenuOptions.Add(new DropdownOptions(UserText.FocusOnObjects, null, null, ContextMenu_OnFocus, topIndex));
                contextMenuOptions.Add(new DropdownOptions(UserText.FocusAndIsolateInTransparency, null, null, ContextMenu_OnFocusAndIsolateInTransparency, topIndex));
            }
            if (is_pc)
            {
                // The switchback option is offered only on the standalone PC build, and shows its
                // hotkey text next to the caption.
                string hk = Input2.GetSwitchbackHotKeyString();
                contextMenuOptions.Add(new DropdownOptions(SwitchbackHelper.GetSwitchbackCaption(), null, null, () => SwitchbackHelper.SwitchbackCurrentViewOrMessage(StatActionType.QUICK_FILTER_SWITCHBACK), topIndex, true, hk));
            }
            ++topIndex;
            if (has_selected)
            {
                contextMenuOptions.Add(new DropdownOptions(UserText.LoadLinks, null, null, ContextMenu_LoadLinksByCurrentSelection, topIndex));
                contextMenuOptions.Add(new DropdownOptions(UserText.UnloadLinks, null, null, ContextMenu_UnloadLinksByCurrentSelection, topIndex));
                contextMenuOptions.Add(new DropdownOptions(UserText.UnloadOtherLinks, null, null, ContextMenu_UnloadAllLinksExceptCurrentSelection, topIndex));
            }
            ++topIndex;
            if (has_clash)
            {
                contextMenuOptions.Add(new DropdownOptions(UserText.SelectClashes, null, null, ContextMenu_SelectClashes, topIndex));
            }
            ++topIndex;
            if (can_can_edit_custom_props)
            {
                contextMenuOptions.Add(new DropdownOptions(UserText.Properties_AddCustomProperty, null, null, CMAddCustomProperty, topIndex));
            }
            ++topIndex;
            if (can_can_edit_transform)
            {
                contextMenuOptions.Add(new DropdownOptions(UserText.SceneTransform, null, null, OpenSceneTransformWindow, topIndex));
            }

            view.contextMenu.SetOptions(contextMenuOptions);
        }

        private void CMAddCustomProperty()
        {
            Statistics.AddStat(StatActionType.NAVIGATION_PANEL_ADD_CUSTOM_PROPERTY);
            HelperV5.AddCustomPropertyToSelectedEntities();
        }

        private void ContextMenu_UnloadAllLinksExceptCurrentSelection()
        {
            Statistics.AddStat(StatActionType.CONTEXT_MENU_UNLOAD_OTHER_LINKS);
            HelperV5.UnloadAllLinksExceptCurrentSelection();
        }

        private void ContextMenu_UnloadLinksByCurrentSelection()
        {
            Statistics.AddStat(StatActionType.CONTEXT_MENU_DELETE_HIERARCHY);
            HelperV5.UnloadLinksByCurrentSelection();
        }

        private void ContextMenu_LoadLinksByCurrentSelection()
        {
            Statistics.AddStat(StatActionType.CONTEXT_MENU_GENERATE_HIERARCHY);
            HelperV5.LoadLinksByCurrentSelection();
        }

        private async void ContextMenu_SelectClashes()
        {
            await LSingleton<ClashOperation>.Instance.SelectClashesAndExpandToSelectionAsync();
        }

        /// <summary>
        /// Opens the transform window for the first top-level root, in model order, that is
        /// selected or contains a selection. The menu offers this entry only when exactly one such
        /// root exists.
        /// </summary>
        private void OpenSceneTransformWindow()
        {
            var roots = SceneBuilder.Instance?.TreeModel.GetChildren(ralveto.Project.Props5.EntityID.Empty);
            if (roots == null)
            {
                Debug.LogError("Can't get roots");
                return;
            }

            foreach (var sub in roots)
            {
                if (SceneBuilder.Instance.TreeModel.GetIsSelected(sub) || SceneBuilder.Instance.TreeModel.GetIsAnyChildsSelected(sub))
                {
                    LSingleton<TransformController>.Instance.OpenWithEntity(sub);
                    return;
                }
            }
        }

        /// <summary>
        /// Besides redrawing, this re-evaluates the context menu button on selection changes,
        /// because two of its predicates depend on the selection count.
        /// </summary>
        private void HandleChangedVisualState_Apply(SceneBuilder.ChangedVisualState stateChange)
        {
            HandleChangedVisualState(stateChange, true);
            if(stateChange.Selection)
            {
                RefreshContextMenuButton();
            }
        }

        private void HandleChangedVisualState_Accumulate(SceneBuilder.ChangedVisualState stateChange)
        {
            HandleChangedVisualState(stateChange, false);
        }

        /// <summary>
        /// Only hidden, require and selection flags count as changes. Any other flag in the event
        /// leaves both values false, so nothing is redrawn.
        /// </summary>
        private void HandleChangedVisualState(SceneBuilder.ChangedVisualState stateChange, bool applyImmedeately)
        {
            bool anyChanges = false, selectionChange = false;
            if (stateChange.Hidden || stateChange.Require|| stateChange.Selection)
            {
                anyChanges = true;
                selectionChange = stateChange.Selection;
            }

            if (applyImmedeately)
            {
                ApplyChanges(anyChanges, selectionChange);
            }
            else
            {
                AccumulateChanges(anyChanges, selectionChange);
            }
        }

        void AccumulateChanges(bool anyChanges, bool selectionChanged)
        {
            accumulatedChanges.any |= anyChanges;
            accumulatedChanges.selectionChange |= selectionChanged;
        }

        /// <summary>
        /// A selection change also marks the selection line dirty and recounts every node's info
        /// and loader nodes, since their selected-child counts depend on the selection. Any counted
        /// change redraws all rows and their selection borders.
        /// </summary>
        void ApplyChanges(bool anyChanges, bool selectionChange)
        {
            if (anyChanges)
            {
                if (selectionChange)
                {
                    view.listBuilder.SetSelectionLineDirty();
                    RefreshIntermediateNodes();
                }
                RefreshAllViews();
            }
        }

        //==================================================

        void SubscribeToView()
        {
            view.scrollAreaButton.onClick.AddListener(HandleScrollAreaClick);
            view.scrollRightClickArea.onRightClick += HandleScrollAreaRightClick;
            view.showAllButton.onClick.AddListener(ShowAll);
            view.ContextMenuBtn.BeforeOpening += BeforeOpeningContextMenuOnBtnClick;
        }
        
        private void BeforeOpeningContextMenuOnBtnClick()
        {
            RefreshContextMenu();
        }

        /// <summary>
        /// Walks every regular node in flattened order, including collapsed ones.
        /// </summary>
        private void RefreshIntermediateNodes()
        {
            foreach(ObjectsTreeNodeRegular node in root.GetRecursiveEnumerationAllReqularWithoutSelf())
            {
                node.RefreshIntermediateNodes();
            }
        }

        void HandleSceneLoaded()
        {
            Rebuild();
        }

        /// <summary>
        /// A rebuild drops all nodes, so the ids of the expanded folders are recorded first and
        /// re-expanded afterwards. The layout stays roughly the same when links are loaded or
        /// unloaded.
        /// </summary>
        void HandleLoadedLinksChanged()
        {
            var expandedIds = GetExpandedFolersSet();
            Rebuild();
            ExpandNodesBySet(expandedIds);
        }
        
        private HashSet<ralveto.Project.Props5.EntityID> GetExpandedFolersSet()
        {
            HashSet<ralveto.Project.Props5.EntityID> expandedIds= new HashSet<ralveto.Project.Props5.EntityID>();
            // The root id is included, although the re-expansion starts below the root, which
            // Rebuild already expands.
            expandedIds.Add(root.entityId);
            foreach(ObjectsTreeNodeRegular node in root.GetRecursiveEnumerationAllExpandedFolders()){
                expandedIds.Add(node.entityId);
            }
            return expandedIds;
        }

        /// <summary>
        /// Re-expands breadth first, one tree level per pass. It descends only into children whose
        /// ids were expanded before. A child opened only down to its loader has no children list,
        /// so the descent stops there. Every node reopened here is marked as expanded by the user.
        /// </summary>
        private void ExpandNodesBySet(HashSet<ralveto.Project.Props5.EntityID> expandedIds)
        {
            List<ObjectsTreeNodeRegular> recursiveCurrent = new List<ObjectsTreeNodeRegular> { root };
            List<ObjectsTreeNodeRegular> recursiveNext = new List<ObjectsTreeNodeRegular>();

            int levelsLeftToExpand = 15; //guard from loops

            int recursionCount = 0;

            while (recursiveCurrent.Any())
            {
                foreach (var tested in recursiveCurrent)
                {
                    if (tested.children == null)
                    {
                        continue;
                    }

                    foreach (var child in tested.children)
                    {
                        if (child.IsFolder && expandedIds.Contains(child.entityId))
                        {
                            ExpandNodeByUserClick(child);
                            recursiveNext.Add(child);
                        }
                    }
                }

                // The lists are swapped rather than reallocated. The old current list is cleared
                // and reused as the next one.
                var tmp = recursiveCurrent;
                recursiveCurrent = recursiveNext;
                recursiveNext = tmp;
                recursiveNext.Clear();

                // Example: a hierarchy with 15 levels of expanded folders hits the limit after the
                // 15th pass. It logs and stops, and leaves deeper levels collapsed.
                ++recursionCount;
                if(recursionCount >= levelsLeftToExpand)
                {
                    Debug.LogError("ExpandNodesBySet Exception: possible recursion");
                    return;
                }
            }
        }

        /// <summary>
        /// Both scene close and project unload tear down all nodes and release the selection path
        /// cache. No rebuild follows until a scene loads again.
        /// </summary>
        void HandleSceneClosed()
        {
            currentSelectionPathsCalculator.ReleaseMemory();
            Clear();
        }

        void HandleProjectUnloading(ralveto.Project arg1, bool arg2)
        {
            currentSelectionPathsCalculator.ReleaseMemory();
            Clear();
        }

        /// <summary>
        /// With no model, this leaves an empty tree. Either way, the pivot is cleared, because its
        /// node no longer exists after Clear.
        /// </summary>
        void Rebuild()
        {
            Clear();

            var roots = model;
            if (roots != null)
            {
                // Nodes and many methods here read the model through this static field, so it has
                // to be set before any node is created.
                ObjectsTreeNode.model = roots;
                RebuildRootNode();
            }

            pivotNode = null;
            SetViewDirty();
            view.listBuilder.SetSelectionLineDirty();
        }

        /// <summary>
        /// The root is collapsed and its subtree released before the static model is nulled, since
        /// releasing the nodes may still read from it.
        /// </summary>
        void Clear()
        {
            root.Collapse();
            root.ReleaseAndRemoveRecursive();
            ObjectsTreeNode.model = null;
            SetViewDirty();
        }

        /// <summary>
        /// The root always receives all top-level children, with no loader, and counts as expanded
        /// by the user. It is therefore never auto-collapsed.
        /// </summary>
        void RebuildRootNode()
        {
            RecreateAllChildrenAndRemoveLoader(root);
            root.SetExpandByUser();
        }

        /// <summary>
        /// Loader button handlers: show all replaces the partial list with every child, and show
        /// few recreates the short list. Both count as user expansion of the loader's parent.
        /// </summary>
        void ChildrenLoader_OnShowAll(ObjectsTreeLoaderChildrenNode loaderNode)
        {
            Statistics.AddStat(StatActionType.NAVIGATION_PANEL_SHOW_ALL);
            ExpandNode_LoadAllChildren(loaderNode.parent, true);
        }

        private void LoaderNode_OnShowFew(ObjectsTreeLoaderChildrenNode loaderNode)
        {
            Statistics.AddStat(StatActionType.NAVIGATION_PANEL_SHOW_FEW);
            ExpandNode_Partial(loaderNode.parent, true, true);
        }

        /// <summary>
        /// Right-clicking an unselected row makes it the only selection. Right-clicking a row that
        /// is already selected keeps a multi-selection intact, so the menu acts on all of it. The
        /// pivot is left unchanged.
        /// </summary>
        void ObjectsTreeNodeRegular.IListener.Node_OnAreaRightClick(ObjectsTreeNodeRegular node)
        {
            CallOnInteracted();

            if (!node.IsSelected)
            {
                using var collector = new SceneBuilder.CollectChangedVisualState(false);
                UnselectAll(collector);
                ToggleSelection(collector, node, true, true);
            }
            // Marks this node and its parents as expanded by the user, so a later
            // CollapseAutoExpandedExceptFor keeps the row the user interacted with.
            node.ReplaceExpandAutoWithUserForThisAndParents();

            RefreshContextMenu();

            view.contextMenu.OpenByMouse();
        }
        
        private void HandleScrollAreaClick()
        {
            using var collector = new SceneBuilder.CollectChangedVisualState(false);
            UnselectAll(collector);
        }

        /// <summary>
        /// Clicking empty space clears the selection first. The menu opens only if some predicate
        /// still holds, such as the PC build or an existing clash operation.
        /// </summary>
        private void HandleScrollAreaRightClick()
        {
            CallOnInteracted();
            
            using (SceneBuilder.CollectChangedVisualState collector = new SceneBuilder.CollectChangedVisualState(false))
            {
                UnselectAll(collector);
            }

            if (DetermineContextMenuInteractable())
            {
                RefreshContextMenu();
                view.contextMenu.OpenByMouse();
            }
        }

        /// <summary>
        /// Ctrl+Shift adds a range to the existing selection. Ctrl toggles one row. Shift replaces
        /// the selection with a range. A plain click selects just this row. Range clicks keep the
        /// old pivot, so repeated shift-clicks extend from the same anchor.
        /// </summary>
        void ObjectsTreeNodeRegular.IListener.Node_OnAreaClick(ObjectsTreeNodeRegular node)
        {
            using var collector = new SceneBuilder.CollectChangedVisualState(false);
            CallOnInteracted();

            bool needsRepivot;
            if (InputHelper.IsAnyControlPressed)
            {
                if (InputHelper.IsAnyShiftPressed)
                {
                    SelectShiftToggle(collector, node);
                    // not setting it as a pivot
                    needsRepivot = false;
                }
                else // ctrl without shift
                {
                    // The three-argument overload selects an unselected row and records it as last
                    // interacted, or deselects a selected row without recording it.
                    ToggleSelection(collector, node, true);
                    needsRepivot = true;
                }
            }
            else if (InputHelper.IsAnyShiftPressed)
            {
                UnselectAll(collector);
                SelectShiftToggle(collector, node);
                // not setting it as a pivot
                needsRepivot = false;
            }
            else
            {
                UnselectAll(collector);
                // The four-argument form is called with true, true, so the row is selected and
                // recorded even if it was already selected.
                ToggleSelection(collector, node, true, true);
                needsRepivot = true;
            }
            node.ReplaceExpandAutoWithUserForThisAndParents();
            if (needsRepivot)
            {
                pivotNode = node;
            }
        }

        /// <summary>
        /// Selection is not changed here, because the preceding single click already set it. Focus
        /// and the properties request then act on that selection.
        /// </summary>
        void ObjectsTreeNodeRegular.IListener.Node_OnAreaDoubleClick(ObjectsTreeNodeRegular node)
        {
            CallOnInteracted();

            node.ReplaceExpandAutoWithUserForThisAndParents();

            pivotNode = node;
            
            HelperV5.FocusOnCurrentSelection();
            
            OnShowPropsRequested?.Invoke();
        }

        /// <summary>
        /// Collapsing a row that the list builder reports as its current folder scrolls it to the
        /// top and highlights it, so the user sees where the collapsed content was. Expanding a
        /// single-child top-level folder also opens that child, as the right arrow does.
        /// </summary>
        void ObjectsTreeNodeRegular.IListener.Node_OnToggleExpandClick(ObjectsTreeNodeRegular node)
        {
            CallOnInteracted();

            if (node.IsExpanded)
            {
                CollapseNode(node);
                if(view.listBuilder.IsCurrentFolder(node))
                {
                    view.listBuilder.ScrollTo(node, ObjectsTree_ListBuilderV50.FocusOptions.ELEMENT_TO_THE_TOP);
                    node.Animate();
                }
            }
            else
            {
                ExpandNodeByUser(node);
                if(node.level == 0 && node.children != null && node.children.Count == 1){
                    ExpandNodeByUser(node.children[0]);
                }
            }
            pivotNode = node;
        }
        
        /// <summary>
        /// ExpandNodeByUserClick acts only on a node that is not yet expanded. Promoting the node's
        /// ancestors to user priority protects this branch from auto-collapse.
        /// </summary>
        void ExpandNodeByUser(ObjectsTreeNodeRegular node)
        {
            ExpandNodeByUserClick(node);
            node.ReplaceExpandAutoWithUserForThisAndParents();
        }

        /// <summary>
        /// Scrolls to the path element right after the node when that child's row exists, otherwise
        /// to the node itself. Example: path [Empty, A, B, C] with node B finds B at index 2 and
        /// looks up C under B. If C was not among the created children, it scrolls to B.
        /// </summary>
        private void ScrollToChildOrSelfInPath(List<ralveto.Project.Props5.EntityID> path, ObjectsTreeNodeRegular node, bool animate)
        {
            if(node == null) return;
            ObjectsTreeNodeRegular nodeToScroll = node;
            var nodeInPathIndex = path.FindIndex(p => p.Equals(node.entityId));
            if (nodeInPathIndex >= 0)
            {
                var childIndex = nodeInPathIndex + 1;
                if (childIndex < path.Count)
                {
                    var childId = path[childIndex];
                    var child = FindChild(node, childId);
                    if (child != null)
                    {
                        nodeToScroll = child;
                    }
                }
            }
            else
            {
                Debug.LogError("ScrollToChildOrSelfInPath: Node not present in the path: "+node.NormeraName);
            }
            view.listBuilder.ScrollTo(nodeToScroll, ObjectsTree_ListBuilderV50.FocusOptions.CENTER_ON_ELEMENT);
            if (animate)
            {
                nodeToScroll.Animate();
            }
        }

        /// <summary>
        /// The path is copied because matched ids are removed from it during the walk. Each id then
        /// protects at most one expanded folder, and the caller's list stays intact. A null or
        /// empty path protects nothing, so every auto-expanded folder collapses.
        /// </summary>
        private void CollapseAutoExpandedExceptFor(List<ralveto.Project.Props5.EntityID> path)
        {
            List<ralveto.Project.Props5.EntityID> pathLightCopy = path == null || path.Count == 0 ? null : new List<ralveto.Project.Props5.EntityID>(path);
            CollapseAutoExpandedRecursive(root, ref pathLightCopy);
        }
        
        /// <summary>
        /// Only expanded folders are examined. An auto-expanded folder off the path is collapsed
        /// without visiting its subtree. A folder on the path, or one expanded by the user, is kept
        /// and its children are searched, so auto-expansions nested inside user-expanded folders
        /// still collapse.
        /// </summary>
        private void CollapseAutoExpandedRecursive(ObjectsTreeNodeRegular node, ref List<ralveto.Project.Props5.EntityID> excludePathCopy)
        {
            if (node.IsExpandedFolder)
            {
                bool foundInExcludePath = false;
                if (excludePathCopy != null)
                {
                    var index = excludePathCopy.FindIndex(p => p.Equals(node.entityId));
                    if (index >= 0)
                    {
                        foundInExcludePath = true;
                        excludePathCopy.RemoveAt(index);
                    }
                }
                if (!foundInExcludePath && node.expandPriority == ObjectsTreeNodeRegular.ExpandPriority.AUTO)
                {
                    CollapseNode(node);
                    return;
                }
                else
                {
                    if (node.children != null)
                    {
                        for (int i = 0; i < node.children.Count; i++)
                        {
                            var child = node.children[i];
                            CollapseAutoExpandedRecursive(child, ref excludePathCopy);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns last expanded node. (complex architecture leads to stupid algorithm, sorry about that)
        /// </summary>
        private ObjectsTreeNodeRegular ExpandPath(List<ralveto.Project.Props5.EntityID> path, bool expandLastElement, bool byUser)
        {
            // root node is added to the path locally, if it's missing in the path then entityId == Empty
            var current = root;
            // Example: path [Empty, A, B, C] with expandLastElement false gives count 2. Empty is
            // skipped, A is found under the root, and B under A after expanding A. After the loop,
            // B itself is expanded, so C can appear among its children, and B is returned.
            ObjectsTreeNodeRegular currentExpanded = null;
            int count = expandLastElement ? path.Count - 1 : path.Count - 2;
            for(int i = 0;  i <= count; i++)
            {
                var pathElement = path[i];
                if (pathElement.IsEmpty)
                {
                    continue;
                }

                if (current == null)
                {
                    Debug.LogError("Exception: current node is null");
                    break;
                }

                if (current.IsFolder == false)
                {
                    Debug.LogError("could not find child in " + current.NormeraName + " because it is not a folder");
                    break;
                }

                // Expands the current node only when the model confirms the next id is its child.
                // An id that is not a child, or a child left out by a partial expansion, ends the
                // walk early at the current node.
                var (next, hasChild) = ExpandNodeIfHasChildInside(current, pathElement, byUser);
                if (current.IsExpanded)
                {
                    currentExpanded = current;
                }
                if (next == null)
                {
                    break;
                }

                current = next;
            }

            // The last node reached is also expanded, making the next path element visible when it
            // is among the created children. A partial expansion prefers children that are
            // selected or contain a selection, which path targets usually are.
            if (current != null)
            {
                if (ShouldLoadAllChldrenOnExpand(current))
                {
                    ExpandNode_LoadAllChildren(current, byUser);
                }
                else
                {
                    ExpandNode_Partial(current, byUser, true);
                }
                if (current.IsExpanded)
                {
                    currentExpanded = current;
                }
            }
            return currentExpanded;
        }

        /// <summary>
        /// Returns found child(or null), and if this node has the child.
        /// </summary>
        private (ObjectsTreeNodeRegular child, bool hasChild) ExpandNodeIfHasChildInside(ObjectsTreeNodeRegular node, ralveto.Project.Props5.EntityID childId, bool byUser)
        {
            // Already created children are checked first, so an expanded node is not rebuilt just
            // to locate an id.
            if (node.children != null)
            {
                var child = FindChild(node, childId);
                if (child != null)
                {
                    return (child, true);
                }
            }

            // Returns (null, true) when the model has the child but the partial expansion did not
            // create its row, and (null, false) when the id is not a child at all. In the second
            // case the node is left unexpanded.
            var hasChild = HasChildInModel(node, childId);
            if (hasChild)
            {
                if (ShouldLoadAllChldrenOnExpand(node))
                {
                    ExpandNode_LoadAllChildren(node, byUser);
                }
                else
                {
                    ExpandNode_Partial(node, byUser, true);
                }
                var child = FindChild(node, childId);
                if (child != null)
                {
                    return (child, hasChild);
                }
            }
            return (null, hasChild);
        }

        /// <summary>
        /// Scans the model's children lazily and stops at the first equal id. A null child list
        /// counts as no match.
        /// </summary>
        private bool HasChildInModel(ObjectsTreeNodeRegular node, ralveto.Project.Props5.EntityID id)
        {
            var modelChildren = ObjectsTreeNode.model.GetChildren(node.entityId);
            return modelChildren != null && modelChildren.Any(childId => childId.Equals(id));
        }
        
        private ObjectsTreeNodeRegular FindChild(ObjectsTreeNodeRegular node, ralveto.Project.Props5.EntityID id)
        {
            return node.children?.Find(t => t.entityId.Equals(id));
        }

        
        /// <summary>
        /// Only an unexpanded node (NOT) is changed. A small or shallow folder gets all children,
        /// and any other folder gets only its info and loader nodes, with no child rows. A node in
        /// any other content state is left as it is.
        /// </summary>
        private void ExpandNodeByUserClick(ObjectsTreeNodeRegular node)
        {
            bool expandByUser = true;
            switch (node.expandedContent)
            {
                // click on toggle always expands by requirement
                case ObjectsTreeNodeRegular.ExpandedContent.NOT:
                {
                    if (ShouldLoadAllChldrenOnExpand(node))
                    {
                        ExpandNode_LoadAllChildren(node, expandByUser);
                    }
                    else
                    {
                        ExpandNode_ToLoader(node, expandByUser);
                    }
                    break;
                }
                case ObjectsTreeNodeRegular.ExpandedContent.LOADER_ONLY:
                case ObjectsTreeNodeRegular.ExpandedContent.PARTIAL:
                case ObjectsTreeNodeRegular.ExpandedContent.ALL:
                {
                    break;
                }
                default:
                {
                    Debug.LogError($"ExpandNodeByUserClick unexpected state: {node.expandedContent}");
                    break;
                }
            }
        }

        /// <summary>
        /// Expands the node by creating reference on all node's children.
        /// </summary>
        private void ExpandNode_LoadAllChildren(ObjectsTreeNodeRegular node, bool expandByUser)
        {
            ExpandStrategy(node, ExpandNode_LoadAllChildren_Inner, expandByUser);
        }

        /// <summary>
        /// Children are recreated only when the node does not already hold all of them, so repeated
        /// calls on a fully expanded node change nothing and skip the view refresh.
        /// </summary>
        private bool ExpandNode_LoadAllChildren_Inner(ObjectsTreeNodeRegular node)
        {
            bool shouldRefreshModel = false;
            if (node.expandedContent != ObjectsTreeNodeRegular.ExpandedContent.ALL)
            {
                RecreateAllChildrenAndRemoveLoader(node);
                shouldRefreshModel = true;
            }
            return shouldRefreshModel;
        }

        /// <summary>
        /// Expands the node by creating references on few children and left loader on the node.
        /// </summary>
        private void ExpandNode_Partial(ObjectsTreeNodeRegular node, bool expandByUser, bool refreshChildren)
        {
            ExpandStrategy(node, x => ExpandNode_Partial_Inner(x, refreshChildren), expandByUser);
        }

        /// <summary>
        /// NOT and LOADER_ONLY always get the short list. PARTIAL is rebuilt only when
        /// refreshChildren is true, so the short list can be re-chosen after the selection changes.
        /// ALL is never reduced to a partial list.
        /// </summary>
        private bool ExpandNode_Partial_Inner(ObjectsTreeNodeRegular node, bool refreshChildren)
        {
            bool shouldRefreshModel = false;
            switch (node.expandedContent)
            {
                case ObjectsTreeNodeRegular.ExpandedContent.NOT:
                case ObjectsTreeNodeRegular.ExpandedContent.LOADER_ONLY:
                {
                    RecreateFewChildrenAndLoader(node);
                    shouldRefreshModel = true;
                    break;
                }
                case ObjectsTreeNodeRegular.ExpandedContent.PARTIAL:
                {
                    if (refreshChildren)
                    {
                        RecreateFewChildrenAndLoader(node);
                        shouldRefreshModel = true;
                    }
                    break;
                }
                case ObjectsTreeNodeRegular.ExpandedContent.ALL:
                {
                    break;
                }
                default:
                {
                    Debug.LogError($"unexpected state: {node.expandedContent}");
                    break;
                }
            }
            return shouldRefreshModel;
        }

        /// <summary>
        /// Expands the node to left loader button on the node.
        /// </summary>
        private void ExpandNode_ToLoader(ObjectsTreeNodeRegular node, bool expandByUser)
        {
            ExpandStrategy(node, x => ExpandNode_ToLoader_Inner(x), expandByUser);
        }

        /// <summary>
        /// Creates the info and loader nodes only for an unexpanded node. Any already expanded
        /// state is left untouched and needs no refresh.
        /// </summary>
        private bool ExpandNode_ToLoader_Inner(ObjectsTreeNodeRegular node)
        {
            bool shouldRefreshModel = false;
            switch (node.expandedContent)
            {
                case ObjectsTreeNodeRegular.ExpandedContent.NOT:
                {
                    CreateIntermediateNodesIfDontExist(node);
                    shouldRefreshModel = true;
                    break;
                }
                case ObjectsTreeNodeRegular.ExpandedContent.LOADER_ONLY:
                case ObjectsTreeNodeRegular.ExpandedContent.PARTIAL:
                case ObjectsTreeNodeRegular.ExpandedContent.ALL:
                {
                    break;
                }
                default:
                {
                    Debug.LogError($"unexpected state: {node.expandedContent}");
                    break;
                }
            }
            return shouldRefreshModel;
        }

        /// <summary>
        /// Expands by <paramref name="expand"/> parameter, then refreshes the view of the node, then refreshes the view of the hierarchy.
        /// </summary>
        private void ExpandStrategy(ObjectsTreeNodeRegular node, Func<ObjectsTreeNodeRegular, bool> expand, bool expandByUser)
        {
            var sw = new Stopwatch();
            sw.Start();
            if (!node.IsFolder)
            {
                Debug.LogError("trying to open a node that is not a folder: " + node.NormeraName);
                return;
            }
            var shouldRefreshModel = expand(node);
            ApplyExpandByUser(node, expandByUser);
            if (shouldRefreshModel)
            {
                AfterNodeExpandChande(node);
            }
            sw.Stop();
        }

        /// <summary>
        /// Releases all children nodes and children themselves. Creates lazy references on children entityids. Removes loader slot.
        /// </summary>
        private void RecreateAllChildrenAndRemoveLoader(ObjectsTreeNodeRegular parent)
        {
            // Existing child nodes and any loader are released first, so no node from an earlier
            // expansion survives next to the new ones.
            parent.ReleaseAndRemoveChildrenAndLoaderRecurcive();

            // ModelChildrenCount only sizes the list and guards the enumeration. Empty ids from
            // the model are skipped, so the final list can be shorter than this count.
            int dCnt = parent.ModelChildrenCount;
            var list = new List<ObjectsTreeNodeRegular>(dCnt);
            if (dCnt > 0)
            {
                foreach (var id in ObjectsTreeNode.model.GetChildren(parent.entityId))
                {
                    if (id.IsEmpty)
                    {
                        continue;
                    }
                    var node = CreateNode(parent, id);
                    list.Add(node);
                }
            }
            parent.SetChildren(list);
        }

        /// <summary>
        /// When the node contains a selection, up to four children that are selected or contain a
        /// selection are created, so the path to a selected object stays visible. Otherwise the
        /// first four children are used. The info and loader nodes are then created, or refreshed
        /// if they already exist.
        /// </summary>
        private void RecreateFewChildrenAndLoader(ObjectsTreeNodeRegular parent)
        {
            if (model == null)
            {
                return;
            }
            parent.ReleaseAndRemoveChildrenRecursive();
            var list = new List<ObjectsTreeNodeRegular>();
            if (model.GetIsAnyChildsSelected(parent.entityId))
            {
                var ids = ObjectsTreeNode.model.GetChildrenIsSelectedOrIsAnyChildsSelected(parent.entityId);
                AddFewChildren(parent, list, ids, FEW_CHILDREN_LIMIT);
            }
            else
            {
                var idsLazy = ObjectsTreeNode.model.GetChildren(parent.entityId);
                AddFewChildren(parent, list, idsLazy, FEW_CHILDREN_LIMIT);
            }

            parent.SetChildren(list);
            CreateIntermediateNodesIfDontExist(parent);
        }

        /// <summary>
        /// Empty ids are skipped and do not count toward the limit. Example: ids [a, Empty, b, c,
        /// d, e] with limit 4 yield a, b, c, d and return 4.
        /// </summary>
        private int AddFewChildren(ObjectsTreeNodeRegular parent, List<ObjectsTreeNodeRegular> children, IEnumerable<ralveto.Project.Props5.EntityID> ids, int limit = FEW_CHILDREN_LIMIT)
        {
            int count = 0;
            foreach (var id in ids)
            {
                // sometimes there are empty childs
                if (id.IsEmpty)
                {
                    continue;
                }
                var node = CreateNode(parent, id);
                children.Add(node);
                ++count;
                if (count >= limit)
                {
                    break;
                }
            }
            return count;
        }

        private int AddChildrenSelectedOnly(ObjectsTreeNodeRegular parent, List<ObjectsTreeNodeRegular> children, IEnumerable<ralveto.Project.Props5.EntityID> ids)
        {
            int count = 0;
            if (model != null)
            {
                foreach (var id in ids)
                {
                    // sometimes there are empty childs
                    if (id.IsEmpty || !model.GetIsSelected(id))
                    {
                        continue;
                    }
                    var node = CreateNode(parent, id);
                    children.Add(node);
                    ++count;
                    if (count >= FEW_CHILDREN_LIMIT)
                    {
                        break;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Each child is one level deeper than its parent, so top-level children of the root, at
        /// level -1, get level 0.
        /// </summary>
        private ObjectsTreeNodeRegular CreateNode(ObjectsTreeNodeRegular parent, ralveto.Project.Props5.EntityID childId)
        {
            return new ObjectsTreeNodeRegular(this, parent, childId, parent.level + 1);
        }

        /// <summary>
        /// Does nothing for a folder that is not expanded. Collapsing releases the whole subtree,
        /// so a later expansion creates fresh nodes from the model.
        /// </summary>
        private void CollapseNode(ObjectsTreeNodeRegular node)
        {
            if (node.IsExpandedFolder)
            {
                node.Collapse();
                node.ReleaseAndRemoveChildrenAndLoaderRecurcive();
                AfterNodeExpandChande(node);
            }
        }

        private void AfterNodeExpandChande(ObjectsTreeNodeRegular node)
        {
            node.RefreshView(); // not particulary need for Collapse
            SetViewDirty();
            view.listBuilder.SetSelectionLineDirty();
        }

        /// <summary>
        /// Created once per parent. The loader handlers capture the loader node, so Show all and
        /// Show few can reach its parent later. On later calls, only the displayed counts are
        /// refreshed.
        /// </summary>
        private void CreateIntermediateNodesIfDontExist(ObjectsTreeNodeRegular parent)
        {
            if (parent.loaderChildrenElement == null)
            {
                parent.GetDataForIntermediateNodes(out int known, out int targetSelectedChildCount, out bool loaderAllActive, out int loaderAllTotalCount);
                var infoNode = new ObjectsTreeInfoNode(known, targetSelectedChildCount, parent);
                var loaderNode = new ObjectsTreeLoaderChildrenNode(loaderAllActive, loaderAllTotalCount, parent);
                loaderNode.OnShowAll += () => ChildrenLoader_OnShowAll(loaderNode);
                loaderNode.OnShowFew += () => LoaderNode_OnShowFew(loaderNode);
                parent.SetIntermediateNodes(infoNode, loaderNode);
            }
            else
            {
                parent.RefreshIntermediateNodes();
            }
        }

        /// <summary>
        /// A checkbox click changes only this row, or a shift range, and never clears the other
        /// selected rows, unlike a plain area click.
        /// </summary>
        void ObjectsTreeNodeRegular.IListener.Node_OnCheckboxClick(ObjectsTreeNodeRegular node)
        {
            CallOnInteracted();

            using (SceneBuilder.CollectChangedVisualState collector = new SceneBuilder.CollectChangedVisualState(false))
            {
                if (InputHelper.IsAnyShiftPressed)
                {
                    SelectShiftToggle(collector, node);
                    // not setting it as a pivot
                }
                else
                {
                    ToggleSelection(collector, node, true);
                }
            }
            node.ReplaceExpandAutoWithUserForThisAndParents();
            pivotNode = node;
        }

        private void RefreshAllViews()
        {
            view.listBuilder.RefreshAllViews();
            view.listBuilder.RefreshAllViewsSelectionBorders();
        }

        /// <summary>
        /// The collector argument is not read here. The model is skipped silently when no scene is
        /// loaded.
        /// </summary>
        void UnselectAll(SceneBuilder.CollectChangedVisualState collector)
        {
            model?.UnSelectedAll();
        }

        /// <summary>
        /// Example: an unselected node with setLastInteracted true is selected and recorded as last
        /// interacted. A selected node is deselected, and its last-interacted record is left
        /// untouched, whatever the flag.
        /// </summary>
        void ToggleSelection(SceneBuilder.CollectChangedVisualState collector, ObjectsTreeNodeRegular node, bool setLastInteracted)
        {
            ToggleSelection(collector, node, !node.IsSelected & setLastInteracted, !node.IsSelected);
        }

        /// <summary>
        /// Reads ObjectsTreeNode.model directly, so it must only be called while a scene is loaded.
        /// </summary>
        void ToggleSelection(SceneBuilder.CollectChangedVisualState collector, ObjectsTreeNodeRegular node, bool setLastInteracted, bool select)
        {
            if (setLastInteracted)
            {
                ObjectsTreeNode.model.SetLastInteracted(node.entityId);
            }
            ObjectsTreeNode.model.SetIsSelected(node.entityId, select);
        }

        private void SetViewDirty()
        {
            view.listBuilder.SetDirty();
        }

        /// <summary>
        /// The range runs in the flattened visible order from the pivot, or from the first
        /// top-level row, to the clicked row. If the anchor is no longer visible, the first
        /// top-level row is used instead.
        /// </summary>
        private void SelectShiftToggle(SceneBuilder.CollectChangedVisualState collector, ObjectsTreeNodeRegular toDoc)
        {
            if (root.children == null || !root.children.Any())
            {
                Debug.LogError("unexpected error on shift click");
                return;
            }
            if (toDoc != null)
            {
                toDoc.ReplaceExpandAutoWithUserForThisAndParents();
            }

            var fromDoc = pivotNode ?? root.children[0];
            Func<IEnumerable<ObjectsTreeNodeRegular>> enumerator = () => root.GetRecursiveEnumerationAllReqularWithoutSelf();
            var indexFrom = GetIndexIn(fromDoc, enumerator());
            if (indexFrom < 0)
            {
                fromDoc = root.children[0];
                indexFrom = GetIndexIn(fromDoc, enumerator());
            }

            if (fromDoc == null || toDoc == null || indexFrom < 0)
            {
                Debug.LogError("unexpected error on shift click");
                return;
            }

            // The anchor's current state becomes the state applied to the whole range.
            var select = fromDoc.IsSelected;
            if (fromDoc == toDoc)
            {
                // if fromDoc == toDoc then just invert selection for this node
                ToggleSelection(collector, fromDoc, false);
            }
            else
            {
                // select all pending selection

                var indexTo = GetIndexIn(toDoc, enumerator());
                if (indexFrom < 0 || indexTo < 0)
                {
                    return;
                }

                // Example: anchor at row 7 and clicked row at row 3 give the range 3 to 7
                // inclusive, whichever direction the click went.
                var itemIndexMin = Mathf.Min(indexFrom, indexTo);
                var itemIndexMax = Mathf.Max(indexFrom, indexTo);

                // Stays true only if every row in the range already has the anchor's state. In
                // that case the range is inverted instead. Example: anchor selected, rows 3 to 7
                // all selected, so all become deselected. With one unselected row in the range,
                // all become selected.
                bool thereIsMixedSelection = true;
                {
                    int itemInd = -1;
                    foreach (var e in enumerator())
                    {
                        ++itemInd;
                        if (itemInd < itemIndexMin) continue;
                        if (itemInd > itemIndexMax) break;

                        if (e.IsSelected != select)
                        {
                            thereIsMixedSelection = false;
                            break;
                        }
                    }
                }

                if (thereIsMixedSelection)
                {
                    select = !select;
                }

                {
                    int itemInd = -1;
                    foreach (var e in enumerator())
                    {
                        ++itemInd;
                        if (itemInd < itemIndexMin) continue;
                        if (itemInd > itemIndexMax) break;

                        ToggleSelection(collector, e, false, select);
                    }
                }
            }

            // After a range operation, the model has no single last-interacted entity.
            ObjectsTreeNode.model.SetLastInteracted(null);
        }

        /// <summary>
        /// Matches by entity id, so a different node instance for the same entity is still found.
        /// Returns the zero-based position in enumeration order, or -1 when absent.
        /// </summary>
        public static int GetIndexIn(ObjectsTreeNodeRegular element, IEnumerable<ObjectsTreeNodeRegular> enumerable)
        {
            int index = -1;
            foreach (var queried in enumerable)
            {
                ++index;
                if (queried.entityId.Equals(element.entityId))
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Matches by reference, unlike the overload above, so only the very same node object is
        /// found.
        /// </summary>
        public static int GetIndexIn(ObjectsTreeNode element, IEnumerable<ObjectsTreeNode> enumerable)
        {
            int index = -1;
            foreach (ObjectsTreeNode queried in enumerable)
            {
                ++index;
                if (queried == element)
                {
                    return index;
                }
            }
            return -1;
        }


        void ContextMenu_OnFocus()
        {
            HelperV5.FocusOnCurrentSelection();
            Statistics.AddStat(StatActionType.CONTEXT_MENU_FOCUS);
        }

        /// <summary>
        /// The isolation is applied before focusing, so the camera frames the selection after the
        /// rest of the scene has turned transparent.
        /// </summary>
        void ContextMenu_OnFocusAndIsolateInTransparency()
        {
            Statistics.AddStat(StatActionType.CONTEXT_MENU_FOCUS_AND_ISOLATE_IN_TRANSPARENCY);
            DoVisualOP(SceneBuilder.VisualOpData.DefaultIsolateInTransparency());
            HelperV5.FocusOnCurrentSelection();
        }

        void ContextMenu_OnFocusAndIsolate()
        {
            Statistics.AddStat(StatActionType.CONTEXT_MENU_FOCUS_AND_ISOLATE);
            DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.Isolate));
            HelperV5.FocusOnCurrentSelection();
        }

        /// <summary>
        /// Color and Transparent need a value from the user, so they open a picker instead of
        /// applying at once. The statistic is recorded as soon as the menu entry is chosen,
        /// including when a picker is only opened.
        /// </summary>
        void ContextMenu_SelectedVisual(SceneBuilder.VisualOperationEnum op)
        {
            if(op == SceneBuilder.VisualOperationEnum.Color){
                ShowColorPopup();
            }else if(op == SceneBuilder.VisualOperationEnum.Transparent){
                OpenTransparencyPopup();
            }else if(op == SceneBuilder.VisualOperationEnum.IsolateInTransparency){
                DoVisualOP(SceneBuilder.VisualOpData.DefaultIsolateInTransparency());
            }else{
                DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(op));
            }
            Statistics.AddVisualOPStat(StatActionType.CONTEXT_MENU, op);
        }

        /// <summary>
        /// The transparency dropdown is anchored to the context menu entry that was just clicked,
        /// and to the mouse position when none is known.
        /// </summary>
        void OpenTransparencyPopup()
        {
            var popup = view.contextMenuTransparency;
            List<DropdownOptions> options = TransparencyV5.CreateDropdownLocalizedOptions(HandleTransparencyPicked, HandleResetTransparencyPicked);
            popup.SetOptions(options);
            var lastClickedElement = view.contextMenu.LastClickedElement;
            if (lastClickedElement != null)
            {
                popup.OpenByRectWithoutOffsets(lastClickedElement.transform as RectTransform);
            }
            else
            {
                popup.OpenByMouse();
            }
        }

        void HandleTransparencyPicked(TransparencyV5.Level level)
        {
            DoVisualOP(SceneBuilder.VisualOpData.CreateTransparency(level));
        }

        void HandleResetTransparencyPicked()
        {
            DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.ResetTransparency));
        }

        void ShowColorPopup()
        {
            Action openColorPicker = () => { };
            // Choosing the custom option resets the selection's color. Picking a swatch applies
            // that color.
            Action chooseCustom = () => DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.ResetColor));
            Action<Color32> pickColor = (Color32 color) => DoVisualOP(SceneBuilder.VisualOpData.CreateColor(color));
            ColorPickerScreen.Instance.OpenWithLastUsedColor(openColorPicker, chooseCustom, pickColor);

        }

        void ShowAll()
        {
            Statistics.AddVisualOPStat(StatActionType.CONTEXT_MENU, SceneBuilder.VisualOperationEnum.ShowAll);
            DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.ShowAll));
        }

        void ResetAllColor()
        {
            Statistics.AddVisualOPStat(StatActionType.CONTEXT_MENU, SceneBuilder.VisualOperationEnum.ResetAllColor);
            DoVisualOP(SceneBuilder.VisualOpData.CreateParametless(SceneBuilder.VisualOperationEnum.ResetAllColor));
        }

        /// <summary>
        /// Every visual change from this window goes through the profiler controller's static entry
        /// point.
        /// </summary>
        void DoVisualOP(SceneBuilder.VisualOpData op)
        {
            AppearanceProfilerController.DoVisualOperationS(op);
        }

        /// <summary>
        /// A node not expanded (NOT) becomes user or auto. AUTO is only promoted to user; it is never demoted. A
        /// user expansion is never overridden here.
        /// </summary>
        private static void ApplyExpandByUser(ObjectsTreeNodeRegular node, bool expandByUser)
        {
            if (node.expandPriority == ObjectsTreeNodeRegular.ExpandPriority.NOT)
            {
                if (expandByUser)
                {
                    node.SetExpandByUser();
                }
                else
                {
                    node.ExpandAutoIfNonExpandedByUser();
                }
            }
            else if (node.expandPriority == ObjectsTreeNodeRegular.ExpandPriority.AUTO)
            {
                if (expandByUser)
                {
                    node.SetExpandByUser();
                }
                // else leave as is
            }
        }

        /// <summary>
        /// Example: a level-3 folder with 250 children gets the partial or loader form. A level-1
        /// folder with 5000 children, or any folder with 99 children, loads all of them.
        /// </summary>
        private static bool ShouldLoadAllChldrenOnExpand(ObjectsTreeNodeRegular node)
        {
            return node.ModelChildrenCount < EXPAND_THRESHOLD || node.level <= EXPAND_THRESHOLD_LEVEL;
        }

        /// <summary>
        /// Flags collected while the window is not active and replayed by ApplyAccumalatedChanges
        /// on show. The struct's default is all false.
        /// </summary>
        private AccumulatedChanges accumulatedChanges;
        private struct AccumulatedChanges
        {
            public bool any;
            public bool selectionChange;
            public void Clear()
            {
                any = false;
                selectionChange = false;
            }
        }

        private class ContextMenuItem
        {
            public DropdownOptions data;
            public Func<bool> cheсkIfAllowed;
            public ContextMenuItem(Func<bool> chekIfAllowed, DropdownOptions data)
            {
                this.data = data;
                cheсkIfAllowed = chekIfAllowed;
            }
        }
    }
}

/*
 * Drives the scene list window. It builds a tree of HeadData from the scene's heads, hands it to
 * the controller and translates controller, checkbox, mouse and keyboard events into selection
 * changes, rename, delete and schedule-export actions. Selection state lives on the presenters
 * themselves; this class keeps only the pivot, the anchor for shift ranges and arrow navigation,
 * and someSelected, which the main checkbox reads. After any bulk change, RefreshSelection has to
 * run so that the main checkbox and the counters match the presenters. ShowHeads subscribes to
 * events and Hide unsubscribes; both depend on the isActive flag being flipped after the
 * subscription step.
 */
using AppProfiler;
using aux;
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using vim;
using ralveto.db;
using static ralveto.Project;
using static SelInspector.ButtonStateController;
using static MessageBoxPopup;
using static ralveto.Project.Props5;
using PropsHelper;

namespace ui.screens.SceneAndScheduler
{
    public class SceneAndSchedulerComponent : IToggleConsumer
    {
        SceneAndSchedulerController controller => LSingleton<SceneAndSchedulerController>.Instance;
        SceneAndSchedulerViewer viewer => Singleton<SceneAndSchedulerViewer>.Instance;

        List<ScenePresenter> presenters => controller.ScenePresenters;

        MultiStateButton6 mainCheckbox => viewer.mainCheckbox;

        /// <summary>
        /// The last presenter chosen by a plain or ctrl click or by keyboard navigation. Shift
        /// ranges run from it, and the arrow keys move relative to it.
        /// </summary>
        ScenePresenter pivot;
        /// <summary>
        /// True when at least one visible presenter is selected, as set by RefreshSelection. The
        /// main checkbox uses it to decide between clearing everything and selecting everything.
        /// </summary>
        bool someSelected = false;

        Action OnClose;
        bool isActive = false;
        public bool IsActive => isActive;
        

        /// <summary>
        /// The same list object is returned by every LoadData call and is cleared at the start of
        /// the next one.
        /// </summary>
        List<HeadData> loadedData = new List<HeadData>();
        List<AppProfiler.DropdownOptions> contextMenuOptions;

        PropsHelper.InputWindow.Connector inputWindowConnector = new PropsHelper.InputWindow.Connector("Scene and Scheduler component");
        
        public SceneAndSchedulerComponent()
        {
            contextMenuOptions = new List<AppProfiler.DropdownOptions>();
            InitHotkeys();

            // Registers this object for key input, so Consume can receive arrow and hotkey input.
            controller.AddKeyConsumer(this);
        }
        public void ShowHeads(Action onClose)
        {
            // Data is loaded only when the controller is not already showing, so re-opening an
            // active window keeps the current tree.
            if (!controller.IsActive)
                controller.ApplyData(LoadData());

            controller.Show(SceneAndSchedulerController.WindowState.SceneAndScheduler);
            // This must run before isActive becomes true: SubscribeToEvents only acts while
            // isActive is false, so a second ShowHeads call adds no duplicate handlers.
            SubscribeToEvents();

            isActive = true;
            // Adds to the handler each time the window is shown. Hide invokes the collected
            // callbacks once and then clears them.
            OnClose += onClose;
        }
        public void Hide()
        {
            inputWindowConnector.CallCloseWindow();
            // This runs while isActive is still true, because UnsubscribeFromEvents does nothing
            // otherwise.
            UnsubscribeFromEvents();
            controller.Hide(SceneAndSchedulerController.WindowState.SceneAndScheduler);
            isActive = false;

            // The handler is copied and cleared before it is invoked, so a callback that calls
            // ShowHeads again registers its new handler without having it wiped.
            var onCloseCallbacks = OnClose;
            OnClose = null;
            onCloseCallbacks?.Invoke();
        }
        /// <summary>
        /// Each top-level child of the empty entity becomes one root entry. That root's unit
        /// transform is passed down unchanged to all of its descendants.
        /// </summary>
        List<HeadData> LoadData()
        {
            loadedData.Clear();
            RefreshSelection();
            var tops = SceneProps.Instance.GetChildren(EntityID.Empty);
            foreach (var w in tops)
            {
                var uni = SceneProps.Instance.GetUnitTransform(w);
                var data = LoadChilds(w, uni);
                loadedData.Add(data);
            }
            return loadedData;
        }
        /// <summary>
        /// Builds the subtree recursively. A non-head entity returns null and is dropped by its
        /// parent. A lowest head becomes a leaf without visiting its children. Each kept child is
        /// linked both ways: added to Children, with Parent set back.
        /// </summary>
        HeadData LoadChilds(EntityID target, UnitTransform unitTransform)
        {
            var props = SceneProps.Instance;
            bool isHead = props.IsHead(target);
            HeadData data = null;
            if (isHead)
            {
                var childs = props.GetChildren(target);
                bool lowest = props.IsLowestHead(target);
                data = SceneAndSchedulerHelper.SpawnData(props.GetEvvirelName(target), target, props, unitTransform);

                if (!lowest)
                {
                    foreach (var v in childs)
                    {
                        var child = LoadChilds(v, unitTransform);
                        if (child != null)
                        {
                            data.Children.Add(child);
                            child.Parent = data;
                        }
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// The options are rebuilt every time the menu opens. Schedule export appears only on PC
        /// standalone, and Rename and Delete take their enabled flags from the controller's current
        /// permission values.
        /// </summary>
        void InitContextMenu()
        {
            contextMenuOptions.Clear();

            if (GlobalObservers.IsPC_Standalone.Value) 
                contextMenuOptions.Add(new DropdownOptions(UserText.SceneAndSchedulerV5_ScheduleExport, 
                                                           null, null,
                                                           ContextMenu_OnScheduleClicked, 
                                                           0, true));

            contextMenuOptions.Add(new DropdownOptions(UserText.Rename, null, null, ContextMenu_OnRenameClicked, 
                                            1, controller.canRenameLinkProp.Value));
            contextMenuOptions.Add(new DropdownOptions(UserText.Delete, null, null, ContextMenu_OnDeleteClicked, 
                                            1, controller.canRemoveLinksProp.Value));

            viewer.sceneAndScheduleContextMenu.SetOptions(contextMenuOptions);
        }

        /// <summary>
        /// All selected heads are exported under the first head's CadID, which GetHeadsToSchedule
        /// has already checked is shared. Heads with a blank source path are logged but not passed
        /// on.
        /// </summary>
        void ContextMenu_OnScheduleClicked()
        {
            var sched = GetHeadsToSchedule();
            if (sched == null || sched.Count == 0)
                return;

            string unifiedCadId = sched[0].data.CadID;
            List<string> importsToSchedule = new List<string>(sched.Count);


            TypeHelper.LogTask("REV-11951: Passing only import paths for cads may lead to incorrect cad mapping " +
                "since several cads could have same source file");


            foreach (var s in sched)
            {
                var ip = s.data.SourceFilePath;
                if (!String.IsNullOrWhiteSpace(ip))
                    importsToSchedule.Add(ip);

                Debug.Log($"Schedule scene : {s.data.Name}({s.data.OriginalName})");
            }

            DorviLin.ViewerMaster.Instance.ActivateExportSchedulerSettings(importsToSchedule, unifiedCadId);
        }

        /// <summary>
        /// Three checks are made in order, and each shows a warning and returns null when it fails.
        /// First, more than one head must share one CadID that is also on the allowed list. Second,
        /// the first head must have a CadID. Third, every head's host must support scheduling. With
        /// nothing selected, it returns an empty list.
        /// </summary>
        List<ScenePresenter> GetHeadsToSchedule()
        {
            var heads = GetListOfSelectedHighestHeads();

            if (heads.Count>1)
            {
                bool sameCads = true;
                string sharedCadID = heads[0].data.CadID;
                for (int i = 1; i < heads.Count; i++)
                {
                    if (heads[i].data.CadID != sharedCadID)
                    {
                        sameCads = false;
                        break;
                    }
                }

                // For example, two heads with "ImportIFC" pass this check, while two heads that
                // share any ID not listed in AllowScheduleThatTypeMoreThanOnePerTime are rejected
                // just like heads with different IDs.
                if (!sameCads || !AllowScheduleThatTypeMoreThanOnePerTime(sharedCadID))
                {
                    MessageBoxPopup.Instance.ShowWarning(UserText.SceneAndSchedulerV5_Scheduler_NeedSameCadID);
                    return null;
                }
            }


            if (heads.Count > 0 && String.IsNullOrWhiteSpace(heads[0].data.CadID))
            {
                MessageBoxPopup.Instance.ShowWarning(UserText.SceneAndSchedulerV5_Scheduler_ReexportCAD);
                return null;
            }

            if (heads.Any(sp=>!vim.HostApp.IsPluginSupportScheduling(sp.data.HostAppId)))
            {
                MessageBoxPopup.Instance.ShowWarning(UserText.SceneAndSchedulerV5_Scheduler_NotSupportedCAD);
                return null;
            }

            return heads;
        }

        /// <summary>
        /// Only the five listed IDs return true, and the match is exact and case-sensitive.
        /// </summary>
        static bool AllowScheduleThatTypeMoreThanOnePerTime(string cadID)
        {
            
            if (cadID == "ImportFBX" || cadID == "ImportIFC" || cadID == "ImportRVM" || cadID == "Import12d" || cadID == "ImportOBJ")
            {
                return true;
            }

            return false;
        }

        struct ScheduleData
        {
            public ScenePresenter Head;
            public string Path;
            public string Type;

            public ScheduleData(ScenePresenter head, string path)
            {
                Head = head;
                Path = path;
                // Path.GetExtension keeps the dot, so "scene/a.ifc" gives ".ifc".
                Type = System.IO.Path.GetExtension(path);
            }
        }

        /// <summary>
        /// Only the controller's ScenePresenters list is walked. A presenter is included when it is
        /// selected itself or when the controller reports a selected child under it.
        /// </summary>
        List<ScenePresenter> GetListOfSelectedHighestHeads()
        {
            List<ScenePresenter> result = new List<ScenePresenter>();
            foreach (var p in controller.ScenePresenters)
            {
                if (p.IsSelected || controller.HasSelectedChild(p))
                {
                    result.Add(p);
                }
            }
            return result;
        }
        void ContextMenu_OnRenameClicked()
        {
            StartRenameHead();
        }
        void ContextMenu_OnDeleteClicked()
        {
            TryRemoveSelectedHeadsOrShowWarning();
        }
        //Remove heads if we can
        void TryRemoveSelectedHeadsOrShowWarning()
        {
            // Unlike scheduling, deletion collects every selected presenter at any depth, not only
            // top-level ones.
            List<ScenePresenter> selectedHeads = new List<ScenePresenter>();
            var enumerationOfAll = controller.GetEnumerationOfAllPresenters();
            foreach (var sp in enumerationOfAll)
            {
                if (sp.IsSelected)
                    selectedHeads.Add(sp);
            }

            // If any selected head cannot be removed, nothing is removed, and the warning lists
            // the names of those heads.
            var headThatCanNotBeRemoved = CollectHeadsThatCanNotBeRemoved(selectedHeads);
            if (headThatCanNotBeRemoved.Count>0)
            {
                System.Text.StringBuilder messageBuilder = new System.Text.StringBuilder();
                messageBuilder.Append(UserText.SceneAndSchedulerV5_CanNotRemoveHeads);
                messageBuilder.AppendLine();
                foreach(var sp in headThatCanNotBeRemoved)
                {
                    messageBuilder.AppendLine(sp.data.Name);
                }
                MessageBoxPopup.Instance.ShowWarning(messageBuilder.ToString());
            }
            else
            {
                // The confirmation count is the number of selected presenters, which can be higher
                // than the number of entities actually sent for removal.
                MessageBoxPopup.Instance.ShowConfirmation(string.Format(UserText.SceneAndSchedulerV5_RemoveScenesConfirmation, selectedHeads.Count), 
                                                          UserText.GetLocalizedString("Delete"), UserText.Cancel,
                    (value) =>
                    {
                        if (value)
                        {
                            HashSet<EntityID> toRemove = new HashSet<EntityID>();
                            foreach (var sp in selectedHeads)
                            {
                                // A presenter is skipped when its direct parent was already added
                                // earlier in the list, so a child that comes after its selected
                                // parent is not sent separately.
                                if (sp.parent == null || !toRemove.Contains(sp.parent.data.entity))
                                {
                                    toRemove.Add(sp.data.entity);
                                }
                            }
                            SceneProps.Instance.RemoveHeads(toRemove.ToList());

                            foreach (var sp in enumerationOfAll)
                            {
                                if (toRemove.Contains(sp.data.entity))
                                    Debug.Log($"Removed head : {sp.data.Name}({sp.data.OriginalName})");
                            }
                        }
                    });
            }
        }

        List<ScenePresenter> CollectHeadsThatCanNotBeRemoved(List<ScenePresenter> presenters)
        {
            List<ScenePresenter> result = new List<ScenePresenter>();
            foreach (var sp in presenters)
            {
                // When SceneProps.Instance is null, ?? false makes every head count as not
                // removable.
                if (!(SceneProps.Instance?.IsEnableHeadRemove(sp.data.entity)??false))
                {
                    result.Add(sp);
                }
            }

            return result; 
        }

        void SubscribeToEvents()
        {

            // The isActive guards here and in UnsubscribeFromEvents keep the subscribe and
            // unsubscribe calls paired, even when Show or Hide is called more than once.
            if (!isActive)
            {
                controller.OnButtonScheduleClicked += ContextMenu_OnScheduleClicked;
                controller.Presenter_OnCheckboxClicked += Controller_Presenter_OnCheckboxClicked;
                controller.Presenter_OnClicked += Controller_Presenter_OnClicked;
                controller.Presenter_OnRightClicked += Controller_Presenter_OnRightClicked;
                controller.CancelBtn_OnClicked += Controller_CancelBtn_OnClicked;
                controller.RenameBtn_OnClicked += Controller_RenameBtn_OnClicked;
                controller.RemoveBtn_OnClicked += Controller_RemoveBtn_OnClicked;
                controller.OnSelectAllHotKeyPressed += OnSelectAllHotkeyPressHandler;
                controller.OnSearchFieldFilteringEnded += RefreshSelection;


                mainCheckbox.OnClick.AddListener(Viewer_MainBoxClicked);
                LoadedProject.OnProjectPropertiesWereChanged += LoadedProject_OnProjectPropertiesWereChanged;
                SceneLoader.Instance.SceneOpenChanged += SceneOpenChanged;

            }
        }

        void UnsubscribeFromEvents()
        {
            if (isActive)
            {
                controller.OnButtonScheduleClicked -= ContextMenu_OnScheduleClicked;
                controller.Presenter_OnCheckboxClicked -= Controller_Presenter_OnCheckboxClicked;
                controller.Presenter_OnClicked -= Controller_Presenter_OnClicked;
                controller.Presenter_OnRightClicked -= Controller_Presenter_OnRightClicked;
                controller.CancelBtn_OnClicked -= Controller_CancelBtn_OnClicked;
                controller.RenameBtn_OnClicked -= Controller_RenameBtn_OnClicked;
                controller.RemoveBtn_OnClicked -= Controller_RemoveBtn_OnClicked;
                controller.OnSelectAllHotKeyPressed -= OnSelectAllHotkeyPressHandler;
                controller.OnSearchFieldFilteringEnded -= RefreshSelection;

                mainCheckbox.OnClick.RemoveListener(Viewer_MainBoxClicked);
                LoadedProject.OnProjectPropertiesWereChanged -= LoadedProject_OnProjectPropertiesWereChanged;
                SceneLoader.Instance.SceneOpenChanged -= SceneOpenChanged;
            }
        }
        /// <summary>
        /// Selects every visible presenter and then refreshes the counters once, instead of once
        /// per presenter.
        /// </summary>
        void OnSelectAllHotkeyPressHandler()
        {
            foreach (var p in controller.GetEnumerationOfAllVisible())
            {
                ToggleIsSelected(p, true, false);
            }

            RefreshSelection();
        }
        void LoadedProject_OnProjectPropertiesWereChanged(ralveto.Project proj)
        {
            // Changes to any other project instance are ignored. For the loaded project, the whole
            // tree is rebuilt.
            if (proj == LoadedProject.Instance)
            {
                controller.ApplyData(LoadData());
            }

        }
        /// <summary>
        /// While the window is open, reopening a scene reloads the tree, and losing the scene
        /// closes the window.
        /// </summary>
        void SceneOpenChanged()
        {
            if (isActive)
            {
                if (LoadedProject.HasScene())
                {
                    controller.ApplyData(LoadData());
                }
                else
                {
                    this.Hide();
                }
            }
        }
        void Controller_RemoveBtn_OnClicked()
        {
            TryRemoveSelectedHeadsOrShowWarning();
        }
        void Controller_RenameBtn_OnClicked()
        {
            StartRenameHead();
        }

        /// <summary>
        /// Does nothing unless the controller reports a selected presenter. The presenter name
        /// changes only when the returned name differs from the current one, so a cancelled dialog,
        /// which returns the old name, changes nothing.
        /// </summary>
        void StartRenameHead()
        {
            ScenePresenter target = controller.GetSelectedPresenter();

            if (target != null && target.data != null)
            {
                var currentEntity = target.data.entity;
                Action<string> wndCallback = (newName) => 
                {
                    if (newName != target.data.Name)
                        target.SetName(newName);
                };
                SceneAndSchedulerHelper.StartRename(inputWindowConnector, currentEntity, target.data.Name, SceneProps.Instance, wndCallback);

            }
        }
        void Controller_CancelBtn_OnClicked()
        {
            this.Hide();
        }

        /// <summary>
        /// If anything is selected, even all rows, the click clears every visible row. Otherwise it
        /// selects them all.
        /// </summary>
        void Viewer_MainBoxClicked()
        {
            foreach (var p in controller.GetEnumerationOfAllVisible())
            {
                ToggleIsSelected(p, !someSelected, false);
            }
            RefreshSelection();
        }

        void Controller_Presenter_OnRightClicked(ScenePresenter presenter)
        {
            // Right-clicking an unselected row makes it the only selection, while right-clicking
            // inside the current selection keeps that selection, so the menu acts on it.
            if (!presenter.IsSelected)
            {
                Select(presenter, false);
            }
            InitContextMenu();
            viewer.sceneAndScheduleContextMenu.OpenByMouse();
        }

        void Controller_Presenter_OnClicked(ScenePresenter presenter)
        {
            this.Select(presenter, false);
        }

        void Controller_Presenter_OnCheckboxClicked(ScenePresenter presenter)
        {
            this.Select(presenter, true);
        }

        /// <summary>
        /// The ctrl argument forces additive behaviour for checkbox clicks, and a held Control key
        /// does the same for any click.
        /// </summary>
        void Select(ScenePresenter presenter, bool ctrl)
        {
            var isShift = InputHelper.IsAnyShiftPressed;
            ctrl = ctrl || InputHelper.IsAnyControlPressed;

            // A shift range covers the visible rows between the pivot and the clicked row, both
            // included. For example, pivot at index 2 and a click at index 5 sets rows 2 to 5.
            // Because the pivot is not moved, the next shift-click still ranges from the same
            // anchor.
            if (isShift)
            {
                if (!ctrl)
                {
                    ClearSelection(false);
                }

                if (pivot == null)
                    pivot = presenters[0];

                var enumeration = controller.GetEnumerationOfAllVisible();
                // A pivot that is no longer visible gets index -1. For a click at 5 this gives min
                // -1 and max 5, so rows 0 to 5 are set.
                int pivot_index = GetIndexOf(enumeration, pivot);
                int presenter_index = GetIndexOf(enumeration, presenter);
                
                int minIndex = Mathf.Min(pivot_index, presenter_index);
                int maxIndex = Mathf.Max(pivot_index, presenter_index);


                int index = 0;

                //If ctrl && current selected make all unselected
                //If ctrl && current unselected make all selected
                //if !ctrl make all selected
                
                bool selectionState = ctrl ? !presenter.IsSelected : true;

                foreach(var p in enumeration)
                {
                    if(index >= minIndex && index <= maxIndex)
                    {
                        ToggleIsSelected(p, selectionState, false);
                    }

                    index++;
                }

                RefreshSelection();
            }
            else
            {

                // A plain click clears the selection and selects only this row. A ctrl click flips
                // only this row.
                if (!ctrl)
                {
                    ClearSelection(false);
                    ToggleIsSelected(presenter, true, true);
                }
                else
                {
                    ToggleIsSelected(presenter, true);
                }
                pivot = presenter;
            }
        }

        int GetIndexOf(IEnumerable<ScenePresenter> enumeration, ScenePresenter presenter)
        {
            int index = 0;
            foreach(var p in enumeration)
            {
                if (p == presenter)
                {
                    return index;
                }
                index++;
            }

            return -1;
        }

        /// <summary>
        /// Flips the presenter's current state. The changeSelection flag only controls whether the
        /// counters refresh right away.
        /// </summary>
        void ToggleIsSelected(ScenePresenter presenter, bool changeSelection)
        {
            ToggleIsSelected(presenter, !presenter.IsSelected, changeSelection);
        }
        
        void ToggleIsSelected(ScenePresenter presenter, bool value, bool changeSelection)
        {

            presenter.SetIsSelected(value);
            // The row checkbox always shows Everything or Nothing, matching the selected flag.
            presenter.SetSelectionState(value ? CheckboxState.Everything : CheckboxState.Nothing);

            if (changeSelection)
                this.RefreshSelection();
        }

        /// <summary>
        /// Only visible presenters are counted. The main checkbox state is 0 for none, 1 for all
        /// and 2 for some. For example, 3 of 5 selected gives 2, and with no visible rows the state
        /// is 0.
        /// </summary>
        void RefreshSelection()
        {
            int selectedCount = 0;
            int allCount = 0;

            foreach (var p in controller.GetEnumerationOfAllVisible())
            {
                allCount++;
                if (p.IsSelected)
                {
                    selectedCount++;
                }
            }

            int mainCheckboxState = 0;
            mainCheckboxState = selectedCount == 0 ? 0 : selectedCount == allCount ? 1 : 2;
            someSelected = mainCheckboxState != 0;
            mainCheckbox.SetState(mainCheckboxState);

            this.controller.countAll = allCount;
            controller.countSelected.Value = selectedCount;
            controller.RefreshSelectedText(selectedCount, allCount);
        }

        /// <summary>
        /// Unlike RefreshSelection, this clears every presenter, including rows that are not
        /// visible.
        /// </summary>
        void ClearSelection(bool changeSelection)
        {
            foreach (var p in controller.GetEnumerationOfAllPresenters())
            {
                ToggleIsSelected(p, false, false);
            }
            if (changeSelection)
                this.RefreshSelection();
        }

        UpDownArrowsConsumer arrowConsumer;
        List<TriggerData> triggers = new List<TriggerData>();
        /// <summary>
        /// Up and Down go through the arrow consumer. Left, Right and F2 are trigger entries
        /// checked in Consume.
        /// </summary>
        void InitHotkeys()
        {
            arrowConsumer = new UpDownArrowsConsumer();
            arrowConsumer.HandleArrow += VerticalArrowHandler;

            triggers.Add(new TriggerData("Arrow left", ArrowLeftHandler, KeyCode.LeftArrow));
            triggers.Add(new TriggerData("Arrow right", ArrowRightHandler, KeyCode.RightArrow));
            triggers.Add(new TriggerData("Rename", RenameKeyHandler, KeyCode.F2));
        }

        /// <summary>
        /// F2 renames only when exactly one row is selected.
        /// </summary>
        void RenameKeyHandler()
        {
            if (controller.countSelected.Value == 1)
            {
                StartRenameHead();
            }
        }

        /// <summary>
        /// Left collapses the pivot if it is an expanded row with children. Otherwise it moves the
        /// single selection to the parent. Nothing happens when the pivot is not visible.
        /// </summary>
        void ArrowLeftHandler()
        {
            if (pivot != null)
            {
                var enumeration = controller.GetEnumerationOfAllVisible();
                if(EnumerationContainsElement(enumeration, pivot))
                {
                    if(pivot.Children.Count > 0 && pivot.IsExpanded)
                    {
                        controller.SetPresenterIsExpander(pivot, false);
                        return;
                    }

                    if(pivot.parent != null)
                    {
                        SetAsSingleSelectedAndSetAsPivot(pivot.parent);
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Right expands a collapsed pivot that has children. Otherwise it jumps to the next
        /// visible row after the pivot that has children.
        /// </summary>
        void ArrowRightHandler()
        {
            if (pivot != null)
            {

                var enumeration = controller.GetEnumerationOfAllVisible();
                if (EnumerationContainsElement(enumeration, pivot))
                {
                    if (pivot.Children.Count > 0 && !pivot.IsExpanded)
                    {
                        controller.SetPresenterIsExpander(pivot, true);
                        pivot.SetIsExpanded(true, true);
                        return;
                    }
                    else
                    {
                        //Find next with child
                        SelectNextPresenterWithChilds(pivot);
                    }
                }
            }
        }

        /// <summary>
        /// Rows before the target are skipped. When no later row has children, the selection does
        /// not change.
        /// </summary>
        void SelectNextPresenterWithChilds(ScenePresenter target)
        {
            var enumeration = controller.GetEnumerationOfAllVisible();

            bool finded = false;
            ScenePresenter nextPresenter = null;

            foreach(var p in enumeration)
            {
                if(p == target)
                {
                    finded = true;
                    continue;
                }

                if(finded)
                {
                    if(p.Children.Count > 0)
                    {
                        nextPresenter = p;
                        break;
                    }
                }
            }

            if(nextPresenter != null)
            {
                SetAsSingleSelectedAndSetAsPivot(nextPresenter);
            }
        }

        /// <summary>
        /// Up or Down moves the selection to the row before or after the pivot. When there is no
        /// pivot, or that neighbour is null, the first visible row is used.
        /// </summary>
        void VerticalArrowHandler(bool down, IReusableData inputData)
        {

            var enumeration = controller.GetEnumerationOfAllVisible();

            if (!IsEmpty(enumeration))
            {
                ScenePresenter target = null;
                ScenePresenter prev;
                ScenePresenter next;

                if (pivot != null)
                {
                    GetNextAndPrev(enumeration, pivot, out prev, out next);
                    target = down ? next : prev;
                }

                if (target == null)
                {
                    target = GetFirstFromEnum(enumeration);
                }

                if (target != null)
                {
                    SetAsSingleSelectedAndSetAsPivot(target);
                }
            }
        }
        /// <summary>
        /// Clears the selection, selects the row, makes it the pivot and scrolls the list to it.
        /// </summary>
        void SetAsSingleSelectedAndSetAsPivot(ScenePresenter presenter)
        {
            this.ClearSelection(false);
            this.ToggleIsSelected(presenter, true, true);
            this.pivot = presenter;
            this.controller.ScrollTo(presenter);
        }

        bool EnumerationContainsElement(IEnumerable<ScenePresenter> enumeration, ScenePresenter presenter)
        {
            foreach(var e in enumeration)
            {
                if (e == presenter) return true;
            }

            return false;
        }

        bool IsEmpty(IEnumerable<ScenePresenter> enumeration)
        {
            foreach(var e in enumeration)
            {
                return false;
            }

            return true;
        }

        ScenePresenter GetFirstFromEnum(IEnumerable<ScenePresenter> enumeration)
        {
            foreach (var e in enumeration)
            {
                return e;
            }

            return null;
        }

        /// <summary>
        /// For A, B, C with target B, this gives prev A and next C. When the target is last, next
        /// ends up as the target itself, so Down on the last row keeps it selected. When the target
        /// is first, prev is null, and Up falls back to the first row.
        /// </summary>
        void GetNextAndPrev(IEnumerable<ScenePresenter> enumeration, ScenePresenter target, out ScenePresenter prev, out ScenePresenter next)
        {
            prev = null;
            next = null;

            bool targetFinded = false;
            foreach(var e in enumeration)
            {
                next = e;

                if(e == target)
                {
                    targetFinded = true;
                    continue;
                }else
                {
                    if (targetFinded)
                        break;

                    prev = e;
                }
            }

            // When the target is absent, next would otherwise be left on the last row, so both
            // values are reset.
            if (!targetFinded)
            {
                prev = null;
                next = null;
            }
        }

        /// <summary>
        /// Each input goes to the arrow consumer first and then to the Left, Right and F2 triggers.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            arrowConsumer.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }
        public void Fill(Input2Log log)
        {
            
        }
    }
}

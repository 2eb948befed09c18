/*
 * Drives a window where the user picks which heads of the scene tree to load, either before the 3D
 * scene opens or later on demand, and can save those picks as named link presets. One of two
 * nested head-data providers turns props into a HeadData tree, which the controller shows as
 * ScenePresenter rows. Clicks, shift-range picks, the main checkbox and the select-all hotkey
 * change the selection of leaf rows, and RefreshSelection then works out parent states and counts.
 * Presets are read and written through the LinkPresets api, and its add, change and delete events
 * keep the local sorted presetList in step. On accept, the selection is written into props as
 * selected heads before the caller's callback runs; handlers are attached in Show and detached in
 * Hide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppProfiler;
using aux;
using SelInspector;
using ui;
using ui.screens.SceneAndScheduler;
using UnityEngine;
using vim;
using static vim.MarkerAPI;
using static ralveto.Project.Props5;

namespace ui.screens.SceneAndScheduler
{
    using Marker = vim.Marker;
    public class LoadUnloadComponent
    {
        private SceneAndSchedulerController controller => LSingleton<SceneAndSchedulerController>.Instance;
        private SceneAndSchedulerViewer viewer => Singleton<SceneAndSchedulerViewer>.Instance;

        private LinkPresetsAPI api => Marker.api.LinkPresets;
        private static SceneBuilder.ISceneProps props => SceneProps.Instance;

        /// <summary>
        /// Reused option list for the preset dropdown. It is cleared and refilled each time the
        /// list is about to open.
        /// </summary>
        private List<AppProfiler.DropdownOptions> presetListOptions = new();
        private List<AppProfiler.DropdownOptions> presetsContextMenuOptions;

        List<ScenePresenter> presenters => controller.ScenePresenters;
        private ui6.MultiStateButton6 mainCheckbox => viewer.mainCheckbox;

        /// <summary>
        /// Watches the edit-3D-scene project right; its handler switches which header button is
        /// visible.
        /// </summary>
        private ProjectRightsObserver edit3dProp;

        /// <summary>
        /// One list instance is reused across loads. The provider fills it and it is handed to the
        /// controller as the tree data.
        /// </summary>
        private List<HeadData> loadedData;
        private List<SelectionPreset> presetList;
        /// <summary>
        /// Null means no preset is chosen. The preset's IsChanged flag marks edits not yet saved,
        /// shown as a trailing asterisk.
        /// </summary>
        private SelectionPreset currentPreset;

        /// <summary>
        /// Callbacks from the most recent Show call, invoked by the accept and cancel buttons.
        /// </summary>
        private Action OnAccept;
        private Action OnCancel;

        /// <summary>
        /// Kept so Hide asks the controller to close the same window mode that Show opened.
        /// </summary>
        private SceneAndSchedulerController.WindowState lastWindowState;

        /// <summary>
        /// Anchor row for shift-range selection. Plain clicks and checkbox clicks move it; range
        /// selection leaves it where it is.
        /// </summary>
        private ScenePresenter pivot;
        /// <summary>
        /// Cached by RefreshSelection (true when at least one visible row is selected) and read by
        /// the main checkbox to choose between select-all and clear-all.
        /// </summary>
        private bool someSelected;

        private PropsHelper.InputWindow.Connector inputWindowConnector = new("LoadUnloadComponent");

        /// <summary>
        /// Replaced by each public Show method: saved state before the 3D scene opens, runtime
        /// state when the user opens the window.
        /// </summary>
        private IHeadDataProvider headsDataProvider = new SavedHeadStateGetter();

        public LoadUnloadComponent()
        {
            presetsContextMenuOptions = new List<AppProfiler.DropdownOptions>();
            loadedData = new List<HeadData>();
            presetList = new List<SelectionPreset>();
            // Runs SelectPreset(null), which also calls RefreshSelection, so the main checkbox,
            // the counts and the preset caption start in a consistent state.
            Preset_OnSelected(null);

            edit3dProp = new ProjectRightsObserver(Marker.OP.RP_Edit3DScene);
            edit3dProp.Awake();
            // Users with the edit right get the preset context menu; all others see only the info
            // button.
            edit3dProp.SetHandlerAndRefresh(value =>
                {
                    viewer.ContextMenuButton.gameObject.SetActive(value);
                    viewer.InfoButton.gameObject.SetActive(!value);
                }
                
            );
        }

        public void ShowBefore3DScene(Action onAccept, Action onCancel)
        {
            headsDataProvider = new SavedHeadStateGetter();

            // LoadData() runs as an argument before Show, so the tree is rebuilt from saved state
            // even when Show then skips ApplyData.
            Show(SceneAndSchedulerController.WindowState.LoadUnloadLinksBefore3D, LoadData(), onAccept, onCancel);
            RefreshSelection();
        }

        public void ShowByUser(Action onAccept, Action onCancel)
        {
            headsDataProvider = new RuntimeHeadStateGetter();

            // Same as the before-3D path but with live loaded states, and it also records a usage
            // statistic.
            Show(SceneAndSchedulerController.WindowState.LoadUnloadLinksByUser, LoadData(), onAccept, onCancel);
            RefreshSelection();
            Statistics.AddStat(StatActionType._3DViewShowLoadUnloadLinksByUser);
        }

        public void Hide()
        {
            // Closes any name prompt opened through this component's connector before the handlers
            // are detached.
            inputWindowConnector.CallCloseWindow();
            Unsubscribe();
            controller.Hide(lastWindowState);
        }

        private void Show(SceneAndSchedulerController.WindowState windowState, List<HeadData> list,
            Action onAccept, Action onCancel)
        {
            lastWindowState = windowState;
            OnAccept = onAccept;
            OnCancel = onCancel;

            // New data is applied only when the controller is not already showing, so a window
            // that is already open keeps its current rows.
            if (!controller.IsActive)
            {
                controller.ApplyData(list);
            }

            controller.Show(lastWindowState);
            LoadPresetList(); // вызывать после controller.Show

            // Detaching first means a repeated Show never attaches the same handler twice;
            // removing a handler that is not attached does nothing.
            Unsubscribe();
            Subscribe();


            // The window always opens with no preset chosen. The tree keeps the states produced by
            // the provider.
            SelectPreset(null);
        }

        private List<HeadData> LoadData()
        {
            loadedData.Clear();
            RefreshSelection();
            // The provider clears the list again itself, then adds one HeadData per root entity,
            // with descendants linked through Children and Parent.
            headsDataProvider.LoadData(loadedData);

            return loadedData;
        }

        private void Controller_AcceptBtn_OnClicked()
        {
            // The selection is pushed into props before the callback, so the accept action sees
            // the new set. Accept does not hide the window; cancel does.
            FillSelectedHeadsCoreArray();

            OnAccept?.Invoke();
        }

        /// <summary>
        /// Rebuilds the selected-heads set in props from the tree. After clearing, each leaf row
        /// reports its own state, and a selected leaf also marks every ancestor. Example: parent P
        /// with leaves A (selected) and B (not) gives A=true, P=true, B=false. A parent is
        /// therefore marked only if at least one leaf under it is selected.
        /// </summary>
        private void FillSelectedHeadsCoreArray()
        {
            props.ClearSelectedHeads();
            foreach (ScenePresenter presenter in controller.ScenePresenters)
            foreach (ScenePresenter child in controller.GetEnumerationOfSelfAndChildren(presenter))
            {
                // Only leaves carry user choices; parent state is derived, so parents are written
                // only through SetIsLoaded's ancestor walk.
                if (child.Children.Count == 0)
                {
                    SetIsLoaded(child, child.IsSelected);
                }
            }
        }

        private void SetIsLoaded(ScenePresenter presenter, bool isLoaded)
        {
            props.SetIsSelectedHead(presenter.data.entity, isLoaded);
            // Deselected leaves never clear their ancestors, because a selected sibling may
            // already have marked them.
            if (isLoaded)
            {
                ScenePresenter parent = presenter.parent;
                while (parent != null)
                {
                    props.SetIsSelectedHead(parent.data.entity, isLoaded);
                    parent = parent.parent;
                }
            }
        }

        private void Controller_CancelBtn_OnClicked()
        {
            Hide();
            OnCancel?.Invoke();
        }

        private void InfoBtn_OnClicked()
        {
            MessageBoxPopup.Instance.ShowInformation(UserText.LoadUnloadLinks_CreatingLinksPresetInforamtion);
        }

        /// <summary>
        /// Called just before the context menu opens, so option visibility reflects the current
        /// preset at that moment.
        /// </summary>
        private void RebuildContextMenuDropdownOptions()
        {
            presetsContextMenuOptions.Clear();
            // Creating a preset is always offered, even with no preset chosen.
            presetsContextMenuOptions.Add(
                new DropdownOptions(
                    UserText.CreateNewPreset, //name
                    null, //click
                    viewer.LoadUnloadContextMenuMainBtn, //parent
                    ContextMenu_CreateNewPresetClicked, //registerClickOverrideEvent
                    0, //extraWidth
                    true, //IsVisible
                    "", //style
                    "" //styleOnSelect
                )
            );
            // Update appears only when a preset is chosen and has unsaved edits.
            presetsContextMenuOptions.Add(
                new DropdownOptions(
                    UserText.Update, //name
                    null, //click
                    null, //parent
                    ContextMenu_LoadClicked, //registerClickOverrideEvent
                    0, //extraWidth
                    currentPreset != null && currentPreset.IsChanged, //IsVisible
                    "", //style
                    "" //styleOnSelect
                )
            );
            // Rename and Delete need a chosen preset because their handlers dereference
            // currentPreset.
            presetsContextMenuOptions.Add(
                new DropdownOptions(
                    UserText.Rename, //name
                    null, //click
                    null, //parent
                    ContextMenu_RenameClicked, //registerClickOverrideEvent
                    0, //extraWidth
                    currentPreset != null, //IsVisible
                    "", //style
                    "" //styleOnSelect
                )
            );
            presetsContextMenuOptions.Add(
                new DropdownOptions(
                    UserText.Delete, //name
                    null, //click
                    null, //parent
                    ContextMenu_DeleteClicked, //registerClickOverrideEvent
                    0, //extraWidth
                    currentPreset != null, //IsVisible
                    "", //style
                    "" //styleOnSelect
                )
            );

            viewer.LoadUnloadContextMenu.SetOptions(presetsContextMenuOptions);
        }

        private void ContextMenu_CreateNewPresetClicked()
        {
            // Dismissing the name prompt has no effect.
            void OnCancel(string str)
            {
            }

            void OnAccept(string str)
            {
                CreateNewPreset(str);
            }

            PropsHelper.InputWindow.Instance.Show(inputWindowConnector, UserText.Properites_NewPreset,
                UserText.LoadUnloadLinks_LinkPresetTip, "", OnCancel, OnAccept);
        }

        /// <summary>
        /// Handler behind the Update option: it saves the tree into the preset, then drops the
        /// asterisk.
        /// </summary>
        private void ContextMenu_LoadClicked()
        {
            UpdateCurrentPreset();
            SetIsCurrentPresetChanged(false);
        }

        private void ContextMenu_RenameClicked()
        {
            void OnCancel(string str)
            {
            }

            // The local list is not edited here; api.Change raises OnChanged, and
            // PresetList_OnChangedPreset copies the new name into presetList and the caption.
            void OnAccept(string str)
            {
                currentPreset.vimLinkPreset.Name = str;
                api.Change(new List<LinkPreset> { currentPreset.vimLinkPreset });
            }

            PropsHelper.InputWindow.Instance.Show(inputWindowConnector, UserText.Rename,
                UserText.LoadUnloadLinks_LinkPresetTip, "", OnCancel, OnAccept);
            // Prefills the prompt with the current name so the user edits rather than retypes it.
            PropsHelper.InputWindow.Instance.SetInputText(currentPreset.Name);
        }

        /// <summary>
        /// The tree selection is written into props first, then the preset is updated from props
        /// and sent to the api, which raises OnChanged.
        /// </summary>
        private void UpdateCurrentPreset()
        {
            FillSelectedHeadsCoreArray();
            props.LinkPreset_Update(currentPreset.vimLinkPreset);
            api.Change(new List<LinkPreset> { currentPreset.vimLinkPreset });
        }

        private void ContextMenu_DeleteClicked()
        {
            // Removal from presetList and clearing of currentPreset happen in
            // PresetList_OnDeletedPreset when the api reports the deletion.
            api.Delete(new List<LinkPreset> { currentPreset.vimLinkPreset });
        }

        private void BuildPresetListDropdownOptions()
        {
            presetListOptions.Clear();

            // Список пресетов
            foreach (var preset in presetList)
            {
                // Each lambda captures its own loop variable, so every option selects the preset
                // it was built for and records a statistic.
                presetListOptions.Add(
                    new DropdownOptions(
                        preset.Name, //name
                        null, //click
                        null, //parent
                        () =>
                        {
                            Preset_OnSelected(preset);
                            Statistics.AddStat(StatActionType._3DViewLoadUnloadLinksChoosePreset);
                        }, //registerClickOverrideEvent
                        0, //extraWidth
                        true, //IsVisible
                        "", //style
                        "" //styleOnSelect
                    )
                );
            }

            viewer.LoadUnloadPresetListDropdown.SetOptions(presetListOptions);
        }

        private void Preset_OnSelected(SelectionPreset preset)
        {
            SelectPreset(preset);
        }

        private void LoadPresetList()
        {
            // Drops the current preset before the list is rebuilt, so currentPreset never refers
            // to an object that has left presetList.
            SelectPreset(null);

            presetList.Clear();
            List<LinkPreset> source = new();
            // The out argument replaces the freshly created list with the api's list of loaded
            // presets.
            api.GetAllLoaded(out source);

            source.ForEach(p => { presetList.Add(VimLinkPresetToPreset(p)); });

            SortPresetList();
            // The preset list button is disabled when there are no presets.
            viewer.PresetListButton.interactable = presetList.Count > 0;
        }

        /// <summary>
        /// Natural ordering compares digit runs as numbers, so "Preset 2" sorts before "Preset 10".
        /// </summary>
        private void SortPresetList()
        {
            // sorting like the widow explorer
            presetList.Sort((a, b) => NaturalOrderComparer.Instance.Compare(a.Name, b.Name));
        }

        SelectionPreset VimLinkPresetToPreset(LinkPreset vimPreset)
        {
            return new SelectionPreset {Name = vimPreset.Name, vimLinkPreset = vimPreset};
        }

        /// <summary>
        /// Makes the requested name unique among existing presets, writes the current selection
        /// into props, creates the preset from props and adds it through the api.
        /// </summary>
        private void CreateNewPreset(string Name)
        {
            List<string> existingNames = new();
            presetList.ForEach(p => { existingNames.Add(p.Name); });

            Name = DocumentHelper.GenerateNewName(Name, existingNames);
            FillSelectedHeadsCoreArray();
            var preset = props.LinkPreset_Create(Name);
            api.Add(new List<LinkPreset> { preset });
            // The new preset is found in presetList by GUID only if the OnAdded handler has
            // already added it; otherwise Find yields null and no preset ends up selected.
            SelectPreset(presetList.Find(p => p.vimLinkPreset.GUID == preset.GUID));
        }

        /// <summary>
        /// Collects hash codes of the topmost selected rows: a selected row is recorded and its
        /// subtree is not visited, while an unselected row is searched child by child.
        /// </summary>
        private void CheckIsSelected(ScenePresenter presenter, List<int> hashes)
        {
            if (presenter.IsSelected)
            {
                hashes.Add(presenter.data.entity.GetHashCode());
            }
            else
            {
                if (presenter.Children.Count > 0)
                {
                    foreach (ScenePresenter child in presenter.Children)
                    {
                        CheckIsSelected(child, hashes);
                    }
                }
            }
        }

        /// <summary>
        /// Applies a preset's stored selection to the tree (null keeps the tree as it is), makes it
        /// current and refreshes the counts.
        /// </summary>
        private void SelectPreset(SelectionPreset preset)
        {
            if (preset != null)
            {
                LoadPresetSelection(preset);
            }

            currentPreset = preset;

            RefreshSelection();
            // Must come after RefreshSelection, which always sets IsChanged; this resets it so a
            // freshly applied preset shows its plain name.
            SetIsCurrentPresetChanged(false);
        }

        /// <summary>
        /// No clearing is needed first: both branches assign a value to every leaf, either all true
        /// or each leaf from the preset.
        /// </summary>
        private void LoadPresetSelection(SelectionPreset preset)
        {
            //весь 3D
            if (props.LinkPreset_IsAllHeadsLoaded(preset.vimLinkPreset))
            {
                controller.ScenePresenters.ForEach(presenter => { ToggleIsSelected(presenter, true, false); });
            }
            else
            {
                controller.ScenePresenters.ForEach(
                    presenter => { SetIsPresenterSelectedFromPreset(preset, presenter); });
            }

            RefreshSelection();
        }

        /// <summary>
        /// Walks down only as far as needed: a parent whose children are all loaded in the preset
        /// is selected as a whole; otherwise its children are resolved one by one, and a leaf takes
        /// its own loaded flag.
        /// </summary>
        private void SetIsPresenterSelectedFromPreset(SelectionPreset preset, ScenePresenter presenter)
        {
            //Элемент с дочерними элементами
            if (presenter.Children.Count > 0)
            {
                if (props.LinkPreset_IsAllChildrenHeadsLoaded(preset.vimLinkPreset, presenter.data.entity))
                {
                    ToggleIsSelected(presenter, true, false);
                }
                else
                {
                    presenter.Children.ForEach(child => { SetIsPresenterSelectedFromPreset(preset, child); });
                }
            }
            //Элемент без дочерних элементов
            else
            {
                var isLoaded = props.LinkPreset_IsHeadLoaded(preset.vimLinkPreset, presenter.data.entity);
                ToggleIsSelected(presenter, isLoaded, false);
            }
        }

        private void SetIsCurrentPresetChanged(bool value)
        {
            // With no current preset only the caption is refreshed, and it shows the
            // select-a-preset placeholder.
            if (currentPreset != null) currentPreset.IsChanged = value;
            RefreshCurrentPresetText();
        }

        void RefreshCurrentPresetText()
        {
            if (currentPreset != null)
            {
                if (currentPreset.IsChanged)
                {
                    viewer.SelectedPresetText.text = currentPreset.Name + "*";
                }
                else
                {
                    viewer.SelectedPresetText.text = currentPreset.Name ?? "";
                }
            }
            else
            {
                viewer.SelectedPresetText.text = UserText.SceneAndSchedulerV5_SelectPreset;
            }
        }

        /// <summary>
        /// Called through api.OnAdded. New presets are appended, the list is re-sorted and the list
        /// button is re-enabled.
        /// </summary>
        private void PresetList_OnAddedPreset(List<LinkPreset> presets)
        {
            presets.ForEach(p => presetList.Add(VimLinkPresetToPreset(p)));
            SortPresetList();
            viewer.PresetListButton.interactable = presetList.Count > 0;
        }

        /// <summary>
        /// Called through api.OnChanged. Presets are matched by GUID, and changes for presets
        /// missing from the local list are ignored.
        /// </summary>
        private void PresetList_OnChangedPreset(List<LinkPreset> presets)
        {
            presets.ForEach(vimPreset =>
            {
                var preset = presetList.Find(p => p.vimLinkPreset.GUID == vimPreset.GUID);

                if (preset != null)
                {
                    preset.Name = vimPreset.Name;
                    preset.vimLinkPreset = vimPreset;
                    if (preset == currentPreset)
                    {
                        RefreshCurrentPresetText();
                        // When the current preset has no unsaved edits, its updated contents are
                        // applied to the tree again. Unsaved user edits are kept instead.
                        if (!preset.IsChanged)
                        {
                            SelectPreset(currentPreset);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Called through api.OnDeleted. A deleted current preset is first deselected (the tree
        /// stays as it is), then removed from the list.
        /// </summary>
        private void PresetList_OnDeletedPreset(List<LinkPreset> presets)
        {
            presets.ForEach(vimPreset =>
            {
                var preset = presetList.Find(p => p.vimLinkPreset.GUID == vimPreset.GUID);

                if (preset != null)
                {
                    if (preset == currentPreset) SelectPreset(null);

                    presetList.Remove(preset);
                }
            });
            viewer.PresetListButton.interactable = presetList.Count > 0;
        }

        /// <summary>
        /// Attached in Show and detached in Unsubscribe; the two methods must stay mirror images so
        /// that Hide detaches everything Show attached.
        /// </summary>
        private void Subscribe()
        {
            controller.Presenter_OnCheckboxClicked += Controller_Presenter_OnCheckboxClicked;
            controller.Presenter_OnClicked += Controller_Presenter_OnClicked;
            mainCheckbox.OnClick.AddListener(Viewer_MainBoxClicked);
            controller.ContextMenu_OnBeforeOpen += RebuildContextMenuDropdownOptions;
            controller.PresetList_OnBeforeOpen += BuildPresetListDropdownOptions;
            controller.InfoBtn_OnClicked += InfoBtn_OnClicked;
            controller.AcceptBtn_OnClicked += Controller_AcceptBtn_OnClicked;
            controller.CancelBtn_OnClicked += Controller_CancelBtn_OnClicked;
            controller.OnSelectAllHotKeyPressed += OnSelectAllHotkeyPressHandler;
            controller.OnSearchFieldFilteringEnded += RefreshSelection;
            api.OnAdded += PresetList_OnAddedPreset;
            api.OnChanged += PresetList_OnChangedPreset;
            api.OnDeleted += PresetList_OnDeletedPreset;
            LoadedProject.OnProjectPropertiesWereChanged += LoadedProject_OnProjectPropertiesWereChanged;
        }


        private void Unsubscribe()
        {
            controller.Presenter_OnCheckboxClicked -= Controller_Presenter_OnCheckboxClicked;
            controller.Presenter_OnClicked -= Controller_Presenter_OnClicked;
            mainCheckbox.OnClick.RemoveListener(Viewer_MainBoxClicked);
            controller.ContextMenu_OnBeforeOpen -= RebuildContextMenuDropdownOptions;
            controller.PresetList_OnBeforeOpen -= BuildPresetListDropdownOptions;
            controller.InfoBtn_OnClicked -= InfoBtn_OnClicked;
            controller.AcceptBtn_OnClicked -= Controller_AcceptBtn_OnClicked;
            controller.CancelBtn_OnClicked -= Controller_CancelBtn_OnClicked;
            controller.OnSelectAllHotKeyPressed -= OnSelectAllHotkeyPressHandler;
            controller.OnSearchFieldFilteringEnded -= RefreshSelection;
            api.OnAdded -= PresetList_OnAddedPreset;
            api.OnChanged -= PresetList_OnChangedPreset;
            api.OnDeleted -= PresetList_OnDeletedPreset;
            LoadedProject.OnProjectPropertiesWereChanged -= LoadedProject_OnProjectPropertiesWereChanged;
        }

        /// <summary>
        /// The filter is checked only on root rows; the whole subtree of an unfiltered root is
        /// selected, including filtered descendants.
        /// </summary>
        private void OnSelectAllHotkeyPressHandler()
        {
            foreach (var presenter in controller.ScenePresenters)
            {
                if (!presenter.isFiltered)
                {
                    ToggleIsSelected(presenter, true, false);
                }
            }

            RefreshSelection();
        }

        private void LoadedProject_OnProjectPropertiesWereChanged(ralveto.Project proj)
        {
            // Only changes to the open project rebuild the tree, using whichever provider the last
            // Show chose.
            if (proj == LoadedProject.Instance)
            {
                controller.ApplyData(LoadData());
            }
        }

        /// <summary>
        /// Acts as a toggle over visible rows: if anything is selected it clears them all,
        /// otherwise it selects them all. Example: 3 of 10 selected gives someSelected true, so all
        /// 10 are cleared.
        /// </summary>
        private void Viewer_MainBoxClicked()
        {
            foreach (var presenter in controller.GetEnumerationOfAllVisible())
            {
                ToggleIsSelected(presenter, !someSelected, false);
            }

            RefreshSelection();
        }

        private void Controller_Presenter_OnClicked(ScenePresenter presenter)
        {
            Select(presenter);
        }

        /// <summary>
        /// Shift turns a checkbox click into range selection. Otherwise the row is toggled
        /// (selected only when nothing in it is selected) and becomes the new anchor.
        /// </summary>
        private void Controller_Presenter_OnCheckboxClicked(ScenePresenter presenter)
        {
            if (InputHelper.IsAnyShiftPressed)
            {
                Select(presenter);
                return;
            }

            ToggleIsSelected(presenter, true);

            pivot = presenter;
        }

        /// <summary>
        /// With shift held, every visible row between the anchor and the target gets one value. If
        /// any row in the range differs from the anchor's state, the range takes the anchor's
        /// state; if all already match it, the range is flipped. Example: anchor selected, one
        /// unselected row in range gives all selected; all selected gives all cleared. Without
        /// shift, a fully selected row is cleared, any other row is selected, and it becomes the
        /// anchor.
        /// </summary>
        private void Select(ScenePresenter presenter)
        {
            if (InputHelper.IsAnyShiftPressed)
            {
                if (pivot == null)
                {
                    // With no anchor yet, the first root row serves as the anchor.
                    pivot = presenters[0];
                }

                IEnumerable<ScenePresenter> enumeration = controller.GetEnumerationOfAllVisible();

                GetIndexOfPivotAndTargetPresenters(enumeration, pivot, presenter, out int pivotIndex,
                    out int targetIndex);
                // If a row is missing from the visible enumeration its index stays -1, so the
                // range then starts at the first row.
                int startIndex = Mathf.Min(pivotIndex, targetIndex);
                int endIndex = Mathf.Max(pivotIndex, targetIndex);
                bool value = pivot.IsSelected;


                bool needToChangeSelectionStateToOpposite = true;
                int enumerationIndex = 0;
                foreach (ScenePresenter elementOfEnumeration in enumeration)
                {
                    if (enumerationIndex >= startIndex && enumerationIndex <= endIndex &&
                        elementOfEnumeration.IsSelected != value)
                    {
                        needToChangeSelectionStateToOpposite = false;
                        break;
                    }

                    enumerationIndex++;
                }

                if (needToChangeSelectionStateToOpposite)
                {
                    value = !value;
                }

                enumerationIndex = 0;
                foreach (ScenePresenter elementOfEnumeration in enumeration)
                {
                    if (enumerationIndex >= startIndex && enumerationIndex <= endIndex)
                    {
                        ToggleIsSelected(elementOfEnumeration, value, false);
                    }

                    enumerationIndex++;
                }

                RefreshSelection();
                return;
            }

            if (presenter.SelectionState == CheckboxState.Everything)
            {
                ToggleIsSelected(presenter, false, true);
            }
            else
            {
                ToggleIsSelected(presenter, true, true);
            }

            pivot = presenter;
        }

        /// <summary>
        /// Finds both positions in one pass, with -1 for a row that is not present. The early exit
        /// needs both indices above zero, so when either row is at index 0 the scan runs to the
        /// end.
        /// </summary>
        void GetIndexOfPivotAndTargetPresenters(IEnumerable<ScenePresenter> enumeration, ScenePresenter pivot,
            ScenePresenter target, out int pivotIndex, out int targetIndex)
        {
            pivotIndex = -1;
            targetIndex = -1;
            int i = 0;
            foreach (ScenePresenter element in enumeration)
            {
                if (element == pivot)
                {
                    pivotIndex = i;
                }

                if (element == target)
                {
                    targetIndex = i;
                }

                if (pivotIndex > 0 && targetIndex > 0)
                {
                    break;
                }

                i++;
            }
        }

        /// <summary>
        /// Selects the row's subtree when nothing in it is selected, and clears it when anything
        /// (partial or full) is selected.
        /// </summary>
        private void ToggleIsSelected(ScenePresenter presenter, bool changeSelection)
        {
            ToggleIsSelected(presenter, presenter.SelectionState == CheckboxState.Nothing, changeSelection);
        }

        /// <summary>
        /// Only leaves store a value; a parent passes it down to every descendant, and its own
        /// state is worked out later in RefreshPresenterSelectionState. Inner calls pass false so
        /// the refresh runs once.
        /// </summary>
        private void ToggleIsSelected(ScenePresenter presenter, bool value, bool changeSelection)
        {
            if (presenter.Children.Count == 0)
            {
                presenter.SetIsSelected(value);
            }
            else
            {
                foreach (ScenePresenter presenterChild in presenter.Children)
                {
                    ToggleIsSelected(presenterChild, value, false);
                }
            }

            if (changeSelection) RefreshSelection();
        }

        /// <summary>
        /// Recomputes row states for unfiltered roots and counts unfiltered rows, parents included,
        /// from the controller's self-and-children enumeration. The main checkbox gets 0 for none,
        /// 1 for all and 2 for some: 5 of 5 selected gives 1, 2 of 5 gives 2.
        /// </summary>
        private void RefreshSelection()
        {
            int selectedCount = 0;
            int totalCount = 0;
            int mainCheckboxState = -1;

            foreach (ScenePresenter presenter in presenters)
            {
                if (!presenter.isFiltered)
                {
                    RefreshPresenterSelectionState(presenter);

                    foreach (ScenePresenter child in controller.GetEnumerationOfSelfAndChildren(presenter))
                        if (!child.isFiltered)
                        {
                            totalCount++;

                            if (child.IsSelected)
                            {
                                selectedCount++;
                            }
                        }
                }
            }

            mainCheckboxState = selectedCount == 0 ? 0 : selectedCount == totalCount ? 1 : 2;

            someSelected = mainCheckboxState != 0;

            mainCheckbox.SetState(mainCheckboxState);

            controller.countAll = totalCount;
            controller.countSelected.Value = selectedCount;
            controller.RefreshSelectedText(selectedCount, totalCount);

            // Every refresh marks the current preset as edited, so callers that apply a preset
            // reset the flag afterwards.
            SetIsCurrentPresetChanged(true);
        }

        /// <summary>
        /// Works bottom-up: a leaf is Everything or Nothing from its own flag. A parent merges its
        /// children, where Something counts as both. A mix gives Something, only Everything gives
        /// Everything, and anything else gives Nothing. Example: children Everything and Nothing
        /// give Something. The parent's IsSelected is true only for Everything.
        /// </summary>
        private CheckboxState RefreshPresenterSelectionState(ScenePresenter presenter)
        {
            CheckboxState presenterSelectionState = CheckboxState.Nothing;

            if (presenter.Children.Count == 0)
            {
                presenterSelectionState = presenter.IsSelected ? CheckboxState.Everything : CheckboxState.Nothing;
            }
            else
            {
                bool everything = false;
                bool nothing = false;

                foreach (ScenePresenter child in presenter.Children)
                {
                    var childSelectionState = RefreshPresenterSelectionState(child);
                    switch (childSelectionState)
                    {
                        case CheckboxState.Nothing:
                            nothing = true;
                            break;
                        case CheckboxState.Something:
                            nothing = true;
                            everything = true;
                            break;
                        case CheckboxState.Everything:
                            everything = true;
                            break;
                    }
                }

                bool isSelected = false;
                if (everything && nothing)
                {
                    presenterSelectionState = CheckboxState.Something;
                }
                else if (everything)
                {
                    isSelected = true;
                    presenterSelectionState = CheckboxState.Everything;
                }

                presenter.SetIsSelected(isSelected);
            }

            presenter.SetSelectionState(presenterSelectionState);

            return presenterSelectionState;
        }

        /// <summary>
        /// Clears every leaf under every root, with no filter check, and refreshes only when asked.
        /// </summary>
        private void ClearSelection(bool changeSelection)
        {
            foreach (ScenePresenter presenter in presenters)
            {
                foreach (ScenePresenter child in controller.GetEnumerationOfSelfAndChildren(presenter))
                {
                    ToggleIsSelected(child, false, false);
                }
            }

            if (changeSelection) RefreshSelection();
        }
        /// <summary>
        /// Wraps and appends a preset without sorting the list.
        /// </summary>
        void AddLoadedPreset(LinkPreset p) { presetList.Add(VimLinkPresetToPreset(p)); }
        /// <summary>
        /// Builds the tree from the saved load state stored in props, used before the 3D scene
        /// opens.
        /// </summary>
        class SavedHeadStateGetter : IHeadDataProvider
        {
            public bool IsAllHeadsLoaded()
            {
                return props.Saved_IsAllHeadsLoaded();
            }

            /// <summary>
            /// A head with children counts as loaded only if all of its child heads are saved as
            /// loaded.
            /// </summary>
            public bool IsHeadLoaded(EntityID entity)
            {
                if (props.HasChildren(entity))
                {
                    return props.Saved_IsAllChildrenHeadsLoaded(entity);
                }

                return props.Saved_IsHeadLoaded(entity);
            }

            /// <summary>
            /// Only root entities (children of EntityID.Empty) go into the list. Each root's unit
            /// transform is reused for its whole subtree.
            /// </summary>
            public void LoadData(List<HeadData> heads)
            {
                heads.Clear();

                bool isLoaded = IsAllHeadsLoaded();
                foreach (EntityID entity in props.GetChildren(EntityID.Empty))
                {
                    vim.UnitTransform unitTransform = SceneProps.Instance.GetUnitTransform(entity);
                    HeadData data = LoadChildren(entity, isLoaded, unitTransform, heads);
                    heads.Add(data);
                }
            }

            /// <summary>
            /// Returns null for non-heads, which the parent then skips. The loaded flag is passed
            /// down: once all heads or an ancestor count as loaded, descendants inherit true
            /// without a query. Recursion stops at the lowest head.
            /// </summary>
            private HeadData LoadChildren(EntityID entity, bool isLoaded, vim.UnitTransform unitTransform, List<HeadData> heads)
            {
                if (props.IsHead(entity))
                {
                    IEnumerable<EntityID> children = props.GetChildren(entity);
                    bool isLowestHead = props.IsLowestHead(entity);
                    HeadData data = SceneAndSchedulerHelper.SpawnData(props.GetEvvirelName(entity), entity, props,
                        unitTransform);

                    if (!isLoaded)
                    {
                        isLoaded = IsHeadLoaded(entity);
                    }

                    data.IsLoaded = isLoaded;

                    if (!isLowestHead)
                    {
                        foreach (EntityID childEntity in children)
                        {
                            HeadData childData = LoadChildren(childEntity, isLoaded, unitTransform, heads);
                            if (childData != null)
                            {
                                data.Children.Add(childData);
                                childData.Parent = data;
                            }
                        }
                    }

                    return data;
                }

                return null;
            }
        }

        /// <summary>
        /// Builds the tree from the heads' current runtime load state, used when the user opens the
        /// window.
        /// </summary>
        class RuntimeHeadStateGetter : IHeadDataProvider
        {
            public bool IsAllHeadsLoaded()
            {
                // Never reports all heads loaded, so each state comes from the per-head walk.
                return false;
            }

            public bool IsHeadLoaded(EntityID entity)
            {
                return props.IsHeadLoaded(entity);
            }

            public void LoadData(List<HeadData> heads)
            {
                heads.Clear();

                foreach (EntityID entity in props.GetChildren(EntityID.Empty))
                {
                    vim.UnitTransform unitTransform = SceneProps.Instance.GetUnitTransform(entity);

                    HeadData data = LoadChildren(entity, unitTransform, heads);
                    heads.Add(data);
                }
            }

            /// <summary>
            /// Works out loaded states bottom-up: a leaf or lowest head asks props directly, and a
            /// parent is loaded only when every child head is loaded.
            /// </summary>
            private HeadData LoadChildren(EntityID entity, vim.UnitTransform unitTransform, List<HeadData> heads)
            {
                if (props.IsHead(entity))
                {
                    IEnumerable<EntityID> children = props.GetChildren(entity);
                    bool isLowestHead = props.IsLowestHead(entity);

                    HeadData data = SceneAndSchedulerHelper.SpawnData(props.GetEvvirelName(entity), entity, props,
                        unitTransform);

                    if (!isLowestHead && children.Any())
                    {
                        bool isParentLoaded = true;
                        foreach (EntityID childEntity in children)
                        {
                            HeadData childData = LoadChildren(childEntity, unitTransform, heads);
                            if (childData != null)
                            {
                                data.Children.Add(childData);
                                childData.Parent = data;
                                // Non-head children are skipped, so a parent whose children are
                                // all non-heads stays loaded (true).
                                isParentLoaded &= childData.IsLoaded;
                            }
                        }

                        data.IsLoaded = isParentLoaded;
                    }
                    else
                    {
                        data.IsLoaded = IsHeadLoaded(entity);
                    }

                    return data;
                }

                return null;
            }
        }

        /// <summary>
        /// The strategy that a Show method chooses. LoadData fills the given list with root
        /// HeadData nodes.
        /// </summary>
        interface IHeadDataProvider
        {
            bool IsAllHeadsLoaded();
            bool IsHeadLoaded(EntityID entity);
            void LoadData(List<HeadData> heads);
        }
    }
}

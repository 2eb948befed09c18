/*
 * Runs a window that shows a tree of scene presenters in a grid whose columns can be reordered and
 * resized, in one of three window states. The constructor restores the saved column order and
 * widths, links the viewer's buttons to the public events and registers this object with the
 * gesture system and the Input2 blockers. ApplyData builds the presenter tree from HeadData. Show
 * and Hide switch the window on and off, and Hide also saves the columns to PlayerPrefs and
 * releases the rows. A column drag runs Press, then DragStart (which calls DragStartHandled), then
 * Drag on each move and EndDragHandler on release, which can reorder the headers and push the new
 * order to every root presenter. CanRenameLink and CanRemoveLinks turn the selection count and the
 * 3D edit right into the enabled state of the rename and remove buttons.
 */
using aux;
using LitJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using static vim.Marker;
using Vector2 = UnityEngine.Vector2;

namespace ui.screens.SceneAndScheduler
{
    /// <summary>
    /// Handles gestures for the window and takes keyboard input once the constructor registers it
    /// as an Input2 blocker.
    /// </summary>
    public class SceneAndSchedulerController : IAdvancedGestureHandler, input2.IToggleConsumer
    {
        /// <summary>
        /// Default width for every column type except SCENE, which gets 92 in
        /// GetColumnsDefaultWidth.
        /// </summary>
        public const int DEFAULT_COLUMN_WIDTH = 162;
        public const int MIN_COLUMN_WIDTH = 70;

        #region Scene and data

        /// <summary>
        /// Holds only the root rows; deeper rows live in each presenter's Children. The search
        /// controller and the list builder get this same list instance, so ApplyData's Clear and
        /// Add calls reach them without being passed again.
        /// </summary>
        public List<ScenePresenter> ScenePresenters = new List<ScenePresenter>();
        #endregion

        #region Controllers

        private SceneAndSchedulerSearch searchController;
        private SelInspector.ScrollOnBorder scrollOnBorder;
        private PropsHelper.DropdownGestureBlocker dropdownsGestureBlocker;
        private DragAndDropHelper dragAndDropHelper;
        #endregion

        private List<input2.TriggerData> triggers;

        /// <summary>
        /// Consumers added through AddKeyConsumer get every input after this controller's own
        /// hotkeys have been checked.
        /// </summary>
        private input2.tools.ConsumersQueueAll keyConsumers = new input2.tools.ConsumersQueueAll("Scene and scheduler", true);

        /// <summary>
        /// Spawn raises this once for each presenter at any depth, so it counts every row in the
        /// tree, not just the roots. ApplyData resets it to zero first.
        /// </summary>
        public int countAll = 0;
        /// <summary>
        /// When this changes, the export button state is updated and CanRenameLink and
        /// CanRemoveLinks are recomputed.
        /// </summary>
        public EventedProperty<int> countSelected = new EventedProperty<int>();
        public CanRenameLink canRenameLinkProp;
        public CanRemoveLinks canRemoveLinksProp;
        private ProjectRightsObserver canEdit3dRightsObs = new ProjectRightsObserver(OP.EDIT3D);


        #region Events

        public event Action<ScenePresenter> Presenter_OnCheckboxClicked;
        public event Action<ScenePresenter> Presenter_OnClicked;
        public event Action<ScenePresenter> Presenter_OnRightClicked;
        public event Action RemoveBtn_OnClicked;
        public event Action RenameBtn_OnClicked;
        public event Action AcceptBtn_OnClicked;
        public event Action CancelBtn_OnClicked;
        public event Action OnSelectAllHotKeyPressed;
        public event Action OnButtonScheduleClicked;
        public event Action InfoBtn_OnClicked;
        public event Action ContextMenu_OnBeforeOpen;
        public event Action PresetList_OnBeforeOpen;
        public event Action OnSearchFieldFilteringEnded;
        #endregion
        /// <summary>
        /// Looked up through the singleton on every access, not cached.
        /// </summary>
        private SceneAndSchedulerViewer viewer { get { return Singleton<SceneAndSchedulerViewer>.Instance; } }

        public bool IsActive { get { return viewer.IsActive; } }

        private settings.Paramerters CurrentSettings { get { return Singleton<SettingsService>.Instance.CurrentSettings; } }
        /// <summary>
        /// Records the state passed to the last Show. Hide does nothing unless it is given the same
        /// state.
        /// </summary>
        private WindowState openedBy;
        public WindowState OpenedBy { get { return openedBy; } }
        /// <summary>
        /// Show sets this and SaveColumnsData clears it. Quit, pause and Hide can all call the
        /// save, but together they write at most once per Show.
        /// </summary>
        private bool needSave;
        /// <summary>
        /// Set when a drag starts; it picks the branch in Drag and EndDragHandler and goes back to
        /// NONE when the drag ends.
        /// </summary>
        private HoverTarget draggedElement;
        private string SaveKeyMain = "SceneAndSchedulerV5_columns";
        /// <summary>
        /// SetWindowState maps each value to a toolbar, a bottom layer and a title. Both LoadUnload
        /// states share a toolbar and a title but use different bottom layers.
        /// </summary>
        public enum WindowState
        {
            SceneAndScheduler,
            LoadUnloadLinksByUser,
            LoadUnloadLinksBefore3D
        }

        /// <summary>
        /// Columns are restored before the size and drag events are subscribed. At that point
        /// ScenePresenters is still empty, so there are no rows to resize yet.
        /// </summary>
        public SceneAndSchedulerController()
        {
            // The rights observer is started first, because CanRenameLink and CanRemoveLinks read
            // its Value when they are built further down.
            canEdit3dRightsObs.Awake();

            dropdownsGestureBlocker = new PropsHelper.DropdownGestureBlocker(
                viewer.sceneAndScheduleContextMenu,
                viewer.LoadUnloadContextMenu,
                viewer.LoadUnloadPresetListDropdown
            );

            LoadColumnsData();
            viewer.columnBuilder.OnRefreshSize += ColumnBuilder_OnRefreshSize;
            viewer.columnBuilder.OnStartDrag += ColumnBuilder_OnStartDrag;
            viewer.mainColumn.MainColumn = true;

            searchController = new SceneAndSchedulerSearch(viewer.Filter, ScenePresenters);
            searchController.OnFilteringEnded += SearchFieldFilteringEndedHandler;
            searchController.OnScrollToSelectedPresenterRequested += SearchController_OnScrollToSelectedPresenterRequested;

            // Scrolls only horizontally, and only while Drag reports the pointer to it during a
            // column drag.
            scrollOnBorder = new SelInspector.ScrollOnBorder(viewer.addScroll, viewer.columnBuilder.viewport, 0.1f, hor: true, ver: false, 40);
            // Because the list is linked by reference, the builder sees later changes once
            // SetDirty is called.
            viewer.listBuilder.LinkList(ScenePresenters);

            // The input window blocker is resolved lazily through the lambda, each time it is
            // needed.
            var inputWindowGestureBlocker = new DynamicWindowGestureBlocker(
                Singleton<PropsHelper.InputWindow>.IsInstantiated,
                () => PropsHelper.InputWindow.Instance.GetBlocker()
            );

            // The gesture system gets this controller together with three blockers: the clicks
            // panel, the input window and the dropdowns.
            viewer.gestureSystem.Refresh(new List<IGestureHandler>()
            {
                this,
                Singleton<ClicksBlockerPanel5>.Instance.GetBloker(),
                inputWindowGestureBlocker,
                dropdownsGestureBlocker
            });
            viewer.InfoButton.onClick.AddListener(() => InfoBtn_OnClicked?.Invoke());
            viewer.ContextMenuButton.BeforeOpening += () => ContextMenu_OnBeforeOpen?.Invoke();
            viewer.PresetListButton.BeforeOpening += () => PresetList_OnBeforeOpen?.Invoke();
            viewer.CloseButton.onClick.AddListener(() => CancelBtn_OnClicked?.Invoke());

            viewer.OnApplicationQuitEvent += OnApplicationQuit;
            viewer.OnApplicationPauseEvent += OnApplicationPause;
            viewer.OnUpdate += Tick;
            viewer.SceneAndSchedule_CopyColumnBtn.onClick.AddListener(OnCopyColumnBtnClicked);
            viewer.LoadUnload_CopyColumnBtn.onClick.AddListener(OnCopyColumnBtnClicked);
            viewer.ButtonScheduleExport.onClick.AddListener(() => OnButtonScheduleClicked?.Invoke());
            // The export button is shown only on a PC standalone build.
            viewer.ButtonScheduleExport.gameObject.SetActive(GlobalObservers.IsPC_Standalone.Value);

            viewer.RemoveBtn.onClick.AddListener(()=> RemoveBtn_OnClicked?.Invoke());
            viewer.RenameBtn.onClick.AddListener(() => RenameBtn_OnClicked?.Invoke());
            foreach (var b in viewer.AcceptButtons)
            {
                b.onClick.AddListener(() => AcceptBtn_OnClicked?.Invoke());
            }
            foreach (var b in viewer.CancelButtons)
            {
                b.onClick.AddListener(() => CancelBtn_OnClicked?.Invoke());
            }
            // Export can be clicked only when at least one row is selected.
            countSelected.SetHandlerAndRefresh(value => viewer.ButtonScheduleExport.interactable = value > 0);
            canRenameLinkProp = new CanRenameLink(countSelected, canEdit3dRightsObs);
            canRenameLinkProp.SetHandlerAndRefresh(value => viewer.RenameBtn.interactable = value);
            canRemoveLinksProp = new CanRemoveLinks(countSelected, canEdit3dRightsObs);
            canRemoveLinksProp.SetHandlerAndRefresh(value => viewer.RemoveBtn.interactable = value);
            // The helper calls DragStartHandled to decide whether a drag begins, and
            // EndDragHandler when the press is released.
            dragAndDropHelper = new DragAndDropHelper(DragStartHandled, EndDragHandler);

            // This registration is what makes Input2 call Consume and Fill on this object.
            LSingleton<input2.Input2>.Instance.RegisterBlocker(this);

            InitHotkeys();
        }
        public void AddKeyConsumer(input2.IToggleConsumer consumer)
        {
            keyConsumers.Register(consumer);
        }

        #region Public methods

        /// <summary>
        /// Releases the old rows and builds a presenter tree for each root HeadData. For example,
        /// two roots with three children each give countAll = 8. The label is then reset to show 8
        /// items with nothing selected; countSelected itself is left unchanged.
        /// </summary>
        public void ApplyData(List<HeadData> data)
        {
            ClearAndReleaseOldData();

            countAll = 0;
            for (int i = 0; i < data.Count; i++)
            {
                var p = Spawn(data[i], 0);
                ScenePresenters.Add(p);
            }
            viewer.listBuilder.SetDirty();

            RefreshSelectedText(0, countAll);
        }

        /// <summary>
        /// The order matters: the state is stored and needSave is set before the UI is shown. Both
        /// bottom layouts are marked for rebuild because SetWindowState has just switched which one
        /// is active.
        /// </summary>
        public void Show(WindowState source)
        {
            openedBy = source;
            needSave = true;
            SetIsVisible(true);
            SetWindowState(source);
            viewer.columnBuilder.RefreshColumnsCaption();
            LayoutRebuilder.MarkLayoutForRebuild(viewer.LayoutGroupBottomButtonsByUser);
            LayoutRebuilder.MarkLayoutForRebuild(viewer.LayoutGroupBottomButtonsBeforeLoad3D);
        }

        /// <summary>
        /// Columns are saved before the rows are released, and the search text is cleared so the
        /// next Show starts unfiltered.
        /// </summary>
        public void Hide(WindowState source)
        {
            if (openedBy == source)
            {
                SetIsVisible(false);
                SaveColumnsData();
                ClearAndReleaseOldData();
                searchController.ClearSearching();
            }
        }

        /// <summary>
        /// Walks every presenter depth-first, including collapsed and filtered rows, and returns
        /// the first one selected, or null if none is.
        /// </summary>
        public ScenePresenter GetSelectedPresenter()
        {
            foreach (var presenter in GetEnumerationOfAllPresenters())
            {
                if (presenter.IsSelected)
                {
                    return presenter;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks descendants at any depth; the selection state of the presenter passed in is not
        /// checked.
        /// </summary>
        public bool HasSelectedChild(ScenePresenter presenter)
        {
            foreach (var child in presenter.Children)
            {
                if (child.IsSelected || HasSelectedChild(child))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Save load

        private void OnApplicationQuit()
        {
            SaveColumnsData();
        }

        /// <summary>
        /// Saves only when the app is being paused, not when it resumes.
        /// </summary>
        private void OnApplicationPause(bool value)
        {
            if (value)
                SaveColumnsData();
        }

        /// <summary>
        /// Serialises the current column order and widths to JSON under SaveKeyMain.
        /// </summary>
        private void SaveColumnsData()
        {
            if (needSave)
            {
                needSave = false;
                var json = JsonMapper.ToJson(GetCurrentData());

                PlayerPrefs.SetString(SaveKeyMain, json);
            }
        }

        /// <summary>
        /// Reads the first ten headers in their on-screen order. order[i] is the column type shown
        /// at position i, and width[i] is its width rounded down, so 161.7 is stored as 161. It
        /// needs spawnedHeaders to hold at least ten entries.
        /// </summary>
        private SaveData GetCurrentData()
        {
            // SaveData is a value type here, which lets both fields be assigned before it is
            // returned.
            SaveData data;
            var count = 10;

            data.order = new int[count];
            data.width = new int[count];
            for (int i = 0; i < count; i++)
            {
                data.order[i] = (int)viewer.columnBuilder.spawnedHeaders[i].columnType;
                data.width[i] = Mathf.FloorToInt(viewer.columnBuilder.spawnedHeaders[i].width);
            }
            return data;
        }

        private void LoadColumnsData()
        {
            var data = LoadData();
            ApplyData(data);
        }

        /// <summary>
        /// Turns the stored ints back into ColumnType values and float widths for the column
        /// builder. It reads ten order entries, which FixDataIfNotValid guarantees.
        /// </summary>
        private void ApplyData(SaveData data)
        {
            var sort = new ColumnType[10];
            for (int i = 0; i < sort.Length; i++)
            {
                sort[i] = (ColumnType)data.order[i];
            }

            var width = new float[data.width.Length];
            for (int i = 0; i < width.Length; i++)
            {
                width[i] = data.width[i];
            }
            viewer.columnBuilder.Refresh(sort, width);
        }

        /// <summary>
        /// Starts from an empty SaveData when nothing is stored, and parses the JSON otherwise.
        /// Either way the result is repaired before it is used.
        /// </summary>
        private SaveData LoadData()
        {
            SaveData data = new SaveData();
            if (PlayerPrefs.HasKey(SaveKeyMain))
            {
                data = JsonMapper.ToObject<SaveData>(PlayerPrefs.GetString(SaveKeyMain));
            }
            data = FixDataIfNotValid(data);
            return data;
        }

        /// <summary>
        /// Each array is checked on its own and replaced if it is null or does not hold exactly ten
        /// entries. The default order is 0 to 9. Default widths are looked up by the type whose
        /// value equals the position: 92 for SCENE and 162 for the rest. A valid order paired with
        /// a broken width array keeps the order and resets only the widths.
        /// </summary>
        private SaveData FixDataIfNotValid(SaveData data)
        {
            var headersCount = 10;
            if (data.order == null || data.order.Length != headersCount)
            {
                data.order = new int[headersCount];
                for (int i = 0; i < headersCount; i++)
                {
                    data.order[i] = i;
                }
            }

            if (data.width == null || data.width.Length != headersCount)
            {
                data.width = new int[headersCount];
                for (int i = 0; i < headersCount; i++)
                {
                    data.width[i] = GetColumnsDefaultWidth((ColumnType)i);
                }
            }

            return data;
        }

        private int GetColumnsDefaultWidth(ColumnType type)
        {
            if (type == ColumnType.SCENE)
                return 92;
            else
                return DEFAULT_COLUMN_WIDTH;
        }
        #endregion

        #region Window

        /// <summary>
        /// Each state switches on one toolbar and turns off the other, and sets the bottom layer
        /// and the title.
        /// </summary>
        private void SetWindowState(WindowState state)
        {
            switch (state)
            {
                case WindowState.SceneAndScheduler:
                    EnableSceneAndSchedulerToolbar();
                    DisableBottomLayers();
                    viewer.WindowTitle.text = UserText.SceneAndSchedulerV5_Title_SceneAndScheduler;
                    break;
                case WindowState.LoadUnloadLinksByUser:
                    EnableLoadUnloadToolbar();
                    EnableLoadUnloadBottomLayer();
                    viewer.WindowTitle.text = UserText.SceneAndSchedulerV5_Title_LoadUnloadLinks;
                    break;
                case WindowState.LoadUnloadLinksBefore3D:
                    EnableLoadUnloadToolbar();
                    EnableLoadUnloadBeforeLoad3DBottomLayer();
                    viewer.WindowTitle.text = UserText.SceneAndSchedulerV5_Title_LoadUnloadLinks;
                    break;
            }
        }

        private void EnableSceneAndSchedulerToolbar()
        {
            viewer.SceneAndSchedulerToolbar.SetActive(true);
            viewer.LoadUnloadToolbar.SetActive(false);
        }
        private void EnableLoadUnloadToolbar()
        {
            viewer.SceneAndSchedulerToolbar.SetActive(false);
            viewer.LoadUnloadToolbar.SetActive(true);
        }
        private void DisableBottomLayers()
        {
            viewer.LoadUnloadBeforeLoad3DBottomLayer.SetActive(false);
            viewer.LoadUnloadByUserBottomLayer.SetActive(false);
        }
        private void EnableLoadUnloadBeforeLoad3DBottomLayer()
        {
            viewer.LoadUnloadBeforeLoad3DBottomLayer.SetActive(true);
            viewer.LoadUnloadByUserBottomLayer.SetActive(false);
        }
        private void EnableLoadUnloadBottomLayer()
        {
            viewer.LoadUnloadBeforeLoad3DBottomLayer.SetActive(false);
            viewer.LoadUnloadByUserBottomLayer.SetActive(true);
        }

        /// <summary>
        /// Switches gestures, the canvas and the list builder together, and pauses link
        /// notifications while the window is visible.
        /// </summary>
        private void SetIsVisible(bool value)
        {
            viewer.gestureSystem.SetActive(value, true);
            viewer.IsActive = value;
            viewer.canvas.enabled = value;
            viewer.listBuilder.IsActive = value;
            Singleton<notifications.NotificationViewer>.Instance.TogglePauseForLinks(value);
        }
        #endregion
        #region Presenters

        /// <summary>
        /// The list is refreshed first so that row heights are current before the offset is
        /// measured. The scroll itself waits a frame in the coroutine.
        /// </summary>
        public void ScrollTo(ScenePresenter presenter)
        {
            viewer.listBuilder.ForceRefresh();
            float position = GetPositionOfPresenter(presenter);
            viewer.StartCoroutine(ScrollToCrt(position));
        }
        /// <summary>
        /// Scrolls only when exactly one row is selected.
        /// </summary>
        private void SearchController_OnScrollToSelectedPresenterRequested()
        {
            var selected = GetSelectedPresenter();
            if (countSelected.Value == 1 && selected != null)
                ScrollTo(selected);
        }

        /// <summary>
        /// Waits one frame, then puts the row's centre in the middle of the viewport. For example,
        /// height 500 with a 300-pixel viewport gives offset 350, while height 100 gives max(0,
        /// -50) = 0.
        /// </summary>
        private IEnumerator ScrollToCrt(float height)
        {
            yield return null;
            var containerHeight = viewer.addScroll.viewport.rect.height;
            UIHelper.SetTopOffset(viewer.addScroll, Mathf.Max(0, height - containerHeight / 2f));
            viewer.listBuilder.SetDirty();
        }

        /// <summary>
        /// Adds up the heights of the visible rows above the presenter, plus half its own height.
        /// Rows of 20, 20 and 40 with the third as target give 20 + 20 + 20 = 60. A presenter
        /// hidden by a collapsed ancestor or a filter returns 0, which is the top of the list.
        /// </summary>
        private float GetPositionOfPresenter(ScenePresenter presenter)
        {
            float height = 0;
            var isFound = false;
            foreach (var foundPresenter in GetEnumerationOfAllVisible())
            {
                if (foundPresenter == presenter)
                {
                    isFound = true;
                    height += foundPresenter.height / 2;
                    break;
                }
                height += foundPresenter.height;
            }
            if (!isFound)
            {
                height = 0;
            }
            return height;
        }

        /// <summary>
        /// The filter is checked for each row on its own. A filtered row is skipped, but its
        /// expanded unfiltered descendants are still returned.
        /// </summary>
        public IEnumerable<ScenePresenter> GetEnumerationOfAllVisible()
        {
            foreach (var presenter in ScenePresenters)
            {
                foreach (var child in GetEnumerationOfVisible(presenter))
                {
                    if (!child.isFiltered)
                    {
                        yield return child;
                    }
                }
            }
        }

        /// <summary>
        /// Pre-order walk that descends only into expanded presenters; the starting presenter is
        /// always returned.
        /// </summary>
        public IEnumerable<ScenePresenter> GetEnumerationOfVisible(ScenePresenter presenter)
        {
            yield return presenter;
            if (presenter.IsExpanded)
            {
                foreach (ScenePresenter child in presenter.Children)
                {
                    foreach (var foundChild in GetEnumerationOfVisible(child))
                    {
                        yield return foundChild;
                    }
                }
            }
        }

        private void OnCopyColumnBtnClicked()
        {
            var columnsTypeOrder = viewer.columnBuilder.GetColumnsTypeOrder();
            CopyColumnHelper.StartSave(columnsTypeOrder, ScenePresenters);
        }

        /// <summary>
        /// Shows the drag ghost at the width of the column being dragged.
        /// </summary>
        private void ColumnBuilder_OnStartDrag(float width)
        {
            viewer.dragGhost.gameObject.SetActive(true);
            viewer.dragGhost.SetWidth(width);
        }

        /// <summary>
        /// Collects the header widths in their current order and passes them to each root
        /// presenter.
        /// </summary>
        private void ColumnBuilder_OnRefreshSize()
        {
            float[] widths = new float[viewer.columnBuilder.spawnedHeaders.Count];
            for (int i = 0; i < widths.Length; i++)
            {
                widths[i] = viewer.columnBuilder.spawnedHeaders[i].width;
            }

            foreach (ScenePresenter presenter in ScenePresenters)
            {
                presenter.RefreshSize(widths);
            }
        }

        /// <summary>
        /// Runs every frame through viewer.OnUpdate.
        /// </summary>
        private void Tick()
        {
            foreach (ScenePresenter presenter in ScenePresenters)
            {
                presenter.Tick();
            }
            dragAndDropHelper.Tick();
        }

        /// <summary>
        /// Releases every presenter at every depth, then empties the root list.
        /// </summary>
        private void ClearAndReleaseOldData()
        {
            foreach (ScenePresenter presenter in ScenePresenters)
            {
                foreach (ScenePresenter child in GetEnumerationOfSelfAndChildren(presenter))
                {
                    child.Release();
                }
            }
            ScenePresenters.Clear();
        }

        /// <summary>
        /// Full pre-order walk over every tree that ignores both expansion and filtering.
        /// </summary>
        public IEnumerable<ScenePresenter> GetEnumerationOfAllPresenters()
        {
            foreach (ScenePresenter presenter in ScenePresenters)
            {
                foreach (var child in GetEnumerationOfSelfAndChildren(presenter))
                {
                    yield return child;
                }
            }
        }

        public IEnumerable<ScenePresenter> GetEnumerationOfSelfAndChildren(ScenePresenter presenter)
        {
            yield return presenter;
            foreach (ScenePresenter child in presenter.Children)
            {
                foreach (var foundChild in GetEnumerationOfSelfAndChildren(child))
                {
                    yield return foundChild;
                }
            }
        }

        /// <summary>
        /// The copy-column button is updated only in the SceneAndScheduler state. Zero selected
        /// shows the item count only, for example 8 items; otherwise the label reads as selected of
        /// all.
        /// </summary>
        public void RefreshSelectedText(int selected, int all)
        {
            if (openedBy == WindowState.SceneAndScheduler)
            {
                viewer.SceneAndSchedule_CopyColumnBtn.interactable = selected > 0;
            }
            var text = "";
            if (selected == 0)
            {
                text = string.Format(UserText.XItemsFormat, all);
            }
            else
            {
                text = string.Format(UserText.SelectedOf, selected, all);
            }
            viewer.textSelectedOf.text = text;
        }

        /// <summary>
        /// Recursively creates a presenter and all its descendants, counting each one in countAll.
        /// Levels 0 and 1 start expanded, so roots and their direct children are open and
        /// grandchildren are collapsed.
        /// </summary>
        private ScenePresenter Spawn(HeadData data, int level)
        {
            countAll++;
            var presenter = new ScenePresenter(data, viewer.mainParent, viewer.addParent, viewer.mainPrefab, viewer.addPrefab);
            if (level < 2)
            {
                presenter.SetIsExpanded(value: true, byUser: true);
            }
            // Needs the headers to exist already, which the constructor ensures by calling
            // LoadColumnsData first.
            presenter.RefreshDataOrder(viewer.columnBuilder.spawnedHeaders);

            // Each lambda captures its own presenter, so every row raises the controller's events
            // with itself as the argument.
            presenter.OnClick += () => Presenter_OnClick(presenter);

            presenter.OnRightClick += () => Presenter_OnRightClick(presenter);

            presenter.OnCheckboxClick += () => Presenter_OnCheckboxClick(presenter);

            presenter.OnExpandClick += () => Presenter_OnExpandClick(presenter);

            foreach (HeadData childData in data.Children)
            {
                var childPresenter = Spawn(childData, level + 1);
                childPresenter.SetParent(presenter);
                presenter.Children.Add(childPresenter);
            }
            return presenter;
        }

        private void Presenter_OnExpandClick(ScenePresenter presenter)
        {
            SetPresenterIsExpander(presenter, !presenter.IsExpanded);
        }

        /// <summary>
        /// Releases the presenter and its whole subtree so the list builder can rebuild the rows
        /// after SetDirty.
        /// </summary>
        public void SetPresenterIsExpander(ScenePresenter presenter, bool value)
        {
            presenter.SetIsExpanded(value, true);
            ReleaseSelfAndChilds(presenter);
            viewer.listBuilder.SetDirty();
        }

        private void ReleaseSelfAndChilds(ScenePresenter presenter)
        {
            presenter.Release();
            foreach (var child in presenter.Children)
            {
                ReleaseSelfAndChilds(child);
            }
        }

        private void Presenter_OnCheckboxClick(ScenePresenter presenter)
        {
            Presenter_OnCheckboxClicked?.Invoke(presenter);
        }
        private void Presenter_OnRightClick(ScenePresenter presenter)
        {
            Presenter_OnRightClicked?.Invoke(presenter);
        }

        private void SearchFieldFilteringEndedHandler()
        {
            viewer.listBuilder.SetDirty();
            OnSearchFieldFilteringEnded?.Invoke();
        }

        /// <summary>
        /// External listeners are notified first, then the search controller is given the click.
        /// </summary>
        private void Presenter_OnClick(ScenePresenter presenter)
        {
            Presenter_OnClicked?.Invoke(presenter);
            this.searchController.Presenter_OnClicked(presenter);
        }
        #endregion

        #region Gesture handling

        /// <summary>
        /// Never blocks mouse-down. Click, DoubleClick, Wheel and ZoomGesture are consumed whenever
        /// the window is active.
        /// </summary>
        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            return IsConsumeGesture();
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return IsConsumeGesture();
        }

        /// <summary>
        /// Tells the drag helper what is under the pointer. The second argument is true for a
        /// border or the main column and false for a header drag area. The return value depends
        /// only on whether the window is active.
        /// </summary>
        public bool Press(Vector2 mouse)
        {
            if (IsConsumeGesture())
            {
                if (viewer.mainColumn.ConsumeHover(mouse))
                {
                    dragAndDropHelper.OnPress(mouse, true);
                }
                else
                {
                    var target = viewer.columnBuilder.ConsumeHover(mouse);
                    if (target == HoverTarget.DRAGAREA)
                    {
                        dragAndDropHelper.OnPress(mouse, false);
                    }
                    else if (target == HoverTarget.BORDER)
                    {
                        dragAndDropHelper.OnPress(mouse, true);
                    }
                }
            }
            return IsConsumeGesture();
        }
        public void PressUp()
        {
            dragAndDropHelper.OnPressUp();
        }
        public bool RightClick(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// Picks the cursor from the hover target and claims the hover while active, even when
        /// nothing is under the pointer.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            if (IsConsumeGesture())
            {
                var cursor = CursorManager.CURSOR.eNONE;
                var target = GetCurrentHoverTarget(mouse);
                switch (target)
                {
                    case HoverTarget.BORDER:
                        cursor = CursorManager.CURSOR.eDRAG_HORIZONTAL;
                        break;
                    case HoverTarget.DRAGAREA:
                        cursor = CursorManager.CURSOR.eDRAG;
                        break;
                }
                CursorManager.SetCursor(cursor);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The main column is checked first, and any hover over it counts as BORDER.
        /// </summary>
        private HoverTarget GetCurrentHoverTarget(Vector2 mouse)
        {
            var hover = HoverTarget.NONE;
            if ( viewer.mainColumn.ConsumeHover(mouse))
            {
                hover = HoverTarget.BORDER;
            }
            else
            {
                hover = viewer.columnBuilder.ConsumeHover(mouse);
            }
            return hover;
        }

        /// <summary>
        /// The helper decides through DragStartHandled whether this drag is taken.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return dragAndDropHelper.OnDragStart(mouseFrom);
        }

        /// <summary>
        /// Finds what is being dragged from the start point with a zero delta. The ghost is shown
        /// only for a column drag area.
        /// </summary>
        private bool DragStartHandled(Vector2 mouse)
        {
            var consumeStart = IsConsumeGesture();
            if (consumeStart)
            {
                draggedElement = GetConsumeDragStartElement(mouse, Vector2.zero);
                if (draggedElement == HoverTarget.DRAGAREA)
                {
                    viewer.dragGhost.gameObject.SetActive(true);
                }
            }
            return consumeStart;
        }

        /// <summary>
        /// The main column gets the first chance; the header builder is asked only if the main
        /// column returns NONE.
        /// </summary>
        private HoverTarget GetConsumeDragStartElement(Vector2 mouseFrom, Vector2 delta)
        {
            var draggedElement = HoverTarget.NONE;
            draggedElement = viewer.mainColumn.ConsumeDragStart(mouseFrom, delta);
            if (draggedElement == HoverTarget.NONE)
            {
                draggedElement = viewer.columnBuilder.ConsumeDragStart(mouseFrom, delta);
            }
            return draggedElement;
        }
        /// <summary>
        /// Both branches need an active window and the pointer inside the window content. A border
        /// drag resizes the main column, or the right border of a header if the main column does
        /// not take it. A column drag places the drop line at the reported x position once the drag
        /// has started. In any other case the drop line is hidden.
        /// </summary>
        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            if (draggedElement == HoverTarget.BORDER && IsConsumeGesture()
                && ConsumeByContent(mouseFrom))
            {
                scrollOnBorder.OnMouseHover(mouseFrom);
                if (!viewer.mainColumn.ConsumeDrag(mouseFrom, delta))
                {
                    viewer.columnBuilder.ConsumeDragRightBorder(mouseFrom, delta);
                }
                viewer.DropLine.gameObject.SetActive(false);
            }
            else if (draggedElement == HoverTarget.DRAGAREA && IsConsumeGesture()
                && ConsumeByContent(mouseFrom))
            {
                var dragResult = viewer.columnBuilder.ConsumeDragColumn(mouseFrom, delta);
                if (dragResult.IsStarted)
                {
                    scrollOnBorder.OnMouseHover(mouseFrom);
                    viewer.DropLine.transform.position = new Vector2(dragResult.DropLinePos, viewer.DropLine.transform.position.y);
                    viewer.DropLine.gameObject.SetActive(true);
                }
            }
            else
            {
                viewer.DropLine.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Converts UI coordinates to screen coordinates before testing against the content rect.
        /// </summary>
        private bool ConsumeByContent(Vector2 mousePos)
        {
            mousePos = UnityHelpers.AdoptUIToScreen(mousePos);
            var consume = RectTransformUtility.RectangleContainsScreenPoint(viewer.WindowContentRT, mousePos);
            return consume;
        }
        /// <summary>
        /// Drag end is handled by EndDragHandler, which the drag helper calls.
        /// </summary>
        public void FinishDrag()
        {

        }

        /// <summary>
        /// Moves a header with remove-then-insert. Dragging index 1 to drop index 4 shifts later
        /// headers left, so it is inserted at 3, just before the header that was at 4. Dragging 3
        /// to 1 needs no shift. All root presenters are then given the new order.
        /// </summary>
        private void DropColumn(int droppedIndex)
        {
            var draggedInd = viewer.columnBuilder.draggedIndex;
            if (draggedInd < droppedIndex)
            {
                droppedIndex--;
            }

            var draggedHeader = viewer.columnBuilder.spawnedHeaders[draggedInd];
            viewer.columnBuilder.spawnedHeaders.RemoveAt(draggedInd);
            viewer.columnBuilder.spawnedHeaders.Insert(droppedIndex, draggedHeader);

            viewer.columnBuilder.RefreshPositions();
            foreach (ScenePresenter presenter in ScenePresenters)
            {
                presenter.RefreshDataOrder(viewer.columnBuilder.spawnedHeaders);
            }
        }

        public bool Wheel(Vector2 center, float value)
        {
            return IsConsumeGesture();
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return IsConsumeGesture();
        }

        private bool IsConsumeGesture()
        {
            return IsActive;
        }
        /// <summary>
        /// Reads the mouse in screen space and converts it to UI space, because ConsumeByContent
        /// expects UI coordinates. The main column drag is always ended. The headers are reordered
        /// only for a column drag dropped on a header (index &gt;= 0) inside the content. The drop
        /// line, ghost, draggedIndex and draggedElement are reset on every path.
        /// </summary>
        private void EndDragHandler()
        {
            var mousePoint = UnityHelpers.AdoptScreenToUI(Input.mousePosition);
            viewer.mainColumn.EndDragging();
            if (ConsumeByContent(mousePoint))
            {
                var droppedIndex = viewer.columnBuilder.GetIndexOfDropConsumedHead(mousePoint);
                if (draggedElement == HoverTarget.DRAGAREA)
                {
                    if (droppedIndex >= 0)
                    {
                        DropColumn(droppedIndex);
                        Statistics.AddStat(StatActionType.SceneAndSchedulerColumnSwapped);
                    }
                }
            }

            viewer.DropLine.gameObject.SetActive(false);
            viewer.dragGhost.gameObject.SetActive(false);
            viewer.columnBuilder.draggedIndex = -1;
            draggedElement = HoverTarget.NONE;
        }
        #endregion

        /// <summary>
        /// The only hotkey registered here is Ctrl+A, with the LeftControl key.
        /// </summary>
        private void InitHotkeys()
        {
            triggers = new List<input2.TriggerData>();
            triggers.Add(new input2.TriggerData("Select all", KeyCtrlAHandler, new[] { new input2.HotKeyConfig(KeyCode.A, new[] { KeyCode.LeftControl }) }));
        }

        private void KeyCtrlAHandler()
        {
            OnSelectAllHotKeyPressed?.Invoke();
        }

        /// <summary>
        /// This controller's own triggers are checked before the registered key consumers.
        /// </summary>
        public void Consume(input2.IReusableData inputData)
        {
            input2.Strategy.Consume(inputData, triggers);
            keyConsumers.Consume(inputData);
        }

        public void Fill(input2.Input2Log log)
        {
            keyConsumers.Fill(log);
        }
    }


    /// <summary>
    /// True only when exactly one row is selected and the 3D edit right is held. It is recomputed
    /// whenever either input changes.
    /// </summary>
    public class CanRenameLink : EventedProperty<bool>
    {
        private EventedProperty<int> countSelected;
        private ProjectRightsObserver canEdit3DRightsObs;
        public CanRenameLink(EventedProperty<int> countSelected, ProjectRightsObserver canEdit3DRightsObs)
        {
            this.canEdit3DRightsObs = canEdit3DRightsObs;
            canEdit3DRightsObs.OnChanged += value => Refresh();

            this.countSelected = countSelected;
            countSelected.OnChanged += value => Refresh();
        }

        private void Refresh()
        {
            Value = countSelected.Value == 1 && canEdit3DRightsObs.Value;
        }
    }

    /// <summary>
    /// True when at least one row is selected and the 3D edit right is held. It is recomputed
    /// whenever either input changes.
    /// </summary>
    public class CanRemoveLinks : EventedProperty<bool>
    {
        private EventedProperty<int> countSelected;
        private ProjectRightsObserver canEdit3DRightsObs;
        public CanRemoveLinks(EventedProperty<int> countSelected, ProjectRightsObserver canEdit3DRightsObs)
        {
            this.canEdit3DRightsObs = canEdit3DRightsObs;
            canEdit3DRightsObs.OnChanged += value => Refresh();

            this.countSelected = countSelected;
            countSelected.OnChanged += value => Refresh();
        }

        private void Refresh()
        {
            Value = countSelected.Value > 0 && canEdit3DRightsObs.Value;
        }
    }

    /// <summary>
    /// Returned by ConsumeDragColumn. Drag shows the drop line only when IsStarted is set and uses
    /// DropLinePos as its x position.
    /// </summary>
    public struct DragResult
    {
        public bool IsStarted;
        public HoverTarget DraggedElement;
        public float DropLinePos;
        public DragResult(bool isStarted, HoverTarget element, float dropLinePos)
        {
            IsStarted = isStarted;
            DraggedElement = element;
            DropLinePos = dropLinePos;
        }
    }
}

/*
 * Runs a screen that lists archived clash tests, lets the user select rows and restores the
 * selected tests. Awake wires everything once: change observers, resizable column headers, the
 * search filter, the list builder, the buttons and the hotkeys. Open and Close then empty the
 * presenters list and switch the canvas, gestures and list builder together. Rows arrive through a
 * ClashTestsManager request callback. Each presenter keeps its own selection flag, and pivot holds
 * the anchor row for Shift ranges and arrow moves. While the screen is active, per-frame ticks
 * keep the additional-columns pane the same height as the main list and as wide as its columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClashDetection.ArchivedTestsScreen;
using aux;
using input2;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    /// <summary>
    /// Handles gestures only to resize columns, and takes hotkeys and arrow keys through Consume;
    /// Awake registers it with Input2 as a blocker.
    /// </summary>
    public class ArchivedClashTestsScreen : MonoBehaviour, IAdvancedGestureHandler, IToggleConsumer
    {
        [SerializeField] private ArchivedClashTestsScreenView view;

        public bool IsActive { get; private set; }

        private HeaderPresenter mainHeader;
        private List<HeaderPresenter> headers;
        /// <summary>
        /// Created at declaration because Awake hands this same instance to SearchComponent and
        /// ElementsHolderCustom, so it must be cleared and refilled in place; assigning a new list
        /// would leave both holding the old one.
        /// </summary>
        private List<ArchivedTestPresenter> presenters = new List<ArchivedTestPresenter>();
        private ArchivedTestPresenter.Context presenterContext;
        private HeightChangeObserver mainScrollContentHeightObs;
        private ResizableColumnBuilder resizableHeadersBuilder = new ResizableColumnBuilder();
        private SearchComponent searchComponent;
        /// <summary>
        /// Anchor row for Shift ranges and arrow navigation; it is reset to null on every Open and
        /// Close.
        /// </summary>
        private ArchivedTestPresenter pivot;
        private WidthChangeObserver addScrollViewportWidthObs;

        private Action onCloseRequested;

        private void Awake()
        {
            // Copies the main list's content height onto the additional pane's content so both
            // panes scroll over the same height; the observer only reports from Tick in Update.
            mainScrollContentHeightObs = new HeightChangeObserver(view.MainScrollRect.content);
            mainScrollContentHeightObs.OnChanged += () =>
            {
                view.AddScrollRect.content.sizeDelta = new Vector2(view.AddScrollRect.content.sizeDelta.x,
                                                                   view.MainScrollRect.content.sizeDelta.y);
            };
            // The additional content is never narrower than its viewport, so a viewport resize
            // must recompute the column widths.
            addScrollViewportWidthObs = new WidthChangeObserver(view.AddScrollRect.viewport);
            addScrollViewportWidthObs.OnChanged += () =>
            {
                RefreshMainAndAddHeadersWidth();
            };

            view.GestureSystem.Refresh(new List<IGestureHandler> { this });
            resizableHeadersBuilder.OnMainHeaderWidthChanged += RefreshMainAndAddHeadersWidth;
            resizableHeadersBuilder.OnHeaderWidthChanged += HeaderChangedWidthHandler;


            // The search component filters the live presenters list, and the list builder is
            // marked dirty afterwards so it lays out only the rows still visible.
            searchComponent = new SearchComponent(view.Filter, presenters);
            searchComponent.OnSearchingEnded += () =>
            {
                view.ListBuilder.SetDirty();
            };
            // Must run before presenterContext is built, because the context copies the headers
            // reference; built later, Headers would be null.
            BuildHeadersAndHolder();
            SetupListBuilder();

            presenterContext = new ArchivedTestPresenter.Context
            {
                Headers = headers,
                MainViewPrefab = view.ArchiverPresenterMainViewPrefab,
                AddViewPrefab = view.ArchiverPresenterAddViewPrefab,
                AddViewParent = view.PresentersAddViewParent
            };

            view.ButtonClose.onClick.AddListener(() =>
            {
                onCloseRequested?.Invoke();
            });
            view.ButtonRestore.onClick.AddListener(ButtonRestoreClickHandler);

            InitHotkeys();

            Input2.Instance.RegisterBlocker(this);
        }

        private void Update()
        {
            if (IsActive)
            {
                mainScrollContentHeightObs.Tick();
                addScrollViewportWidthObs.Tick();
            }
        }

        /// <summary>
        /// Clears before activating so rows from an earlier session are released; the stored
        /// callback is what the Close and Restore buttons invoke.
        /// </summary>
        public void Open(Action onCloseRequestHandler)
        {
            onCloseRequested = onCloseRequestHandler;
            ClearPreviousData();
            SetIsActive(true);
            LoadArchivedTests();

            searchComponent.Clear();
        }

        public void Close()
        {
            ClearPreviousData();
            SetIsActive(false);
        }

        /// <summary>
        /// Each presenter is released before the list drops it, and pivot is cleared so it never
        /// points at a released row.
        /// </summary>
        private void ClearPreviousData()
        {
            pivot = null;
            foreach (var presenter in presenters)
            {
                presenter.Release();
            }
            presenters.Clear();
        }

        private void SetIsActive(bool value)
        {
            IsActive = value;
            view.GestureSystem.SetActive(value, true);
            view.ListBuilder.IsActive = value;
            view.Canvas.enabled = value;
        }

        /// <summary>
        /// The list is already empty here, so clearing the selection only disables the Restore
        /// button until rows are picked.
        /// </summary>
        private void LoadArchivedTests()
        {
            ClearSelection(true);
            ClashTestsManager.Instance.RequestGetArchivedTests(listOfData =>
            {
                int countOfData = 0;
                // A null result is shown as zero tests in the caption.
                if (listOfData != null)
                {
                    countOfData = listOfData.Count;
                    foreach (ArchivedTestData testData in listOfData)
                    {
                        SpawnPresenter(testData);
                    }
                }
                view.ClashTestsCaption.text = string.Format(UserText.ArchivedClashTest_ArchivedClashTests, countOfData);
            });
        }

        /// <summary>
        /// The handlers capture this presenter, so click events know their row; each added row
        /// marks the list builder dirty.
        /// </summary>
        private void SpawnPresenter(ArchivedTestData data)
        {
            var presenter = new ArchivedTestPresenter(data, presenterContext);
            presenter.OnClicked += () =>
            {
                PresenterClickHandler(presenter);
            };
            presenter.OnToggleClicked += () =>
            {
                PresenterToggleClickHandler(presenter);
            };
            presenters.Add(presenter);
            view.ListBuilder.SetDirty();
        }

        /// <summary>
        /// Ctrl+Shift adds the pivot-to-row range to the current selection, Ctrl alone flips this
        /// row, Shift alone replaces the selection with the range, and a plain click clears the
        /// selection and then selects this row. In every case the clicked row becomes the new
        /// pivot.
        /// </summary>
        private void PresenterClickHandler(ArchivedTestPresenter presenter)
        {
            bool isControl = InputHelper.IsAnyControlPressed;
            bool isShift = InputHelper.IsAnyShiftPressed;

            if (isControl)
            {
                if (isShift)
                {
                    ShiftSelection(presenter);
                }
                else
                {
                    ToggleIsPresenterSelected(presenter, false);
                }
            }
            else if (isShift)
            {
                ClearSelection(false);
                ShiftSelection(presenter);
            }
            else
            {
                ClearSelection(false);
                ToggleIsPresenterSelected(presenter, false);
            }

            pivot = presenter;
            RefreshSelection();
        }

        /// <summary>
        /// Works on visible rows only. If any row in the range is unselected, the whole range is
        /// selected; otherwise the whole range is deselected. Example: pivot at 1, click at 4, all
        /// of rows 1 to 4 selected, so all four are deselected; if row 3 were unselected, all four
        /// would be selected. A null or hidden pivot gives -1, so the range starts at the first
        /// visible row.
        /// </summary>
        private void ShiftSelection(ArchivedTestPresenter presenter)
        {
            var visiblePresenters = GetAllVisiblePresenters();
            int pivotIndex = GetIndexOrZero(visiblePresenters, pivot);
            int curIndex = GetIndexOrZero(visiblePresenters, presenter);
            int minIndex = Mathf.Min(pivotIndex, curIndex);
            int maxIndex = Mathf.Max(pivotIndex, curIndex);
            bool toSelect = false;
            int index = 0;
            foreach (var pres in visiblePresenters)
            {
                if (index >= minIndex && index <= maxIndex && pres.IsSelected == false)
                {
                    toSelect = true;
                    break;
                }
                index++;
            }

            index = 0;
            foreach (var pres in visiblePresenters)
            {
                if (index >= minIndex && index <= maxIndex)
                {
                    ToggleIsPresenterSelected(pres, false, toSelect);
                }
                index++;
            }
        }

        /// <summary>
        /// Compares by reference. It returns -1 for a null presenter or one not found in the
        /// sequence.
        /// </summary>
        private int GetIndexOrZero(IEnumerable<ArchivedTestPresenter> enumOfPresenters,
                                    ArchivedTestPresenter presenter)
        {
            if (presenter == null)
            {
                return -1;
            }
            int index = 0;
            foreach (var pres in enumOfPresenters)
            {
                if (pres == presenter)
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        /// <summary>
        /// The row checkbox adds to the selection instead of replacing it; a plain toggle also
        /// refreshes the Restore button.
        /// </summary>
        private void PresenterToggleClickHandler(ArchivedTestPresenter presenter)
        {
            if (InputHelper.IsAnyShiftPressed)
            {
                ShiftSelection(presenter);
            }
            else
            {
                ToggleIsPresenterSelected(presenter, true);
            }
            pivot = presenter;
        }

        private void SetupListBuilder()
        {
            var holder = new ElementsHolderCustom<ArchivedTestPresenter>(presenters);
            view.ListBuilder.LinkList(holder);
        }

        /// <summary>
        /// Name is kept apart as the main, left-pane column; the other eight headers feed both the
        /// resize builder and every presenter through the context.
        /// </summary>
        private void BuildHeadersAndHolder()
        {
            mainHeader = new HeaderPresenter(view.NameHeader, HeaderPresenter.eHeaderType.Name);

            headers = new List<HeaderPresenter>
            {
                new HeaderPresenter(view.NumberHeader, HeaderPresenter.eHeaderType.Number),
                new HeaderPresenter(view.DeletedAtHeader, HeaderPresenter.eHeaderType.DeletedAt),
                new HeaderPresenter(view.DeletedByHeader, HeaderPresenter.eHeaderType.DeletedBy),
                new HeaderPresenter(view.CreatedAtHeader, HeaderPresenter.eHeaderType.CreatedAt),
                new HeaderPresenter(view.CreatedByHeader, HeaderPresenter.eHeaderType.CreatedBy),
                new HeaderPresenter(view.TotalClashesHeader, HeaderPresenter.eHeaderType.TotalClashes),
                new HeaderPresenter(view.ClashGroupsHeader, HeaderPresenter.eHeaderType.ClashGroups),
                new HeaderPresenter(view.IssuesHeader, HeaderPresenter.eHeaderType.Issues)
            };

            var holder = new HeadersHolder(headers);
            resizableHeadersBuilder.LinkHeaders(mainHeader, holder);
        }

        /// <summary>
        /// Adapts the header list for ResizableColumnBuilder. Get clamps the index, so with eight
        /// headers index 10 returns the last header and -1 the first; it returns null when the list
        /// is empty or missing.
        /// </summary>
        public class HeadersHolder : ResizableColumnBuilder.IHeadersHolder
        {
            private List<HeaderPresenter> headers;
            public int Count
            {
                get
                {
                    if (headers == null)
                    {
                        return 0;
                    }
                    return headers.Count;
                }
            }

            public HeadersHolder(List<HeaderPresenter> headers)
            {
                this.headers = headers;
            }

            public ResizableColumnBuilder.IHeader Get(int index)
            {
                if (Count == 0)
                {
                    return null;
                }
                index = Mathf.Clamp(index, 0, headers.Count - 1);
                return headers[index];
            }
        }

        /// <summary>
        /// Resizing one additional column changes the pane width and the position of every row's
        /// cells.
        /// </summary>
        private void HeaderChangedWidthHandler()
        {
            RefreshAdditionalColumnsViewWidth();
            foreach (var presenter in presenters)
            {
                presenter.RefreshColumnsSizeAndPosition();
            }
        }

        /// <summary>
        /// The main pane takes the Name header's width.
        /// </summary>
        private void RefreshMainAndAddHeadersWidth()
        {
            view.MainScrollLayoutElement.preferredWidth = mainHeader.Width;
            RefreshAdditionalColumnsViewWidth();
        }

        /// <summary>
        /// Sums every column except the main one. Rows and the header strip get the larger of that
        /// sum and the viewport width, so they line up and always fill the view. Example: columns
        /// of 600 in an 800 viewport give 800 with no scrolling; columns of 1000 give 1000 and
        /// scroll.
        /// </summary>
        private void RefreshAdditionalColumnsViewWidth()
        {
            float widthSum = 0;
            foreach (var header in headers)
            {
                if (header.Type != mainHeader.Type)
                {
                    widthSum += header.Width;
                }
            }
            float viewportWidth = view.AddScrollRect.viewport.rect.width;
            view.AddScrollRect.content.sizeDelta = new Vector2(Mathf.Max(widthSum, viewportWidth),
                                                               view.AddScrollRect.content.rect.height);
            view.AddHeadersHorizontalScrollRect.content.sizeDelta = new Vector2(Mathf.Max(widthSum, viewportWidth),
                                                               view.AddHeadersHorizontalScrollRect.content.sizeDelta.y);
        }

        /// <summary>
        /// Lazy iterators: each enumeration reads the presenters list as it is at that moment.
        /// </summary>
        private IEnumerable<ArchivedTestPresenter> GetAllSelectedTests()
        {
            foreach (var presenter in presenters)
            {
                if (presenter.IsSelected)
                {
                    yield return presenter;
                }
            }
        }

        private IEnumerable<ArchivedTestPresenter> GetAllVisiblePresenters()
        {
            foreach (var presenter in presenters)
            {
                if (!presenter.isFiltered)
                {
                    yield return presenter;
                }
            }
        }

        /// <summary>
        /// ToList takes a snapshot before onCloseRequested runs, because closing empties the
        /// presenters list and the lazy selection would then yield nothing. The count message
        /// appears only on success.
        /// </summary>
        private void ButtonRestoreClickHandler()
        {
            var testsSelected = GetAllSelectedTests();
            if (testsSelected.Any())
            {
                Statistics.AddStat(vim.StatActionType.ClashTest_StartRestoringFromArchive);
                var listOfSelected = testsSelected.Select(presenter => presenter.Data.ClashTest).ToList();
                onCloseRequested?.Invoke();
                ClashTestsManager.Instance.RequestRestoreArchivedTests(listOfSelected, result =>
                {
                    if (result.IsOk)
                    {
                        MessageBoxPopup.Instance.ShowInformation(
                            string.Format(UserText.ArchivedClashTest_AfterRestoringMessage, listOfSelected.Count()));
                    }
                });
            }
        }

        /// <summary>
        /// Sets the opposite of the row's current state.
        /// </summary>
        private void ToggleIsPresenterSelected(ArchivedTestPresenter presenter, bool refreshSelection)
        {
            ToggleIsPresenterSelected(presenter, refreshSelection, !presenter.IsSelected);
        }

        private void ToggleIsPresenterSelected(ArchivedTestPresenter presenter, bool refreshSelection, bool isSelected)
        {
            presenter.SetIsSelected(isSelected);
            if (refreshSelection)
            {
                RefreshSelection();
            }
        }

        private void ClearSelection(bool refreshSelection)
        {
            foreach (var presenter in presenters)
            {
                presenter.SetIsSelected(false);
            }

            if (refreshSelection)
            {
                RefreshSelection();
            }
        }

        /// <summary>
        /// Restore stays enabled only while at least one row is selected.
        /// </summary>
        private void RefreshSelection()
        {
            bool anySelected = GetAllSelectedTests().Any();
            view.ButtonRestore.interactable = anySelected;
        }

        #region IGestureHandler
        public void PressUp()
        {
        }

        public bool RightClick(Vector2 mouse)
        {
            return false;
        }

        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            return false;
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return false;
        }

        public bool Press(Vector2 mouse)
        {
            return false;
        }

        /// <summary>
        /// Shows the horizontal drag cursor while the pointer is over a column resize handle; the
        /// return value tells the gesture system whether the hover was claimed.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            var handedByResize = resizableHeadersBuilder.ConsumeHover(mouse);
            if (handedByResize)
            {
                CursorManager.SetCursor(CursorManager.CURSOR.eDRAG_HORIZONTAL);
                return handedByResize;
            }
            else
            {
                CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
                return handedByResize;
            }
        }

        /// <summary>
        /// A drag is claimed only when it starts on a resize handle; Drag and FinishDrag forward
        /// the rest of it to the builder.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            var handedByResize = resizableHeadersBuilder.ConsumeDragStart(mouseFrom);

            return handedByResize;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            resizableHeadersBuilder.ConsumeDrag(mouseFrom);
        }

        public void FinishDrag()
        {
            resizableHeadersBuilder.ConsumeDragEnd();
        }

        public bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return false;
        }

        #endregion

        #region IConsumer

        private IEnumerable<TriggerData> triggers;
        private UpDownArrowsConsumer verticalArrowsConsumer;

        /// <summary>
        /// Ctrl+A selects all visible rows, Escape triggers the Close button and Return triggers
        /// the Restore button; the up and down arrows go through a separate consumer.
        /// </summary>
        private void InitHotkeys()
        {
            var triggerData = new List<TriggerData>();
            {
                triggerData.Add(new TriggerData("Select all", SelectAllTriggerHandler,
                    new HotKeyConfig(KeyCode.A, HotkeyOptions.FullMatch_Blocker_NotLetter, KeyCode.LeftControl)));

                triggerData.Add(TriggerData.Generate(view.ButtonClose,
                    new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));

                triggerData.Add(TriggerData.Generate(view.ButtonRestore,
                    new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
            }
            triggers = triggerData;
            verticalArrowsConsumer = new UpDownArrowsConsumer();
            verticalArrowsConsumer.HandleArrow += VerticalArrowHandler;
        }

        /// <summary>
        /// Hidden rows end up deselected, because the selection is cleared before only the visible
        /// rows are selected.
        /// </summary>
        private void SelectAllTriggerHandler()
        {
            var listOfPresenters = GetAllVisiblePresenters();
            ClearSelection(false);
            foreach (var presenter in listOfPresenters)
            {
                ToggleIsPresenterSelected(presenter, false, true);
            }

            RefreshSelection();
        }

        /// <summary>
        /// With no pivot, the first visible row is chosen; otherwise the next or previous visible
        /// row relative to the pivot is chosen. That row replaces the selection, becomes the pivot
        /// and is scrolled into view. An empty visible list changes nothing.
        /// </summary>
        private void VerticalArrowHandler(bool isDown, IReusableData inputData)
        {
            var allVisibleHolders = GetAllVisiblePresenters();
            ArchivedTestPresenter selectedPresenter = null;
            if (pivot == null)
            {
                selectedPresenter = allVisibleHolders.FirstOrDefault();
            }
            else
            {
                if (isDown)
                {
                    selectedPresenter = ClashHelper.FindNextOrFirst(allVisibleHolders, pivot);
                }
                else
                {
                    selectedPresenter = ClashHelper.FindPreviousOrFirst(allVisibleHolders, pivot);
                }
            }

            if (selectedPresenter != null)
            {
                ClearSelection(false);
                ToggleIsPresenterSelected(selectedPresenter, true, true);
                pivot = selectedPresenter;
                view.ListBuilder.FocusOnElem(selectedPresenter, 0f, false, false, false);
            }
        }

        /// <summary>
        /// Every input goes first to the arrow consumer and then to the hotkey triggers.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            verticalArrowsConsumer.Consume(inputData);
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Clash test revisions screen");
        }
        #endregion
    }
}

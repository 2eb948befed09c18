/*
 * Runs a table panel of clash tests, keeping the shared list owned by ClashTestsManager in step
 * with its row views, column headers, selection, sorting, mouse gestures and hotkeys. Init must
 * run before anything else: it wires view, project and manager events, builds the headers in their
 * saved column order and registers the hotkeys. After that, Update polls column width and scroll
 * height and applies a dirty flag, so selection counts and the header toggle refresh at most once
 * per frame and only while the panel is active. Row clicks arrive through per-row events and
 * change IsSelected, with pivotIndex as the shared anchor for shift ranges, arrow-key moves and
 * the Enter hotkey. Sorting reorders the manager's list in place and marks the list builder dirty,
 * and the header layout is saved on quit or pause.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using UnityEngine;
using aux;
using ClashDetection.ResultsPanel;
using input2;
using ui6;
using ralveto;
using vim;
using Application = UnityEngine.Device.Application;
using Vector2 = UnityEngine.Vector2;

namespace ClashDetection.TestPanel {

	public class ClashTestPanelController : IAdvancedGestureHandler, IGestureHandler, IInteractableConsumer, IToggleConsumer, IConsumer {
		/// <summary>
		/// Result of IsCurrentDataOrdered: None means the list is not monotonic, so the sort
		/// handlers fully sort instead of reversing.
		/// </summary>
		enum eOrderedValue {
			None,
			Asc,
			Desc
		}

		static bool					contextInited;
		ClashTestPanelView 			view;
		/// <summary>
		/// Watches the main scroll content so the side scroll contents can be resized to the same
		/// height in MainScrollHeightChanged.
		/// </summary>
		HeightChangeObserver		mainScrollContentHeightObs;

		/// <summary>
		/// Backing field for the lazily created toggleableGestureHandler below, which is built on
		/// first access from either GetGestureHandler or SetIsActive.
		/// </summary>
		ToggleableGestureHandler	_toggleableGestureHandler;
		List<ClashTestHeaderPresenter>	headersPresenters			= new List<ClashTestHeaderPresenter>();


		/// <summary>
		/// Set only in DragStart when the headers builder accepts the drag, so Drag and FinishDrag
		/// forward to it and do nothing for drags that began elsewhere.
		/// </summary>
		IDragHandler	dragStartHandler;
		/// <summary>
		/// Index into TestsPresenters of the last plainly clicked or arrow-selected row, or -1 for
		/// none; anchors shift ranges, arrow navigation and the open hotkey, so it must be
		/// range-checked before use.
		/// </summary>
		int 			pivotIndex;

		/// <summary>
		/// Number of selected rows among the visible (not filtered) ones, recomputed only in
		/// RefreshSelection.
		/// </summary>
		int 			countSelected;
		public int CountSelected => countSelected;

		/// <summary>
		/// Lets many selection changes in one frame cause a single RefreshSelection in the next
		/// Update.
		/// </summary>
		bool			isSelectionDirty;
		bool			isActive;

		/// <summary>
		/// Last seen width of the additional header content; Update compares against it to resize
		/// the add scroll content only when the width changes.
		/// </summary>
		float 			prevAddHeaderContentWidth;
		/// <summary>
		/// The panel holds no list of its own: every sort, selection and index here works on the
		/// manager's list directly.
		/// </summary>
		public List<ClashTestDataWrapper> TestsPresenters => ClashTestsManager.Instance.ClashTests;

		ToggleableGestureHandler	toggleableGestureHandler
		{
			get
			{
				if (_toggleableGestureHandler == null)
				{
					_toggleableGestureHandler = new ToggleableGestureHandler(this);
				}

				return _toggleableGestureHandler;
			}
		}

		public event Action			OnSelectionChanged;
		public event Action			OnOpenContextMenuRequested;
		public event Action			OnInteracted;
		public event Action			OnTick;

		IEnumerable<TriggerData> triggers;
		public event Action<ClashTestDataWrapper> OnOpenClashTestRequested;
		public bool IsActive => isActive;



		/// <summary>
		/// Shared comparer whose CurrentType decides which column is compared, so it must be set
		/// before any ordering check or sort.
		/// </summary>
		ColumnSortComparer columnComparer => ColumnSortComparer.Instance;

		UpDownArrowsConsumer verticalArrowsConsumer = new UpDownArrowsConsumer();


        /// <summary>
        /// Wires all view, header, manager and project events, then loads headers before setting
        /// the main scroll minimum width, because MainHeaderWidth depends on the built headers.
        /// </summary>
        public void Init(ClashTestPanelView view)
		{
			this.view = view;

            ApplicationQuitAndPauseListener.Instance.Event_OnApplicationQuit			+= OnApplicationQuitHandler;
			ApplicationQuitAndPauseListener.Instance.Event_OnApplicationPause		    += OnApplicationPauseHandler;

			mainScrollContentHeightObs						   = new HeightChangeObserver(view.MainScroll.content);
			mainScrollContentHeightObs.OnChanged				+= MainScrollHeightChanged;

			// The list builder and headers builder get the same list instances this class later
			// mutates, so reordering or refilling them and then calling SetDirty is how changes
			// reach the view.
			view.ListBuilder.LinkList(new ElementsHolderCustom<ClashTestDataWrapper>(TestsPresenters));
			view.HeadersBuilder.LinkHeadersList(headersPresenters);

            view.UnselectAllClickArea.onClick.AddListener(() =>
			{
				ClearSelection(true);
			});

			view.NoWhereRightClickArea.onRightClick				+= NoWhereRightClickedHandler;

			// Only the new project is passed on; the old one is dropped.
			LoadedProject.OnProjectWasChanged						+= (was, now) => LoadedProjectChangeHandler(now);

			view.HeadersBuilder.OnSortByNameRequested			+= StartSortByName;
			view.HeadersBuilder.OnMainHeaderWidthChanged		+= HeadersBuilder_MainHeaderWidthChangeHandler;
			view.HeadersBuilder.OnAddHeadersContainerWidthChanged	+= HeadBuilder_AddColumnWidthChangeHandler;
			view.HeadersBuilder.OnHeadersChangedOrder			+= HeaderBuilder_ChangeColumnOrderHandler;
			view.HeadersBuilder.OnHeaderIsEnableChanged			+= HeaderBuilder_HeaderIsEnableChangeHandler;
			view.HeadersBuilder.OnSelectAllVisibleRequest		+= SelectAllVisibleRequestHandler;
			view.HeadersBuilder.OnUnselectAllVisibleRequest		+= UnselectAllVisibleRequestHandler;

			LoadHeaders();

			view.MainScrollElement.minWidth						= view.HeadersBuilder.MainHeaderWidth;

			ClashTestsManager.Instance.OnClashTestsLoaded		+= RefreshPresenters;
			ClashTestsManager.Instance.OnClashTestAdded			+= AddedClashTestHandler;

			InitHotkeys();
		}

		/// <summary>
		/// Per-frame driver; does nothing while inactive, so height and width changes and selection
		/// refresh wait until SetIsActive(true).
		/// </summary>
		public void Update()
		{
			if(!isActive)
				return;

			mainScrollContentHeightObs.Tick();

			// Width is polled instead of taken only from the event, so a width change seen here
			// also resizes the add scroll content.
			if(prevAddHeaderContentWidth != view.HeadersBuilder.AddHeaderContentWidth)
			{
				prevAddHeaderContentWidth = view.HeadersBuilder.AddHeaderContentWidth;
				RefreshAddViewContentSize();
			}


			if(isSelectionDirty)
			{
				isSelectionDirty = false;
				RefreshSelection();
			}


			OnTick?.Invoke();
		}

		/// <summary>
		/// Bundles the header list, prefabs and parents the row wrappers need to build their main,
		/// additional and open-button row parts.
		/// </summary>
		public ClashTestDataWrapper.Context GetClashTestContext()
		{
			return new ClashTestDataWrapper.Context()
			{
				Headers = headersPresenters,

				MainRowPrefab		= view.MainRowPrefab,
				AddRowElementPrefab	= view.AddRowElementPrefab,
				ButtonRowPrefab		= view.ButtonRowPrefab,

				MainRowParent		= view.MainScroll.content,
				AddRowParent		= view.AddRowsParent,
				ButtonRowParent		= view.ButtonsOpenScroll.content,
			};
		}

		public void OnApplicationQuitHandler()
		{
			TryToSaveHeadersData();
		}

		/// <summary>
		/// Saves only when the application is paused, not when it resumes.
		/// </summary>
		public void OnApplicationPauseHandler(bool pause)
		{
			if(pause)
			{
				TryToSaveHeadersData();
			}
		}

		/// <summary>
		/// After filtering, both the row list and the visible-only selection counts are out of
		/// date, so both are marked for refresh.
		/// </summary>
		public void HandleEndFiltering()
		{
			SetListBuilderDirty();
			SetIsSelectionDirty();
		}

		public List<ClashTestDataWrapper> GetSelectedClashTests()
		{
			List<ClashTestDataWrapper> selectedClashTests = new List<ClashTestDataWrapper>();

			for(int i = 0; i < TestsPresenters.Count; i++)
			{
				if(TestsPresenters[i].IsSelected)
				{
					selectedClashTests.Add(TestsPresenters[i]);
				}
			}

			return selectedClashTests;
		}

		public void ClashTestAdminRightsChangedHandler()
		{
			foreach(ClashTestDataWrapper clashTest in ClashTestsManager.Instance.ClashTests)
			{
				clashTest.RefreshAccessState();
			}
		}

		/// <summary>
		/// Looks the changed test up by GUID in the panel's list and does nothing if absent; every
		/// flag is checked on its own, so one call with combined flags refreshes each matching
		/// part.
		/// </summary>
		public void ClashTestChangedHandler(ClashTestDataWrapper data, ClashTestsManager.eClashTestChangedField field, ClashTestsManager.eChangeFieldSource source)
		{
			ClashTestDataWrapper	presenter = TestsPresenters.Find(p => p.Data.GUID == data.GUID);
			if(presenter == null)
				return;

			if(field.HasFlag(ClashTestsManager.eClashTestChangedField.Other) ||
				field.HasFlag(ClashTestsManager.eClashTestChangedField.ResultState))
			{
				presenter.RefreshVisual();
			}

			if(field.HasFlag(ClashTestsManager.eClashTestChangedField.IssueStats))
			{
				presenter.RefreshColumnVisual(eHeaderType.Issues);
			}

			if(field.HasFlag(ClashTestsManager.eClashTestChangedField.ClashStats))
			{
				presenter.RefreshClashStatsView();
			}

			if(field.HasFlag(ClashTestsManager.eClashTestChangedField.IsLocked))
			{
				presenter.RefreshColumnVisual(eHeaderType.Access);
				presenter.RefreshColumnVisual(eHeaderType.CreatedBy);
				presenter.RefreshColumnVisual(eHeaderType.CreatedAt);
				SetIsSelectionDirty();
			}

			// Visibility comes from the manager, not from the event; a hidden test also has its
			// view released before the list is rebuilt.
			if(field.HasFlag(ClashTestsManager.eClashTestChangedField.IsVisible))
			{
				bool isVisible = ClashTestsManager.Instance.IsVisible(data);
				data.SetIsVisible(isVisible);
				if(!isVisible)
				{
					data.Release();
				}

				view.ListBuilder.SetDirty();
			}

			if(field.HasFlag(ClashTestsManager.eClashTestChangedField.LastITSyncResultState))
			{
				data.RefreshColumnVisual(eHeaderType.ITSync);
				data.RefreshColumnVisual(eHeaderType.SyncWithITAt);
				data.RefreshColumnVisual(eHeaderType.SyncWithITBy);
			}

			if(field.HasFlag(ClashTestsManager.eClashTestChangedField.Customization))
			{
				presenter.RefreshCustomizationView();
			}

			if(field.HasFlag(ClashTestsManager.eClashTestChangedField.Name))
			{
				presenter.RefreshName();
			}

			if(field.HasFlag(ClashTestsManager.eClashTestChangedField.Editors))
			{
				presenter.RefreshColumnVisual(eHeaderType.Access);
			}

			if(field.HasFlag(ClashTestsManager.eClashTestChangedField.IsLocal))
			{
				presenter.RefreshColumnVisual(eHeaderType.ITSync);
			}
		}

		public IGestureHandler GetGestureHandler()
		{
			return toggleableGestureHandler;
		}

		public IGestureHandler GetGestureBlockers()
		{
			return view.GestureBlockers;
		}

		/// <summary>
		/// Marks selection dirty and resubscribes every row's click events after tests are loaded,
		/// then rebuilds the list.
		/// </summary>
		public void RefreshPresenters()
		{
			SetIsSelectionDirty();

			foreach(ClashTestDataWrapper presenter in TestsPresenters)
			{
				SubscribeForClashTest(presenter);
			}

			view.ListBuilder.SetDirty();
		}

		public void SetListBuilderDirty()
		{
			view.ListBuilder.SetDirty();
		}

		/// <summary>
		/// Pushes the active state to the list builder, headers and gesture handler; deactivating
		/// releases every row view, activating resizes the add scroll content from the current
		/// header width.
		/// </summary>
		public void SetIsActive(bool value)
		{
			view.ListBuilder.IsActive						= value;
			view.HeadersBuilder.SetIsActive(value);

			toggleableGestureHandler.IsActive				= value;

			isActive										= value;

			if(value)
			{
				RefreshAddViewContentSize();
			}
			else
			{
				foreach(ClashTestDataWrapper data in TestsPresenters)
				{
					data.Release();
				}
			}
		}

		/// <summary>
		/// Copies the main content height onto the add and button scroll contents, keeping only
		/// their widths, so the three columns have the same height.
		/// </summary>
		void MainScrollHeightChanged()
		{
			float height										= view.MainScroll.content.rect.height;
			view.AddScroll.content.sizeDelta				= new Vector2(view.AddScroll.content.sizeDelta.x, height);
			view.ButtonsOpenScroll.content.sizeDelta		= new Vector2(view.ButtonsOpenScroll.content.sizeDelta.x, height);
		}

		/// <summary>
		/// Only an unloaded project (null) is handled: the pivot is reset so shift and arrow
		/// actions start fresh.
		/// </summary>
		void LoadedProjectChangeHandler(Project to)
		{
			if(to == null)
			{
				pivotIndex = -1;
				SetIsSelectionDirty();
			}
		}

		public void SetIsSelectionDirty()
		{
			isSelectionDirty = true;
		}

		public void ScrollTo(ClashTestDataWrapper clashTest)
		{
			view.StartCoroutine(ScrollToClashCrt(clashTest));
		}

		/// <summary>
		/// Resumes one frame later, then walks visible rows summing heights to find the target's
		/// top offset. If the row is above the viewport it is aligned to the top; if it starts
		/// below the bottom it is aligned to the bottom, e.g. viewport 300, row 30, top 600,
		/// visibleTop 0: 600 - (300 - 30) = 330. A row already in view leaves the scroll untouched.
		/// </summary>
		IEnumerator ScrollToClashCrt(ClashTestDataWrapper target)
		{
			yield return null;
			float	visibleTop		= UIHelper.TopOffset(view.MainScroll);
			float	visibleBottom	= visibleTop + view.MainScroll.viewport.rect.height;
			float	top				= 0;

			foreach(ClashTestDataWrapper p in GetEnumerationOfAllVisiblePresenters())
			{
				if(p.GUID.Equals(target.GUID))
				{
					if(visibleTop > top)
					{
						UIHelper.SetTopOffset(view.MainScroll, top);
						UIHelper.SetTopOffset(view.AddScroll, top);
					}
					else if(visibleBottom <= top)
					{
						top							-= (view.MainScroll.viewport.rect.height - p.height);
						UIHelper.SetTopOffset(view.MainScroll, top);
						UIHelper.SetTopOffset(view.AddScroll, top);
					}

					yield break;
				}

				top				+= p.height;
			}
		}

		/// <summary>
		/// A right click on empty space clears the selection before asking for the context menu.
		/// </summary>
		void NoWhereRightClickedHandler()
		{
			OnInteracted?.Invoke();
			ClearSelection(true);

			OnOpenContextMenuRequested?.Invoke();
		}

		public void AddedClashTestHandler(ClashTestDataWrapper clashTest)
		{
			SubscribeForClashTest(clashTest);
			SetListBuilderDirty();
		}

		/// <summary>
		/// Each lambda captures its own row, so the handlers know which test was clicked without
		/// searching the list.
		/// </summary>
		void SubscribeForClashTest(ClashTestDataWrapper clashTest)
		{
			clashTest.OnClick						+= () => PresenterClickHandler(clashTest);
			clashTest.OnToggleClick					+= () => Presenter_ToggleClickHandler(clashTest);
			clashTest.OnOpenButtonClicked			+= () => Presenter_ButtonClickHandler(clashTest);
			clashTest.OnRightClicked				+= () => Presenter_RightClickedHandler(clashTest);
			clashTest.OnDoubleClicked				+= () => Presenter_DoubleClickedHandler(clashTest);
		}

		/// <summary>
		/// Double-clicking an unselected row replaces the selection with just that row before
		/// opening; a row already in a multi-selection keeps it.
		/// </summary>
		void Presenter_DoubleClickedHandler(ClashTestDataWrapper presenter)
		{
			OnInteracted?.Invoke();

			if(!presenter.IsSelected)
			{
				ClearSelection(false);
				ToggleIsSelected(presenter, true, true);
			}

			OnOpenClashTestRequested?.Invoke(presenter);
		}

		/// <summary>
		/// Same rule as double-click: right-clicking inside the selection keeps it, so the context
		/// menu acts on all selected rows.
		/// </summary>
		void Presenter_RightClickedHandler(ClashTestDataWrapper presenter)
		{
			OnInteracted?.Invoke();

			if(!presenter.IsSelected)
			{
				ClearSelection(false);
				ToggleIsSelected(presenter, true, true);
			}

			OnOpenContextMenuRequested?.Invoke();
		}

		/// <summary>
		/// The row checkbox adds to the selection without clearing others; with shift it applies a
		/// range from the pivot instead and leaves the pivot where it was.
		/// </summary>
		void Presenter_ToggleClickHandler(ClashTestDataWrapper presenter)
		{
			OnInteracted?.Invoke();

			if(InputHelper.IsAnyShiftPressed)
			{
				ShiftSelection(presenter, true);
			}
			else
			{
				ToggleIsSelected(presenter, true);
				pivotIndex					= TestsPresenters.IndexOf(presenter);
			}
		}

		void Presenter_ButtonClickHandler(ClashTestDataWrapper data)
		{
			OnInteracted?.Invoke();
			OnOpenClashTestRequested?.Invoke(data);
		}

		public void SelectClashTest(ClashTestDataWrapper presenter)
		{
			ClearSelection(false);
			ToggleIsSelected(presenter, true, true);
		}

		/// <summary>
		/// Walks the panel's list rather than the argument, so the selection follows panel order
		/// and tests not in the list are ignored.
		/// </summary>
		public void SelectClashTests(List<ClashTestDataWrapper> clashTests)
		{
			ClearSelection(false);

			foreach(ClashTestDataWrapper ctp in TestsPresenters)
			{
				if(clashTests.Contains(ctp))
				{
					ToggleIsSelected(ctp, false, true);
				}
			}

			SetIsSelectionDirty();
		}

		/// <summary>
		/// Without ctrl the selection is cleared first, so a plain click selects just this row;
		/// toggling a freshly cleared row always selects it. With ctrl the row flips, and with
		/// shift a range is applied.
		/// </summary>
		void PresenterClickHandler(ClashTestDataWrapper presenter)
		{
			OnInteracted?.Invoke();
			bool isCtrl		= InputHelper.IsAnyControlPressed;
			bool isShift	= InputHelper.IsAnyShiftPressed;

			if(!isCtrl)
				ClearSelection(false);

			if(isShift)
			{
				ShiftSelection(presenter, isCtrl);
			}
			else
			{
				ToggleIsSelected(presenter, true);
				pivotIndex					= TestsPresenters.IndexOf(presenter);
			}
		}

		/// <summary>
		/// Sets every row between the pivot and the clicked row, inclusive and in either direction,
		/// to the opposite of the clicked row's current state; e.g. pivot 2, click on unselected
		/// row 5 selects rows 2 to 5. A pivot of -1 or a row not found is clamped to 0, and
		/// filtered rows in the range are included.
		/// </summary>
		void ShiftSelection(ClashTestDataWrapper presenter, bool isCtrl)
		{
			bool		value		= !presenter.IsSelected;

			pivotIndex				= Mathf.Max(0, pivotIndex);

			int currentIndex		= TestsPresenters.IndexOf(presenter);
			currentIndex			= Mathf.Max(0, currentIndex);

			int				startIndex	= Mathf.Min(pivotIndex, currentIndex);
			int				endIndex	= Mathf.Max(pivotIndex, currentIndex);

			for(int i = startIndex; i <= endIndex; i++)
			{
				ToggleIsSelected(TestsPresenters[i], false, value);
			}

			SetIsSelectionDirty();
		}

		void ToggleIsSelected(ClashTestDataWrapper presenter, bool refreshSelection)
		{
			ToggleIsSelected(presenter, refreshSelection, !presenter.IsSelected);
		}

		void ToggleIsSelected(ClashTestDataWrapper presenter, bool refreshSelection, bool value)
		{
			presenter.SetIsSelected(value);

			if(refreshSelection)
			{
				SetIsSelectionDirty();
			}
		}

		/// <summary>
		/// Clears every row including filtered ones; callers that select right after pass false and
		/// mark dirty once themselves.
		/// </summary>
		void ClearSelection(bool refreshSelection)
		{
			foreach(ClashTestDataWrapper ctp in TestsPresenters)
			{
				ToggleIsSelected(ctp, false, false);
			}

			if(refreshSelection)
				SetIsSelectionDirty();
		}

		/// <summary>
		/// Counts only visible rows, so filtered selected rows do not affect the header toggle;
		/// with no visible rows both counts are 0 and the state stays NoneSelected.
		/// </summary>
		void RefreshSelection()
		{
			int				visibleCount	= 0;
			countSelected					= 0;
			foreach(ClashTestDataWrapper presenter in	GetEnumerationOfAllVisiblePresenters())
			{
				visibleCount++;
				if(presenter.IsSelected)
					countSelected ++;
			}

			MainHeader.eToggleState toggleState = MainHeader.eToggleState.NoneSelected;
			if(countSelected == 0)
				toggleState					= MainHeader.eToggleState.NoneSelected;
			else if(countSelected < visibleCount)
				toggleState					= MainHeader.eToggleState.SomeSelecte;
			else if(countSelected == visibleCount)
				toggleState					= MainHeader.eToggleState.AllSelected;

			view.HeadersBuilder.SetMainSelectionToggleState(toggleState);

			OnSelectionChanged?.Invoke();
		}

		/// <summary>
		/// If names are already monotonic the list is reversed, flipping the direction; otherwise
		/// it is sorted ascending with the natural order comparer. The reported direction is the
		/// new one, e.g. an Asc list reversed gives Descending.
		/// </summary>
		void StartSortByName()
		{
			eOrderedValue isOrdered = IsCurrentDataOrdered<string>(p => p.Name, NaturalOrderComparer.Instance);

			bool isAsc = false;
			if (isOrdered != eOrderedValue.None)
			{
				TestsPresenters.Reverse();
				isAsc = isOrdered == eOrderedValue.Desc;
			}
			else
			{
				var currentTests = TestsPresenters.OrderBy(p => p.Name, NaturalOrderComparer.Instance).ToList();
				TestsPresenters.Clear();
				TestsPresenters.AddRange(currentTests);
				isAsc = true;
			}

			Statistics.AddStat(StatActionType.FilterMessages, new Dictionary<string, string>
			{
				{"FilterBy", "Name"},
				{"Direction", (isAsc) ? "Ascending" : "Descending"}
			});

			columnComparer.SaveDefaultSorting(eHeaderType.EnumLength, isAsc, true);

			view.ListBuilder.SetDirty();
		}

		/// <summary>
		/// Same reverse-or-sort rule as sorting by name, but by the clicked column through the
		/// shared comparer.
		/// </summary>
		void StartSortByHeader(ClashTestHeaderPresenter header)
		{
			columnComparer.CurrentType = header.Type;
			eOrderedValue isOrdered = IsCurrentDataOrdered<ClashTestDataWrapper>(test => test, columnComparer);

			// Maps a column to the label sent with sorting statistics; any other type logs an
			// error and sends a placeholder label.
			string statsCaption(eHeaderType type)
			{
				switch(type)
				{
					case eHeaderType.CDStatus:
						return "CDStatus";
					case eHeaderType.ITSync:
						return "ITSync";
					case eHeaderType.Access:
						return "Access";
					case eHeaderType.Clashes:
						return "Clashes";
					case eHeaderType.Groups:
						return "Groups";
					case eHeaderType.Clashing:
						return "Clashing";
					case eHeaderType.Resolved:
						return "Resolved";
					case eHeaderType.New:
						return "New";
					case eHeaderType.Issues:
						return "Issues";
					case eHeaderType.Stamp:
						return "StampDefault";
					case eHeaderType.Assignee:
						return "AssigneeDefault";
					case eHeaderType.Priority:
						return "PriorityDefault";
					case eHeaderType.Deadline:
						return "DeadlineDefault";
					case eHeaderType.CreatedAt:
						return "CreatedDate";
					case eHeaderType.CreatedBy:
						return "CreatedBy";
					case eHeaderType.ClashDetectionAt:
						return "CDDate";
					case eHeaderType.ClashDetectionBy:
						return "DetectedBy";
					case eHeaderType.SyncWithITAt:
						return "SyncITDate";
					case eHeaderType.SyncWithITBy:
						return "SyncITBy";
				}
				Debug.LogError("Unhandled header type " + type);
				return "UnhandledType";
			}

			bool isAsc = false;
			if (isOrdered != eOrderedValue.None)
			{
				TestsPresenters.Reverse();
				isAsc = isOrdered == eOrderedValue.Desc;
			}
			else
			{
				var currentTests = TestsPresenters.OrderBy(p => p, columnComparer).ToList();
				TestsPresenters.Clear();
				TestsPresenters.AddRange(currentTests);
				isAsc = true;
			}

			columnComparer.SaveDefaultSorting(header.Type, isAsc, false);

			view.ListBuilder.SetDirty();

			Statistics.AddStat(StatActionType.FilterMessages, new Dictionary<string, string>
			{
				{"FilterBy", statsCaption(header.Type)},
				{"Direction", (isAsc) ? "Ascending" : "Descending"}
			});
		}

		/// <summary>
		/// Compares neighbours and takes the direction of the first unequal pair, ignoring equal
		/// pairs; any later pair going the other way gives None. E.g. A,B,B,C gives -1, 0, -1, so
		/// Asc; A,C,B gives -1 then +1, so None. Fewer than two items or all equal gives Asc.
		/// </summary>
		eOrderedValue IsCurrentDataOrdered<T>(Func<ClashTestDataWrapper, T> GetValue, IComparer<T> comparer)
		{
			bool isAsc				= true;
			bool isFirstTime		= true;
			bool isOrdered			= true;
			for(int i = 0; i < TestsPresenters.Count - 1; i++)
			{
				T current			= GetValue(TestsPresenters[i]);
				T next				= GetValue(TestsPresenters[i + 1]);
				int compareResult	= comparer.Compare(current, next);
				if(compareResult != 0)
				{
					bool compareIsAsc	= compareResult <= -1;
					if(isFirstTime)
					{
						isFirstTime	= false;
						isAsc		= compareIsAsc;
					}
					else if(compareIsAsc != isAsc)
					{
						isOrdered	= false;
						break;
					}
				}
			}

			if (isOrdered)
			{
				return (isAsc) ? eOrderedValue.Asc : eOrderedValue.Desc;
			}

			return eOrderedValue.None;
		}


		/// <summary>
		/// Lists every header type below EnumLength and orders them by their stored Position, so
		/// columns appear in the saved order.
		/// </summary>
		void LoadHeaders()
		{
			List<eHeaderType> headers = new List<eHeaderType>();
			for(eHeaderType i = 0; i < eHeaderType.EnumLength; i++)
			{
				headers.Add(i);
			}

			headers.Sort((a, b) =>
			{
				HeaderData<eHeaderType> aData = HeadersBuilderHelper.GetData(a);
				HeaderData<eHeaderType> bData = HeadersBuilderHelper.GetData(b);
				return aData.Position.CompareTo(bData.Position);
			});

			RefreshHeaderPresenters(headers);
		}

		/// <summary>
		/// Old presenters are released before the list is cleared and refilled, then the headers
		/// builder rebuilds from the same list it was linked to in Init.
		/// </summary>
		void RefreshHeaderPresenters(List<eHeaderType> headers)
		{
			headersPresenters.ForEach(h=>h.Release());
			headersPresenters.Clear();

			foreach(var headerType in headers)
			{
				HeaderData<eHeaderType> data	= HeadersBuilderHelper.GetData(headerType);
				ClashTestHeaderPresenter presenter = SpawnHeaderPresenter(data);
				headersPresenters.Add(presenter);
			}

			view.HeadersBuilder.RebuildHeaders();
		}

		/// <summary>
		/// The sort button closure captures the new presenter, so each header sorts by its own
		/// type.
		/// </summary>
		ClashTestHeaderPresenter SpawnHeaderPresenter(HeaderData<eHeaderType> data)
		{
			ClashTestHeaderPresenter presenter = new ClashTestHeaderPresenter(data, data.Type,  view.HeadersBuilder.HeaderPrefab);
			presenter.OnSortButtonClicked		+= () => StartSortByHeader(presenter);
			return presenter;
		}

		/// <summary>
		/// Resizes the add scroll content to the new header width, then relayouts every row,
		/// including those without a view.
		/// </summary>
		void HeadBuilder_AddColumnWidthChangeHandler()
		{
			RefreshAddViewContentSize();
			foreach(ClashTestDataWrapper presenter in TestsPresenters)
			{
				presenter.RefreshColumnSizeAndPosition();
			}
		}

		void RefreshAddViewContentSize()
		{
			view.AddScroll.content.sizeDelta = new Vector2(view.HeadersBuilder.AddHeaderContentWidth, view.AddScroll.content.sizeDelta.y);
		}

		void HeadersBuilder_MainHeaderWidthChangeHandler()
		{
			view.MainScrollElement.minWidth							= view.HeadersBuilder.MainHeaderWidth;
		}

		/// <summary>
		/// Only rows whose view exists are relaid; the others have nothing built to move.
		/// </summary>
		void HeaderBuilder_ChangeColumnOrderHandler()
		{
			TestsPresenters.ForEach(c=>
			{
				if(c.IsViewExist)
				{
					c.RefreshColumnSizeAndPosition();
				}
			});
		}

		void SelectAllVisibleRequestHandler()
		{
			foreach(ClashTestDataWrapper presenter in GetEnumerationOfAllVisiblePresenters())
			{
				ToggleIsSelected(presenter, false, true);
			}

			SetIsSelectionDirty();
		}

		void UnselectAllVisibleRequestHandler()
		{
			foreach(ClashTestDataWrapper presenter in GetEnumerationOfAllVisiblePresenters())
			{
				ToggleIsSelected(presenter, false, false);
			}

			SetIsSelectionDirty();
		}

		/// <summary>
		/// Copies each header's enabled flag from stored data, rebuilds the headers, then refreshes
		/// additional columns on visible rows only.
		/// </summary>
		void HeaderBuilder_HeaderIsEnableChangeHandler()
		{
			foreach(ClashTestHeaderPresenter presenter in headersPresenters)
			{
				presenter.IsEnabled = HeadersBuilderHelper.GetData(presenter.Type).IsEnabled;
			}
			view.HeadersBuilder.RebuildHeaders();

			foreach(ClashTestDataWrapper presenter in GetEnumerationOfAllVisiblePresenters())
			{
				presenter.RefreshAddColumnView();
			}
		}

		/// <summary>
		/// Lazy filters over the live list; each enumeration rescans it, so results reflect changes
		/// made between calls.
		/// </summary>
		public IEnumerable<ClashTestDataWrapper> GetEnumerationOfAllVisiblePresenters()
		{
			foreach(ClashTestDataWrapper presenter in TestsPresenters)
			{
				if(!presenter.isFiltered)
					yield return presenter;
			}
		}

		public IEnumerable<ClashTestDataWrapper> GetEnumerationOfAllSelectedAndVisiblePresenters()
		{
			foreach(ClashTestDataWrapper presenter in TestsPresenters)
			{
				if(!presenter.isFiltered && presenter.IsSelected)
					yield return presenter;
			}
		}

		void TryToSaveHeadersData()
		{
			HeadersBuilderHelper.SaveData(headersPresenters);
		}

		#region Gestures

		/// <summary>
		/// Never blocks a mouse down; the other gestures below are claimed only when the point lies
		/// inside the panel.
		/// </summary>
		public bool BlockMouseDown(Vector2 mouse)
		{
			return false;
		}

		public bool Click(Vector2 mouse)
		{
			return IsConsume(mouse);
		}

		public bool DoubleClick(Vector2 mouse)
		{
			return IsConsume(mouse);
		}

		/// <summary>
		/// Inside the panel the press is claimed only if the headers builder accepts it.
		/// </summary>
		public bool Press(Vector2 mouse)
		{
			bool canConsume			= IsConsume(mouse);
			if(canConsume)
			{
				canConsume			= view.HeadersBuilder.Press(mouse);
			}

			return canConsume;
		}

		/// <summary>
		/// Any point inside the panel is claimed, and the cursor shows drag over a header body,
		/// horizontal resize over a border, and the default elsewhere.
		/// </summary>
		public bool Hover(Vector2 mouse)
		{
			bool result				= false;
			if(IsConsume(mouse))
			{
				result				= true;
				switch(view.HeadersBuilder.GetHoverConsumer(mouse))
				{
					case eHeaderGestureConsumer.HeaderBody:
						CursorManager.SetCursor(CursorManager.CURSOR.eDRAG);
						break;
					case eHeaderGestureConsumer.HeaderBorder:
						CursorManager.SetCursor(CursorManager.CURSOR.eDRAG_HORIZONTAL);
						break;
					case eHeaderGestureConsumer.None:
						CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
						break;
				}
			}

			return result;
		}

		/// <summary>
		/// Clears any earlier handler first, so a refused drag start leaves Drag and FinishDrag
		/// doing nothing.
		/// </summary>
		public bool DragStart(Vector2 mouseFrom, Vector2 delta)
		{
			dragStartHandler		= null;

			if(IsConsume(mouseFrom) && view.HeadersBuilder.ConsumeDragStart(mouseFrom))
			{
				dragStartHandler	= view.HeadersBuilder;
			}

			return dragStartHandler != null;
		}

		public void Drag(Vector2 mouseFrom, Vector2 delta)
		{
			if(dragStartHandler != null)
			{
				dragStartHandler.DragHandle(mouseFrom);
			}
		}

		public void FinishDrag()
		{
			if(dragStartHandler != null)
			{
				dragStartHandler.DragFinishHandle();
			}

			dragStartHandler		= null;
		}

		public bool Wheel(Vector2 center, float value)
		{
			return IsConsume(center);
		}

		public bool ZoomGesture(Vector2 center, float value)
		{
			return IsConsume(center);
		}

		/// <summary>
		/// Converts the gesture point to screen space before testing it against the panel
		/// rectangle.
		/// </summary>
		bool IsConsume(Vector2 mouse)
		{
			return RectTransformUtility.RectangleContainsScreenPoint(view.RectTransform, UnityHelpers.AdoptUIToScreen(mouse));
		}

		public void PressUp()
		{
			view.HeadersBuilder.PressUp();
		}

		public bool RightClick(Vector2 mouse)
		{
			return IsConsume(mouse);
		}

		#endregion

		#region Hotkeys

		/// <summary>
		/// Registers ctrl+A to select all visible rows and Enter to open a test, then an up and
		/// down arrow consumer.
		/// </summary>
		void InitHotkeys()
		{
			triggers = new List<TriggerData>()
			{
				new TriggerData("Select All",				SelectAll,						new HotKeyConfig(KeyCode.A, KeyCode.LeftControl)),
				new TriggerData("Open clash test",		OpenSelectedClashTest,			KeyCode.Return)
			};

			verticalArrowsConsumer			= new UpDownArrowsConsumer();
			verticalArrowsConsumer.HandleArrow += VerticalArrowsHandler;
		}

		/// <summary>
		/// Opens only when exactly one visible row is selected and the pivot points at a visible
		/// row; the pivot row is the one opened.
		/// </summary>
		void OpenSelectedClashTest()
		{
			if(countSelected == 1)
			{
				if(pivotIndex >= 0 && pivotIndex < TestsPresenters.Count && !TestsPresenters[pivotIndex].isFiltered)
					OnOpenClashTestRequested?.Invoke(TestsPresenters[pivotIndex]);
			}
		}

		/// <summary>
		/// Unlike the header request, this clears filtered rows too, so only visible rows end up
		/// selected.
		/// </summary>
		void SelectAll()
		{
			ClearSelection(false);
			foreach(ClashTestDataWrapper presenter in GetEnumerationOfAllVisiblePresenters())
			{
				ToggleIsSelected(presenter, false, true);
			}

			SetIsSelectionDirty();
		}

		/// <summary>
		/// Moves one step through the visible rows only. An invalid or filtered pivot counts as -1,
		/// so down selects the first visible row and up finds nothing (-2) and does nothing. The
		/// found row's index in the full list becomes the new pivot, then it is selected alone and
		/// scrolled into view.
		/// </summary>
		void VerticalArrowsHandler(bool isDown, IReusableData inputData)
		{
			if(TestsPresenters.Count == 0)
				return;

			int currentIndex;
			IEnumerable<ClashTestDataWrapper> allVisible = GetEnumerationOfAllVisiblePresenters();

			if(pivotIndex < 0 || pivotIndex >= TestsPresenters.Count || TestsPresenters[pivotIndex].isFiltered)
				currentIndex = -1;
			else
			{
				currentIndex = IndexOf(allVisible, TestsPresenters[pivotIndex]);
			}

			currentIndex += isDown ? 1 : -1;

			ClashTestDataWrapper clashTest = GetAt(allVisible, currentIndex);
			if(clashTest != null)
			{
				pivotIndex				= TestsPresenters.IndexOf(clashTest);
				SelectClashTest(clashTest);
				ScrollTo(clashTest);
			}
		}

		/// <summary>
		/// Returns the item at a position in the enumeration, or null when the index is negative or
		/// past the end.
		/// </summary>
		ClashTestDataWrapper GetAt(IEnumerable<ClashTestDataWrapper> enumeration, int index)
		{
			int i = 0;
			foreach(ClashTestDataWrapper current in enumeration)
			{
				if(i == index)
					return current;
				i++;
			}

			return null;
		}

		/// <summary>
		/// Position of a row by reference within the enumeration, or -1 when absent.
		/// </summary>
		int IndexOf(IEnumerable<ClashTestDataWrapper> enumeration, ClashTestDataWrapper clashTest)
		{
			int i 					= 0;
			foreach(ClashTestDataWrapper current in enumeration)
			{
				if(current == clashTest)
					return i;

				i++;
			}

			return -1;
		}

		/// <summary>
		/// Arrow keys are offered first, then the hotkey triggers, for every input passed in.
		/// </summary>
		public void Consume(IReusableData inputData)
		{
			verticalArrowsConsumer.Consume(inputData);
			Strategy.Consume(inputData, triggers);
		}

		public void Fill(Input2Log log)
		{
			log.Add("Clash test panel");
			verticalArrowsConsumer.Fill(log);
			TriggerData.Fill(log, triggers, true);
		}
		#endregion
	}
}

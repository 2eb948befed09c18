/*
 * Runs a screen that lists the revision history of one clash test, where the user picks a revision
 * with the mouse or the up/down arrows and then reverts to it or discards local changes. Awake
 * wires the observers, header resizing, search filter, list builder, buttons and hotkeys once.
 * Open stores the test and the close callback, clears old rows, activates the screen, requests the
 * first page and subscribes to manager events, and Close undoes this. Each page's callback appends
 * RevisionPresenter rows to the shared presenters list, which the search, the list builder and the
 * width handlers all read. The revert button's interactable state comes from CanRevertObserver,
 * which combines the selection, view-only mode, lock state and admin rights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using application.logic;
using @async;
using aux;
using ClashDetection.ClashTestRevision;
using ClashDetection.TestPanel;
using input2;
using static Evvirel.Clashes.ClashesAPI;
using ui6;
using UnityEngine;
using vim;
using static vim.Marker;
using HeaderPresenter = ClashDetection.ClashTestRevision.HeaderPresenter;
using Vector2 = UnityEngine.Vector2;

namespace ClashDetection
{
	/// <summary>
	/// Serves as the only gesture handler for column resizing and as an Input2 consumer for hotkeys
	/// and arrows; Awake registers it as a blocker.
	/// </summary>
	public class ClashTestRevisionSingleController : MonoBehaviour, IAdvancedGestureHandler, IToggleConsumer
	{
		[SerializeField]
		private ClashTestRevisionSingleView view;
		
		/// <summary>
		/// Its width events call HeaderChangedWidthHandler and RefreshMainAndAddHeadersWidth, both
		/// hooked up in Awake.
		/// </summary>
		private ResizableColumnBuilder resizableHeadersBuilder = new ResizableColumnBuilder();
		
		/// <summary>
		/// Awake hands this same list object to SearchComponent and to the list builder's holder;
		/// ClearPrevData empties it with Clear and never assigns a new list.
		/// </summary>
		private List<RevisionPresenter> presenters =  new List<RevisionPresenter>();
		/// <summary>
		/// Null means no row is selected; every change runs SelectedPresenterChangedHandler.
		/// </summary>
		private EventedProperty<RevisionPresenter> selectedPresenter = new EventedProperty<RevisionPresenter>();
		/// <summary>
		/// The Number column is sized on its own through MainScrollLayoutElement; headers holds the
		/// other five columns, which are shown in the additional scroll area.
		/// </summary>
		private HeaderPresenter mainHeader;
		private List<HeaderPresenter> headers;
		/// <summary>
		/// Built in Awake once headers exist and passed to every presenter when it is created.
		/// </summary>
		private Context presenterContext;
		/// <summary>
		/// Polled in Update while the screen is active.
		/// </summary>
		private HeightChangeObserver mainScrollHeightObs;
		private Action onCloseRequested;
		
		private SearchComponent searchComponent;
		private ClashTestDataWrapper currentTest;
		/// <summary>
		/// Timestamp of the last successful page, passed to the next Load More request; null asks
		/// for the first page.
		/// </summary>
		private string lastStampSync;
		/// <summary>
		/// Incremented by ClearPrevData so that callbacks from earlier requests can tell they are
		/// stale.
		/// </summary>
		private int loadGeneration;

		private WidthChangeObserver addScrollViewportWidthObs;
		private CanRevertObserver canRevertRevisionObs;

		public bool IsActive { get; private set; }
		
		private UpDownArrowsConsumer verticalArrowsConsumer;
		
		private void Awake()
		{
			// Reads the test through a lambda so each refresh sees the current field, which stays
			// null until Open.
			canRevertRevisionObs = new CanRevertObserver(() => currentTest);
			TypeHelper.SetHandlerAndRefresh(canRevertRevisionObs, value => view.ButtonRevert.interactable = value);

			mainScrollHeightObs = new HeightChangeObserver(view.MainScrollRect.content);
			mainScrollHeightObs.OnChanged += () =>
			{
				// Copies the main content's height onto the additional content so both scroll
				// areas have equal height.
				view.AddScrollRect.content.sizeDelta =
					new Vector2(view.AddScrollRect.content.sizeDelta.x, view.MainScrollRect.content.sizeDelta.y);
			};

			addScrollViewportWidthObs = new WidthChangeObserver(view.AddScrollRect.viewport);
			// The viewport width is the minimum content width in
			// RefreshAdditionalColumnsViewWidth, so a viewport resize has to re-run it.
			addScrollViewportWidthObs.OnChanged += () => RefreshMainAndAddHeadersWidth();
			
			view.GestureSystem.Refresh(new List<IGestureHandler> { this });
			resizableHeadersBuilder.OnHeaderWidthChanged += HeaderChangedWidthHandler;
			resizableHeadersBuilder.OnMainHeaderWidthChanged += RefreshMainAndAddHeadersWidth;
			// Must come before presenterContext is built, because the context takes headers, which
			// is null until this runs.
			BuildHeadersAndHolder();

			searchComponent = new SearchComponent(view.Filter, presenters);
			// Filtering changes which rows are visible, so the list builder is marked dirty to lay
			// them out again.
			searchComponent.OnSearchingEnded += () => { view.ListBuilder.SetDirty(); };
			
			SetupListBuilder();
			
			presenterContext = new Context
			{
				Headers = headers,
				AddViewParent = view.PresenterAddViewParent
			};
			
			view.ButtonRevert.onClick.AddListener(ButtonRevertClickedHandler);
			view.ButtonClose.onClick.AddListener(ButtonCloseClickHandler);
			view.LoadMoreComponent.OnClicked += ButtonLoadMoreClickedHandler;
			
			// With no selection, the handler sets the Revert caption and makes the button
			// non-interactable.
			TypeHelper.SetHandlerAndRefresh(selectedPresenter, value => SelectedPresenterChangedHandler());
			
			InitHotkeys();			
			LSingleton<Input2>.Instance.RegisterBlocker(this);
		}
		
		private void Update()
		{
			// The observers poll every frame, but only while the screen is shown.
			if(IsActive)
			{
				mainScrollHeightObs.Tick();
				addScrollViewportWidthObs.Tick();
			}
		}

		#region Show/Hide
		
		/// <summary>
		/// currentTest must be set before loading and subscribing, since both read it.
		/// ClearPrevData runs first, so old rows are released and the generation moves on before
		/// the new request starts.
		/// </summary>
		public void Open(ClashTestDataWrapper test, Action onCloseRequested)
		{
			currentTest = test;
			this.onCloseRequested = onCloseRequested;
			
			ClearPrevData();

			view.TextNameCaption.text = test.Name;
			
			SetIsActive(true);
			StartLoadingRevisions(null);

			searchComponent.Clear();
			SubscribeForEvents();
		}

		/// <summary>
		/// Toggles the gesture system, list builder and canvas together; IsActive also gates Update
		/// polling and page callbacks.
		/// </summary>
		public void SetIsActive(bool value)
		{
			IsActive = value;
			view.GestureSystem.SetActive(value, true);
			view.ListBuilder.IsActive = value;
			view.Canvas.enabled = value;
		}
		
		/// <summary>
		/// ClearPrevData bumps the generation, so a page still in flight is dropped when it
		/// arrives.
		/// </summary>
		public void Close()
		{
			UnsubscribeFromEvents();
			ClearPrevData();
			SetIsActive(false);
		}
		
		/// <summary>
		/// Releases each presenter before emptying the shared list. Setting the selection to null
		/// fires the change handler.
		/// </summary>
		private void ClearPrevData()
		{
			foreach (var presenter in presenters)
			{
				presenter.Release();
			}
			presenters.Clear();

			selectedPresenter.Value = null;
			
			lastStampSync = null; 
			loadGeneration++;
		}
		
		/// <summary>
		/// Example: a request starts with generation 3, then Close makes it 4, so the callback
		/// compares 3 with 4 and returns without spawning rows.
		/// </summary>
		private void StartLoadingRevisions(string stampSync)
		{
			view.LoadMoreComponent.SetLoadingState();

			// A page that arrives after Close or after another test was opened is ignored,
			// because the callback checks the load generation.
			var generation = loadGeneration;
			ClashTestsManager.Instance.RequestGetHistoryTests(new List<ClashTestDataWrapper>{currentTest}, stampSync, 
				historyData =>
				{
					if (generation != loadGeneration || !IsActive)
						return;
					if (historyData.ResultInfo.IsOk)
					{
						// Stored only on success, so after an error Load More retries with the
						// previous timestamp.
						lastStampSync = historyData.LastTimeStamp;

						//if there are local changes to the current test, add "virtual revision" with presented local changes  
						if (stampSync == null && ClashTestsManager.HasTestLocalChanges(currentTest.Data))
						{
							// Built only on the first page and spawned before the server
							// revisions, so it sits at the top. Example: 12 clashing plus 3
							// resolved clashes give TotalClashes 15, and 4 clashing plus 2
							// resolved groups give ClashGroups 6 with Clashing 4.
							var data = new RevisionData()
							{
								IsLocalChanges = true,
								TotalClashes = currentTest.Data.Revision.Stat.ClashesClashing + currentTest.Data.Revision.Stat.ClashesResolved,
								ClashGroups = currentTest.Data.Revision.Stat.GroupsClashing + currentTest.Data.Revision.Stat.GroupsResolved,
								Clashing = currentTest.Data.Revision.Stat.GroupsClashing,
								Issues = currentTest.Data.Revision.Stat.Issue
							};
							
							SpawnPresenter(data);	
						}

						foreach (var revision in historyData.ListOfRevisions)
							SpawnPresenter(revision);

						if (historyData.ShowLoadMore)
							view.LoadMoreComponent.SetNormalState();
						else 
							view.LoadMoreComponent.Hide();
					}
					else
					{
						// Rows from earlier pages stay in place; only the load-more area shows the
						// error.
						view.LoadMoreComponent.SetErrorState(historyData.ResultInfo.UserInfo);
					}
				});
		}
		
		
		
		#endregion
		
		#region Columns&Headers stuff

		private void SetupListBuilder()
		{
			// Wraps the shared presenters list, so rows added later reach the list builder once
			// SpawnPresenter marks it dirty.
			var holder = new ElementsHolderCustom<RevisionPresenter>(presenters);
			view.ListBuilder.LinkList(holder);
		}
		
		private void BuildHeadersAndHolder()
		{
			// Number is the main column; the other five go through HeadersHolder to the resizable
			// builder.
			mainHeader = new HeaderPresenter(view.NumberHeader, HeaderPresenter.eHeaderType.Number);
			headers = new List<HeaderPresenter>
			{
				new (view.DateTimeHeader, HeaderPresenter.eHeaderType.DateTime),
				new (view.AuthorHeader, HeaderPresenter.eHeaderType.Author),
				new (view.TotalClashesHeader, HeaderPresenter.eHeaderType.TotalClashes),
				new (view.ClashGroupsHeader, HeaderPresenter.eHeaderType.ClashGroups),
				new (view.IssuesHeader, HeaderPresenter.eHeaderType.Issues)
			};
			
			var holder = new HeadersHolder(headers);
			resizableHeadersBuilder.LinkHeaders(mainHeader, holder);
		}
		
		/// <summary>
		/// After any column resize, the additional content width is recalculated and every row
		/// repositions its cells.
		/// </summary>
		private void HeaderChangedWidthHandler()
		{
			RefreshAdditionalColumnsViewWidth();
			foreach (var presenter in presenters)
			{
				presenter.RefreshColumnsSizeAndPosition();
			}
		}
		
		private void RefreshMainAndAddHeadersWidth()
		{
			view.MainScrollLayoutElement.preferredWidth = mainHeader.Width;
			RefreshAdditionalColumnsViewWidth();
		}
		
		/// <summary>
		/// Sums the widths of all headers whose type differs from the main one; headers holds no
		/// Number entry, so all five count. Example: widths 100, 150, 120, 80 and 90 sum to 540,
		/// which becomes 600 with a 600 viewport, or stays 540 and scrolls with a 400 viewport.
		/// </summary>
		private void RefreshAdditionalColumnsViewWidth()
		{
			float widthSum = 0;
			foreach (var header in headers)
			{
				if (header.Type != mainHeader.Type)
					widthSum += header.Width;
			}
			
			view.AddScrollRect.content.sizeDelta =
				new Vector2(Mathf.Max(widthSum, view.AddScrollRect.viewport.rect.width), view.AddScrollRect.content.rect.height);

			// The header strip gets the same width as the rows' content so that columns line up
			// horizontally.
			view.AddHeadersScrollRect.content.sizeDelta =
				new Vector2(Mathf.Max(widthSum, view.AddScrollRect.viewport.rect.width), view.AddHeadersScrollRect.content.sizeDelta.y);
		}
		
		#endregion
		
		#region Presenters
		
		/// <summary>
		/// Rows are appended in arrival order, and the click lambda captures its own presenter.
		/// </summary>
		private void SpawnPresenter(RevisionData data)
		{
			var presenter = 
				new RevisionPresenter(data, view.RevisionMainViewPrefab, view.RevisionAddViewPrefab, presenterContext);
			presenters.Add(presenter);
			presenter.OnClicked += () => PresenterClickedHandler(presenter);
			
			view.ListBuilder.SetDirty();
		}

		private void PresenterClickedHandler(RevisionPresenter presenter)
		{
			// Clears the previous highlight so that only one row appears selected.
			ClearSelection();
			
			presenter.SetIsSelected(true);
			selectedPresenter.Value = presenter;
		}

		/// <summary>
		/// Setting Value to null fires the change handler, and the caller's next assignment fires
		/// it again.
		/// </summary>
		private void ClearSelection()
		{
			if (selectedPresenter.Value != null)
			{
				selectedPresenter.Value.SetIsSelected(false);
				selectedPresenter.Value = null;
			}
		}
		
		#endregion
		
		#region Click&change Handlers

		private void ButtonCloseClickHandler()
		{
			onCloseRequested?.Invoke();
		}

		/// <summary>
		/// Null gives Revert and disabled; the local-changes row gives Discard and enabled; an
		/// archived revision gives Revert and disabled; any other gives Revert and enabled. The
		/// flag is only one input to CanRevertObserver.
		/// </summary>
		private void SelectedPresenterChangedHandler()
		{
			var buttonCaption = string.Empty;
			var reversionBtnInteractable = true; 
			
			if (selectedPresenter.Value == null)
			{
				buttonCaption = UserText.ClashTestRevision_Revert;
				reversionBtnInteractable = false;
			}
			else if (selectedPresenter.Value.IsLocalChanges)
			{
				buttonCaption = UserText.ClashTestRevision_DiscardLocalChanges;
				reversionBtnInteractable = true;
			}
			else if (selectedPresenter.Value.IsArchived)
			{
				buttonCaption = UserText.ClashTestRevision_Revert;
				reversionBtnInteractable = false;
			}
			else
			{
				buttonCaption = UserText.ClashTestRevision_Revert;
				reversionBtnInteractable = true;
			}

			view.ButtonRevertCaption.text = buttonCaption;
			canRevertRevisionObs.SetIsInteractable(reversionBtnInteractable);
		}

		private void ButtonRevertClickedHandler()
		{
			// Matches the states in which the handler disables the button.
			if (selectedPresenter.Value == null || selectedPresenter.Value.IsArchived)
			{
				return;
			}

			// Local copies keep the lambdas tied to the revision and test chosen at click time,
			// even though Close nulls the selection and Open replaces currentTest.
			var selectedRevision = selectedPresenter.Value;
			var currentTest = this.currentTest;
			Action revertRevision = () =>
			{
				// Requests the screen's close before starting the revert; the result is shown in a
				// popup, and a Cancel result shows nothing.
				onCloseRequested?.Invoke();
				Statistics.AddStat(StatActionType.ct_revision_revert, null);
				ClashTestsManager.Instance.RevertRevision(currentTest, selectedRevision.Data,
					(result) =>
					{
						if (result.IsOk)
						{
							MessageBoxPopup.Instance.ShowInformation(
								string.Format(UserText.ClashTestRevision_AfterRevisionMessage,
									currentTest.Name, selectedRevision.NumberCaption));
						}
						else
						{
							if (result.res != Result.Cancel)
							{
								MessageBoxPopup.Instance.ShowError(
									string.Format(UserText.ClashTestRevision_CouldNotCompliteOperation,
										result));
							}
						}
					});
			};

			// Three paths: the local-changes row asks before discarding; a real revision on a test
			// with local changes asks before reverting; otherwise it reverts at once.
			if (selectedRevision.IsLocalChanges)
			{
				var param = new InterruptionViewParams
				{
					iconType = IconTypeEnum.Warning,
					DecisionTitle1 = UserText.OK,
					DecisionReaction1 = () =>
					{
						Statistics.AddStat(StatActionType.ct_revision_revert, null);
						ClashTestsManager.Instance.DiscardLocalChanges(new List<ClashTestDataWrapper> { currentTest });
						onCloseRequested?.Invoke();
					},
					DecisionTitle2 = UserText.Cancel,
					DecisionReaction2 = () => { }
				};
						
				MessageBoxPopup.Instance.ShowMessage(UserText.ClashTestRevision_ConfirmationDiscardLocalChangesMessage_Single, param);
			}
			else if (ClashTestsManager.HasTestLocalChanges(currentTest.Data))
			{
				var param = new InterruptionViewParams
				{
					iconType = IconTypeEnum.Warning,
					DecisionTitle1 = UserText.ClashTestRevision_ConfirmationRevertRevisionButtonCaption,
					DecisionReaction1 = revertRevision,
					DecisionTitle2 = UserText.Cancel,
					DecisionReaction2 = () => { }
				};
						
				MessageBoxPopup.Instance.ShowMessage(UserText.ClashTestRevision_ConfirmationRevertRevisionMessage_Single, param);
			}
			else
			{
				//there are no local changes, so no need to ask
				revertRevision();
			}
		}
		
		private void ButtonLoadMoreClickedHandler()
		{
			StartLoadingRevisions(lastStampSync);
		}
		
		/// <summary>
		/// Lazily yields the unfiltered rows in list order for arrow navigation.
		/// </summary>
		private IEnumerable<RevisionPresenter> GetAllVisiblePresenters()
		{
			foreach (var presenter in presenters)
			{
				if(!presenter.isFiltered)
					yield return presenter;
			}
		}
		
		#endregion

		
		#region Events handlers
		
		private void SubscribeForEvents()
		{
			// Listens for changes to this test's GUID and for removals; UnsubscribeFromEvents
			// removes both by handler reference.
			ClashTestsManager.Instance.AddListenerToSpecificClashTest(currentTest.GUID, CurrentTestChangedHandler);
			ClashTestsManager.Instance.OnClashTestsRemoved += ClashTestsManagerTestRemovedHandler;
		}

		private void UnsubscribeFromEvents()
		{
			ClashTestsManager.Instance.RemoveListener(CurrentTestChangedHandler);
			ClashTestsManager.Instance.OnClashTestsRemoved -= ClashTestsManagerTestRemovedHandler;
		}

		private void CurrentTestChangedHandler(ClashTestDataWrapper clashTest, ClashTestsManager.eClashTestChangedField fields, ClashTestsManager.eChangeFieldSource source)
		{
			// Compares wrapper references, not GUIDs.
			if(clashTest != currentTest)
				return;
			
			if (fields.HasFlag(ClashTestsManager.eClashTestChangedField.Editors) || fields.HasFlag(ClashTestsManager.eClashTestChangedField.IsLocked))
			{
				// Editor or lock changes can change the revert permission, so it is recomputed.
				canRevertRevisionObs.CurrentTestChangedHandler();
			}

			if (fields.HasFlag(ClashTestsManager.eClashTestChangedField.IsVisible) && !clashTest.IsVisible)
			{
				onCloseRequested?.Invoke();
			}
		}
		
		private void ClashTestsManagerTestRemovedHandler(List<ClashTestDataWrapper> tests)
		{
			if (tests.Contains(currentTest))
			{
				onCloseRequested?.Invoke();
			}
		}
		
		#endregion

		#region Observers
		
		/// <summary>
		/// Value is true only when not in view-only mode, a test is open, the selection allowed it,
		/// admin rights hold for the test, and isLocked is true.
		/// </summary>
		public class CanRevertObserver : EventedProperty<bool>
		{
			private bool isInteractable;
			private Func<ClashTestDataWrapper> currentTestGetter;
			private bool isViewOnlyMode;

			/// <summary>
			/// Its value is never read here; a rights change only triggers Refresh, which checks
			/// HasAdminRightsForTest.
			/// </summary>
			private ProjectRightsObserver clashAdminRightsObs = new ProjectRightsObserver(OP.ClashAdmin);

			public CanRevertObserver(Func<ClashTestDataWrapper> currentTestGetter)
			{
				this.currentTestGetter = currentTestGetter;
				clashAdminRightsObs.Awake();
				
				TypeHelper.SetHandlerAndRefresh(clashAdminRightsObs, ClashAdminRightsChangedHandler);
				
				TypeHelper.SetHandlerAndRefresh(GlobalObservers.isChangeOperationsEnabled, (value) =>
				{
					//if value == false than it's View-Only mode which will be diaplyed in a special way 
					isViewOnlyMode = !value;
					Refresh();
				});
			}

			public void CurrentTestChangedHandler()
			{
				Refresh();
			}

			public void SetIsInteractable(bool value)
			{
				isInteractable = value;
				Refresh();
			}
			
			private void ClashAdminRightsChangedHandler(bool value)
			{
				Refresh();
			}
			
			private void Refresh()
			{
				if (isViewOnlyMode)
				{
					Value = false;
					return;
				}
				
				var currentTest = currentTestGetter.Invoke();
				if (currentTest == null)
				{
					Value = false;
					return;
				}

				// isLocked is true when the test is unlocked, or when it is local or locked by the
				// current user from this device.
				var isLocked = !currentTest.Data.IsLocked ||
				               ClashTestsRightsHelper.IsClashTestLocalOrLockedByCurrentUserFromThisDevice(currentTest);
				Value = isInteractable && ClashTestsRightsHelper.HasAdminRightsForTest(currentTest) && isLocked;
			}
		}
		
		#endregion

		#region Gesture System
		
		/// <summary>
		/// Only drags and hovers are used, for header resizing; the remaining gestures return false
		/// and consume nothing.
		/// </summary>
		public bool BlockMouseDown(Vector2 mouse) => false;
		public bool Click(Vector2 mouse) => false;
		public bool DoubleClick(Vector2 mouse) => false;

		public void Drag(Vector2 mouseFrom, Vector2 delta)
		{
			resizableHeadersBuilder.ConsumeDrag(mouseFrom);
		}

		public bool DragStart(Vector2 mouseFrom, Vector2 delta)
		{
			// Returns whether the builder took the drag; Drag and FinishDrag then forward to it.
			return resizableHeadersBuilder.ConsumeDragStart(mouseFrom);
		}
		
		public void FinishDrag()
		{
			resizableHeadersBuilder.ConsumeDragEnd();
		}

		public bool Hover(Vector2 mouse)
		{
			// Shows the horizontal drag cursor over a resize area and resets the cursor on every
			// other hover.
			bool consumed = resizableHeadersBuilder.ConsumeHover(mouse);
			if (consumed)
			{
				CursorManager.SetCursor(CursorManager.CURSOR.eDRAG_HORIZONTAL);
				return consumed;
			}
			
			CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
			return consumed;
		}

		public bool Press(Vector2 mouse) => false;
		public void PressUp() {}
		public bool RightClick(Vector2 mouse) => false;
		public bool Wheel(Vector2 center, float value) => false;
		public bool ZoomGesture(Vector2 center, float value) => false;

		#endregion

		#region Hotkeys & 2Input2
		
		private void InitHotkeys()
		{
			var triggers = new List<TriggerData>();	
			// Escape triggers the close button and Return triggers the revert button; both go into
			// triggers, which Consume reads.
			triggers.Add(TriggerData.Generate(view.ButtonClose, new[] { new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter) }));
			triggers.Add(TriggerData.Generate(view.ButtonRevert, new[] { new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter) }));

			this.triggers = triggers;
			verticalArrowsConsumer = new UpDownArrowsConsumer();
			verticalArrowsConsumer.HandleArrow += VerticalArrowHandler;
		}
		
		/// <summary>
		/// With no selection, picks the first visible row; down moves to the next or first, and up
		/// to the previous or first. The list then scrolls to that row. If no row is visible,
		/// nothing changes.
		/// </summary>
		private void VerticalArrowHandler(bool isDown, IReusableData inputData)
		{
			var visiblePresenters = GetAllVisiblePresenters();
			RevisionPresenter toSelectPresenter = null;
			if (selectedPresenter.Value == null)
			{
				toSelectPresenter = visiblePresenters.FirstOrDefault();
			}
			else if (isDown)
			{
				toSelectPresenter = ClashHelper.FindNextOrFirst(visiblePresenters, selectedPresenter.Value);
			}
			else
			{
				toSelectPresenter = ClashHelper.FindPreviousOrFirst(visiblePresenters, selectedPresenter.Value);
			}

			if (toSelectPresenter != null)
			{
				ClearSelection();
					
				toSelectPresenter.SetIsSelected(true);
				selectedPresenter.Value = toSelectPresenter;
				
				view.ListBuilder.FocusOnElem(toSelectPresenter, 0, false, false, false);
			}
		}
		
		private IEnumerable<TriggerData> triggers;


		public void Consume(IReusableData inputData)
		{
			// Arrow keys are handled before the hotkey triggers.
			verticalArrowsConsumer.Consume(inputData);
			
			Strategy.Consume(inputData, triggers);
		}
		
		public void Fill(Input2Log log)
		{
			log.Add("Clash test revisions screen");
		}
		
		#endregion

		public class HeadersHolder : ResizableColumnBuilder.IHeadersHolder
		{
			private List<HeaderPresenter> headers;

			public int Count => headers?.Count ?? 0;
			
			public HeadersHolder(List<HeaderPresenter> headers)
			{
				this.headers = headers;
			}
			
			/// <summary>
			/// Returns null when empty, otherwise clamps the index. Example: with 5 headers, Get(7)
			/// returns index 4 and Get(-1) returns index 0.
			/// </summary>
			public ResizableColumnBuilder.IHeader Get(int index)
			{
				if (Count == 0)
					return null;

				index = Mathf.Clamp(index, 0, headers.Count - 1);
				return headers[index];
			}
		}
	}
}

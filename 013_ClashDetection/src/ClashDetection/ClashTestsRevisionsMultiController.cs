/*
 * Shows the revision history of several clash tests in one list and reverts all of them to the
 * point in time of a chosen revision. Open stores the tests and requests history pages, and each
 * page becomes a MultiRevisionPresenter row shown by the view's list builder and search component.
 * The selected row, together with project rights and each test's lock and visibility, decides
 * whether the revert button is enabled and what its caption says. Revert sorts every loaded
 * revision by date and marks tests created after the target for archiving. For each remaining test
 * it finds the closest earlier server revision, fetching more pages if needed, and asks for
 * confirmation before calling the manager. Dragging column headers, handled through the gesture
 * interface, resizes the columns, and two observers keep the name column and the extra-columns
 * scroll area aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using input2;
using aux;
using vim;
using @async;
using ClashDetection.TestPanel;
using ClashDetection.ClashTestRevision;
using ClashDetection.MultiClashTestRevision;
using amazon.lib;
using Vector2 = UnityEngine.Vector2;
using HeaderPresenter = ClashDetection.MultiClashTestRevision.HeaderPresenter;
using SearchComponent = ClashDetection.MultiClashTestRevision.SearchComponent;

namespace ClashDetection
{
	using Marker = vim.Marker;
	public class ClashTestsRevisionsMultiController : MonoBehaviour, IAdvancedGestureHandler, IToggleConsumer
	{

		/// <summary>
		/// Gets drag and hover input from the gesture methods below and raises the width-change
		/// events subscribed in Awake.
		/// </summary>
		private ResizableColumnBuilder resizableHeadersBuilder = new ResizableColumnBuilder();
		/// <summary>
		/// The same list instance is wrapped by the list builder and given to the search component,
		/// so rows are added or removed here and then SetDirty is called. Rows appear in spawn
		/// order: local changes of a page first, then that page's revisions.
		/// </summary>
		private List<MultiRevisionPresenter> presenters = new List<MultiRevisionPresenter>();
		private EventedProperty<MultiRevisionPresenter> selectedPresenter = new EventedProperty<MultiRevisionPresenter>();
		/// <summary>
		/// A revision with this number marks the creation of its test; FindClashTestsCreatedLater
		/// uses it to decide which tests did not exist yet at the target time.
		/// </summary>
		private const int FirstRevisionNumber = 1;
		/// <summary>
		/// The same instance is handed to CanRevertTests in Awake, so it is cleared and refilled in
		/// place and never reassigned.
		/// </summary>
		private List<ClashTestDataWrapper> currentTests = new List<ClashTestDataWrapper>();

		public bool IsActive { get; private set; } = false;

		[SerializeField] private ClashTestsRevisionsMultiView view;
		private HeaderPresenter mainHeader;
		private List<HeaderPresenter> headers;
		private MultiRevisionPresenter.Context presenterContext;
		private HeightChangeObserver mainScrollHeightObs;
		private Action onCloseRequested;
		private SearchComponent searchComponent;
		/// <summary>
		/// Stamp of the last page loaded successfully, passed to the next history request; null
		/// requests the first page.
		/// </summary>
		private string lastStampSync;
		/// <summary>
		/// Incremented by ClearPrevData; a history callback whose captured value no longer matches
		/// is dropped.
		/// </summary>
		private int loadGeneration;
		private WidthChangeObserver addScrollViewportWidthObs;
		private CanRevertTests canRevertClashTest;

		/// <summary>
		/// Order matters: CanRevertTests needs currentTests, headers must exist before
		/// presenterContext captures them, and the search component and list builder must get the
		/// presenters list before any row is spawned.
		/// </summary>
		private void Awake()
		{
			canRevertClashTest = new CanRevertTests(currentTests);
			canRevertClashTest.SetHandlerAndRefresh(value =>
			{
				view.ButtonRevert.interactable = value;
			});

			mainScrollHeightObs = new HeightChangeObserver(view.MainScrollRect.content);
			// Keeps the extra-columns content exactly as tall as the name-column content so each
			// row lines up across both scroll areas.
			mainScrollHeightObs.OnChanged += () =>
				view.AddScrollRect.content.sizeDelta = new Vector2(view.AddScrollRect.content.sizeDelta.x, view.MainScrollRect.content.sizeDelta.y);

			addScrollViewportWidthObs = new WidthChangeObserver(view.AddScrollRect.viewport);
			// The extra-columns content width is the larger of the column sum and the viewport
			// width, so it has to be recomputed when the viewport width changes.
			addScrollViewportWidthObs.OnChanged += () => RefreshMainAndAddHeadersWidth();

			view.GestureSystem.Refresh(new List<IGestureHandler>() { this });

			resizableHeadersBuilder.OnHeaderWidthChanged += HeaderChangedWidthHandler;
			resizableHeadersBuilder.OnMainHeaderWidthChanged += RefreshMainAndAddHeadersWidth;

			BuildHeadersAndHolder();
			searchComponent = new SearchComponent(view.Filter, presenters);
			searchComponent.OnSearchingEnded += () => view.ListBuilder.SetDirty();

			SetupListBuilder();
			presenterContext = new MultiRevisionPresenter.Context()
			{
				Headers = headers,
				AddViewParent = view.PresenterAddViewParent
			};

			view.ButtonRevert.onClick.AddListener(ButtonRevertClickedHandler);
			view.ButtonClose.onClick.AddListener(ButtonCloseClickHandler);
			view.LoadMoreComponent.OnClicked += ButtonLoadMoreClickedHandler;
			selectedPresenter.SetHandlerAndRefresh(value => SelectedPresenterChangedHandler());

			InitHotkeys();
			Input2.Instance.RegisterBlocker(this);
		}

		private void Update()
		{
			// The observers are polled only while the screen is shown.
			if (IsActive)
			{
				mainScrollHeightObs.Tick();
				addScrollViewportWidthObs.Tick();
			}
		}

		public void Open(List<ClashTestDataWrapper> tests, Action onCloseRequested)
		{
			this.onCloseRequested = onCloseRequested;
			// ClearPrevData bumps loadGeneration before the new request, so a page still in flight
			// for the previous tests is ignored.
			ClearPrevData();
			currentTests.AddRange(tests);
			// ApplyHistoryData is gated on IsActive, so the screen is activated before the first
			// request goes out.
			SetIsActive(true);
			StartLoadingRevisions();
			searchComponent.Clear();
			view.DisplayingVersionsCaption.text = string.Format(UserText.ClashTestsRevisions_DisplayingVersionsCaption, "<b>", tests.Count, "</b>");
			SubscribeToEvents();
		}

		public void Close()
		{
			// Clearing here also bumps loadGeneration, so a page that arrives after closing is not
			// applied.
			ClearPrevData();
			SetIsActive(false);
			UnsubscribeFromEvents();
		}

		private void SetIsActive(bool value)
		{
			IsActive = value;
			view.GestureSystem.SetActive(value);
			view.ListBuilder.IsActive = value;
			view.Canvas.enabled = value;
		}

		private void ClearPrevData()
		{
			foreach (var presenter in presenters)
			{
				presenter.Release();
			}
			currentTests.Clear();
			presenters.Clear();
			// Setting null runs SelectedPresenterChangedHandler, which resets the revert caption
			// and disables the button.
			selectedPresenter.Value = null;
			lastStampSync = null;
			loadGeneration++;
		}

		private void StartLoadingRevisions(string stampSync = null)
		{
			view.LoadMoreComponent.SetLoadingState();
			// A page that arrives after Close or after other tests were opened is ignored.
			var generation = loadGeneration;
			ClashTestsManager.Instance.RequestGetHistoryTests(currentTests, stampSync, historyData =>
			{
				if (generation == loadGeneration && IsActive)
					ApplyHistoryData(historyData);
			});
		}

		private void ApplyHistoryData(ClashTestsManager.HistoryDataContainer historyData)
		{
			// Local-change rows are added once per test, ahead of the server revisions.
			if (historyData.ResultInfo.IsOk)
			{
				lastStampSync = historyData.LastTimeStamp;
				var userName = UserInfo.CurrentUser.FullName;
				foreach (var test in currentTests)
				{
					// The Any check keeps local-change rows unique, because this method runs again
					// for every Load More page and for each page fetched during a revert.
					if (ClashTestsManager.HasTestLocalChanges(test.Data) && !presenters.Any(p => p.IsLocalChanges && p.Data.TestGUID.Equals(test.GUID)))
					{
						RevisionData revision = RevisionData.CreateLocalChanges(test.Name, test.Data, userName);
						SpawnPresenter(revision);
					}
				}
				foreach (var revision in historyData.ListOfRevisions)
				{
					SpawnPresenter(revision);
				}
			}
			// On failure no rows are added and lastStampSync is left as it was, so the next
			// request repeats the same stamp.
			var loadMore = view.LoadMoreComponent;
			if (historyData.ResultInfo.IsOk)
			{
				if (historyData.ShowLoadMore)
				{
					loadMore.SetNormalState();
				}
				else
				{
					loadMore.Hide();
				}
			}
			else
			{
				loadMore.SetErrorState(historyData.ResultInfo.UserInfo);
			}
		}

		private void SetupListBuilder()
		{
			// Wraps the live presenters list rather than a copy, which is why spawning or removing
			// a row only needs SetDirty.
			ui6.ElementsHolderCustom<MultiRevisionPresenter> presentersList = new ui6.ElementsHolderCustom<MultiRevisionPresenter>(presenters);
			view.ListBuilder.LinkList(presentersList);
		}

		private void BuildHeadersAndHolder()
		{
			// The name column is the main header kept in the main scroll area; the other six
			// columns live in the horizontally scrolling extra area.
			mainHeader = new HeaderPresenter(view.NameHeader, HeaderPresenter.eHeaderType.Name);
			headers = new List<HeaderPresenter>()
			{
				new HeaderPresenter(view.NumberHeader, HeaderPresenter.eHeaderType.Number),
				new HeaderPresenter(view.DateTimeHeader, HeaderPresenter.eHeaderType.DateTime),
				new HeaderPresenter(view.AuthorHeader, HeaderPresenter.eHeaderType.Author),
				new HeaderPresenter(view.TotalClashesHeader, HeaderPresenter.eHeaderType.TotalClashes),
				new HeaderPresenter(view.ClashGroupsHeader, HeaderPresenter.eHeaderType.ClashGroups),
				new HeaderPresenter(view.IssuesHeader, HeaderPresenter.eHeaderType.Issues),
			};

			var headersHolder = new HeadersHolder(headers);
			resizableHeadersBuilder.LinkHeaders(mainHeader, headersHolder);
		}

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
		/// Sums the widths of the non-name columns and sizes both the rows content and the header
		/// content to the larger of that sum and the viewport. For example, a sum of 500 in a
		/// 650-wide viewport gives 650 with no scrolling, and in a 400-wide viewport it gives 500,
		/// so headers and rows scroll together.
		/// </summary>
		private void RefreshAdditionalColumnsViewWidth()
		{
			float w = 0;
			foreach (var header in headers)
			{
				if (header.Type != mainHeader.Type)
				{
					w += header.Width;
				}
			}
			var v = view.AddScrollRect.viewport.rect.width;
			view.AddScrollRect.content.sizeDelta = new Vector2(Mathf.Max(w, v), view.AddScrollRect.content.rect.height);
			view.AddHeadersScrollRect.content.sizeDelta = new Vector2(Mathf.Max(w, v), view.AddHeadersScrollRect.content.sizeDelta.y);
		}

		private void SpawnPresenter(RevisionData data)
		{
			var presenter = new MultiRevisionPresenter(data, view.RevisionMainViewPrefab, view.RevisionAddViewPrefab, presenterContext);
			presenters.Add(presenter);
			// The lambda captures this presenter, so clicking a row selects exactly that row.
			presenter.OnClicked += () => PresenterClickedHandler(presenter);
			view.ListBuilder.SetDirty();
		}

		private void PresenterClickedHandler(MultiRevisionPresenter presenter)
		{
			ClearSelection();
			presenter.SetIsSelected(true);
			selectedPresenter.Value = presenter;
		}

		private void ClearSelection()
		{
			if (selectedPresenter.Value != null)
			{
				selectedPresenter.Value.SetIsSelected(false);
				selectedPresenter.Value = null;
			}
		}

		private void ButtonCloseClickHandler()
		{
			onCloseRequested?.Invoke();
		}

		/// <summary>
		/// Only a server revision that is not archived can be a revert target; the caption then
		/// shows the number of tests and that row's date and time.
		/// </summary>
		private void SelectedPresenterChangedHandler()
		{
			var caption = UserText.ClashTestRevision_Revert;
			var isInteractable = false;
			if (selectedPresenter.Value != null && !selectedPresenter.Value.IsLocalChanges && !selectedPresenter.Value.IsArchived)
			{
				isInteractable = true;
				var stampSync = selectedPresenter.Value.DateCaption + " " + selectedPresenter.Value.TimeCaption;
				caption = string.Format(UserText.ClashTestsRevisions_RevertToCaption, currentTests.Count, stampSync);
			}

			view.ButtonRevertCaption.text = caption;
			canRevertClashTest.SetIsInteractable(isInteractable);
		}

		private void ButtonRevertClickedHandler()
		{
			// Repeats the handler's condition, because the Return hotkey and button clicks both
			// land here.
			if (selectedPresenter.Value == null || selectedPresenter.Value.IsLocalChanges || selectedPresenter.Value.IsArchived)
			{
				return;
			}

			// Runs on the waiting window, which supplies the cancellation token.
			WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Collect revisions and tests to archive", token => RevertClashTests(token));
		}

		private async Task RevertClashTests(CancellationToken token)
		{
			// Newest first, so entries newer than the target have lower indexes and older ones
			// higher indexes.
			var sortedRevisions = GetSortedListOfRevisions();
			var targetIndex = sortedRevisions.FindIndex((RevisionData r) => r.TestGUID.Equals(selectedPresenter.Value.Data.TestGUID) && r.Number == selectedPresenter.Value.Data.Number);
			// Tests whose first revision is newer than the target are archived instead of
			// reverted; the rest go into testsForRevert.
			var testsToArchive = FindClashTestsCreatedLater(sortedRevisions, targetIndex);
			var testsForRevert = new List<ClashTestDataWrapper>(currentTests.Except(testsToArchive));

			List<RevisionData> listOfClosestRevisions = null;
			var closestRevisionsGettingResult = await GetClosestRevisionsToTarget(token, targetIndex, sortedRevisions, testsForRevert);
			listOfClosestRevisions = closestRevisionsGettingResult.Revisions;
			if (token.IsCancellationRequested)
			{
				Debug.LogError("Canceled by user");
				return;
			}

			if (listOfClosestRevisions == null)
			{
				MessageBoxPopup.Instance.ShowError(string.Format(UserText.ClashTestsRevisions_CouldNotCompleteOperation, closestRevisionsGettingResult.Result.UserInfo));
				return;
			}

			// Counts local-change rows of tests that will be reverted rather than archived; those
			// local changes are discarded and are reported in the confirmation.
			var discardLocalChanges = 0;
			foreach (var revision in sortedRevisions)
			{
				if (revision.IsLocalChanges && testsToArchive.FindIndex((ClashTestDataWrapper t) => t.GUID.Equals(revision.TestGUID)) == -1)
				{
					discardLocalChanges++;
				}
			}

			var alreadyArchived = listOfClosestRevisions.Count(r => r.IsArchived);
			var sb = new StringBuilder();
			sb.AppendLine(string.Format(UserText.ClashTestsRevisions_ConfirmationCaption, listOfClosestRevisions.Count));
			if (discardLocalChanges > 0)
			{
				sb.AppendLine(string.Format(UserText.ClashTestsRevisions_DiscardLocalChanges, discardLocalChanges));
			}
			if (testsToArchive.Count > 0)
			{
				sb.AppendLine(string.Format(UserText.ClashTestsRevisions_ArchivedDidntExist, testsToArchive.Count));
			}
			if (alreadyArchived > 0)
			{
				sb.AppendLine(string.Format(UserText.ClashTestsRevisions_ArchivedRevision, alreadyArchived));
			}
			// Nothing is changed until the user picks Proceed, which queues the actual revert with
			// the lists collected here.
			var interruptParams = new InterruptionViewParams()
			{
				iconType = IconTypeEnum.Warning,
				DecisionTitle1 = UserText.Proceed,
				DecisionReaction1 = () =>
				{
					Statistics.AddStat(StatActionType.Vim360RevertToClashTestVersion);
					WindowWaitingForOperationsEnd.EnqueueThreadingOperation("Revert operation", _token => RevertToRevisions(_token, listOfClosestRevisions, testsToArchive));
				},
				DecisionTitle2 = UserText.Cancel,
				DecisionReaction2 = () => { }
			};
			MessageBoxPopup.Instance.ShowMessage(sb.ToString().Trim(), interruptParams);
		}

		private async Task RevertToRevisions(CancellationToken token, List<RevisionData> listOfRevisions, List<ClashTestDataWrapper> testsToArchive)
		{
			// Read up front, because the selection can change or be cleared while the revert is
			// running.
			var stampSync = selectedPresenter.Value.DateCaption + " " + selectedPresenter.Value.TimeCaption;
			var result = await ClashTestsManager.Instance.RevertRevisionsAsync(token, listOfRevisions, testsToArchive);
			if (token.IsCancellationRequested)
			{
				Debug.LogError("Canceled by user");
			}
			else if (result.RevertResult.IsOk && result.ArchiveResult.IsOk)
			{
				// Both the revert and the archive must succeed before the screen is closed and the
				// summary is shown.
				onCloseRequested?.Invoke();
				var sb = new StringBuilder();
				sb.AppendLine(string.Format(UserText.ClashTestsRevisions_AfterRevertCaption, stampSync));
				// Archived tests plus revisions that were already archived; for example, 1
				// archived test and 2 archived revisions report 3.
				var archivedCounter = testsToArchive.Count;
				foreach (var revision in listOfRevisions)
				{
					if (revision.IsArchived)
					{
						archivedCounter++;
					}
				}
				if (archivedCounter > 0)
				{
					sb.AppendLine(string.Format(UserText.ClashTestsRevisions_ClashTestsWereArchivedAndSycned, archivedCounter));
				}
				MessageBoxPopup.Instance.ShowInformation(sb.ToString().Trim());
			}
			else
			{
				MessageBoxPopup.Instance.ShowError(string.Format(UserText.ClashTestsRevisions_CouldNotCompleteOperation, result.ToString()));
			}
		}

		private List<RevisionData> GetSortedListOfRevisions()
		{
			// Includes local-change rows, so the sorted list mirrors everything currently loaded
			// on screen.
			var revisionsToSort = presenters.Select(p => p.Data);
			return revisionsToSort.OrderByDescending(p => p.LocalDateTime).ToList();
		}

		/// <summary>
		/// Walks from the entry just newer than the target toward the newest. For each test only
		/// the first entry met, its oldest later revision, is checked; if that is revision 1, the
		/// test did not exist at the target time. For example, if test B's later entries are number
		/// 1 at index 3 and number 2 at index 1, index 3 is met first and B is returned. The walk
		/// stops once every test has been seen.
		/// </summary>
		private List<ClashTestDataWrapper> FindClashTestsCreatedLater(List<RevisionData> revisions, int targetRevisionIndex)
		{
			var testGuids = currentTests.Select(t => t.GUID).ToList();
			var foundTests = new List<ClashTestDataWrapper>();
			for (int i = targetRevisionIndex - 1; i >= 0; i--)
			{
				if (testGuids.Contains(revisions[i].TestGUID))
				{
					testGuids.Remove(revisions[i].TestGUID);
					if (revisions[i].Number == FirstRevisionNumber)
					{
						var test = currentTests.Find(t => t.GUID.Equals(revisions[i].TestGUID));
						foundTests.Add(test);
					}
					if (testGuids.Count == 0)
					{
						break;
					}
				}
			}
			return foundTests;
		}

		/// <summary>
		/// Revisions is null whenever Result carries an error.
		/// </summary>
		private struct ClosestRevisionsGettingResult
		{
			public List<RevisionData> Revisions;
			public ResultInfo Result;
		}

		private async Task<ClosestRevisionsGettingResult> GetClosestRevisionsToTarget(CancellationToken token, int indexOfTargetRevision, List<RevisionData> revisions, List<ClashTestDataWrapper> tests)
		{
			// Seeded with the target for its own test, then scanning from the next older entry
			// picks, for each other test, the first server revision at or before the target time.
			var dictOfClosestRevisions = new Dictionary<Guid, RevisionData>() { { revisions[indexOfTargetRevision].TestGUID, revisions[indexOfTargetRevision] } };
			TryToFindClosestRevisions(revisions, dictOfClosestRevisions, tests.Count, indexOfTargetRevision + 1);
			// Done when exactly one revision per test to revert has been found.
			var done = dictOfClosestRevisions.Count == tests.Count;
			var result = new ResultInfo();
			if (!done)
			{
				ClashTestsManager.HistoryDataContainer history;
				var stopped = false;
				// Not all tests are covered yet, so further history pages are fetched until they
				// are or no page remains.
				do
				{
					if (token.IsCancellationRequested)
					{
						stopped = true;
						break;
					}
					history = await ClashTestsManager.Instance.GetHistoryTestAsync(token, currentTests, lastStampSync);
					// Applying the page also adds its rows to the list and advances lastStampSync,
					// so the next iteration asks for the following page.
					ApplyHistoryData(history);
					if (!history.ResultInfo.IsOk)
					{
						result = history.ResultInfo;
						stopped = true;
						break;
					}
					// Sorted newest first, so within a page the first match for each test is the
					// one kept.
					List<RevisionData> listOfRevisions = history.ListOfRevisions.OrderByDescending(r => r.LocalDateTime).ToList();
					TryToFindClosestRevisions(listOfRevisions, dictOfClosestRevisions, tests.Count);
					if (dictOfClosestRevisions.Count == tests.Count)
					{
						done = true;
						stopped = true;
						break;
					}
				} while (history.ShowLoadMore);
				// The pages ran out without covering every test; for example, 3 tests with 2 found
				// report revisions missing for 1.
				if (!stopped)
				{
					result = new ResultInfo(Result.ERR_NOT_FOUND, string.Format("Can't find revisions for {0} tests", tests.Count - dictOfClosestRevisions.Count));
				}
			}
			if (done)
			{
				return new ClosestRevisionsGettingResult()
				{
					Revisions = dictOfClosestRevisions.Values.ToList(),
					Result = ResultInfo.Ok
				};
			}
			else
			{
				return new ClosestRevisionsGettingResult()
				{
					Revisions = null,
					Result = result
				};
			}
		}

		/// <summary>
		/// Keeps the first server revision (not local, with a non-null Revision) per test GUID in
		/// list order, never replacing an existing entry, and stops once testsCount entries exist.
		/// </summary>
		private void TryToFindClosestRevisions(List<RevisionData> revisions, Dictionary<Guid, RevisionData> dictOfClosestRevisions, int testsCount, int startIndex = 0)
		{
			for (int i = startIndex; i < revisions.Count; i++)
			{
				var otherRevision = revisions[i];
				var guid = otherRevision.TestGUID;
				if (!otherRevision.IsLocalChanges && otherRevision.Revision != null && !dictOfClosestRevisions.ContainsKey(guid))
				{
					dictOfClosestRevisions[guid] = otherRevision;
					if (dictOfClosestRevisions.Count == testsCount)
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Returns the latest revision dated at or before the target; on equal dates the first one
		/// met wins because of the strict comparison, and false means none qualified.
		/// </summary>
		private bool TryGetClosestRevision(List<RevisionData> revisions, RevisionData targetRevision, out RevisionData closestRevision)
		{
			closestRevision = default(RevisionData);
			bool findRevision = false;
			foreach (var otherRevision in revisions)
			{
				if (otherRevision.LocalDateTime <= targetRevision.LocalDateTime)
				{
					if (!findRevision || closestRevision.LocalDateTime < otherRevision.LocalDateTime)
					{
						closestRevision = otherRevision;
						findRevision = true;
					}
				}
			}
			return findRevision;
		}

		private void ButtonLoadMoreClickedHandler()
		{
			// Continues from the last loaded page instead of restarting.
			StartLoadingRevisions(lastStampSync);
		}

		/// <summary>
		/// Lazily yields the rows not hidden by the filter, in list order; arrow navigation moves
		/// only through these.
		/// </summary>
		private IEnumerable<MultiRevisionPresenter> GetAllVisiblePresenters()
		{
			foreach (var presenter in presenters)
			{
				if (!presenter.isFiltered)
					yield return presenter;
			}
		}

		/// <summary>
		/// Gestures other than drag and hover return false, so they are left to other handlers.
		/// </summary>
		public bool BlockMouseDown(Vector2 mouse) { return false; }

		public bool Click(Vector2 mouse) { return false; }

		public bool DoubleClick(Vector2 mouse) { return false; }

		public void Drag(Vector2 mouseFrom, Vector2 delta)
		{
			resizableHeadersBuilder.ConsumeDrag(mouseFrom);
		}

		/// <summary>
		/// Returns whether the builder took the drag; only then do Drag and FinishDrag resize a
		/// column.
		/// </summary>
		public bool DragStart(Vector2 mouseFrom, Vector2 delta)
		{
			return resizableHeadersBuilder.ConsumeDragStart(mouseFrom);
		}

		public void FinishDrag()
		{
			resizableHeadersBuilder.ConsumeDragEnd();
		}

		/// <summary>
		/// Sets the cursor on every hover: the horizontal drag cursor over a resize handle,
		/// otherwise the default.
		/// </summary>
		public bool Hover(Vector2 mouse)
		{
			var res = resizableHeadersBuilder.ConsumeHover(mouse);
			if (res)
			{
				CursorManager.SetCursor(CursorManager.CURSOR.eDRAG_HORIZONTAL);
				return res;
			}
			CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
			return res;
		}

		public bool Press(Vector2 mouse) { return false; }

		public void PressUp() { }

		public bool RightClick(Vector2 mouse) { return false; }

		public bool Wheel(Vector2 center, float value) { return false; }

		public bool ZoomGesture(Vector2 center, float value) { return false; }

		/// <summary>
		/// Exposes the non-name columns to the resize builder; Count is 0 for a null list.
		/// </summary>
		public class HeadersHolder : ResizableColumnBuilder.IHeadersHolder
		{
			private List<HeaderPresenter> headers;

			public int Count => headers?.Count ?? 0;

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
				// Out-of-range indexes are clamped, so with 6 headers index 9 returns the last and
				// -1 returns the first.
				index = Mathf.Clamp(index, 0, headers.Count - 1);
				return headers[index];
			}
		}

		/// <summary>
		/// Value is true only when tests are open, a revertible row is selected, change operations
		/// are enabled, and every test is unlocked or locked by the current user on this device,
		/// has admin rights and is visible.
		/// </summary>
		private class CanRevertTests : EventedProperty<bool>
		{
			private bool isInteractable;
			private List<ClashTestDataWrapper> clashTests;

			public CanRevertTests(List<ClashTestDataWrapper> tests)
			{
				clashTests = tests;
				// The field initializer has already created the observer, so it can be woken and
				// subscribed here.
				clashAdminRightsObs.Awake();
				clashAdminRightsObs.SetHandlerAndRefresh(ClashAdminRightsChangedHandler);
				GlobalObservers.isChangeOperationsEnabled.SetHandlerAndRefresh((bool value) =>
				{
					// View-only mode is the inverse of the global change-operations flag.
					isViewOnlyMode = !value;
					Refresh();
				});
			}

			private ProjectRightsObserver clashAdminRightsObs = new ProjectRightsObserver(Marker.OP.CLASHADMIN);
			private bool isViewOnlyMode;

			public void SetIsInteractable(bool value)
			{
				isInteractable = value;
				Refresh();
			}

			private void ClashAdminRightsChangedHandler(bool hasRights) => Refresh();

			public void Refresh()
			{
				if (clashTests.Count == 0 || !isInteractable || isViewOnlyMode)
				{
					Value = false;
					return;
				}

				var value = true;
				foreach (var clashTest in clashTests)
				{
					// The loop stops at the first test that fails, leaving Value false.
					value = (!clashTest.Data.IsLocked || ClashTestsRightsHelper.IsClashTestsLockedByCurrentUser(clashTest, ClashTestsRightsHelper.eLockType.LockedByMeOnThisDevice))
						 && ClashTestsRightsHelper.HasAdminRightsForTest(clashTest) && ClashTestsManager.Instance.IsVisible(clashTest);
					if (!value)
					{
						break;
					}
				}

				Value = value;
			}
		}
		#region InputToEvents
		private IEnumerable<TriggerData> triggers;
		private UpDownArrowsConsumer verticalArrowsConsumer;

		private void InitHotkeys()
		{
			// Escape presses the close button and Return presses the revert button through
			// Strategy.Consume in Consume.
			triggers = new List<TriggerData>
			{
				TriggerData.Generate(view.ButtonClose, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)),
				TriggerData.Generate(view.ButtonRevert,  new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
			};

			verticalArrowsConsumer = new UpDownArrowsConsumer();
			verticalArrowsConsumer.HandleArrow += VerticalArrowHandler;
		}

		/// <summary>
		/// Moves the selection through the visible rows; with nothing selected it picks the first
		/// visible row, and the list scrolls to the new row.
		/// </summary>
		private void VerticalArrowHandler(bool isDown, IReusableData inputData)
		{
			IEnumerable<MultiRevisionPresenter> presenters = GetAllVisiblePresenters();
			MultiRevisionPresenter presenter = null;
			if (selectedPresenter.Value == null)
			{
				presenter = presenters.FirstOrDefault();
			}
			else
			{
				if (isDown)
				{
					presenter = presenters.FindNextOrFirst(selectedPresenter.Value);
				}
				else
				{
					presenter = presenters.FindPreviousOrFirst(selectedPresenter.Value);
				}
			}

			if (presenter != null)
			{
				ClearSelection();
				presenter.SetIsSelected(true);
				selectedPresenter.Value = presenter;
				view.ListBuilder.FocusOnElem(presenter);
			}
		}

		public void Consume(IReusableData inputData)
		{
			// Arrow keys are handled first, then the hotkey triggers.
			verticalArrowsConsumer.Consume(inputData);
			Strategy.Consume(inputData, triggers);
		}

		public void Fill(Input2Log log)
		{
			log.Add("Clash test revisions screen");
		}

		#region ClashTestsEvents
		/// <summary>
		/// Called from Open and undone in Close, so events for these tests are handled only while
		/// the screen is open.
		/// </summary>
		private void SubscribeToEvents()
		{
			ClashTestsManager.Instance.AddListenerToAllClashTests(ClashTestsManagerClashTestChangedHandler);
			ClashTestsManager.Instance.OnClashTestsRemoved += ClashTestsManagerClashTestRemovedHandler;
		}

		private void UnsubscribeFromEvents()
		{
			ClashTestsManager.Instance.RemoveListener(ClashTestsManagerClashTestChangedHandler);
			ClashTestsManager.Instance.OnClashTestsRemoved -= ClashTestsManagerClashTestRemovedHandler;
		}

		/// <summary>
		/// Runs only if at least one removed test is shown; then every removed test is passed on,
		/// and ones not shown find no rows.
		/// </summary>
		private void ClashTestsManagerClashTestRemovedHandler(List<ClashTestDataWrapper> clashTests)
		{
			if (currentTests.Any(clashTest => clashTests.Contains(clashTest)))
			{
				foreach (var clashTest in clashTests)
				{
					RemoveClashTest(clashTest);
				}

				canRevertClashTest.Refresh();
			}
		}

		private void RemoveClashTest(ClashTestDataWrapper clashTest)
		{
			currentTests.Remove(clashTest);
			if (currentTests.Count == 0)
			{
				// Removing the last test requests closing instead of pruning rows.
				onCloseRequested?.Invoke();
			}
			else
			{
				// Iterates backwards so that RemoveAt does not skip the next row.
				for (var i = presenters.Count - 1; i >= 0; i--)
				{
					if (presenters[i].Data.TestGUID.Equals(clashTest.GUID))
					{
						if (selectedPresenter.Value == presenters[i])
						{
							// Clearing the selection disables revert through the selection handler
							// before the row is released.
							selectedPresenter.Value = null;
						}

						presenters[i].Release();
						presenters.RemoveAt(i);
					}
				}

				view.ListBuilder.SetDirty();
			}
		}

		private void ClashTestsManagerClashTestChangedHandler(ClashTestDataWrapper clashTest, ClashTestsManager.eClashTestChangedField fields, ClashTestsManager.eChangeFieldSource source)
		{
			if (ReactOnFields(fields) && currentTests.Contains(clashTest))
			{
				canRevertClashTest.Refresh();
			}
		}

		/// <summary>
		/// Only visibility, editor and lock changes can alter the rights checked by CanRevertTests.
		/// </summary>
		private bool ReactOnFields(ClashTestsManager.eClashTestChangedField fields)
		{
			if (fields.HasFlag(ClashTestsManager.eClashTestChangedField.IsVisible)
				|| fields.HasFlag(ClashTestsManager.eClashTestChangedField.Editors)
				|| fields.HasFlag(ClashTestsManager.eClashTestChangedField.IsLocked))
			{
				return true;
			}
			return false;
		}
		#endregion
		#endregion
	}
}

/*
 * Shows a project's revision history as a virtualized, filterable list. All revision models sit in
 * a dictionary keyed by revision number. The rows that pass the search sit in a second dictionary
 * keyed by display order, which enumerates highest order first. Refresh repaints only the rows
 * near the scroll window and releases the rest. Current, latest and selected are kept as flags on
 * the models. Opening and making current are delegated to ProjectOpener. Showing the panel resets
 * these states and builds the list, and hiding it clears everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using input2;
using UnityEngine;
using aux;
using ralveto;
using vim;
using application.logic;
using ui.common;
using DorviLin;
using ui.screens.revisions;

namespace ui.screens
{
	using Marker = vim.Marker;
	/// <summary>
	/// Awake fetches this element as holder; its enabled flag is the panel's visibility.
	/// </summary>
	[RequireComponent(typeof(iGUIElement))]
	public sealed class RevisionsHistoryPanel : MonoBehaviour
	{
		[SerializeField]
		private ListBuilder builder;
		[SerializeField]
		private TransparencyAnimation progressIndicator;
		[SerializeField]
		private Element panelTitle;
		[SerializeField]
		private ToggleButton openRevisionElement;
		[SerializeField]
		private Element makeCurrentElement;
		[SerializeField]
		private RevisionView revisionViewPrefab;
		[SerializeField]
		private iGUIScrollViewExtented scrollView;

		public bool IsVisible
		{
			get
			{
				return holder.enabled;
			}
			set
			{
				holder.enabled = value;
			}
		}

		iGUI.iGUIElement holder;

		void Awake()
		{
			holder = GetComponent<iGUIElement>();
			// Each time the panel is shown, the special states are reset and the list is rebuilt
			// through the builder.
			holder.enableCallback += (element) =>
			{
				SelectedRevision = null;
				CurrentRevision = null;
				LatestRevision = null;
				SetDefaultEmptyMessage();
				builder.Build();
			};
			holder.disableCallback += (element) =>
			{
				Clear();
			};
			// While a scrollable message box is visible, this panel's scroll container is made
			// passive.
			IGUIMsgWithScroll_VisibilityObserver.OnChangedS += this.HandleMessageBoxWithScroll;
		}

		private void HandleMessageBoxWithScroll(bool visible)
		{
			iGUIHelper.SetScrollsContainerPassive(scrollView, visible);
		}

		// set this field and, if it was activated handle it.
		IProjectRevisionContext _context;
		public IProjectRevisionContext Context
		{
			get
			{
				return _context;
			}
			set
			{
				// Assigning the same context does nothing; a previous context's list is cleared
				// first.
				if (_context == value) return;
				if (_context != null) Clear();
				_context = value;
				if (IsVisible)
				{
					// The special states of the old context go with its list, as when the panel is shown.
					SelectedRevision = null;
					CurrentRevision = null;
					LatestRevision = null;
					builder.Build();
					Refresh();
				}
			}
		}

		/// <summary>
		/// long.MinValue means the loaded revision has not been resolved yet; see
		/// LoadedProjectRevision.
		/// </summary>
		long _loadedProjectRevision = long.MinValue;
		public void OpenRevision()
		{
			if (Context == null) return;
			if (Application.platform == RuntimePlatform.IPhonePlayer && Context.Reference.IsLocalStorage)
			{
				return;
			}

			// With the latest revision or nothing selected, the project opens without a revision
			// number. If that target is already current, Open is not called and the state returns
			// to the scene screen, as it does when Open fails.
			if (SelectedRevision == LatestRevision || SelectedRevision == null)
			{
				if ((SelectedRevision ?? LatestRevision) != CurrentRevision && Singleton<ProjectOpener>.Instance.Open(this.Context.Title, this.Context.Reference))
				{
					// Input is ignored while opening proceeds, unless a message box is showing.
					if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
						UIHelper.IgnoreInput = true;
				}
				else
				{
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
				}
			}
			else
			{
				Statistics.AddStat(StatActionType.REVISIONS_LIST_PROJECT_OPENED);
				// The revision number is narrowed to int for the opener.
				if (Singleton<ProjectOpener>.Instance.Open(this.Context.Title, this.Context.Reference, (int)SelectedRevision.Revision))
				{
					if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
						UIHelper.IgnoreInput = true;
				}
				else
				{
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
				}
			}
		}

		void MakeCurrent()
		{
			if (Context == null) return;
			if (Application.platform == RuntimePlatform.IPhonePlayer && Context.Reference.IsLocalStorage)
			{
				return;
			}

			var project = LoadedProject.Instance;
			// Saving needs a loaded project that permits the save control and is not locked by the
			// host.
			bool canBeSaved = project != null && project.IsEnable(Marker.OP.FILE_USER_CONTROLS_SAVE);
			if (ViewerMaster.Instance?.IsLockHostDBProject(project.GetProjectReference()) == true)
			{
				canBeSaved = false;
			}

			if (!canBeSaved)
				return;

			// Both a selection and a known latest revision are required.
			if (SelectedRevision == null || LatestRevision == null) return;

			Statistics.AddStat(StatActionType.REVISIONS_LIST_PROJECT_CHANGED);
			if (Singleton<ProjectOpener>.Instance.MakeCurrent(this.Context.Reference, this.Context.Title, (int)SelectedRevision.Revision, SelectedRevision.Version))
			{
				if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.MEASSAGE_BOX)
					UIHelper.IgnoreInput = true;
			}
			else
			{
				Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
			}
		}

		/// <summary>
		/// Prefers the loaded project's revision; when that resolves to -1, the cached cloud
		/// revision is used.
		/// </summary>
		long LoadedProjectOrCacheRevision
		{
			get
			{
				var projectRevision = LoadedProjectRevision;
				if (projectRevision == -1) return CacheRevision;
				return projectRevision;
			}
		}

		long LoadedProjectRevision
		{
			set
			{
				_loadedProjectRevision = value;
			}
			get
			{
				// Only successfully parsed revisions are cached; -1 results are recomputed on each
				// read. The project must belong to this context, meaning its bucket name equals
				// the context Id.
				if (_loadedProjectRevision != long.MinValue) return _loadedProjectRevision;
				var project = LoadedProject.Instance;
				if (project == null) return -1;
				if (Context == null) return -1;
				if (project.Params.bucketName != Context.Id) return -1;

				try
				{
					long revision = -1;
					// Revision text that is not numeric yields -1.
					bool validValue = long.TryParse(project.Params.revision, out revision);
					if (!validValue) return -1;
					_loadedProjectRevision = revision;
					return _loadedProjectRevision;
				}
				catch (Exception exception)
				{
					Debug.LogException(exception);
					return -1;
				}
			}
		}

		long CacheRevision
		{
			get
			{
				if (Context == null) return -1;
				// Only cloud contexts with a valid cache report a cache revision.
				if (!Context.IsCloud) return -1;
				if (!Context.IsCacheValid) return -1;


				try
				{
					long revision = -1;
					bool validValue = long.TryParse(Context.CacheRevision, out revision);
					if (!validValue) return -1;
					return revision;
				}
				catch (Exception exception)
				{
					Debug.LogException(exception);
					return -1;
				}
			}
		}

		#region managing revision elements

		/// <summary>
		/// SortedList keeps the revisions in ascending revision-number order.
		/// </summary>
		IDictionary<long, RevisionModel> revisions = new SortedList<long, RevisionModel>();
		// filtered elements, there are significantly smaller than revisions ( like 10 time less ) so it is faster and lighter avoid 
		// an order function based on the revision element
		IDictionary<int, RevisionModel> filteredElements = new SortedList<int, RevisionModel>(20, new ByOrderDownComparer());
		/// <summary>
		/// ReorderElements sorts with this comparer, ascending by Revision. Example: revisions 3, 5
		/// and 9 get orders 0, 1 and 2, and the descending filtered list then shows 9, 5, 3 from
		/// the top.
		/// </summary>
		IComparer<RevisionModel> currentComparer = new ByRevisionDownComparer();

		#region special states
		RevisionModel _currentRevision;
		public RevisionModel CurrentRevision
		{
			get
			{
				return _currentRevision;
			}
			set
			{
				if (_currentRevision == value) return;
				if (_currentRevision != null)
				{
					// The flag was set when this model was stored, so XOR clears it.
					_currentRevision.State ^= RevisionModelStateEnum.Current;
				}

				_currentRevision = value;

				if (_currentRevision != null)
				{
					_currentRevision.State |= RevisionModelStateEnum.Current;
				}

				Refresh();
			}
		}
		RevisionModel _latestRevision;
		public RevisionModel LatestRevision
		{
			get
			{
				return _latestRevision;
			}
			set
			{
				if (_latestRevision == value) return;
				if (_latestRevision != null)
				{
					_latestRevision.State ^= RevisionModelStateEnum.Latest;
				}

				_latestRevision = value;

				if (_latestRevision != null)
				{
					_latestRevision.State |= RevisionModelStateEnum.Latest;
				}

				Refresh();
			}
		}

		RevisionModel _selectedRevision;
		public RevisionModel SelectedRevision
		{
			get
			{
				return _selectedRevision;
			}
			set
			{
				if (_selectedRevision == value) return;
				if (_selectedRevision != null)
				{
					_selectedRevision.State ^= RevisionModelStateEnum.Selected;
				}

				_selectedRevision = value;

				if (_selectedRevision != null)
				{
					_selectedRevision.State |= RevisionModelStateEnum.Selected;
				}

				// State 0 when nothing or the latest revision is selected, otherwise 1;
				// OpenRevision splits on the same condition.
				openRevisionElement.CurrentState = 
					(_selectedRevision == null || _selectedRevision == _latestRevision) 
					? 0 
					: 1;
				Refresh();
			}
		}
		#endregion

		void Clear()
		{
			Release();
			revisions.Clear();
			filteredElements.Clear();
			// The scroll is reset to an empty area, matching the cleared lists.
			scrollView.scrollPosition.y = 0;
			scrollView.areaHeight = 0;
			scrollView.refreshRect();
			searchView.Clear();
			// Forces the loaded revision to be resolved again for the next context.
			LoadedProjectRevision = long.MinValue;
		}

		void Release()
		{
			foreach(var pair in revisions )
			{
				pair.Value.Release();
			}
		}


		public RevisionModel CreateRevisionModel(RevisionModel.RawData data)
		{
			// Null data and duplicate revision numbers produce no model and return null.
			if(data == null || revisions.ContainsKey(data.Revision))
			{ 
				return null;
			}

			RevisionModel model = new RevisionModel(data, scrollView, revisionViewPrefab);
			// The initial order is the insertion index; ReorderElements reassigns it.
			model.Order = revisions.Count;
			model.OnWasSelected += this.SelectRevision;
			model.OnWasOpened += this.OpenRevision;
			revisions.Add( model.Revision, model );
			// A model matching the loaded or cached revision becomes the current one.
			if (data.Revision == LoadedProjectOrCacheRevision)
			{
				CurrentRevision = model;
			}
			return model;
		}


		public bool RemoveElement(RevisionModel model)
		{
			if(model == null ) 
			{
				return false;
			}
			HideElement(model);
			// The row view is released before removal; false means the revision was not present.
			return revisions.Remove(model.Revision);
		}

		public void ReorderElements()
		{
			filteredElements.Clear();
			int order = 0;

			// Orders are reassigned in comparer order, and each row is shown or hidden by the
			// search filter.
			foreach (var model in revisions.Values.ToArray().OrderBy((a) => a, currentComparer))
			{
				model.Order = order++;

				if (search.PassFilter(model))
				{
					ShowElement(model);
				}
				else
				{
					HideElement(model);
				}
			}
		}
		
		void SelectRevision(RevisionModel model)
		{
			SelectedRevision = model;
		}
		#endregion managing revision elements

		#region visible part management

		void ShowElement(RevisionModel model)
		{
			// SortedList.Add throws on a duplicate key, so rows already shown are skipped.
			if (!filteredElements.ContainsKey(model.Order))
			{
				filteredElements.Add(model.Order, model);
			}
		}

		void HideElement(RevisionModel model)
		{
			// Releases the model's view before the row leaves the visible list.
			model.Release();
			filteredElements.Remove(model.Order);
		}

		void Update()
		{
			if (!IsVisible)
				return;
			CheckScrollPosition();
		}

		private const float checkScrollInterval = 0.1f;
		private float scrollCurrentTime = 0f;
		private float previousScrollPosition = -1;

		private void CheckScrollPosition()
		{
			// Checked every 0.1 s, with a refresh only when the scroll has moved by at least 2
			// units.
			scrollCurrentTime -= Time.deltaTime;
			if (scrollCurrentTime > 0)
				return;
			scrollCurrentTime = checkScrollInterval;

			if (Math.Abs(previousScrollPosition - scrollView.scrollPosition.y) < 2)
				return;
			previousScrollPosition = scrollView.scrollPosition.y;
			Refresh();
		}

		public void CenterTheElement(RevisionModel model)
		{
			if (model == null) return;

			var panelRect = scrollView.getAbsoluteRectNonScaled();
			// Example: with 100 revisions, order 90, row height 30 and panel height 300, the
			// position is 10 × 30 − 150 = 150; negative results clamp to 0.
			var position = (revisions.Count - model.Order) * RevisionListItemHeight - panelRect.height * 0.5f;
			position = Mathf.Max(position, 0);
			scrollView.scrollToVertical(position);
		}

		public void Refresh(float scrollPosition)
		{
			if (!IsVisible)
				return;

			SetDefaultEmptyMessage();
			float interval = RevisionListItemHeight * filteredElements.Count;

			// The window extends one gap above the view and two below it. If its bottom, less two
			// gaps, passes the content height, the window is shifted up. Example: scroll 0, view
			// 300, 5 rows (150): top −60, bottom 420, offset 150, so the window becomes −210..270
			// and every row is painted.
			float topPosition = scrollPosition - gapY;
			float bottomPosition = topPosition + scrollView.rect.height + gapY * 3;

			float offset = bottomPosition - gapY * 2 - interval;
			if (offset > 0)
			{
				topPosition -= offset;
				bottomPosition -= offset;
			}

			float y = 0;

			var elementWidth = scrollView.rect.width;
			foreach (var kvpModel in filteredElements)
			{
				float previousY = y;
				y += RevisionListItemHeight;
				var model = kvpModel.Value;
				// Rows wholly outside the window give their views back; the others are repainted
				// at their y.
				if (y < topPosition || previousY > bottomPosition)
				{
					model.Release();
				}
				else
				{
					model.Repaint(previousY, elementWidth);
				}
			}

			// The content height equals the rows laid out, 30 per filtered row.
			scrollView.areaHeight = y;
			scrollView.refreshRect();
		}
		#endregion visible part management

		#region refresh

		void SetLoadingEmptyMessage()
		{
			if (scrollView != null)
				scrollView.NoElementsMessage = UserText.GetLocalizedString("Loading project versions...");
		}
		void SetDefaultEmptyMessage()
		{
			// An empty search means the list itself failed to load; otherwise the search simply
			// matched nothing.
			if (string.IsNullOrEmpty(searchView.TextField.Value))
				scrollView.NoElementsMessage = UserText.GetLocalizedString("Failed to load project versions. You are probably offline.");
			else
				scrollView.NoElementsMessage = UserText.NoMatchesFound;
		}
		public void ActivateProgressIndicator()
		{
			SetLoadingEmptyMessage();
			progressIndicator.Transparent = false;
		}

		public void DeactivateProgressIndicator()
		{
			SetDefaultEmptyMessage();
			progressIndicator.Transparent = true;
		}

		public void Refresh()
		{
			var projectName = _context != null ? _context.Title : string.Empty;
			panelTitle.Title = string.Format(UserText.versionsHistoryTitle, projectName);
			Refresh(scrollView.scrollPosition.y);
			var project = LoadedProject.Instance;
			bool canBeSaved = project != null && project.IsEnable(Marker.OP.FILE_USER_CONTROLS_SAVE);
			if (project == null || ViewerMaster.Instance?.IsLockHostDBProject(project.GetProjectReference()) == true)
			{
				canBeSaved = false;
			}
			// On iPhone, a missing or local-storage project disables both opening and saving. Only
			// on this platform does this method set the open button's interactable flag.
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				if (project == null || project.GetProjectReference().IsLocalStorage)
				{
					canBeSaved = false;
					openRevisionElement.Interactable = false;
				}
				else
				{
					openRevisionElement.Interactable = true;
				}
			}
			makeCurrentElement.Interactable = canBeSaved;
			// Make-current is blocked with no selection or when the latest revision is selected.
			makeCurrentElement.Blocked = SelectedRevision == null || SelectedRevision == LatestRevision;
		}
		#endregion refresh

		#region searching.
		FilterImpl<RevisionModel> search = new FilterImpl<RevisionModel>();

		/// <summary>
		/// when search text or params have been changed
		/// </summary>
		void OnSearchChanged()
		{
			// Re-filters every revision without changing their orders, then repaints.
			foreach (var kvp in revisions)
			{
				if (!search.PassFilter(kvp.Value))
				{
					HideElement(kvp.Value);
				}
				else
				{
					ShowElement(kvp.Value);
				}
			}
			Refresh();
		}
		#endregion

		const float gapY = 60;
		const float RevisionListItemHeight = 30f;

		/// <summary>
		/// Reverses integer order so the highest display order enumerates first.
		/// </summary>
		private class ByOrderDownComparer : IComparer<int>
		{
			public int Compare(int x, int y)
			{
				return y.CompareTo(x);
			}
		}

		/// <summary>
		/// Compares by Revision ascending.
		/// </summary>
		private class ByRevisionDownComparer : IComparer<RevisionModel>
		{
			public int Compare(RevisionModel x, RevisionModel y)
			{
				return x.Revision.CompareTo(y.Revision);
			}
		}

		void Start()
		{
			// Pre-creates 20 row views for the rows the visible window repaints.
			revisionViewPrefab.CreatePool(20);
			RevisionModelSearchRequest rmSearch = new RevisionModelSearchRequest(searchView);
			search.ConnectRequest(rmSearch);
			search.OnFilterChanged += this.OnSearchChanged;
			// A project change invalidates the cached loaded revision.
			LoadedProject.OnProjectWasChanged += (from, to) =>
			{
				LoadedProjectRevision = long.MinValue;
			};
			openRevisionElement.clickCallback += this.OpenRevision;
			makeCurrentElement.clickCallback += this.MakeCurrent;
		}
		[SerializeField]
		SimpleFilterViewImpl searchView;
	}
}

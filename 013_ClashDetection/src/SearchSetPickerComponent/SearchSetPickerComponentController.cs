/*
 * MonoBehaviour that drives the search-set picker. It owns one presenter list, shared by reference
 * with SelectionController, ListBuilder and SearchFilter, so the list is cleared and refilled but
 * never reassigned. Refresh spawns one presenter per search set, and BuildHierarchy nests them by
 * ParentGUID, leaving only roots in the list. Update ticks the list builder and the height
 * observer only while active. Selection events update the main checkbox and raise
 * OnSelectionChanged.
 */
using System;
using System.Collections.Generic;
using input2;
using Evvirel.Clashes;
using SSet;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace SearchSetPickerComponent
{
	public class SearchSetPickerComponentController : MonoBehaviour, IConsumer
	{
		public enum eMode
		{
			Default,
			ViewOnly
		}

		public event Action OnSelectionChanged;

		private List<string> openedSearchSets = new List<string>();

		private eMode currentMode;

		[SerializeField]
		private SearchSetPickerComponentView view;

		private List<SearchSetPresenter> presenters;

		private SelectionController selectionData;

		private ListBuilder listBuilder;

		private SearchFilter findController;

		private TextGenerationSettings presenterNameSettings;

		private HeightChangeObserver mainScrollContentHeightObj;

		private bool isActive;

		private SearchSetPresenter.Context presenterContext;

		private MultistateCheckbox.eCheckboxState mainCheckboxState;

		private Func<SearchSetPresenter, bool> IsBrokenSetChecker;

		/// <summary>
		/// The list is created here, before Awake, so SelectionController receives the same
		/// instance that Awake later passes to ListBuilder and SearchFilter.
		/// </summary>
		private SearchSetPickerComponentController()
		{
			presenters = new List<SearchSetPresenter>();
			selectionData = new SelectionController(presenters);
		}

		private void Awake()
		{
			selectionData.OnSelectionStateChanged += OnSelectionChangedHandler;
			selectionData.OnMarkListBuilderAsDirtyRequested += Selection_MarkListBuilderAsDirtyRequestHandler;
			selectionData.EnterToMultiSelectMode();
			// ListBuilder must exist before SearchFilter, which takes it in order to mark the list
			// dirty after filtering.
			listBuilder = new ListBuilder(view.MainScroll, presenters);
			findController = new SearchFilter(view.Filter, presenters, listBuilder);
			listBuilder.SetDirty();
			// Caption generation settings at the standard element height, handed to every spawned
			// presenter.
			presenterNameSettings = view.SetMainViewPrefab.GetTextGeneratorSettings(new Vector2(0f, HelperV5.UIElementHeight));
			// Keeps the icon and toggle columns as tall as the main column, so the three scrolls
			// stay aligned.
			mainScrollContentHeightObj = new HeightChangeObserver(view.MainScroll.content);
			mainScrollContentHeightObj.OnChanged += MainScrollContentHeightChanged_Handler;
			view.MainCheckbox.OnClick += MainCheckbox_OnClickHandler;
			presenterContext = new SearchSetPresenter.Context
			{
				MainViewParent = view.MainScroll.content,
				MainViewPrefab = view.SetMainViewPrefab,
				IconViewPrefab = view.SetIconViewPrefab,
				IconViewParent = view.IconScroll.content,
				ToggleViewPrefab = view.ToggleViewPrefab,
				ToggleParent = view.ToggleScroll.content
			};
			// Presenters spawned before Awake get their context here; later ones get it in
			// SpawnPresenter.
			foreach (SearchSetPresenter presenter in presenters)
			{
				presenter.SetContext(presenterContext);
			}
		}

		private void Update()
		{
			if (isActive)
			{
				listBuilder.Tick();
				mainScrollContentHeightObj.Tick();
			}
		}

		public void SetCustomIsSetBrokenChecker(Func<SearchSetPresenter, bool> checker)
		{
			IsBrokenSetChecker = checker;
		}

		/// <summary>
		/// Multi-select shows the toggle column and the main checkbox; single-select hides both.
		/// </summary>
		public void SetSelectionModeToMultiselect()
		{
			view.ToggleScroll.gameObject.SetActive(value: true);
			view.MainCheckboxContent.SetActive(value: true);
			selectionData?.EnterToMultiSelectMode();
		}

		public void SetSelectionModeToToggleableSingleSelect()
		{
			view.ToggleScroll.gameObject.SetActive(value: false);
			view.MainCheckboxContent.SetActive(value: false);
			selectionData.EnterToToggledSingleSelectMode();
		}

		/// <summary>
		/// Activating also scrolls the linked scrolls back to the top.
		/// </summary>
		public void SetIsActive(bool value)
		{
			isActive = value;
			if (value)
			{
				view.LinkedScrolls.SetContentTopOffset(0f);
			}
		}

		public void SetListDirty()
		{
			listBuilder.SetDirty();
		}

		/// <summary>
		/// Clears the selection and walks every presenter. Each one whose MarkerSearchSet is in
		/// sets goes through ToggleIsPresenterSelected, and its ancestors are expanded so that it
		/// is visible. RefreshSelection runs once after the loop. Contains is a linear search, so
		/// the cost grows with presenters times sets.
		/// </summary>
		public void SelectSearchSets(List<MarkerSearchSet> sets)
		{
			selectionData.ClearSelection(false);
			IEnumerable<SearchSetPresenter> enumerationOfAll = selectionData.GetEnumerationOfAll();
			foreach (SearchSetPresenter item in enumerationOfAll)
			{
				if (sets.Contains(item.MarkerSearchSet))
				{
					selectionData.ToggleIsPresenterSelected(item, false, true);
					OpenPath(item);
				}
			}
			selectionData.RefreshSelection();
		}

		/// <summary>
		/// References that GetLoaded cannot resolve are dropped without notice.
		/// </summary>
		public void SelectSearchSets(List<ralveto.Project.Props5.Search.SetRef> sets)
		{
			List<MarkerSearchSet> list = new List<MarkerSearchSet>();
			foreach (ralveto.Project.Props5.Search.SetRef set in sets)
			{
				MarkerSearchSet loaded = vim.Marker.api.SearchSets.GetLoaded(set);
				if (loaded != null)
				{
					list.Add(loaded);
				}
			}
			SelectSearchSets(list);
		}

		public void SelectSearchSets(List<SSearchSetRef> sets)
		{
			List<MarkerSearchSet> list = new List<MarkerSearchSet>();
			foreach (SSearchSetRef set in sets)
			{
				MarkerSearchSet loaded = vim.Marker.api.SearchSets.GetLoaded(set);
				if (loaded != null)
				{
					list.Add(loaded);
				}
			}
			SelectSearchSets(list);
		}

		public void ClearSelection()
		{
			selectionData.ClearSelection();
		}

		/// <summary>
		/// Expands every ancestor but not the presenter itself.
		/// </summary>
		private void OpenPath(SearchSetPresenter presenter)
		{
			SearchSetPresenter searchSetPresenter = presenter.Parent;
			while (searchSetPresenter != null)
			{
				searchSetPresenter.SetIsExpanded(true, false);
				searchSetPresenter = searchSetPresenter.Parent;
			}
		}

		public List<MarkerSearchSet> GetSelectedSets()
		{
			List<MarkerSearchSet> list = new List<MarkerSearchSet>();
			foreach (SearchSetPresenter allSelectedSet in GetEnumerationOfAllSelectedSets())
			{
				list.Add(allSelectedSet.MarkerSearchSet);
			}
			return list;
		}

		/// <summary>
		/// Yields selected leaf sets in list order, depth first; a selected folder is never yielded
		/// itself.
		/// </summary>
		private IEnumerable<SearchSetPresenter> GetEnumerationOfAllSelectedSets()
		{
			foreach (SearchSetPresenter presenter in presenters)
			{
				IEnumerable<SearchSetPresenter> enumerationOfSelfOrSetsInChilds = GetEnumerationOfSelfOrSetsInChilds(presenter);
				foreach (SearchSetPresenter item in enumerationOfSelfOrSetsInChilds)
				{
					if (item.IsSelected)
					{
						yield return item;
					}
				}
			}
		}

		/// <summary>
		/// Folders are descended into, and only non-folder presenters are yielded, so a folder
		/// without children yields nothing.
		/// </summary>
		private IEnumerable<SearchSetPresenter> GetEnumerationOfSelfOrSetsInChilds(SearchSetPresenter set)
		{
			if (set.IsFolder)
			{
				foreach (SearchSetPresenter child in set.children)
				{
					IEnumerable<SearchSetPresenter> enumerationOfSets = GetEnumerationOfSelfOrSetsInChilds(child);
					foreach (SearchSetPresenter item in enumerationOfSets)
					{
						yield return item;
					}
				}
			}
			else
			{
				yield return set;
			}
		}

		/// <summary>
		/// Clear releases views, empties the list, clears the search and resets the main checkbox
		/// before new presenters are spawned.
		/// </summary>
		public void Refresh(List<MarkerSearchSet> sets)
		{
			Clear();
			view.LinkedScrolls.SetContentTopOffset(0f);
			foreach (MarkerSearchSet set in sets)
			{
				SpawnPresenter(set);
			}
			BuildHierarchy();
		}

		/// <summary>
		/// ViewOnly disables interaction on every presenter, recursively, and on the main checkbox;
		/// Consume also ignores input in that mode.
		/// </summary>
		public void SetMode(eMode mode)
		{
			currentMode = mode;
			for (int i = 0; i < presenters.Count; i++)
			{
				presenters[i].RunActionRecursive(delegate(SearchSetPresenter p)
				{
					p.SetIsInteractable(mode == eMode.Default);
				});
			}
			view.MainCheckbox.SetIsInteractable(mode == eMode.Default);
		}

		public void Clear()
		{
			presenters.ForEach(delegate(SearchSetPresenter p)
			{
				p.Release();
			});
			presenters.Clear();
			ClearSearch();
			RefreshMainCheckbox(MultistateCheckbox.eCheckboxState.None);
		}

		public void TryFocusSearch()
		{
			findController?.TryFocus();
		}

		public void ClearSearch()
		{
			findController?.ClearFinding();
		}

		/// <summary>
		/// Order matters: null entries go first, parent binding then leaves only roots in the list,
		/// and the roots are sorted before each one sorts its own children.
		/// </summary>
		private void BuildHierarchy()
		{
			if (presenters != null)
			{
				RemoveNullElements(presenters);
				RebindParents(presenters);
				presenters.Sort(SearchSetController.SearchSetComparer);
				foreach (SearchSetPresenter presenter in presenters)
				{
					presenter?.Sort();
				}
			}
		}

		private void RemoveNullElements(List<SearchSetPresenter> list)
		{
			for (int num = list.Count - 1; num >= 0; num--)
			{
				if (list[num] == null || list[num].MarkerSearchSet == null)
				{
					list.RemoveAt(num);
				}
			}
		}

		/// <summary>
		/// Walks backwards so that RemoveAt does not shift entries not yet visited. A presenter
		/// with an empty ParentGUID, or whose parent is not found, stays a root. A broken child
		/// marks every linked ancestor broken. Because the parent's flag is then set, the mark
		/// keeps spreading when that parent is attached later in the loop.
		/// </summary>
		private void RebindParents(List<SearchSetPresenter> list)
		{
			for (int num = list.Count - 1; num >= 0; num--)
			{
				SearchSetPresenter searchSetPresenter = list[num];
				if (searchSetPresenter == null || searchSetPresenter.MarkerSearchSet == null || !(searchSetPresenter.MarkerSearchSet.ParentGUID != Guid.Empty))
				{
					continue;
				}
				SearchSetPresenter searchSetPresenter2 = GetObject(searchSetPresenter.MarkerSearchSet.ParentGUID);
				if (searchSetPresenter2 != null)
				{
					searchSetPresenter2.AddChild(searchSetPresenter);
					list.RemoveAt(num);
					if (!searchSetPresenter.IsBroken)
					{
						continue;
					}
					for (; searchSetPresenter2 != null; searchSetPresenter2 = searchSetPresenter2.Parent)
					{
						searchSetPresenter2.SetIsBroken(true);
					}
				}
			}
		}

		/// <summary>
		/// Linear search through selectionData's enumeration; returns the first match, or null for
		/// Guid.Empty.
		/// </summary>
		private SearchSetPresenter GetObject(Guid guid)
		{
			if (guid == Guid.Empty)
			{
				return null;
			}
			IEnumerable<SearchSetPresenter> enumerationOfAll = selectionData.GetEnumerationOfAll();
			foreach (SearchSetPresenter item in enumerationOfAll)
			{
				if (item.MarkerSearchSet.GUID == guid)
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// The broken state comes from the custom checker when one is set, otherwise from a
		/// non-default Status. The handlers capture this presenter, so each click is routed to its
		/// own row.
		/// </summary>
		private SearchSetPresenter SpawnPresenter(MarkerSearchSet set)
		{
			SearchSetPresenter presenter = new SearchSetPresenter(set, presenterNameSettings, true, true);
			if (IsBrokenSetChecker != null)
			{
				presenter.SetIsBroken(IsBrokenSetChecker(presenter));
			}
			else
			{
				presenter.SetIsBroken(set.Status != default);
			}
			presenter.SetIsInteractable(currentMode == eMode.Default);
			presenter.OnExpandClicked += delegate
			{
				Presenter_OnExpandClickHandler(presenter);
			};
			presenter.OnClick += delegate
			{
				Presenter_OnClickHandler(presenter);
			};
			presenter.OnToggleButtonClicked += delegate
			{
				Presenter_OnToggleClickHandler(presenter);
			};
			if (openedSearchSets.Contains(set.guid))
			{
				presenter.SetIsExpanded(true, true);
			}
			presenters.Add(presenter);
			if (presenterContext != null)
			{
				presenter.SetContext(presenterContext);
			}
			listBuilder?.SetDirty();
			return presenter;
		}

		private void Presenter_OnExpandClickHandler(SearchSetPresenter presenter)
		{
			presenter.SetIsExpanded(!presenter.IsExpanded, true);
			listBuilder.SetDirty();
		}

		private void Presenter_OnClickHandler(SearchSetPresenter presenter)
		{
			selectionData.ClickOnPresenter(presenter);
		}

		private void Presenter_OnToggleClickHandler(SearchSetPresenter presenter)
		{
			selectionData.ToggleIsPresenterSelected(presenter, true);
		}

		private void OnSelectionChangedHandler(MultistateCheckbox.eCheckboxState state)
		{
			RefreshMainCheckbox(state);
			this.OnSelectionChanged?.Invoke();
		}

		private void RefreshMainCheckbox(MultistateCheckbox.eCheckboxState state)
		{
			view.MainCheckbox.Refresh(state);
			mainCheckboxState = state;
		}

		private void Selection_MarkListBuilderAsDirtyRequestHandler()
		{
			listBuilder.SetDirty();
		}

		/// <summary>
		/// When the state is All, the click deselects every top-level presenter; when it is None or
		/// Some, the click selects them all. RefreshSelection then runs once.
		/// </summary>
		private void MainCheckbox_OnClickHandler()
		{
			bool forceToSelect = mainCheckboxState != MultistateCheckbox.eCheckboxState.All;
			for (int i = 0; i < presenters.Count; i++)
			{
				selectionData.ToggleIsPresenterSelected(presenters[i], false, forceToSelect);
			}
			selectionData.RefreshSelection();
		}

		/// <summary>
		/// Copies the main content height into the icon and toggle contents, keeping their widths.
		/// </summary>
		private void MainScrollContentHeightChanged_Handler()
		{
			float y = view.MainScroll.content.rect.height;
			view.IconScroll.content.sizeDelta = new Vector2(view.IconScroll.content.sizeDelta.x, y);
			view.ToggleScroll.content.sizeDelta = new Vector2(view.ToggleScroll.content.sizeDelta.x, y);
		}

		/// <summary>
		/// Input reaches the selection only in Default mode.
		/// </summary>
		public void Consume(IReusableData inputData)
		{
			if (currentMode == eMode.Default)
			{
				selectionData.Consume(inputData);
			}
		}

		public void Fill(Input2Log log)
		{
			log.Add("Search set picker component");
		}
	}
}

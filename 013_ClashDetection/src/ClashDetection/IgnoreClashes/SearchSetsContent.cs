/*
 * Edits three lists of search-set references for ignore-clashes data: sets for both objects, for
 * objects A and for objects B. Each list is held by a nested SearchSetSelector that pairs it with
 * its view and a shared SearchSetsSelectionController. Init must run before SetIsEditMode, Refresh
 * or FillData, because those use the selectors Init creates. Refresh copies the lists in from the
 * data, user edits through the dropdown replace a selector's list, and FillData copies the lists
 * back out. The content's height is watched every frame, and changes are raised as
 * OnHeightChanged.
 */
using System;
using UnityEngine;
using ClashDetection.IgnoreClashes;

namespace ClashDetection.IgnoreClashes
{
	public class SearchSetsContent : MonoBehaviour, ui6.IDrawableCustomHeight, ui6.IFilterable
	{
		public event Action OnHeightChanged;

		public bool IsViewExist => true;
		/// <summary>
		/// Always reports a view and never filtered; assignments to isFiltered are ignored.
		/// </summary>
		public bool isFiltered { get { return false; } set { } }
		public float height => contentRT.rect.height;

		[SerializeField]
		private RectTransform contentRT = default;
		[SerializeField]
		private SearchSetsSelectionComponent bothObjectsSetsView = default;
		[SerializeField]
		private SearchSetsSelectionComponent objectsASetsView = default;
		[SerializeField]
		private SearchSetsSelectionComponent objectsBSetsView = default;

		/// <summary>
		/// Ticked in every Update; its OnChanged is re-raised as OnHeightChanged.
		/// </summary>
		private HeightChangeObserver contentHeightObs = default;

		private SearchSetSelector bothObjectsSets = default;
		private SearchSetSelector objectsASets = default;
		private SearchSetSelector objectsBSets = default;

		private void Awake()
		{
			contentHeightObs = new HeightChangeObserver(contentRT);
			contentHeightObs.OnChanged += () =>
			{
				OnHeightChanged?.Invoke();
			};
		}

		private void Update()
		{
			contentHeightObs.Tick();
		}

		/// <summary>
		/// All three selectors share one controller, whose OpenEdit keeps only the latest callback,
		/// so a dropdown opened from one view reports only to that view's selector.
		/// </summary>
		public void Init(SearchSetsSelectionController controller)
		{
			this.bothObjectsSets = new SearchSetSelector(controller, this.bothObjectsSetsView);
			this.objectsASets = new SearchSetSelector(controller, this.objectsASetsView);
			this.objectsBSets = new SearchSetSelector(controller, this.objectsBSetsView);
		}

		public void SetIsEditMode(bool value)
		{
			this.bothObjectsSets.SetIsEditMode(value);
			this.objectsASets.SetIsEditMode(value);
			this.objectsBSets.SetIsEditMode(value);
		}

		/// <summary>
		/// Each list is copied, so later edits clear and refill the copy rather than the lists held
		/// by data.
		/// </summary>
		public void Refresh(IgnoreClashesData data)
		{
			this.bothObjectsSets.Refresh(new System.Collections.Generic.List<ralveto.Project.Props5.Search.SetRef>(data.BothObjectsSets));
			this.objectsASets.Refresh(new System.Collections.Generic.List<ralveto.Project.Props5.Search.SetRef>(data.ObjectsASets));
			this.objectsBSets.Refresh(new System.Collections.Generic.List<ralveto.Project.Props5.Search.SetRef>(data.ObjectsBSets));
		}

		/// <summary>
		/// Copied out again, so data does not share a list that a later edit would clear in place.
		/// </summary>
		public void FillData(IgnoreClashesData data)
		{
			data.BothObjectsSets = new System.Collections.Generic.List<ralveto.Project.Props5.Search.SetRef>(bothObjectsSets.Sets);
			data.ObjectsASets = new System.Collections.Generic.List<ralveto.Project.Props5.Search.SetRef>(objectsASets.Sets);
			data.ObjectsBSets = new System.Collections.Generic.List<ralveto.Project.Props5.Search.SetRef>(objectsBSets.Sets);
		}

		/// <summary>
		/// No-ops: this view always exists, as IsViewExist is always true.
		/// </summary>
		public void Create(Transform parent)
		{}

		public void Release()
		{}

		public void SetPosition(float x, float y)
		{
			// The caller's y grows downward, so it is negated for the anchored position.
			this.contentRT.anchoredPosition = new Vector2(x, -y);
		}

		/// <summary>
		/// Binds one list of set references to one view: it shows the list, opens the shared
		/// dropdown on edit clicks, and stores the result.
		/// </summary>
		public class SearchSetSelector
		{
			public System.Collections.Generic.IReadOnlyCollection<ralveto.Project.Props5.Search.SetRef> Sets => sets;

			private System.Collections.Generic.List<ralveto.Project.Props5.Search.SetRef> sets = default;
			private SearchSetsSelectionController controller = default;
			private SearchSetsSelectionComponent view = default;

			private bool isEditMode = default;

			public SearchSetSelector(SearchSetsSelectionController controller, SearchSetsSelectionComponent view)
			{
				this.controller = controller;
				this.view = view;
				this.view.OnButtonEditClicked += EditButtonClickHandler;
			}

			public void SetIsEditMode(bool value)
			{
				this.isEditMode = value;
				this.view.SetInteractable(value);
			}

			/// <summary>
			/// Keeps the passed list itself, not a copy; later selection changes clear and refill
			/// it in place.
			/// </summary>
			public void Refresh(System.Collections.Generic.List<ralveto.Project.Props5.Search.SetRef> sets)
			{
				this.sets = sets;
				RefreshView();
			}

			private void EditButtonClickHandler(RectTransform editButtonRT)
			{
				// Clicks outside edit mode are ignored. The edit button is also hidden then,
				// through SetIsEditMode.
				if (!isEditMode)
					return;
				vim.Marker.api.SearchSets.GetAllLoaded(out var sets);
				// Multi-selection is on, and the current list is passed as the dropdown's
				// selection.
				this.controller.OpenEdit(sets, this.sets, editButtonRT, true, SelectionChangedHandler);
			}

			/// <summary>
			/// Rebuilds the list from the dropdown's choice. Sets for which GetSetRef returns null
			/// are dropped, so choosing 3 sets where one has no reference leaves 2.
			/// </summary>
			private void SelectionChangedHandler(System.Collections.Generic.List<vim.MarkerSearchSet> sets)
			{
				this.sets.Clear();

				foreach (var set in sets)
				{
					var setRef = vim.Marker.api.SearchSets.GetSetRef(set);

					if (setRef != null)
						this.sets.Add(setRef);
				}

				RefreshView();
			}

			private void RefreshView()
			{
				// A null or empty list gives a null caption; otherwise the set names are joined by
				// FormStringGeneric.
				var selectedSetsCaption = sets == null || sets.Count == 0 ? null : aux.ListUtil.FormStringGeneric<ralveto.Project.Props5.Search.SetRef>(sets, null, (setRef) => HelperV5.GetSearchSetName(setRef));
				var setsStatusCaption = GetSearchSetsStatusCaption();
				var data = new SearchSetsSelectionComponent.RefreshData()
				{
					SelectedSets = selectedSetsCaption,
					WarningCaption = setsStatusCaption
				};

				this.view.RefreshView(data);
			}

			private string GetSearchSetsStatusCaption()
			{
				return aux.CDStateHelper.GetIgnoreClashesSearchSetWarningCaption(sets, false);
			}
		}
	}
}

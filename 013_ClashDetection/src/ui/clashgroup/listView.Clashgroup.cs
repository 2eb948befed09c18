/*
 * Shows the clashes of one marker as a selectable, filterable list of rows. GUIClashList builds
 * one ClashModel for each clash of the component's selected data and puts them in ClashesList,
 * which the view builder shares through LinkList. The builder attaches a ClashView to each model
 * through SetView. A click on a row goes from the view to the model and then to the list's public
 * events. A filter change recomputes each model's isFiltered flag. A rebuild keeps the selection
 * by finding the previously selected clash pair again in the new list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;

namespace ui.clashgroup
{
	/// <summary>
	/// Row model for one clash. It keeps the marker, the clash pair id and the resolved clash item,
	/// plus the selection and filter flags that the list reads.
	/// </summary>
	public class ClashModel : IViewLogic<ClashView>, ui6.ITogglable, UIHelper.IExist, ui6.IHasHeight
	{
		public vim.Marker data;
		public ClashPair id;
		public vim.Marker.ClashItem clashItemOld;
		public vim.Marker.RClashItem clashItemNew;
		public bool selected;
		private ClashView _view;
		public bool isExist { get; set; }

		public event Action<ClashModel> onAreaClicked;
		public event Action<ClashModel> onAreaDoubleClicked;

		/// <summary>
		/// Every row reports the same fixed height through IHasHeight.
		/// </summary>
		public float height { get { return 52f; } }
		public ClashView view { get { return _view; } }
		public string caption { get; private set; }

		/// <summary>
		/// Picks the item list by the kind of clash. New-style pairs index into rclash.Items and
		/// legacy pairs index into clash.Items, so only one of clashItemOld and clashItemNew is
		/// assigned and the other stays null. The caption is built once here from whichever item
		/// was assigned.
		/// </summary>
		public ClashModel(vim.Marker data, ClashPair id)
		{
			vim.Marker.ClashItem oldItem = null;
			vim.Marker.RClashItem newItem = null;

			if(id.isEvvirelClash)
				newItem = data.rclash.Items[id.index];
			else 
				oldItem = data.clash.Items[id.index];
			this.clashItemOld = oldItem;
			this.clashItemNew = newItem;
			this.data = data;
			this.id = id;
			if(clashItemNew != null)
				this.caption = MarkersHelper.GetClashCaption(clashItemNew, id);
			else 
				this.caption = MarkersHelper.GetClashCaption(clashItemOld, id);
		}

		/// <summary>
		/// A view is attached only when none is held yet, so a pooled view must be released through
		/// ForgetView before another can be bound. Passing null is ignored.
		/// </summary>
		public void SetView(ClashView pView)
		{
			if (_view != null || pView == null)
				return;

			_view = pView;
			_view.onAreaClicked += AreaClicked;
			_view.onAreaDoubleClicked += AreaDoubleClicked;
			RefreshView();
		}

		/// <summary>
		/// Unsubscribes from the view's events before dropping it, so a reused view no longer
		/// raises clicks for this model.
		/// </summary>
		public void ForgetView()
		{
			if (_view == null)
				return;

			_view.onAreaClicked -= AreaClicked;
			_view.onAreaDoubleClicked -= AreaDoubleClicked;
			_view = null;
		}

		/// <summary>
		/// Stores the flag and redraws at once if a view is attached. Without a view, the flag is
		/// applied later by SetView's refresh.
		/// </summary>
		public void Toggle(bool on)
		{
			selected = on;
			RefreshView();
		}

		public bool IsToggled { get { return selected; } }

		private void RefreshView()
		{
			if (view != null)
				view.Refresh(this);
		}

		private void AreaClicked()
		{
			if (onAreaClicked != null)
				onAreaClicked(this);
		}

		private void AreaDoubleClicked()
		{
			if (onAreaDoubleClicked != null)
				onAreaDoubleClicked(this);
		}

		public bool isFiltered { get; set; }
	}

	/// <summary>
	/// Pooled row view. Refresh redraws the whole row from whatever model it is given, and clicks
	/// go back out through parameterless events that the bound model subscribes to.
	/// </summary>
	public class ClashView : MonoBehaviour, IView
	{
		[SerializeField] public iGUIPanel container;

		[SerializeField] private ui.common.Area areaButton;
		[SerializeField] private ui.common.Element label;
		[SerializeField] private iGUIElement highlightBordersContainer;

		[Header("navis (legacy)")]
		[SerializeField] private iGUIElement legacyContainer;
		[SerializeField] private iGUIPanel statusContainer;
		[SerializeField] private iGUIPanel statusColor;

		[Header("evvirel (new)")]
		[SerializeField] private iGUIElement newContainer;
		[SerializeField] private iGUIPanel statusNew;

		private ClashModel model;

		/// <summary>
		/// Display name and color for one legacy status.
		/// </summary>
		public class Status
		{
			public vim.Marker.Clash.NavisworksClashStatus navisStatus;

			public string name;
			public Color color;
		}

		public static Dictionary<vim.Marker.Clash.NavisworksClashStatus, Status> _navisStatus2Data;

		#region IView

		public event Action onAreaClicked;
		public event Action onAreaDoubleClicked;

		/// <summary>
		/// Drops every subscriber at once, whether or not it is a model.
		/// </summary>
		public void ResetEvents()
		{
			onAreaClicked = null;
			onAreaDoubleClicked = null;
		}

		#endregion

		#region MonoBehaviour 

		private void Awake()
		{
			areaButton.clickCallback += AreaClicked;
			areaButton.doubleClickCallback += AreaButton_doubleClickCallback;
		}
		#endregion

		/// <summary>
		/// Keeps the model so that the status lookup in RefreshOldView can read its marker. A
		/// selected row gets the blue background and the highlight borders. The label's right
		/// margin depends on the kind of clash: 12 for new items and 45 for legacy ones. Only the
		/// container that matches that kind stays enabled.
		/// </summary>
		public void Refresh(ClashModel pModel)
		{
			model = pModel;

			label.Title = model.caption;
			if(pModel.selected)
				container.backgroundColor = MarkerElementView.backBlue;
			else 
				container.backgroundColor = Color.white;

			highlightBordersContainer.setEnabled(pModel.selected);
			RectOffset labelMargin = label.margin;
			if (pModel.clashItemNew != null)
			{
				labelMargin.right = 12;
				RefreshNewView(pModel.clashItemNew);
			}
			else
			{
				labelMargin.right = 45;
				RefreshOldView(pModel.clashItemOld);
			}
			label.setMargin(labelMargin);

			SwitchView(pModel.clashItemNew != null);
		}

		/// <summary>
		/// Shows the colored status box only when a color is known for the item's status. Otherwise
		/// the whole status container is hidden.
		/// </summary>
		private void RefreshOldView(vim.Marker.ClashItem clashItem)
		{
			var statusData = GetOldClashStatusData(model.data, clashItem);
			if (statusData != null)
			{
				statusContainer.setEnabled(true);
				statusColor.backgroundColor = statusData.color;
			}
			else
			{
				statusContainer.setEnabled(false);
			}
		}

		/// <summary>
		/// New-style statuses are shown as a texture looked up by status, not as a color.
		/// </summary>
		private void RefreshNewView(vim.Marker.RClashItem clashItem)
		{
			var data = SerializedDataHolder.Instance.GetClashStatusTexture(clashItem.Status);
			statusNew.style.normal.background = data;
		}

		private void SwitchView(bool newClash)
		{
			this.legacyContainer.setEnabled(!newClash);
			this.newContainer.setEnabled(newClash);
		}

		public GameObject gObject { get { return gameObject; } }
		public void SetY(float y) { container.positionAndSize.y = y; }


		private void AreaClicked()
		{
			if (this.onAreaClicked != null)
				this.onAreaClicked();
		}

		private void AreaButton_doubleClickCallback()
		{
			if (this.onAreaDoubleClicked != null)
				this.onAreaDoubleClicked();
		}

		/// <summary>
		/// Built lazily on first access and then shared by all rows. It maps five legacy statuses
		/// to a name and a color.
		/// </summary>
		public static Dictionary<vim.Marker.Clash.NavisworksClashStatus, Status> navisStatus2Data
		{
			get
			{
				if (_navisStatus2Data == null)
				{
					_navisStatus2Data = new Dictionary<vim.Marker.Clash.NavisworksClashStatus, Status>();
					Status statusData = new Status() { navisStatus = vim.Marker.Clash.NavisworksClashStatus.NEW, name = "New", color = ColorsDef.FromInt(0xCC, 0x29, 0x29) };
					_navisStatus2Data[vim.Marker.Clash.NavisworksClashStatus.NEW] = statusData;
					
					statusData = new Status() { navisStatus = vim.Marker.Clash.NavisworksClashStatus.ACTIVE, name = "Active", color = ColorsDef.FromInt(0xFF, 0x8C, 0x19) };
					_navisStatus2Data[vim.Marker.Clash.NavisworksClashStatus.ACTIVE] = statusData;
					
					statusData = new Status() { navisStatus = vim.Marker.Clash.NavisworksClashStatus.REVIEWED, name = "Reviewed", color = ColorsDef.FromInt(0x1D, 0x85, 0xED) };
					_navisStatus2Data[vim.Marker.Clash.NavisworksClashStatus.REVIEWED] = statusData;
					
					statusData = new Status() { navisStatus = vim.Marker.Clash.NavisworksClashStatus.APPROVED, name = "Approved", color = ColorsDef.FromInt(0x2C, 0xB9, 0x2C) };
					_navisStatus2Data[vim.Marker.Clash.NavisworksClashStatus.APPROVED] = statusData;

					statusData = new Status() { navisStatus = vim.Marker.Clash.NavisworksClashStatus.RESOLVED, name = "Resolved", color = ColorsDef.FromInt(0xFF, 0xFF, 0x19) };
					_navisStatus2Data[vim.Marker.Clash.NavisworksClashStatus.RESOLVED] = statusData;
				}
				return _navisStatus2Data;
			}
		}

		/// <summary>
		/// Returns null when the marker has no clash data, because the null-conditional comparison
		/// is then false. It also returns null when the clash version is below LATEST_CLASH_VERSION
		/// or when the item's status has no entry in the map.
		/// </summary>
		public static Status GetOldClashStatusData(vim.Marker marker, vim.Marker.ClashItem clashItem)
		{
			if(marker.clash?.version >= vim.Marker.Clash.LATEST_CLASH_VERSION)
			{
				if(navisStatus2Data.ContainsKey(clashItem.navisworks_status))
				{
					return navisStatus2Data[clashItem.navisworks_status];
				}
			}

			return null;
		}
	}

	/// <summary>
	/// Owns the clash list for the currently shown marker component. It handles rebuilding,
	/// filtering, selection and arrow-key navigation.
	/// </summary>
	public class GUIClashList : MonoBehaviour
	{
		[SerializeField] private iGUIElement container;
		[SerializeField] private ClashGroupListViewBuilder viewBuilder;

		[SerializeField] private iGUIScrollView scrollView;

		[SerializeField] private SimpleFilterViewImpl filterInput;
		private FilterImpl<ClashModel> filter = new FilterImpl<ClashModel>();

		private ui6.ToggleHolder<ClashModel> selectedClash = new ui6.ToggleHolder<ClashModel>();
		public List<ClashModel> ClashesList { get; } = new List<ClashModel>();

		private MarkerComponent currentComp;
		private MarkerComponent lastNotNullIssue;

		/// <summary>
		/// The parent rect is refreshed only when the enabled state actually flips, so setting the
		/// same value again does nothing.
		/// </summary>
		public bool IsVisible
		{
			get { return container.enabled; }
			set
			{
				var containerWasEnabled = container.enabled;
				container.setEnabled(value);
				if (container.enabled != containerWasEnabled)
					container.container.refreshRect();
			}
		}

		public event Action OnListFilterChanged;
		public event Action<ClashModel> OnClashClicked;
		public event Action<ClashModel> OnClashDoubleClicked;

		public ClashModel SelectedClash { get { return selectedClash.current; } }

		/// <summary>
		/// Links the list object itself, so later Add and Clear calls on ClashesList are what the
		/// builder draws once SetDirty is called.
		/// </summary>
		private void Awake()
		{
			viewBuilder.LinkList(this.ClashesList);
			filter.ConnectRequest(new ClashFilterRequest(filterInput));
			filter.OnFilterChanged += OnFilterChanged;

			IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
		}

		private void HandleMessageBoxWithScroll(bool visible)
		{
			iGUIHelper.SetScrollsContainerPassive(this.scrollView, visible);
		}
		#region API

		public void ConnectFilerRequest(FilterRequest<ClashModel> request)
		{ 
			filter.ConnectRequest(request);
		}

		/// <summary>
		/// A null component empties the list. A rebuild happens only when forced, when nothing is
		/// shown, or when the marker GUID differs. The same GUID without force keeps the current
		/// list and selection.
		/// </summary>
		public void Refresh(MarkerComponent comp, bool forceRefreshList)
		{
			if (comp == null)
			{
				Clear();
				return;
			}

			if (forceRefreshList || currentComp == null || currentComp.data.GUID != comp.data.GUID)
			{
				// The selection must be captured before Clear, because Clear resets it to null.
				var prevSelectedClashID = SelectedClash;

				Clear();
				currentComp = comp;

				//clear filter
				if (lastNotNullIssue != comp)
				{
					// The handler is detached while the input is cleared, so resetting the text
					// does not start a filter pass. The filter text is kept when the same
					// component is rebuilt.
					filter.OnFilterChanged -= OnFilterChanged;
					filterInput.Clear();
					filter.OnFilterChanged += OnFilterChanged;
				}

				//refresh
				var data = currentComp.selectedData;
				var clashIdsCount = MarkersHelper.GetClashesCount(data);
				for (int i = 0; i < clashIdsCount; i++)
				{
					// One model per clash index. Each model's filtered flag is computed from the
					// filter as it stands now.
					var id = MarkersHelper.CreateClashIDs(data, i);
					var model = new ClashModel(data, id);
					model.onAreaClicked += HandleModelAreaClicked;
					model.onAreaDoubleClicked += HandleModelAreaDoubleClicked;
					model.isFiltered = !filter.PassFilter(model);
					ClashesList.Add(model);
				}
				viewBuilder.SetDirty();

				//HOX restore selected clash in new list
				if (prevSelectedClashID != null)
				{
					ClashModel newSelectedModel = null;
					// Looks the previous pair up again in the new list. If it is gone, null is
					// selected and the selection stays empty.
					var newindex = GetClashIndex(prevSelectedClashID.id);
					if (newindex >= 0)
						newSelectedModel = ClashesList[newindex];
					SelectClashInternal(newSelectedModel);
				}

				lastNotNullIssue = comp;
			}
		}

		/// <summary>
		/// Resetting currentComp makes the next non-null Refresh rebuild the list.
		/// </summary>
		public void Clear()
		{
			currentComp = null;
			viewBuilder.Clear();
			ClashesList.Clear();
			SelectClashInternal(null);

			viewBuilder.SetDirty();
		}

		/// <summary>
		/// Returns true only when the pair is in the list. An unknown pair leaves the selection
		/// unchanged and returns false. A null pair clears the selection and also returns false.
		/// </summary>
		public bool SelectClash(ClashPair? id)
		{
			if (id.HasValue)
			{
				var index = GetClashIndex(id.Value);
				if (index >= 0)
				{
					SelectClashInternal(ClashesList[index]);
					return true;
				}
				return false;
			}
			SelectClashInternal(null);
			return false;
		}

		/// <summary>
		/// Finds the next or previous unfiltered row relative to the selection and returns its pair
		/// id, or null if there is none. It does not change the selection itself.
		/// </summary>
		public ClashPair? HandleArrow(bool down)
		{
			Predicate<ClashModel> filterPredicat = (m) => !m.isFiltered;
			var newTarget = aux.ListUtil.FindConsecutiveElem(this.ClashesList, this.SelectedClash, down, filterPredicat);
			return newTarget != null ? (ClashPair?)newTarget.id : null;
		}

		#endregion

		#region HELPERS

		/// <summary>
		/// Redraws, refocuses the selection and raises OnListFilterChanged only if at least one
		/// row's filtered flag changed.
		/// </summary>
		private void OnFilterChanged()
		{
			bool updated = false;
			foreach (var m in ClashesList)
			{
				var c = m.isFiltered;
				m.isFiltered = !filter.PassFilter(m);
				updated |= c != m.isFiltered;
			}

			if (updated)
			{
				viewBuilder.SetDirty();
				viewBuilder.FocusOnElem(SelectedClash, 0f);

				if (OnListFilterChanged != null)
					OnListFilterChanged();
			}
		}

		/// <summary>
		/// Tries the fast path first: id.index is checked against the row at that position, with
		/// the two ids in either order. Otherwise it searches for an exact (id1, id2) match and
		/// then for the swapped one. For example, pair (7, 3) at index 2 matches a row at index 2
		/// that holds (3, 7). Returns -1 when neither search finds the pair.
		/// </summary>
		private int GetClashIndex(ClashPair id)
		{
			if (ClashesList.Count > 0)
			{
				if (id.index >= 0 && id.index < ClashesList.Count)
				{
					var existIDS = ClashesList[id.index];
					if ((existIDS.id.id1 == id.id1) && (existIDS.id.id2 == id.id2) ||
						(existIDS.id.id1 == id.id2) && (existIDS.id.id2 == id.id1))
						return id.index;
				}
			}

			var index = ClashesList.FindIndex((c) => (c.id.id1 == id.id1) && (c.id.id2 == id.id2));
			if (index >= 0)
				return index;
			return ClashesList.FindIndex((c) => (c.id.id1 == id.id2) && (c.id.id2 == id.id1));
		}

		private void HandleModelAreaClicked(ClashModel model)
		{
			OnClashClicked(model);
		}

		private void HandleModelAreaDoubleClicked(ClashModel model)
		{
			OnClashDoubleClicked(model);
		}

		/// <summary>
		/// Scrolls to the row only when a model is selected. Clearing the selection leaves the
		/// scroll position as it is.
		/// </summary>
		private void SelectClashInternal(ClashModel model)
		{
			selectedClash.Set(model);
			if (model != null)
				viewBuilder.FocusOnElem(model, 0f);
		}
		#endregion
	}
}

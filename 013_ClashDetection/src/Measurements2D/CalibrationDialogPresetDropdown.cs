/*
 * Shows the preset scales in a dropdown with two groups, a "Recent" group and a normal group, a
 * wildcard filter, hover highlighting and selection by click or Enter. Refresh rebuilds the
 * presenter list from the two sequences and redraws it once Awake has created the groups list.
 * SetSelection only toggles the existing presenters and updates the caption. Clicks and Enter both
 * go through SetSelectionByUserAction, which collapses the dropdown and raises OnUserSelectedItem.
 * The dropdown height is fitted to the visible rows up to maxHeight, and input passed in through
 * IConsumer is forwarded to the groups list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using aux;
using input2;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
	public class CalibrationDialogPresetDropdown : DropdownWithCanvas, IToggleConsumer
	{		
		[Header( "Preset Picker" )]
		[SerializeField]
		private DropdownItemSimple itemPrefab;

		[SerializeField]
		private SceneScreen5Delimiter delimiterPrefab;

		[SerializeField]
		private CustomHeightListBuilder5 listBuilder;

		[SerializeField]
		private RectTransform filterHolder;

		[SerializeField]
		private SimpleFilterViewImpl6 filterView;

		[SerializeField]
		private ZText valueLabel;

		[SerializeField]
		private string defaultCaption;

		[SerializeField]
		private VerticalLayoutGroup dropdownContentLayout;

		[SerializeField]
		private RectTransform dropdownRT;

		[SerializeField]
		private float maxHeight;

		private const string RecentGroupId = "_R";
		private const string NormalGroupId = "N";

		/// <summary>
		/// This stays null until Awake runs, so TryRefreshItems skips drawing before then; Awake
		/// calls it itself to show any presenters that an earlier Refresh added.
		/// </summary>
		private ui.groups_list.GroupsListGeneric<PresetPresenter> itemsList;
		private List<PresetPresenter> presenters = new List<PresetPresenter>();

		public event Action<ePresetScale> OnUserSelectedItem;

		/// <summary>
		/// This holds the last value given to SetSelection; AddPresenterFor toggles new presenters
		/// against it, so the selection survives a Refresh.
		/// </summary>
		public ePresetScale? current
		{
			get;
			private set;
		}

		protected override void Awake()
        {
			base.Awake();

			filterView.OnFilterValueChanged += ProcessFilter;

			//Create pools for items and delimiters, not creating would result in first instantiation to create pool with default value.
			itemPrefab.CreatePool();		
			delimiterPrefab.CreatePool();

			// The groups list builds its rows with listBuilder and asks GetDelimeter for each
			// group's delimiter presenter.
			itemsList = new ui.groups_list.GroupsListGeneric<PresetPresenter>( listBuilder, GetDelimeter );
			itemsList.SetGroup( RecentGroupId, new ui.groups_list.Group( RecentGroupId, "Recent" ), false, false );
			itemsList.SetGroup( NormalGroupId, new ui.groups_list.Group( NormalGroupId ), false, false );
			itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;
			itemsList.ToggleMultiOpertaions( false );
			itemsList.ReOrder();

			TryRefreshItems();
		}

		public void Refresh( IEnumerable<ePresetScale> allPresets, IEnumerable<ePresetScale> recentPresets )
		{
			// Recent presenters are added first. A preset found in both sequences gets two
			// presenters, one in each group, each with its own order.
			presenters.Clear();
			AddPresentersFor( recentPresets, RecentGroupId );
			AddPresentersFor( allPresets, NormalGroupId );
			TryRefreshItems();
		}

		public void SetSelection( ePresetScale? data )
		{
			current = data;
			foreach( var presenter in presenters )
				presenter.Toggle( data == presenter.data );
			SetValueCaption( data.HasValue ? data.Value.GetCaption() : null );
		}

		private ui.groups_list.IDelimeterInGroup GetDelimeter()
		{
			return new SceneScreen5DelimiterPresenter( delimiterPrefab, CheckShouldShowDelimiterLine );
		}

		private bool CheckShouldShowDelimiterLine( string groupId )
		{
			//Line should not be shown if it is the 1st group.
			return groupId == NormalGroupId;
		}

		private void TryFocusSearch()
		{
			if( filterHolder.gameObject.activeSelf && !filterView.IsFocused )
				filterView.Focus();
		}

		private void AddPresentersFor( IEnumerable<ePresetScale> presets, string groupId )
		{
			if( presets == null )
				return;

			// The order restarts at 0 for each group and becomes the zero-padded orderInGroup
			// string, so the third preset gets "002". String order matches numeric order for
			// values 0 to 999.
			var order = 0;
			foreach( var preset in presets )
			{
				AddPresenterFor( preset, groupId, order );
				order++;
			}
		}

		private void AddPresenterFor( ePresetScale preset, string groupId, int order )
		{
			var presenter = new PresetPresenter( preset, itemPrefab, order );
			presenter.Toggle( preset == current );
			presenter.groupId = groupId;
			presenter.OnClick += () => HandleItemClick( presenter );
			presenter.OnBeginHover += () => HandleItemBeginHover( presenter );
			presenter.OnEndHover += () => HandleItemEndHover( presenter );
			presenters.Add( presenter );
        }

		private void TryRefreshItems()
		{
			if( itemsList != null )
			{
				// The height is worked out from the presenters' isFiltered flags before the list
				// is rebuilt.
				RefreshHeight();
				itemsList.FullRefresh( presenters );
				listBuilder.ScrollToTop();
			}
		}

		private void ProcessFilter()
		{
			var filter = filterView.Value;
			var shouldSelectFirstPresenter = false;
			// A null or empty filter clears isFiltered on every presenter.
			var isFilterSet = !string.IsNullOrEmpty( filter );
			Regex regex = null;
			if ( isFilterSet )
			{
				regex = TypeHelper.WildcardToRegex( filter, RegexOptions.IgnoreCase );
			}

			foreach ( var presenter in presenters )
			{
				if( isFilterSet )
					presenter.isFiltered = presenter.groupId == RecentGroupId ? true : regex?.IsMatch( presenter.Caption ) == false;
				else
					presenter.isFiltered = false;

				// If the selected presenter is now hidden, the selection moves to the first
				// presenter after reordering.
				if( presenter.isFiltered && presenter.IsSelected )
					shouldSelectFirstPresenter = true;
			}

			RefreshHeight();
			itemsList.ReOrder();

			if( shouldSelectFirstPresenter )
				itemsList.SelectFirstPresenterPassive();
		}

		private void HandleItemClick( PresetPresenter presenter )
		{
			SetSelectionByUserAction( presenter.data );
		}

		private void HandleItemBeginHover( PresetPresenter presenter )
		{
			// Hovering selects the presenter passively without toggling it; ending the hover
			// clears that selection.
			itemsList.SelectSpecificPresenterPassive( presenter, false );
		}

		private void HandleItemEndHover( PresetPresenter presenter )
		{
			itemsList.DeselectSpecificPresenterPassive( presenter );
		}

		private void HandleItemsSelectedByEnter( List<ui.groups_list.ToggleDataStruct<PresetPresenter>> toggledItems )
		{
			// Takes the first toggled entry. If none is toggled, toggledItem is a default struct
			// with no presenter, and nothing is selected.
			var toggledItem = toggledItems.FirstOrDefault( x => x.IsToggled );
			var toggledPreset = toggledItem.data;
			if( toggledPreset == null )
				return;
			SetSelectionByUserAction( toggledPreset.data );
		}

		private void SetSelectionByUserAction( ePresetScale? data )
		{
			SetSelection( data );
			// Collapsing through the Expanded setter also turns off listBuilder.
			Expanded = false;

			// The event is raised only for a value, after the dropdown has collapsed.
			if( data.HasValue )
				OnUserSelectedItem?.Invoke( data.Value );
		}

		private void SetValueCaption( string caption )
		{
			if( caption == null )
				caption = defaultCaption;
			valueLabel.text = caption;
		}

		private void RefreshHeight()
		{
			// The total is the rows plus delimiters, plus top and bottom padding, plus the filter
			// holder. For example, 300 + 8 + 8 + 40 = 356, which is cut to 320 when maxHeight is
			// 320.
			var height = GetItemsContentHeight();
			var padding = dropdownContentLayout.padding;
			height += padding.top;
			height += padding.bottom;
			height += filterHolder.rect.height;
			//Limit height
			if( height > maxHeight ) 
				height = maxHeight;
			dropdownRT.SetSizeWithCurrentAnchors( RectTransform.Axis.Vertical, height );
		}

		private float GetItemsContentHeight()
		{
			//Count how many items in groups are shown
			var normalItemsCount = 0;
			var recentItemsCount = 0;
			foreach( var presenter in presenters )
			{
				if( presenter.isFiltered == false )
				{
					if( presenter.groupId == NormalGroupId )
						normalItemsCount++;
					else if( presenter.groupId == RecentGroupId )
						recentItemsCount++;
				}
			}

			//Count height of delimiters between groups
			var delimiterHeight = 0f;
			// The Recent delimiter counts whenever that group has visible rows. The normal
			// delimiter counts only when both groups do. While a filter is set, no Recent rows are
			// visible, so no delimiter height is added.
			if( recentItemsCount > 0 )
				delimiterHeight += GetDelimiterHeight( RecentGroupId );
			if( normalItemsCount > 0 && recentItemsCount > 0 )
				delimiterHeight += GetDelimiterHeight( NormalGroupId );

			//Count height of items
			var itemsCount = normalItemsCount + recentItemsCount;
			// For example, 2 recent rows and 10 normal rows give 12 rows of itemPrefab.height,
			// plus the two delimiter heights.
			return listBuilder.GetHeightForXElementsSameHeight( itemsCount, itemPrefab.height ) + delimiterHeight;
		}

		private float GetDelimiterHeight( string groupId )
		{
			// The delimiter height depends on whether it belongs to the Recent group and whether
			// its line is shown.
			var isRecentDelimiter = groupId == RecentGroupId;
			var showDelimiterLine = CheckShouldShowDelimiterLine( groupId );
			return delimiterPrefab.GetHeightByState( isRecentDelimiter, showDelimiterLine );
		}

		public override bool Expanded
		{
			get => base.Expanded;
			set
			{
				base.Expanded = value;
				listBuilder.IsActive = value;

				// Each time the dropdown opens, the first presenter is selected, the filter text
				// is cleared and the search field gets focus.
				if( value )
				{
					itemsList.SelectFirstPresenterPassive();
					filterView.Value = null;
					TryFocusSearch();
				}
			}
		}

		/// <summary>
		/// Input counts as active only while the dropdown is expanded.
		/// </summary>
		public bool IsActive => Expanded;

		/// <summary>
		/// This is null before Awake, so Consume and Fill use ?. on it.
		/// </summary>
		private IToggleConsumer itemsListConsumer => itemsList;

		void IConsumer.Consume( IReusableData inputData )
		{
			itemsListConsumer?.Consume( inputData );
		}

		void IConsumer.Fill( Input2Log log )
		{
			log.Add( "Calibration Preset Dropdown" );
			itemsListConsumer?.Fill( log );
		}

		/// <summary>
		/// Wraps one ePresetScale. Its caption is computed once, and it forwards its view's hover
		/// events as OnBeginHover and OnEndHover.
		/// </summary>
		private class PresetPresenter : ui.groups_list.SelectableToggleablePresenter<DropdownItemSimple, ePresetScale>, ui.groups_list.IToggleablePresenterInGroup
		{
			public event Action OnBeginHover;
			public event Action OnEndHover;
			public string Caption { get; }

			public string orderInGroup { get; }
			public string groupId
			{
				get;
				set;
			}

			public PresetPresenter( ePresetScale model, DropdownItemSimple prefab, int order ) : base( model, prefab, prefab.height )
			{
				// The group stays empty until AddPresenterFor sets it.
				groupId = string.Empty;
				Caption = model.GetCaption();
				this.orderInGroup = $"{order:000}";
			}

			protected override void RefreshView()
			{
				// View is null while no view is bound to this presenter, so there is nothing to
				// redraw.
				if( View != null )
					View.Refresh( Caption, IsSelected, IsToggled );
			}

			protected override void SubscribeForView()
			{
				base.SubscribeForView();
				// The hover handlers are attached after the base subscription and detached in
				// UnsubscribeFromView, so a reused view does not keep stale handlers.
				View.OnBeginHover += View_OnBeginHover;
				View.OnEndHover += View_OnEndHover;
			}

			protected override void UnsubscribeFromView()
			{
				base.UnsubscribeFromView();
				View.OnBeginHover -= View_OnBeginHover;
				View.OnEndHover -= View_OnEndHover;
			}

			private void View_OnBeginHover()
			{
				OnBeginHover?.Invoke();
			}

			private void View_OnEndHover()
			{
				OnEndHover?.Invoke();
			}
		}
	}
}

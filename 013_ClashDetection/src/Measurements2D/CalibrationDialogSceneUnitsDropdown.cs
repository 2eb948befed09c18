/*
 * Fits the base units dropdown to eSceneUnits. It creates a hoverable item presenter for each
 * unit, captioned with the unit's short caption, and compares units by plain enum equality.
 */
using System;
using UnityEngine;

namespace Measurements2D
{
	public class CalibrationDialogSceneUnitsDropdown : CalibrationDialogBaseUnitsDropdown<eSceneUnits>
	{
		protected override CalibrationDialogBaseUnitsDropdown<eSceneUnits>.IItemPresenter CreateItemPresenter( eSceneUnits model, DropdownItemSimple itemPrefab )
		{
			return new ItemPresenter( model, itemPrefab );
		}

		protected override bool IsSameModel( eSceneUnits model, eSceneUnits other )
		{
			return model == other;
		}

		public class ItemPresenter : ui.groups_list.SelectableToggleablePresenter<DropdownItemSimple, eSceneUnits>, CalibrationDialogBaseUnitsDropdown<eSceneUnits>.IItemPresenter
		{
			public event Action OnBeginHover;
			public event Action OnEndHover;

			public string groupId { get; set; }

			/// <summary>
			/// Items within a group are ordered by their caption text, not by enum value.
			/// </summary>
			public string orderInGroup => Caption;

			public string Caption { get; }

			public ItemPresenter( eSceneUnits model, DropdownItemSimple prefab ) : base( model, prefab, prefab.height )
			{
				groupId = string.Empty;
				Caption = model.GetShortCaption();
			}

			/// <summary>
			/// The view is refreshed with the caption, the passive selection and the toggle state.
			/// </summary>
			protected override void RefreshView()
			{
				if( View != null )
					View.Refresh( Caption, IsSelected, IsToggled );
			}

			protected override void SubscribeForView()
			{
				base.SubscribeForView();
				// The hover handlers are detached in UnsubscribeFromView, so the view's events
				// stop reaching this presenter once it is unbound.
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

/*
 * Grouped, filterable toggle presenter for a user whose caption can differ from their name.
 * InitData sets both caption and order to the full name and starts untoggled.
 * RefreshDataAndCaption replaces data and caption and redraws, while filterString keeps the name
 * given at construction.
 */
using static ralveto.Project;
using aux;
using UnityEngine;
using ui6;
using ui.groups_list;
using services;

namespace info
{
	/// <summary>
	/// Selectable toggleable presenter over <see cref="UserSelectableData"/> model. 
	/// Shows a caption, initially <see cref="UserSelectableData.FullName"/>. 
	/// Data and caption can be replaced via <see cref="RefreshDataAndCaption"/>
	/// </summary>
	public class UserSelectableToggleablePresenter : SelectableToggleablePresenter<ToggleStrokeButtonSelectable, UserSelectableData>, IToggleablePresenterInGroup, IFilterableByString
    {
		public string caption { get; private set; }
		public string groupId {get; set;}
		public string orderInGroup {get; set;}
		public string filterString { get; private set; }

		public UserSelectableToggleablePresenter(InitData initdata) : base(initdata.data, initdata.prefab, initdata.height)
		{
			caption = initdata.caption;
			this.groupId = initdata.groupId;
			this.orderInGroup = initdata.orderInGroup;
			// Taken from the initial data only; RefreshDataAndCaption does not update it, so
			// filtering keeps matching the original name.
			this.filterString = initdata.data.FullName;
			Toggle(initdata.toggled);
		}

		public void RefreshDataAndCaption(UserSelectableData data, string caption)
		{
			this.data = data;
			this.caption = caption;
			// Redraws immediately; when no view exists yet, nothing is drawn until RefreshView
			// runs again.
			RefreshView();
		}

		protected override void RefreshView()
        {
			if(IsViewExist)
			{
				View.Refresh(caption, IsSelected, IsToggled);
			}
        }

		public struct InitData
		{
			public UserSelectableData data;
			public string caption;
			public string groupId;
			public string orderInGroup;
			public ToggleStrokeButtonSelectable prefab;
			public float height;
			public bool toggled;

			public InitData(UserSelectableData data, string groupId, ToggleStrokeButtonSelectable prefab)
			{
				this.groupId = groupId;
				this.data = data;
				this.orderInGroup = data.FullName;
				this.caption = data.FullName;
				this.toggled = false;
				this.prefab = prefab;
				// prefab must not be null, because its height is read here.
				this.height = prefab.height;
			}
		}
	}
}

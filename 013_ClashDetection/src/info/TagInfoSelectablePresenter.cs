/*
 * Presents one tag string as a DropdownItemMulti row. InitData bundles the group id, order key,
 * toggle state and the isNew flag, and isNew is passed to the view to mark the creatable entry.
 */
using ui6;

namespace info
{
	public class TagInfoSelectablePresenter : ListItemPresenter6<DropdownItemMulti, string>
	{
		public struct InitData
		{
			public string data;

			public string groupId;
			public string orderInGroup;
			public DropdownItemMulti prefab;
			public float height;

			public bool toggled;
			public bool isNew;

			/// <summary>
			/// This shorter form uses the text itself as the order key and creates the item
			/// untoggled and not new.
			/// </summary>
			public InitData( string data, string groupId, DropdownItemMulti prefab)
			{
				this.groupId = groupId;
				this.data = data;
				this.orderInGroup = data;
				this.toggled = false;
				this.prefab = prefab;
				this.height = prefab.height;
				this.isNew = false;
			}

			public InitData(string data, string groupId, string orderInGroup, DropdownItemMulti prefab, bool toggled, bool isNew)
			{
				this.data = data;

				this.groupId = groupId;
				this.orderInGroup = orderInGroup;
				this.prefab = prefab;
				this.height = prefab.height;
				this.toggled = toggled;
				this.isNew = isNew;
			}
		}

		bool isNew;

		public TagInfoSelectablePresenter (DropdownItemMulti prefab, string data, string orderInGroup, bool isNew) : base(prefab, data, orderInGroup)
		{
			this.isNew = isNew;
		}

		/// <summary>
		/// groupId and orderInGroup are assigned after the base constructor, and the initial toggle
		/// state is then applied through Toggle.
		/// </summary>
		public TagInfoSelectablePresenter (InitData initData) : base(initData.prefab, initData.data, initData.orderInGroup)
		{
			isNew = initData.isNew;
			groupId = initData.groupId;
			orderInGroup = initData.orderInGroup;
			Toggle(initData.toggled);
		}

		/// <summary>
		/// Changes the text of an existing presenter in place; the picker uses this to retarget its
		/// single new-item entry.
		/// </summary>
		public void Refresh(string data, bool isNew)
		{
			this.data = data;
			this.isNew = isNew;
			RefreshView();
		}

		protected override string GetCaption()
		{
			return data;
		}

		protected override void RefreshView()
		{
			// Drawing is skipped when no view is attached.
			if(View != null)
				View.Refresh(data, IsSelected, IsToggled, isNew, false);
		}
	}
}

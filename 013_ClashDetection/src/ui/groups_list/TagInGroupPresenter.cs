/*
 * Presenter for one tag toggle inside a group. It adds the group id, an ordering key and an is-new
 * flag to the base selectable toggle, and draws the flag on the view alongside the selection and
 * toggle states.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui.groups_list
{
	public class TagInGroupPresenter : SelectableToggleablePresenter<TagToggleSelectable, string>, IToggleablePresenterInGroup
	{
		public struct InitData
		{
			public string data;
			public string groupId;
			public string orderInGroup;

			public TagToggleSelectable prefab;
			public float height;

			public bool toggled;
			public bool isNew;

			/// <summary>
			/// Short form: the tag text doubles as its ordering key, and the tag starts untoggled
			/// and not new. Both constructors take the row height from the prefab, so the prefab
			/// must not be null.
			/// </summary>
			public InitData(string data, string groupId, TagToggleSelectable prefab)
			{
				this.groupId = groupId;
				this.data = data;
				this.orderInGroup = data;
				this.toggled = false;

				this.prefab = prefab;
				this.height = prefab.height;

				this.isNew = false;
			}

			public InitData(string data, string groupId, string orderInGroup, TagToggleSelectable prefab, bool toggled, bool isNew)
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

		public bool isNew { get; private set;}
		public string groupId { get; set;}
		public string orderInGroup { get; set;}

		public TagInGroupPresenter(InitData initdata) : base
		(
			initdata.data,
			initdata.prefab,
			initdata.height
		)
		{
			this.isNew = initdata.isNew;
			this.groupId = initdata.groupId;
			this.orderInGroup = initdata.orderInGroup;

			// Runs after the fields are set, so any view refresh it triggers already sees the
			// correct new flag.
			this.Toggle(initdata.toggled);
		}

		public void Refresh(string data, bool isNew)
		{
			this.data = data;
			this.isNew = isNew;

			RefreshView();
		}

		/// <summary>
		/// Does nothing without a view. The state is drawn once a view is attached.
		/// </summary>
		protected override void RefreshView()
		{
			if(!IsViewExist) return;

			this.View.Refresh(data, IsSelected, IsToggled);
			this.View.SetNewTag(isNew);
		}
	}
}

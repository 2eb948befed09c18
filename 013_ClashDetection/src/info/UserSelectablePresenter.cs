/*
 * Toggle list item for one user, whose caption and filter text are both the full name. RefreshView
 * sends the toggle state and caption only when a view exists.
 */
using UnityEngine;
using aux;
using ui6;

namespace info
{
	public class UserSelectablePresenter : ToggleablePresenter<ToggleStrokeButton, UserSelectableData>, IFilterableByString
	{
		private string _filterString;
		string IFilterableByString.filterString => _filterString;

		public UserSelectablePresenter(UserSelectableData data, ToggleStrokeButton prefab, float height) : base(data, prefab, height)
		{
			// The filter text is fixed at construction; nothing here updates it if data changes.
			_filterString = GetCaption(data);
		}

		protected override void RefreshView()
		{
			if(IsViewExist)
			{
				View.Toggle(IsToggled);
				View.SetText(GetCaption(data), 232);
			}
		}

		private string GetCaption(UserSelectableData data)
		{
			return data.FullName;
		}
	}
}

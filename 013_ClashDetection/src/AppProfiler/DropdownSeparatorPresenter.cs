/*
 * Presenter for a separator row. It has no caption, cannot be searched, has no click area, reports
 * zero preferred width and ignores SetWidth. Its height is set at construction, and its view is
 * spawned and recycled the same way as an option row.
 */
using ui6;
using UnityEngine;

namespace AppProfiler
{
	public class DropdownSeparatorPresenter : IDropdownElement
	{
		private RectTransform prefab;
		private RectTransform view;

		public string Caption => null;
		public bool CanBeFilteredBySearch => false;
		public bool IsViewExist => view != null;
		public bool isFiltered { get; set; }
		public float height { get; private set; }

		public DropdownSeparatorPresenter(RectTransform prefab, float height)
		{
			this.prefab = prefab;
			this.height = height;
		}

		public RectTransform GetClickContent()
		{
			return null;
		}

		public void Create(Transform parent)
		{
			if (view == null)
			{
				view = prefab.Spawn(parent);
			}
		}

		public void Release()
		{
			if (view != null)
			{
				view.Recycle();
				view = null;
			}
		}

		public void SetPosition(float x, float y)
		{
			if (view != null)
			{
				// y is negated because callers measure downward while anchoredPosition y grows
				// upward.
				view.anchoredPosition = new Vector2(x, -y);
			}
		}

		public float GetPreferredWidth()
		{
			return 0f;
		}

		public void SetWidth(float width)
		{
		}
	}
}

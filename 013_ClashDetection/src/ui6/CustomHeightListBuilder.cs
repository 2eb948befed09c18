using UnityEngine;

namespace ui6
{
	/// <summary>
	/// A virtual list of items of their own heights, one under another in a scroll view: only the
	/// items in the visible window have views (created from the items' prefabs and released when
	/// they scroll out). Filtered items take no room. The layout is refreshed in Update when the
	/// list was marked dirty or the scroll position moved. The scroll view itself is the backend's
	/// (Unity UI or iGUI).
	/// </summary>
	public abstract class CustomHeightListBuilder : MonoBehaviour
	{
		private IElementsHolderCustom holder;
		private bool isDirty;
		private bool isActive = true;
		private float lastScroll = float.NaN;
		private float lastContentHeight = float.NaN;

		/// <summary>
		/// An inactive list keeps no views.
		/// </summary>
		public bool IsActive
		{
			get { return isActive; }
			set
			{
				if (isActive == value)
				{
					return;
				}
				isActive = value;
				if (isActive)
				{
					SetDirty();
				}
				else
				{
					Release();
				}
			}
		}

		/// <summary>
		/// The parent of the items' views.
		/// </summary>
		protected virtual Transform Content => transform;

		protected abstract float GetContentHeight();
		protected abstract float GetScrollPosition();
		protected abstract void SetScrollPosition(float pos);
		/// <summary>
		/// Sets the height of the scrolled area; true when the layout must be built again.
		/// </summary>
		protected abstract bool SetAreaHeight(float areaHeight);

		public void LinkList(IElementsHolderCustom holder)
		{
			Release();
			this.holder = holder;
			SetDirty();
		}

		public void SetDirty()
		{
			isDirty = true;
		}

		public float GetHeightForXElementsSameHeight(int count, float height)
		{
			return count * height;
		}

		public void ScrollToTop()
		{
			SetScrollPosition(0f);
			SetDirty();
		}

		/// <summary>
		/// Scrolls so that the item is in view, margin pixels from the edge: to its top when
		/// alignTop is set or it lies above, else just enough to show its bottom. immediately
		/// refreshes the views now instead of in the next Update.
		/// </summary>
		public void FocusOnElem(IDrawableCustomHeight elem, float margin = 0f, bool alignTop = false, bool immediately = false)
		{
			if (holder == null)
			{
				return;
			}
			float y = 0f;
			for (int i = 0; i < holder.Count; i++)
			{
				var item = holder.Get(i);
				if (IsFiltered(item))
				{
					continue;
				}
				if (item == elem)
				{
					float scroll = GetScrollPosition();
					float visible = GetContentHeight();
					if (alignTop || y - margin < scroll)
					{
						SetScrollPosition(Mathf.Max(0f, y - margin));
					}
					else if (y + item.height + margin > scroll + visible)
					{
						SetScrollPosition(y + item.height + margin - visible);
					}
					SetDirty();
					if (immediately)
					{
						Refresh();
					}
					return;
				}
				y += item.height;
			}
		}

		/// <summary>
		/// Releases every view; the items keep their state.
		/// </summary>
		public void Release()
		{
			if (holder == null)
			{
				return;
			}
			for (int i = 0; i < holder.Count; i++)
			{
				holder.Get(i).Release();
			}
			lastScroll = float.NaN;
		}

		protected virtual void Update()
		{
			if (!isActive || holder == null)
			{
				return;
			}
			if (isDirty || GetScrollPosition() != lastScroll || GetContentHeight() != lastContentHeight)
			{
				Refresh();
			}
		}

		/// <summary>
		/// Lays the items out, sets the area height, and creates the views of the items in the
		/// visible window and releases the others.
		/// </summary>
		public void Refresh()
		{
			isDirty = false;
			if (holder == null)
			{
				return;
			}
			float total = 0f;
			for (int i = 0; i < holder.Count; i++)
			{
				var item = holder.Get(i);
				if (!IsFiltered(item))
				{
					total += item.height;
				}
			}
			if (SetAreaHeight(total))
			{
				isDirty = true;
			}

			float top = GetScrollPosition();
			float bottom = top + GetContentHeight();
			lastScroll = top;
			lastContentHeight = bottom - top;

			float y = 0f;
			for (int i = 0; i < holder.Count; i++)
			{
				var item = holder.Get(i);
				if (IsFiltered(item))
				{
					item.Release();
					continue;
				}
				float height = item.height;
				item.SetPosition(0f, y);
				if (y + height > top && y < bottom)
				{
					if (!item.IsViewExist)
					{
						item.Create(Content);
					}
				}
				else
				{
					item.Release();
				}
				y += height;
			}
		}

		private static bool IsFiltered(IDrawableCustomHeight item)
		{
			var filterable = item as IFilterable;
			return filterable != null && filterable.isFiltered;
		}

		protected virtual void OnDisable()
		{
			Release();
		}
	}
}

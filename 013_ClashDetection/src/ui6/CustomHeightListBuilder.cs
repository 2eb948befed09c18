using UnityEngine;

namespace ui6
{
	public interface IListBuilder
	{
		bool IsActive { get; set; }
		void SetDirty();
		void LinkList(IElementsHolderCustom holder);
		void FocusOnElem(IDrawableCustomHeight elem, float time = 0f, bool forceFocusOnTop = false, bool tryExecuteThisFrame = false, bool centerOnElement = false);
		void ScrollToTop();
		void ScrollToBottom();
		void SwitchPage(bool down);
	}

	/// <summary>
	/// A virtual list of items of their own heights, one under another in a scroll view: only the
	/// items in the visible window have views (created from the items' prefabs and released when
	/// they scroll out). Filtered items take no room. The layout is refreshed in Update when the
	/// list was marked dirty or the scroll position moved. The scroll view itself is the backend's
	/// (Unity UI or iGUI).
	/// </summary>
	public abstract class CustomHeightListBuilder : MonoBehaviour, IListBuilder
	{
		/// <summary>
		/// Room above the first item, below the last one, and between items, in pixels.
		/// </summary>
		[SerializeField] protected int top;
		[SerializeField] protected int bottom;
		[SerializeField] protected int spacing;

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

		public int Top
		{
			get { return top; }
			set { top = value; SetDirty(); }
		}

		public int Bottom
		{
			get { return bottom; }
			set { bottom = value; SetDirty(); }
		}

		public int Spacing
		{
			get { return spacing; }
			set { spacing = value; SetDirty(); }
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

		public void SetIsDirty()
		{
			SetDirty();
		}

		/// <summary>
		/// Lays the list out now instead of in the next Update.
		/// </summary>
		public void ForceRefresh()
		{
			Refresh();
		}

		/// <summary>
		/// The height of a list of count items of one height, room and spacing included.
		/// </summary>
		public float GetHeightForXElementsSameHeight(int count, float height)
		{
			return top + count * height + Mathf.Max(0, count - 1) * spacing + bottom;
		}

		public void ScrollToTop()
		{
			SetScrollPosition(0f);
			SetDirty();
		}

		public void ScrollToBottom()
		{
			SetScrollPosition(Mathf.Max(0f, TotalHeight() - GetContentHeight()));
			SetDirty();
		}

		/// <summary>
		/// Page Down / Page Up: scrolls by the visible height.
		/// </summary>
		public void SwitchPage(bool down)
		{
			float page = GetContentHeight();
			float pos = GetScrollPosition() + (down ? page : -page);
			SetScrollPosition(Mathf.Clamp(pos, 0f, Mathf.Max(0f, TotalHeight() - page)));
			SetDirty();
		}

		/// <summary>
		/// Scrolls at once so that the item is in view: to its top when forceFocusOnTop is set or
		/// it lies above, centred when centerOnElement is set, else just enough to show its
		/// bottom. tryExecuteThisFrame refreshes the views now instead of in the next Update.
		/// </summary>
		public void FocusOnElem(IDrawableCustomHeight elem, float time = 0f, bool forceFocusOnTop = false, bool tryExecuteThisFrame = false, bool centerOnElement = false)
		{
			if (holder == null)
			{
				return;
			}
			float y = top;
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
					if (centerOnElement)
					{
						SetScrollPosition(Mathf.Max(0f, y + item.height / 2f - visible / 2f));
					}
					else if (forceFocusOnTop || y < scroll)
					{
						SetScrollPosition(y);
					}
					else if (y + item.height > scroll + visible)
					{
						SetScrollPosition(y + item.height - visible);
					}
					SetDirty();
					if (tryExecuteThisFrame)
					{
						Refresh();
					}
					return;
				}
				y += item.height + spacing;
			}
		}

		private float TotalHeight()
		{
			float total = 0f;
			int count = 0;
			if (holder != null)
			{
				for (int i = 0; i < holder.Count; i++)
				{
					var item = holder.Get(i);
					if (!IsFiltered(item))
					{
						total += item.height;
						count++;
					}
				}
			}
			return top + total + Mathf.Max(0, count - 1) * spacing + bottom;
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
			if (SetAreaHeight(TotalHeight()))
			{
				isDirty = true;
			}

			float top = GetScrollPosition();
			float bottom = top + GetContentHeight();
			lastScroll = top;
			lastContentHeight = bottom - top;

			float y = top;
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
				y += height + spacing;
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

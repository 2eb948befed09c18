// Stand-in for the iGUI asset (immediate-mode GUI framework for Unity): containers holding child elements.
// Children are the iGUIElement components on the container's child transforms; layout stacks them when set.
using System.Collections.Generic;
using UnityEngine;

namespace iGUI
{
	public enum iGUILayout
	{
		None,
		Vertical,
		Horizontal
	}

	public class iGUIContainer : iGUIElement
	{
		public iGUIElement[] items = new iGUIElement[0];
		public iGUILayout layout;
		public RectOffset padding = new RectOffset();
		public RectOffset itemsMargin = new RectOffset();
		public bool ignoreDisabledElements;

		public int itemCount
		{
			get { return items.Length; }
		}

		public override void refreshRect()
		{
			base.refreshRect();
			fetchItems(ignoreDisabledElements);
			beforeInitItems();
			initItems();
			afterInitItems();
		}

		/// <summary>Collects the elements on the direct child transforms, in layer then order sequence.</summary>
		protected void fetchItems(bool ignoreDisabled)
		{
			var list = new List<iGUIElement>();
			for (int i = 0; i < transform.childCount; i++)
			{
				var element = transform.GetChild(i).GetComponent<iGUIElement>();
				if (element == null || (ignoreDisabled && !element.enabled))
					continue;
				list.Add(element);
			}
			items = list.ToArray();
			sortItems();
		}

		public void sortItems()
		{
			var list = new List<iGUIElement>(items);
			list.Sort((a, b) => a.layer != b.layer ? a.layer.CompareTo(b.layer) : a.order.CompareTo(b.order));
			items = list.ToArray();
		}

		protected virtual void beforeInitItems()
		{
		}

		/// <summary>Gives each child its container rect; a vertical or horizontal layout places them one after another.</summary>
		protected void initItems()
		{
			var inner = new Rect(rect.x + padding.left, rect.y + padding.top, rect.width - padding.left - padding.right, rect.height - padding.top - padding.bottom);
			float offset = 0f;
			foreach (var item in items)
			{
				item.container = this;
				item.root = this as iGUIRoot ?? root;
				var itemRect = inner;
				if (layout == iGUILayout.Vertical)
				{
					itemRect.y += offset + itemsMargin.top;
					itemRect.height -= offset;
				}
				else if (layout == iGUILayout.Horizontal)
				{
					itemRect.x += offset + itemsMargin.left;
					itemRect.width -= offset;
				}
				item.containerRect = itemRect;
				item.refreshRect();
				if (item.enabled)
				{
					if (layout == iGUILayout.Vertical)
						offset += item.rect.height + item.margin.top + item.margin.bottom + itemsMargin.top + itemsMargin.bottom;
					else if (layout == iGUILayout.Horizontal)
						offset += item.rect.width + item.margin.left + item.margin.right + itemsMargin.left + itemsMargin.right;
				}
			}
		}

		protected virtual void afterInitItems()
		{
		}

		public void removeElement(iGUIElement element)
		{
			var list = new List<iGUIElement>(items);
			if (!list.Remove(element))
				return;
			items = list.ToArray();
			Destroy(element.gameObject);
		}

		public void removeAll()
		{
			foreach (var item in items)
				Destroy(item.gameObject);
			items = new iGUIElement[0];
		}

		protected virtual void beforeDrawItems()
		{
		}

		protected virtual void afterDrawItems()
		{
		}

		protected override void drawItems()
		{
			beforeDrawItems();
			foreach (var item in items)
				if (item != null)
					item.draw();
			afterDrawItems();
		}
	}

	public class iGUIPanel : iGUIContainer
	{
		public Color color = Color.white;
	}

	public class iGUIWindow : iGUIContainer
	{
		public int windowId;
	}

	public class iGUICustomContainer : iGUIContainer
	{
	}

	/// <summary>A scroll view whose content area may be larger than its rect.</summary>
	public class iGUIScrollView : iGUIContainer
	{
		public Vector2 scrollPosition;
		public float areaWidth;
		public float areaHeight;
		public bool isLocked;
		public bool ignoreScrollBars;

		public void setAreaHeight(float height)
		{
			areaHeight = height;
			setVerticalScrollPosition(scrollPosition.y);
		}

		public void setVerticalScrollPosition(float y)
		{
			scrollPosition.y = Mathf.Clamp(y, 0f, Mathf.Max(0f, areaHeight - rect.height));
		}

		public void scrollTo(Vector2 position)
		{
			if (isLocked)
				return;
			scrollPosition.x = Mathf.Clamp(position.x, 0f, Mathf.Max(0f, areaWidth - rect.width));
			setVerticalScrollPosition(position.y);
		}

		public void scrollToVertical(float y)
		{
			scrollTo(new Vector2(scrollPosition.x, y));
		}

		public void scrollToVertical(float y, float time)
		{
			scrollToVertical(y);
		}

		public void scrollToTop()
		{
			scrollToVertical(0f);
		}

		public void scrollToBottom()
		{
			scrollToVertical(areaHeight);
		}
	}

	/// <summary>The top of the element tree: holds the screen rect, the DPI scale and the mouse state.</summary>
	public class iGUIRoot : iGUIContainer
	{
		public static iGUIRoot instance;
		public static iGUIElement mouseOverElement;
		public static Vector2 mousePositionGUI2D;

		public float dpiScale = 1f;
		public float tooltipAppearTime = 0.5f;
		public bool ignoreInput;

		// A root tops its element tree in the scene; one under another element (the part of a placeholder that the blank
		// controls give an element's root field) is not the scene's root: it neither takes instance nor draws itself.
		bool nested => transform.parent != null && transform.parent.GetComponent<iGUIElement>() != null;

		protected virtual void Awake()
		{
			if (!nested) instance = this;
			root = this;
		}

		protected virtual void OnGUI()
		{
			if (nested) return;
			e = Event.current;
			if (e != null && !ignoreInput)
				mousePositionGUI2D = e.mousePosition / dpiScale;
			containerRect = new Rect(0, 0, Screen.width / dpiScale, Screen.height / dpiScale);
			if (e != null && e.type == EventType.Layout)
				refreshRect();
			draw();
		}
	}
}

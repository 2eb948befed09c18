/*
 * Virtualises a scrolling tree of search-set rows, so that only rows near the visible area hold a
 * view. Tick must be called regularly. It rebuilds the layout when SetDirty was called or when the
 * watcher reports that verticalNormalizedPosition moved. RefreshVisual walks the top-level list
 * depth first through CheckRow, stacking rows by ROW_HEIGHT and tracking the widest row. It then
 * sizes the scroll content to that width and to the total height.
 */
using System.Collections.Generic;
using SSet;
using UnityEngine;
using UnityEngine.UI;

namespace SearchSetPickerComponent
{
	public class ListBuilder
	{
		private bool isDirty;

		private ScrollRect scrollRect;

		private RectTransform scrollRectRectTransform;

		private List<SearchSetPresenter> linkedList;

		/// <summary>
		/// Margin kept above and below the viewport. With TopOffset 1000 and a viewport 400 high,
		/// rows whose top lies strictly between 850 and 1550 keep or get a view.
		/// </summary>
		private float RenderDistance = 150f;

		private float minY;

		private float maxY;

		private ScrollPositionWatcher scrollWatcher;

		public ListBuilder(ScrollRect scrollRect, List<SearchSetPresenter> list)
		{
			this.scrollRect = scrollRect;
			scrollRectRectTransform = scrollRect.transform as RectTransform;
			scrollWatcher = new ScrollPositionWatcher(() => scrollRect.verticalNormalizedPosition, 0.0001f);
			linkedList = list;
		}

		public void SetDirty()
		{
			isDirty = true;
		}

		public void Tick()
		{
			if (isDirty || scrollWatcher.IsChanged())
			{
				// The flag is cleared before the pass, so a SetDirty raised inside RefreshVisual
				// survives and triggers another pass on the next Tick.
				isDirty = false;
				RefreshVisual();
			}
		}

		private void RefreshVisual()
		{
			// Width starts at the viewport width, so the content is never narrower than the
			// viewport.
			float a = scrollRect.viewport.rect.width;
			float y = 0f;
			minY = UIHelper.TopOffset(scrollRect) - RenderDistance;
			maxY = UIHelper.TopOffset(scrollRect) + scrollRect.viewport.rect.height + RenderDistance;
			for (int i = 0; i < linkedList.Count; i++)
			{
				y = CheckRow(y, linkedList[i], out var width);
				a = Mathf.Max(width, a);
			}
			scrollRect.content.sizeDelta = new Vector2(a, scrollRect.content.sizeDelta.y);
			// When SetAreaHeight returns true, the list is marked dirty and laid out again on the
			// next Tick.
			if (UIHelper.SetAreaHeight(y, scrollRect, scrollRect.content, scrollRectRectTransform))
			{
				SetDirty();
			}
		}

		/// <summary>
		/// Returns the y just below this row's visible subtree. A filtered row releases its whole
		/// subtree and adds no height. For example, three unfiltered collapsed rows starting at 0
		/// get tops 0, ROW_HEIGHT and 2*ROW_HEIGHT, and return 3*ROW_HEIGHT.
		/// </summary>
		private float CheckRow(float y, SearchSetPresenter data, out float width)
		{
			width = 0f;
			if (data.isFiltered)
			{
				data.RunActionRecursive(delegate(SearchSetPresenter r)
				{
					r.Release();
				});
				return y;
			}
			float rowTop = y;
			y += SearchSetPicker.ROW_HEIGHT;
			width = data.Width;
			if (minY < rowTop && maxY > rowTop)
			{
				if (!data.IsViewerExist)
				{
					data.Create();
				}
				data.SetPosition(rowTop);
			}
			else if (data.IsViewerExist)
			{
				data.Release();
			}
			if (data.IsExpanded)
			{
				foreach (SearchSetPresenter child in data.children)
				{
					y = CheckRow(y, child, out var width2);
					width = Mathf.Max(width2, width);
				}
			}
			else
			{
				// A collapsed row keeps its own view but releases every descendant's view, since
				// none of them take space.
				data.RunActionRecursive(delegate(SearchSetPresenter r)
				{
					if (r != data)
					{
						r.Release();
					}
				});
			}
			return y;
		}
	}
}

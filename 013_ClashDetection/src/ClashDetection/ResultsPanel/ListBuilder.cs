/*
 * Virtualises the clash list: only rows within RenderDistance of the visible area get views, and
 * rows further away are released. Update polls scroll position and viewport height on a short
 * interval and reruns RefreshElements when either has moved or SetIsDirty was called; it only runs
 * once IsActive is set, and the list comes from LinkList. Each pass lays rows out top to bottom,
 * including the visible children of expanded rows, and sizes both scroll contents to the total
 * height.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
	public class ListBuilder : MonoBehaviour
	{
		public const int   BoldLineAddHeight   = 3;
		
		[SerializeField] private MyScroll MainScroll;
		[SerializeField] private MyScroll Scroll;
		[SerializeField] private Transform AddRowParent;
		[SerializeField] private int RenderDistance = 150;
		[SerializeField] private RectTransform separatorPrefab;

		/// <summary>
		/// Seconds between polls while nothing is marked dirty.
		/// </summary>
		private float   refreshInterval = 0.01f;
		private float   nextRefreshIn;
		private float   lastScrollPos;
		private float   lastViewportHeight;
		private bool    isDirty;
		private bool    isActive;
		private List<ClashBase> elements;
		private ClashBase lastCheckedPresenter;

		public bool IsActive
		{
			get => isActive;
			set => isActive = value;
		}
		
		public void SetIsDirty()
		{
			isDirty = true;
		}

		public void LinkList(List<ClashBase> list)
		{
			elements = list;
		}
		
		private void Update()
		{
			if (IsActive == false)
				return;
			
			nextRefreshIn -= Time.deltaTime;

			if (isDirty == true  ||  nextRefreshIn <= 0)
			{
				// A change in viewport height of more than one unit forces a relayout, because the
				// render window depends on that height.
				float vh = MainScroll.viewport.rect.height;
				if (Math.Abs(vh - lastViewportHeight) > 1f)
				{
					isDirty = true;
					lastViewportHeight = vh;
				}
				float y = MainScroll.verticalNormalizedPosition;
				// Scroll movement is checked only when the list is not already dirty, so
				// lastScrollPos is not updated during a dirty pass.
				if (isDirty == false  &&  Math.Abs( lastScrollPos - y ) >= 1e-06f)
				{
					isDirty = true;
					lastScrollPos = y;
				}

				if (isDirty)
				{
					isDirty = false;
					RefreshElements();
				}

				nextRefreshIn = Time.deltaTime + refreshInterval;
			}
		}

		/// <summary>
		/// Yields each unfiltered top-level row, followed by its unfiltered children when it is
		/// expanded; only one level of children is visited.
		/// </summary>
		private IEnumerable<ClashBase> GetEnumerationOfAllVisible()
		{
			for (int i = 0; i < elements.Count; i++)
			{
				var presenter = elements[i];

				if (presenter.IsFiltered == false)
				{
					yield return presenter;

					var children = presenter.Children;
					if (presenter.IsExpanded  &&  children != null)
					{
						foreach (var ch in children)
						{
							if (ch.IsFiltered == false)
							{
								yield return ch;
							}
						}
					}
				}
			}
		}

		private void RefreshElements()
		{
			float topY = UIHelper.TopOffset(MainScroll);
			// Render window in content coordinates: for example, with topY 400, a viewport of 300
			// and RenderDistance 150, rows overlapping 250 to 850 get views.
			float minY = topY - RenderDistance;
			float maxY = topY + MainScroll.viewport.rect.height + RenderDistance;
			float areaHeight = 0;
			float y = 0;

			for (int i = 0; i < elements.Count; i++)
			{
				var presenter = elements[i];
				if (presenter.IsFiltered == false)
				{
					y = CheckElement(presenter, y, minY, maxY);
					// After each unfiltered group, the last row visited in it gets the bold line
					// and y grows by three; a 20-high row with two expanded 20-high children ends
					// at 60, bolds the second child and moves y to 63.
					if(lastCheckedPresenter != null)
					{
						lastCheckedPresenter.SetIsBoldBorderLineEnabled(true);
						y += BoldLineAddHeight;
					}
				}
				else
				{
					// A filtered top-level row and its direct children lose their views.
					Release(presenter);
					var children = presenter.Children;
					if(children != null)
						foreach (var ch in children)
						{
							Release(ch);
						}
				}
			}

			areaHeight = y;
			// A changed content height marks the list dirty again, so the next Update pass lays
			// out against the new size.
			isDirty = SetAreaHeight(areaHeight);
		}

		private float CheckElement(ClashBase element, float y, float minY, float maxY)
		{
			// The bold line is cleared on every visited row; RefreshElements turns it back on only
			// for the last row of each group.
			element.SetIsBoldBorderLineEnabled(false);
			
			lastCheckedPresenter = element;
			
			float from = y;

			float to = y + element.Height;

			// A row lying wholly above or below the window is released; any overlap keeps or
			// creates its view.
			if (to < minY || from > maxY)
			{
				Release(element);
			}
			else
			{
				UpdateElement(element, y);
			}

			y = to;
			var children = element.Children;

			if (element.IsExpanded  &&  children != null  &&  children.Count > 0)
			{
				foreach (var ch in children)
				{
					if (ch.IsFiltered == false)
					{
						y = CheckElement( ch, y, minY, maxY );
					}
					else
					{
						Release(ch);
					}
				}
			}

			return y;
		}

		private void Release(ClashBase element)
		{
			if (element.IsViewExist == true)
			{
				element.Release();
			}
		}

		private void UpdateElement(ClashBase element, float y)
		{
			if (element.IsViewExist == false)
			{
				element.Create(MainScroll.content, AddRowParent);
			}

			element.SetPosition(0, y);
		}

		private bool SetAreaHeight(float height)
		{
			bool re = false;

			if(MainScroll.content.rect.height != height) 
			{
				re = true;
				MainScroll.content.sizeDelta = new Vector2(MainScroll.content.sizeDelta.x, height);
				Scroll.content.sizeDelta = new Vector2(Scroll.content.sizeDelta.x, height);
			}

			return re;
		}
	}
}

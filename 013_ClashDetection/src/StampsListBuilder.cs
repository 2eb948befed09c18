/*
 * Virtualizes a scrolling stamp list. Category headers and stamps are laid out in fixed-height
 * rows, and views are created only for rows inside the viewport plus a margin; all other rows are
 * released. Update runs a layout pass at most once per updateInterval, and only when the list is
 * dirty or the scroll position has moved. LinkList must supply the category list before IsActive
 * is enabled or Release is called, because both paths read items. Each layout pass also resizes
 * the content area, and the result of that resize decides whether another pass follows.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class StampsListBuilder<CATEGORY_PRESENTER, CATEGORY_DATA, STAMP_PRESENTER, STAMP_DATA> : MonoBehaviour 
	where CATEGORY_PRESENTER : StampCategoryPresenter<CATEGORY_DATA, STAMP_PRESENTER, STAMP_DATA> 
	where CATEGORY_DATA : ICategoryDataForList<STAMP_DATA> 
	where STAMP_PRESENTER : StampTypePresenter<STAMP_DATA> 
	where STAMP_DATA : IStampDataForList
{
	[SerializeField] int extraRowsCount = 2;
	[SerializeField] float updateInterval = 0.2f;

	/// <summary>
	/// These fixed layout sizes are not serialized, so their initializers always apply. Every row
	/// is 49 high, and grid mode places up to 5 cells per row.
	/// </summary>
	[NonSerialized] float elemHeight = 49f;
	[NonSerialized] float elemWidthInGridMode = 42f;
	[NonSerialized] float gridElementOffset = 33f;
	[NonSerialized] int elementsInRow = 5;
	

	[NonSerialized]
	private bool isEnabled;
	public bool IsActive
	{
		get
		{
			return isEnabled;
		}
		// Setting IsActive to true marks the list dirty, so the first Update after enabling lays
		// out the list without waiting for the timer or a scroll.
		set
		{
			isEnabled = value;
			if (isEnabled)
				SetDirty();
		}
	}


	[SerializeField] ScrollRect scrollView;
	RectTransform content;
	RectTransform scrollViewTransform;

	[SerializeField] bool listIsDirty = false;
	List<CATEGORY_PRESENTER> items;
	StampsListUI.ListMode viewMode = StampsListUI.ListMode.FULL_LIST;
	float lastUpdatePosition = -1f;
	float renderDistance = 100f;

	private void Awake()
	{
		scrollViewTransform = scrollView.transform as RectTransform;
		content = scrollView.content;
		// Sets the extra margin kept above and below the viewport. For example, 2 rows × 49 gives
		// 98.
		renderDistance = extraRowsCount * elemHeight;
	}
	

	public void LinkList(List<CATEGORY_PRESENTER> items, StampsListUI.ListMode viewMode)
	{
		this.items = items;
		this.viewMode = viewMode;
		SetDirty();
	}

	public void RefreshViewMode(StampsListUI.ListMode mode)
	{
		viewMode = mode;
		SetDirty();
	}

	public void SetDirty()
	{
		listIsDirty = true;
	}

	public void Release()
	{
		for (int i = 0; i < items.Count; i++)
		{
			items[i].ReleaseWithChildren();
		}
	}

	float scrollCurrentTime = 0;

	void Update()
	{
		if (!isEnabled)
			return;

		// A dirty list skips the timer wait and restarts the countdown. Otherwise the layout runs
		// only once the countdown reaches zero.
		scrollCurrentTime -= Time.deltaTime;
		if (listIsDirty || scrollCurrentTime <= 0)
		{
			scrollCurrentTime = updateInterval;
		} else
		{
			return;
		}
		
		float currentVPosition = scrollView.verticalNormalizedPosition;
		
		// Between throttled ticks, a position change smaller than 0.0001 in normalized units
		// counts as no scroll.
		if (!listIsDirty && System.Math.Abs(lastUpdatePosition - currentVPosition) < 0.0001f)
		{
			return;
		}

		// Elastic over-scroll can push the normalized position outside 0..1. It is clamped before
		// being recorded as lastUpdatePosition.
		if (currentVPosition < 0 || currentVPosition > 1)
			scrollView.verticalNormalizedPosition = Mathf.Clamp01(currentVPosition);

		lastUpdatePosition = scrollView.verticalNormalizedPosition;

		RefreshElementsVisibility();
	}

	// might be called when no scrolling now, for example: when stamp is created.
	public void FocusOnDrawableElement(IStampListElement element)
	{
		// Builds the list by running a full layout pass, which also creates and releases views.
		// The element is matched by reference, and if it is absent nothing scrolls.
		List<ElementHeight> elemsOnScreen = GetFullVisibleList();
		for (int i = 0; i < elemsOnScreen.Count; i++)
		{
			ElementHeight eH = elemsOnScreen[i];
			if (eH.elem == element)
			{
				ShowHeight(eH.y);
				return;
			}
		}
	}

	// might be called when no scrolling now, for example: when stamp is created.
	public void ShowHeight(float height)
	{
		StartCoroutine(ShowElementCrt(height));
	}

	IEnumerator ShowElementCrt(float height)
	{
		// Waits one frame, so the offsets are read after the current frame's Update has run.
		yield return null;
		
		// c - content, area to be shown
		float tContent = UIHelper.TopOffset(scrollView);
		float contentHeight = scrollView.viewport.rect.height;
		float bContent = tContent + contentHeight;

		// e - element (must be inside 'c') 
		float tElement = height;
		float bElement = tElement + elemHeight;

		// Scrolls the least distance needed to show the whole row. For example, with a visible
		// span of 100 to 400, a row at 420 ends at 469, so the new top becomes 469 − 300 = 169.
		if (tElement < tContent)
		{
			SetTopOffsetNow(tElement);
		} else
		if (bElement > bContent)
		{
			SetTopOffsetNow(bElement - contentHeight);
		}

		SetDirty();
	}

	public void SetTopOffsetNow(float offset)
	{
		UIHelper.SetTopOffset(scrollView, scrollViewTransform, offset);
	}


	public float GetBottomOffset()
	{
		return UIHelper.BottomOffset(scrollView, scrollViewTransform);
	}

	public float GetTopOffset()
	{
		return UIHelper.TopOffset(scrollView, scrollViewTransform);
	}

	public void SetBottomOffset(float offset)
	{
		UIHelper.SetBottomOffset(scrollView, scrollViewTransform, offset);
	}

	public float GetContentHeight()
	{
		return content.sizeDelta.y;
	}

	public float GetViewportHeight()
	{
		return scrollView.viewport.rect.height;
	}

	/// <summary>
	/// The list holds every laid-out row with its top y, not just the rows whose views exist.
	/// Hidden stamps in closed categories and stamps past a capped count are left out.
	/// </summary>
	public List<ElementHeight> GetFullVisibleList()
	{
		List<ElementHeight> result = new List<ElementHeight>();
		RefreshElementsVisibility(result);
		return result;
	}

	/// <summary>
	/// Pairs a list element with the top y of its row in content coordinates.
	/// </summary>
	public struct ElementHeight
	{
		public IStampListElement elem;
		public float y;
	}

	void RefreshElementsVisibility(List<ElementHeight> visibleList = null)
	{
		// The caller is expected to pass an empty list. Leftover entries are logged and discarded.
		if (visibleList != null && visibleList.Count > 0)
		{
			Debug.LogError("strange behavour");
			visibleList.Clear();
		}

		float topOffset = UIHelper.TopOffset(scrollView);
		float minY = topOffset - renderDistance;
		float maxY = topOffset + scrollViewTransform.rect.height + renderDistance;

		float y = 0;

		// Each category header takes one row. It is followed by the category's stamps when the
		// category is open, or the stamps are released when it is closed.
		for (int catIndex = 0; catIndex < items.Count; catIndex++)
		{
			var category = items[catIndex];
			y = RefreshElementVisibility(category, y, minY, maxY, visibleList);
			int itemsCount = category.Count;
			if (category.IsOpen)
			{
				// Grid mode is checked before the category type, so Recent and Copy categories
				// show every stamp in the grid.
				if (viewMode == StampsListUI.ListMode.FULL_GRID)
				{
					y = RefreshGridElementVisibility(category, y, elementsInRow, minY, maxY, visibleList);
				}
				else 
				if (category.category.type == StampCategoryType.Recent)
				{
					const int RECENT_STAMPS_COUNT = 3;
					y = DrawStampsWithMaxCount(category, RECENT_STAMPS_COUNT, y, minY, maxY, visibleList);
				} else 
				if (category.category.type == StampCategoryType.Copy)
				{
					const int COPYNAME_STAMPS_COUNT = 3;
					y = DrawStampsWithMaxCount(category, COPYNAME_STAMPS_COUNT, y, minY, maxY, visibleList);
				}
				else
				{
					for (int elemIndex = 0; elemIndex < itemsCount; elemIndex++)
					{
						y = RefreshElementVisibility(category.Get(elemIndex), y, minY, maxY, visibleList);
					}
				}
			} else
			{
				for (int elemIndex = 0; elemIndex < itemsCount; elemIndex++)
				{
					category.Get(elemIndex).Release();
				}
			}
		}

		float height = y;
		// SetAreaHeight's result becomes the dirty flag, so a true result triggers another pass on
		// the next Update.
		listIsDirty = UIHelper.SetAreaHeight(height, scrollView, content, scrollViewTransform);
	}

	/// <summary>
	/// Lays out only the first maxCount stamps. The rest are released and take no height, so five
	/// recent stamps use 3 × 49 = 147.
	/// </summary>
	private float DrawStampsWithMaxCount(CATEGORY_PRESENTER recentCategory, int maxCount, float y, float minY, float maxY, List<ElementHeight> visibleList)
	{
		for (int elemIndex = 0; elemIndex < recentCategory.Count; elemIndex++)
		{
			var element = recentCategory.Get(elemIndex);
			if (elemIndex < maxCount)
			{
				y = RefreshElementVisibility(element, y, minY, maxY, visibleList);
			}
			else
			{
				element.Release();
			}
		}

		return y;
	}

	private float RefreshElementVisibility(IStampListElement element, float y, float minY, float maxY, List<ElementHeight> visibleList)
	{
		float currentY = y;
		float nextY = y + elemHeight;

		// The row spans y to y + elemHeight. It is released only when it lies wholly above minY or
		// starts below maxY.
		if (nextY < minY || currentY > maxY)
		{
			element.Release();
		}
		else
		{
			// Views are created lazily. An existing view is only moved, at x = 0.
			if (!element.IsViewExist)
				element.Create(content);
			element.SetPosition(0, y);
		}

		if (visibleList != null)
		{
			visibleList.Add(new ElementHeight()
			{
				elem = element,
				y = currentY
			});
		}

		y = nextY;

		return y;
	}


	/// <summary>
	/// x is the column and y the grid row. For example, index 7 with 5 per row lands in row 1,
	/// column 2, at x 33 + 2 × 42 = 117 and y gridHeightStart + 49.
	/// </summary>
	private float RefreshGridElementVisibility(CATEGORY_PRESENTER category, float gridHeightStart, int elementsCountInLine, float minY, float maxY, List<ElementHeight> visibleList)
	{
		int x = 0;
		int y = 0;

		float gridPosEnd = gridHeightStart;

		for (int elemIndex = 0; elemIndex < category.Count; elemIndex++)
		{
			IStampListElement sp = category.Get(elemIndex);
			
			float yPos = gridHeightStart + elemHeight * y;

			gridPosEnd = yPos + elemHeight;

			if (gridPosEnd < minY || yPos > maxY)
			{
				sp.Release();
			}
			else
			{
				if (!sp.IsViewExist)
					sp.Create(content);
				sp.SetPosition(gridElementOffset + (x * elemWidthInGridMode), yPos);
			}

			if (visibleList != null)
			{
				visibleList.Add(new ElementHeight()
				{
					elem = sp,
					y = yPos
				});
			}

			x++;

			if (x == elementsCountInLine)
			{
				x = 0;
				y++;
			}
		}

		// Returns the bottom of the last grid row, for example start + 98 for seven stamps. An
		// empty category returns gridHeightStart and adds no height.
		return gridPosEnd;
	}
}

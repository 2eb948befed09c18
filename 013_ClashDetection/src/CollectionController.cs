/*
 * Base for virtualized vertical lists in a scroll view, where only rows near the visible window
 * get views. Each LateUpdate while visible, a pending refresh flag makes Refresh call the subclass
 * RefreshNodes(minY, maxY) to lay out rows in that band, then release unused views. The flag is
 * set by FireRefreshRequest or by a throttled scroll check. Start must run first, since it sizes
 * the band and wires scrolling, keyboard navigation and resize events.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using aux;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(Selectable))]
public abstract class CollectionController : UIBehaviour
{
	[SerializeField]
	float minScrollSensitivity = 35;

	[Space]
	[SerializeField]
	protected int extraRowsCount = 2;
	[SerializeField]
	protected float updateInterval = 0.2f;

	/// <summary>
	/// Starts at -1, outside the 0..1 normalized range, so the first throttled check reports a
	/// change and forces an initial refresh.
	/// </summary>
	float lastUpdatePosition = -1;

	/// <summary>
	/// Replaced in Start by extraRowsCount * elemHeight, e.g. 2 * 48 = 96 pixels of rows kept
	/// beyond the viewport.
	/// </summary>
	float heightGap = 100;

	[Space]
	[SerializeField]
	protected float elemHeight = 48;

	[Header("Keyboard navigation")]
	[SerializeField]
	protected KeyCode upKey = KeyCode.UpArrow;

	[SerializeField]
	protected KeyCode downKey = KeyCode.DownArrow;

	[SerializeField]
	protected KeyCode centerKey = KeyCode.Space;

	[System.NonSerialized]
	protected RectTransform holder;

	readonly UINavigationController _navigationController = new UINavigationController();

	[System.NonSerialized]
	Selectable focusHandler;

	[Header("Scroll settings")]
	[SerializeField]
	MyScroll scrollView;

	[SerializeField]
	RectTransformChangeNotifier dimentionsChangeNotifier;

	float scrollCurrentTime;

	[Header("Node prefab settings")]
	[SerializeField]
	protected NodeViewBuilder nodeViewBuilder;

	[Header("Model settings")]
	[SerializeField]
	bool doesNeedRefresh;

	public UINavigationController NavigationController
	{
		get
		{
			return _navigationController;
		}
	}

	public bool IsVisible
	{
		get
		{
			return UIHelper.IsVisible(holder);
		}
	}

	protected abstract float RefreshNodes(float minY, float maxY);

	protected abstract int IndexOfElementThatWillBePlacedInTopNextRefresh { get; }
	protected abstract int IndexOfElementThatWillBePlacedInCenterNextRefresh { get; }
	protected abstract void ResetTopAndCenteredIndexes();
	public virtual void ResetController()
	{
		ResetCaches();

		ResetView();

		ReleaseNodes();
	}

	protected abstract void LateUpdateImpl();
	protected abstract void ReleaseNodes();
	protected abstract void ReleaseObsoleteNodes();
	protected abstract void ResetCaches();

	protected virtual void ResetView()
	{
		ResetTopAndCenteredIndexes();
	}

	protected void ResetScroll()
	{
		TopOffset = 0;
		ContentHolder.anchoredPosition = Vector2.zero;
		ContentHolder.sizeDelta = Vector2.zero;
	}

	public void ShowElement(int indx)
	{
		float scroll = CalculateScrollPosition(indx);
		TopOffset = scroll;

		FireRefreshRequest();
	}

	public void ShowElementWithDelay(int indx)
	{
		StartCoroutine(ShowElementCrt(indx));
	}

	IEnumerator ShowElementCrt(int indx)
	{
		yield return null;

		ShowElement(indx);
	}

	float CalculateScrollPosition(int indx)
	{
		return (indx * elemHeight);
	}

	/// <summary>
	/// Pulls the offset back when the content below it is shorter than the viewport: content 1000,
	/// offset 800 and viewport 400 leave 200 &lt; 400, so the offset becomes 600 and the content's
	/// end meets the viewport bottom.
	/// </summary>
	void NormilizeTopOffset()
	{
		if (ContentHolder.rect.height - TopOffset < Viewport.rect.height)
		{
			TopOffset = ContentHolder.rect.height - Viewport.rect.height;
		}

		FireRefreshRequest();
	}

	public float TopOffset
	{
		get
		{
			return UIHelper.TopOffset(scrollView, Viewport);
		}

		set
		{
			if (Mathf.Approximately(this.TopOffset, value))
			{
				return;
			}

			UIHelper.SetTopOffset(scrollView, Viewport, value);
		}
	}

	protected RectTransform ContentHolder
	{
		get
		{
			return scrollView.content;
		}
	}

	protected RectTransform Viewport
	{
		get
		{
			return scrollView.viewport;
		}
	}

	public float ViewHeight
	{
		get
		{
			return Viewport.rect.height;
		}
	}

	public event System.Action OnFocused;

	protected virtual void Refresh()
	{
		RefreshNodes();
		ReleaseObsoleteNodes();
	}

	protected virtual void RefreshNodes()
	{
		if (!doesNeedRefresh)
		{
			return;
		}

		doesNeedRefresh = false;

		// The top index wins over the center index; -1 from both means the current scroll position
		// is kept.
		int centerIndx = IndexOfElementThatWillBePlacedInTopNextRefresh != -1 ? IndexOfElementThatWillBePlacedInTopNextRefresh : IndexOfElementThatWillBePlacedInCenterNextRefresh;
		float scroll = centerIndx != -1 ? CalculateScrollPosition(centerIndx) : this.TopOffset;
		// With a 400-pixel view, heightGap 96 and center index 10 at height 48: scroll 480, minY
		// -16, maxY 976. Without an index and TopOffset 200: minY 104, maxY 696.
		float minExtraHeight = centerIndx != -1 ? (this.ViewHeight + this.heightGap) : this.heightGap;
		float minScrollHeight = this.ViewHeight + this.heightGap;
		float minY = scroll - minExtraHeight;
		float maxY = scroll + minScrollHeight;
		float newScrollHeight = RefreshNodes(minY, maxY);
		ContentHolder.sizeDelta = new Vector2(ContentHolder.sizeDelta.x, newScrollHeight);

		if (centerIndx != -1)
		{
			// A top index puts the row at the viewport top; a center index subtracts half the
			// view, 480 - 200 = 280. Both indices are then cleared, so the jump happens once.
			TopOffset = IndexOfElementThatWillBePlacedInTopNextRefresh != -1 ? scroll : scroll - (this.ViewHeight * 0.5f);
			ResetTopAndCenteredIndexes();
		}

		// When the new content is shorter than the wanted scroll, the offset is pinned to the last
		// viewport-height of content and another refresh is queued.
		if (ContentHolder.sizeDelta.y < scroll)
		{
			TopOffset = newScrollHeight - this.ViewHeight;
			FireRefreshRequest();
		}
	}

	/// <summary>
	/// The row top is the negated anchored y, since rows go downward from the content top. Returns
	/// true only when the whole row lies within [topEdge, bottomEdge]. Otherwise offset is the
	/// signed shift needed: negative above, positive below. Example: edges 100..400 and a row at y
	/// -50 give top 50 and offset -50.
	/// </summary>
	protected static bool IsViewInRenderedArea(RectTransform rect, float topEdge, float bottomEdge, out float offset)
	{
		offset = 0;
		if (rect == null)
		{
			return false;
		}

		float topBorder = -rect.anchoredPosition.y;
		float bottomBorder = topBorder + rect.sizeDelta.y;
		bool result = (topBorder >= topEdge && bottomBorder <= bottomEdge);
		if (!result)
		{
			if (topBorder < topEdge)
			{
				offset = topBorder - topEdge;
				return result;
			}

			if (bottomBorder > bottomEdge)
			{
				offset = bottomBorder - bottomEdge;
			}
		}

		return result;
	}

	protected virtual void PlaceViewInVisibleArea(NodeView nodeView, bool isForwardScrolling)
	{
		if (nodeView == null)
		{
			return;
		}

		float _nodeVisibilityOffsetDifference = 0;

		float topEdge = TopOffset + _nodeVisibilityOffsetDifference;
		float bottomEdge = TopOffset + ViewHeight - _nodeVisibilityOffsetDifference;
		RectTransform rt = nodeView.rect;
		float offset = 0;
		if (!IsViewInRenderedArea(rt, topEdge, bottomEdge, out offset))
		{
			TopOffset += offset;
		}
	}

	public void FireRefreshRequest()
	{
		doesNeedRefresh = true;
	}

	protected override void Awake()
	{
		focusHandler = GetComponent<Selectable>();
		NavigationController.logName = UnityHelpers.FullName(this);
		holder = this.transform as RectTransform;
	}

	protected override void Start()
	{
		this.heightGap = this.extraRowsCount * this.elemHeight;

		scrollView.scrollSensitivity = minScrollSensitivity;
		scrollView.act += FocusCollection;
		NavigationController.IsActiveExternal = IsFocused;
		NavigationController.OnKeyWasPressed += OnKeyPressedHandler;
		NavigationController.OnUpDownArrowPressed += OnUpDownArrowPressedHandler;
		dimentionsChangeNotifier.OnDimensionsChanged += NormilizeTopOffset;
	}

	protected virtual void LateUpdate()
	{
		if (!IsVisible)
		{
			return;
		}

		LateUpdateImpl();

		doesNeedRefresh |= (ScrollChangingDirectionEnum.None != WasScrollChanged(Time.deltaTime));
		if (doesNeedRefresh)
		{
			Refresh();
		}
	}

	protected enum ScrollChangingDirectionEnum
    {
		None,
		Up,
		Down
    }

	/// <summary>
	/// Samples at most once per updateInterval; between samples it reports None even if the user
	/// scrolled.
	/// </summary>
	ScrollChangingDirectionEnum WasScrollChanged(float delta)
	{
		scrollCurrentTime -= delta;
		if (scrollCurrentTime > 0)
		{
			return ScrollChangingDirectionEnum.None;
		}

		scrollCurrentTime = updateInterval;
		float newPosition = scrollView.verticalNormalizedPosition;
		float deltaPosition = lastUpdatePosition - newPosition;
		if (Mathf.Approximately(deltaPosition, 0))
		{
			return ScrollChangingDirectionEnum.None;
		}

		// Writes the clamped position back, cutting overscroll beyond 0..1, and keeps it for the
		// next comparison.
		scrollView.verticalNormalizedPosition = Mathf.Clamp01(newPosition);
		lastUpdatePosition = scrollView.verticalNormalizedPosition;
		var direction = scrollView.verticalScrollbar.direction;
		// Down only when the normalized position grew on a bottom-to-top scrollbar; every other
		// change is reported as Up.
		if (deltaPosition < 0 && direction == Scrollbar.Direction.BottomToTop)
		{
			return ScrollChangingDirectionEnum.Down;
		}

		return ScrollChangingDirectionEnum.Up;
	}

	public void FocusCollection()
	{
		FocusCollection(focusHandler);
	}

	protected void FocusCollection(Selectable focusHandler)
	{
		// Selection is skipped while the event system is already selecting, but OnFocused is still
		// raised.
		if (EventSystem.current != null && !EventSystem.current.alreadySelecting)
		{
			EventSystem.current.SetSelectedGameObject(focusHandler != null ? focusHandler.gameObject : null);
		}

		OnFocused?.Invoke();
	}

	protected virtual void OnKeyPressedHandler(input2.IReusableData inputData)
	{

	}

	protected virtual void OnUpDownArrowPressedHandler(bool isDown, input2.IReusableData inputData)
	{
	}

	protected virtual bool IsFocused()
	{
		// Serves as NavigationController.IsActiveExternal, so key handlers act only while the list
		// is shown and holds focus, and no input field was recently focused.
		return IsVisible && !UIHelper.IsSomeInputFieldFocusedLastTwoFrames && UIHelper.IsElementInChildrenFocused(this.holder);
	}

	public virtual void OnViewDidAppear()
	{
		FocusCollection();
	}
}

/*
 * Shows a vertical list of logic objects (T) in an iGUI scroll view, giving pooled views (W) only
 * to unfiltered elements within renderDistance of the visible area. The layout starts at bottom,
 * adds each unfiltered element's height, and puts spacing between them; GetElementUnderMouse,
 * GetElementRelativePositionToTheVisibleFrame and RefreshElementsVisibility each repeat this walk,
 * so they must stay in step. Update relays out every 0.2 s when the scroll has moved 10 or more
 * units, or at once when the list is dirty, and then applies any pending focus request. With
 * dragging enabled, DragStart picks the element under the mouse and spawns a floating panel. Drag
 * highlights the insertion gap and scrolls near the edges, and FinishDrag reports the source index
 * and insertion index.
 */
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;


public class ListViewBuilder<T, W> : MonoBehaviour, IGestureHandler
where T : class, IViewLogic<W>, IHasHeight
  where W : Component, IView
{
    public delegate void FinishDragEvent(int dragingElementIndex, int insertAt);

    /// <summary>
    /// Which auto-scroll band the drag pointer is in; MoveScrollIfNearEdge scrolls only for the two
    /// edge values.
    /// </summary>
    private enum MousePos
    {
        AT_SCROLL_TOP,
        AT_SCROLL_BOTTOM,
        OTHER
    }

    /// <summary>
    /// Result of GetElementRelativePositionToTheVisibleFrame; NOT_IN_VISIBLE_ELEMS covers filtered
    /// elements and elements not in the list.
    /// </summary>
    public enum PositionInScroll
    {
        ABOVE,
        PARTIALLY_VISIBLE_ABOVE,
        VISIBLE,
        PARTIALLY_VISIBLE_BELOW,
        BELOW,
        NOT_IN_VISIBLE_ELEMS
    }

    [SerializeField]
    private int startingPool = 10;
    [SerializeField]
		private iGUIElement container;
    [SerializeField]
    private iGUIScrollView scrollView;
    [SerializeField]
    private iGUIElement elementsContainer;
    /// <summary>
    /// Margin above and below the visible area inside which elements keep their views, so small
    /// scrolls do not respawn them.
    /// </summary>
    [SerializeField]
    private float renderDistance = 192.0f;
    [SerializeField]
    private W itemPrefab;
    /// <summary>
    /// Added after the last element when computing the scroll area height.
    /// </summary>
    [SerializeField]
    private int top;
    /// <summary>
    /// Y offset at which the first unfiltered element starts in every layout walk.
    /// </summary>
    [SerializeField]
    private int bottom;
    [SerializeField]
    private int spacing;

    [NonSerialized]
    private bool runtimeDragEnabled = true;
    /// <summary>
    /// After LinkList this is the caller's list object, not a copy, so the caller's edits show up
    /// on the next layout pass.
    /// </summary>
    private List<T> elements = new List<T>();
    private Transform elementsContainerTransform;
    /// <summary>
    /// Scroll y at the last layout pass; Update compares it with the current scroll to skip passes.
    /// </summary>
    private float lastUpdatePosition = -1;
    private const float checkScrollInterval = 0.2f;
    private float scrollCurrentTime = 0;
    private bool listIsDirty = false;
    private bool forceFocusOnTop = true;
    [NonSerialized]
		private bool poolCreated = false;
    private T elemToFocus = null;
    private float focusTime;

    [Header("Drag")]
    [SerializeField]
    private bool dragEnabled;
    [SerializeField]
		private iGUIElement fakeDragPrefab;
    [SerializeField]
    private GestureSystem dragGestureSystem;
    [SerializeField]
    private iGUIElement fakeDragContainer;
    /// <summary>
    /// Height of the bands at the top and bottom of the scroll rect that trigger auto-scroll during
    /// a drag.
    /// </summary>
    private int dragScrollAreaHeight = 24;
    [NonSerialized]
    private float startingScrollSpeed = 60;
    [NonSerialized]
    private float maxScrollSpeed = 400;
    [NonSerialized]
    private float increaseRate = 100;

    private ILegacyDragHoverable lastDragTopElem = null;
    private ILegacyDragHoverable lastDragBottomElem = null;
    /// <summary>
    /// Set by DragStart and passed as the first argument of OnDragFinished.
    /// </summary>
    private int draggingElementIndex = -1;
    private int lastHoverElementIndex = -1;

    private iGUIElement currentDraggablePanel;
    /// <summary>
    /// Captured at DragStart and reused for the whole drag, so hit tests use the rects as they were
    /// when the drag began.
    /// </summary>
    private Rect lastDragStartRect;
    private Rect lastFakeDragContainerRect;
    /// <summary>
    /// Receives the dragged index and the insertion index, or -1 as the target when the drop lands
    /// outside the scroll rect.
    /// </summary>
    public event FinishDragEvent OnDragFinished;
    private bool lastDragInsideScroll = false;
    private bool lastMouseOnTop = false;
    private float currentScrollSpeed;


    #region IGestureHandler methods
    public bool BlockMouseDown(Vector2 mouse)
    {
        return false; //true to block mousedown (there cant be 2 elements with the same gesture system).
    }
    public bool Click(Vector2 mouse)
    {
        return false; //no detects done - return always false
    }
    public bool DoubleClick(Vector2 mouse)
    {
        return false; //no detects done - return always false
    }
    public bool Press(Vector2 mouse)
    {
        return false; //no detects done - return always false
    }

    public bool Hover(Vector2 mouse)
    {
        return false; //no detects done - return always false
    }
    public bool Wheel(Vector2 center, float value)
    {
        return false; //no detects done - return always false
    }
    public bool ZoomGesture(Vector2 center, float value)
    {
        return false; //no detects done - return always false
    }
    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        // Only mouse drags start here, and only while the container is visible; finger and stylus
        // touches fall through.
        if (iGUIHelper.IsVisible(container) && !InputHelper.IsCurrentFingerTouch && !InputHelper.IsCurrentStylusTouch)
        {
            lastFakeDragContainerRect = fakeDragContainer.getAbsoluteRectNonScaled();
            lastDragStartRect = scrollView.getAbsoluteRectNonScaled();

            bool mouseOnTop;
            bool insideScrollRect;
            MousePos mousePosRelativeToScroll;

            // A press within 12 units of the right edge of the scroll rect does not count as being
            // over an element.
            draggingElementIndex = GetElementUnderMouse(mouseFrom, 12, out mouseOnTop, out insideScrollRect, out mousePosRelativeToScroll);
            if (draggingElementIndex >= 0 && (elements[draggingElementIndex] as ILegacyDragable).CanBeDraggedNow())
            {
                if (currentDraggablePanel != null)
                {
                    currentDraggablePanel.Recycle();
                }
                currentDraggablePanel = fakeDragPrefab.Spawn(fakeDragContainer.transform);
                fakeDragContainer.refreshRect();
                currentScrollSpeed = startingScrollSpeed;
                // Called at once so the floating panel and the highlights appear on the first
                // frame of the drag.
                Drag(mouseFrom, delta);
                return true;
            }
        }
        return false;
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        Vector2 mousePos = mouseFrom + delta;
        MousePos mousePosRelativeToScroll;

        // Stores the hover index, the half and the inside flag that FinishDrag turns into the
        // target index.
        lastHoverElementIndex = GetElementUnderMouse(mousePos, 0, out lastMouseOnTop, out lastDragInsideScroll, out mousePosRelativeToScroll);
        // Screen2Gui flips y, and subtracting the container origin positions the panel relative to
        // fakeDragContainer.
        currentDraggablePanel.setPosition(Screen2Gui(mousePos) - lastFakeDragContainerRect.position);
        MoveScrollIfNearEdge(mousePosRelativeToScroll);

        // Clears the old highlights before each frame, so at most one gap is highlighted.
        ClearDragHighlight();
        if(lastDragInsideScroll)
        {
            if (lastHoverElementIndex >= 0)
                HighlightElementsAroundIndex(lastHoverElementIndex, lastMouseOnTop);
            else
            {
                // Inside the scroll but over no element: highlight the bottom of the last visible
                // element, matching FinishDrag's target of elements.Count.
                int topIndx = FindPreviousVisible(elements.Count);
                if (topIndx >= 0)
                {
                    lastDragTopElem = elements[topIndx] as ILegacyDragHoverable;
                    if (lastDragTopElem != null)
                        lastDragTopElem.HighlightHoverOverBottom();
                }
            }
        }
    }

    private void MoveScrollIfNearEdge(MousePos mousePosRelativeToScroll)
    {
        if (mousePosRelativeToScroll != MousePos.OTHER)
        {
            bool down = (mousePosRelativeToScroll == MousePos.AT_SCROLL_BOTTOM);
            float scrollPos = scrollView.scrollPosition.y;
            int upDownMul = down ? 1 : -1;
            // Example: at 60 units per second and 60 frames per second the list moves 1 unit per
            // frame.
            scrollView.setVerticalScrollPosition(scrollPos + upDownMul * Time.deltaTime * currentScrollSpeed);
            // Example: after about 1 s in the band the speed reaches 160, and it caps at 400 after
            // about 3.4 s.
            currentScrollSpeed += increaseRate * Time.deltaTime;
            if (currentScrollSpeed > maxScrollSpeed)
                currentScrollSpeed = maxScrollSpeed;
        }
        else
        {
            // Leaving the edge bands resets the speed, so the next edge scroll starts slowly
            // again.
            currentScrollSpeed = startingScrollSpeed;
        }
    }

    public void FinishDrag()
    {
        currentDraggablePanel.Recycle();
        currentDraggablePanel = null;
        fakeDragContainer.refreshRect();
        ClearDragHighlight();

        if (OnDragFinished != null)
        {
            int target = -1;
            if (lastDragInsideScroll)
            {
                if (lastHoverElementIndex >= 0)
                {
                    target = lastHoverElementIndex;
                    // Example: a drop on the bottom half of element 3 gives target 4, meaning
                    // insert after it; the index refers to the list before the dragged element is
                    // removed.
                    if(!lastMouseOnTop)
                        target++;
                }
                else
                {
                    target = elements.Count;
                }
            }
            OnDragFinished(draggingElementIndex, target);
        }

    }
    #endregion

    private void HighlightElementsAroundIndex(int targetIndex, bool overTop)
    {
        if (targetIndex >= 0)
        {
            if (overTop)
            {
                // Top half: highlights the gap between the previous unfiltered element and the
                // target.
                int topIndx = FindPreviousVisible(targetIndex);
                if (topIndx >= 0)
                {
                    lastDragTopElem = elements[topIndx] as ILegacyDragHoverable;
                    if (lastDragTopElem != null)
                        lastDragTopElem.HighlightHoverOverBottom();
                }

                lastDragBottomElem = elements[targetIndex] as ILegacyDragHoverable;
                if (lastDragBottomElem != null)
                    lastDragBottomElem.HighlightHoverOverTop();
            }
            else
            {
                // Bottom half: highlights the gap between the hovered element and the next
                // unfiltered one.
                int bottomIndx = FindNextVisible(lastHoverElementIndex);
                if (bottomIndx >= 0)
                {
                    lastDragBottomElem = elements[bottomIndx] as ILegacyDragHoverable;
                    if (lastDragBottomElem != null)
                        lastDragBottomElem.HighlightHoverOverTop();
                }
                lastDragTopElem = elements[targetIndex] as ILegacyDragHoverable;
                if (lastDragTopElem != null)
                    lastDragTopElem.HighlightHoverOverBottom();
            }
        }
    }

    private void ClearDragHighlight()
    {
        if (lastDragTopElem != null)
        {
            lastDragTopElem.RemoveDragHighlight();
            lastDragTopElem = null;
        }
        if (lastDragBottomElem != null)
        {
            lastDragBottomElem.RemoveDragHighlight();
            lastDragBottomElem = null;
        }
    }

    /// <summary>
    /// Returns the nearest unfiltered index below indx, or -1; passing elements.Count starts the
    /// search at the last element.
    /// </summary>
    private int FindPreviousVisible(int indx)
    {
        while (indx > 0)
        {
            indx--;
            if (!elements[indx].isFiltered)
                return indx;
        }
        return -1;
    }

    /// <summary>
    /// Returns the nearest unfiltered index above indx, or -1 when none is left.
    /// </summary>
    private int FindNextVisible(int indx)
    {
        while (indx < elements.Count - 1)
        {
            indx++;
            if (!elements[indx].isFiltered)
                return indx;
        }
        return -1;
    }

    private int GetElementUnderMouse(Vector2 mouse, int deadBorderRight, out bool mouseOnTop, out bool insideScrollRect, out MousePos mousePosRelativeToScroll)
    {
        mouseOnTop = true;
        mousePosRelativeToScroll = MousePos.OTHER;
        // Converts the position into coordinates relative to the scroll rect captured at drag
        // start.
        Vector2 mousePosInPanel = Screen2Gui(mouse) - lastDragStartRect.position;
        insideScrollRect = mousePosInPanel.x > 0 && mousePosInPanel.x < lastDragStartRect.width - deadBorderRight && mousePosInPanel.y > 0 && mousePosInPanel.y < lastDragStartRect.height;
        if (insideScrollRect)
        {
            if (mousePosInPanel.y < dragScrollAreaHeight)
                mousePosRelativeToScroll = MousePos.AT_SCROLL_TOP;
            else if (mousePosInPanel.y > lastDragStartRect.height - dragScrollAreaHeight)
                mousePosRelativeToScroll = MousePos.AT_SCROLL_BOTTOM;

            // Adding the scroll offset puts y in content space, where the layout positions are
            // measured.
            float y = mousePosInPanel.y + scrollView.scrollPosition.y;
            float currentPosition = bottom;
            bool first = true;
            for (int elemIndx = 0; elemIndx < elements.Count; elemIndx++)
            {
                T elem = elements[elemIndx];

                if (elem.isFiltered)
                    continue;

                if (!first)
                    currentPosition += spacing;

                float elemYPos = currentPosition;
                float nextYPos = currentPosition + elem.height;

                // Each hit band reaches spacing beyond both ends of the element, so a point in a
                // gap matches the earlier element first. Example: spacing 4 and an element at
                // 10..40 match y from 6 to 44.
                if (y >= elemYPos - spacing && y <= nextYPos + spacing)
                {
                    // Example: for an element at 10..40 the midpoint is 25, so y = 20 counts as
                    // the top half.
                    mouseOnTop = y < ((elemYPos + nextYPos) / 2);
                    return elemIndx;
                }

                currentPosition = nextYPos;
                first = false;
            }

            // No element matched; the method returns -1 and the caller treats this as after the
            // last element.
            mouseOnTop = y > 0;
        }
        return -1;
    }


    public void ToggleDragEnabled(bool dragEnable)
    {
        runtimeDragEnabled = dragEnable;
    }

    private void Awake()
    {
        elementsContainerTransform = elementsContainer.transform;
        if(dragEnabled)
        {
            // Registers this builder as the only handler of its gesture system.
            dragGestureSystem.Refresh(new List<IGestureHandler>(new IGestureHandler[] { this }));
            // One floating panel is pooled, since DragStart recycles any existing panel before
            // spawning.
            fakeDragPrefab.CreatePool(1);
        }
    }

    /// <summary>
    /// Unlike ReLinkList, this neither recycles existing views nor marks the list dirty.
    /// </summary>
    public void LinkList(List<T> pElems)
    {
        elements = pElems;
        if (!poolCreated)
        {
            itemPrefab.gObject.CreatePool(startingPool);
            poolCreated = true;
        }
    }

    public void ReLinkList(List<T> pElems)
    {
        if (elements != pElems)
        {
            // Returns the old elements' views to the pool before switching lists.
            Clear();
            elements = pElems;
            if (!poolCreated)
            {
                itemPrefab.gObject.CreatePool(startingPool);
                poolCreated = true;
            }
        }
        // Marked dirty even when the list is unchanged, which forces a relayout on the next
        // Update.
        SetDirty();
    }

    public void SetDirty()
    {
        listIsDirty = true;
    }

    public void Clear()
    {
        foreach (T elem in elements)
        {
            RemoveView(elem);
        }
    }

    public void RemoveView(T elem)
    {
        if (elem.view != null)
        {
            W pView = elem.view;
            // The element drops its view before the object is recycled, since the pool may hand it
            // to another element.
            elem.ForgetView();
            pView.gObject.Recycle();
        }
    }

    private void CreateView(T marker)
    {
        if (marker.view == null)
        {
            GameObject gObj = itemPrefab.gObject.Spawn();
            // Parented under the elements container so that SetY places it in scroll content
            // space.
            gObj.transform.parent = elementsContainerTransform;
            W view = gObj.GetComponent<W>();
            // Clears handlers left over from the pooled object's previous owner.
            view.ResetEvents();
            marker.SetView(view);
        }
    }

    public void SetScrollsContainerPassive(bool passive)
    {
        iGUIHelper.SetScrollsContainerPassive(scrollView, passive);
    }

    private void RefreshDragGestureSystemActive()
    {
        if (dragEnabled && dragGestureSystem != null)
        {
            // The gesture system is active only when the container is enabled, the scroll view is
            // not passive, and the runtime toggle is on.
            bool isActive = container.enabled && !scrollView.passive && runtimeDragEnabled;
            if (dragGestureSystem.IsActive != isActive)
                dragGestureSystem.SetActive(isActive, false);
        }
    }

    private void Update()
    {
        // Runs before the enabled check so the gesture system is switched off while the container
        // is hidden.
        RefreshDragGestureSystemActive();

        if(!container.enabled)
        {
            return;
        }

        // Throttles layout checks to once per checkScrollInterval unless the list is dirty.
        scrollCurrentTime -= Time.deltaTime;
        if (scrollCurrentTime <= 0 || listIsDirty)
        {
            scrollCurrentTime = checkScrollInterval;
            // Example: if the last layout was at 100, a scroll to 105 is skipped and a scroll to
            // 112 triggers a pass.
            if (!listIsDirty &&  Math.Abs(lastUpdatePosition - scrollView.scrollPosition.y) < 10)
            {
                return;
            }
            lastUpdatePosition = scrollView.scrollPosition.y;
            RefreshElementsVisibility();
            listIsDirty = false;
        
            // Focus is applied after the layout pass, and it sets listIsDirty again so the next
            // Update lays out at the new scroll position.
            if (elemToFocus != null)
                UseFocusedElelment();
        }
    }

    public void FocusOnElem(T elem, float time = 0f, bool forceFocusOnTop = false, bool tryExecuteThisFrame = false)
    {
        elemToFocus = elem;
        listIsDirty = true;
        focusTime = time;
        this.forceFocusOnTop = forceFocusOnTop;
        // An immediate attempt happens only if the element already has a view; otherwise it waits
        // for Update.
        if(tryExecuteThisFrame && elem != null && elem.view != null)
            UseFocusedElelment();
    }

    public float GetScrollPosition()
    {
        return scrollView.scrollPosition.y;
    }

    public void SetScrollPosition(float y)
    {
        scrollView.scrollPosition = aux.TypeHelper.SetY(scrollView.scrollPosition, y);
    }

    public bool IsElemVisible(T element)
    {
        return GetElementRelativePositionToTheVisibleFrame(element) == PositionInScroll.VISIBLE;
    }

    public void CompensateFromElementMove(int indxFrom, int indxTo)
    {
        // No compensation is made while the first element is fully visible.
        if (elements.Count > 0 && GetElementRelativePositionToTheVisibleFrame(elements[0]) == PositionInScroll.VISIBLE)
        {
            return;
        }

        if (indxFrom >= 0 && indxFrom < elements.Count && indxTo >= 0 && indxTo < elements.Count)
        {
            PositionInScroll pFrom = GetElementRelativePositionToTheVisibleFrame(elements[indxFrom]);
            float height = elements[indxFrom].height;
            PositionInScroll pTo = GetElementRelativePositionToTheVisibleFrame(elements[indxTo]);

            //we decreace the scroll when an element above the visible area is selected because...
            float scrollPos = scrollView.scrollPosition.y;
            // Shifts the scroll by the moved element's height, up or down depending on where the
            // source and target sit relative to the view.
            if (pFrom == PositionInScroll.ABOVE || pFrom == PositionInScroll.PARTIALLY_VISIBLE_ABOVE || pTo == PositionInScroll.BELOW)
            {
                ScrollToVertical(scrollPos - height, 0);
            }
            //we increace the scroll when an element below the visible area is selected because...
            else if (pFrom == PositionInScroll.BELOW || pFrom == PositionInScroll.PARTIALLY_VISIBLE_BELOW || pTo == PositionInScroll.ABOVE)
            {
                ScrollToVertical(scrollPos + height, 0);
            }
        }
    }

    public float GetHeightForXElementsSameHeight(int elements, float elemHeight)
    {
        // Example: 3 elements of height 30 with top 5, bottom 5 and spacing 4 give 5 + 5 + 90 + 8
        // = 108.
        return top + bottom + elements * elemHeight + (elements - 1) * spacing;
    }

    public PositionInScroll GetElementRelativePositionToTheVisibleFrame(T elem)
    {
        float f_p;
        return GetElementRelativePositionToTheVisibleFrame(elem, out f_p);
    }

    //this methos is not so cheap, so use it wisely
    public PositionInScroll GetElementRelativePositionToTheVisibleFrame(T elem, out float topPos)
    {
        topPos = 0;
        // Filtered elements take no space in the layout, so they have no position.
        if (elem.isFiltered)
            return PositionInScroll.NOT_IN_VISIBLE_ELEMS;

        float scroll = scrollView.scrollPosition.y;
        float scrollBottom = scroll + scrollView.rect.height;
        float currentPosition = bottom;
        bool first = true;
        foreach (T e in elements)
        {
            if (!e.isFiltered)
            {
                if (!first)
                    currentPosition += spacing;

                float elemYPos = currentPosition;
                float nextYPos = currentPosition + e.height;

                // Matches by reference, so the first occurrence of the same object in the list
                // decides the result.
                if (object.ReferenceEquals(e, elem))
                {
                    topPos = elemYPos;
                    // The checks run in order: an element crossing the top edge is
                    // PARTIALLY_VISIBLE_ABOVE even if it also crosses the bottom. Example: scroll
                    // 100 and element 50..150 give PARTIALLY_VISIBLE_ABOVE.
                    if (nextYPos <= scroll)
                        return PositionInScroll.ABOVE;
                    else if (scroll > elemYPos && scroll < nextYPos)
                        return PositionInScroll.PARTIALLY_VISIBLE_ABOVE;
                    else if (scrollBottom > elemYPos && scrollBottom < nextYPos)
                        return PositionInScroll.PARTIALLY_VISIBLE_BELOW;
                    else if (elemYPos >= scrollBottom)
                        return PositionInScroll.BELOW;
                    else
                        return PositionInScroll.VISIBLE;
                }

                currentPosition = nextYPos;
                first = false;
            }
        }

        return PositionInScroll.NOT_IN_VISIBLE_ELEMS;
    }

    private void UseFocusedElelment()
    {
        if (elemToFocus != null)
        {
            float topPosition;
            PositionInScroll position = GetElementRelativePositionToTheVisibleFrame(elemToFocus, out topPosition);

            if (forceFocusOnTop)
            {
                // Forced focus puts the element's top at the top of the view even if it is already
                // visible.
                ScrollToVertical(topPosition, focusTime);
            }
            else
            {
                if (position == PositionInScroll.ABOVE || position == PositionInScroll.PARTIALLY_VISIBLE_ABOVE)
                {
                    ScrollToVertical(topPosition, focusTime);
                }
                else if (position == PositionInScroll.BELOW || position == PositionInScroll.PARTIALLY_VISIBLE_BELOW)
                {
                    Rect scrollRect = scrollView.getAbsoluteRectNonScaled();
                    // Aligns the element's bottom with the view's bottom. Example: top 500, height
                    // 40 and a view height of 300 scroll to 240.
                    ScrollToVertical(topPosition + elemToFocus.height - scrollRect.height, focusTime);
                }
            }
            listIsDirty = true;
            // The request is used up here, so a focus is applied once per FocusOnElem call.
            elemToFocus = null;
        }
    }

    private void ScrollToVertical(float y, float time)
    {
        // A time of zero or less jumps at once; a positive time animates over that duration.
        if (time <= 0)
            scrollView.scrollPosition = aux.TypeHelper.SetY(scrollView.scrollPosition, y);
        else
            scrollView.scrollToVertical(y, time);
    }


    private void RefreshElementsVisibility()
    {
        float scroll = scrollView.scrollPosition.y;
        //we calculate the render positions
        float minRender = (scroll - renderDistance);
        float maxRender = (scroll + scrollView.rect.height + renderDistance);

        float currentPosition = bottom;
        bool first = true;
        foreach (T elem in elements)
        {
            if (elem.isFiltered)
                RemoveView(elem);
            else
            {
                if (!first)
                    currentPosition += spacing;

                float elemYPos = currentPosition;
                float nextYPos = currentPosition + elem.height;

                // An element that only partly overlaps the render band still gets a view.
                if (nextYPos < minRender || elemYPos > maxRender)
                    RemoveView(elem);
                else
                {
                    CreateView(elem);
                    // Every pass sets the position of each element that keeps a view, because
                    // filtering or height changes shift the ones after it.
                    elem.view.SetY(currentPosition);
                }

                currentPosition = nextYPos;
                first = false;
            }
        }
        // The content height is the end of the last unfiltered element plus top.
        float finalAreaHeight = currentPosition + top;
        scrollView.areaHeight = finalAreaHeight;
        scrollView.refreshRect();
    }

    private Vector2 Screen2Gui(Vector3 mousePos)
    {
        // Flips y against the UI screen height, turning a bottom-origin position into a top-origin
        // GUI position.
        mousePos.y = aux.UnityHelpers.ui3ScreenHeight - mousePos.y;
        return mousePos;
    }
}

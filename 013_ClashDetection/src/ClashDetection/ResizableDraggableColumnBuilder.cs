/*
 * Handles the header row of a scrollable table: it resizes the main header and the scrollable
 * headers by their borders, and reorders the scrollable headers by dragging their bodies. Only
 * headers that overlap the visible scroll area get created, and the content width is set to the
 * total width of the enabled headers. A drag is recorded at start as a consumer, a gesture type
 * and a starting width. The move and finish handlers then act on that record, showing a ghost and
 * a drop line while a body is dragged, and moving the header in the holder on release. Watching
 * the viewport width and the horizontal scroll position keeps header layout, main header width and
 * the listening events in step.
 */
using UnityEngine;
using UnityEngine.UI;
using ClashDetection.ResultsPanel;
using aux;
using System;
using System.Collections.Generic;
using SelInspector;

namespace ClashDetection
{
    public class ResizableDraggableColumnBuilder : MonoBehaviour
    {

        /// <summary>
        /// Space kept to the right of the main header; its width may not grow past the container
        /// width minus this value.
        /// </summary>
        [SerializeField]
        float mainHeaderRightOffset = 100;

        [SerializeField]
        private ScrollRect Scroll;

        [SerializeField]
        DragColumnGhost dragColumnGhost;

        [SerializeField]
        private RectTransform dropTopLine, dropBotLine;

        [SerializeField]
        RectTransform columnContainerRT;

        IHeader mainHeader;
        IColumnHolder holder;

        IHeader lastDragConsumer;
        Vector2 lastDragStartPosition;
        eHeaderGestureConsumer lastConsumerType;
        float consumerWidthOnDragStart;
        DropLinePresenter dropLinePresenter;

        /// <summary>
        /// Insert position for a dragged header body, or -1 when the mouse is over no drop target.
        /// </summary>
        int lastDropHandlerIndex = -1;

        /// <summary>
        /// Total width of the enabled scrollable headers from the last layout, reused when only the
        /// viewport width changes.
        /// </summary>
        float additionalHeadersWidth;
        WidthChangeObserver additionalColumnsWidthChangeObs;

        public event Action OnMainHeaderWidthChanged;
        public event Action OnHeadersChangedOrder;
        public event Action OnAddHeadersContainerWidthChanged;

        /// <summary>
        /// Helpers are built here because they need the serialized scroll and drop line references.
        /// </summary>
        private void Awake()
        {
            dropLinePresenter = new DropLinePresenter(dropTopLine, dropBotLine);
            additionalColumnsWidthChangeObs = new WidthChangeObserver(Scroll.viewport);
            additionalColumnsWidthChangeObs.OnChanged += OnViewportChangedWidthHandler;
            scrollWhileDraggingHelper = new ScrollOnBorder(Scroll, Scroll.viewport, 0.1f, true, false, 40);
        }

        bool isActive;
        ScrollOnBorder scrollWhileDraggingHelper;
        float prevHorizontalScrollPos;
        /// <summary>
        /// Only while active, checks every frame for a viewport width change and redoes the header
        /// layout when the horizontal scroll position has moved.
        /// </summary>
        private void Update()
        {
            if (isActive)
            {
                additionalColumnsWidthChangeObs.Tick();
                var horzPos = Scroll.horizontalNormalizedPosition;
                if (!Mathf.Approximately(horzPos, prevHorizontalScrollPos))
                {
                    RefreshAdditionalHeadersView();
                    prevHorizontalScrollPos = horzPos;
                }
            }
        }


        public void SetIsActive(bool value)
        {
            isActive = value;
        }

        /// <summary>
        /// Must run before any hover, drag or layout call, since those read mainHeader and holder
        /// directly.
        /// </summary>
        public void LinkList(IHeader main, IColumnHolder holder)
        {
            mainHeader = main;
            this.holder = holder;
            RefreshAdditionalHeadersView();
        }

        /// <summary>
        /// The main header counts only for its border, so a hover over its body falls through to
        /// the scrollable headers.
        /// </summary>
        public eHeaderGestureConsumer GetHoverConsumer(Vector2 mousePos)
        {
            eHeaderGestureConsumer consumerType = eHeaderGestureConsumer.None;

            var mainHoverType = mainHeader.GetHoverHandler(mousePos);
            if (mainHoverType == eHeaderGestureConsumer.HeaderBorder)
                consumerType = eHeaderGestureConsumer.HeaderBorder;

            if (consumerType == eHeaderGestureConsumer.None)
                consumerType = GetAdditionalHeaderHoverConsumer(mousePos);
            
            return consumerType;
        }

        /// <summary>
        /// Scrollable headers are checked only while the mouse is inside the scroll viewport, and
        /// the first header that reports any part under the mouse decides the result.
        /// </summary>
        eHeaderGestureConsumer GetAdditionalHeaderHoverConsumer(Vector2 mousePos)
        {
            eHeaderGestureConsumer consumerType = eHeaderGestureConsumer.None;
            if (ConsumedByAddHeadersContainer(mousePos))
            {
                for (int i = 0; i < holder.Count; i++)
                {
                    consumerType = holder.Get(i).GetHoverHandler(mousePos);
                    if (consumerType != eHeaderGestureConsumer.None)
                        break;
                }
            }
            return consumerType;
        }

        /// <summary>
        /// The main header can start only a border resize. A scrollable header can start either a
        /// resize or, through its body, a reorder, which also shows a ghost as wide as the header.
        /// </summary>
        public bool ConsumeDragStart(Vector2 pos)
        {
            eHeaderGestureConsumer consumerType = eHeaderGestureConsumer.None;
            if (mainHeader.GetHoverHandler(pos) == eHeaderGestureConsumer.HeaderBorder)
            {
                consumerType = eHeaderGestureConsumer.HeaderBorder;
                StartDrag(mainHeader, consumerType, pos);
            }

            if(consumerType == eHeaderGestureConsumer.None && ConsumedByAddHeadersContainer(pos))
            {
                for (int i = 0; i < holder.Count; i++)
                {
                    IHeaderPresenter header = holder.Get(i);
                    consumerType = header.GetHoverHandler(pos);
                    if(consumerType != eHeaderGestureConsumer.None)
                    {
                        StartDrag(header, consumerType, pos);
                        if (consumerType == eHeaderGestureConsumer.HeaderBody)
                            EnableDragGhost(header.Width, pos);
                        break;
                    }
                }
            }

            // When a header takes the gesture, the ScrollRect is told its drag has ended so it
            // stops dragging the content at the same moment.
            if (consumerType != eHeaderGestureConsumer.None && Scroll != null)
            {
                var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
                Scroll.OnEndDrag(data);
            }

            return consumerType != eHeaderGestureConsumer.None;
        }


        /// <summary>
        /// Body drags of the main header are ignored, so only scrollable headers can be reordered.
        /// While a body is dragged, the scroll area may scroll near its edges.
        /// </summary>
        public void DragHandle(Vector2 pos)
        {
            if (lastDragConsumer != null)
            {
                if (lastConsumerType == eHeaderGestureConsumer.HeaderBorder)
                {
                    DragBorderHandler(pos);
                }
                else if (lastConsumerType == eHeaderGestureConsumer.HeaderBody)
                {
                    if (lastDragConsumer.IsMain == false)
                    {
                        DragBodyHandler(pos);
                        scrollWhileDraggingHelper.OnMouseHover(pos);
                    }
                }
            }
        }

        /// <summary>
        /// A reorder happens only for a body drag that ends over a drop target. The ghost and drop
        /// line are hidden whatever the gesture was.
        /// </summary>
        public void DragFinishHandle()
        {
            if(lastDragConsumer != null)
            {
                if (lastConsumerType == eHeaderGestureConsumer.HeaderBody)
                {
                    if (lastDropHandlerIndex >= 0)
                    {
                        var header = lastDragConsumer;
                        var curIndex = holder.GetIndex(header);
                        // The target index was counted with the dragged header still in the list,
                        // so removing it first shifts later slots left. Example: moving index 1 to
                        // slot 4 inserts at 3.
                        if (lastDropHandlerIndex > curIndex)
                            --lastDropHandlerIndex;
                        holder.ChangeHeaderPos(curIndex, lastDropHandlerIndex);
                        RefreshAdditionalHeadersView();
                        OnHeadersChangedOrder?.Invoke();
                    } 
                }
            }
            dropLinePresenter.SetIsActive(false);
            dragColumnGhost.SetIsActive(false);
            if (Scroll != null)
            {
                Scroll.enabled = true;
            }
        }

        /// <summary>
        /// Lays out the scrollable headers in list order and shows only those inside the visible
        /// range. That range runs from the absolute content offset to that offset plus the viewport
        /// width. Example: offset -250 and viewport 400 give 250 to 650.
        /// </summary>
        public void RefreshAdditionalHeadersView()
        {
            var from = Mathf.Abs(Scroll.content.anchoredPosition.x);
            var to = from + Scroll.viewport.rect.width;
            var offset = 0f;
            for (int i = 0; i < holder.Count; i++)
            {
                var presenter = holder.Get(i);
                // Disabled headers are released and add no width, so the headers after them close
                // the gap.
                if (presenter.IsEnabled)
                    offset = CheckHeader(presenter, offset, from, to);
                else
                    presenter.Release();
            }
            additionalHeadersWidth = offset;
            // Content is never narrower than the viewport, even when the headers' total width is
            // smaller.
            offset = Mathf.Max(offset, Scroll.viewport.rect.width);
            Scroll.content.sizeDelta = new Vector2(offset, Scroll.content.sizeDelta.y);
            OnAddHeadersContainerWidthChanged?.Invoke();
        }


        /// <summary>
        /// A header is released when it ends before minX or starts after maxX, and created under
        /// the scroll content otherwise. It is positioned either way and returns the x where the
        /// next header starts. Example: x 0, width 200, minX 250 gives a release and returns 200.
        /// </summary>
        float CheckHeader(IHeaderPresenter presenter, float x, float minX, float maxX)
        {
            if(x + presenter.Width < minX || x > maxX)
                presenter.Release();
            else
                presenter.Create(Scroll.content);
            presenter.SetPosition(x);
            return x + presenter.Width;
        }


        /// <summary>
        /// The main header's width goes through the container cap, while a scrollable header takes
        /// the raw width and the row is laid out again.
        /// </summary>
        void DragBorderHandler(Vector2 pos)
        {
            Vector2 dragDelta = pos - lastDragStartPosition;
            float width = consumerWidthOnDragStart + dragDelta.x;
            if(lastDragConsumer.IsMain)
            {
                RefreshMainHeaderWidth(width);
            }
            else
            {
                lastDragConsumer.SetWidth(width);
                RefreshAdditionalHeadersView();
            }
        }

        /// <summary>
        /// Over the main header's body the drop index becomes 0, meaning the front of the list.
        /// Inside the scroll viewport the index and drop line come from the scrollable headers.
        /// Anywhere else no target is set and the drop line is hidden.
        /// </summary>
        void DragBodyHandler(Vector2 pos)
        {
            lastDropHandlerIndex = -1;
            Vector2 screenPos = pos.AdoptUIToScreen();
            if(mainHeader.GetHoverHandler(pos) == eHeaderGestureConsumer.HeaderBody)
            {
                lastDropHandlerIndex = 0;
            }
            else if(ConsumedByAddHeadersContainer(pos))
            {
                float dropLinePos;
                FindDropHandlerAndDroplinePosition(screenPos, out lastDropHandlerIndex, out dropLinePos);
                dropLinePresenter.SetPosition(dropLinePos);
            }
            dragColumnGhost.SetPosition(screenPos);
            dropLinePresenter.SetIsActive(lastDropHandlerIndex >= 0);
        }

        /// <summary>
        /// Goes through the enabled headers, adding up widths until one reports a drop side. The
        /// left side means insert before that header and the right side means after it. The index
        /// is written to the lastDropHandlerIndex field, which is the variable passed as
        /// dropHandlerIndex in this class. Example: widths 100 and 150 with the right side of the
        /// second give index 2 and a line at 250.
        /// </summary>
        void FindDropHandlerAndDroplinePosition(Vector2 mouseScreenPos, out int dropHandlerIndex, out float dropLinePosition)
        {
            dropHandlerIndex = -1;
            dropLinePosition = 0;
            for (int i = 0; i < holder.Count; i++)
            {
                var header = holder.Get(i);
                if(header.IsEnabled)
                {
                    var side = header.GetDropSide(mouseScreenPos);
                    if (side != eHeaderDropSide.None)
                    {
                        lastDropHandlerIndex = side == eHeaderDropSide.Left ? i : i + 1;
                        if (side == eHeaderDropSide.Right)
                            dropLinePosition += header.Width;
                        break;
                    }
                    else
                        dropLinePosition += header.Width;
                }
            }
        }


        void StartDrag(IHeader consumer, eHeaderGestureConsumer target, Vector2 pos)
        {
            lastDragConsumer = consumer;
            lastDragStartPosition = pos;
            lastConsumerType = target;
            consumerWidthOnDragStart = consumer.Width;
        }

        /// <summary>
        /// Mouse positions arrive in UI space and are converted to screen space before the viewport
        /// hit test.
        /// </summary>
        bool ConsumedByAddHeadersContainer(Vector2 mousePos)
        {
            return RectTransformUtility.RectangleContainsScreenPoint(Scroll.viewport, mousePos.AdoptUIToScreen());
        }



        /// <summary>
        /// On a viewport width change, resizes the content from the saved header total, then
        /// applies the main header cap again against the new container size, then redoes the
        /// layout.
        /// </summary>
        void OnViewportChangedWidthHandler()
        {
            var width = Mathf.Max(additionalHeadersWidth, Scroll.viewport.rect.width);
            Scroll.content.sizeDelta = new Vector2(width, Scroll.content.sizeDelta.y);
            OnAddHeadersContainerWidthChanged?.Invoke();
            RefreshMainHeaderWidth(mainHeader.Width);
            RefreshAdditionalHeadersView();
        }


        void RefreshMainHeaderWidth(float width)
        {
            float maxWidth = columnContainerRT.rect.width - mainHeaderRightOffset;
            mainHeader.SetWidth(Mathf.Min(maxWidth, width));
            OnMainHeaderWidthChanged?.Invoke();
        }

        /// <summary>
        /// Ghost height covers the header container plus the viewport so the dragged column looks
        /// like it spans the whole table.
        /// </summary>
        void EnableDragGhost(float width, Vector2 pos)
        {
            dragColumnGhost.SetPosition(pos.AdoptUIToScreen());
            dragColumnGhost.SetIsActive(true);
            dragColumnGhost.SetSize(new Vector2(width, columnContainerRT.rect.height + Scroll.viewport.rect.height));
        }
    }

    /// <summary>
    /// Adapts a list of header presenters to the column holder interface. It keeps the caller's
    /// list, not a copy, so reordering here changes that list.
    /// </summary>
    public class ColumnsListHolder<T> : IColumnHolder where T : IHeaderPresenter
    {
        private List<T> headers;
        public int Count => headers.Count;

        public ColumnsListHolder(List<T> list)
        {
            this.headers = list;
        }

        public IHeaderPresenter Get(int i)
        {
            return headers[i];
        }

        /// <summary>
        /// Compares by reference and returns -1 when the header is not in the list.
        /// </summary>
        public int GetIndex(IHeader target)
        {
            for (int i = 0; i < headers.Count; i++)
                if (Get(i) == target)
                    return i;
            return -1;
        }

        /// <summary>
        /// Removes first and then inserts, so the to index is read against the list with the
        /// element already removed.
        /// </summary>
        public void ChangeHeaderPos(int from, int to)
        {
            var el = headers[from];
            headers.RemoveAt(from);
            headers.Insert(to, el);
        }

    }

}

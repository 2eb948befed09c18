/*
 * MonoBehaviour that drives a header row made of a fixed main header and a list of
 * presenter-backed additional headers, which a resizable, draggable column builder lays out. It
 * re-raises the main header's and the column builder's events as its own. Pointer input flows
 * through it: Press arms DragAndDropHelper depending on whether a header body or border was hit,
 * ConsumeDragStart starts the drag, DragHandle moves it, and PressUp ends it. The helper is ticked
 * every Update. LinkHeadersList must be called before RebuildHeaders so the column builder has the
 * presenter list.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using aux;
using Object = UnityEngine.Object;

namespace ClashDetection.ResultsPanel
{
    public class HeadersBuilder<T, T2> : MonoBehaviour, IDragHandler where T : HeaderPresenter<T2>
    {        
        public Header HeaderPrefab;
        public RectTransform HeadersParent;
        
        [SerializeField] private RectTransform AddHeadersContainerRT;        
        [SerializeField] private MainHeader MainHeader;
        [SerializeField] private ScrollRect headerScroll;
        [SerializeField] private ResizableDraggableColumnBuilder resizableColumnBuilder;
        
        public event Action OnSortByNameRequested;        
        public event Action OnHeadersChangedOrder;
        public event Action OnHeaderIsEnableChanged;
        public event Action OnMainHeaderWidthChanged;
        public event Action OnAddHeadersContainerWidthChanged;
        public event Action OnSelectAllVisibleRequest;
        public event Action OnUnselectAllVisibleRequest;

        public float MainHeaderWidth => MainHeader.Width;
        /// <summary>
        /// Reports the larger of the additional-headers container width and the headers parent
        /// width, so it is never smaller than either one.
        /// </summary>
        public float AddHeaderContentWidth => Mathf.Max(AddHeadersContainerRT.rect.width, HeadersParent.rect.width);

        /// <summary>
        /// Kept by reference from LinkHeadersList, not copied.
        /// </summary>
        private List<T> presenters;
        private DragAndDropHelper dragAndDropHelper;
        private bool isActive;
        
        protected virtual void Awake()
        {           
            MainHeader.OnSortClicked += () => OnSortByNameRequested?.Invoke();
            MainHeader.OnSelectAllVisibleRequest += () => OnSelectAllVisibleRequest?.Invoke();
            MainHeader.OnUnselectAllVisibleRequest += () => OnUnselectAllVisibleRequest?.Invoke();
            
            resizableColumnBuilder.OnAddHeadersContainerWidthChanged += () => OnAddHeadersContainerWidthChanged?.Invoke();
            resizableColumnBuilder.OnHeadersChangedOrder += () => OnHeadersChangedOrder?.Invoke();
            resizableColumnBuilder.OnMainHeaderWidthChanged += () => OnMainHeaderWidthChanged?.Invoke();
            
            // DragStartHandler and EndDragHandler are handed to the helper as callbacks, and both
            // delegate to the column builder.
            dragAndDropHelper = new DragAndDropHelper(DragStartHandler, EndDragHandler);            
        }

        private void Update()
        {
            dragAndDropHelper.Tick();
        }

        public void SetIsActive(bool value)
        {
            isActive = value;
            resizableColumnBuilder.SetIsActive(value);
        }

        public void SetMainSelectionToggleState(MainHeader.eToggleState state)
        {
            MainHeader.SetToggleState(state);
        }

        public void SetAddHeaderContentPosition(float x)
        {
            HeadersParent.anchoredPosition = new Vector2(x, HeadersParent.anchoredPosition.y);
        }

        public void LinkHeadersList(List<T> list)
        {
            this.presenters = list;            
            resizableColumnBuilder.LinkList(MainHeader, new ColumnsListHolder<T>(presenters));
        }

        public void RebuildHeaders()
        {                                    
            RefreshMainHeader();
            resizableColumnBuilder.RefreshAdditionalHeadersView();
        }

        protected void OnColumnIsEnabledStateChanged()
        {
            OnHeaderIsEnableChanged?.Invoke();
        }

        private void RefreshMainHeader()
        {
            // The main header width comes from HeadersBuilderHelper, not from the presenters.
            var calculatedWidth = HeadersBuilderHelper.MainHeaderWidth;
            MainHeader.SetWidth(calculatedWidth);
        }

        public bool Press(Vector2 pos)
        {
            // A body press arms the helper with false and a border press with true. The method
            // returns true when any header consumed the press.
            var result = GetHoverConsumer(pos);
            if (result == eHeaderGestureConsumer.HeaderBody)
            {
                dragAndDropHelper.OnPress(pos, false);
            }
            else if (result == eHeaderGestureConsumer.HeaderBorder)
            {
                dragAndDropHelper.OnPress(pos, true);
            }

            return result != eHeaderGestureConsumer.None;
        }

        public void PressUp()
        {
            dragAndDropHelper.OnPressUp();
        }

        public eHeaderGestureConsumer GetHoverConsumer(Vector2 mousePos)
        {
            return resizableColumnBuilder.GetHoverConsumer(mousePos);
        }
        
        public bool ConsumeDragStart(Vector2 pos)
        {
            var result = dragAndDropHelper.OnDragStart(pos);

            // Once a drag is under way, the header scroll rect gets a synthetic left-button
            // end-drag so it stops scrolling while the column moves.
            if (dragAndDropHelper.State == DragAndDropHelper.StateEnum.Dragging)
            {
                StopScrolling();
            }

            return result;           
        }

        private bool DragStartHandler(Vector2 pos)
        {
            return resizableColumnBuilder.ConsumeDragStart(pos);
        }

        public void DragHandle(Vector2 pos)
        {
            resizableColumnBuilder.DragHandle(pos);
        }

        public void DragFinishHandle()
        {

        }

        private void EndDragHandler()
        {
            resizableColumnBuilder.DragFinishHandle();
        }

        private void StopScrolling()
        {
            // The synthetic pointer event is built on EventSystem.current, so an event system must
            // exist.
            headerScroll.OnEndDrag(new PointerEventData(EventSystem.current)
            {
                button = PointerEventData.InputButton.Left
            });
        }
    }
}

/*
 * Lays out and drives the column headers of the selection inspector: a fixed main area and a
 * horizontally scrolling area for the remaining columns. The owner hands in the shared
 * ColumnPresenter list through LinkColumnsList. Pointer input then arrives through ConsumeHover,
 * ConsumeDragStart, ConsumeDrag and ConsumeDrop. A drag on a column's right border resizes that
 * column live. A drag on its body tracks an insertion index and, on drop, reports the move through
 * OnChangeHeaderPosition. Resizes are deferred through needToResize and run in Update only after
 * SetIsVisible(true).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ui6;
using aux;
using ralveto.db;
using UnityEngine.UI;
using input2;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace SelInspector
{
    /// <summary>
    /// Returned by the drag methods. It holds which part of a column the pointer acts on, the
    /// column width captured at a body drag start, and for body drags the x position of the current
    /// insertion point.
    /// </summary>
    public struct DragResult
    {
        public float Width;
        public float ColumnXPos;
        public HoverTarget TargetElement;

        public DragResult(HoverTarget target, float width)
        {
            Width = width;
            ColumnXPos = 0;
            TargetElement = target;
        }

    }

    public class ColumnBuilder : MonoBehaviour
    {
        /// <summary>
        /// It's static width of controll buttons column (checkbox and more)
        /// </summary>
        private const float BUTTON_COLUMNS_WIDTH = 90;

        [SerializeField] private UnityEngine.UI.LayoutElement myLayout;
        [SerializeField] private RectTransform addHeaderRT;

        public SelectionInspectorElementHeaderColumn pfColumn;
        public SelectionInspectorElementHeaderColumn mainColumn;
        [SerializeField] private SelectionInspectorElementRowMainColumn pfMainRow;
        [SerializeField] private SelectionInspectorElementAddRowContainer pfRow;
        [SerializeField] private SelectionInspectorElementBtnRemove pfRemoveBtn;
        [SerializeField] private Transform removeColumnParent;
        public MyScroll scrollRect;
        public MyScroll addScrollRect;
        /// <summary>
        /// Index of the column being dragged, or -1 when no drag is in progress. While it is
        /// negative, ConsumeDrag returns NONE and ConsumeDrop only resets.
        /// </summary>
        [HideInInspector] public int DraggedColumnIndex = -1;
        public Transform additionalHeadersParent;

        private bool needToResize = false;
        private bool rightBorderDragged;
        /// <summary>
        /// Insertion index from the last body drag, from 0 to columns.Count, where Count means
        /// after the last column. It stays -1 until GetIndexUnderMouse finds one.
        /// </summary>
        private int selectedColumnIndex;
        private List<ColumnPresenter> columns;
        /// <summary>
        /// Pointer x and column width are captured at border drag start, so each new width is
        /// computed from them rather than accumulated per event.
        /// </summary>
        private float startDragX, rightBorderWidthOnStartDrag;
        private WidthChangeObserver contentWidthObserver;
        private ScrollOnBorder scrollOnBorder;

        public IReadOnlyList<ColumnPresenter> Columns { get { return columns; } }

        public event Action OnWidthChanged;
        public event Action<int, int> OnChangeHeaderPosition;

        private bool IsActive;




        /// <summary>
        /// The observer calls ResizeAddArea when the add area's viewport width changes.
        /// ScrollOnBorder is driven from ConsumeDragBody while a header is dragged.
        /// </summary>
        private void Awake()
        {
            contentWidthObserver = new WidthChangeObserver(addScrollRect.viewport);
            contentWidthObserver.OnChanged += ResizeAddArea;

            scrollOnBorder = new ScrollOnBorder(addScrollRect, addHeaderRT, .05f, true, false, 40);
        }

        public void LinkColumnsList(List<ColumnPresenter> columns)
        {
            this.columns = columns;
        }

        public void RedrawColumns()
        {
            needToResize = true;
        }

        private void Update()
        {
            // While hidden nothing is resized; a pending needToResize stays set and runs on the
            // first visible frame.
            if (!IsActive) return;

            if (needToResize)
            {
                needToResize = false;
                ResizeContent();
            }

            contentWidthObserver.Tick();
        }

        public void ResizeContent()
        {
            ResizeMainArea();
            ResizeAddArea();
        }

        private void ResizeMainArea()
        {
            // The main area's width is the fixed button column plus the main header column, e.g.
            // 90 + 160 = 250.
            var columnWidth = BUTTON_COLUMNS_WIDTH + mainColumn.Width;
            myLayout.preferredWidth = columnWidth;
            OnWidthChanged?.Invoke();
        }

        private void ResizeAddArea()
        {
            // Sums widths read from widthDict through GetWidth, not the cached Width, for columns
            // from index 1 on. The content is kept at least as wide as the viewport: with a 500
            // viewport, columns of 200 and 150 give 500, while columns of 400 and 300 give 700.
            float totalColumnsWidth = 0;
            float currentViewportWidth = addScrollRect.viewport.rect.width;

            //WARNING:HANDMADE. First element of columns is MainColumn, so we start from 1
            for (int i = 1; i < columns.Count; i++)
            {
                totalColumnsWidth += columns[i].GetWidth();
            }

            var sizeDelta = addScrollRect.content.sizeDelta;
            sizeDelta.x = Mathf.Max(currentViewportWidth, totalColumnsWidth);
            // The normalized position is read before the content size changes. If the view was
            // scrolled fully right, it is set back to 1 so that it stays at the right end.
            var normalized = addScrollRect.horizontalNormalizedPosition;
            addScrollRect.content.sizeDelta = sizeDelta;
            if (normalized >= 1)
            {
                addScrollRect.horizontalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Tests columns in list order, checking each column's right border before its body, and
        /// the first match wins. So column i's border beats column i+1's body where the two
        /// overlap.
        /// </summary>
        public HoverTarget ConsumeHover(Vector2 mouse)
        {
            HoverTarget result = HoverTarget.NONE;
            var unityMouse = mouse.AdoptUIToScreen();
            foreach (var c in columns)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(c.RightBorderRT, unityMouse))
                {
                    result = HoverTarget.BORDER;
                    break;
                }
                else if (RectTransformUtility.RectangleContainsScreenPoint(c.RectTransform, unityMouse))
                {
                    result = HoverTarget.BODY;
                    break;
                }
            }
            return result;
        }

        public DragResult ConsumeDragStart(Vector2 mousePos, Vector2 delta)
        {
            // Both indices are reset first. A press outside all columns leaves DraggedColumnIndex
            // at -1, so the rest of the gesture is ignored. selectedColumnIndex stays -1 until a
            // body drag moves, so a press and release without movement sends no reorder.
            DragResult result = new DragResult(HoverTarget.NONE, 0);
            DraggedColumnIndex = -1;
            selectedColumnIndex = -1;

            var unityMouse = mousePos.AdoptUIToScreen();
            int i = 0;
            foreach (var c in columns)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(c.RightBorderRT, unityMouse))
                {
                    result.TargetElement = HoverTarget.BORDER;
                    DraggedColumnIndex = i;
                    startDragX = mousePos.x;
                    rightBorderWidthOnStartDrag = c.Width;
                    rightBorderDragged = true;
                    break;
                }
                else if (RectTransformUtility.RectangleContainsScreenPoint(c.RectTransform, unityMouse))
                {
                    result.TargetElement = HoverTarget.BODY;
                    DraggedColumnIndex = i;
                    result.Width = c.Width;
                    rightBorderDragged = false;
                    break;
                }
                i++;
            }
            return result;
        }

        public DragResult ConsumeDrag(Vector2 mousePos, Vector2 delta)
        {
            DragResult result = new DragResult(HoverTarget.NONE, 0);
            if (DraggedColumnIndex >= 0)
            {
                if (rightBorderDragged)
                {
                    ConsumeDragBorder(mousePos);
                    result.TargetElement = HoverTarget.BORDER;
                }
                else
                {
                    result = ConsumeDragBody(mousePos);
                }
            }
            return result;
        }

        private void ConsumeDragBorder(Vector2 mousePos)
        {
            if (DraggedColumnIndex >= 0)
            {
                // Width follows the total pointer offset since drag start, floored at MinWidth.
                // Example: with start width 120 at x 300, a pointer at 350 gives 170, while a
                // pointer at 220 gives 40, raised to 70.
                float delta = mousePos.x - startDragX;
                float newWidth = rightBorderWidthOnStartDrag + delta;
                newWidth = Mathf.Max(columns[DraggedColumnIndex].MinWidth, newWidth);
                columns[DraggedColumnIndex].SetWidth(newWidth);
                needToResize = true;
            }
        }


        /// <summary>
        /// Turns the pointer position into an insertion index and an x position. If
        /// GetIndexUnderMouse returns -1, NONE is returned and the previous selectedColumnIndex is
        /// kept.
        /// </summary>
        private DragResult ConsumeDragBody(Vector2 mousePos)
        {
            DragResult result = new DragResult(HoverTarget.NONE, 0);
            int index = GetIndexUnderMouse(mousePos);
            if (index >= 0)
            {
                selectedColumnIndex = index;

                //if mouse close to right border - need to move content right
                scrollOnBorder.OnMouseHover(mousePos);

                // For an index inside the list, the position is the column's transform x minus
                // half its width scaled by ui3Scale. For index Count, it is the last column's x
                // plus half its scaled width.
                float columnPosition = 0;
                if (index <= columns.Count - 1)
                {
                    columnPosition = columns[index].View.transform.position.x - ((columns[index].Width / 2f) * UnityHelpers.ui3Scale);
                }
                else if (index >= columns.Count)
                {
                    columnPosition = columns[columns.Count - 1].View.transform.position.x + ((columns[columns.Count - 1].Width / 2f) * UnityHelpers.ui3Scale);
                }
                index = Mathf.Clamp(index, 0, columns.Count - 1);
                result.ColumnXPos = columnPosition;
                result.TargetElement = HoverTarget.BODY;
            }
            return result;
        }

        /// <summary>
        /// A border drop only schedules a resize. A body drop reports (dragged index, insertion
        /// index) to listeners, who do the reordering. Drag state is reset and false is returned in
        /// every case.
        /// </summary>
        public bool ConsumeDrop(Vector2 mouse)
        {
            if (DraggedColumnIndex >= 0)
            {
                if (rightBorderDragged)
                {
                    needToResize = true;
                }
                else
                {
                    int targetIndex = selectedColumnIndex;
                    if (targetIndex >= 0)
                    {
                        OnChangeHeaderPosition?.Invoke(DraggedColumnIndex, targetIndex);
                    }
                    Statistics.AddStat(StatActionType.userChangesInspectorColumnPosition);
                }
            }
            DraggedColumnIndex = -1;
            return false;
        }

        /// <summary>
        /// Returns an insertion index from 0 to columns.Count, or -1 when there are no columns or
        /// no column takes the pointer. Left of the first column's x gives 0, and right of the last
        /// gives Count. Otherwise the column under the pointer is found, and the index moves up by
        /// one if the pointer is right of its x. Example: with three columns and the pointer right
        /// of column 1's x, the result is 2.
        /// </summary>
        private int GetIndexUnderMouse(Vector2 mousePos)
        {
            int index = -1;
            var unityMouse = mousePos.AdoptUIToScreen();
            if (columns.Count > 0)
            {
                if (columns[0].View.transform.position.x > unityMouse.x)
                {
                    index = 0;
                }
                else if (columns[columns.Count - 1].View.transform.position.x < unityMouse.x)
                {
                    index = columns.Count;
                }
                else
                {
                    for (int i = 0; i < columns.Count; i++)
                    {
                        if (columns[i].IsConsumeMouseByDrag(unityMouse))
                        {
                            index = i;
                            break;
                        }
                    }
                    if (index >= 0 && unityMouse.x > columns[index].View.transform.position.x)
                    {
                        index++;
                    }
                }
            }
            return index;
        }

        public SelectionInspectorElementRowMainColumn SpawnMainColumn()
        {
            return pfMainRow.Spawn(scrollRect.content);
        }

        public SelectionInspectorElementAddRowContainer SpawnAddColumn()
        {
            return pfRow.Spawn(addScrollRect.content);
        }

        public SelectionInspectorElementBtnRemove SpawnRemoveBtn()
        {
            return pfRemoveBtn.Spawn(removeColumnParent);
        }

        /// <summary>
        /// Only gates Update; the hover and drag methods respond whether the area is visible or
        /// not.
        /// </summary>
        public void SetIsVisible(bool value)
        {
            IsActive = value;
        }
    }
}

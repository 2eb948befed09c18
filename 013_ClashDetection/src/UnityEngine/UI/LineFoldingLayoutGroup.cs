/*
 * Lays out child RectTransforms left to right and wraps them onto a new row when the next child's
 * preferred width no longer fits the width left in the current row. The horizontal input pass
 * builds the row list and reports the widest row's sizes. The vertical input pass sizes each row
 * from its tallest child and reports the stacked total. Each set pass then places children from
 * those rows and heights, so it relies on the input pass that runs before it in Unity's layout
 * rebuild order. Changes in row count are announced through OnRawCountWasChanged.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Axis = UnityEngine.RectTransform.Axis;

namespace UnityEngine.UI
{
    [ExecuteInEditMode]
    [AddComponentMenu("Layout/LineFolding Layout Group", 160)]
    public sealed class LineFoldingLayoutGroup : LayoutGroup
    {
        
        /// <summary>
        /// Rebuilt on each horizontal input pass; not serialized, so it is empty until the first
        /// layout rebuild.
        /// </summary>
        [NonSerialized]
        private List<Row> rows = new List<Row>();
        
        [SerializeField]
        private Vector2 m_Spacing = Vector2.zero;
        /// <summary>
        /// Last row count announced through OnRawCountWasChanged; the setter fires the callback
        /// only when the new value differs from it.
        /// </summary>
        private int _rowCount;
        public Vector2 spacing { get { return m_Spacing; } set { SetProperty(ref m_Spacing, value); } }
        
        public int RowCount
        {
            get => rows.Count;
            private set
            {
                if( _rowCount == value )
                    return;
                
                _rowCount = value;
                if( OnRawCountWasChanged != null )
                    OnRawCountWasChanged();
            }
        }

        public Action OnRawCountWasChanged;
        /// <summary>
        /// One wrapped line of children, holding their summed horizontal sizes, their vertical
        /// maximums and the width still free.
        /// </summary>
        class Row
        {
            public float Spacing { get; private set; }
            public RectOffset Padding { get; private set; }
            public Vector2 MinSize;
            public Vector2 PreferredSize;
            public Vector2 FlexibleSize;
            private Vector2 _size = Vector2.zero;

            public Vector2 Size => _size;

            public float Width
            {
                get => _size.x;

                set
                {
                    var delta      = _size.x - value;
                    _size.x = value;
                    // delta is the old width minus the new one, so narrowing the row by 10 raises
                    // FreeSpace by 10, clamped between 0 and the new width.
                    FreeSpace = Mathf.Clamp(FreeSpace + delta, 0, Width);
                }
            }
            public float Height
            {
                get => _size.y;

                set
                {
                    _size.y = value;
                }
            }

            public float FreeSpace { get; private set; }
            public List<RectTransform> Items { get; private set; }
            
            public void Add(RectTransform item)
            {
                Items.Add(item);
                var spacing = Items.Count > 1 ? Spacing : 0;
                
                // Each item after the first also consumes one spacing; the result is clamped at 0,
                // so an oversized item leaves no free space rather than a negative amount.
                FreeSpace = Mathf.Clamp(FreeSpace - LayoutUtility.GetPreferredSize(item,0) - spacing, 0, Width);
            }
            public int Index { get; private set; }

            public Row(int index, Vector2 size, float spacing, RectOffset padding)
            {
                Items = new List<RectTransform>();
                Index = index;
                _size = size;
                Spacing = spacing;
                Padding = padding;
                FreeSpace = Width - padding.horizontal;
                
                MinSize.x      = padding.horizontal;
                PreferredSize.x = padding.horizontal;
                FlexibleSize.x = 0;
            }
            public float GetItemFlexibleMultiplier(int axis)
            {
                // Extra space per unit of flexible size: with Size 300, PreferredSize 200 and
                // FlexibleSize 2, an item with flexible 1 grows by 50; returns 0 when there is no
                // extra space or nothing is flexible.
                if ( !(Size[axis] > PreferredSize[axis] && FlexibleSize[axis] > 0) )
                    return 0;
                
                return (Size[axis] - PreferredSize[axis]) / FlexibleSize[axis];
            }
        }

        /// <summary>
        /// Distributes children into rows in order and reports the horizontal min, preferred and
        /// flexible sizes as maximums over all rows. Example: width 200, horizontal padding 20 and
        /// spacing 10 leave 180 free; a first child of preferred 100 leaves 80, and a second of
        /// preferred 80 needs 80 + 10 = 90, so it starts row 1.
        /// </summary>
        private void RearrangeElements()
        {
            var x = padding.horizontal;
            rows.Clear();

            if (rectChildren.Count == 0)
            {
                SetLayoutInputForAxis(x, x, x, (int) Axis.Horizontal);
                RowCount = 0;
                return;
            }
            
            float minHorizontal   = x;
            float prefHorizontal  = x;
            float flexHorizontal  = 0;
            
            
            var rowIndex = 0;
            var row      = new Row(rowIndex, rectTransform.rect.size, spacing.x, padding);
            rows.Add(row);

            foreach (RectTransform child in rectChildren)
            {
                var minSize  = LayoutUtility.GetMinSize(child,(int)Axis.Horizontal);
                var prefSize = LayoutUtility.GetPreferredSize(child,(int)Axis.Horizontal);
                var flexSize = LayoutUtility.GetFlexibleSize(child,(int)Axis.Horizontal);

                // The first item of a row never wraps, so a child wider than the group still gets
                // a row of its own.
                if( row.Items.Count != 0 )
                {
                    if( row.FreeSpace < (prefSize + spacing[0]) )
                    {
                        minHorizontal  = Mathf.Max(row.MinSize[0], minHorizontal);
                        prefHorizontal = Mathf.Max(row.PreferredSize[0], prefHorizontal);
                        flexHorizontal = Mathf.Max(row.FlexibleSize[0], flexHorizontal);
                        
                        row            = new Row(++rowIndex, rectTransform.rect.size, spacing[0], padding);
                        
                        rows.Add(row);
                    }
                }


                var itemSpacing = row.Items.Count == 0 ? 0 : spacing[0] ;
                row.MinSize[0]       += minSize + itemSpacing;
                row.PreferredSize[0] += prefSize + itemSpacing;
                row.FlexibleSize[0]  += flexSize;
                
                row.Add(child);
            }

            // для последней строки
            minHorizontal  = Mathf.Max(row.MinSize[0],    minHorizontal);
            // The preferred width is also raised to at least the min width.
            prefHorizontal = Mathf.Max(minHorizontal, Mathf.Max(row.PreferredSize[0],    prefHorizontal));
            flexHorizontal = Mathf.Max(row.FlexibleSize[0],    flexHorizontal);

            RowCount = rows.Count;
            SetLayoutInputForAxis(minHorizontal , 
                                  prefHorizontal , 
                                  flexHorizontal , 
                                  (int) Axis.Horizontal);
        }
        
        /// <summary>
        /// Takes each row's vertical sizes as the maximum over its children, fixes the row height
        /// at its preferred height, and reports the sum of the rows plus vertical spacing and
        /// padding.
        /// </summary>
        private void RearrangeRows()
        {
            // Relies on the rows built by the horizontal pass; with no rows it reports zero size.
            if (rows.Count == 0)
            {
                SetLayoutInputForAxis(0, 0, 0, (int) Axis.Vertical);
                return;
            }
            
            float minOccupiedSpace  = padding.vertical;
            float prefOccupiedSpace = minOccupiedSpace;
            float flexOccupiedSpace = 0;
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];
                
                foreach (RectTransform item in row.Items)
                {
                    var min  = LayoutUtility.GetMinSize(item        , (int)Axis.Vertical);
                    var pref = LayoutUtility.GetPreferredSize(item  , (int)Axis.Vertical);
                    var flex = LayoutUtility.GetFlexibleSize(item   , (int)Axis.Vertical);

                    row.MinSize[1]       = Mathf.Max(min,  row.MinSize[1]);
                    row.PreferredSize[1] = Mathf.Max(pref, row.PreferredSize[1]);
                    row.FlexibleSize[1]  = Mathf.Max(flex, row.FlexibleSize[1]);
                }
                                    
                row.Height = row.PreferredSize[1];
                float sp   = rowIndex > 0 ? spacing[1] : 0;
                minOccupiedSpace  += row.MinSize[1] + sp;
                prefOccupiedSpace += row.PreferredSize[1] + sp;
                flexOccupiedSpace += row.FlexibleSize[1];
            }

            SetLayoutInputForAxis(minOccupiedSpace, prefOccupiedSpace, flexOccupiedSpace, (int)Axis.Vertical);
        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Going through the RowCount setter notifies listeners if the stored count was not
            // already 0.
            rows.Clear();
            RowCount = rows.Count;
        }

        public override void CalculateLayoutInputHorizontal()
        {
            // The base call collects the active layout children into rectChildren, which
            // RearrangeElements reads.
            base.CalculateLayoutInputHorizontal();
            RearrangeElements();
        }

        public override void CalculateLayoutInputVertical()
        {
            RearrangeRows();
        }

        public override void SetLayoutHorizontal()
        {
            SetElementsHorizontal();
        }

        public override void SetLayoutVertical()
        {
            SetElementsVertical();
        }

        /// <summary>
        /// Places each row's children from the same start offset, advancing by each width plus
        /// horizontal spacing, so every row begins at the position GetPos gives.
        /// </summary>
        private void SetElementsHorizontal()
        {
            var size   = rectTransform.rect.size;
            
            float pos  = GetPos(0);
            float lerp = GetMinMaxLerp(0);
            var   max  = size[0] - padding.horizontal;
            
            foreach (var row in rows)
            {
                var x                  = pos;
                var itemFlexMultiplier = row.GetItemFlexibleMultiplier(0);
                foreach (RectTransform item in row.Items)
                {
                    var min  = LayoutUtility.GetMinSize(item, (int) Axis.Horizontal);
                    var pref = LayoutUtility.GetPreferredSize(item, (int) Axis.Horizontal);
                    var flex = LayoutUtility.GetFlexibleSize(item, (int) Axis.Horizontal);

                    // GetMinMaxLerp returns 1, so the base width is the preferred width; flexible
                    // growth from the row's own factor is added, and the result is capped at the
                    // inner width.
                    var itemWidth = Mathf.Lerp(min, pref, lerp);
                    itemWidth += flex * itemFlexMultiplier;
                    itemWidth = Mathf.Min(itemWidth, max);

                    SetChildAlongAxis(item, (int) Axis.Horizontal, x, itemWidth);
                    x += itemWidth + spacing[(int) Axis.Horizontal];
                }
            }
        }

        /// <summary>
        /// Stacks rows downward, advancing by each row's stored height plus vertical spacing; every
        /// item in a row starts at the row's top.
        /// </summary>
        private void SetElementsVertical()
        {
            var size = rectTransform.rect.size;

            float pos  = GetPos(1);
            float lerp = GetMinMaxLerp(1);
            // Unlike the horizontal pass, vertical growth uses one factor for the whole group,
            // taken from its total preferred and flexible heights.
            float itemFlexMultiplier = GetItemFlexibleMultiplier(1);

            foreach ( var row in rows)
            {
                foreach (RectTransform item in row.Items)
                {
                    var min  = LayoutUtility.GetMinSize(item, (int) Axis.Vertical);
                    var pref = LayoutUtility.GetPreferredSize(item, (int) Axis.Vertical);
                    var flex = LayoutUtility.GetFlexibleSize(item, (int) Axis.Vertical);

                    var itemHeight = Mathf.Lerp(min, pref, lerp);
                    itemHeight += flex * itemFlexMultiplier;
                    itemHeight =  Mathf.Min(itemHeight, size[1]);

                    SetChildAlongAxis(item, (int) Axis.Vertical, pos, itemHeight);
                }

                pos += row.Height + spacing[(int) Axis.Vertical];
            }
        }

        /// <summary>
        /// Returns the left or top padding, or, when nothing is flexible and the content is smaller
        /// than the rect, the offset that child alignment gives for the content size without
        /// padding.
        /// </summary>
        private float GetPos(int axis)
        {
            var size  = rectTransform.rect.size[axis];
            float min = axis == (int) Axis.Horizontal ? padding.left : padding.top;
            
            if ( GetTotalFlexibleSize(axis) == 0 && GetTotalPreferredSize(axis) < size)
                min = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));

            return min;
        }
        private float GetMinMaxLerp(int axis)
        {
            return 1;
        }

        /// <summary>
        /// Group-wide extra space per unit of flexible size, like Row.GetItemFlexibleMultiplier but
        /// using the totals set by SetLayoutInputForAxis; 0 when the rect is not larger than the
        /// preferred size or nothing is flexible.
        /// </summary>
        private float GetItemFlexibleMultiplier(int axis)
        {
            var size       = rectTransform.rect.size[axis];
            var flexFactor = 0f;
            if ( size > GetTotalPreferredSize(axis) && GetTotalFlexibleSize(axis) > 0)
                flexFactor = ( size - GetTotalPreferredSize(axis)) / GetTotalFlexibleSize(axis);

            return flexFactor;
        }
    }
}

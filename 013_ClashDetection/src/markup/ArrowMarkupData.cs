/*
 * Holds a two-point arrow markup and serves it to three consumers: a vim marker record through
 * Convert2Vim, the vector renderer through UpdateRenderData, and hit testing and bounds.
 * SetPosition replaces the whole Edge and raises the inherited renderShapeChanged flag. Arrow
 * size, arrowhead types, line threshold and stroke come from inherited state and are read at
 * conversion time.
 */
using UnityEngine;
using System.Collections.Generic;
using aux;
using System.Linq;

namespace markup
{
    public class ArrowMarkupData : SingleShapeData
    {
        public Edge position { get; private set; }

        /// <summary>
        /// Both endpoints sit at the origin, so the dummy is a zero-length edge and its bounds
        /// collapse to a single point.
        /// </summary>
        public static ArrowMarkupData CreateDummy()
        {
            return new ArrowMarkupData(Vector2.zero, Vector2.zero);
        }

        public ArrowMarkupData(Vector2 start, Vector2 end, RawVimMarkupData vimMarkup = null) 
            : base(vimMarkup)
        {
            // Goes through SetPosition, so every new instance starts with renderShapeChanged set.
            SetPosition(start, end);
        }

        public void SetPosition(Vector2 start, Vector2 end)
        {
            position = new Edge(start, end);
            // Set on every move, including a move to the same points.
            renderShapeChanged = true;
        }  

        protected override vim.Marker.Markup Convert2Vim()
        {
            var vm = new vim.Marker.MarkupArrow(
                position.p1.ToMrkrV2(),
                position.p2.ToMrkrV2(),
                arrowSize,
                (int)GetArrowStart(),
                (int)GetArrowEnd()
            );
            vim.Marker.MarkupStroke ms = GetVimStroke();
            // An arrow carries only a stroke and its arrow record, so fill, rect, text and impacts
            // are passed as null.
            vim.Marker.MarkupFill mf = null;
            vim.Marker.MarkupRect mr = null;
            vim.Marker.MarkupText mt = null;
            List<vim.Marker.Vector2> impacts = null;

            vim.Marker.Markup node = new vim.Marker.Markup(vim.Marker.MarkupType.Arrow, mr, mf, ms, mt, vm, impacts, false);

            return node;
        }

        protected override bool IsClickedInternal(Vector2 pos)
        {
            // Hit testing uses only the segment between the two endpoints, with the inherited
            // lineThreshold as tolerance.
            return MarkupHelper.Math2d.IsPointNearLine(position, pos, lineThreshold);
        }

        public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
        {
            // The renderer gets a plain line type, and the arrowheads travel separately in
            // arrowSize, startType and endType.
            data.markupType = VectorDocumentProcessor.EMarkupType.Line;
            data.startX = position.p1.x;
            data.startY = position.p1.y;
            data.endX = position.p2.x;
            data.endY = position.p2.y;

            FillStrokeData(ref data);

            data.arrowSize = arrowSize;
            data.startType = (int)GetArrowStart();
            data.endType = (int)GetArrowEnd();

            // Arrows have no fill, so the fill color is zeroed.
            data.fillColor = 0;
        }

        private ArrowheadTypeEnum GetArrowStart()
        {
            return eArrowStart;
        }

        private ArrowheadTypeEnum GetArrowEnd()
        {
            return eArrowEnd;
        }

        public override Rect GetBounds()
        {
            // The box is built from the two endpoints alone, so arrowheads and stroke width do not
            // enlarge it.
            return MarkupHelper.Math2d.CalculateAABB(new List<Vector2> { position.p1, position.p2 }.ToArray());
        }
    }
}

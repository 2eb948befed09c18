/*
 * Turns a text box and an arrow into one callout markup. The callout is a rectangle around a
 * center, with a leader that runs from the middle of one of the box's edges to a joint point, and
 * an arrow that runs from the joint to an end point. SetPosition is where all geometry changes end
 * up: it rebuilds the corner polygon and picks the edge nearest the joint, and the render,
 * hit-test and bounds code all read from that. SetPositionByArrowheadAndRectCenter and
 * RefreshWithTextExtents work out a joint and size first and then pass them to SetPosition. Every
 * change to shape or border sets renderShapeChanged so the owner redraws.
 */
namespace markup
{
    using aux;
    using JsonFx.Json;
    using System.Linq;
    using UnityEngine;

    public class CalloutMarkupData : SingleShapeData
    {
        public Vector2 position { get; private set; }
        public Vector2 size { get; private set; }
        public Polygon polygon { get; private set; }
        public Vector2 positionJoint { get; private set; }
        public Vector2 positionEnd { get; private set; }
        /// <summary>
        /// Midpoint of the polygon edge whose midpoint lies closest to positionJoint. This is where
        /// the leader line leaves the box.
        /// </summary>
        public Vector2 jointStart { get; private set; }
        /// <summary>
        /// Index into polygon.edges of the edge that jointStart lies on. The hit test uses it to
        /// rebuild the leader segment.
        /// </summary>
        public int jointEdgeIndex { get; private set; }
        public float rotation { get; private set; }
        public float rotationRad { get; private set; }
        public bool hasCalloutBorder { get; private set; }
        /// <summary>
        /// True when the last successful hit test landed on the box or its outline, and false when
        /// it landed on the leader or arrow.
        /// </summary>
        public bool lastSelectedByTextArea { get; private set; } = true;

        public static CalloutMarkupData CreateDummy()
        {
            // Zero center, unit size, no rotation, joint and end both at (1,1), border on.
            return new CalloutMarkupData(Vector2.zero, Vector2.one, 0, Vector2.one, Vector2.one, true);
        }

        public CalloutMarkupData(Vector2 position, Vector2 size, float rotation, Vector2 positionJoint, Vector2 positionEnd, bool hasCalloutBorder, RawVimMarkupData rawMarkup = null) : base(rawMarkup)
        {
            this.hasCalloutBorder = hasCalloutBorder;
            this.SetPosition(position, size, rotation, positionJoint, positionEnd);
        }

        /// <summary>
        /// Places an unrotated box at rectCenter and puts the joint just outside it, on the side
        /// that faces the arrowhead along the dominant axis. Rotation is reset to 0.
        /// </summary>
        public void SetPositionByArrowheadAndRectCenter(Vector2 arrowhead, Vector2 rectCenter, Vector2 overrideSize)
        {
            // Gap between the box and the joint: 25 divided by the image width. For example, 25 /
            // 500 = 0.05.
            float callOutShapeSize = 25f / this.imgSize.x;

            var vForRadius = (arrowhead - rectCenter).normalized;
            Vector2 goToRectBorder;
            // Uses the axis where the arrowhead is farther away. Only that axis moves the joint
            // off the center.
            if (Mathf.Abs(vForRadius.x) > Mathf.Abs(vForRadius.y))
            {
                goToRectBorder = new Vector2(-Mathf.Sign(vForRadius.x) * (callOutShapeSize + overrideSize.x / 2), 0f);
            }
            else
            {
                goToRectBorder = new Vector2(0, -Mathf.Sign(vForRadius.y)) * (callOutShapeSize + overrideSize.y / 2);
            }

            // Subtracting the negated offset moves the joint toward the arrowhead. With center
            // (0.5,0.5), size (0.2,0.1), gap 0.05 and arrowhead (0.9,0.6), x dominates:
            // goToRectBorder is (-0.15,0) and the joint is (0.65,0.5).
            var jointPos = rectCenter - goToRectBorder;

            this.SetPosition(rectCenter, overrideSize, 0, jointPos, arrowhead);

        }

        public void SetPosition(Vector2 position, Vector2 size, float rotation, Vector2 positionJoint, Vector2 positionEnd)
        {
            this.position = position;
            this.size = size;
            this.positionJoint = positionJoint;
            this.positionEnd = positionEnd;
            this.rotation = rotation;
            // Stores rotation in degrees for rendering and export. The radian copy is used by the
            // vertex rotation below.
            this.rotationRad = rotation * Mathf.Deg2Rad;

            Vector2[] spoints = new Vector2[4];

            float halfWidth = size.x / 2f;
            float halfHeight = size.y / 2f;

            // s1 and s2 are two half-diagonals of the box. After rotation, adding and subtracting
            // them from the center gives the four corners in order around the rectangle. With no
            // rotation these are (-hw,-hh), (hw,-hh), (hw,hh) and (-hw,hh).
            var s1 = new Vector2(halfWidth, halfHeight);
            var s2 = new Vector2(halfWidth, -halfHeight);
            s1 = MarkupHelper.Math2d.RotateVertex(s1, rotationRad);
            s2 = MarkupHelper.Math2d.RotateVertex(s2, rotationRad);
            spoints[0] = position - s1;
            spoints[1] = position + s2;
            spoints[2] = position + s1;
            spoints[3] = position - s2;

            polygon = new Polygon(spoints);

            // Starts at the joint itself, so jointStart keeps a defined value before any edge is
            // compared. The loop then replaces it with the nearest edge midpoint, comparing
            // squared distances.
            jointStart = positionJoint;
            var speedMinDist = float.MaxValue;
            for (int i = 0; i < polygon.edges.Length; i++)
            {
                var edge = polygon.edges[i];
                float d2 = (positionJoint - edge.GetMiddle()).sqrMagnitude;
                if (d2 < speedMinDist)
                {
                    speedMinDist = d2;
                    jointStart = edge.GetMiddle();
                    jointEdgeIndex = i;
                }
            }
            this.renderShapeChanged = true;
        }

        override protected vim.Marker.Markup Convert2Vim()
        {
            // Packs the callout for export: the arrow runs from the joint to the end, the box goes
            // in as center, size and rotation, and no stroke points are passed.
            vim.Marker.MarkupArrow arrow = new vim.Marker.MarkupArrow(this.positionJoint.ToMrkrV2(), this.positionEnd.ToMrkrV2(), this.arrowSize, (int)this.eArrowStart, (int)this.eArrowEnd);
            vim.Marker.MarkupStroke stroke = GetVimStroke();
            vim.Marker.MarkupFill fill = GetVimFill();
            vim.Marker.MarkupRect mRect = new vim.Marker.MarkupRect(this.position.ToMrkrV2(), this.size.ToMrkrV2(), this.rotation);
            vim.Marker.MarkupText text = GetVimText();
            System.Collections.Generic.List<vim.Marker.Vector2> strokePoints = null;
            vim.Marker.Markup mu_callout = new vim.Marker.Markup(vim.Marker.MarkupType.Callout, mRect, fill, stroke, text, arrow, strokePoints, this.hasCalloutBorder);
            return mu_callout;
        }

        public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
        {
            data.markupType = VectorDocumentProcessor.EMarkupType.TextPointer;
            // The renderer takes a top-left corner, so half the size is taken off the center on
            // each axis.
            data.left = this.position.x - this.size.x / 2;
            data.top = this.position.y - this.size.y / 2;
            data.width = this.size.x;
            data.height = this.size.y;
            data.rotation = this.rotation;
            data.startX = positionJoint.x;
            data.startY = positionJoint.y;
            data.endX = positionEnd.x;
            data.endY = positionEnd.y;
            // The callout anchor sent to the renderer is the edge midpoint, not the joint.
            data.calloutX = jointStart.x;
            data.calloutY = jointStart.y;
            data.calloutHasBorder = this.hasCalloutBorder;

            data.fillColor = this.FillColorBGRA();
            this.FillStrokeData(ref data);
            data.arrowSize = this.arrowSize;


            //arrowheads
            data.startType = (int)this.eArrowStart;
            data.endType = (int)this.eArrowEnd;



            //text
            data.textString = System.Text.Encoding.UTF8.GetBytes(this.text);
            data.textColor = this.textColor.ToIntBGRA();
            data.textSize = this.textSize;
            // Text margin is half the text size. For example, size 12 gives a margin of 6.
            data.textMargins = this.textSize * 0.5f;
            // Maps alignment to renderer codes: Left is 0, Right is 1, and anything else,
            // including center, is 2.
            if (this.textAlignment == TextAlignmentEnum.Left)
            {
                data.textAlignment = 0;
            }
            else if (this.textAlignment == TextAlignmentEnum.Right)
            {
                data.textAlignment = 1;
            }
            else
            {
                data.textAlignment = 2;
            }

        }

        protected override bool IsClickedInternal(Vector2 pos)
        {
            // Test order matters. The inside and outline checks come first and count as text-area
            // hits, then the leader, then the arrow. If only the leader or arrow is hit, the flag
            // keeps the false it got here.
            lastSelectedByTextArea = polygon.IsPointInside(pos);
            if (lastSelectedByTextArea)
            {
                return true;
            }
            for (int i = 0; i < polygon.edges.Length; i++)
            {
                if (MarkupHelper.Math2d.IsPointNearLine(polygon.edges[i], pos, lineThreshold))
                {
                    lastSelectedByTextArea = true;
                    return true;
                }
            }
            // Leader segment from the chosen edge's midpoint to the joint.
            if (MarkupHelper.Math2d.IsPointNearLine(new Edge(polygon.edges[jointEdgeIndex].GetMiddle(), this.positionJoint), pos, lineThreshold))
            {
                return true;
            }
            if (MarkupHelper.Math2d.IsPointNearLine(new Edge(this.positionJoint, this.positionEnd), pos, lineThreshold))
            {
                return true;
            }
            return false;
        }


        public void SetCalloutBorder(bool value)
        {
            // Skips the render flag when nothing changed.
            if (this.hasCalloutBorder == value)
            {
                return;
            }
            this.hasCalloutBorder = value;
            this.renderShapeChanged = true;
        }
        public override Rect GetBounds()
        {
            // Bounds cover the joint and the arrow end as well as the box corners, because both
            // may lie outside the box.
            var verticies = new System.Collections.Generic.List<Vector2> { this.positionJoint, this.positionEnd };
            verticies.AddRange(polygon.vertices.ToList());
            return MarkupHelper.Math2d.CalculateAABB(verticies.ToArray());
        }

        public override bool IsTextElement()
        {
            return true;
        }

        /// <summary>
        /// Grows the box to fit measured text and never shrinks it. Growing in height keeps the
        /// edge at position.y + size.y/2 in place, and growing in width keeps the left edge in
        /// place. The joint is then recomputed against the arrow end, which also resets rotation to
        /// 0.
        /// </summary>
        public override void RefreshWithTextExtents(float tWidth, float tHeight)
        {
            bool needChange = false;
            var rSize = new Vector2(Mathf.Abs(this.size.x), Mathf.Abs(this.size.y));
            Vector2 rPosOffset = Vector2.zero;

            // Approximately stops tiny float differences from causing a rebuild. Example: height
            // 0.1 and text 0.14 shift the center by (0,-0.02) and set the height to 0.14.
            if (!Mathf.Approximately(tHeight, rSize.y) && tHeight > rSize.y)
            {
                var downOffset = new Vector2(0f, -(tHeight - rSize.y) / 2);
                rPosOffset += downOffset;
                rSize = rSize.SetY(tHeight);
                needChange = true;
            }

            if (!Mathf.Approximately(tWidth, rSize.x) && tWidth > rSize.x)
            {
                var rightOffset = new Vector2((tWidth - rSize.x) / 2, 0f);
                rPosOffset += rightOffset;
                rSize = rSize.SetX(tWidth);
                needChange = true;
            }

            if (needChange)
            {
                this.SetPositionByArrowheadAndRectCenter(this.positionEnd, this.position + rPosOffset, rSize);
            }
        }
    }

}

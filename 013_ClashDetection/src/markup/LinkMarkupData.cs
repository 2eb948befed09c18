/*
 * A link markup with two forms, chosen by its constructor: a polyline drawn along edges, or an
 * elevation marker drawn as a round bubble at one point. Rendering, hit testing and bounds all
 * branch on isElevationMarker. SetHighlight switches between a faint and a strong blue, and for
 * polylines it also sets the stroke thickness from widthPoints.
 */
namespace markup
{
    using aux;
    using JsonFx.Json;
    using UnityEngine;

    public class LinkMarkupData : SingleShapeData
    {
        /// <summary>
        /// The default color is semi-transparent blue at alpha 0.3. The highlight color is an
        /// opaque, deeper blue.
        /// </summary>
        static Color defaultLinkColor = new Color(0.3f, 0.4f, 1, 0.3f);
        static Color highlighLinkColor = new Color(0.1f, 0.1f, 1, 1);

        /// <summary>
        /// Divisor for the 5-unit stroke thickness of polylines.
        /// </summary>
        float widthPoints;
        Color _linkStrokeColor;

        public Polyline polyline { get; private set; }
        /// <summary>
        /// link to single point on view (elevation)
        /// </summary>
        public bool isElevationMarker { get; private set; }
        public Vector2 bubblePosition { get; private set; }
        public float bubbleSize { get; private set; }

        public Color linkStrokeColor
        {
            get
            {
                return _linkStrokeColor;
            }
            set
            {
                // Every color change marks the shape for redraw.
                _linkStrokeColor = value;
                this.renderShapeChanged = true;
            }
        }

        public LinkMarkupData(float bubbleSize, Edge[] edges, float widthPoints) : base()
        {
            this.bubbleSize = bubbleSize;
            this.widthPoints = widthPoints;
            this.polyline = new Polyline(edges);
            this.isElevationMarker = false;
            SetHighlight(false);
        }

        /// <summary>
        /// The elevation form never sets polyline, so only the bubble branches apply to it.
        /// </summary>
        public LinkMarkupData(float bubbleSize, Vector2 bubblePosition, float widthPoints) : base()
        {
            this.bubbleSize = bubbleSize;
            this.bubblePosition = bubblePosition;
            this.widthPoints = widthPoints;
            this.isElevationMarker = true;
            SetHighlight(false);
        }

        public void SetHighlight(bool value)
        {
            linkStrokeColor = value ? highlighLinkColor : defaultLinkColor;
            if (!isElevationMarker)
            {
                // Thickness is 5 divided by widthPoints. For example, 5 / 1000 = 0.005. Bubbles
                // have no outline, so they keep theirs.
                strokeThickness = 5 / widthPoints;
            }
        }

        public void GetBubblePosition(Vector2 mousePos, out Vector2 pos, out Vector2? calloutPos)
        {
            // A bubble always reports its own position and no callout point.
            if (isElevationMarker)
            {
                pos = bubblePosition;
                calloutPos = null;
                return;
            }
            Vector2 direction;
            var p = polyline.FindNearestVertexAndCallout(mousePos, out direction);
            // The bubble sits 1.5 bubble sizes from the nearest vertex, along the returned
            // direction. For example, size 0.02 puts it 0.03 away, with the callout anchored at
            // the vertex.
            pos = p + direction * bubbleSize * 1.5f;
            calloutPos = p;
        }

        public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
        {
            if (!this.isElevationMarker)
            {
                data.strokeColor = this.linkStrokeColor.ToIntBGRA();
                data.fillColor = this.linkStrokeColor.ToIntBGRA();
                data.strokeThinkness = this.strokeThickness;
                data.markupType = VectorDocumentProcessor.EMarkupType.Polyline;
                data.strokeType = 0; //solid
                // An array that is already set is reused without resizing, and x and y are written
                // as interleaved pairs.
                if (data.points == null)
                {
                    data.points = new float[this.polyline.vertices.Length * 2];
                }
                for (int i = 0; i < this.polyline.vertices.Length; i++)
                {
                    data.points[2 * i] = this.polyline.vertices[i].x;
                    data.points[2 * i + 1] = this.polyline.vertices[i].y;
                }
            }
            else
            {
                data.markupType = VectorDocumentProcessor.EMarkupType.Ellipse;
                data.fillColor = this.linkStrokeColor.ToIntBGRA();
                data.strokeType = 0; //solid
                // Bubbles are filled with no outline color.
                data.strokeColor = 0;
                data.left = this.bubblePosition.x - this.bubbleSize * 0.5f;
                data.width = this.bubbleSize;
                data.top = this.bubblePosition.y - this.bubbleSize * 0.5f;
                data.height = this.bubbleSize;
            }
        }

        protected override bool IsClickedInternal(Vector2 pos)
        {
            if (isElevationMarker)
            {
                // A hit counts anywhere within the radius plus lineThreshold of the bubble center.
                return Vector2.Distance(this.bubblePosition, pos) < this.bubbleSize * 0.5f + lineThreshold;
            }
            else
            {
                return this.polyline.Intersects(pos, this.lineThreshold);
            }
        }

        override protected vim.Marker.Markup Convert2Vim()
        {
            Debug.LogError("Convert2Vim not supported");
            return null;
        }

        public override Rect GetBounds()
        {
            if (isElevationMarker)
            {
                // A bubble's bounds are the square around its center, with bubbleSize per side.
                return new Rect(this.bubblePosition.x - this.bubbleSize * 0.5f, this.bubblePosition.y - this.bubbleSize * 0.5f, this.bubbleSize, this.bubbleSize);
            }
            return this.polyline.AABB;
        }
    }
}

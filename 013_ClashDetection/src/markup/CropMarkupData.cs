/*
 * Keeps an axis-aligned crop rectangle as a polygon, for hit testing and bounds only. It produces
 * no render data and cannot be exported. SetPosition must run before hit tests or bounds are asked
 * for, because the polygon is only assigned there.
 */
namespace markup
{
    using aux;
    using UnityEngine;

    public class CropMarkupData : SingleShapeData
    {
        public Polygon polygon;
        public Vector2 center, size;
        public CropMarkupData(RawVimMarkupData rawMarkup = null) : base(rawMarkup)
        {
        }

        /// <summary>
        /// Crop markups write nothing into the render data.
        /// </summary>
        public override void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data)
        {
            return;
        }

        protected override bool IsClickedInternal(Vector2 pos)
        {
            // A point near any outline edge counts as a hit before the inside test is made. The
            // inside test then covers the area within the box.
            for (int i = 0; i < polygon.edges.Length; i++)
            {
                if (MarkupHelper.Math2d.IsPointNearLine(polygon.edges[i], pos, lineThreshold))
                {
                    return true;
                }
            }

            if (polygon.IsPointInside(pos))
            {
                return true;
            }
            return false;
        }

        public void SetPosition(Vector2 center, Vector2 size)
        {
            this.renderShapeChanged = true;
            this.center = center;
            this.size = size;
            var verts = CreateVerticies(this.center, this.size);
            polygon = new Polygon(verts);
        }

        /// <summary>
        /// Corners go around the box, starting at center minus half size. For example, center
        /// (0.5,0.5) with size (0.2,0.4) gives (0.4,0.3), (0.6,0.3), (0.6,0.7) and (0.4,0.7).
        /// </summary>
        static Vector2[] CreateVerticies(Vector2 center, Vector2 size)
        {
            float halfWidth = size.x / 2f;
            float halfHeight = size.y / 2f;

            var w1 = new Vector2(halfWidth, halfHeight);
            var w2 = new Vector2(halfWidth, -halfHeight);

            var verticies = new Vector2[4];
            verticies[0] = center - w1;
            verticies[1] = center + w2;
            verticies[2] = center + w1;
            verticies[3] = center - w2;
            return verticies;
        }

        override protected vim.Marker.Markup Convert2Vim()
        {
            // Export is not supported. It logs an error and returns null.
            Debug.LogError("Convert2Vim not supported");
            return null;
        }

        public override Rect GetBounds()
        {
            return MarkupHelper.Math2d.CalculateAABB(polygon.vertices);
        }

    }
}

/*
 * Measures lengths and areas with viewports read from the vector document, each with its own
 * rectangle and X/Y scale. Normalized vertices are multiplied by the sheet extents into document
 * coordinates, and the viewports are checked smallest-area first. The first viewport containing
 * every vertex converts the coordinates by its scale and from points to feet.
 */
using System.Collections.Generic;
using UnityEngine;
using vim;
using ralveto;
using Vector2 = UnityEngine.Vector2;

namespace Measurements2D
{
    public class PreciseSheetDistanceCalculator : SheetDistanceCalculator
    {
        private readonly ISheetView sheetView;
        private readonly List<VectorDocumentProcessor.DocumentViewport> _viewports;
        private const double PointsToFeet = 0.0011574074074074073; //1/864;

        /// <summary>
        /// Orders by rectangle area ascending, so a small viewport nested inside a larger one is
        /// matched first.
        /// </summary>
        private int CompareViewports(VectorDocumentProcessor.DocumentViewport left, VectorDocumentProcessor.DocumentViewport right)
        {
            float sizeLeft = (left.maxX - left.minX) * (left.maxY - left.minY) ;
            float sizeRight = (right.maxX - right.minX) * (right.maxY - right.minY) ;
            return sizeLeft.CompareTo(sizeRight);
        }

        public PreciseSheetDistanceCalculator(
            ISheetView sheetView,
            IEnumerable<VectorDocumentProcessor.DocumentViewport> viewports)
        {
            this.sheetView = sheetView;
            if (viewports != null)
            {
                _viewports = new List<VectorDocumentProcessor.DocumentViewport>(viewports);
                _viewports.Sort(CompareViewports);
            }
        }

        public override bool TryCalculate(Edge[] edges, out float[] distances)
        {
            distances = new float[0];

            if (_viewports == null)
            {
                return false;
            }

            // Distances come from these scaled vertices, so the edges must form a connected chain.
            Vector2[] verts = DistanceCalculatorHelper.EdgesToVertices(edges);
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] *= sheetView.SheetExtents;
            }

            foreach (VectorDocumentProcessor.DocumentViewport viewport in _viewports)
            {
                Rect rect = Rect.MinMaxRect(viewport.minX, viewport.minY, viewport.maxX, viewport.maxY);
                if (DistanceCalculatorHelper.AreVertsInRect(verts, rect))
                {
                    distances = new float[edges.Length];
                    for (int i = 0; i < distances.Length; i++)
                    {
                        // A delta of (100, 0) with scaleX 48 gives 100 × 48 / 864 ≈ 5.56 feet.
                        Vector2 segmentNormalizedPageLength = verts[i] - verts[i+1];
                        segmentNormalizedPageLength.x = (float)(viewport.scaleX * segmentNormalizedPageLength.x * PointsToFeet);
                        segmentNormalizedPageLength.y = (float)(viewport.scaleY * segmentNormalizedPageLength.y * PointsToFeet);
                        float value = segmentNormalizedPageLength.magnitude;

                        distances[i] = value;
                    }

                    return true;
                }
            }

            return false;
        }

        public override bool TryGetArea(Vector2[] verts, out float area)
        {
            area = 0;

            if (_viewports == null)
            {
                return false;
            }

            // Rescales the caller's array in place before any viewport is matched, so the array
            // has changed even when false is returned.
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] *= sheetView.SheetExtents;
            }

            foreach (VectorDocumentProcessor.DocumentViewport viewport in _viewports)
            {
                Rect rect = Rect.MinMaxRect(viewport.minX, viewport.minY, viewport.maxX, viewport.maxY);
                if (DistanceCalculatorHelper.AreVertsInRect(verts, rect))
                {
                    // Scale and unit conversion are applied to the coordinates before the area is
                    // taken, so the area already carries both factors squared.
                    for (int i = 0; i < verts.Length; i++)
                    {
                        verts[i] *= new Vector2((float) viewport.scaleX, (float) viewport.scaleY);
                        verts[i] *= (float)PointsToFeet;
                    }
                    aux.MarkupHelper.Math2d.GetMassCenter(verts, out area);
                    
                    return true;
                }
            }

            return false;
        }
    }
}

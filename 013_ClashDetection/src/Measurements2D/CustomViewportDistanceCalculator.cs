/*
 * Measures lengths and areas with user-defined viewports, each covering a UV rectangle of the page
 * and carrying either a preset or a custom scale. A sorted copy of the viewports is kept so that
 * partial-page viewports are checked before whole-page ones, and the first viewport containing
 * every vertex decides the result. Normalized page coordinates are multiplied by sheetSize and
 * converted from points to feet before the viewport's scale is applied.
 */
using System.Collections.Generic;
using UnityEngine;
using static aux.MarkupHelper;


namespace Measurements2D
{
    public class CustomViewportDistanceCalculator : SheetDistanceCalculator
    {
        private readonly Vector2 sheetSize;
        private List<CustomViewport> viewports;
        /// <summary>
        /// 864 is 72 points per inch times 12 inches per foot.
        /// </summary>
        private const double PointsToFeet = 0.0011574074074074073; //1/864;

        public CustomViewportDistanceCalculator(
            Vector2 sheetSize,
            List<CustomViewport> viewports)
        {
            this.sheetSize = sheetSize;
            if (viewports != null)
            {
                this.viewports = new List<CustomViewport>(viewports);
                this.viewports.Sort(ViewportComparer);
            }
        }

        /// <summary>
        /// Replaces the stored viewports. A null argument leaves an empty list rather than null, so
        /// later calls reach the viewport loop and report false.
        /// </summary>
        public void RefreshViewports(List<CustomViewport> viewports)
        {
            if (this.viewports != null)
            {
                this.viewports.Clear();
            }
            else
            {
                this.viewports = new List<CustomViewport>();
            }

            if (viewports != null)
            {
                this.viewports.AddRange(viewports);
                this.viewports.Sort(ViewportComparer);
            }

        }

        /// <summary>
        /// Orders by IsWholePage with false before true, so whole-page viewports act only as
        /// fallbacks.
        /// </summary>
        private int ViewportComparer(CustomViewport port1, CustomViewport port2)
        {
            return port1.IsWholePage.CompareTo(port2.IsWholePage);
        }

        public override bool TryCalculate(Edge[] edges, out float[] distances)
        {
            distances = new float[0];

            if (viewports == null)
            {
                return false;
            }

            // Past the null check, distances has one slot per edge even when no viewport matches
            // and false is returned.
            distances = new float[edges.Length];

            bool calculated = false;

            foreach (CustomViewport viewport in viewports)
            {
                if (DistanceCalculatorHelper.AreEdgesInRect(edges, viewport.UV))
                {
                    for (int i = 0; i < edges.Length; i++)
                    {
                        Edge edge = edges[i];

                        // An edge spanning 0.1 of an 8640-wide sheet gives 0.1 × 8640 / 864 = 1
                        // before scaling; a custom factor of 48 then gives 48.
                        Vector2 segmentNormalizedPageLength = edge.p2 - edge.p1;
                        segmentNormalizedPageLength.x = segmentNormalizedPageLength.x * sheetSize.x *(float)PointsToFeet;
                        segmentNormalizedPageLength.y = segmentNormalizedPageLength.y * sheetSize.y * (float)PointsToFeet;
                        float scaledValue = segmentNormalizedPageLength.magnitude;

                        if (viewport.IsUsingPresetScale)
                        {
                            distances[i] = (float)viewport.PresetScale.ScaleValue(scaledValue);
                        }
                        else
                        {
                            float pixelsScale = (float)viewport.CustomScale.GetScaleValue();
                            distances[i] = scaledValue * pixelsScale;
                        }
                    }

                    calculated = true;

                    break;
                }
            }	

            return calculated;
        }

        public override bool TryGetArea(Vector2[] verts, out float area)
        {
            area = 0;
            bool calculated = false;

            if (viewports == null)
            {
                return false;
            }

            foreach (CustomViewport viewport in viewports)
            {
                if (DistanceCalculatorHelper.AreVertsInRect(verts, viewport.UV))
                {
                    for (int i = 0; i < verts.Length; i++)
                    {
                        // Overwrites the caller's array with the scaled coordinates.
                        verts[i] = verts[i] * sheetSize * (float)PointsToFeet;
                    }

                    aux.MarkupHelper.Math2d.GetMassCenter(verts, out area);

                    if (viewport.IsUsingPresetScale)
                    {
                        // Applying the preset twice corresponds to the custom branch squaring its
                        // factor, since area has two length dimensions.
                        area = (float)viewport.PresetScale.ScaleValue(area);
                        area = (float)viewport.PresetScale.ScaleValue(area);
                    }
                    else
                    {
                        float pixelsScale = (float)viewport.CustomScale.GetScaleValue();
                        area = area * (pixelsScale * pixelsScale);
                    }


                    calculated = true;

                    break;
                }
            }	

            return calculated;
        }
    }
}

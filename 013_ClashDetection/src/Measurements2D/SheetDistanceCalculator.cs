/*
 * Abstract source of real-world edge lengths and polygon areas for sheet coordinates.
 */
using aux;
using UnityEngine;

namespace Measurements2D
{
    public abstract class SheetDistanceCalculator
    {
        public abstract bool TryCalculate(Edge[] edges, out float[] distances);

        public abstract bool TryGetArea(Vector2[] verts, out float area);
    }
}

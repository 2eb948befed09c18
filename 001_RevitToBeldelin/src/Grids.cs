/*
 * Reads every grid in the current Revit document and converts it into a list of grid definitions
 * with start and end points in the target axis convention. Straight grids give one definition, and
 * curved grids give one definition per tessellated segment.
 */
namespace RevitToBeldelin
{
    using Autodesk.Revit.DB;
    using System.Collections.Generic;

    internal static class Grids
    {
        /// <summary>
        /// Maps a Revit point into the target axes: X is negated, Revit Z becomes y, and Revit Y is
        /// negated into z, so (1, 2, 3) becomes (-1, 3, -2).
        /// </summary>
        private static vim.Vector3 ToVector3(XYZ inVec)
        {
            vim.Vector3 result = new vim.Vector3();

            result.x = -(float)inVec.X;
            result.y = (float)inVec.Z;
            result.z = -(float)inVec.Y;
            return result;
        }

        public static List<vim.GridDef> GetFromScene(Scene scene)
        {
            Document doc = DocumentStack.GetCurrentDocument();
            FilteredElementCollector grids = new FilteredElementCollector(doc).OfClass(typeof(Grid));

            // The list stays null until the first grid is added, so a document with no grids
            // returns null rather than an empty list.
            List<vim.GridDef> results = null;
            foreach (Element element in grids)
            {
                var grid = element as Grid;
                if (grid != null)
                {
                    if (grid.Curve is Line line)
                    {
                        var start = ToVector3(line.Origin);
                        // The end point is the start plus direction times length, and both are
                        // mapped the same way; for example, origin (0,0,0), direction (1,0,0) and
                        // length 10 give an end of (-10,0,0).
                        var delta = ToVector3(line.Direction * line.Length);
                        var gridDef = new vim.GridDef
                        {
                            name = grid.Name,
                            start = start,
                            end = start + delta
                        };
                        (results ?? (results = new List<vim.GridDef>())).Add(gridDef);
                    }
                    else
                    {
                        // Any non-line curve is split at its tessellation points, so n points give
                        // n-1 segments, each carrying the grid's name.
                        var tesselation = grid.Curve.Tessellate();
                        for (int i = 0; i < tesselation.Count - 1; ++i)
                        {
                            var gridDef = new vim.GridDef
                            {
                                name = grid.Name,
                                start = ToVector3(tesselation[i]),
                                end = ToVector3(tesselation[i + 1]),
                            };
                            (results ?? (results = new List<vim.GridDef>())).Add(gridDef);
                        }
                    }
                }
            }
            // The count is 0 when the list is still null.
            amazon.lib.Log.Write($"{results?.Count ?? 0} grids");
            return results;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

using vim;

namespace Evvirel
{
    class Grids
    {
        /// <summary>
        /// Appends the X and Y grid lines of one grid plane to vim_grids and returns that same
        /// collection; lines that match an existing one are skipped, so planes sharing a grid add
        /// nothing twice.
        /// </summary>
        public static GridDefCollection GridsExport(GridPlane grid_plane, GridDefCollection vim_grids)
        {
            // Model coordinates are divided by this scale before they are written to the scene.
            double UnitScale = SceneDesc.GetScale();

            double offset = 0;

            Tekla.Structures.Model.Grid grid = grid_plane.Father;

            Tekla.Structures.Geometry3d.Vector origin = new Vector(grid_plane.Plane.Origin);

            // Each entry is a spacing from the previous line, not an absolute position, so line i
            // sits at the running sum of entries 0..i.
            List<double> coordX = ParseGridOffsets(grid.CoordinateX);
            List<double> coordY = ParseGridOffsets(grid.CoordinateY);
            List<double> coordZ = ParseGridOffsets(grid.CoordinateZ);

            char[] charSeparators = new char[] { ' ' };
            List<string> labelX = new List<string>(grid.LabelX.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries));
            List<string> labelY = new List<string>(grid.LabelY.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries));
            List<string> labelZ = new List<string>(grid.LabelZ.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries));

            // A line is only exported when every offset has a label; if the counts differ, the
            // whole axis is skipped rather than lines being paired with the wrong names.
            if (coordX.Count == labelX.Count)
            {
                for (int i = 0; i < coordX.Count; i++)
                {
                    var offsetX = CalculateSummOffsets(coordX, i);

                    GridDef vimGridX = new GridDef { name = labelX.ElementAt(i) };

                    Tekla.Structures.Geometry3d.Vector startX = new Vector(origin + (grid_plane.Plane.AxisX.GetNormal() * offsetX));
                    startX = new Vector(startX - (grid_plane.Plane.AxisY.GetNormal() * offset));
                    // Plan X and Y map to negated scene x and z, and the height is flattened to 0,
                    // so all grid lines lie on one horizontal plane.
                    vimGridX.start = new Vector3
                    {
                        x = -(float)(startX.X / UnitScale),
                        y = 0,
                        z = -(float)(startX.Y / UnitScale)
                    };

                    // The line length comes from the Y component of the plane's Y axis, scaled to
                    // scene units; offset is always 0 here, so it adds nothing.
                    double scaleY = (float)(Math.Abs(grid_plane.Plane.AxisY.Y + 2.0 * offset) / UnitScale);
                    Vector3 axisY = new Vector3
                    {
                        x = -(float)grid_plane.Plane.AxisY.GetNormal().X,
                         y=(float)grid_plane.Plane.AxisY.GetNormal().Z,
                        z= -(float)grid_plane.Plane.AxisY.GetNormal().Y
                        
                    };


                    vimGridX.end = new Vector3
                    {
                        x = (float)(vimGridX.start.x + axisY.x * scaleY),
                        y = 0,
                        z = (float)(vimGridX.start.z + axisY.z * scaleY)
                       
                    };

                    // Near-duplicates within 0.01 scene units at both ends count as the same line.
                    if (!IsTheSameGridExist(vim_grids,vimGridX))
                    {
                        vim_grids.grids.Add(vimGridX);
                    }
                }

            }

            // Y lines mirror the X loop, with the roles of the two axes swapped.
            if (coordY.Count == labelY.Count)
            {
                for (int i = 0; i < coordY.Count; i++)
                {
                    var offsetY = CalculateSummOffsets(coordY, i);
                    GridDef vimGridY = new GridDef { name = labelY.ElementAt(i) };

                    Tekla.Structures.Geometry3d.Vector startY = new Vector(origin + (grid_plane.Plane.AxisY.GetNormal() * offsetY));
                    startY = new Vector(startY - (grid_plane.Plane.AxisX.GetNormal() * offset));
                    vimGridY.start = new Vector3
                    {
                        x = -(float)(startY.X / UnitScale),
                        y= 0,
                        z = -(float)(startY.Y / UnitScale)
                    };

                    Vector3 axisX = new Vector3
                    {
                        x = -(float)grid_plane.Plane.AxisX.GetNormal().X,
                        y = (float)grid_plane.Plane.AxisX.GetNormal().Z,
                        z = -(float)grid_plane.Plane.AxisX.GetNormal().Y
                    };

                    float scaleX = (float)(Math.Abs(grid_plane.Plane.AxisX.X + 2.0 * offset) / UnitScale);
                    vimGridY.end = new Vector3
                    {
                        x = (float)(vimGridY.start.x + axisX.x * scaleX),
                        y = 0,
                        z = (float)(vimGridY.start.z + axisX.z * scaleX)
                    };

                    if (!IsTheSameGridExist(vim_grids, vimGridY))
                    {
                        vim_grids.grids.Add(vimGridY);
                    }

                }
            }
            return vim_grids;

        }

        /// <summary>
        /// Compares only x and z of both ends, because y is always 0 for exported grids; name is
        /// ignored, and direction matters, so a reversed line counts as different.
        /// </summary>
        static bool IsTheSameGridExist(GridDefCollection vim_grids, GridDef vimGrid)
        {
            double eps = 0.01;
            foreach (GridDef gr in vim_grids.grids)
            {
                if(Math.Abs(gr.start.x - vimGrid.start.x) < eps && Math.Abs(gr.start.z - vimGrid.start.z) < eps 
                    && Math.Abs(gr.end.x - vimGrid.end.x) < eps && Math.Abs(gr.end.z - vimGrid.end.z) < eps)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Example: offsets {0, 6000, 6000}, idx 2 gives 12000. idx must be below offsets.Count.
        /// </summary>
        static double CalculateSummOffsets(List<double> offsets, int idx)
        {
            double result = 0;
            for (; idx >-1; idx--)
            {
                result += offsets[idx];
            }
            return result;
        }

        /// <summary>
        /// Parses grid spacing text such as "0 2*6000 4500" into {0, 6000, 6000, 4500}, reading
        /// numbers with the invariant culture.
        /// </summary>
        static List<double> ParseGridOffsets(string str)
        {
            List<double> gridList = new List<double>();
            double gridOffset = 0;
            try
            {
                // Splitting on single spaces keeps empty entries, so a double space fails TryParse
                // and stops parsing there.
                string[] gridLines = str.Split(new char[] { ' ' });
                foreach (string gridString in gridLines)
                {
                    string[] values = gridString.Split(new char[] { '*' });
                    if (values.Length == 1)
                    {
                        if (!Double.TryParse(values[0], NumberStyles.Any, CultureInfo.InvariantCulture, out gridOffset))
                        {
                            // Parsing stops at the first bad token, and the values read so far are
                            // returned, which can leave fewer offsets than labels.
                            break;
                        }
                        gridList.Add(gridOffset);
                    }
                    else
                    {
                        int gridCount = 1;
                        if (!int.TryParse(values[0], NumberStyles.Any, CultureInfo.InvariantCulture, out gridCount) ||
                            !Double.TryParse(values[1], NumberStyles.Any, CultureInfo.InvariantCulture, out gridOffset))
                        {
                            break;
                        }

                        // A count of zero or less adds no lines.
                        while (gridCount > 0)
                        {
                            gridList.Add(gridOffset);
                            --gridCount;
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }

            return gridList;
        }
    }
}

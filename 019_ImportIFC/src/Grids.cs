/*
 * Converts an IFC grid instance into grid line segments on the current export scene. ParseGrids
 * reads the grid placement and its U, V and W axis lists through the IFC engine. CreateVIMGRID
 * walks each axis curve and turns each pair of consecutive points into a named GridDef.
 * GetAxisPoint reads one point, applies the placement and divides by the scene's unit scale. The
 * code needs an export scene to be in place, because it reads it through Export.GetScene.
 */
using IfcEngine;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using vim;

namespace ImportIFC
{
    public static class Grids
    {
        /// <summary>
        /// Each axis list found is parsed with the same placement; a missing list is skipped.
        /// </summary>
        public static void ParseGrids(long iInstance)
        {
            long ass;
            long ass1;
            long ass2;
            Transform_d zcorr = Utils.GetObjectPlacement(iInstance);
            var vimgrids = Export.GetScene().vGrid.grids;
            if (x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("UAxes"), 2, out ass) > 0)
            {
                CreateVIMGRID(ass, zcorr, vimgrids);
            }
            if (x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("VAxes"), 2, out ass1) > 0)
            {
                CreateVIMGRID(ass1, zcorr, vimgrids);
            }
            if (x86_64.sdaiGetAttrBN(iInstance, Encoding.Unicode.GetBytes("WAxes"), 2, out ass2) > 0)
            {
                CreateVIMGRID(ass2, zcorr, vimgrids);
            }
        }

        /// <summary>
        /// An axis with n curve points gives n-1 segments that share its tag, so 3 points give 2
        /// GridDefs and fewer than two points give none. Exceptions are logged, and segments added
        /// before one occurred stay in the list.
        /// </summary>
        private static void CreateVIMGRID(long axis, Transform_d placement, List<GridDef> grids)
        {
            AxisContext i = default;
            i.placement = placement;
            i.scale = Export.GetScene().SceneDesc.GetUnitScale();
            try {
                long ass;
                var axis_len = x86_64.sdaiGetMemberCount(axis);
                for (int j = 0; j < axis_len; j++)
                {
                    // An axis without a tag keeps an empty name.
                    string grid_name = String.Empty;
                    x86_64.engiGetAggrElement(axis, j, 6 /*N-4 sdaiINSTANCE*/, out ass);
                    if (x86_64.sdaiGetAttrBN(ass, Encoding.Unicode.GetBytes("AxisTag"), 11, out IntPtr tag) > 0)
                    {
                        grid_name = Marshal.PtrToStringUni(tag);
                    }
                    if (x86_64.sdaiGetAttrBN(ass, Encoding.Unicode.GetBytes("AxisCurve"), 6 /*N-4 sdaiINSTANCE*/, out long axis_curve) > 0)
                    {
                        // The out argument stores the points aggregate in the context that
                        // GetAxisPoint reads.
                        if (x86_64.sdaiGetAttrBN(axis_curve, Encoding.Unicode.GetBytes("Points"), 2 /*N-4 sdaiAGGR*/, out i.axis_points) > 0)
                        {
                            long points_len = x86_64.sdaiGetMemberCount(i.axis_points);
                            for (int off = 0; off < points_len - 1; off++)
                            {
                                GridDef gridDef = new GridDef();
                                gridDef.name = grid_name;
                                gridDef.start = GetAxisPoint(off, ref i);
                                gridDef.end = GetAxisPoint(off + 1, ref i);
                                grids.Add(gridDef);
                            }
                        }
                    }
                }
            } 
            catch(Exception e)
            {
                DorviLin.SLog.Write("Exception occuredduring in CreateVIMGRID: {0}, stack: {1}", e.Message, e.StackTrace);
            }

        }




        /// <summary>
        /// A two-coordinate point gets z = 0. Values are read as doubles and narrowed to float
        /// before the transform. A point without coordinates returns the zero vector.
        /// </summary>
        private static Vector3 GetAxisPoint(int index, ref AxisContext e)
        {
            long ass;
            x86_64.engiGetAggrElement(e.axis_points, index, (int)ASTypes.SdaiInstance, out ass);
            if (x86_64.sdaiGetAttrBN(ass, Encoding.Unicode.GetBytes("Coordinates"), (int)ASTypes.SdaiAggr /*N-4 sdaiAGGR*/, out long axis_coordinates) > 0)
            {
                long points_len = x86_64.sdaiGetMemberCount(axis_coordinates);
                double x = 0, y = 0, z = 0;
                x86_64.engiGetAggrElement(axis_coordinates, 0, (int)ASTypes.SdaiReal, out x);
                x86_64.engiGetAggrElement(axis_coordinates, 1, (int)ASTypes.SdaiReal, out y);
                if (points_len == 3)
                {
                    x86_64.engiGetAggrElement(axis_coordinates, 2, (int)ASTypes.SdaiReal, out z);
                }
                Vector3 point = e.placement.TransformPoint(new Vector3((float)x, (float)y, (float)z)) / (float)e.scale;
                return point.FromBCF();
            }
            return new Vector3();
        }

        /// <summary>
        /// Per-axis state shared with GetAxisPoint: the current points aggregate, the grid
        /// placement and the unit-scale divisor.
        /// </summary>
        private struct AxisContext
        {
            public long axis_points;
            public Transform_d placement;
            public double scale;
        }
    }
}

/*
 * Builds a capped box solid in the active MicroStation model from six bounding planes and places
 * it on a dedicated level that the constructor finds or creates. CreateBoundingBox packs the
 * planes into a flat array for a native intersection routine and reads eight corner points back
 * from that same array. It drops the corners at the top Z, orders the four bottom corners into a
 * closed outline with GetPointsWithSameValue, and extrudes that outline upward by the full height.
 * The level is shared state: if it is missing, if the footprint is not four points, or if any step
 * throws, the method returns an ElementId built from zero.
 */
#region using directives

using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Element = Bentley.DgnPlatformNET.Elements.Element;
using Level = Bentley.Interop.MicroStationDGN.Level;
#endregion

namespace Evvirel
{
    class Solids
    {
        private const string name_evvirel_level = "Evvirel Level";
        /// <summary>
        /// Plane list supplied by the caller; CreateBoundingBox hands it to the native routine only
        /// when it holds exactly six planes.
        /// </summary>
        private List<vim.SPlane5> s5_planes;
        /// <summary>
        /// Multiplies each plane distance before the planes are passed to the native routine.
        /// </summary>
        private double scale = 1;
        public Level evvirel_level { get; private set; }
        
        /// <summary>
        /// Receives the 24-double plane buffer; the caller then reads the same array as eight x,y,z
        /// corners, so it depends on results being written back in place.
        /// </summary>
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void GetIntersectionPoints(double[] planes);

        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void AttachMaterial(ElementId id, IntPtr mat);

        public Solids(List<vim.SPlane5> _planes, double _scale)
        {
            s5_planes = _planes;
            scale = _scale;
            try
            {
                // Find returning null leads to the level being created; an exception is only
                // logged and leaves the property null, which CreateBoundingBox checks before
                // building anything.
                evvirel_level = null;
                evvirel_level = Utilities.ComApp.ActiveDesignFile.Levels.Find(name_evvirel_level, null);
                if (evvirel_level == null)
                    evvirel_level = Utilities.ComApp.ActiveDesignFile.AddNewLevel(name_evvirel_level);

            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Exception occured during Evvirel level creation: {0}", ex.ToString());
            }
        }

        //выбрать точки, имеющие заданное значение по нужной оси
        private List<DPoint3d> GetPointsWithSameValue(ref List<DPoint3d> source, double dval, int axis, bool toExclude)
        {
            // Coordinates within 0.0001 of dval count as equal, so rounding noise from the plane
            // intersection does not split a corner off its face.
            double threshold = 0.0001;
            List<DPoint3d> same_values = new List<DPoint3d>(); ;
            foreach (var p in source)
            {
                // Axis 0 compares X, 1 compares Y, and any other value falls through to Z.
                switch (axis)
                {
                    case 0: //x
                        if(Math.Abs(p.X - dval) < threshold) same_values.Add(p);
                        break;
                    case 1: //y
                        if (Math.Abs(p.Y - dval) < threshold) same_values.Add(p);
                        break; ;
                    default: //z
                        if (Math.Abs(p.Z - dval) < threshold) same_values.Add(p);
                        break;
                }
            }
            // Except yields distinct elements, so duplicate points left in the source also
            // collapse to one; the caller sees the shortened list through the ref parameter.
            if(toExclude)
                source = new List<DPoint3d>(source.Except(same_values));
            return same_values;
        }

        public ElementId CreateBoundingBox(int num_view)
        {
            // This id built from zero is the failure result for every early exit and for the catch
            // block.
            long ll = 0;
            ElementId eID_zero = new ElementId(ref ll);
            
            if (evvirel_level == null)
            {
                amazon.lib.Log.Write("Can't create Evvirel level. Can't create geometry inside it. ");
                return eID_zero;
            }
            try
            {
                double threshold = 0.001;

                //сделать Plane [4] из SPlane5 --> поделить в матрице на unit
                double[] planes_outer = new double[24]; //лист плоскостей для подсчета точек пересечения
                if (s5_planes.Count == 6)
                {
                    for (int i = 0; i < s5_planes.Count; i++)
                    {
                        // Each plane becomes four doubles: the negated scaled distance, then the
                        // normal reordered as x, z, y with x and z negated; components under 0.001
                        // in magnitude become exactly 0, e.g. dist 2, scale 1000, normal (0,0,1)
                        // gives -2000, 0, -1, 0.
                        planes_outer[i * 4] = -s5_planes[i].dist * scale;
                        planes_outer[i * 4 + 1] = Math.Abs(s5_planes[i].normal.x) < threshold ? 0 : -s5_planes[i].normal.x;
                        planes_outer[i * 4 + 2] = Math.Abs(s5_planes[i].normal.z) < threshold ? 0 : -s5_planes[i].normal.z;
                        planes_outer[i * 4 + 3] = Math.Abs(s5_planes[i].normal.y) < threshold ? 0 : s5_planes[i].normal.y;
                    }
                    GetIntersectionPoints(planes_outer);
                }

                List<DPoint3d> all_points = new List<DPoint3d>();
                List<DPoint3d> out_points = new List<DPoint3d>();
                // Reads the first 24 entries at a stride of three, giving eight corners.
                for (int i = 0; i < 8; i++)
                {
                    all_points.Add(new DPoint3d(planes_outer[i * 3], planes_outer[i * 3 + 1], planes_outer[i * 3 + 2]));
                }
                DRange3d range = DRange3d.FromArray(all_points);
                
                //отбросим верхние точки по Z
                double height_to_move = range.High.Z - range.Low.Z;
                // Height is the full Z extent taken before the top corners are removed; the
                // returned top points are discarded because only the shortened list is needed.
                GetPointsWithSameValue(ref all_points, range.High.Z, 2, true);

                // Only a four-corner bottom face can be outlined, so any other count ends with the
                // zero id.
                if (all_points.Count != 4)
                    return eID_zero;
                range = DRange3d.FromArray(all_points);

                List<DPoint3d> left_points = new List<DPoint3d>();
                List<DPoint3d> right_points = new List<DPoint3d>();
                left_points = GetPointsWithSameValue(ref all_points, range.Low.X, 0, true);
                // After both extremes are removed, two points remaining means one corner sits on
                // each X extreme (a rotated footprint), and none remaining means two corners sit
                // on each.
                right_points = GetPointsWithSameValue(ref all_points, range.High.X, 0, true);
                //nw точки могут неправильно располагаться. надо положительную фигуру произвести на поверхности
                if (all_points.Count == 2)
                    {
                    //возникает случай, когда расчитанные выше левые точки являются последними индексами в списке
                    //поэтому они переносятся в начало, а выбранные правые точки, расчитанные неверно - в конец списка.
                    out_points.Add(left_points[0]);
                    out_points.Add(all_points[0]);

                    //правые точки переворачиваются, чтобы замкнуть линию
                    out_points.Add(right_points[0]);
                    out_points.Add(all_points[1]);
                }

                // Example: left (0,0),(0,5) and right (10,5),(10,0); the last left Y of 5 equals
                // the first right Y, so the right pair is appended as is, giving
                // (0,0),(0,5),(10,5),(10,0).
                if (all_points.Count == 0)
                {
                    out_points.AddRange(left_points);
                    // The Y values are compared exactly, with no tolerance.
                    if (out_points.Last().Y == right_points[0].Y)//если последняя точка первой пары левых и 
                        //первая точка второй совпадают по координатам Y - нам надо просто присоединить правые точки в конец
                        out_points.AddRange(right_points);
                    else
                    {
                        //иначе поменяем их местами, чтобы получился прямоугольник
                        out_points.Add(right_points[1]);
                        out_points.Add(right_points[0]);
                    }
                }
                
                DgnModel dgn_model = Session.Instance.GetActiveDgnModel();
                CurveVector points_to_extrude = CurveVector.CreateLinear(out_points, CurveVector.BoundaryType.Inner, true);
                //создадим Shape для экструзии
                DVector3d extrusion_vector = new DVector3d(0, 0, height_to_move);
                // The final true requests capped ends, so the extruded outline becomes a closed
                // solid rather than an open tube.
                DgnExtrusionDetail extrusionDetail = new DgnExtrusionDetail(points_to_extrude, extrusion_vector, true);
                SolidPrimitive shape = SolidPrimitive.CreateDgnExtrusion(extrusionDetail);

                //а теперь попробуем сформировать тело
                Element box_element = DraftingElementSchema.ToElement(dgn_model, shape, null);
                // Writes the level table back to the design file before the level id is applied to
                // the element.
                Utilities.ComApp.ActiveDesignFile.Levels.Rewrite();
                ElementPropertiesSetter properties = new ElementPropertiesSetter();
                properties.SetTransparency(1);
                // The level comes from the COM interop layer, so its ID is cast to the platform
                // LevelId type.
                properties.SetLevel((LevelId)evvirel_level.ID);
                properties.Apply(box_element);
                box_element.AddToModel();

                return box_element.ElementId;
            }
            catch (Exception ex)
            {
                // Any failure during geometry or element creation is logged and reported through
                // the zero id instead of propagating.
                amazon.lib.Log.Write("Exception occured during creating Evvirel bounding box: {0}", ex.ToString());
                return eID_zero;
            }
       }
    }
}

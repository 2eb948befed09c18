/*
 * Computes room and space solids measured to the finish faces of their boundaries. Init must be
 * called before GetGeometry.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace RevitToBeldelin
{
    internal class RoomCalculator
    {
        SpatialElementGeometryCalculator _calculator;
        public void Init(Document document)
        {
            // The Finish location measures boundaries at the finish faces of bounding elements,
            // not at wall centers or cores.
            SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions() { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            _calculator = new SpatialElementGeometryCalculator(document, options);
        }

        /// <summary>
        /// Returns null for spatial elements whose geometry cannot be computed, such as unplaced
        /// rooms.
        /// </summary>
        public Solid GetGeometry(SpatialElement room)
        {
            return SpatialElementGeometryCalculator.CanCalculateGeometry(room)
                ? _calculator.CalculateSpatialElementGeometry(room).GetGeometry()
                : null;
        }
    }
}

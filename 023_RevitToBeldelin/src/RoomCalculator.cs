using Autodesk.Revit.DB;

namespace RevitToBeldelin
{
  internal class RoomCalculator
  {
    /// <summary>
    /// A Calculator per current document processing 
    /// </summary>
    private SpatialElementGeometryCalculator _calculator;

    /// <summary>
    /// Inits SpatialElementGeometryCalculator for current document
    /// </summary>
    /// <param name="document">Document for SpatialElementGeometryCalculator</param>
    public void Init(Document document)
    {
      // Finish boundaries measure rooms to the finish faces rather than wall centres or cores.
      var opt = new SpatialElementBoundaryOptions
        { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
      _calculator = new SpatialElementGeometryCalculator(document, opt);
    }

    /// <summary>
    /// Get room geometry by spatial element element geometry calculator 
    /// </summary>
    /// <param name="room">Room for export</param>
    /// <returns>Revit Solid</returns>
    public Solid GetGeometry(SpatialElement room)
    {
      // Returns null for elements the calculator cannot handle, so callers must expect no solid.
      if (SpatialElementGeometryCalculator.CanCalculateGeometry(room) == false)
      {
        return null;
      }
      var results = _calculator.CalculateSpatialElementGeometry(room);
      return results.GetGeometry();
    }
  }
}

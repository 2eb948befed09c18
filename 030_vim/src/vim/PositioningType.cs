// New in the build: written from its callers (ExportParams, UnitTransform, SceneDescContent, HostApp).
namespace vim
{
    /// <summary>
    /// Where a model is placed from (stored as an int in ExportParams, UnitTransform and SceneDescContent;
    /// SharedCoordinates, the default, is 0). Custom takes its name from positioning_name.
    /// </summary>
    public enum PositioningType
    {
        SharedCoordinates,
        Origin,
        ProjectBase,
        SurveyPoint,
        BasePoint,
        SiteLocation,
        UserOrigin,
        Custom,
        BySharedCoordinates,
        Project_basePoint,
        Project_origin,
        // 009: a model aligned to another model, with or without its own position
        ModelToModelWithPosition = 100,
        ModelToModelWithoutPosition,
        // 009: an import's positioning, stored as its name
        Default = 102,
        External,
        // 009: a point cloud placed by satellite data; models kept apart
        Satellite = 104,
        IndividualModels,
        // 009: placed by latitude and longitude
        latlong = 106,
    }
}

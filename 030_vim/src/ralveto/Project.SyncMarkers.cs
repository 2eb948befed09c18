// New in the build: written from its callers (009 AppShareGUIMaster.cs, loading and saving a project's issues).
using amazon.lib;

namespace ralveto
{
    public partial class Project
    {
        /// <summary>Whether the project's issues are still synced (009 stops it when the access to the project is lost).</summary>
        public bool SyncMarkers { get; set; } = true;
        /// <summary>The result that the issues' sync ended with.</summary>
        public ResultInfo SyncMarkersResult { get; set; } = ResultInfo.Ok;

        public bool IsCloudProject()
        {
            return GetProjectReference().IsCloudProject();
        }
    }
}

// New in the build: written from its caller (ViewpointsManager logs a viewpoint's stored data when it is
// updated or applied, as ProjectHelper.ToString2 logs a project).
using vim;

namespace documents
{
    public static class SViewPoint5Extensions
    {
        /// <summary>
        /// The viewpoint's stored values, one per line, for the log.
        /// </summary>
        public static string ToString2(this SViewPoint5 viewPoint)
        {
            if (viewPoint == null)
                return "null";

            var camera = viewPoint.camera;
            var cameraStr = camera == null
                ? "null"
                : $"position ({camera.position.x}, {camera.position.y}, {camera.position.z}), forward ({camera.forward.x}, {camera.forward.y}, {camera.forward.z}), " +
                  $"up ({camera.up.x}, {camera.up.y}, {camera.up.z}), fov {camera.fov}, type {camera.type}";
            return $"camera: {cameraStr}\n walkMode: {viewPoint.walkMode}, cameraHeight: {viewPoint.cameraHeight}\n " +
                   $"sections: {viewPoint.sections?.Count ?? 0}, visualOperations: {viewPoint.visualOperations?.Count ?? 0}\n " +
                   $"sheetGuid: {viewPoint.sheetGuid}, sheetViewPortId: {viewPoint.sheetViewPortId}, " +
                   $"sheetPosition: ({viewPoint.sheetPosition.x}, {viewPoint.sheetPosition.y}, {viewPoint.sheetPosition.z})\n " +
                   $"sceneBindUniqueId: {viewPoint.sceneBindUniqueId}, cad_id: {viewPoint.cad_id}, instance_cad_part_id: {viewPoint.instance_cad_part_id}";
        }
    }
}

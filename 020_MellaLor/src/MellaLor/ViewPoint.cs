/*
 * Creates a plans exporter holding one home viewpoint whose camera is fitted to the scene bounding
 * box at the given unit scale. The viewpoint is tied to the source document and the scene's
 * binding data, and the exporter is attached to the project.
 */
using vim;

namespace MellaLor
{
    internal class ViewPoint
    {
        public static void CreateViewPoint(vimexp.Project prj, Scene scene, string docId, ulong sceneId, double unitScale)
        {
            VSHEETS planes = new VSHEETS(prj);
            SViewPoint5Import homeView = new SViewPoint5Import() { guid = "home view point", name = "current view" };
            homeView.camera = vimexp.Utils.CameraTransformFromSceneBox(scene.bbox, unitScale);
            homeView.owningSourceId = docId;
            vimexp.SViewpointExtensions.SetBindingData(homeView, scene.BindData);
            planes.Viewpoints5.homeGuid = homeView.guid;
            planes.Add(homeView);
            prj.planesExp = planes;
        }
    }
}

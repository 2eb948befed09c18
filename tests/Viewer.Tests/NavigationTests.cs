using System;
using System.Linq;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// 3D navigation from the start: the host's mouse reaches the camera through the viewer's own input chain
    /// (InputSystem's events, DesktopCameraInput, NavigationManager's sub-mode, AdvancedCamera and its MouseLookAdvanced),
    /// and a viewpoint saved after a move holds the moved camera.
    /// </summary>
    public class NavigationTests
    {
        // The opened project of the export core (the StreamVIM stand-in decodes no geometry, so every ray misses): in the
        // track recorder's screen (a screen that allows navigation; the scene screen's side panels stop at missing art), a
        // middle-button drag pans by the default pan speed (no surface under the cursor to scale it), a right-button drag
        // turns the camera in the default (hybrid) navigation; a viewpoint saved before and after each move shows it.
        [Fact]
        public void DragsPanAndTurnTheCameraAsSavedViewpointsShow()
        {
            var home = ViewerProcess.NewHome();
            var file = ViewerProject.Create(home, processed: true);
            var output = ViewerProject.Run(ViewerProject.Install(home),
                "wait 200; click nextButton; wait 10; click video; wait 20; click newViewpoint; wait 20; " +
                "drag 400 300 400 400 2; wait 5; click newViewpoint; wait 20; drag 400 300 500 300 1; wait 5; click newViewpoint; wait 20; quit",
                home, "afterLoadingSceneMode=Mode3d");

            ViewerProcess.AssertInOrder(output,
                "scene state will changed: Loading => Loaded",
                "Logic changes state: SELECT_NAVIGATION_MODE_SCREEN => TRACK_RECORDER_SCREEN",
                "Applied viewpoint will be changed: '' => 'Viewpoint'",
                "Player: drag 400 300 400 400 2",
                "Applied viewpoint will be changed: 'Viewpoint' => 'Viewpoint.1'",
                "Player: drag 400 300 500 300 1",
                "Applied viewpoint will be changed: 'Viewpoint.1' => 'Viewpoint.2'",
                "ApplicationQuit: Platform");
            using (var project = ralveto.Project.Open(file))
            {
                var cameras = project.GetViewPoints().OrderBy(v => string.Join("/", v.path)).Select(v => v.LoadRawData5().camera).ToArray();
                Assert.Equal(3, cameras.Length);
                // the pan: ten frames of a one-unit look axis, 20 times the default pan speed 0.05 each; the view's direction kept
                Assert.Equal(10.0, Distance(cameras[0], cameras[1]), 2);
                Assert.True(Dot(cameras[0], cameras[1]) > 0.9999, "the pan turned the camera");
                // the turn: the camera stays, its direction turns about the vertical (a level drag does not pitch it)
                Assert.Equal(0.0, Distance(cameras[1], cameras[2]), 2);
                Assert.True(Dot(cameras[1], cameras[2]) < 0.5, "the right drag did not turn the camera");
                Assert.Equal(cameras[1].forward.y, cameras[2].forward.y, 3);
            }
            System.IO.Directory.Delete(home, true);
        }

        static double Distance(vim.CameraTransform5 a, vim.CameraTransform5 b)
        {
            double x = a.position.x - b.position.x, y = a.position.y - b.position.y, z = a.position.z - b.position.z;
            return Math.Sqrt(x * x + y * y + z * z);
        }

        static double Dot(vim.CameraTransform5 a, vim.CameraTransform5 b)
        {
            return a.forward.x * b.forward.x + a.forward.y * b.forward.y + a.forward.z * b.forward.z;
        }
    }
}

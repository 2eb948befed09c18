using System;
using System.Linq;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// 3D navigation from the start: the host's mouse and keys reach the camera through the viewer's own input chain
    /// (InputSystem's events, DesktopCameraInput, NavigationManager's sub-mode, AdvancedCamera and its MouseLookAdvanced),
    /// and a viewpoint saved after a move holds the moved camera.
    /// </summary>
    public class NavigationTests
    {
        // The opened project of the export core (the StreamVIM stand-in decodes no geometry, so every ray misses), in the
        // section screen (a 3D screen, opened from the scene screen, that allows navigation and flies, collisions off), the default (hybrid) navigation: a middle-button drag pans by the default pan speed (no surface
        // under the cursor to scale it), a right-button drag turns the camera, the wheel zooms by its default step along
        // the mouse's ray (no surface within reach), W held flies forward; a viewpoint saved after each shows the move.
        [Fact]
        public void PanTurnZoomAndFlyMoveTheCameraAsSavedViewpointsShow()
        {
            var home = ViewerProcess.NewHome();
            var file = ViewerProject.Create(home, processed: true);
            var output = ViewerProject.Run(ViewerProject.Install(home),
                "wait 200; click nextButton; wait 10; click sectionCut; wait 20; click newViewpoint; wait 20; " +
                "drag 400 300 400 400 2; wait 5; click newViewpoint; wait 20; drag 400 300 500 300 1; wait 5; click newViewpoint; wait 20; " +
                "scroll 5; wait 5; click newViewpoint; wait 20; hold W 20; wait 5; click newViewpoint; wait 20; quit",
                home, "afterLoadingSceneMode=Mode3d");

            ViewerProcess.AssertInOrder(output,
                "scene state will changed: Loading => Loaded",
                "Logic changes state: SCENE_SCREEN => SECTION_CUT",
                "Applied viewpoint will be changed: '' => 'Viewpoint'",
                "Player: drag 400 300 400 400 2",
                "Applied viewpoint will be changed: 'Viewpoint' => 'Viewpoint.1'",
                "Player: drag 400 300 500 300 1",
                "Applied viewpoint will be changed: 'Viewpoint.1' => 'Viewpoint.2'",
                "Player: scroll 5",
                "Applied viewpoint will be changed: 'Viewpoint.2' => 'Viewpoint.3'",
                "Player: hold W 20",
                "Applied viewpoint will be changed: 'Viewpoint.3' => 'Viewpoint.4'",
                "ApplicationQuit: Platform");
            using (var project = ralveto.Project.Open(file))
            {
                var c = project.GetViewPoints().OrderBy(v => string.Join("/", v.path)).Select(v => v.LoadRawData5().camera).ToArray();
                Assert.Equal(5, c.Length);
                // the pan: ten frames of a one-unit look axis, 20 times the default pan speed 0.05 each; the view's direction kept
                Assert.Equal(10.0, Distance(c[0], c[1]), 2);
                Assert.True(Dot(c[0], c[1]) > 0.9999, "the pan turned the camera");
                // the turn: the camera stays, its direction turns about the vertical (a level drag does not pitch it)
                Assert.Equal(0.0, Distance(c[1], c[2]), 2);
                Assert.True(Dot(c[1], c[2]) < 0.5, "the right drag did not turn the camera");
                Assert.Equal(c[1].forward.y, c[2].forward.y, 3);
                // the zoom: half a wheel unit (scroll 5) of the default step 90, the direction kept
                Assert.Equal(45.0, Distance(c[2], c[3]), 1);
                Assert.True(Dot(c[2], c[3]) > 0.9999, "the zoom turned the camera");
                // the flight: straight ahead, as far as the held frames took it
                var ahead = Distance(c[3], c[4]);
                Assert.True(ahead > 1, "W held did not move the camera");
                Assert.Equal(ahead, (c[4].position.x - c[3].position.x) * c[3].forward.x + (c[4].position.y - c[3].position.y) * c[3].forward.y
                    + (c[4].position.z - c[3].position.z) * c[3].forward.z, 2);
            }
            System.IO.Directory.Delete(home, true);
        }


        // The orbit (SketchUp navigation: the middle drag orbits): the pivot is where the opening put it, the centre of the
        // visible objects, the origin when there are none (no ray hit moves it); after a zoom 45 away from it, a level
        // drag circles the camera about it and a vertical one tilts it, at the same distance.
        [Fact]
        public void OrbitCirclesThePivotAtItsDistance()
        {
            var home = ViewerProcess.NewHome();
            var file = ViewerProject.Create(home, processed: true);
            var output = ViewerProject.Run(ViewerProject.Install(home),
                "wait 200; click nextButton; wait 10; click sectionCut; wait 20; scroll 5; wait 5; click newViewpoint; wait 20; " +
                "drag 400 300 500 300 2; wait 5; click newViewpoint; wait 20; drag 400 300 400 350 2; wait 5; click newViewpoint; wait 20; quit",
                home, "afterLoadingSceneMode=Mode3d", "navigationMode=SketchUp");

            ViewerProcess.AssertInOrder(output,
                "scene state will changed: Loading => Loaded",
                "Logic changes state: SCENE_SCREEN => SECTION_CUT",
                "Applied viewpoint will be changed: 'Viewpoint.1' => 'Viewpoint.2'",
                "ApplicationQuit: Platform");
            using (var project = ralveto.Project.Open(file))
            {
                var c = project.GetViewPoints().OrderBy(v => string.Join("/", v.path)).Select(v => v.LoadRawData5().camera).ToArray();
                Assert.Equal(3, c.Length);
                var pivot = new vim.CameraTransform5 { position = new vim.Vector3d() };
                Assert.All(c, camera => Assert.Equal(45.0, Distance(camera, pivot), 1));
                Assert.True(Distance(c[0], c[1]) > 10, "the level drag did not circle the camera");
                Assert.True(Dot(c[0], c[1]) < 0.95, "the level drag did not turn the camera");
                Assert.Equal(c[0].forward.y, c[1].forward.y, 3);
                Assert.True(Distance(c[1], c[2]) > 5, "the vertical drag did not move the camera");
                Assert.True(c[2].forward.y - c[1].forward.y > 0.1, "the vertical drag did not tilt the camera");
            }
            System.IO.Directory.Delete(home, true);
        }

        // A saved viewpoint folder's path: a child of a parentless folder "A" is "A/B", the parent's title kept.
        [Fact]
        public void AFolderUnderAParentlessFolderKeepsItsTitleInThePath()
        {
            var parent = new documents.ViewpointCatalogNode("A");
            var child = new documents.ViewpointCatalogNode("B");
            parent.AddChild(child);
            Assert.Equal("A", parent.Id);
            Assert.Equal("A/B", child.Id);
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

    /// <summary>
    /// The 360 image view's camera (view360.CameraController, as View360Controller turns it) on the Unity stand-in's player
    /// loop of the viewer started in this process (StartedViewer).
    /// </summary>
    [Collection("StartedViewer")]
    public class View360NavigationTests
    {
        // A camera authored looking 10 degrees down (the engine reads that pitch back as 350): a small sideways turn keeps
        // the pitch and turns the yaw by the drag.
        [Fact]
        public void ASidewaysTurnKeepsTheAuthoredDownwardPitch()
        {
            var go = new UnityEngine.GameObject("View360Camera");
            go.SetActive(false);
            var camera = go.AddComponent<UnityEngine.Camera>();
            var controller = go.AddComponent<view360.CameraController>();
            typeof(view360.CameraController).GetField("camera", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(controller, camera);
            go.transform.localEulerAngles = new UnityEngine.Vector3(-10, 30, 0);
            go.SetActive(true);
            try
            {
                StartedViewer.Frames(1);
                controller.ModifyRotation(new UnityEngine.Vector2(0, 5));
                var angles = go.transform.localEulerAngles;
                Assert.Equal(350.0, angles.x, 2);
                Assert.Equal(35.0, angles.y, 2);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        // A 360 image wider than 2:1 (500x200) is cropped to 2:1 in its width, 400x200, never grown in its height.
        [Fact]
        public void AWideImageIsCroppedToTwoToOne()
        {
            var go = new UnityEngine.GameObject("View360TextureProcessor");
            var processor = go.AddComponent<view360.View360TextureProcessor>();
            typeof(view360.View360TextureProcessor).GetField("renderMat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(processor, new UnityEngine.Material(UnityEngine.Shader.Find("View360")));
            try
            {
                var texture = processor.ProcessTexture(new UnityEngine.Texture2D(500, 200), 4096, 4096);
                Assert.Equal(400, texture.width);
                Assert.Equal(200, texture.height);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        // The 3D camera's optimizer: two delayed switch-offs asked within its half-second grace (the settings window turned
        // opaque as the window and then its screen report it), then a switch back on (the window turned transparent): once
        // the grace has passed, the camera is still on.
        [Fact]
        public void ACameraSwitchedOnAfterTwoDelayedSwitchOffsStaysOn()
        {
            // the screen changes that earlier steps left pending (each a delayed switch-off of its own) are let pass first
            var optimizer = CameraOptimizer.Instance;
            var settled = UnityEngine.Time.time + 1;
            StartedViewer.Frames(1000, () => UnityEngine.Time.time > settled);
            var screen = application.logic.FeaturesController.Instance.CurrentState;
            var handler = typeof(CameraOptimizer).GetMethod("OnWindowStateWasChangedHandler", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            handler.Invoke(optimizer, new object[] { ui.screens.SettingsWindow.WindowStateEnum.Opaque });
            handler.Invoke(optimizer, new object[] { ui.screens.SettingsWindow.WindowStateEnum.Opaque });
            handler.Invoke(optimizer, new object[] { ui.screens.SettingsWindow.WindowStateEnum.Transparent });
            var end = UnityEngine.Time.time + 1;
            StartedViewer.Frames(1000, () => UnityEngine.Time.time > end);
            Assert.True(optimizer.IsCameraEnabled, "a delayed switch-off turned the camera off after it was switched on (" + screen + " => " + application.logic.FeaturesController.Instance.CurrentState + ")");
            Assert.True(optimizer.GetCamera().enabled);
        }
    }
}

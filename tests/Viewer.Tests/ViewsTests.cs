using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RulerSystem;
using settings;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// Views and measuring: the 3D ruler's label, the section cuts handed to the renderer, viewpoints.
    /// In-process through the viewer's own classes in the viewer started in this process (StartedViewer).
    /// </summary>
    [Collection("StartedViewer")]
    public class ViewsTests
    {
        readonly StartedViewer viewer;

        public ViewsTests(StartedViewer viewer)
        {
            this.viewer = viewer;
        }

        [Fact]
        public void RulerLabelShowsTheDistanceOfTwoPointsInTheLinearUnits()
        {
            var settings = SettingsService.Instance.CurrentSettings;
            var units = settings.LinearUnits;
            // the ruler of the ruler screen (its standard data)
            var data = (RulerWindowData)typeof(RulerWindow).GetField("_standardData", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(aux.Singleton<RulerWindow>.Instance);
            var ruler = data.ruler;

            // one point: nothing to show yet
            ruler.SetOnePoint(new Vector3(1f, 2f, 3f), Vector3.up);
            Assert.False(ruler.TextIsEnabled);

            // the viewer's lengths are feet: 3-4-5 feet apart
            ruler.SetTwoPoints(new Endpoint(new Vector3(1f, 2f, 3f)), new Endpoint(new Vector3(4f, 6f, 3f)));
            Assert.True(ruler.TextIsEnabled);
            settings.LinearUnits = UnitsEnum.Meters;
            settings.DecimalPrecision = MeterAccuracyEnum.METER_0001;
            Assert.Equal("1.524 m", ruler.DisplayValue);
            // the per-axis deltas (UIRulerXYZ) in the model's axes, z up: the 4 feet along the viewer's y are z
            ruler.GetDisplayDelta(out var x, out var y, out var z);
            Assert.Equal(new[] { "0.914 m", "0 m", "1.219 m" }, new[] { x, y, z });
            settings.LinearUnits = UnitsEnum.Feet_And_Inches;
            settings.FractionPrecision2 = FeetAccuracyEnum.FEET_INCH_16;
            Assert.Equal("5'", ruler.DisplayValue);
            settings.LinearUnits = units;
        }

        [Fact]
        public void SectionBoxAndPlaneGoToTheRendererAsTheirPlanes()
        {
            var builder = new SceneBuilder();

            // a box 2 x 4 x 6 around (1, 2, 3), as SectionBoxModel hands it over: each axis a normal and the two
            // offsets of its faces
            builder.SetClippingCube(Vector3.right, -2f, 0f, Vector3.up, -4f, 0f, Vector3.forward, -6f, 0f, true);
            Assert.True(builder.Clipping && builder.IsSectionClipping && builder.IsClippingCube);
            var planes = builder.clippingBoxPlanes;
            Assert.Equal(6, planes.Count);
            Assert.Equal(new Plane(Vector3.right, -2f), planes[0]);
            Assert.Equal(new Plane(-Vector3.right, 0f), planes[1]);
            Assert.Equal(new Plane(Vector3.up, -4f), planes[2]);
            Assert.Equal(new Plane(Vector3.down, 0f), planes[3]);
            Assert.Equal(new Plane(Vector3.forward, -6f), planes[4]);
            Assert.Equal(new Plane(Vector3.back, 0f), planes[5]);

            // a section plane replaces the box
            builder.SetClippingPlane(Vector3.up, -1.5f, true);
            Assert.False(builder.IsClippingCube);
            Assert.Equal(new Plane(Vector3.up, -1.5f), builder.ClippingPlane);
        }

        // The 3D mouse's fit button before any project is loaded: nothing to fit, so the camera stays where it is, as
        // its front, right and top buttons leave it.
        [Fact]
        public void FitWithNoProjectLoadedLeavesTheCamera()
        {
            Assert.Null(SceneBuilder.Instance);
            var advanced = AdvancedCamera.Instance;
            var position = advanced.controlledCamera.transform.position;
            advanced.InjectSpaceWare(new SpaceWareEvent { buttons = int.MinValue | 32 | 64 | 8 });
            StartedViewer.Frames(2);
            Assert.False(advanced.IsFlyCoroutineRunning);
            Assert.Equal(position, advanced.controlledCamera.transform.position);
        }

        // A manual clipping plane over an opened project's scene, switched off at run time, takes its section cut away
        // again.
        [Fact]
        public void ManualClippingPlaneSwitchedOffStopsClipping()
        {
            var file = ViewerProject.Create(viewer.Home, "clipped", processed: true);
            var consolidated = config.StartupSettings.IsBinaryConsolidated;
            var readOnly = LoadedProject.LoadedProjectIsReadOnly;
            var go = new GameObject("ManualClippingPlane");
            var plane = go.AddComponent<ManualClippingPlane>();
            var enabled = typeof(ManualClippingPlane).GetField("penabled", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                StartedViewer.Open("clipped", file);
                enabled.SetValue(plane, true);
                StartedViewer.Frames(2);
                Assert.True(SceneBuilder.Instance.Clipping && SceneBuilder.Instance.IsSectionClipping);
                enabled.SetValue(plane, false);
                StartedViewer.Frames(2);
                Assert.False(SceneBuilder.Instance.IsSectionClipping);
                Assert.False(SceneBuilder.Instance.Clipping);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
                SceneBuilder.Instance?.DisableClipping(true);
                LoadedProject.Close(true);
                LoadedProject.LoadedProjectIsReadOnly = readOnly;
                config.StartupSettings.IsBinaryConsolidated = consolidated;
                config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
            }
        }

        // Views on an opened project, from the start: the 3D scene of the export core's project loaded, the navigation
        // mode chosen, two viewpoints saved from the bottom toolbar (DocumentHelper.CreateNewViewpoint through the
        // viewpoints tree's controller): a new viewpoint has no name and gets the default one, the second the default
        // one numbered; the project's database holds both.
        [Fact]
        public void ViewpointsSavedOnOpenedProjectAreInItsDatabase()
        {
            var home = ViewerProcess.NewHome();
            var file = ViewerProject.Create(home);
            var output = ViewerProject.Run(ViewerProject.Install(home),
                "wait 200; click nextButton; wait 10; click newViewpoint; wait 20; click newViewpoint; wait 20; quit", home, "afterLoadingSceneMode=Mode3d");

            ViewerProcess.AssertInOrder(output,
                "scene state will changed: Loading => Loaded",
                "Player: click newViewpoint",
                "Applied viewpoint will be changed: '' => 'Viewpoint'",
                "Player: click newViewpoint",
                "Applied viewpoint will be changed: 'Viewpoint' => 'Viewpoint.1'",
                "ApplicationQuit: Platform");
            using (var project = ralveto.Project.Open(file))
            {
                var viewpoints = project.GetViewPoints();
                Assert.Equal(new[] { "Viewpoint", "Viewpoint.1" }, viewpoints.Select(v => string.Join("/", v.path)).OrderBy(p => p));
                // each holds the 3D camera it was saved at (what restoring it flies the camera back to)
                Assert.All(viewpoints, v => Assert.NotNull(v.LoadRawData5().camera));
            }
            System.IO.Directory.Delete(home, true);
        }
            // Restoring a viewpoint, from the start: two viewpoints saved from the bottom toolbar as above (both at the camera
        // the scene opens with); a third, "East", stored at another camera (made here as the input: the host cannot move
        // the 3D camera on the stand-in) and made the project's home (as ViewpointsManager.SetHome sets it: the tree's
        // context menu that does it is not wired on the stand-in, see the notes). The next start restores the home
        // viewpoint as it opens the project (ProjectOpener: ViewpointsManager.ApplyHomeViewPointAsync), the bottom
        // toolbar's home button restores it again, and a viewpoint saved then holds the home viewpoint's camera, not the
        // one the scene opened with. With no home viewpoint the home button fits the scene instead.
        [Fact]
        public void HomeViewpointRestoredAtOpenAndFromTheToolbar()
        {
            var home = ViewerProcess.NewHome();
            var file = ViewerProject.Create(home);
            var install = ViewerProject.Install(home);
            var output = ViewerProject.Run(install,
                "wait 200; click nextButton; wait 10; click newViewpoint; wait 20; click newViewpoint; wait 20; click homeToolbar; wait 20; quit", home, "afterLoadingSceneMode=Mode3d");
            ViewerProcess.AssertInOrder(output, "Applied viewpoint will be changed: 'Viewpoint' => 'Viewpoint.1'", "Player: click homeToolbar", "ZoomToFit");
            vim.Vector3d opened, east;
            // the edit is this project's own: the viewer started in this process (StartedViewer) hears no branch change
            // and gets no documents of it
            var branchChanged = ralveto.Project.OnViewerBranchChanged;
            ralveto.Project.OnViewerBranchChanged = null;
            using (var project = ralveto.Project.Open(file))
            {
                project.DisableDocumentCache();
                var raw = project.GetViewPoints().Single(v => v.path.Last() == "Viewpoint.1").LoadRawData5();
                opened = raw.camera.position;
                raw.camera.position = east = new vim.Vector3d { x = opened.x - 10, y = opened.y + 12, z = opened.z + 3 };
                Assert.True(project.AddUserViewPoint(Guid.NewGuid().ToString("N"), new List<string> { "East" }, 2, raw, out var viewpoint).IsOk);
                project.HomeViewPoint = viewpoint;
                Assert.Equal(viewpoint.UUID, project.HomeViewPointUUID);
            }
            ralveto.Project.OnViewerBranchChanged = branchChanged;

            output = ViewerProject.Run(install,
                "wait 200; click nextButton; wait 10; click homeToolbar; wait 20; click newViewpoint; wait 20; quit", home, "afterLoadingSceneMode=Mode3d");
            ViewerProcess.AssertInOrder(output,
                "apply setting stored in view point",
                "Applied viewpoint will be changed: '' => 'East'",
                "scene state will changed: Loading => Loaded",
                "Player: click homeToolbar",
                "apply setting stored in view point",
                "Player: click newViewpoint",
                "ApplicationQuit: Platform");
            using (var project = ralveto.Project.Open(file))
            {
                var viewpoints = project.GetViewPoints();
                Assert.Equal(new[] { "East", "Viewpoint", "Viewpoint.1", "Viewpoint.2" }, viewpoints.Select(v => v.path.Last()).OrderBy(p => p));
                var restored = viewpoints.Single(v => v.path.Last() == "Viewpoint.2").LoadRawData5().camera.position;
                Assert.Equal(east.x, restored.x, 2);
                Assert.Equal(east.y, restored.y, 2);
                Assert.Equal(east.z, restored.z, 2);
            }
            System.IO.Directory.Delete(home, true);
        }
    }
}

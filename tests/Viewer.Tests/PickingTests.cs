using System;
using System.Linq;
using System.Reflection;
using PropsHelper;
using RulerSystem;
using settings;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// Picking in the 3D view, in-process on the viewer started in this process (StartedViewer), on the export
    /// core's project whose scene holds the walls' geometry as the scene processor converts it (ViewerProject.Create with
    /// geometry: each wall an object with its box's triangles, the objects' bounding-volume tree), opened as
    /// Platform.OpenPassedProject opens it, the camera in front of the walls. A click in the 3D view casts the camera's ray
    /// through SceneBuilder.Raycast: the part's tree, then the wall's triangles in the StreamVIM stand-in. The walls in the
    /// scene (feet, y up): wall i from (2i, 0, 0) m to (2i + 1, 3, 0.2) m.
    /// </summary>
    [Collection("StartedViewer")]
    public class PickingTests : IDisposable
    {
        const float Feet = 1 / 0.3048f;
        readonly bool consolidated = config.StartupSettings.IsBinaryConsolidated, readOnly = LoadedProject.LoadedProjectIsReadOnly;
        static SceneBuilder.ITreeModel Model => SceneBuilder.Instance.TreeModel;
        static int opened;

        public PickingTests(StartedViewer viewer)
        {
            var folder = "picking" + ++opened;
            var file = ViewerProject.Create(viewer.Home, folder, geometry: true);
            StartedViewer.Open(folder, file);
            StartedViewer.Frames(10);
            // the camera in front of the walls, looking along z at all three
            aux.Singleton<AdvancedCamera>.Instance.FitCameraByAABB(Vector3.forward, Vector3.zero, new Vector3(5, 3, 0.2f) * Feet, true);
            StartedViewer.Frames(5);
        }

        public void Dispose()
        {
            PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode)?.SetIsVisible(false);
            LoadedProject.Close(true);
            LoadedProject.LoadedProjectIsReadOnly = readOnly;
            config.StartupSettings.IsBinaryConsolidated = consolidated;
            config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
        }

        // A wall clicked in the 3D view is selected; a click on the empty space between two walls clears the selection;
        // another wall clicked is selected and the properties panel shows its properties. The clicks are the host's (the
        // mouse pressed and released there) in the scene screen, opened by the top toolbar's issue tracker button
        // (modeIssueTracker) as from the navigation-mode screen at start: its mode's 3D click handler selects
        // (MouseClicks3D → Clicks3D → Clicks3DConnectionDefault → Clicks3DHelper.Click).
        [Fact]
        public void ClickedWallIsSelectedAndShowsItsProperties()
        {
            var features = aux.Singleton<application.logic.FeaturesController>.Instance;
            UnityEngine.Object.FindObjectsOfType<Transform>().First(t => t.name == "modeIssueTracker").SendMessage("FireOnClick", SendMessageOptions.DontRequireReceiver);
            StartedViewer.Frames(30, () => features.CurrentState == application.logic.ScreensEnum.SCENE_SCREEN);
            Assert.Equal(application.logic.ScreensEnum.SCENE_SCREEN, features.CurrentState);
            StartedViewer.Frames(10);
            HostClick(Front(2));
            Assert.Equal(new[] { "Wall 3" }, TreeTests.Selected());
            HostClick(new Vector3(1.5f, 1.5f, 0) * Feet); // between the first two walls
            Assert.Empty(TreeTests.Selected());
            HostClick(Front(1));
            Assert.Equal(new[] { "Wall 2" }, TreeTests.Selected());

            // the properties panel shown (as the scene screen shows it): the clicked wall's properties
            PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode).SetIsVisible(true);
            var props = TreeTests.Properties(DrawPropertiesMode.LastInteracted, "Wall 2");
            Assert.Contains(props, p => p.Category == "Identity" && p.Name == "Mark" && p.Value == "W2");
            Assert.Contains(props, p => p.Category == "Dimensions" && p.Name == "Length" && p.Value == "2000");
        }

        // Find in the properties panel (its find field over the clicked wall's properties): text typed there marks the
        // matching value; the text cleared leaves no property marked; text that matches nothing and the find bar's
        // "previous" button select no match.
        [Fact]
        public void FindInThePropertiesPanelMarksMatchesUntilCleared()
        {
            var features = aux.Singleton<application.logic.FeaturesController>.Instance;
            UnityEngine.Object.FindObjectsOfType<Transform>().First(t => t.name == "modeIssueTracker").SendMessage("FireOnClick", SendMessageOptions.DontRequireReceiver);
            StartedViewer.Frames(30, () => features.CurrentState == application.logic.ScreensEnum.SCENE_SCREEN);
            StartedViewer.Frames(10);
            HostClick(Front(1));
            var facade = PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode);
            facade.SetIsVisible(true);
            TreeTests.Properties(DrawPropertiesMode.LastInteracted, "Wall 2");
            StartedViewer.Frames(10);

            var finder = (PropertiesFinder)typeof(PropertiesFacade).GetField("searchComponent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(facade);
            var context = (PropertiesFinder.Context)typeof(PropertiesFinder).GetField("context", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(finder);
            var categories = (System.Collections.Generic.List<PropertiesCategoryPresenter>)typeof(PropertiesFinder).GetField("categories", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(finder);
            var props = categories.SelectMany(c => { var list = new System.Collections.Generic.List<PropertiesPropertyPresenter>(); c.ForEachProp(list.Add); return list; }).ToList();
            var mark = props.Single(p => p.Name == "Mark");

            context.FilterView.TextField.text = "W2";
            StartedViewer.Frames(5);
            Assert.NotEqual(PropertiesPropertyPresenter.FindSelectState.NONE, mark.ValueFindState);

            context.FilterView.TextField.text = "";
            StartedViewer.Frames(5);
            Assert.All(props, p => Assert.Equal(PropertiesPropertyPresenter.FindSelectState.NONE, p.ValueFindState));
            Assert.All(props, p => Assert.Equal(PropertiesPropertyPresenter.FindSelectState.NONE, p.NameFindState));

            context.FilterView.TextField.text = "no such text";
            StartedViewer.Frames(5);
            context.SelectPrevFinded.onClick.Invoke();
            Assert.All(props, p => Assert.Equal(PropertiesPropertyPresenter.FindSelectState.NONE, p.ValueFindState));
            context.FilterView.TextField.text = "";
        }

        // The host's left click at the world point's place on the screen (pressed, then released in the next frame), longer
        // after the last than the double-click interval (a click within it is the second of a double click). The camera
        // first faces the point, so that it lies in the middle of the 3D view (a press over a panel's window is the window's).
        static void HostClick(Vector3 world)
        {
            aux.Singleton<AdvancedCamera>.Instance.FitCameraByAABB(Vector3.forward, world - Vector3.one, world + Vector3.one, true);
            System.Threading.Thread.Sleep((int)(MouseClicks3D.doubleClickInterval * 1000) + 100);
            StartedViewer.Frames(2);
            UnityEngine.StandIn.HostInput.MoveMouse(aux.UnityHelpers.Camera3d.WorldToScreenPoint(world));
            StartedViewer.Frames(2);
            UnityEngine.StandIn.HostInput.Press(KeyCode.Mouse0);
            StartedViewer.Frames(1);
            UnityEngine.StandIn.HostInput.Release(KeyCode.Mouse0);
            StartedViewer.Frames(5);
        }

        // Fit to selection: a right-click on a wall in the 3D view selects it (nothing selected before) and opens the 3D
        // context menu, whose "Focus on objects" flies the camera to frame the selection's bounds (the wall's leaf box in
        // the part's tree) along its view direction: the wall's middle then is the view's middle, its corners in view.
        [Fact]
        public void FocusOnTheClickedWallFramesItsBounds()
        {
            var menu = new System.Collections.Generic.List<ContextMenu_3D.DropdownActon>();
            Clicks3DHelper.ClickAndShowContextMenu(UI(Front(2)), () => menu = Clicks3DHelper.Get3DMenuActions());
            Assert.Equal(new[] { "Wall 3" }, TreeTests.Selected());
            Assert.True(Model.GetIsSelectedAABB(out var min, out var max));
            Assert.True(Vector3.Distance(new Vector3(4, 0, 0) * Feet, min) < 0.01f, min.ToString());
            Assert.True(Vector3.Distance(new Vector3(5, 3, 0.2f) * Feet, max) < 0.01f, max.ToString());

            var camera = aux.UnityHelpers.Camera3d;
            var before = Vector3.Distance(camera.transform.position, (min + max) / 2);
            menu.Single(a => a.Title == aux.UserText.FocusOnObjects).Invoke();
            StartedViewer.Frames(5);
            StartedViewer.Frames(1000, () => !aux.Singleton<AdvancedCamera>.Instance.IsFlyCoroutineRunning);
            Assert.True(Vector3.Distance(camera.transform.position, (min + max) / 2) < before);
            var middle = camera.WorldToScreenPoint((min + max) / 2);
            Assert.True(Mathf.Abs(middle.x - camera.pixelWidth / 2f) < 1 && Mathf.Abs(middle.y - camera.pixelHeight / 2f) < 1, middle.ToString());
            foreach (var corner in new[] { min, max, new Vector3(min.x, max.y, min.z), new Vector3(max.x, min.y, min.z) })
            {
                var point = camera.WorldToScreenPoint(corner);
                Assert.True(point.x >= 0 && point.x <= camera.pixelWidth && point.y >= 0 && point.y <= camera.pixelHeight && point.z > 0, point.ToString());
            }
        }

        // An issue placed at a wall of the opened local project gets a location prop (Markers2.GetIssueLocationIfEnabled
        // through SceneBuilder.FillMarkerProp), with no room, as the walls' project holds none.
        [Fact]
        public void IssueAtAWallOfTheOpenedProjectGetsItsLocation()
        {
            var (result, prop) = Markers2.GetIssueLocationIfEnabled(System.Threading.CancellationToken.None, Front(1)).GetAwaiter().GetResult();
            Assert.True(result.IsOk);
            Assert.NotNull(prop);
            Assert.Null(prop.Room);
        }

        // Measuring: the ruler screen's distance ruler (NearestPointsStrategy) takes a point from each double click in the
        // 3D view (its polygon raycast's hit on the scene's triangles, as its double-click motion hands it the camera's
        // ray): a point on the first wall's front and one on the third's, 4 m apart, and the ruler's label shows that
        // distance in the user's units (metres, then feet and inches). A double click on empty space moves no point.
        [Fact]
        public void RulerBetweenTwoPickedPointsShowsTheirDistance()
        {
            var settings = SettingsService.Instance.CurrentSettings;
            var units = settings.LinearUnits;
            // the ruler screen's modes and its ruler's visuals are prefab content, deeper than the ruler window's blank
            // placeholder holds them: the distance mode and its ruler data made as the stand-in makes missing art
            var strategy = UnityEngine.Object.Instantiate(Resources.Load<NearestPointsStrategy>("DynamicUI/" + nameof(NearestPointsStrategy)));
            var data = UnityEngine.Object.Instantiate(Resources.Load<EditorRulerData>("DynamicUI/" + nameof(EditorRulerData)));
            try
            {
                strategy.Activate(data);
                var ruler = data._ruler;

                DoubleClick(strategy, Front(0));
                DoubleClick(strategy, Front(2));
                Near(Front(0), ruler.first.pos);
                Near(Front(2), ruler.second.pos);
                settings.LinearUnits = UnitsEnum.Meters;
                Assert.Equal("4 m", ruler.DisplayValue);
                settings.LinearUnits = UnitsEnum.Feet_And_Inches;
                Assert.Equal("13' - 1 15/32\"", ruler.DisplayValue); // 157.48 inches

                // empty space between the first two walls: no point moves
                DoubleClick(strategy, new Vector3(1.5f, 1.5f, 0) * Feet);
                Near(Front(0), ruler.first.pos);
                Near(Front(2), ruler.second.pos);
            }
            finally
            {
                settings.LinearUnits = units;
                UnityEngine.Object.Destroy(strategy.gameObject);
                UnityEngine.Object.Destroy(data.gameObject);
            }
        }

        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.001f, $"{expected} != {actual}");

        // The strategy's double-click motion raised with the camera's ray through the world point's place on the screen.
        static void DoubleClick(NearestPointsStrategy strategy, Vector3 world)
        {
            var camera = aux.UnityHelpers.Camera3d;
            var ray = new MotionInput.RayRef(camera.ScreenPointToRay(camera.WorldToScreenPoint(world)));
            typeof(NearestPointsStrategy).GetMethod("DoubleClickMotionHandler", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(strategy, new object[] { null, ray });
            StartedViewer.Frames(2);
        }

        // the UI point of a world point (the 3D view's clicks come in UI points)
        static Vector2 UI(Vector3 world) => aux.UnityHelpers.AdoptCameraToUI(aux.UnityHelpers.Camera3d.WorldToScreenPoint(world));

        // the middle of wall i's front face (z = 0)
        static Vector3 Front(int i) => new Vector3(2 * i + 0.5f, 1.5f, 0) * Feet;
    }
}

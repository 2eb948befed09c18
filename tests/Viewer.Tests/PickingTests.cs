using System;
using System.Linq;
using System.Reflection;
using PropsHelper;
using RulerSystem;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// Picking in the 3D view (issue 21), in-process on the viewer started in this process (StartedViewer), on the export
    /// core's project whose scene holds the walls' geometry as the scene processor converts it (ViewerProject.Create with
    /// geometry: each wall an object with its box's triangles, the objects' bounding-volume tree), opened as
    /// Platform.OpenPassedProject opens it. A click in the 3D view (Clicks3DHelper.Click, as the scene screen's click
    /// handler calls it) casts the camera's ray through SceneBuilder.Raycast: the part's tree, then the wall's triangles in
    /// the StreamVIM stand-in. The walls in the scene (feet, y up): wall i from (2i, 0, 0) m to (2i + 1, 3, 0.2) m.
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
            config.StartupSettings.IsBinaryConsolidated = true;
            config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.Mode3d;
            Assert.True(aux.Singleton<ProjectOpener>.Instance.Open(folder, new ralveto.ProjectReference(aux.ProjectHelper.ToACanonicalForm(file))));
            StartedViewer.Frames(3000, () => LoadedProject.Instance != null && SceneLoader.Instance.SceneState == SceneLoader.StateEnum.Loaded);
            Assert.Equal(SceneLoader.StateEnum.Loaded, SceneLoader.Instance.SceneState);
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

        // A wall clicked in the 3D view is selected and the properties panel shows its properties; another wall clicked
        // shows its own; a click on the empty space above the walls clears the selection.
        [Fact]
        public void ClickedWallIsSelectedAndShowsItsProperties()
        {
            PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode).SetIsVisible(true);

            Click(Front(1));
            Assert.Equal(new[] { "Wall 2" }, TreeTests.Selected());
            var props = TreeTests.Properties(DrawPropertiesMode.LastInteracted, "Wall 2");
            Assert.Contains(props, p => p.Category == "Identity" && p.Name == "Mark" && p.Value == "W2");
            Assert.Contains(props, p => p.Category == "Dimensions" && p.Name == "Length" && p.Value == "2000");

            Click(Front(2));
            Assert.Equal(new[] { "Wall 3" }, TreeTests.Selected());
            Assert.Contains(TreeTests.Properties(DrawPropertiesMode.LastInteracted, "Wall 3"), p => p.Name == "Mark" && p.Value == "W3");

            Click(new Vector3(2.5f, 4, 0) * Feet); // above the walls
            Assert.Empty(TreeTests.Selected());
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

        // A click in the 3D view at the world point's place on the screen.
        static void Click(Vector3 world)
        {
            Clicks3DHelper.Click(UI(world));
            StartedViewer.Frames(5);
        }

        // the UI point of a world point (the 3D view's clicks come in UI points)
        static Vector2 UI(Vector3 world) => aux.UnityHelpers.AdoptCameraToUI(aux.UnityHelpers.Camera3d.WorldToScreenPoint(world));

        // the middle of wall i's front face (z = 0)
        static Vector3 Front(int i) => new Vector3(2 * i + 0.5f, 1.5f, 0) * Feet;
    }
}

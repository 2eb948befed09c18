using System;
using System.Linq;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The 3D scene screen from the start: the navigation-mode screen's next button opens the scene screen with its 3D panels
    /// (Panels3D, made on the stand-in's blank controls), and the host's mouse moves its camera there.
    /// </summary>
    public class ScenePanelsTests
    {
        // On the export core's project: the scene screen, in its default walk and hybrid navigation: a right-button drag
        // turns the camera in place (a walking move that steps, a pan or a zoom, needs the rig's collision capsule: prefab
        // content); a viewpoint saved before and after the turn shows it.
        [Fact]
        public void SceneScreenOpensFromTheStartAndItsCameraTurns()
        {
            var home = ViewerProcess.NewHome();
            var file = ViewerProject.Create(home, processed: true);
            var output = ViewerProject.Run(ViewerProject.Install(home),
                "wait 200; click nextButton; wait 30; click newViewpoint; wait 20; drag 400 300 500 300 1; wait 5; click newViewpoint; wait 20; quit",
                home, "afterLoadingSceneMode=Mode3d");

            ViewerProcess.AssertInOrder(output,
                "scene state will changed: Loading => Loaded",
                "Logic changes state: SELECT_NAVIGATION_MODE_SCREEN => SCENE_SCREEN",
                "Applied viewpoint will be changed: '' => 'Viewpoint'",
                "Player: drag 400 300 500 300 1",
                "Applied viewpoint will be changed: 'Viewpoint' => 'Viewpoint.1'",
                "ApplicationQuit: Platform");
            Assert.DoesNotContain("SCENE_SCREEN => SELECT_NAVIGATION_MODE_SCREEN", output.Substring(output.IndexOf("Player: click nextButton", StringComparison.Ordinal)));
            using (var project = ralveto.Project.Open(file))
            {
                var c = project.GetViewPoints().OrderBy(v => string.Join("/", v.path)).Select(v => v.LoadRawData5().camera).ToArray();
                Assert.Equal(2, c.Length);
                // the turn: the camera stays, its direction turns about the vertical
                Assert.Equal(0.0, Distance(c[0], c[1]), 2);
                Assert.True(Dot(c[0], c[1]) < 0.5, "the right drag did not turn the camera");
                Assert.Equal(c[0].forward.y, c[1].forward.y, 3);
            }
            System.IO.Directory.Delete(home, true);
        }

        // On the project with the walls' geometry (ViewerProject.Create geometry: true): the 3D view's area is the 3D node of
        // the Panels3D windows tree, sized from the tree's root holder when the panels open; at the first open (the next
        // button) the tree has not started (its 3D node not yet under its root), so the view has no area until the panels
        // open again: the top toolbar's issue tracker mode and back to the 3D mode. The tree's root holder is a blank
        // (100x100), so the 3D view is the 100x100 square under the top toolbar (81 high) at the left: its centre is 50 637.
        // The home button fits the scene (the camera looks along the walls' row at mid height), a click at the view's
        // centre picks the first wall; the bottom toolbar's hide hides it, its undo shows it again, its redo hides it
        // again. The viewpoint saved after each step holds the scene's visual operations (SceneBuilder's
        // VisualOperationEnum: 1 Hide).
        [Fact]
        public void PickedWallHiddenUndoneAndRedoneFromTheToolbar()
        {
            var home = ViewerProcess.NewHome();
            var file = ViewerProject.Create(home, geometry: true);
            var output = ViewerProject.Run(ViewerProject.Install(home),
                "wait 200; click nextButton; wait 30; click modeIssueTracker; wait 30; click mode3d; wait 30; click homeToolbar; wait 30; press 50 637; wait 20; click newViewpoint; wait 20; " +
                "click hide; wait 20; click newViewpoint; wait 20; click undoBtn; wait 20; click newViewpoint; wait 20; " +
                "click redoBtn; wait 20; click newViewpoint; wait 20; quit",
                home, "afterLoadingSceneMode=Mode3d");

            ViewerProcess.AssertInOrder(output,
                "Logic changes state: SELECT_NAVIGATION_MODE_SCREEN => SCENE_SCREEN",
                "Player: press 50 637",
                "Applied viewpoint will be changed: '' => 'Viewpoint'",
                "Player: click hide",
                "Applied viewpoint will be changed: 'Viewpoint' => 'Viewpoint.1'",
                "Player: click undoBtn",
                "Applied viewpoint will be changed: 'Viewpoint.1' => 'Viewpoint.2'",
                "Player: click redoBtn",
                "Applied viewpoint will be changed: 'Viewpoint.2' => 'Viewpoint.3'",
                "ApplicationQuit: Platform");
            using (var project = ralveto.Project.Open(file))
            {
                var saved = project.GetViewPoints().OrderBy(v => string.Join("/", v.path))
                    .Select(v => v.LoadRawData5().visualOperations ?? new System.Collections.Generic.List<vim.SearchProto.VisualOperation>()).ToArray();
                var ops = saved.Select(l => l.Select(o => o.op).ToArray()).ToArray();
                Assert.Equal(4, ops.Length);
                // the hide is over the picked wall, one entity (the toolbar's hide with nothing selected saves a Hide over an
                // empty selection), and the redo hides that same entity again
                var hides = saved.Select(l => l.SingleOrDefault(o => o.op == 1)).ToArray();
                var picked = Assert.Single(hides[1].selection.items).selection_cond?.storage_slot;
                Assert.Equal(1, picked?.count);
                Assert.Equal(picked.storage, Assert.Single(hides[3].selection.items).selection_cond?.storage_slot?.storage);
                Assert.DoesNotContain(1, ops[0]);
                Assert.Contains(1, ops[1]);
                Assert.DoesNotContain(1, ops[2]);
                Assert.Contains(1, ops[3]);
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

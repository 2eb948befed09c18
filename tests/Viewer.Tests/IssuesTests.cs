using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto;
using Xunit;

namespace Viewer.Tests
{
    using Marker = vim.Marker;

    /// <summary>
    /// The viewer started in this process as the host example starts it (Player.ViewerScene.Load, then frames of the
    /// Unity stand-in's player loop), once for the issue tests, with its own HOME; never quit here (the viewer's quit
    /// ends its process).
    /// </summary>
    public sealed class StartedViewer
    {
        public readonly string Home = ViewerProcess.NewHome();

        public StartedViewer()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Home, "tmp"));
            UnityEngine.StandIn.Player.Initialize();
            Player.ViewerScene.Load(typeof(Markers2).Assembly);
            Frames(30);
        }

        public static void Frames(int count, Func<bool> until = null)
        {
            for (int i = 0; i < count && (until == null || !until()); i++)
            {
                UnityEngine.StandIn.Player.Frame();
                System.Threading.Thread.Sleep(5);
            }
        }
    }

    [CollectionDefinition("StartedViewer")]
    public class StartedViewerCollection : ICollectionFixture<StartedViewer> { }

    /// <summary>
    /// Issues (markers) through the viewer's own classes on local projects: an issue made as Markers2 makes it at a
    /// viewpoint (camera) with a markup comment on its screenshot, commented, its status and assignee changed through
    /// MarkersHelper, the list filtered by the tracker's filter core, the issues exported by IssuesExporter to a
    /// .bcfzip and imported by IssuesImporterBCF into another project.
    /// </summary>
    [Collection("StartedViewer")]
    public class IssuesTests
    {
        readonly StartedViewer viewer;

        public IssuesTests(StartedViewer viewer)
        {
            this.viewer = viewer;
        }

        Project OpenProject(string name)
        {
            Utils.GlobalConfig.WorkingFolder = Path.Combine(viewer.Home, "projects");
            Directory.CreateDirectory(Utils.GlobalConfig.WorkingFolder);
            var project = Project.OpenOrCreate(ProjectReference.MakeFilePath(name));
            Marker.api.CloseProject();
            Assert.True(Marker.api.OpenProject(project.GetProjectReference(), project).IsOk);
            return project;
        }

        // As Markers2.UserFinishedMarkerCreation adds an issue made in the markup editor: the camera of the view, the
        // screenshot with the editor's markups as its first comment.
        static Marker CreateIssue(string title, vim.Vector3 position)
        {
            var camera = new Marker.CameraTransform(position, new vim.Vector3 { x = 0, y = 0, z = 1 }, new vim.Vector3 { x = 0, y = 1, z = 0 }, 60);
            var marker = new Marker(new Marker.NewArgs { title = title, reporter = "a@example.com", camera = camera });
            var screenshot = new UnityEngine.Texture2D(64, 48);
            var arrow = new markup.ArrowMarkupData(new UnityEngine.Vector2(4, 4), new UnityEngine.Vector2(40, 30)).Convert2Raw();
            var markups = aux.MarkupHelper.ConvertMarkupsForIssueSave(new List<markup.IRawData> { arrow });
            var comment = Markers2.CreateMarkupComment(new aux.SnapshotAndPreview(screenshot, false, true), markups, null, 0);
            Marker.api.Add(marker, comment, vim.SMarkerOperation.Src.Regular);
            return marker;
        }

        // The progress screen runs the process it was given (ProgressScreen.Run). On the stand-in's blank windows the
        // change to PROGRESS_SCREEN faults in another window's handler before the screen starts its runner, and the
        // screen's own view can't refresh (its animation holder is blank): its view is hidden and the runner it makes
        // is started here.
        static void RunProgress()
        {
            var controller = aux.Singleton<ui.screens.ProgressScreenController>.Instance;
            StartedViewer.Frames(5);
            var process = controller.CurrentProcess;
            Assert.NotNull(process);
            controller.Holder.setEnabled(false);
            new async.UnityProcessRuner(controller, process).Run();
            StartedViewer.Frames(500, () => process.IsCompleted);
            Assert.True(process.IsCompleted);
        }

        [Fact]
        public void IssueWithMarkupIsCommentedChangedExportedToBcfzipAndImportedIntoAnotherProject()
        {
            OpenProject("source");
            var issue = CreateIssue("Beam too low", new vim.Vector3 { x = 10, y = 5, z = -3 });
            MarkersHelper.ChangeStatus(issue, Marker.StatusEnum.Solved);
            MarkersHelper.ChangeAssignee(issue, "b@example.com");
            Markers2.Send(issue, new List<Marker.Comment> { new Marker.TextComment("b@example.com", "raise by 200 mm") });
            // the harmless mistake: an issue whose title was cleared
            var untitled = CreateIssue("Duct", new vim.Vector3 { x = 1, y = 2, z = 3 });
            MarkersHelper.ChangeTitle(untitled, null);
            Assert.Equal(string.Empty, untitled.Title);

            var path = Path.Combine(viewer.Home, "issues.bcf");
            new IssuesExporter().Export(path, new List<Marker> { issue, untitled }, false);
            RunProgress();
            Assert.True(File.Exists(path));

            OpenProject("target");
            new IssuesImporterBCF().Import(path);
            RunProgress();
            Marker.api.GetAllLoaded(out var all);
            Assert.Equal(2, all.Count);
            var copy = Assert.Single(all, m => m.Title == "Beam too low");
            Assert.Equal(Marker.StatusEnum.Solved, copy.Status);
            Assert.Equal("b@example.com", copy.Assigned);
            Assert.Equal("raise by 200 mm", Assert.Single(copy.Comments.OfType<Marker.TextComment>()).Text);
            Assert.True(vim.Vector3.IsEquals(issue.Camera.Position, copy.Camera.Position, 0.001f));
            Assert.NotNull(copy.GetSnapshot());
        }
    }
}

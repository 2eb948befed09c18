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
    /// The viewer started as the host example starts it (Player.ViewerScene.Load, then frames of the Unity stand-in's
    /// player loop), once for the issue tests, with its own HOME, in its own application domain of this process: the
    /// stand-in's scene and the viewer's singletons are its own, apart from the other in-process tests. Never quit here
    /// (the viewer's quit ends its process).
    /// </summary>
    public sealed class IssuesViewer : MarshalByRefObject
    {
        static IssuesViewer instance;
        public string Home;

        // The HOME of the started viewer (made by the first Run).
        public static string HomeFolder => instance.Home;

        // Runs the issue test's body (a static method of IssuesTests taking the HOME) in the viewer's domain.
        public static void Run(string test)
        {
            if (instance == null)
            {
                var setup = new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
                };
                var domain = AppDomain.CreateDomain("viewer-issues", null, setup);
                instance = (IssuesViewer)domain.CreateInstanceAndUnwrap(typeof(IssuesViewer).Assembly.FullName, typeof(IssuesViewer).FullName);
            }
            var error = instance.Invoke(test);
            Assert.True(error == null, error);
        }

        public IssuesViewer()
        {
            Home = ViewerProcess.NewHome();
            Environment.SetEnvironmentVariable("HOME", Home);
            UnityEngine.StandIn.Player.Initialize();
            Player.ViewerScene.Load(typeof(Markers2).Assembly);
            Frames(30);
        }

        string Invoke(string test)
        {
            try
            {
                typeof(IssuesTests).GetMethod(test).Invoke(null, new object[] { Home });
                return null;
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                return e.InnerException.ToString();
            }
        }

        public override object InitializeLifetimeService() => null;

        public static void Frames(int count, Func<bool> until = null)
        {
            for (int i = 0; i < count && (until == null || !until()); i++)
            {
                UnityEngine.StandIn.Player.Frame();
                System.Threading.Thread.Sleep(5);
            }
        }
    }

    /// <summary>
    /// Issues (markers) through the viewer's own classes on local projects: an issue made as Markers2 makes it at a
    /// viewpoint (camera) with a markup comment on its screenshot, commented, its status and assignee changed through
    /// MarkersHelper, the list filtered by the tracker's filter core, the issues exported by IssuesExporter to a
    /// .bcf (the BCF zip the tracker's save dialog offers as BCF) and imported by IssuesImporterBCF into another project.
    /// </summary>
    [CollectionDefinition("viewer issues", DisableParallelization = true)]
    public class ViewerIssuesCollection { }

    // run apart from the other tests (after them), as the started viewer's frames and threads take the machine
    [Collection("viewer issues")]
    public class IssuesTests
    {
        static Project OpenProject(string home, string name)
        {
            Utils.GlobalConfig.WorkingFolder = Path.Combine(home, "projects");
            Directory.CreateDirectory(Utils.GlobalConfig.WorkingFolder);
            var project = Project.OpenOrCreate(ProjectReference.MakeFilePath(name));
            // as RevisionControl.MarkesrApi_OpenProject opens the issues of a project when the viewer's binaries are
            // consolidated (otherwise it asks the local service's ViewerMaster, not started here)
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
            Markers2.Instance.CreateInnerIssue(marker);
            return marker;
        }

        // The progress screen runs the process it was given (ProgressScreen.Run) in frames, and lets it go when done.
        static void RunProgress(Func<bool> done)
        {
            var controller = aux.Singleton<ui.screens.ProgressScreenController>.Instance;
            IssuesViewer.Frames(1000, () => controller.CurrentProcess == null && done());
            Assert.True(done());
        }

        [Fact]
        public void IssueWithMarkupIsCommentedChangedExportedToBcfAndImportedIntoAnotherProject() => IssuesViewer.Run(nameof(ExportImport));

        public static void ExportImport(string home)
        {
            OpenProject(home, "source");
            var issue = CreateIssue("Beam too low", new vim.Vector3 { x = 10, y = 5, z = -3 });
            MarkersHelper.ChangeStatus(issue, Marker.StatusEnum.Solved);
            MarkersHelper.ChangeAssignee(issue, "b@example.com");
            // as the chat panel sends what was typed (GUIMarkerChat.HandleSend); an empty message makes no comment
            Assert.Empty(MarkersHelper.GetComments(new ChatMessageController.Data(new List<MarkerMessageContent.Attach>(), ""), out _, out _, out _));
            Markers2.Send(issue, MarkersHelper.GetComments(new ChatMessageController.Data(new List<MarkerMessageContent.Attach>(), "raise by 200 mm"), out _, out _, out _));
            // the harmless mistake: an issue whose title was cleared
            var untitled = CreateIssue("Duct", new vim.Vector3 { x = 1, y = 2, z = 3 });
            MarkersHelper.ChangeTitle(untitled, null);
            Assert.Equal(string.Empty, untitled.Title);

            var path = Path.Combine(home, "issues.bcf");
            new IssuesExporter().Export(path, new List<Marker> { issue, untitled }, false);
            RunProgress(() => File.Exists(path));

            OpenProject(home, "target");
            new IssuesImporterBCF().Import(path);
            var all = new List<Marker>();
            RunProgress(() => { Marker.api.GetAllLoaded(out all); return all.Count == 2; });
            Assert.Equal(2, all.Count);
            var copy = Assert.Single(all, m => m.Title == "Beam too low");
            Assert.Equal(Marker.StatusEnum.Solved, copy.Status);
            Assert.Equal("b@example.com", copy.Assigned);
            Assert.Equal("raise by 200 mm", Assert.Single(copy.Comments.OfType<Marker.TextComment>()).Text);
            Assert.True(vim.Vector3.IsEquals(issue.Camera.Position, copy.Camera.Position, 0.001f));
            Assert.NotNull(copy.GetSnapshot());
            // the viewer's store holds them as the tracker's list shows them
            Assert.Contains(Markers2.Instance.markers, c => c.data.GUID == copy.GUID);
            Assert.Single(all, m => string.IsNullOrEmpty(m.Title));
        }

        [Fact]
        public void TrackerFilterRulesCombineStatusAssigneeAndSearchText() => IssuesViewer.Run(nameof(FilterRules));

        public static void FilterRules(string home)
        {
            OpenProject(home, "filters");
            var solved = CreateIssue("Beam too low", new vim.Vector3 { x = 10, y = 5, z = -3 });
            MarkersHelper.ChangeStatus(solved, Marker.StatusEnum.Solved);
            MarkersHelper.ChangeAssignee(solved, "b@example.com");
            var open = CreateIssue("Beam clash", new vim.Vector3 { x = 1, y = 0, z = 0 });
            var untitled = CreateIssue("Duct", new vim.Vector3 { x = 2, y = 0, z = 0 });
            MarkersHelper.ChangeTitle(untitled, string.Empty);
            // the viewer's store (Markers2): the components of this project's issues
            var issues = Markers2.Instance.markers.Where(c => Marker.api.GetLoaded(c.data.GUID) != null).ToList();
            Assert.Equal(3, issues.Count);
            var core = new issue.filter.IssuesFilteringCore();
            List<string> Shown() => issues.Where(core.MatchFilter).Select(c => c.data.Title).OrderBy(t => t).ToList();

            Assert.Equal(new[] { "", "Beam clash", "Beam too low" }, Shown());
            var preset = new issue.filter.FilteringPreset();
            preset.Add(issue.filter.IssueFilterRuleType.ByStatus, new issue.filter.FilteringRule(new HashSet<string> { issue.filter.StatusCoreFilter.ConvertToId(Marker.StatusEnum.Open) }));
            core.ApplyPreset(preset);
            Assert.Equal(new[] { "", "Beam clash" }, Shown());
            // NOT turns the status rule around
            preset.Add(issue.filter.IssueFilterRuleType.ByStatus, new issue.filter.FilteringRule(new HashSet<string> { issue.filter.StatusCoreFilter.ConvertToId(Marker.StatusEnum.Open) }, issue.filter.IssueFilterMode.NOT));
            core.ApplyPreset(preset);
            Assert.Equal(new[] { "Beam too low" }, Shown());

            // the assignee rule: a@ is not in a team here, the tracker knows the address from the issues
            preset.ClearRules();
            preset.Add(issue.filter.IssueFilterRuleType.ByAssigne, new issue.filter.FilteringRule(new HashSet<string> { "a@example.com" }));
            core.ApplyPreset(preset);
            Assert.Equal(new[] { "", "Beam clash" }, Shown());
            Assert.True(core.IsCurrentPreset(preset));

            // the search text (wildcards) is ANDed with the rules; an issue with an empty title is matched by its
            // assignee, never by its title
            Assert.True(core.SetCustomSearchString("BEAM*"));
            Assert.Equal(new[] { "Beam clash" }, Shown());
            core.SetCustomSearchString("a@example*");
            Assert.Equal(new[] { "", "Beam clash" }, Shown());
            core.SetCustomSearchString(null);

            // the created-date rule "between" with the same day for both dates keeps the issues made that day, at any
            // time of it
            var created = new issue.filter.date.CreatedDateCoreFilter();
            var day = new Date.AbsoluteDateData(solved.Created.ToLocalTime());
            created.ApplyRule(new Date.Filter.BetweenCustomRule(day, day));
            preset.ClearRules();
            preset.Add(issue.filter.IssueFilterRuleType.ByCreatedDate, created.GetCurrentRule());
            core.ApplyPreset(preset);
            Assert.Equal(new[] { "", "Beam clash", "Beam too low" }, Shown());
            core.ApplyPreset(new issue.filter.FilteringPreset());
            Assert.Equal(3, issues.Count(core.MatchFilter));
        }

        // The tracker's current rules (what "Save as preset" stores and what a copy of the filter starts from) keep every
        // assignee the user picked, also one that no issue has (yet); the preset saved is then the current one.
        [Fact]
        public void TrackerFilterRulesKeepAPickedAssigneeThatNoIssueHas() => IssuesViewer.Run(nameof(PickedIdsKept));

        public static void PickedIdsKept(string home)
        {
            OpenProject(home, "picked");
            CreateIssue("Beam", new vim.Vector3 { x = 1, y = 0, z = 0 });
            var core = new issue.filter.IssuesFilteringCore();
            var preset = new issue.filter.FilteringPreset();
            preset.Add(issue.filter.IssueFilterRuleType.ByAssigne, new issue.filter.FilteringRule(new HashSet<string> { "a@example.com", "c@example.com" }));
            core.ApplyPreset(preset);
            var saved = core.GetCurrentRules();
            Assert.Equal(new[] { "a@example.com", "c@example.com" }, saved.GetRules()[issue.filter.IssueFilterRuleType.ByAssigne].ids.OrderBy(id => id));
            Assert.True(core.IsCurrentPreset(saved));
        }

        // The issue panel's clash number row follows the issue's clash when another clash is linked to it.
        [Fact]
        public void ClashNumberRowShowsTheNewlyLinkedClash() => IssuesViewer.Run(nameof(ClashNumberFollowsClash));

        public static void ClashNumberFollowsClash(string home)
        {
            OpenProject(home, "clash-number");
            var marker = CreateIssue("Duct x Beam", new vim.Vector3 { x = 1, y = 0, z = 0 });
            marker.rclash = new Marker.RClash(new vim.SMarker.RClash { Name = "Duct x Beam [42]", Number = 42, GUID = Guid.NewGuid() });
            var issue = Markers2.Instance.markers.Single(c => c.data.GUID == marker.GUID);
            var row = new info.ClashNumberInfo(issue, null);
            Assert.Equal("42", row.GetData().number);
            marker.rclash = new Marker.RClash(new vim.SMarker.RClash { Name = "Duct x Pipe [43]", Number = 43, GUID = Guid.NewGuid() });
            ((info.IRespondToIssueFieldChange)row).HandleFieldChanged(new List<Markers2.IssueChange> { new Markers2.IssueChange(issue, Marker.Field.Clash, false) });
            Assert.Equal("43", row.GetData().number);
        }

        // The file a user brings to import: two issues exported by the viewer (one of them untitled).
        public static void ExportForImport(string home)
        {
            OpenProject(home, "other");
            var issue = CreateIssue("Pipe through beam", new vim.Vector3 { x = 4, y = 1, z = 2 });
            MarkersHelper.ChangeStatus(issue, Marker.StatusEnum.Closed);
            var untitled = CreateIssue("", new vim.Vector3 { x = 1, y = 1, z = 1 });
            var path = Path.Combine(home, "import.bcf");
            new IssuesExporter().Export(path, new List<Marker> { issue, untitled }, false);
            RunProgress(() => File.Exists(path));
        }

        [Fact]
        public void StartedViewerImportsBcfFromTheTrackersImportButton()
        {
            IssuesViewer.Run(nameof(ExportForImport));
            var bcf = Path.Combine(IssuesViewer.HomeFolder, "import.bcf");
            var home = ViewerProcess.NewHome();
            ViewerProject.Create(home);
            // the host's answer to the viewer's open-file dialog (the PCNativeDialogs stand-in)
            Environment.SetEnvironmentVariable("NATIVE_DIALOG_ANSWER", bcf);
            string output;
            try
            {
                // the project opened at start with its 3D scene (a BCF import needs it), then the tracker's import
                output = ViewerProject.Run(ViewerProject.Install(home), "wait 200; click ddImportButton; wait 150; quit", home, "afterLoadingSceneMode=Mode3d");
            }
            finally
            {
                Environment.SetEnvironmentVariable("NATIVE_DIALOG_ANSWER", null);
            }

            // GUIMarkers.OnImportClicked routes the .bcf to IssuesImporterBCF, which runs on the progress screen; the
            // install is consolidated (the viewer alone), so the project's issues are not written (the cache is
            // read-only: LoadedProject.AllChangeOperationsDisabled) but the issues are made
            ViewerProcess.AssertInOrder(output,
                "scene state will changed: Loading => Loaded",
                "Player: click ddImportButton",
                "native filedialog result: True",
                "=> PROGRESS_SCREEN",
                "ImportFromBCF " + bcf,
                "ImportFromBCF " + bcf + ": created 2, updated 0, rejected 0",
                "ImportFromBCFAsync result: res=r_Ok",
                "PROGRESS_SCREEN => SCENE_SCREEN",
                "ApplicationQuit: Platform");
            Assert.DoesNotContain("import result NOT OK", output);

            // a file that is not a BCF zip: the importer reports the failure and makes nothing
            var wrong = Path.Combine(home, "notes.bcf");
            File.WriteAllText(wrong, "not a BCF file");
            Environment.SetEnvironmentVariable("NATIVE_DIALOG_ANSWER", wrong);
            try
            {
                output = ViewerProject.Run(Path.Combine(home, "install"), "wait 200; click ddImportButton; wait 150; quit", home, "afterLoadingSceneMode=Mode3d");
            }
            finally
            {
                Environment.SetEnvironmentVariable("NATIVE_DIALOG_ANSWER", null);
            }
            ViewerProcess.AssertInOrder(output,
                "Player: click ddImportButton",
                "ImportFromBCF " + wrong,
                "ImportFromBCFAsync result: res=IOError",
                "InProgress => Failed",
                "ApplicationQuit: Platform");
            Assert.Contains("import result NOT OK: IOError", output); // standard error
            Assert.DoesNotContain("created 2", output);
            Directory.Delete(home, true);
        }
    }
}

using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The projects job from the started viewer, signed in against the cloud stand-in (which refuses the licence): the
    /// gallery lists the user's cloud projects (made beforehand through the stand-in's API) and a click on one opens it;
    /// a new project (NewProjectScreen) is made where the licence lets it: locally; a local project of the export core
    /// is listed beside them.
    /// </summary>
    public class ProjectsTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "viewer-cloud-" + Guid.NewGuid().ToString("N"));
        readonly CloudServer.Server server;

        public ProjectsTests()
        {
            server = SignInTests.StartCloud(dir);
        }

        public void Dispose()
        {
            server.Dispose();
            try { Directory.Delete(dir, true); } catch { }
        }

        JToken Call(string method, params string[] form)
        {
            using (var web = new WebClient())
            {
                var values = new NameValueCollection();
                for (int i = 0; i < form.Length; i += 2)
                    values[form[i]] = form[i + 1];
                var answer = JObject.Parse(Encoding.UTF8.GetString(web.UploadValues(server.Url + "api/v2/" + method, values)));
                Assert.Equal(0, (int)answer["code"]);
                return answer["data"];
            }
        }

        // A cloud project of ann's with one committed revision of that project version.
        string CloudProject(string ticket, string title, string version)
        {
            var id = (string)Call("projectCreate", "ticket", ticket, "title", title)["id"];
            Call("projectAddRevision", "ticket", ticket, "project_id", id, "uuid", "r-1", "notes", "first", "project_version", version);
            Call("projectCommitRevision", "ticket", ticket, "project_id", id, "uuid", "r-1");
            return id;
        }

        // A local project as the share app makes one for an export (amazon's Prj4_RequestCreateProject, which flags it
        // created), then filled by the export core (ViewerProject.Create on that folder); gives its folder name.
        static string SharedAppProject(string home, string name)
        {
            var old = ralveto.Utils.GlobalConfig.WorkingFolder;
            ralveto.Utils.GlobalConfig.WorkingFolder = ViewerProject.WorkingFolder(home);
            string folder = null;
            try
            {
                Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
                amazon.lib.ResultInfo? created = null;
                amazon.lib.RevisionControl.Prj4_RequestCreateProject(new amazon.lib.RevisionControl.CreateProjectParams { name = name },
                    (res, prj) => { folder = prj == null ? null : Path.GetFileNameWithoutExtension(prj.ProjectPath); prj?.Dispose(); created = res; }, false);
                System.Threading.SpinWait.SpinUntil(() => created != null, 30000);
                Assert.True(created?.IsOk, created.ToString());
            }
            finally
            {
                ralveto.Utils.GlobalConfig.WorkingFolder = old;
            }
            ViewerProject.Create(home, folder);
            return folder;
        }

        // The export core's project is listed once the share app has made it (the flag project_created, which the
        // export core itself never sets; a bare folder is left out: Amazon.Tests' ProjectListTests); the gallery's
        // element opens it, as far as a local open without the local service goes (DorviLin, not started here).
        [Fact]
        public void GalleryListsTheLocalProjectsOfTheExportCore()
        {
            var home = ViewerProcess.NewHome();
            var folder = SharedAppProject(home, "Walls");
            var environment = ViewerProject.Environment(home);
            environment["BELDELIN_API_URL"] = server.Url;

            var output = ViewerProcess.Run(SignInTests.SignIn("ann@example.com", "secret1") + "; click elementViewPrefab(Clone); wait 30; quit", home, environment);
            ViewerProcess.AssertInOrder(output,
                "last ticket was saved...",
                "RequestListProjects: Page 0, found projects: 0",
                "Player: click elementViewPrefab(Clone)",
                "open reference: Id='' [" + Path.Combine(ViewerProject.WorkingFolder(home), folder + ".vimproj") + "]",
                "ProjectOpener.save operation: Walls Opening",
                "Logic changes state: PROJECTS_GALLERY_SCREEN => PROGRESS_SCREEN",
                "DorviLin is unavailable");
        }

        [Fact]
        public void GalleryListsOpensAndCreatesProjects()
        {
            var ticket = (string)Call("userLogin", "email", "ann@example.com", "password", "secret1")["token"]["key"];
            var tower = CloudProject(ticket, "Tower", ralveto.ProjectParams.ClassVersion);
            CloudProject(ticket, "Old tower", "v4.00"); // listed by the cloud, kept out of the gallery's active projects
            var home = ViewerProcess.NewHome();
            var environment = ViewerProject.Environment(home);
            environment["BELDELIN_API_URL"] = server.Url;

            // the gallery's one project view (the old version is not among the active projects) opens the cloud project
            var output = ViewerProcess.Run(SignInTests.SignIn("ann@example.com", "secret1") + "; click elementViewPrefab(Clone); wait 30; quit", home, environment);
            ViewerProcess.AssertInOrder(output,
                "last ticket was saved...",
                "RequestListProjects: Page 0, found projects: 2",
                "Player: click elementViewPrefab(Clone)",
                "open reference: Id='" + tower + "'",
                "ProjectOpener.save operation: Tower Opening",
                "Logic changes state: PROJECTS_GALLERY_SCREEN => PROGRESS_SCREEN");

            // a new project: with no name the library refuses it; named, it is made locally (no licence for the cloud)
            // the next start restores the ticket (no sign-in screen)
            output = ViewerProcess.Run("wait 60; click newProjectElement; wait 30; click createProjectButton; wait 20; type projectNameElement Site C; wait 5; click createProjectButton; wait 60; quit", home, environment);
            ViewerProcess.AssertInOrder(output,
                "Restored ticket: ann@example.com",
                "Logic changes state: PROJECTS_GALLERY_SCREEN => NEW_PROJECT_SCREEN",
                "instantiate ui5.NewProjectScreen",
                "Player: type projectNameElement Site C");
            Assert.Contains("ProcessProject: InvalidParams isNewProject: True", output); // a warning: standard error
            Assert.True(Directory.Exists(Path.Combine(ViewerProject.WorkingFolder(home), "P_Site C")));
            Assert.Single(Directory.GetDirectories(ViewerProject.WorkingFolder(home), "P_*"));
            Assert.DoesNotContain(server.Store.Projects, p => p.Title == "Site C");
            Assert.DoesNotContain("instantiate ui.screens.LoginScreen", output);
        }
    }
}

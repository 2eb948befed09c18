using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DorviLin;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The viewer with the local service (024): the service's router and share app run in an application domain of
    /// their own in the test process (as App.OnStartup starts them, less WPF); the viewer runs as its own process from
    /// a non-consolidated install (RunDorviLin on) and joins the service through its pipes, so it opens a local project
    /// as a desktop install does (ProjectOpener.OpenLocal waits for the service's connection).
    /// </summary>
    // beside the issue tests: the BCF import's file comes from their in-process viewer (IssuesViewer), made once
    [Collection("viewer issues")]
    public class LocalServiceTests
    {
        /// <summary>
        /// The local service in an application domain of its own, started as App.OnStartup starts it less its WPF
        /// parts (as tests/Service.Tests' ServiceFixture does): the router and share app, the network client, the
        /// online state against the cloud server stand-in at cloudUrl, and the 0.1 s tick.
        /// </summary>
        public class Service : MarshalByRefObject
        {
            volatile bool running = true;
            Thread tick;
            readonly List<string> joined = new List<string>();

            // user: the user the service runs for (its pipes are named after the user; the viewer started with that
            // USER finds them), so that no other viewer on this machine joins this one
            public bool Begin(string dir, string cloudUrl, string user)
            {
                typeof(Router).GetField("_PIPE_NAME", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .SetValue(null, "DorviLin_" + user);
                ralveto.Utils.GlobalConfig.WorkingFolder = dir;
                Directory.CreateDirectory(dir);
                Environment.SetEnvironmentVariable("BELDELIN_API_URL", cloudUrl);
                amazon.lib.Web.EvvirelDomain = null;
                if (!ServiceServer.Singleton.Begin())
                    return false;
                amazon.lib.RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
                vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);
                new DorviLin.NetworkClient();
                ServiceServer.Singleton.appShare.OnlineStart();
                tick = new Thread(() =>
                {
                    while (running)
                    {
                        lock (ServiceServer.Singleton)
                        {
                            amazon.lib.Notifier.NetworkBaseClient.Instance.Update();
                            foreach (var app in ServiceServer.Singleton.apps)
                                lock (joined)
                                    if (!joined.Contains(app.config.type + " " + app.config.custom_id))
                                        joined.Add(app.config.type + " " + app.config.custom_id);
                        }
                        Thread.Sleep(10);
                    }
                }) { IsBackground = true };
                tick.Start();
                LogOut(cloudUrl);
                return !vim.UserInfo.IsLogin;
            }

            // The service starts signed out: a log-in it restored (the user's registry remembers one of an earlier run,
            // whose cloud is gone) is ended against this run's cloud, as its rpcRequestOnlineLogin2fa and
            // rpcRequestOnlineLogout do for a client.
            void LogOut(string cloudUrl)
            {
                SpinWait.SpinUntil(() => amazon.lib.Web.IsConnected == true, 20000);
                if (!vim.UserInfo.IsLogin)
                    return;
                LogIn(cloudUrl, "service@example.com");
                var done = new ManualResetEventSlim();
                ServiceServer.Singleton.appShare.rpcRequestOnlineLogout(null, null, answer => done.Set());
                done.Wait(20000);
            }

            // Signs the user in at the service, as a client's rpcRequestOnlineLogin2fa does; true when signed in.
            public bool LogIn(string cloudUrl, string email)
            {
                var done = new ManualResetEventSlim();
                var region = new vim.ServerNode { id = "local", name = "local", services = new vim.Urls { api = new vim.UserInfo.ServerInfo { host = "127.0.0.1", port = new Uri(cloudUrl).Port, protocol = "http" } } };
                var request = new MsgOnline { email = email, pwd = "secret1", region = LitJson.JsonMapper.ToJson(region) };
                ServiceServer.Singleton.appShare.rpcRequestOnlineLogin2fa(null, MsgOnline.SerializeToBytes(request), answer => done.Set());
                done.Wait(20000);
                return vim.UserInfo.IsLogin;
            }

            // The issues in the project's issues store (title|status, sorted), as vim's marker api reads them (the store
            // lies in the project's folder of the working folder).
            public string[] Issues(string file)
            {
                ralveto.Utils.GlobalConfig.WorkingFolder = Path.GetDirectoryName(file);
                using (var project = ralveto.Project.Open(file))
                {
                    vim.Marker.api.CloseProject();
                    var opened = vim.Marker.api.OpenProject(project.GetProjectReference(), project);
                    if (!opened.IsOk)
                        return new[] { opened.ToString() };
                    vim.Marker.api.GetAllLoaded(out var markers);
                    vim.Marker.api.CloseProject();
                    return markers.Select(m => m.Title + "|" + m.Status).OrderBy(m => m, StringComparer.Ordinal).ToArray();
                }
            }

            // The apps that joined the service (type and custom id), in the order they joined.
            public string[] Joined()
            {
                lock (joined)
                    return joined.ToArray();
            }

            // The service's log (SLog).
            public string[] Log()
            {
                return SLog.GetLog().ToArray();
            }

            // Ends the service; a log-in made through it is ended first (the share app remembers it in the user's
            // registry, where the next run's service would restore it).
            public void End()
            {
                if (vim.UserInfo.IsLogin)
                {
                    var done = new ManualResetEventSlim();
                    ServiceServer.Singleton.appShare.rpcRequestOnlineLogout(null, null, answer => done.Set());
                    done.Wait(20000);
                }
                running = false;
                tick?.Join(1000);
                ServiceServer.Singleton.End();
            }
        }

        // The install of ViewerProject.Install, its installer.config that of a desktop install: not consolidated, the
        // local service on.
        internal static string Install(string home, string folderName = "walls")
        {
            var install = ViewerProject.Install(home, folderName);
            File.WriteAllText(Path.Combine(install, "Viewer_Data", "StreamingAssets", "installer.config"),
                "<settings>\n  <x name=\"IsBinaryConsolidated\">false</x>\n  <x name=\"RunDorviLin\">true</x>\n" +
                "  <x name=\"ProjectToOpen\">${CachePath}/" + folderName + ".vimproj</x>\n</settings>\n");
            return install;
        }

        // The service's pipes are Unix sockets in the temporary folder of its process (CoreFxPipe_<name>); the viewer
        // looks for them in its own (TMPDIR, which also holds its working folder): links there to the service's
        // handshake pipe and to its clients' pipes (in<n>/out<n>, numbered as clients join).
        internal static void LinkPipes(string home, string user)
        {
            var tmp = Path.Combine(home, "tmp");
            Directory.CreateDirectory(tmp);
            var name = "CoreFxPipe_DorviLin_" + user;
            var links = new List<string> { name };
            for (int n = 0; n < 16; n++)
                links.AddRange(new[] { name + "in" + n, name + "out" + n });
            foreach (var link in links)
                using (var ln = System.Diagnostics.Process.Start("ln", $"-s \"{Path.Combine(Path.GetTempPath(), link)}\" \"{Path.Combine(tmp, link)}\""))
                    ln.WaitForExit();
        }

        /// <summary>
        /// A run's cloud stand-in (on a free port), the service hosted in its own domain with its pipes named after a user
        /// of its own, linked where the viewer looks for them, and the export core's project in the viewer's working folder.
        /// </summary>
        sealed class Session : IDisposable
        {
            public readonly string Home = ViewerProcess.NewHome(), File;
            public readonly CloudServer.Server Cloud;
            public readonly Service Service;
            readonly AppDomain domain;
            readonly string user, install;

            public Session()
            {
                Cloud = SignInTests.StartCloud(Path.Combine(Home, "cloud"));
                domain = AppDomain.CreateDomain("service", null, AppDomain.CurrentDomain.SetupInformation);
                Service = (Service)domain.CreateInstanceAndUnwrap(typeof(Service).Assembly.FullName, typeof(Service).FullName);
                user = "viewer-" + Path.GetFileName(Home).Substring(13, 8);
                Assert.True(Service.Begin(Path.Combine(Home, "service"), Cloud.Url, user));
                LinkPipes(Home, user);
                File = ViewerProject.Create(Home);
                install = Install(Home);
            }

            // The viewer's output after a start of the install with these host actions (USER: the service's user).
            public string Run(string actions)
            {
                Environment.SetEnvironmentVariable("USER", user);
                try
                {
                    return ViewerProject.Run(install, actions, Home, "afterLoadingSceneMode=Mode3d");
                }
                finally
                {
                    Environment.SetEnvironmentVariable("USER", Environment.UserName);
                }
            }

            public void Dispose()
            {
                Service.End();
                AppDomain.Unload(domain);
                Cloud.Dispose();
            }
        }

        [Fact]
        public void ViewerOpensLocalProjectThroughTheServiceSavesAViewpointAndSignsInThroughIt()
        {
            var session = new Session();
            var service = session.Service;
            try
            {
                var output = session.Run("wait 200; click nextButton; wait 10; click newViewpoint; wait 20; " +
                    "type login ann@example.com; type password secret1; click signUp; wait 300; quit");

                // the viewer joins the service (ViewerMaster), opens the project once connected (no "DorviLin is
                // unavailable"), loads its scene and saves a viewpoint from the bottom toolbar
                ViewerProcess.AssertInOrder(output,
                    "ServiceClient: Connected",
                    "Process: ProjectOpener+<OpenLocal>",
                    "project.OpenLocal",
                    "scene state will changed: Loading => Loaded",
                    "Player: click newViewpoint",
                    "Applied viewpoint will be changed: '' => 'Viewpoint'",
                    // then the sign-in screen's log-in goes through the service (rpcRequestOnlineLogin2fa); the opened
                    // project is local and stays open (it closes at the quit)
                    "Player: click signUp",
                    "RevisionControl operation result: res=r_Ok",
                    // its cloud requests go through its uploader, the service GUI (009, WPF: none starts here), so the
                    // licence request finds no server (the licence check stays in force)
                    "RequestLicenses FAILED, result: res=NoAccessToServer, msg=Service Down",
                    "ApplicationQuit: Platform",
                    "closing project");
                Assert.DoesNotContain("DorviLin is unavailable", output);
                // the service's share app and the viewer (AppType.Viewer, named AppBackground on the service's side)
                Assert.Equal(2, service.Joined().Length);
                Assert.StartsWith(AppType.Viewer.ToString(), service.Joined()[1]);
                // the service signed the user in at the cloud, and launched the service GUI for the viewer's uploader
                // (rpcRequestUploaderStart; no GUI is registered here, so nothing starts)
                var log = service.Log();
                Assert.Contains(log, line => line.Contains("Login: ") && line.EndsWith("res=r_Ok"));
                Assert.Contains(log, line => line.Contains(": Launch , counter: 1"));
                using (var project = ralveto.Project.Open(session.File))
                {
                    var viewpoint = Assert.Single(project.GetViewPoints());
                    Assert.Equal("Viewpoint", string.Join("/", viewpoint.path));
                    Assert.NotNull(viewpoint.LoadRawData5().camera);
                }
            }
            finally
            {
                session.Dispose();
            }
            Directory.Delete(session.Home, true);
        }

        // Signed in at the service before the viewer starts: the viewer opens the project writable, so the tracker's BCF
        // import writes the issues into the project's issues store; the 3D toolbar's new issue opens the markup editor.
        [Fact]
        public void SignedInAtStartTheTrackersBcfImportWritesTheProjectsIssues()
        {
            // the file a user brings: two issues exported by the viewer's IssuesExporter (one closed, one untitled)
            IssuesViewer.Run(nameof(IssuesTests.ExportForImport));
            var bcf = Path.Combine(IssuesViewer.HomeFolder, "import.bcf");
            var session = new Session();
            Environment.SetEnvironmentVariable("NATIVE_DIALOG_ANSWER", bcf);
            try
            {
                Assert.True(session.Service.LogIn(session.Cloud.Url, "ann@example.com"));
                var output = session.Run("wait 200; click nextButton; wait 30; click ddImportButton; wait 100; " +
                    "click Panels3D_UI/addMarker/addMarker; wait 30; type titleInput Door clash; click doneEditMode; wait 30; quit");

                ViewerProcess.AssertInOrder(output,
                    "ServiceClient: Connected",
                    "scene state will changed: Loading => Loaded",
                    "Player: click ddImportButton",
                    "ImportFromBCF " + bcf + ": created 2, updated 0, rejected 0",
                    "ImportFromBCFAsync result: res=r_Ok",
                    "PROGRESS_SCREEN => SCENE_SCREEN",
                    // the 3D toolbar's new issue (interactable: the local project's rights): the markup editor over a
                    // screenshot of the view; its finish (TakingShotAtMarkups → ImageLayer.FitMarkupsOnFinish) stops in
                    // ImageGestureHandler.FitToUVRect2: the handler's own serialized image, which the editor's prefab links
                    // to the editor's guiImg (the image holding the screenshot), is a separate blank with no texture here
                    "Player: click Panels3D_UI/addMarker/addMarker",
                    "instantiate GUICreateIssueMarkup",
                    "Player: click doneEditMode",
                    "Read pixels result texture: 1024x768",
                    "ApplicationQuit: Platform");
                Assert.DoesNotContain("try_transaction_commit: ReadOnly", output);
                // the imported two only: the new issue is not made (no "Create issue: screenshot", nothing titled "Door clash")
                Assert.Equal(new[] { "Pipe through beam|Closed", "|Open" }, session.Service.Issues(session.File));
            }
            finally
            {
                Environment.SetEnvironmentVariable("NATIVE_DIALOG_ANSWER", null);
                session.Dispose();
            }
            Directory.Delete(session.Home, true);
        }

        // A project made on this machine (no cloud bucket), opened as the viewer opens projects, is local: its own
        // changes (a new issue, custom properties) are allowed; a cloud project's need the rights the cloud grants.
        [Fact]
        public void ProjectMadeOnThisMachineIsLocalAndAllowsItsChanges()
        {
            var home = ViewerProcess.NewHome();
            var file = ViewerProject.Create(home);
            ralveto.ProjectReference reference;
            using (var made = ralveto.Project.Open(file))
                reference = made.GetProjectReference();
            using (var project = amazon.lib.RevisionControl.OpenProject(reference))
            {
                Assert.True(project.IsLocal);
                Assert.True(project.IsEnable(vim.Marker.OP.CreateMarker));
                Assert.True(project.IsEnable(vim.Marker.OP.ManageObjectProperties));
            }
            Directory.Delete(home, true);
        }
    }
}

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
                var done = new ManualResetEventSlim();
                var region = new vim.ServerNode { id = "local", name = "local", services = new vim.Urls { api = new vim.UserInfo.ServerInfo { host = "127.0.0.1", port = new Uri(cloudUrl).Port, protocol = "http" } } };
                var request = new MsgOnline { email = "service@example.com", pwd = "secret1", region = LitJson.JsonMapper.ToJson(region) };
                ServiceServer.Singleton.appShare.rpcRequestOnlineLogin2fa(null, MsgOnline.SerializeToBytes(request), answer => done.Set());
                done.Wait(20000);
                done.Reset();
                ServiceServer.Singleton.appShare.rpcRequestOnlineLogout(null, null, answer => done.Set());
                done.Wait(20000);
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
        static string Install(string home, string folderName = "walls")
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
        static void LinkPipes(string home, string user)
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

        [Fact]
        public void ViewerOpensLocalProjectThroughTheServiceSavesAViewpointAndSignsInThroughIt()
        {
            var home = ViewerProcess.NewHome();
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var cloud = new CloudServer.Server(port, Path.Combine(home, "cloud"));
            cloud.Start();
            var domain = AppDomain.CreateDomain("service", null, AppDomain.CurrentDomain.SetupInformation);
            var service = (Service)domain.CreateInstanceAndUnwrap(typeof(Service).Assembly.FullName, typeof(Service).FullName);
            try
            {
                var user = "viewer-" + Path.GetFileName(home).Substring(13, 8);
                Assert.True(service.Begin(Path.Combine(home, "service"), cloud.Url, user));
                LinkPipes(home, user);
                var file = ViewerProject.Create(home);
                string output;
                Environment.SetEnvironmentVariable("USER", user);
                try
                {
                    output = ViewerProject.Run(Install(home), "wait 200; click nextButton; wait 10; click newViewpoint; wait 20; " +
                        "type login ann@example.com; type password secret1; click signUp; wait 60; quit", home,
                        "afterLoadingSceneMode=Mode3d");
                }
                finally
                {
                    Environment.SetEnvironmentVariable("USER", Environment.UserName);
                }

                // the viewer joins the service (ViewerMaster), opens the project once connected (no "DorviLin is
                // unavailable"), loads its scene and saves a viewpoint from the bottom toolbar
                ViewerProcess.AssertInOrder(output,
                    "ServiceClient: Connected",
                    "Process: ProjectOpener+<OpenLocal>",
                    "project.OpenLocal",
                    "scene state will changed: Loading => Loaded",
                    "Player: click newViewpoint",
                    "Applied viewpoint will be changed: '' => 'Viewpoint'",
                    // then the sign-in screen's log-in goes through the service (rpcRequestOnlineLogin2fa); the viewer's
                    // sign-in closes the open project for the gallery
                    "Player: click signUp",
                    "RevisionControl operation result: res=r_Ok",
                    "closing project",
                    // its cloud requests go through its uploader, the service GUI (009, WPF: none starts here), so the
                    // licence request finds no server (the licence check stays in force)
                    "RequestLicenses FAILED, result: res=NoAccessToServer, msg=Service Down",
                    "ApplicationQuit: Platform");
                Assert.DoesNotContain("DorviLin is unavailable", output);
                // the service's share app and the viewer (AppType.Viewer, named AppBackground on the service's side)
                Assert.Equal(2, service.Joined().Length);
                Assert.StartsWith(AppType.Viewer.ToString(), service.Joined()[1]);
                // the service signed the user in at the cloud, and launched the service GUI for the viewer's uploader
                // (rpcRequestUploaderStart; no GUI is registered here, so nothing starts)
                var log = service.Log();
                Assert.Contains(log, line => line.Contains("Login: ") && line.EndsWith("res=r_Ok"));
                Assert.Contains(log, line => line.Contains(": Launch , counter: 1"));
                using (var project = ralveto.Project.Open(file))
                {
                    var viewpoint = Assert.Single(project.GetViewPoints());
                    Assert.Equal("Viewpoint", string.Join("/", viewpoint.path));
                    Assert.NotNull(viewpoint.LoadRawData5().camera);
                }
            }
            finally
            {
                service.End();
                AppDomain.Unload(domain);
                cloud.Dispose();
            }
            Directory.Delete(home, true);
        }
    }
}

/*
 * Exercises the client's cloud operations end to end against a local cloud server that each test
 * instance starts on a free loopback port, with every file it writes kept under its own temporary
 * folder. The constructor points the client at that server through BELDELIN_API_URL and clears
 * Web.EvvirelDomain before calling Win.Configure. Most tests log in, send an asynchronous request
 * and call pump, which runs the worker queue until the request's callback has stored a result.
 * Static client state carries from one test to the next; Dispose restores only the current user
 * and the global working folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using amazon.lib;
using ProjectReference = ralveto.ProjectReference;
using GlobalConfig = ralveto.Utils.GlobalConfig;
using Web = amazon.lib.Web;
using vim;
using Xunit;

namespace Amazon.Tests
{
    /// <summary>
    /// The cloud jobs against the cloud server stand-in (stubs/CloudServer), started here on a
    /// free port; the client finds it through BELDELIN_API_URL and the region's api node.
    /// </summary>
    public class CloudTests : IDisposable
    {
        /// <summary>
        /// A new GUID-named folder for each test instance keeps the server data and working folders
        /// of different tests apart; Dispose deletes it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "amazon-cloud-" + Guid.NewGuid().ToString("N"));
        readonly CloudServer.Server server;
        readonly int port;
        /// <summary>
        /// Captured before any test changes it, so that Dispose can put back the global working
        /// folder that several tests overwrite.
        /// </summary>
        readonly string workingFolder = GlobalConfig.WorkingFolder;

        public CloudTests()
        {
            // Binding to port 0 lets the operating system pick a free port; the listener is
            // stopped at once so the server can bind that same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new CloudServer.Server(port, Path.Combine(dir, "server"));
            server.Start();
            Environment.SetEnvironmentVariable("BELDELIN_API_URL", server.Url);
            Web.EvvirelDomain = null;
            Win.Configure();
        }

        public void Dispose()
        {
            // Clearing the signed-in user keeps the next test from starting out logged in.
            UserInfo.CurrentUser = null;
            GlobalConfig.WorkingFolder = workingFolder;
            server.Dispose();
            // The catch swallows any failure to delete the folder, so cleanup never fails a test.
            try { Directory.Delete(dir, true); } catch { }
        }

        internal static void pump(Func<bool> done)
        {
            // Callbacks are delivered only while WorkersQueue.update runs, so this loop polls the
            // queue every 5 ms for at most 60 seconds; done is checked once more in the assertion,
            // so a result that lands right at the deadline still passes.
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!done() && DateTime.UtcNow < until)
            {
                WorkersQueue.update();
                Thread.Sleep(5);
            }
            Assert.True(done(), "no answer in time");
        }

        /// <summary>
        /// The items that the project list adds, once done holds for them.
        /// </summary>
        internal static List<RevisionControl.ProjectItem> listProjects(Func<List<RevisionControl.ProjectItem>, bool> done)
        {
            var added = new List<RevisionControl.ProjectItem>();
            // The event can fire several times, each with a batch, so the batches are collected
            // and done always sees everything added so far.
            Action<List<RevisionControl.ProjectItem>> onAdded = list => added.AddRange(list);
            RevisionControl.OnProjectsListAdded += onAdded;
            try
            {
                RevisionControl.Request_GetProjectsList();
                pump(() => done(added));
            }
            finally
            {
                // Unsubscribing in finally keeps the handler off the static event even when pump
                // fails its assertion.
                RevisionControl.OnProjectsListAdded -= onAdded;
            }
            return added;
        }

        void login()
        {
            var region = new ServerNode { id = "local", name = "local", services = new Urls { api = new UserInfo.ServerInfo { host = "127.0.0.1", port = port, protocol = "http" } } };
            ResultInfo? result = null;
            RevisionControl.RequestLogin2fa("ann@example.com", "secret".ToCharArray(), region, false, (node, key, method, res) => result = res);
            pump(() => result != null);
            Assert.True(result.Value.IsOk, result.Value.ToString());
            Assert.True(UserInfo.IsLogin);
        }

        /// <summary>
        /// A project on the server with one committed revision, made through the API client.
        /// </summary>
        static string serverProject(string title)
        {
            ResultInfo res;
            // The returned id serves as the bucket name. res is overwritten by each of the three
            // calls, so only the commit's result is asserted; the revision is stored with the
            // current ProjectParams.ClassVersion.
            var bucket = (string)Web.Request(Web.Methods.projectCreate, out res, "title", title)["id"];
            Web.Request(Web.Methods.projectAddRevision, out res, Web.PROJECT_ID_TAG, bucket, "uuid", "r-1", "notes", "", "description", "", "project_version", ralveto.ProjectParams.ClassVersion);
            Web.Request(Web.Methods.projectCommitRevision, out res, Web.PROJECT_ID_TAG, bucket, "uuid", "r-1", "home_viewpoint_uuid", "");
            Assert.True(res.IsOk, res.ToString());
            return bucket;
        }

        [Fact]
        public void LogInAndListProjects()
        {
            login();
            var bucket = serverProject("Tower");
            // The listing needs a local projects folder, so it is pointed into the temporary
            // folder and created before the request.
            RevisionControl.cloudProjectsPath = Path.Combine(dir, "projects");
            Directory.CreateDirectory(RevisionControl.cloudProjectsPath);

            // Waits until any cloud item arrives; the assertions then expect it to be the project
            // just made, with its one committed revision reported as "1".
            var added = listProjects(list => list.Exists(p => p.IsCloud));
            var item = added.Find(p => p.IsCloud);
            Assert.Equal(bucket, item.BucketName);
            Assert.Equal("Tower", item.Title);
            Assert.Equal("1", item.CloudRevizion);
        }

        [Fact]
        public void LogoutAlsoEndsTheForgeSession()
        {
            login();
            // the user signs in to Forge in the browser, then the session's connections are read
            Web.Request(Web.Methods.forgeLoggedIn, out ResultInfo connected);
            Assert.True(connected.IsOk, connected.ToString());
            RevisionControl.RequestLoginFinish(_ => { });
            pump(() => Forge.IsLoggedIn);
            ResultInfo? res = null;
            RevisionControl.RequestLogout(r => res = r);
            pump(() => res != null);
            // Logging out of the cloud account must also clear the Forge session and its user
            // login.
            Assert.False(Forge.IsLoggedIn);
            Assert.Null(Forge.UserLogin);
        }

        // The upload goes through; reading the project back stops at the project's licence, which
        // the server refuses as it refuses every licence request.
        [Fact]
        public void CreatedProjectUploadsAndItsSyncStopsAtTheLicenceCheck()
        {
            login();
            // Creation and the later Update use separate working folders, so Update in the second
            // cannot pick up files left by the first.
            GlobalConfig.WorkingFolder = Path.Combine(dir, "first");
            Directory.CreateDirectory(GlobalConfig.WorkingFolder);
            ResultInfo? created = null;
            ralveto.Project project = null;
            RevisionControl.Prj4_RequestCreateProject(new RevisionControl.CreateProjectParams { name = "Bridge", is_cloud = true }, (res, prj) => { project = prj; created = res; }, false);
            pump(() => created != null);
            Assert.True(created.Value.IsOk, created.Value.ToString());
            var bucket = project.Params.bucketName;
            // A newly created cloud project already holds revision 1; the project is disposed
            // before the working folder changes.
            Assert.Contains(project.Prj4_GetListRevisions(), r => r.number == 1);
            project.Dispose();

            GlobalConfig.WorkingFolder = Path.Combine(dir, "second");
            Directory.CreateDirectory(GlobalConfig.WorkingFolder);
            ResultInfo synced;
            bool updated;
            // The download itself succeeds, but the licence check ends the update with no copy
            // returned and PermissionDenied.
            var copy = RevisionControl.Update(new ProjectReference(bucket, ProjectReference.MakeFilePath("Bridge")), out synced, out updated);
            Assert.Null(copy);
            Assert.Equal(Result.PermissionDenied, synced.res);
        }

        SMarkerOperation exec(MarkerWebAPI web, SMarkerOperation op)
        {
            SMarkerOperation done = null;
            // Runs one marker operation and waits for its answer; the assertion lets each later
            // step rely on the previous one having succeeded.
            web.MarkerOperationExec(CancellationToken.None, op, true, answer => done = answer);
            pump(() => done != null);
            Assert.True(done.ResInfo.IsOk, done.ResInfo.ToString());
            return done;
        }

        [Fact]
        public void IssueAndCommentComeBackFromTheServer()
        {
            login();
            var reference = new ProjectReference(serverProject("Tunnel"), null);
            var web = new MarkerWebAPI();
            var marker = new SMarker { guid = Guid.NewGuid().ToString(), title = "Leak at the portal", t_title = DateTime.UtcNow };
            marker.update_GUID();
            var comment = new SMarker.Comment { guid = Guid.NewGuid().ToString(), type = SMarker.Comment.CommentType.Text, text = "Seal it" };
            comment.update_GUID();

            var added = exec(web, new SMarkerOperation { code = SMarkerOperation.Code.Add, projectReference = reference, in_marker = marker, isOnline = true });
            // The first issue added to a new project gets id 1.
            Assert.Equal(1, added.out_marker.id);
            exec(web, new SMarkerOperation { code = SMarkerOperation.Code.AddComments, projectReference = reference, in_marker = marker, in_comments = new List<SMarker.Comment> { comment }, isOnline = true });

            // An empty synchronized value asks for every change; the token that comes back is
            // passed to the next request to get only newer changes.
            var changes = exec(web, new SMarkerOperation { code = SMarkerOperation.Code.GetChanges, projectReference = reference, synchronized = "" });
            var back = changes.out_markers.Find(m => m.guid == marker.guid);
            Assert.Equal("Leak at the portal", back.title);
            // The one comment added above moves the issue's comment order to 1.
            Assert.Equal(1, back.last_order_comments);
            // Starting from order 0 fetches every comment; the server records the signed-in user's
            // email as the author.
            var comments = exec(web, new SMarkerOperation { code = SMarkerOperation.Code.GetComments, projectReference = reference, in_marker = back, from_last_order_comments = 0 });
            Assert.Equal("Seal it", comments.out_comments[0].text);
            Assert.Equal("ann@example.com", comments.out_comments[0].author);

            // nothing changed since: the next sync brings nothing
            var again = exec(web, new SMarkerOperation { code = SMarkerOperation.Code.GetChanges, projectReference = reference, synchronized = changes.synchronized });
            Assert.True(again.out_markers == null || again.out_markers.Count == 0);
        }

        [Fact]
        public void OfflineDownloadOfAProjectWithoutLinksAnswers()
        {
            login();
            GlobalConfig.WorkingFolder = Path.Combine(dir, "first");
            Directory.CreateDirectory(GlobalConfig.WorkingFolder);
            ResultInfo? created = null;
            ralveto.Project project = null;
            RevisionControl.Prj4_RequestCreateProject(new RevisionControl.CreateProjectParams { name = "Depot", is_cloud = true }, (res, prj) => { project = prj; created = res; }, false);
            pump(() => created != null);
            // A new project has no external links; only the Procore result is asserted, while the
            // Box result is only awaited.
            Assert.Null(project.Params.ExternalLinks);

            ResultInfo? procore = null, box = null;
            amazon.lib.Procore.RequestDownloadFilesMAO(project, (prj, res) => procore = res);
            amazon.lib.Box.RequestDownloadFilesMAO(project, (prj, res) => box = res);
            pump(() => procore != null && box != null);
            project.Dispose();
            Assert.True(procore.Value.IsOk, procore.Value.ToString());
        }

        [Fact]
        public void FileUrlIsCopiedBySyncRequestWhileNoMainThreadRuns()
        {
            Directory.CreateDirectory(dir);
            var from = Path.Combine(dir, "plan.txt");
            File.WriteAllText(from, "level 2");
            var wrap = WebRequestWrapFactory.New("file://" + from);
            wrap.ResponseFilePath = Path.Combine(dir, "copy.txt");

            // nothing runs the main-thread queue meanwhile, as while the main thread waits here
            var request = System.Threading.Tasks.Task.Run(() => wrap.RequestSync());
            Assert.True(request.Wait(10000), "RequestSync never returned");
            Assert.Equal(WebRequestWrapErrorEnum.None, wrap.Error);
            Assert.Equal("level 2", File.ReadAllText(wrap.ResponseFilePath));
        }

        [Fact]
        public void LicenceCheckIsRefused()
        {
            login();
            ResultInfo? result = null;
            // The server refuses the licence request, so the user's licence list must stay empty.
            RevisionControl.RequestUpdateUserLicenses(res => result = res);
            pump(() => result != null);
            Assert.Equal(Result.PermissionDenied, result.Value.res);
            Assert.Empty(UserInfo.CurrentUser.GetLicenses());
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using static Viewer.Tests.StartedViewer;
using application.logic;
using aux;
using amazon.lib.Notifier;
using amazon.lib.WebSocketWrap;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// Collaboration and integrations: the Forge, Procore and Box screens in the viewer started in this process
    /// (StartedViewer), signed in against the cloud stand-in of this process, which also stands in for the services' APIs
    /// (the settings BELDELIN_BOX_URL, BELDELIN_FORGE_URL, BELDELIN_PROCORE_URL point the viewer at it). A service's
    /// sign-in opens a browser at the cloud's sign-in page: the test opens that page as the user's browser would, and
    /// the viewer learns of the connection from the cloud (externalServiceConnections) at its next sign-in.
    /// </summary>
    [Collection("StartedViewer")]
    public class IntegrationsTests : IDisposable
    {
        readonly string folder;
        readonly CloudServer.Server server;
        readonly List<string> opened = new List<string>();
        readonly FeaturesController features = Singleton<FeaturesController>.Instance;
        readonly ScreensEnum before;
        readonly string home;
        bool loaded, issuesOpened;
        // The local service's client (another test's: SheetsTests starts it): with one, the viewer's web requests go
        // through the local service's uploader (009, WPF, not running here); this test's viewer runs without it.
        static readonly PropertyInfo master = typeof(DorviLin.ViewerMaster).GetProperty("Instance");
        readonly object masterBefore = master.GetValue(null);
        readonly bool readOnlyBefore = LoadedProject.LoadedProjectIsReadOnly;
        // the viewer's cloud and user before this test (as RevisionsTests gives them back)
        readonly (string, vim.ServerNodes, vim.UserInfo) cloudBefore = (amazon.lib.Web.EvvirelDomain, amazon.lib.Web.ServersList, vim.UserInfo.CurrentUser);

        // The live session (stubs/Notifier): issues go to the cloud, and RFIs are asked for, only while the viewer's
        // live-session client is in the project's room.
        NotifierStandIn.Server notifier;
        static readonly PropertyInfo instance = typeof(NetworkBaseClient).GetProperty("Instance");
        readonly object clientBefore = NetworkBaseClient.Instance;
        readonly Func<string, IWebSocketWrap> socketsBefore = WebSocketWrapFactory.External;

        public IntegrationsTests(StartedViewer viewer)
        {
            folder = Directory.CreateDirectory(Path.Combine(viewer.Home, "integrations-" + Guid.NewGuid().ToString("N"))).FullName;
            var data = Directory.CreateDirectory(Path.Combine(folder, "cloud")).FullName;
            File.WriteAllText(Path.Combine(data, "forge.json"), @"{""hubs"": [{""id"": ""b.hub1"", ""name"": ""Studio"",
                ""projects"": [{""id"": ""b.p1"", ""name"": ""Tower""}, {""id"": ""b.p2"", ""name"": ""Annex""}]}]}");
            File.WriteAllText(Path.Combine(data, "procore.json"), @"{""companies"": [
                {""id"": 11, ""name"": ""Builders"", ""projects"": [{""id"": 101, ""name"": ""Bridge""}]},
                {""id"": 12, ""name"": ""Makers"", ""projects"": [{""id"": 201, ""name"": ""Depot"", ""default_manager"": 7,
                    ""users"": [{""id"": 7, ""login"": ""ivy@example.com"", ""name"": ""Ivy"", ""permission"": ""admin""},
                        {""id"": 8, ""login"": ""max@example.com"", ""name"": ""Max"", ""permission"": ""standard""}],
                    ""rfis"": [{""id"": 1, ""number"": ""1"", ""subject"": ""Door swing at stair 2"", ""question"": ""Which way?"", ""manager"": 7,
                        ""issueUuids"": [], ""attachmentUploadUuids"": []}]},
                    {""id"": 202, ""name"": ""Yard""}]}]}");
            File.WriteAllText(Path.Combine(data, "box.json"), @"{""items"": [
                {""type"": ""folder"", ""id"": ""5"", ""name"": ""Drawings"", ""parent"": ""0""},
                {""type"": ""folder"", ""id"": ""6"", ""name"": ""Models"", ""parent"": ""0""},
                {""type"": ""file"", ""id"": ""7"", ""name"": ""notes.pdf"", ""parent"": ""0""},
                {""type"": ""folder"", ""id"": ""8"", ""name"": ""Level 1"", ""parent"": ""5""}]}");
            server = SignInTests.StartCloud(data);
            foreach (var service in new[] { "BOX", "FORGE", "PROCORE" })
                Environment.SetEnvironmentVariable("BELDELIN_" + service + "_URL", server.Url + service.ToLowerInvariant() + "/");
            UnityEngine.Application.logMessageReceived += Logged;
            before = features.CurrentState;
            home = viewer.Home;
            master.SetValue(null, null);
        }

        public void Dispose()
        {
            if (notifier != null)
            {
                (NetworkBaseClient.Instance as NetworkClient)?.OnApplicationQuit();
                instance.SetValue(null, clientBefore);
                WebSocketWrapFactory.External = socketsBefore;
                notifier.Dispose();
            }
            UnityEngine.Application.logMessageReceived -= Logged;
            if (features.CurrentState != before)
                try { features.RevertState(); } catch (NullReferenceException) { }
            StartedViewer.Frames(100); // the gallery's projects request answered before this test's cloud goes
            if (issuesOpened)
                vim.Marker.api.CloseProject(); // its issues' requests would go on to this test's cloud
            if (loaded)
                try { LoadedProject.Instance = null; } catch (NullReferenceException) { }
            LoadedProject.LoadedProjectIsReadOnly = readOnlyBefore; // a closed project sets it
            (amazon.lib.Web.EvvirelDomain, amazon.lib.Web.ServersList, vim.UserInfo.CurrentUser) = cloudBefore;
            server.Dispose();
            master.SetValue(null, masterBefore);
        }

        void Logged(string message, string stackTrace, UnityEngine.LogType type)
        {
            if (message.StartsWith("Application.OpenURL: "))
                opened.Add(message.Substring("Application.OpenURL: ".Length));
        }

        // Signs in as the login screen does (RevisionControl.LoginAsync) against this test's cloud stand-in.
        void SignIn()
        {
            amazon.lib.Web.EvvirelDomain = server.Url;
            amazon.lib.Web.ServersList = null;
            var login = Singleton<RevisionControl>.Instance.LoginAsync("ivy@example.com", "secret1", amazon.lib.Web.ServersList.all_nodes[0]);
            StartedViewer.Frames(500, () => login.IsCompleted);
            Assert.True(vim.UserInfo.IsLogin);
            features.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN; // the sign-in screen closes
            StartedViewer.Frames(10);
        }

        // A cloud project of the signed-in user's (made through the cloud stand-in's API) loaded as the viewer's current one.
        ralveto.Project LoadCloudProject()
        {
            var ticket = server.Store.Tickets.Last(t => t.Value.Email == "ivy@example.com").Key;
            string id;
            using (var web = new WebClient())
                id = (string)JObject.Parse(web.UploadString(server.Url + "api/v2/projectCreate", "ticket=" + ticket + "&title=Tower"))["data"]["id"];
            ralveto.Utils.GlobalConfig.WorkingFolder = Path.Combine(home, "projects");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            // its local database (as the viewer's sync makes it), opened as the cloud's
            ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(id)).Dispose();
            var project = amazon.lib.RevisionControl.OpenProject(new ralveto.ProjectReference(id, ralveto.ProjectReference.MakeFilePath(id)));
            Assert.True(project.Prj4_CreateViewerRevision()); // the user's open project
            LoadedProject.LoadedProjectIsReadOnly = false; // as ProjectOpener opens the latest revision (a closed project leaves it set)
            try { LoadedProject.Instance = project; } catch (NullReferenceException) { }
            loaded = true;
            // its issues' API opened as the viewer opens it in a consolidated install (else through the local service),
            // and its rights asked for
            vim.Marker.api.OpenProject(projectReference: project.GetProjectReference(), project: project, enable_events: false, is_read_only: false);
            issuesOpened = true;
            vim.Marker.api.PermissionUpdate();
            StartedViewer.Frames(200, () => project.Params.Permissions != null);
            return project;
        }

        // The state the screen's logic follows; on the started viewer the top toolbar's handler then faults on its blank
        // project menu (EditProjectMenuController.Refresh: missing art), after the screen's own.
        void Switch(ScreensEnum state)
        {
            try { features.CurrentState = state; } catch (NullReferenceException) { }
            Assert.Equal(state, features.CurrentState);
        }

        // A project loaded (a local one: the cloud stand-in refuses the licence a cloud project's changes need), as the
        // integration screens connect the loaded project; with none the viewer goes back to the gallery.
        void LoadProject()
        {
            if (LoadedProject.Instance != null && LoadedProject.Instance.IsLocal)
                return;
            ralveto.Utils.GlobalConfig.WorkingFolder = Path.Combine(home, "projects");
            Directory.CreateDirectory(ralveto.Utils.GlobalConfig.WorkingFolder);
            var project = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath("linked"));
            Assert.True(project.CreateRevisionBranch(ralveto.db.ProjectBranchType.import));
            // other windows' project-change handlers fault on their blank controls
            try { LoadedProject.Instance = project; } catch (NullReferenceException) { }
            loaded = true;
        }

        // The cloud tells the viewer of the new connection (through the notification server, which the started viewer
        // reaches only through the local service): here the viewer asks for it as after a sign-in (the session ready).
        static void Connected()
        {
            amazon.lib.RevisionControl.RequestLoginFinish(_ => { });
        }

        // The page the viewer opened in the browser, opened as the browser would: the cloud connects the user.
        void Browse(string service)
        {
            StartedViewer.Frames(200, () => opened.Count > 0);
            var url = Assert.Single(opened);
            opened.Clear();
            Assert.StartsWith(server.Url + "api/v2/" + service + "LoggedIn", url);
            using (var web = new WebClient())
                Assert.Equal(0, (int)JObject.Parse(web.DownloadString(url))["code"]);
        }

        // The names a screen's drop-down lists.
        static List<string> Names(object comboBox) =>
            ((IEnumerable)Field(comboBox, "presenters")).Cast<object>().Select(p => ((IGotName)p.GetType().GetProperty("data").GetValue(p)).nameStr).ToList();

        // The user picks the named item of a screen's drop-down.
        static void Choose(object comboBox, string name)
        {
            var presenter = ((IEnumerable)Field(comboBox, "presenters")).Cast<object>().Single(p => ((IGotName)p.GetType().GetProperty("data").GetValue(p)).nameStr == name);
            comboBox.GetType().GetMethod("Item_OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(comboBox, new[] { presenter });
        }

        static bool Active(object block) => ((UnityEngine.GameObject)Field(block, "container")).activeSelf;

        [Fact]
        public void RemovedAvatarNoLongerFollowsTheSignedInUser()
        {
            // a toolbar avatar removed (as on a scene change) before the user signs in
            var go = new UnityEngine.GameObject("Avatar");
            var avatar = go.AddComponent<ui.common.Element>();
            go.AddComponent<ui.common.AvatarUpdater>();
            StartedViewer.Frames(2);
            UnityEngine.Object.Destroy(go);
            StartedViewer.Frames(2);
            avatar.Tooltip = "removed";
            SignIn();
            Assert.Equal("removed", avatar.Tooltip);
        }

        [Fact]
        public void DeletedIssueLeavesTheAttachedDocumentsMap()
        {
            // an issue linked to the Box file notes.pdf, then deleted as the issues list's delete does
            var tracker = cde.DocIssuesTracker.Instance;
            var marker = new vim.Marker(new vim.Marker.NewArgs { title = "Check the notes", reporter = "ivy@example.com" });
            marker.AddCDELink(null, "box", "7", "notes.pdf", null);
            var issue = Markers2.Instance.CreateInnerIssue(marker);
            var doc = new cde.CDEId { provider = "box", fileId = "7" };
            Assert.True(tracker.Doc2Issues.ContainsKey(doc));
            var changed = 0;
            Action count = () => changed++;
            tracker.OnWasChanged += count;
            Markers2.Instance.DeleteMarkers(new List<MarkerComponent> { issue });
            tracker.OnWasChanged -= count;
            Assert.False(tracker.Doc2Issues.ContainsKey(doc));
            Assert.Equal(1, changed);
        }

        [Fact]
        public void ForgeScreenSignsInListsHubsAndProjects()
        {
            SignIn();
            LoadProject();
            Assert.False(amazon.lib.Forge.IsLoggedIn);
            Switch(ScreensEnum.FORGE_INTEGRATION_SCREEN);
            var screen = integration.forge.ForgeIntegrationScreen.Instance;
            Assert.False(screen.IsMinimized);
            Browse("forge");
            Assert.True(ui.profile.IntegrationLoginWindow.Instance.IsVisible);

            Connected();
            StartedViewer.Frames(300, () => Names(Field(Field(screen, "project"), "comboBox")).Count > 0);
            Assert.True(amazon.lib.Forge.IsLoggedIn);
            Assert.False(ui.profile.IntegrationLoginWindow.Instance.IsVisible);
            var hubs = Field(Field(screen, "hub"), "comboBox");
            Assert.Equal(new[] { "Studio" }, Names(hubs)); // one hub: chosen, its projects loaded
            Assert.Equal(new[] { "Tower", "Annex" }, Names(Field(Field(screen, "project"), "comboBox")));
            Assert.True(Active(Field(screen, "project")));

            // the project chosen and linked as the connect button does after its rights check (GlobalObservers, whose
            // Awake faults on the started viewer at the clash results panel's blank column headers: missing art): a local
            // project is not linked (the code's check), the cloud keeps no link
            var projects = Field(Field(screen, "project"), "comboBox");
            Choose(projects, "Annex");
            Assert.True(Active(Field(screen, "connect")));
            amazon.lib.ResultInfo? result = null;
            ForgeHelper.RequestAttachProject(((integration.forge.HubWrapper)hubs.GetType().GetProperty("SelectedItem").GetValue(hubs)).hub,
                ((integration.forge.ProjectWrapper)projects.GetType().GetProperty("SelectedItem").GetValue(projects)).project, r => result = r);
            StartedViewer.Frames(100, () => result != null);
            Assert.Equal(amazon.lib.Result.BadUserRights_Forge, result.Value.res);
            Assert.All(server.Store.Projects, p => Assert.Empty(p.Links));
        }

        [Fact]
        public void ProcoreScreenSignsInAndListsCompaniesAndTheirProjects()
        {
            SignIn();
            LoadProject();
            Switch(ScreensEnum.PROCORE_INTEGRATION_SCREEN);
            var screen = integration.procore.ProcoreIntegrationScreen.Instance;
            Browse("procore");
            Connected();
            var companies = Field(Field(screen, "organization"), "comboBox");
            var projects = Field(Field(screen, "project"), "comboBox");
            StartedViewer.Frames(300, () => Names(companies).Count > 0);
            Assert.True(amazon.lib.Procore.IsLoggedIn);
            Assert.Equal(new[] { "Builders", "Makers" }, Names(companies));
            Assert.Empty(Names(projects)); // two companies: none chosen yet

            Choose(companies, "Makers");
            StartedViewer.Frames(300, () => Names(projects).Count > 0);
            Assert.Equal(new[] { "Depot", "Yard" }, Names(projects));
        }

        [Fact]
        public void BoxScreenListsFoldersAndLinksOneToTheCloudProject()
        {
            SignIn();
            var project = LoadCloudProject();
            Assert.False(project.IsLocal);
            Switch(ScreensEnum.CONNECT_BOX_FOLDER_SCREEN);
            Browse("box");
            Connected();
            var view = Singleton<integration.box.ConnectBoxFolderModeView>.Instance;
            var presenters = (List<integration.box.ConnectBoxFolderItemPresenter>)Field(view, "presenters");
            StartedViewer.Frames(300, () => presenters.Count > 0);
            Assert.True(amazon.lib.Box.IsLoggedIn);
            Assert.Equal(new[] { "Drawings", "Models" }, presenters.Select(p => p.data.Title).OrderBy(t => t)); // the root's folders, not its file

            // a double click opens a folder
            view.GetType().GetMethod("HandleItemDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { presenters.Single(p => p.data.Title == "Drawings") });
            StartedViewer.Frames(300, () => presenters.Count == 1 && presenters[0].data.Title == "Level 1");
            var level1 = Assert.Single(presenters);
            Assert.Equal("Level 1", level1.data.Title);

            // the chosen folder linked to the project: the cloud keeps it as the project's Box shortcut, the project's links hold it
            level1.Select(true);
            ((UnityEngine.UI.Button)Field(view, "connectFolderBtn")).onClick.Invoke();
            StartedViewer.Frames(300, () => project.Params.ExternalLinks?.box != null);
            var cloudProject = server.Store.Projects.Single(p => p.Id == project.GetProjectReference().BucketName);
            Assert.Equal("8", (string)cloudProject.Links["box"]["shortcuts"][0]["path_id"]);
            Assert.Equal("Level 1", Assert.Single(project.Params.ExternalLinks.box.shortcuts).name);
        }
    

        // The viewer's live-session client joins the notification server stand-in as the signed-in user: its socket
        // opened here as the local service's uploader opens it (WebSocketWrapUploader; the service, WPF, does not run
        // here), the server named in the user's services. A client of the started viewer that another test ended
        // (OutputTests) can't join again: a new one takes its place, as Platform makes it.
        void JoinLiveSession()
        {
            notifier = new NotifierStandIn.Server(OutputTests.FreePort());
            notifier.Start();
            WebSocketWrapFactory.External = url => new WebSocketWrapSharp(url);
            instance.SetValue(null, null);
            new NetworkClient(null);
        }

        [Fact]
        public void IssueElevatedToANewProcoreRfiAndAnotherAttachedToAnExistingOne()
        {
            JoinLiveSession();
            SignIn();
            vim.UserInfo.CurrentUser.UpdateCaps_v4(LitJson.JsonMapper.ToObject("{\"notifier\":{\"host\":\"ws://127.0.0.1\",\"port\":" + notifier.Url.Split(':')[2].TrimEnd('/') + "}}"));
            var project = LoadCloudProject();
            StartedViewer.Frames(500, () => NetworkBaseClient.Instance.IsReady);
            Assert.True(NetworkBaseClient.Instance.IsReady, "not in the project's live session");

            // signed in to Procore as the issue's elevate button does (IntegrationLoginWindow)
            bool? signedIn = null;
            ui.profile.IntegrationLoginWindow.Instance.LoginToProcore(ok => signedIn = ok, true);
            Browse("procore");
            Connected();
            StartedViewer.Frames(300, () => signedIn != null);
            Assert.True(signedIn);

            // the cloud project linked to Procore's Depot (as the Procore screen's connect does)
            List<amazon.lib.Procore.Company> companies = null;
            ProcoreHelper.RequestOrganizations((r, list) => companies = list);
            StartedViewer.Frames(300, () => companies != null);
            List<amazon.lib.Procore.Project> projects = null;
            ProcoreHelper.RequestProjects(companies.Single(c => c.Name == "Makers"), (r, list) => projects = list);
            StartedViewer.Frames(300, () => projects != null);
            amazon.lib.ResultInfo? linked = null;
            ProcoreHelper.RequestAttachProject(companies.Single(c => c.Name == "Makers"), projects.Single(p => p.Name == "Depot"), true, false, r => linked = r);
            StartedViewer.Frames(300, () => linked != null);
            Assert.True(linked.Value.IsOk, linked.Value.ToString());
            var cloudProject = server.Store.Projects.Single(p => p.Id == project.GetProjectReference().BucketName);
            Assert.Equal("201", (string)cloudProject.Links["procore"]["relatedId"]);

            // two issues of the project, uploaded to the cloud
            var pipe = new vim.Marker(new vim.Marker.NewArgs { title = "Pipe through beam B4", reporter = "ivy@example.com" });
            var door = new vim.Marker(new vim.Marker.NewArgs { title = "Door clear width", reporter = "ivy@example.com" });
            foreach (var issue in new[] { pipe, door })
            {
                Assert.True(vim.Marker.api.Add(issue, vim.SMarkerOperation.Src.Regular));
                Markers2.Instance.CreateInnerIssue(issue);
            }
            StartedViewer.Frames(500, () => cloudProject.Markers.Count == 2);
            Assert.Equal(2, cloudProject.Markers.Count);

            // a new RFI of the first issue (the issue's elevate choice "new RFI", ProcoreAttachmentSingleInfo.ApplyChanges
            // calls CreateNewRFIPopup.Show): the popup faults at once on its holder, the Area on its own object, which is
            // prefab content (missing art); its model does the job as the popup's show, typing and create button drive it
            var create = new CreateNewRFIModel(new List<vim.Marker> { pipe });
            create.SendRightRequest();
            StartedViewer.Frames(300, () => create.Managers.Value != null);
            Assert.True(create.IsAccessAllowed.Value);
            Assert.Equal(new[] { "Ivy" }, create.Managers.Value.Select(m => m.name)); // the Procore project's RFI managers
            var done = 0;
            // the subject as the popup fills it in (the issue's title); no question: refused before any request
            create.SendCreationRequest(pipe.Title, "", () => done++);
            Assert.True(create.IsAnErrorOccured.Value);
            Assert.Contains("question", create.Message.Value);
            create.SendCreationRequest(pipe.Title, "Can the pipe run below the beam?", () => done++);
            StartedViewer.Frames(300, () => done > 0 || create.IsAnErrorOccured.Value);
            Assert.True(done == 1, create.Message.Value);
            var rfis = server.Store.Rfis["201"];
            var rfi = rfis.Last();
            Assert.Equal(new object[] { 2L, "2", "Pipe through beam B4", 7L }, new object[] { (long)rfi["id"], (string)rfi["number"], (string)rfi["subject"], (long)rfi["manager"] });
            Assert.Equal(new[] { pipe.GUID.ToString() }, rfi["issueUuids"].Values<string>());
            Assert.Equal("2", (string)cloudProject.Markers.Single(m => m.Uuid == pipe.GUID.ToString()).Fields["procore"]["value"]["RFINumber"]);
            Assert.EndsWith("procore/projects/201/rfis/2", opened.Last()); // the RFI opened in the browser

            // the second issue attached to the existing RFI found by its subject (ElevateToRFIPopup, likewise its model)
            var attach = new ElevateToRFIModel(new List<vim.Marker> { door }, (rfi.elevating.RFIView)Field(ElevateToRFIPopup.Instance, "itemListPrefab"));
            attach.SendRightRequest();
            StartedViewer.Frames(300, () => attach.IsAccessAllowed.Value || attach.IsAnErrorOccured.Value);
            Assert.True(attach.IsAccessAllowed.Value, attach.Message.Value);
            attach.SendSearchRequest("door");
            StartedViewer.Frames(300, () => !attach.IsSearchRequestActive.Value);
            var found = Assert.Single(attach.RFIs);
            Assert.Equal("Door swing at stair 2", found.RawData.subject);
            attach.SelectedRFI = found;
            attach.SendElevateRFIRequest(() => done++);
            StartedViewer.Frames(300, () => done > 1 || attach.IsAnErrorOccured.Value);
            Assert.True(done == 2, attach.Message.Value);
            Assert.Equal(new[] { door.GUID.ToString() }, rfis.First()["issueUuids"].Values<string>());
            Assert.Equal("1", (string)cloudProject.Markers.Single(m => m.Uuid == door.GUID.ToString()).Fields["procore"]["value"]["RFINumber"]);

            // the viewer's issues name their RFIs after its next sync (the cloud's push through the live session is not rebuilt)
            amazon.lib.ResultInfo? synced = null;
            vim.Marker.api.SyncList((r, progress) => { if (progress == 100) synced = r; });
            StartedViewer.Frames(300, () => synced != null);
            Assert.Equal("RFI #2: Pipe through beam B4", vim.Marker.api.GetLoaded(pipe.GUID).GetRFITitle());
            Assert.Equal("RFI #1: Door swing at stair 2", vim.Marker.api.GetLoaded(door.GUID).GetRFITitle());

            // a user with standard RFI rights in Procore may make a new RFI, but not attach issues to an existing one
            var data = Path.Combine(folder, "cloud", "procore.json");
            File.WriteAllText(data, File.ReadAllText(data).Replace(@"""Ivy"", ""permission"": ""admin""", @"""Ivy"", ""permission"": ""standard"""));
            create = new CreateNewRFIModel(new List<vim.Marker> { door });
            create.SendRightRequest();
            attach = new ElevateToRFIModel(new List<vim.Marker> { pipe }, (rfi.elevating.RFIView)Field(ElevateToRFIPopup.Instance, "itemListPrefab"));
            attach.SendRightRequest();
            StartedViewer.Frames(300, () => create.Managers.Value != null && attach.IsAnErrorOccured.Value);
            Assert.True(create.IsAccessAllowed.Value, create.Message.Value);
            Assert.False(attach.IsAccessAllowed.Value);
            Assert.Contains("admin rights", attach.Message.Value);
        }
    }
}

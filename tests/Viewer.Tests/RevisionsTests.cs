using System;
using System.Collections.Generic;
using System.Reflection;
using application.logic;
using aux;
using ui.screens;
using ui.screens.revisions;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The project's revisions screen on the viewer started in this process (StartedViewer): no code of the viewer opens
    /// it (no handler sets PROJECT_REVISINS_SCREEN or calls ProjectRevisionsScreen.Show), so its opener is a button of the
    /// scene (engine content); here Show is called on the opened project as that button calls it.
    /// </summary>
    [Collection("StartedViewer")]
    public class RevisionsTests : IDisposable
    {
        readonly StartedViewer viewer;
        readonly bool consolidated = config.StartupSettings.IsBinaryConsolidated, readOnly = LoadedProject.LoadedProjectIsReadOnly;

        public RevisionsTests(StartedViewer viewer)
        {
            this.viewer = viewer;
            config.StartupSettings.IsBinaryConsolidated = true; // a local open without the local service (DorviLin)
        }

        public void Dispose()
        {
            LoadedProject.Close(true);
            LoadedProject.LoadedProjectIsReadOnly = readOnly; // the close leaves change operations disabled
            config.StartupSettings.IsBinaryConsolidated = consolidated;
        }

        static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        // The project made by the export core, opened as the gallery opens it (ProjectOpener.Open).
        void Open(string folder)
        {
            var file = ViewerProject.Create(viewer.Home, folder);
            Assert.True(Singleton<ProjectOpener>.Instance.Open(folder, new ralveto.ProjectReference(ProjectHelper.ToACanonicalForm(file))));
            StartedViewer.Frames(3000, () => LoadedProject.Instance != null && !Singleton<ProjectOpener>.Instance.Buzy);
            Assert.NotNull(LoadedProject.Instance);
        }

        static RevisionsHistoryPanel Panel() => (RevisionsHistoryPanel)Field(Singleton<ProjectRevisionsScreen>.Instance, "panel");

        // The screen's back element, as the host clicks it (an iGUI element's click callbacks).
        static void Back()
        {
            ((UnityEngine.Component)Field(Singleton<ProjectRevisionsScreen>.Instance, "backElement")).SendMessage("FireOnClick");
            StartedViewer.Frames(30);
        }

        // The screen's button calls Show on the opened project: the screen's state, its panel on the project; the history
        // the panel asks the cloud for is the cloud project's (the viewer opens a local project as a cloud cache with no
        // cloud id): none for a local project; the screen's back element returns to the scene.
        [Fact]
        public void RevisionsScreenShowsTheOpenedProject()
        {
            Open("revisions");
            var features = Singleton<FeaturesController>.Instance;
            Assert.Equal(ScreensEnum.SCENE_SCREEN, features.CurrentState);

            Singleton<ProjectRevisionsScreen>.Instance.Show();
            StartedViewer.Frames(30);
            Assert.Equal(ScreensEnum.PROJECT_REVISINS_SCREEN, features.CurrentState);
            var panel = Panel();
            Assert.True(panel.IsVisible);
            Assert.Equal("revisions", panel.Context.Title);
            Assert.Equal("", panel.Context.Id);
            Assert.Empty((IDictionary<long, RevisionModel>)Field(panel, "revisions"));
            Assert.Equal("Failed to load project versions. You are probably offline.", ((ui.iGUIScrollViewExtented)Field(panel, "scrollView")).NoElementsMessage);

            Back();
            Assert.Equal(ScreensEnum.SCENE_SCREEN, features.CurrentState);
        }

        // The history the panel builds from the cloud, for a cloud project of the gallery (its item, in the screen's
        // wrapper for a gallery item: ProjectRevisionWrapper, which no code of the viewer makes either) on the shown
        // screen: two committed revisions, the latest marked; a cloud project itself is not opened here (its sync stops
        // at the licence, which the cloud stand-in refuses).
        [Fact]
        public void PanelListsTheCloudProjectsRevisions()
        {
            var dir = ViewerProcess.NewHome();
            var (domain, regions, user, requests) = (amazon.lib.Web.EvvirelDomain, amazon.lib.Web.ServersList, vim.UserInfo.CurrentUser, amazon.lib.WebRequestWrapFactory.External);
            var cloud = SignInTests.StartCloud(dir);
            Open("tower");
            Singleton<ProjectRevisionsScreen>.Instance.Show();
            StartedViewer.Frames(30);
            var panel = Panel();
            try
            {
                amazon.lib.Web.EvvirelDomain = cloud.Url;
                amazon.lib.Web.ServersList = null;
                // the cloud's requests go to the cloud stand-in themselves, as without the local service (a test before may
                // have started its client, ViewerMaster, which routes them to the service: a WPF program, not run here)
                amazon.lib.WebRequestWrapFactory.External = null;
                var login = Singleton<RevisionControl>.Instance.LoginAsync("rev@example.com", "secret1", amazon.lib.Web.ServersList.all_nodes[0]);
                StartedViewer.Frames(500, () => login.IsCompleted);
                Assert.True(vim.UserInfo.IsLogin);
                amazon.lib.ResultInfo res;
                var bucket = (string)amazon.lib.Web.Request(amazon.lib.Web.Methods.projectCreate, out res, "title", "Tower")["id"];
                foreach (var uuid in new[] { "r-1", "r-2" })
                {
                    amazon.lib.Web.Request(amazon.lib.Web.Methods.projectAddRevision, out res, "project_id", bucket, "uuid", uuid, "notes", "", "project_version", ralveto.ProjectParams.ClassVersion);
                    amazon.lib.Web.Request(amazon.lib.Web.Methods.projectCommitRevision, out res, "project_id", bucket, "uuid", uuid);
                    Assert.True(res.IsOk, res.ToString());
                }

                // the gallery's item of the project (the projects list)
                var items = new List<amazon.lib.RevisionControl.ProjectItem>();
                Action<List<amazon.lib.RevisionControl.ProjectItem>> added = list => items.AddRange(list);
                amazon.lib.RevisionControl.OnProjectsListAdded += added;
                try
                {
                    Singleton<ProjectManager>.Instance.RequestProjectList();
                    StartedViewer.Frames(2000, () => items.Exists(p => p.Id == bucket));
                }
                finally
                {
                    amazon.lib.RevisionControl.OnProjectsListAdded -= added;
                }
                var item = items.Find(p => p.Id == bucket);
                var wrapper = typeof(ProjectRevisionsScreen).GetNestedType("ProjectRevisionWrapper", BindingFlags.NonPublic);
                var context = (IProjectRevisionContext)Activator.CreateInstance(wrapper, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { item }, null);

                // the shown panel's context changed to the gallery's item
                Assert.True(panel.IsVisible);
                panel.Context = context;
                StartedViewer.Frames(5);
                var revisions = (IDictionary<long, RevisionModel>)Field(panel, "revisions");
                Assert.Equal(new long[] { 1, 2 }, revisions.Keys);
                Assert.All(revisions.Values, r => Assert.Equal("rev@example.com", r.Author));
                Assert.Equal(2, panel.LatestRevision.Revision);
                Assert.Null(panel.CurrentRevision); // no cache of the project on this machine
                Assert.Equal("Tower", context.Title);
            }
            finally
            {
                Back();
                (amazon.lib.Web.EvvirelDomain, amazon.lib.Web.ServersList, vim.UserInfo.CurrentUser, amazon.lib.WebRequestWrapFactory.External) = (domain, regions, user, requests);
                cloud.Dispose();
            }
        }
    }
}

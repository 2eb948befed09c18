using System;
using System.Collections.Generic;
using static Viewer.Tests.StartedViewer;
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
        // cloud id): none for a local project (its import revision and viewer branch are not listed); the screen's back
        // element returns to the scene.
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
            Assert.Equal(LoadedProject.Instance.ProjectPath, panel.Context.Id); // a local project is known by its path
            Assert.Empty((IDictionary<long, RevisionModel>)Field(panel, "revisions"));
            Assert.Equal("Failed to load project versions. You are probably offline.", ((ui.iGUIScrollViewExtented)Field(panel, "scrollView")).NoElementsMessage);

            Back();
            Assert.Equal(ScreensEnum.SCENE_SCREEN, features.CurrentState);
        }

        // The screen's Show on the shown screen gives the panel a new context: the old context's revisions go, and with
        // them its selected, current and latest revision, so Open does not open the old context's revision number.
        [Fact]
        public void NewContextDropsTheOldContextsSelectedRevision()
        {
            Open("revisions2");
            Singleton<ProjectRevisionsScreen>.Instance.Show();
            StartedViewer.Frames(30);
            var panel = Panel();
            var old = panel.Context;
            var model = panel.CreateRevisionModel(new RevisionModel.RawData { Revision = 7, Author = "a", Date = DateTime.Now, Version = "1" });
            panel.CurrentRevision = panel.LatestRevision = panel.SelectedRevision = model;

            Singleton<ProjectRevisionsScreen>.Instance.Show();
            StartedViewer.Frames(30);
            Assert.NotSame(old, panel.Context);
            Assert.Empty((IDictionary<long, RevisionModel>)Field(panel, "revisions"));
            Assert.Null(panel.SelectedRevision);
            Assert.Null(panel.CurrentRevision);
            Assert.Null(panel.LatestRevision);
            Back();
        }
    }
}

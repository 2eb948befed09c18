using System;
using System.Collections.Generic;
using System.Threading;
using Tests.Shared;
using Xunit;
using StandInPlayer = UnityEngine.StandIn.Player;

namespace Viewer.Tests
{
    /// <summary>
    /// The viewer's start on the Unity stand-in: the host example's scene (stubs/Unity/Player) with the viewer's own
    /// classes. Each start runs in its own application domain, as each is its own player process (the viewer keeps
    /// its state in static fields).
    /// </summary>
    public class StartTests
    {
        static string Run(CrossAppDomainDelegate job)
        {
            var domain = AppDomain.CreateDomain("viewer", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // on its own thread: the player makes the thread it starts on its main thread
                Exception error = null;
                var main = new Thread(() => { try { domain.DoCallBack(job); } catch (Exception e) { error = e; } });
                main.Start();
                main.Join();
                if (error != null)
                    throw new Exception("the viewer's run failed", error);
                return (string)domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void StartWithNoTicketReachesSignInAndQuits()
        {
            Assert.Equal("SignIn, quit", Run(SignIn));
        }

        static void SignIn()
        {
            Player.ViewerScene.Load(typeof(Platform).Assembly);
            StandInPlayer.RunUntil(() => ui.screens.LoginScreen.Instance.VisibilityState == ui.screens.LoginScreen.InternalVisibilityState.SignIn, 30);
            var state = ui.screens.LoginScreen.Instance.VisibilityState;
            UnityEngine.Application.Quit();
            StandInPlayer.RunUntil(() => StandInPlayer.IsQuitting, 10);
            AppDomain.CurrentDomain.SetData("result", state + (StandInPlayer.IsQuitting ? ", quit" : ", running"));
        }

        [Fact]
        public void OpensProjectMadeByExportCore()
        {
            Assert.Contains("Wall 1", Run(OpenProject).Split('\n'));
        }

        // A project that the export core made (one wall in a category), opened at start through StartupSettings.ProjectToOpen.
        static void OpenProject()
        {
            ralveto.Utils.GlobalConfig.WorkingFolder = UnityEngine.Application.temporaryCachePath;
            var folder = "viewer_open_" + Guid.NewGuid().ToString("N");
            ExportedProject.Create(folder, out int revisionId, out int documentId);
            var project = vimexp.Project.OpenProject(TestScene.Context(folder, revisionId, documentId), storage => new TestEntityExport(storage));
            var part = project.CreateScenePart("scene1", "model.rvt", null, vim.Transform_d.CreateIdentity(), "Model", null,
                entityId => project.nodesEntities.ExportCategoryAttributes(entityId, "Model", "Model"));
            project.nodesEntities.DoneEntity();
            var scene = new TestScene(part, new TestEntityExport(part.EntityStorage));
            scene.Fill();
            Assert.True(scene.Close(false).IsOk);
            Assert.True(project.Close().IsOk);

            config.StartupSettings.ProjectToOpen = ralveto.ProjectReference.MakeFilePath(folder);
            Player.ViewerScene.Load(typeof(Platform).Assembly);
            StandInPlayer.RunUntil(() => LoadedProject.Instance != null && TreeNames().Contains("Wall 1"), 60);
            AppDomain.CurrentDomain.SetData("result", string.Join("\n", TreeNames()));
        }

        // The names in the objects tree, from its roots down.
        static List<string> TreeNames()
        {
            var names = new List<string>();
            var tree = SceneBuilder.Instance?.TreeModel;
            if (tree == null)
                return names;
            var queue = new Queue<ralveto.Project.Props5.EntityID>(tree.GetChildren(ralveto.Project.Props5.EntityID.Empty));
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                names.Add(tree.GetEvvirelName(id));
                foreach (var child in tree.GetChildren(id))
                    queue.Enqueue(child);
            }
            return names;
        }
    }
}

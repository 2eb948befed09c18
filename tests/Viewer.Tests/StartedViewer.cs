using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The viewer started in this process as the host example starts it (Player.ViewerScene.Load, then frames of the
    /// Unity stand-in's player loop), once for all the in-process tests, with its own HOME; never quit here (the viewer's quit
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

        // a serialized field of the object (also a private one of its base classes)
        public static object Field(object owner, string name)
        {
            for (var type = owner.GetType(); ; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field.GetValue(owner);
            }
        }

        public static void Frames(int count, Func<bool> until = null)
        {
            for (int i = 0; i < count && (until == null || !until()); i++)
            {
                UnityEngine.StandIn.Player.Frame();
                System.Threading.Thread.Sleep(5);
            }
        }

        // a project opened as at start (ProjectOpener, consolidated: no local service; the 3D scene after loading), up to
        // its loaded scene
        public static void Open(string folder, string file, int frames = 3000)
        {
            config.StartupSettings.IsBinaryConsolidated = true;
            config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.Mode3d;
            Assert.True(aux.Singleton<ProjectOpener>.Instance.Open(folder, new ralveto.ProjectReference(aux.ProjectHelper.ToACanonicalForm(file))));
            Frames(frames, () => LoadedProject.Instance != null && SceneLoader.Instance.SceneState == SceneLoader.StateEnum.Loaded);
            Assert.Equal(SceneLoader.StateEnum.Loaded, SceneLoader.Instance.SceneState);
        }
    }

    [CollectionDefinition("StartedViewer")]
    public class StartedViewerCollection : ICollectionFixture<StartedViewer> { }

}

using System;
using System.IO;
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

        public static void Frames(int count, Func<bool> until = null)
        {
            for (int i = 0; i < count && (until == null || !until()); i++)
            {
                UnityEngine.StandIn.Player.Frame();
                System.Threading.Thread.Sleep(5);
            }
        }
    }

    [CollectionDefinition("StartedViewer")]
    public class StartedViewerCollection : ICollectionFixture<StartedViewer> { }

}

using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using DorviLin;
using VectorworksExample;
using Xunit;

namespace Vectorworks.Tests
{
    /// <summary>
    /// One bridge per process (its start-up runs once): the example's native plug-in starts it on a
    /// host thread that then runs the bridge's dispatcher, as Vectorworks' main thread does. The
    /// service's side is played by calling the bridge's own master client, whose RPC handlers the
    /// service's requests reach.
    /// </summary>
    public class BridgeFixture : IDisposable
    {
        public readonly NativePlugin Plugin;
        public readonly Dispatcher HostThread;
        public readonly string WorkingFolder;
        readonly string oldWorkingFolder;

        public BridgeFixture()
        {
            oldWorkingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            WorkingFolder = Path.Combine(Path.GetTempPath(), "vw_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = WorkingFolder;

            Plugin = new NativePlugin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model.json"));
            var started = new ManualResetEventSlim();
            Dispatcher dispatcher = null;
            var thread = new Thread(() =>
            {
                Plugin.Start();
                dispatcher = Dispatcher.CurrentDispatcher;
                started.Set();
                Dispatcher.Run();
            });
            thread.IsBackground = true;
            thread.Start();
            Assert.True(started.Wait(30000));
            HostThread = dispatcher;
        }

        public AppCadMasterClient Master => (AppCadMasterClient)ServiceClient.Singleton.appMaster;

        /// <summary>
        /// Runs a host call (a button of the native plug-in) on the host thread.
        /// </summary>
        public void OnHost(Action action)
        {
            // Mono's Dispatcher.Invoke doesn't come back from another thread: BeginInvoke and wait.
            var done = new ManualResetEventSlim();
            Exception error = null;
            HostThread.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            }));
            Assert.True(done.Wait(30000));
            if (error != null)
                throw new Exception("on the host thread", error);
        }

        public void Dispose()
        {
            HostThread.InvokeShutdown();
            ralveto.Utils.GlobalConfig.WorkingFolder = oldWorkingFolder;
            try { Directory.Delete(WorkingFolder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("bridge")]
    public class BridgeCollection : ICollectionFixture<BridgeFixture> { }

    /// <summary>
    /// The service GUI as the sender of requests.
    /// </summary>
    public class Gui : AppCommon
    {
        public Gui() : base(new AppConfig { type = AppType.ShareGUI }) { }
        public override int PeerID => 2;
        public override bool IsConnected => true;
        public override AppCommon AppMaster => this;
        public override void Post(Router.Msg msg) { }
    }
}

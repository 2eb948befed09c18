using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using ArchiCADExample;
using DorviLin;
using Service.Tests;
using Xunit;
using GlobalConfig = ralveto.Utils.GlobalConfig;

namespace ArchiCAD.Tests
{
    /// <summary>
    /// The desktop chain in one process: the local service (024, as Service.Tests starts it), the
    /// service GUI's client and ArchiCAD with the bridge, each of the two in an application domain of
    /// its own as in its own process, joined over the service's pipes.
    /// </summary>
    public class BridgeFixture : IDisposable
    {
        public readonly ServiceFixture Service = new ServiceFixture();
        public readonly ArchiCADHost ArchiCAD;
        public readonly GuiClient Gui;

        public BridgeFixture()
        {
            ArchiCAD = ArchiCADHost.Start(Service.Dir);
            Gui = GuiClient.Start(Service.Dir);
            ServiceFixture.WaitFor(() => Gui.Sees(ArchiCAD.PeerID));
        }

        public void Dispose()
        {
            Gui.Disconnect();
            ArchiCAD.Shutdown();
            Service.Dispose();
        }
    }

    [CollectionDefinition("bridge")]
    public class BridgeCollection : ICollectionFixture<BridgeFixture> { }

    /// <summary>
    /// ArchiCAD with no service running (the collections run one after the other): the service's
    /// requests reach the bridge's own master client directly. A sheet export needs this, because
    /// through the service it waits for the preview generator, which is the service GUI's program.
    /// </summary>
    public class StandaloneFixture : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ac-" + Guid.NewGuid().ToString("N"));
        public readonly ArchiCADHost ArchiCAD;

        public StandaloneFixture()
        {
            ArchiCAD = ArchiCADHost.Start(Dir, false);
        }

        public void Dispose()
        {
            ArchiCAD.Shutdown();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("standalone")]
    public class StandaloneCollection : ICollectionFixture<StandaloneFixture> { }

    /// <summary>
    /// ArchiCAD: the example's native add-on starts the bridge on the host's main thread, which then
    /// runs the bridge's dispatcher; the bridge joins the service by itself (OnStartUp).
    /// </summary>
    public class ArchiCADHost : MarshalByRefObject
    {
        NativeAddOn addOn;
        Dispatcher host;

        public static ArchiCADHost Start(string dir, bool joinService = true)
        {
            var domain = AppDomain.CreateDomain("archicad", null, AppDomain.CurrentDomain.SetupInformation);
            var ac = (ArchiCADHost)domain.CreateInstanceAndUnwrap(typeof(ArchiCADHost).Assembly.FullName, typeof(ArchiCADHost).FullName);
            ac.Run(dir, joinService);
            return ac;
        }

        public override object InitializeLifetimeService() => null;

        void Run(string dir, bool joinService)
        {
            GlobalConfig.WorkingFolder = Path.Combine(dir, "archicad");
            Directory.CreateDirectory(GlobalConfig.WorkingFolder);
            addOn = new NativeAddOn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "model.json"));
            elements = addOn.Model["ELEMENTS"];
            var started = new ManualResetEventSlim();
            new Thread(() =>
            {
                addOn.Start();
                host = Dispatcher.CurrentDispatcher;
                started.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            started.Wait(30000);
            if (joinService)
                ServiceFixture.WaitFor(() => ServiceClient.Singleton.IsConnected);
        }

        public int PeerID => ServiceClient.Singleton.appMaster.PeerID;
        public string[] MarkerViews => addOn.MarkerViews.ToArray();
        public string[] ExportJobs => addOn.ExportJobs.ToArray();
        public string DocumentPath => addOn.DocumentPath;
        public string[] OpenedSheets => addOn.OpenedSheets.ToArray();
        public string[] Pushed => addOn.Pushed.ToArray();

        /// <summary>
        /// The export task handed to the bridge's master client as its RPC layer does (no service).
        /// </summary>
        public byte[] Export(byte[] args, bool cancelled = false)
        {
            var answered = new ManualResetEventSlim();
            byte[] answer = null;
            var progress = new RPC.ProgressAsync();
            if (cancelled)
                progress.CancelRequest();   // the user cancelled in the GUI
            ((AppCadMasterClient)ServiceClient.Singleton.appMaster).rpcExport(null, args, a => { answer = a; answered.Set(); }, progress);
            answered.Wait(90000);
            return answer;
        }

        /// <summary>
        /// The Export button (ShowExportDialog with the example's callbacks).
        /// </summary>
        public void PressExport() => OnHost(() => addOn.Export());

        /// <summary>
        /// The document's elements, as the host will push them (none: the host reports NOMESHES).
        /// </summary>
        public void SetElements(string json) => OnHost(() => addOn.Model["ELEMENTS"] = json == null ? elements : LitJson.JsonMapper.ToObject(json));
        LitJson.JsonData elements;

        /// <summary>
        /// The project location the host reports (its survey point and site offset).
        /// </summary>
        public void SetLocation(string json) => OnHost(() => addOn.Model["LOCATION"] = LitJson.JsonMapper.ToObject(json));

        /// <summary>
        /// The new-issue button's request (OnButtonNewIssue) as the bridge builds it from the host's
        /// marker JSON once the service has answered the switchback link; serialized.
        /// </summary>
        public byte[] NewIssueRequest(byte[] link)
        {
            var args = new object[] { vim.SwitchbackLink.Deserialize(link), addOn.Model["NEW_ISSUE"].ToJson(), null };
            addOn.Bridge.GetType().GetMethod("OpMarkerNew", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null, new[] { typeof(vim.SwitchbackLink), typeof(string), typeof(vim.Switchback.ToIssue_Request).MakeByRefType() }, null).Invoke(addOn.Bridge, args);
            return vim.Switchback.ToIssue_Request.SerializeToBytes((vim.Switchback.ToIssue_Request)args[2]);
        }

        public void OpenDocument(string path) => OnHost(() => addOn.Bridge.OnDocumentOpen(path));

        void OnHost(Action action)
        {
            // Mono's Dispatcher.Invoke doesn't come back from another thread: BeginInvoke and wait.
            var done = new ManualResetEventSlim();
            host.BeginInvoke(DispatcherPriority.Normal, (Action)(() => { try { action(); } finally { done.Set(); } }));
            done.Wait(30000);
        }

        public void Shutdown()
        {
            OnHost(() => addOn.Bridge.OnShutdown());
            host.InvokeShutdown();
        }
    }

    /// <summary>
    /// The service GUI (009)'s part: a ShareGUI client that sends the CAD apps its requests.
    /// </summary>
    public class GuiClient : MarshalByRefObject
    {
        public static GuiClient Start(string dir)
        {
            var domain = AppDomain.CreateDomain("gui", null, AppDomain.CurrentDomain.SetupInformation);
            var gui = (GuiClient)domain.CreateInstanceAndUnwrap(typeof(GuiClient).Assembly.FullName, typeof(GuiClient).FullName);
            gui.Connect(dir);
            return gui;
        }

        public override object InitializeLifetimeService() => null;

        void Connect(string dir)
        {
            GlobalConfig.WorkingFolder = Path.Combine(dir, "gui");
            Directory.CreateDirectory(GlobalConfig.WorkingFolder);
            ServiceClient.Singleton.Init(new AppMasterClient(new AppConfig { type = AppType.ShareGUI, custom_id = "gui" }),
                msg => msg.config?.type == AppType.Archicad ? new CadMirror(msg.router_id, msg.config) : ServiceClient.NewAppMirror(msg));
            ServiceClient.Singleton.Begin(10, false);
            ServiceFixture.WaitFor(() => ServiceClient.Singleton.IsConnected);
        }

        public bool Sees(int peer) => ServiceClient.Singleton.GetApp(peer) is AppCadMirrorClient;

        /// <summary>
        /// The CAD app's broadcasts as the GUI's mirror of it gets them ("code file").
        /// </summary>
        class CadMirror : AppCadMirrorClient
        {
            public static readonly List<string> Seen = new List<string>();
            public CadMirror(int peer, AppConfig config) : base(peer, config) { }
            protected override void onInputMsg(vim.SMarkerApi sm) { lock (Seen) Seen.Add(sm.code + " " + sm.file_name); }
        }

        public string[] Broadcasts { get { lock (CadMirror.Seen) return CadMirror.Seen.ToArray(); } }

        /// <summary>
        /// An RPC request to the app; its answer (null when it answers none).
        /// </summary>
        public byte[] Request(int peer, string method, byte[] data)
        {
            var answered = new ManualResetEventSlim();
            byte[] answer = null;
            ServiceClient.Singleton.GetApp(peer).rpc.request(method, data, (res, d) => { answer = d; answered.Set(); });
            Assert.True(answered.Wait(60000), method + " not answered");
            return answer;
        }

        /// <summary>
        /// The export task (rpcExport) with its progress, as the GUI's wizard sends it.
        /// </summary>
        public byte[] Export(int peer, byte[] args)
        {
            var answered = new ManualResetEventSlim();
            byte[] answer = null;
            ServiceClient.Singleton.GetApp(peer).rpc.task("rpcExport", args, (res, d) => { answer = d; answered.Set(); }, new RPC.ProgressAsync());
            Assert.True(answered.Wait(60000), "rpcExport not answered");
            return answer;
        }

        public void Disconnect() => ServiceClient.Singleton.End();
    }
}

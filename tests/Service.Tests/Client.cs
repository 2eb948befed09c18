using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using amazon.lib;
using DorviLin;
using vim;
using ProgressAsyncInterface = ralveto.ProgressAsyncInterface;
using GlobalConfig = ralveto.Utils.GlobalConfig;

namespace Service.Tests
{
    /// <summary>
    /// A client program of the service in its own application domain, so that it has its own
    /// ServiceClient, RevisionControl and Web, as a separate process has: amazon's ServiceClient
    /// and RouterClient with a real master client (the viewer's, or the plain one for another
    /// app type), joined to the service over its pipes. The test drives it through this proxy.
    /// </summary>
    public class Client : MarshalByRefObject
    {
        AppMasterClient master;
        readonly List<ProgressAsyncInterface> locks = new List<ProgressAsyncInterface>();
        readonly List<bool> locked = new List<bool>();

        public static Client Start(string name, AppType type, string dir, ulong hwnd = 0)
        {
            var domain = AppDomain.CreateDomain(name, null, AppDomain.CurrentDomain.SetupInformation);
            var client = (Client)domain.CreateInstanceAndUnwrap(typeof(Client).Assembly.FullName, typeof(Client).FullName);
            client.Connect(name, type, dir, hwnd);
            return client;
        }

        public override object InitializeLifetimeService() => null;

        public int PeerID => master.PeerID;

        // What a client program does before it joins (003's StartRuntime): its working folder, the
        // share app's online state mirrored, its main-thread queue pumped.
        void Connect(string name, AppType type, string dir, ulong hwnd)
        {
            GlobalConfig.WorkingFolder = Path.Combine(dir, name);
            Directory.CreateDirectory(GlobalConfig.WorkingFolder);
            Log.Write("client {0}", name);
            new Thread(() =>
            {
                while (true)
                {
                    WorkersQueue.update();
                    Thread.Sleep(5);
                }
            }) { IsBackground = true }.Start();
            Web.CheckConnectStart(true);
            master = type == AppType.Viewer ? new AppViewerMaster(name, hwnd)
                : type == AppType.Bentley ? new AppCadMasterClient(new AppConfig { type = type, custom_id = name })
                : new AppMasterClient(new AppConfig { type = type, custom_id = name });
            ServiceClient.Singleton.Init(master, AppViewerMaster.newAppMirror);
            ServiceClient.Singleton.Begin(10, false);
            wait(() => ServiceClient.Singleton.IsConnected);
        }

        static void wait(Func<bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!done() && DateTime.UtcNow < until)
                Thread.Sleep(5);
        }

        static T answer<T>(Action<Action<T>> request) where T : class
        {
            T result = null;
            request(r => result = r);
            wait(() => result != null);
            return result;
        }

        public void Disconnect() => ServiceClient.Singleton.End();

        /// <summary>
        /// A CAD client (started as Bentley) asks for a preview of a document and then waits for
        /// the previews (CmdRequestPreview, CmdWaitPreview); true when the wait was answered.
        /// </summary>
        public bool WaitPreview(string document, int seconds)
        {
            var cad = (AppCadMasterClient)master;
            cad.CmdRequestPreview(document);
            var answered = new ManualResetEvent(false);
            cad.CmdWaitPreview(() => answered.Set());
            return answered.WaitOne(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// The peers this client knows, with their app types (peer id → type).
        /// </summary>
        public Dictionary<int, AppType> Peers()
        {
            var peers = new Dictionary<int, AppType>();
            ServiceClient.Singleton.EnumerateApps(app =>
            {
                if (app != master)
                    peers[app.PeerID] = app.config.type;
                return true;
            });
            return peers;
        }

        /// <summary>The documents open in the CADs joined to the service, as their broadcasts tell.</summary>
        public List<string> CadDocuments()
        {
            var documents = new List<string>();
            ServiceClient.Singleton.EnumerateApps(app =>
            {
                if (app is AppCadMirrorClient cad && cad.IsConnected)
                    documents.Add(cad.documentActive);
                return true;
            });
            return documents;
        }

        public ulong ViewerHwnd(int peer) => (ServiceClient.Singleton.GetApp(peer) as AppViewerMirrorClient)?.hwnd ?? 0;

        /// <summary>
        /// Asks the other client's master for its log (rpcRequestLogFiles) and reads the file named.
        /// </summary>
        public string RequestLog(int peer)
        {
            var res = answer<Tuple<RPC.Result, byte[]>>(a => ServiceClient.Singleton.GetApp(peer).rpc.request("rpcRequestLogFiles", null, (r, d) => a(Tuple.Create(r, d))));
            if (res == null || res.Item1 != RPC.Result.Ok)
                return "rpc: " + res?.Item1;
            return File.ReadAllText(MsgStrings.Deserialize(res.Item2).list[0]);
        }

        /// <summary>
        /// A request to another client's master; its RPC result and answer.
        /// </summary>
        public Tuple<RPC.Result, byte[]> Request(int peer, string method, byte[] data) =>
            answer<Tuple<RPC.Result, byte[]>>(a => ServiceClient.Singleton.GetApp(peer).rpc.request(method, data, (r, d) => a(Tuple.Create(r, d))));

        /// <summary>
        /// The share app's online state, as the client mirrors it (Web.IsConnected).
        /// </summary>
        public bool? Online()
        {
            answer<object>(a => master.webShareOnlineRequestState(() => a(true)));
            return Web.IsConnected;
        }

        public Result LogIn(string email, string password, int cloudPort)
        {
            var region = new ServerNode { id = "local", name = "local", services = new Urls { api = new UserInfo.ServerInfo { host = "127.0.0.1", port = cloudPort, protocol = "http" } } };
            return answer<object>(a => RevisionControl.RequestLogin2fa(email, password.ToCharArray(), region, true, (node, key, method, res) => a(res))) is ResultInfo r ? r.res : Result.UnexpectedError;
        }

        public Result LogOut()
        {
            return answer<object>(a => RevisionControl.RequestLogout(res => a(res))) is ResultInfo r ? r.res : Result.UnexpectedError;
        }

        /// <summary>
        /// Asks the share app for a host lock (rpcLockHostProject, ...); IsLocked tells when it is held.
        /// </summary>
        public int Lock(string method, string name)
        {
            lock (locks)
            {
                int index = locks.Count;
                locked.Add(false);
                locks.Add(master.appShare.rpc.requestLock(method, MsgArg.SerializeToBytes(new MsgArg { asString = name }), res =>
                {
                    lock (locks)
                        locked[index] = res == RPC.Result.Ok;
                }));
                return index;
            }
        }

        public bool IsLocked(int index)
        {
            lock (locks)
                return locked[index];
        }

        public void Release(int index) => locks[index].CancelRequest();

        /// <summary>
        /// Who holds a host lock, as the share app's broadcasts told this client (-1: nobody).
        /// </summary>
        public int LockHolder(string lockHostId, string folder) => master.appShare.GetLockHost(lockHostId, folder);

        public string ValidateUNC(string path)
        {
            var res = answer<byte[]>(a => master.appShare.rpc.request("rpcRequestValidateUNC", MsgArg.SerializeToBytes(new MsgArg { asString = path }), (r, d) => a(d)));
            return MsgArg.Deserialize(res).asString;
        }

        /// <summary>
        /// Sends an app the GUI's export task (rpcExport); the answer's ExportArgs as res, error
        /// and user message.
        /// </summary>
        public string[] Export(int peer, byte[] args, int seconds)
        {
            byte[] res = null;
            ServiceClient.Singleton.GetApp(peer).rpc.task("rpcExport", args, (r, d) => res = d ?? new byte[0], new RPC.ProgressAsync());
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (res == null && DateTime.UtcNow < until)
                Thread.Sleep(10);
            if (res == null || res.Length == 0)
                return null;
            var answer = ExportArgs.Deserialize(res);
            return new[] { answer.res.ToString(), answer.error_message, answer.user_message };
        }

        /// <summary>
        /// Asks the service to start a program (rpcRequestLaunchCad, through this client's mirror
        /// there); the answer is the peer id of the app that the program connects as, or -1.
        /// </summary>
        public int LaunchCad(string location, string args, int seconds)
        {
            var msg = new MsgArg { asStrings = new MsgStrings { list = new List<string> { location, args } } };
            byte[] res = null;
            master.rpc.request(master.appShare, "rpcRequestLaunchCad", MsgArg.SerializeToBytes(msg), (r, d) => res = d ?? new byte[0]);
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (res == null && DateTime.UtcNow < until)
                Thread.Sleep(10);
            return res == null ? -2 : MsgArgInt.Deserialize(res).val;
        }
    }
}

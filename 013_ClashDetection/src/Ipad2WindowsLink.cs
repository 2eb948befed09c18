using System;
using System.Collections.Generic;
using System.Net;
using DorviLin;
using QuavoBex;
using RPC = QuavoBex.RPC;
using MsgStrings = DorviLin.MsgStrings;
using ralveto;

/// <summary>
/// The iPad's end of the cable link to the PC app "iPad connector" (008 DrabeVex): a TCP server on
/// the port the PC app opens through the USB connection, with the PC's "FileP2P" channel on it.
/// Answers arrive on the link's thread and are handed to the main thread.
/// </summary>
public static class Ipad2WindowsLink
{
    const int port = 21012;

    static LinkTcp link;
    static RPC rpc;

    /// Raised on the main thread when the PC app connects or disconnects.
    public static event Action OnConnectChanged;

    public static bool IsConnected => link != null && link.IsConnected;

    /// Set while a project on a shared location is updated from the device's own copy, without the PC.
    public static bool SkipCheckLocalStorageFolder { get; set; }

    /// Starts listening for the PC app; the link listens again by itself after each disconnect.
    public static void TryStartServer()
    {
        if (link == null)
        {
            link = new LinkTcp();
            rpc = new RPC("FileP2P", null, link);
            link.AddListener((int)vim.Hash.Int("Ipad2WindowsLink"), new ConnectWatcher());
        }
        if (!link.IsStarted)
            link.StartServer(new IPEndPoint(IPAddress.Loopback, port));
    }

    /// Asks the PC app to let the user pick the project's shared location. The answer is whether a
    /// folder was chosen and its UNC path (or the path it was asked with).
    public static void RequestSelectFolderDialog(string projectTitle, string path, ProgressAsyncInterface progress, Action<bool, string> answer)
    {
        var arg = new MsgArg { asStrings = new MsgStrings { list = new List<string> { projectTitle, path } } };
        if (rpc == null)
        {
            answer(false, path);
            return;
        }
        rpc.task("rpcTaskSelectFolderDialog", MsgArg.SerializeToBytes(arg), (res, data) =>
        {
            bool approved = false;
            string unc = path;
            if (res == RPC.Result.OK && data != null)
            {
                var msg = MsgArg.Deserialize(data);
                approved = msg.asInt != null && msg.asInt.val != 0;
                unc = msg.asString;
            }
            UnityDispatcher.BeginInvoke(() => answer(approved, unc));
        }, progress);
    }

    /// Tells the PC app which project is open on the device.
    public static void ActionOnProjectLoaded(string projectTitle)
    {
        if (IsConnected)
            rpc.action("rpcActionOnProjectLoaded", MsgArg.SerializeToBytes(new MsgArg { asString = projectTitle }));
    }

    class ConnectWatcher : Link.Listener
    {
        public void OnLinkMessage(byte[] msg) { }
        public void OnLinkConnected() => UnityDispatcher.BeginInvoke(() => OnConnectChanged?.Invoke());
        public void OnLinkDisconnected() => UnityDispatcher.BeginInvoke(() => OnConnectChanged?.Invoke());
    }
}

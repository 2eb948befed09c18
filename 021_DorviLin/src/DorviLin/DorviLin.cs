/*
 * Defines the client roles that exchange messages over a router, plus a logging facade. SLog sends
 * formatted text to a shared log library and passes each logged line on through OnMsg, and the
 * console mirror forwards those lines to its peer by rpc. Master clients keep track of which
 * mirror peers are connected. Mirror clients decode incoming router messages whose type has zero
 * in its low six bits into state such as the active CAD document or the viewer project. They
 * update that state before calling their virtual hooks. Clients reach each other through
 * ServiceClient.Singleton, as the viewer mirror does when it tells the CAD master about changes
 * while it is the linked viewer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using vim;

namespace DorviLin
{

    public partial class AppConfig
    {
        public AppConfig()
        {

        }
        public AppConfig(string cad_custom_id)
        {
            // Stores the value GetCheckClientRegistryName returns for the given id; type and both
            // versions keep their default values of zero, because this constructor sets nothing
            // else.
            this.custom_id = AppCadMasterClient.GetCheckClientRegistryName(cad_custom_id);
        }
    }

    /// <summary>
    /// Sends System.Diagnostics trace output into SLog. Close, Flush and Dispose are empty, so
    /// flushing the log has to go through SLog.Flush.
    /// </summary>
    internal class SLogTraceListener : System.Diagnostics.TraceListener
    {

        public override string Name { get { return "SLogTraceListener"; } }
        public override void Close()
        {
        }

        protected override void Dispose(bool disposing)
        {
        }

        public override void Flush()
        {
        }

        public override void Write(string message)
        {
            SLog.Write(message);
        }
        public override void WriteLine(string message)
        {
            // Passes the text on unchanged, the same as Write; no line terminator is added here.
            SLog.Write(message);
        }
    };
    public static class SLog
    {
        /// <summary>
        /// Invoked with every message the log library reports through writeLogEvent; subscribers
        /// attach with += and detach with -=, as the console mirror does in OnStart and OnEnd.
        /// </summary>
        public static Action<string> OnMsg;
        public static List<string> GetLog()
        {
            return amazon.lib.Log.GetLog();
        }
        public static void Error(string format, params object[] prms)
        {
            write(format, "Error: ", prms);
        }
        /// <summary>
        /// Passes str as the only argument of a "{0}" format, so the text itself is never used as
        /// the format string and any braces in it are not read as placeholders.
        /// </summary>
        public static void Error(string str)
        {
            write("{0}", "Error: ", str);
        }
        public static void Warning(string format, params object[] prms)
        {
            write(format, "Warning: ", prms);
        }
        public static void Warning(string str)
        {
            write("{0}", "Warning: ", str);
        }

        public static void Write(string format, params object[] prms)
        {
            write(format, "", prms);
        }
        /// <summary>
        /// Unlike the Error and Warning overloads, the single-string form goes to Log.Write with no
        /// format and no prefix.
        /// </summary>
        public static void Write(string str)
        {
            write(str);
        }

        public static void Flush()
        {
            amazon.lib.Log.Flush();
        }

        /// <summary>
        /// The prefix is joined to the format, not to the arguments: Error("x={0}", 5) sends
        /// "Error: x={0}" with the argument 5.
        /// </summary>
        private static void write(string format, string prefix, params object[] prms)
        {
            amazon.lib.Log.Write(prefix + format, prms);

        }
        private static void write(string str)
        {
            amazon.lib.Log.Write(str);
        }
        /// <summary>
        /// Subscribes to the library event once, when SLog is first touched. Exceptions from OnMsg
        /// subscribers are caught and dropped here, so they do not escape to whatever raised
        /// writeLogEvent.
        /// </summary>
        static SLog()
        {
            amazon.lib.Log.writeLogEvent += delegate (string logMsg)
            {
                try
                {
                    OnMsg?.Invoke(logMsg);
                }
                catch { }
            };
        }
    }

    public class AppCadMirrorClient : AppMirrorClient
    {
        /// <summary>
        /// Full path of the active document, or null after a FileDeleted message for it; it changes
        /// only through onDocumentActive.
        /// </summary>
        public string documentActive { get; private set; }
        public string modelActive { get; private set; }


        /// <summary>
        /// Uses the model name first and falls back to the document: with modelActive "" and
        /// documentActive "/p/a.txt" the result is "a.txt"; with both null it is null.
        /// </summary>
        public string ModelName { get { return Path.GetFileName(string.IsNullOrEmpty(modelActive)? documentActive: modelActive); } }

        protected virtual void OnDocumentActive(string prevDoc, string newDoc, string newModel, bool renamed)
        {
        }
        /// <summary>
        /// Acts only when the document path differs (string.Equals accepts nulls). A repeated
        /// FileOpened for the same document therefore leaves modelActive unchanged and raises no
        /// callback. prevDoc is read before the field is overwritten, so the hook receives both the
        /// old and the new path.
        /// </summary>
        void onDocumentActive(string documentActive, string modelActive, bool renamed)
        {
            if (!string.Equals(this.documentActive, documentActive))
            {
                string prevDoc = this.documentActive;
                this.documentActive = documentActive;
                this.modelActive = modelActive;
                OnDocumentActive(prevDoc, documentActive, modelActive, renamed);
            }
        }

        protected virtual void onInputMsg(vim.SMarkerApi sm)
        {
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);

            // Only types with zero in the low six bits carry a serialized SMarkerApi; any other
            // type is handled by the base call alone.
            switch (msg.type & 63)
            {
                case 0:
                    try
                    {
                        SMarkerApi sm = SMarkerApi.Deserialize(msg.buf);
                        switch (sm.code)
                        {
                            case SMarkerApi.Code.FileOpened:
                                onDocumentActive(sm.file_name, sm.model_name, false);
                                break;
                            case SMarkerApi.Code.FileClosed:
                                break;
                            case SMarkerApi.Code.FileRenamed:
                                // A rename counts only when the old name is the active document;
                                // the hook is then called with renamed set to true.
                                if (string.Equals(this.documentActive, sm.file_name_prev))
                                    onDocumentActive(sm.file_name, sm.model_name, true);
                                break;
                            case SMarkerApi.Code.FileDeleted:
                                // Deleting the active document sets both names to null; deleting
                                // any other file changes nothing.
                                if (string.Equals(this.documentActive, sm.file_name))
                                    onDocumentActive(null, null, false);
                                break;
                        }
                        // Runs after the state update above, so overrides already see the new
                        // documentActive and modelActive.
                        onInputMsg(sm);
                    }
                    catch (Exception e)
                    {
                        // Decoding and handler failures are written to the log and do not
                        // propagate out of OnInputMsg.
                        SLog.Write(e.ToString());
                    }
                    break;

            }
        }


        public AppCadMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {

        }
    }

    public class AppConsoleMirrorClient : AppMirrorClient
    {
        public AppConsoleMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {

        }
        /// <summary>
        /// Sends one log line to the peer as a one-element MsgStrings list under rpcOnLog.
        /// </summary>
        void OnMsg(string logMsg)
        {
            MsgStrings args = new MsgStrings();
            args.list = new List<string>();
            args.list.Add(logMsg);

            rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(args), null, false);
        }

        /// <summary>
        /// Subscribes for new lines, then sends the whole current log in one rpcOnLog call, so the
        /// peer first receives the history.
        /// </summary>
        public override void OnStart()
        {
            SLog.OnMsg += OnMsg;

            MsgStrings args = new MsgStrings();
            args.list = SLog.GetLog();

            rpc.action("rpcOnLog", MsgStrings.SerializeToBytes(args), null, false);
        }
        public override void OnEnd()
        {
            // Without this, the static SLog.OnMsg would keep a reference to this client and go on
            // calling rpc after it ends.
            SLog.OnMsg -= OnMsg;
        }
    }
    public class AppEditorMasterClient : AppMasterClient
    {
        /// <summary>
        /// Set by onLink and cleared by onUnlink; onCancelLink leaves it unchanged.
        /// </summary>
        public AppViewerMirrorClient appViewer;

        public virtual void onLink(AppViewerMirrorClient appViewer)
        {
            this.appViewer = appViewer;
        }
        public virtual void onCancelLink()
        {
        }
        public virtual void onUnlink()
        {
            this.appViewer = null;
        }
        public AppEditorMasterClient(AppConfig config) : base(config)
        {

        }
    }
    public class AppEditorMirrorClient : AppMirrorClient
    {

        public AppEditorMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {

        }

    }
    public class AppMasterClient : AppClient
    {
        public AppShareMirrorClient appShare;
        public Action<AppClient> ActionOnConnected;

        /// <summary>
        /// Connection state comes from the shared router singleton and is not tracked per client.
        /// </summary>
        public override bool IsConnected { get { return ServiceClient.Singleton.router.IsConnected; } }

        public virtual void OnConnected(AppClient app)
        {
            // Keeps the share mirror so its lock-host data can be reached from the master;
            // ActionOnConnected fires for every connected app, share mirror or not.
            if (app is AppShareMirrorClient x)
                this.appShare = x;
            ActionOnConnected?.Invoke(app);
        }
        public override void OnDisconnected(AppClient app)
        {
            base.OnDisconnected(app);
            // Clears appShare when any share mirror disconnects, without comparing it to the
            // stored instance.
            if (app is AppShareMirrorClient)
                this.appShare = null;
        }

        /// <summary>
        /// Master clients are always built with peer id -1.
        /// </summary>
        public AppMasterClient(AppConfig config) : base(-1, config)
        {
        }
    }
    public class AppMirrorClient : AppClient
    {
        public virtual void OnStart()
        {
        }
        public virtual void OnEnd()
        {
        }
        public AppMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {

        }

    }

    public class AppShareMirrorClient : AppMirrorClient
    {
        /// <summary>
        /// Maps a lock host id to a folder and then to a host id. Outer keys compare exactly, while
        /// the inner maps ignore case. Every read and write takes lock(mapLockHost).
        /// </summary>
        Dictionary<string, Dictionary<string, int>> mapLockHost = new Dictionary<string, Dictionary<string, int>>();
        public Action<MsgOnline> eventOnOnline;
        public Action<string, string, int> eventOnLockHost;
        public void rpcActionOnline(AppCommon from, byte[] data)
        {
            MsgOnline args = MsgOnline.Deserialize(data);
            if (eventOnOnline != null)
                eventOnOnline.Invoke(args);
        }
        public void rpcActionClockOffset(AppCommon from, byte[] data)
        {
            MsgClockOffset args = MsgClockOffset.Deserialize(data);
            // The offset goes into a static, so it applies to the whole process and not only to
            // this client.
            ralveto.Utils.LocalClockOffset = args.offset;
        }
        /// <summary>
        /// Returns -1 when the lock host id or folder is unknown. The folder is lower-cased for
        /// lookup, and rpcActionLockHost stores folders with case-insensitive keys.
        /// </summary>
        public int GetLockHost(string lockHostId, string folder)
        {
            lock (mapLockHost)
            {
                Dictionary<string, int> folders;
                if (!mapLockHost.TryGetValue(lockHostId, out folders))
                    return -1;
                folder = folder.ToLowerInvariant();
                if (!folders.TryGetValue(folder, out int hostId))
                    return -1;
                return hostId;
            }
        }
        public bool IsLockHost(string lockHostId, string folder)
        {
            // Any host id of 0 or more counts as a lock host.
            return GetLockHost(lockHostId, folder) >= 0;
        }
        /// <summary>
        /// Expects an int host id and at least two strings, the lock host id and then the folder; a
        /// shorter list throws at the indexer. For example, 3 with ["h","D:\\Proj"] stores h →
        /// D:\\Proj → 3, after which GetLockHost("h","d:\\proj") returns 3; the same message with
        /// -1 removes that entry.
        /// </summary>
        public void rpcActionLockHost(AppCommon from, byte[] data)
        {
            MsgArg args = MsgArg.Deserialize(data);
            int hostId = args.asInt.val;
            var lockHostId = args.asStrings.list[0];
            var folder = args.asStrings.list[1];
            lock (mapLockHost)
            {
                if (!mapLockHost.TryGetValue(lockHostId, out Dictionary<string, int> folders))
                {
                    folders = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    mapLockHost.Add(lockHostId, folders);
                }
                if (hostId >= 0)
                {
                    if (folders.ContainsKey(folder))
                        folders[folder] = hostId;
                    else
                        folders.Add(folder, hostId);
                }
                else
                {
                    if (folders.ContainsKey(folder))
                        folders.Remove(folder);
                }
            }
            // Raised after the lock is released, for removals as well, with the folder as it
            // arrived (not lower-cased).
            if (eventOnLockHost != null)
            {
                eventOnLockHost.Invoke(lockHostId, folder, hostId);
            }
        }

        /// <summary>
        /// Rpc method names. A constant's name can differ from the string it sends:
        /// OpenViewerAndConnectToIt sends "rpcRequestLinkViewer".
        /// </summary>
        public static class RpcMethods
        {
            public const string rpcRequestLaunchCad = "rpcRequestLaunchCad";
            public const string OpenViewerAndConnectToIt = "rpcRequestLinkViewer";
            public const string OpenLinkSettingsRequest = "rpcRequestProjectLink";
            public const string LockProject = "rpcLockHostProject";
            public const string LaunchViewer = "rpcRequestLaunchViewer";
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
        }
        public AppShareMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {

        }
    }
    public class AppViewerMasterClient : AppMasterClient
    {
        public AppViewerMasterClient(AppConfig config) : base(config)
        {

        }
    }

    public class AppViewerMirrorClient : AppMirrorClient
    {
        /// <summary>
        /// Window handle taken from an HWND message; it stays 0 until one arrives.
        /// </summary>
        public ulong hwnd;
        public ProjectRef projectRef;
        public string projectTitle;
        public int projectPositioning;
        public bool isGuiReady;
        public Action<bool> OnGuiReadyChaged;
        public Action OnProjectOpenned;

        /// <summary>
        /// Also called with nulls and 0 on ProjectClosed, so OnProjectOpenned fires on closing too.
        /// The CAD master is told only while this viewer is its linkedViewer.
        /// </summary>
        protected virtual void onProjectRef(ProjectRef projectRef, string projectTitle, int projectPositioning)
        {
            this.projectRef = projectRef;
            this.projectTitle = projectTitle;
            this.projectPositioning = projectPositioning;

            if (ServiceClient.Singleton.appMaster is AppCadMasterClient cadMaster)
                if (cadMaster.linkedViewer == this)
                    cadMaster.onViewerChangeProject(this, projectRef, projectPositioning);

            OnProjectOpenned?.Invoke();
        }
    

        protected virtual void onInputMsg(MsgViewer m)
        {
        }


        public void rpcOnPositioning(AppCommon from, byte[] data)
        {
            // Updates only the positioning; projectRef and projectTitle keep their values.
            projectPositioning = MsgArg.Deserialize(data).asInt.val;

            if (ServiceClient.Singleton.appMaster is AppCadMasterClient cadMaster)
                if (cadMaster.linkedViewer == this)
                     cadMaster.ProjectPositioning = projectPositioning;
        }


        public void rpcOnGuiReady(AppCommon from, byte[] data)
        {
            isGuiReady = MsgArg.Deserialize(data).asBool.val;
            // The callback fires on every message, even when the value is unchanged.
            OnGuiReadyChaged?.Invoke(isGuiReady);
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
            // As in the CAD mirror, zero in the low six bits means a MsgViewer payload, and state
            // is updated before the onInputMsg hook runs.
            switch (msg.type & 63)
            {
                case 0:
                    try
                    {
                        MsgViewer m = MsgViewer.Deserialize(msg.buf);
                        switch (m.code)
                        {
                            case MsgViewer.Code.HWND:
                                hwnd = m.hwnd;
                                break;
                            case MsgViewer.Code.ProjectOpened:
                                onProjectRef(m.projectRef, m.projectTitle, m.projectPositioning);
                                break;
                            case MsgViewer.Code.ProjectClosed:
                                onProjectRef(null, null, 0);
                                break;
                        }
                        onInputMsg(m);
                    }
                    catch (Exception e)
                    {
                        SLog.Write("{0}", e.ToString());
                    }
                    break;

            }
        }

        public AppViewerMirrorClient(int peer_id, AppConfig config) : base(peer_id, config)
        {
        }
    }

}

/*
 * Serves RPC requests that peers send to this CAD-side client and passes them to the host's
 * plug-in, AppInstance, on the plug-in's UI dispatcher. The long-running handlers share one busy
 * flag through setRpcActive and clearRpcActive, and they wrap the reply callback in doAnswer so
 * that the flag is released when the plug-in answers. A request that arrives while the flag is set
 * gets a Busy result or null at once. Switchback handlers first cancel a running switchback when
 * the host supports that. Positioning, transform and memory requests are answered directly on the
 * calling thread. The registry helpers find, or register, this executable's CAD name under the
 * vendor's CADs keys.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using amazon.lib;
using vim;
using vim.Switchback;
using ralveto;
using System.Collections.Generic;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using Evvirel;
using static ralveto.Project;
using System.Linq;
using Utils = ralveto.Utils;
#pragma warning disable CS0618

namespace DorviLin
{
    // rpc
    public partial class AppCadMasterClient : AppMasterClient
    {

        /// <summary>
        /// The plug-in hands itself in: the exporter given to the constructor, or this master when it is the exporter.
        /// </summary>
        private ICadExporter AppInstance => CadExporter ?? this as ICadExporter;

        /// <summary>
        /// The Busy reply is sent at once on the RPC thread, before anything is dispatched.
        /// </summary>
        public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            // Only one dispatched RPC runs at a time; a second one gets an immediate Busy reply.
            if (!setRpcActive())
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = (int)ExportArgs.Result.Busy, error_message = "Busy" }));
            else
            {
                // Each path must end in doAnswer, which clears the busy flag; an exporter that
                // never answers leaves every later RPC refused.
                Action<byte[]> doAnswer = b => { clearRpcActive(); answer(b); };

                // The export runs on the host application's UI dispatcher thread, not on the RPC
                // thread.
                AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    try
                    {
                        // OnExport receives doAnswer and progress, and it may answer later; the
                        // busy flag stays set until it does.
                        AppInstance?.OnExport(from, data, doAnswer, progress);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError("OnExport", ex);
                        // Only exceptions thrown while OnExport is running synchronously reach
                        // this path; the reply carries Error and the exception message.
                        doAnswer(ExportArgs.SerializeToBytes(new ExportArgs { res = (int)ExportArgs.Result.Error, error_message = ex.Message }));
                    }
                }));
            }
        }

        /// <summary>
        /// Uses the same OnExport handler as rpcExport; the request data tells the two apart.
        /// </summary>
        public void rpcPartExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            // Same busy handling and dispatch as rpcExport.
            if (!setRpcActive())
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = (int)ExportArgs.Result.Busy, error_message = "Busy" }));
            else
            {
                Action<byte[]> doAnswer = b => { clearRpcActive(); answer(b); };

                AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    try
                    {
                        AppInstance?.OnExport(from, data, doAnswer, progress);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError("OnExport", ex);
                        doAnswer(ExportArgs.SerializeToBytes(new ExportArgs { res = (int)ExportArgs.Result.Error, error_message = ex.Message }));
                    }
                }));
            }
        }

        public void rpcActionNightOptions(AppCommon from, byte[] data)
        {
            // No busy check is made here; CmdNight goes through the tryCmdExec gate instead.
            AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // A later null check; the BeginInvoke line above has already dereferenced
                // AppInstance.
                if (AppInstance == null) return;
                List<string> projectBase = null;
                if (data != null)
                {
                    var msg = MsgArg.Deserialize(data);
                    // Only the string list is used; when it is missing, projectBase stays null and
                    // CmdNight sends no project list.
                    if(msg.asStrings?.list != null) projectBase = msg.asStrings.list;
                }

                (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdNight(projectBase);

            }));
        }

        public void CmdNight(List<string> projectRef = null)
        {
            tryCmdExec((connected) =>
            {
                SLog.Write("CmdNight {0}", connected);
                if (connected)
                {
                    var current_process = Process.GetCurrentProcess();
                    // asBool true separates this night export from CmdExport's false within the
                    // shared request name.
                    var msg_arg = new MsgArg
                    {
                        asUInt64 = new MsgArgUInt64 { val = (ulong)current_process.MainWindowHandle },
                        asBool = new MsgArgBool { val = true },
                        asStrings = projectRef == null ? null : new MsgStrings() { list = projectRef }
                    };
                    rpc.request(appShare, "rpcRequestExport",
                       MsgArg.SerializeToBytes(msg_arg),
                       (res, _data) =>
                       {
                           // The reply content is ignored; unlike CmdExport, no viewer check
                           // follows.
                           isCmdBusy = false;
                           SLog.Write("CmdNight end");
                       });
                }
                else
                {
                    isCmdBusy = false;
                }
            });
        }

        /// <summary>
        /// Answered synchronously on the calling thread, without the busy flag.
        /// </summary>
        public void RpcRequest_Positionings_RpcGetCustomPositionings(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Hosts without positioning support answer null.
            if (!(AppInstance is IPositioningsSupporter positioningsSupporter))
            {
                answer(null);
                return;
            }
            // A request with no data passes a null request object to the supporter.
            var requestObj = data != null ? CustomPositioningsRequest.Deserialize(data) : null;
            var positionings = positioningsSupporter.RpcGetCustomPositionings(requestObj);
            var serialized = Positionings.SerializeToBytes(positionings);
            answer(serialized);
        }

        private void PokeRevit()
        {
            try
            {
                Process current_process = Process.GetCurrentProcess();
                if (!current_process.HasExited)
                {
                    IntPtr mainWindowHandle = current_process.MainWindowHandle;
                    if (mainWindowHandle != IntPtr.Zero)
                    {
                        // Posts message 0, which does nothing, to the host's main window so that
                        // its message loop wakes up.
                        Utils.PostMessage(mainWindowHandle, 0, IntPtr.Zero, IntPtr.Zero); 
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("{0}: {1}", "PokeRevit", ex));
            }
        }


        public void rpcRequestProcessMemory(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Only for that one host type is the main window poked before the answer is built.
            if (config.type == AppType.Revit)
                PokeRevit();
            // Working set in megabytes, for example 1610612736 bytes / 1024 / 1024 = 1536. The int
            // cast fits up to about 2 PB.
            answer(MsgArgInt.SerializeToBytes(
                new MsgArgInt { val = (int)(Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024) }));
        }


        public void rpcRequestGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // When busy, the reply is a bare null rather than a Busy result.
            if (!setRpcActive()) answer(null);
            else
            {
                Action<byte[]> doAnswer = b => { clearRpcActive(); answer(b); };
                AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    // If AppInstance is null here, doAnswer is never called and the busy flag
                    // stays set.
                    if (AppInstance == null) return;
                    AppInstance.OnGetViews(from, data, doAnswer);
                }));
            }
        }
        
        public void rpcRequestGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive()) answer(null);
            else
            {
                Action<byte[]> doAnswer = b => { clearRpcActive(); answer(b); };
                AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    if (AppInstance == null) return;
                    AppInstance.OnGetMergeData(from, data, doAnswer);
                }));
            }
        }

        public void rpcRequestSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive()) answer(null);
            else
            {
                Action<byte[]> doAnswer = b => { clearRpcActive(); answer(b); };
                AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    if (AppInstance == null) return;
                    AppInstance.OnSheets(from, data, doAnswer);
                }));
            }
        }

        public void rpcRequestIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive()) answer(null);
            else
            {
                Action<byte[]> doAnswer = b => { clearRpcActive(); answer(b); };
                AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    if (AppInstance == null) return;
                    AppInstance.OnIsSelected(from, data, doAnswer);
                }));
            }
        }

        public void rpcRequestMarker(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive()) answer(null);
            else
            {
                Action<byte[]> doAnswer = b => { clearRpcActive(); answer(b); };
                // The marker is deserialized on the calling thread before dispatch, so disassemble
                // receives an object that is already built.
                var In = vim.SMarkerApi.Deserialize(data);
                AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    if (AppInstance == null) return;
                    AppInstance.disassemble(In, result =>
                    {
                        // A null result gives a null reply; both paths go through doAnswer, so the
                        // flag is cleared either way.
                        if (result != null) doAnswer(vim.SMarkerApi.SerializeToBytes(result));
                        else doAnswer(null);

                    });
                }));
            }
        }

        public void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Handled synchronously, without the busy flag or the dispatcher; hosts without the
            // interface get null.
            if (AppInstance is ITransformProviderSupporter supporter)
            {
                var request = GetTransform_Request.Deserialize(data);
                var response = supporter.GetTransformForPositioning(request);
                answer(GetTransform_Response.SerializeToBytes(response));
            }
            else
                answer(null);
        }

        /// <summary>
        /// Runs a switchback on the dispatcher and answers with its response, or with null when it
        /// throws. The busy flag is cleared only on the path that set it.
        /// </summary>
        private void AnswerSwitchback(string name, Func<PlainResponse> run, bool setBusy, Action<byte[]> answer)
        {
            // Stays null when run throws, so the caller receives a null reply instead of an error
            // result.
            byte[] bytes = null;
            try
            {
                bytes = PlainResponse.SerializeToBytes(run());
            }
            catch (Exception ex)
            {
                Log.WriteError(name, ex);
            }
            // The flag is cleared before answer, so a handler that reacts to the reply can start a
            // new busy request.
            if (setBusy) clearRpcActive();
            answer(bytes);
        }

        public void RpcRequest_Switchback_From3d(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // A new switchback cancels the one in progress. Cancellable hosts skip the busy check;
            // others need the busy flag to be free.
            var supporter = AppInstance as ISwitchbackSupporter;
            var cancellSupporter = AppInstance as ISwitchbackCancellable;
            cancellSupporter?.Cancel();
            // Example: a host without ISwitchbackSupporter gets null; a cancellable host skips
            // setRpcActive; a host that is not cancellable gets null while another RPC holds the
            // flag.
            if (supporter == null || cancellSupporter == null && !setRpcActive()) { answer(null); return; }

            From3d_Request req;
            try
            {
                req = From3d_Request.Deserialize(data);
            }
            catch (Exception ex)
            {
                Log.WriteError("From3d", ex);
                // The flag is cleared only when this call set it, which is the case when the host
                // is not cancellable.
                if (cancellSupporter == null) clearRpcActive();
                answer(null);
                return;
            }

            // cancellSupporter == null is passed as setBusy, so AnswerSwitchback releases the flag
            // only if it was taken above.
            AppInstance?.dispatcher?.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                AnswerSwitchback("From3d", () => supporter.From3d(req), cancellSupporter == null, answer)));
        }

        public void RpcRequest_Switchback_FromIssue(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var supporter = AppInstance as ISwitchbackSupporter;
            var cancellSupporter = AppInstance as ISwitchbackCancellable;
            cancellSupporter?.Cancel();
            if (supporter == null || cancellSupporter == null && !setRpcActive()) { answer(null); return; }

            // Issue switchback uses the From3d_Request message format.
            var req = From3d_Request.Deserialize(data);

            AppInstance.dispatcher?.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                AnswerSwitchback("FromIssue", () => supporter.FromIssue(req), cancellSupporter == null, answer)));
        }

        public void RpcRequest_Switchback_FromClash(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var supporter = AppInstance as ISwitchbackSupporter;
            var cancellSupporter = AppInstance as ISwitchbackCancellable;
            cancellSupporter?.Cancel();
            if (supporter == null || cancellSupporter == null && !setRpcActive()) { answer(null); return; }

            var req = FromClash_Request.Deserialize(data);

            AppInstance.dispatcher?.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                AnswerSwitchback("FromClash", () => supporter.FromClash(req), cancellSupporter == null, answer)));
        }

        public void RpcRequest_Switchback_From2d(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var supporter = AppInstance as ISwitchbackSupporter;
            var cancellSupporter = AppInstance as ISwitchbackCancellable;
            cancellSupporter?.Cancel();
            if (supporter == null || cancellSupporter == null && !setRpcActive()) { answer(null); return; }

            var req = From2d_Request.Deserialize(data);

            AppInstance.dispatcher?.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                AnswerSwitchback("From2d", () => supporter.From2d(req), cancellSupporter == null, answer)));
        }

        /// <summary>
        /// Returns the name of the subkey whose location value equals the executable path, ignoring
        /// case, either as stored or with forward slashes turned into backslashes. Returns an empty
        /// string when there is none.
        /// </summary>
        static string getClientRegistryName(RegistryKey rKey, string app_path)
        {
            // A null key gives an empty string; the caller treats it as a miss and goes on to the
            // next location.
            if (rKey != null)
            {
                var subkeyNames = rKey.GetSubKeyNames();
                foreach (var subkeyName in subkeyNames)
                {
                    // Subkeys are opened read-only; a subkey that cannot be opened is skipped.
                    RegistryKey subkey = rKey.OpenSubKey(subkeyName);
                    if (subkey != null)
                    {
                        var val = subkey.GetValue(regValueLocation) as string;
                        if (string.IsNullOrEmpty(val))
                            continue;

                        if (string.Equals(val, app_path, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return subkeyName;
                        }

                        // Example: a stored "C:/Apps/cad.exe" becomes "C:\Apps\cad.exe" and
                        // matches an ExecutablePath with backslashes.
                        if (string.Equals(val.Replace('/', '\\'),
                                app_path, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return subkeyName;
                        }
                    }

                }
            }
            return string.Empty;
        }

        public static string GetClientRegistryName()
        {
            // A null subkey makes it a pure lookup: nothing is ever written to the registry.
            return GetCheckClientRegistryName(null);
        }

        /// <summary>
        /// Order of lookup: per-user first, then machine-wide, each with two vendor key spellings;
        /// the first match wins.
        /// </summary>
        static IEnumerable<(RegistryKey key, string subkeyPath)> GetSearchSequence()
        {
            // Both spellings are tried under each root; a key that does not exist is skipped
            // through the null check in getClientRegistryName.
            yield return (Registry.CurrentUser, "Software\\Daltalia\\Beldelin\\CADs\\");
            yield return (Registry.CurrentUser, "Software\\Daltalia LLC\\Beldelin\\CADs");
            yield return (Registry.LocalMachine, "Software\\Daltalia\\Beldelin\\CADs\\");
            yield return (Registry.LocalMachine, "Software\\Daltalia LLC\\Beldelin\\CADs");
        }

        /// <summary>
        /// Finds the registry name for this executable. When none is found and subkey is given, it
        /// registers the path under that subkey in HKCU and returns subkey. Registry errors give an
        /// empty string.
        /// </summary>
        public static string GetCheckClientRegistryName(string subkey)
        {
            // The full path of the running executable, compared with each stored location value.
            var app_path = System.Windows.Forms.Application.ExecutablePath;
            try
            {
                string res = null;
                foreach (var it in GetSearchSequence())
                {
                    var regRoot = it.key;
                    var regSubKeyPath = it.subkeyPath;
                    // OpenSubKey returns null for a missing path, which getClientRegistryName
                    // turns into a miss.
                    var regSubKey = regRoot.OpenSubKey(regSubKeyPath);
                    // The assignment inside the condition leaves res as the first match, or empty
                    // when the loop finishes without one.
                    if (!string.IsNullOrEmpty(res = getClientRegistryName(regSubKey, app_path)))
                    {
                        break;
                    }
                }
                if (string.IsNullOrEmpty(res))
                {
                    SLog.Write("GetClientRegistryName: app_path '" + app_path + "' not found");

                    if (!string.IsNullOrEmpty(subkey))
                    {
                        if (TryWriteClientRegistryName(subkey, app_path))
                            return subkey;
                        else
                            SLog.Write("ACTHUNG! cad_id is empty!!! Scheduler will not work! (No registry record found?)");
                    }
                }
                // This can be empty when nothing was found and either no subkey was given or the
                // write failed.
                return res;
            }
            catch (Exception ex)
            {
                SLog.Write("GetClientRegistryName error: {0}", ex.ToString());
            }
            return string.Empty;
        }

        static bool TryWriteClientRegistryName(string subkey, string app_path)
        {
            if (string.IsNullOrEmpty(subkey))
            {
                SLog.Write("TryWriteClientRegistryName subkey is null");
                return false;
            }
            //Open HKEY_CURRENT_USER/$"Software/Daltalia/Beldelin/CADs/{filename}"
            string cad_path = @"Software\Daltalia\Beldelin\CADs\";
            try
            {
                // Opened for writing; created when missing, so the first run can register itself.
                var subdirs = Registry.CurrentUser.OpenSubKey(cad_path, true);
                // The key is opened writable, because the new subkey is created under it.
                if (subdirs == null)
                    subdirs = Registry.CurrentUser.CreateSubKey(cad_path);

                // CreateSubKey also opens an existing key, so the location value is overwritten.
                var newsubkey = subdirs.CreateSubKey(subkey);
                if (newsubkey != null)
                {
                    // Written under the same regValueLocation name that getClientRegistryName
                    // reads, so the next lookup finds this entry in the first per-user key.
                    newsubkey.SetValue(regValueLocation, app_path);
                    SLog.Write("Successfully adding subKey '" + subkey + "', location : " + app_path);
                    return true;
                }
                else
                    SLog.Write("Failed creating subKey '{0}'", subkey);
            }
            catch (Exception ex)
            {
                SLog.Write("GetClientRegistryName error: {0}", ex.ToString());
            }
            return false;
        }
 
        public override void RequestLogFiles(Action<List<string>> answer)
        {
            // Log file gathering is passed to the shared helper, which returns the list through
            // answer.
            Utils.LogHelper.RequestLogFiles(answer);
        }

    }

}

/*
 * Starts user commands on the CAD side and sends them as RPC requests to appShare over the service
 * connection, one command at a time. tryCmdExec is the gate for all of them: it refuses while a
 * command or a dispatched RPC is active, sets isCmdBusy, connects first if needed, and then passes
 * the command a connected flag. Each command then has to clear isCmdBusy on every path, usually
 * inside its RPC reply callback, so the flag covers the whole round trip. Most requests carry the
 * host process's main window handle. setRpcActive and clearRpcActive hold the lock-guarded flag
 * that the RPC handlers use.
 */
using System;
using System.Diagnostics;
using System.Threading;
using amazon.lib;
using vim;
using vim.Switchback;

namespace DorviLin
{
    // Методы для линка и экспорта файлов. Одиночные вызовы.
    public partial class AppCadMasterClient: AppMasterClient
    {
        /// <summary>
        /// Set while one user command is in flight; every tryCmdExec callback path has to clear it,
        /// or later commands are ignored.
        /// </summary>
        public bool isCmdBusy;
        /// <summary>
        /// Set through setRpcActive while a dispatched RPC handler is running; while it is set,
        /// tryCmdExec refuses new user commands.
        /// </summary>
        protected bool isRpcActive;

        /// <summary>
        /// A refused call returns silently: cmd is not run and nothing is queued, so a command
        /// issued during a busy period is simply dropped.
        /// </summary>
        public void tryCmdExec(Action<bool> cmd)
        {
            // cmd must do isCmdBusy = false;
            if (isCmdBusy || isRpcActive) return;
            isCmdBusy = true;

            // When already connected, cmd runs at once on the caller's thread with true; otherwise
            // runCmd becomes the callback of Begin, and cmd runs with whatever connected value
            // Begin passes.
            if (ServiceClient.Singleton.IsConnected)
            {
                runCmd(true);
            }
            else
                ServiceClient.Singleton.Begin(60, true, runCmd);

            // локальная функция
            void runCmd(bool connected)
            {
                try
                {
                    // cmd usually returns as soon as its request is sent, so isCmdBusy stays set
                    // until the reply callback clears it.
                    cmd(connected);
                }
                catch (Exception ex)
                {
                    // An exception in cmd is logged and isCmdBusy is cleared so later commands run.
                    isCmdBusy = false;
                    SLog.Write(ex.ToString());
                }
            }
        }

        public void RequestGetSwitchbackLink(Action<SwitchbackLink> answer = null)
        {
            tryCmdExec((connected) =>
            {
                SLog.Write("RequestGetSwitchbackLink {0}", connected);
                // Without a connection nothing is sent and answer is never called.
                if (!connected)
                {
                    isCmdBusy = false;
                    return;
                }

                // The main window handle is sent as a ulong in asUInt64; the other commands send
                // the same field.
                var current_process = Process.GetCurrentProcess();
                rpc.request(appShare, "rpcRequestGetSwitchbackLink",
                    MsgArg.SerializeToBytes(new MsgArg
                    {
                        asUInt64 = new MsgArgUInt64 { val = (ulong)current_process.MainWindowHandle },
                    }),
                    (result, bytes) =>
                    {
                        // Cleared before the reply is parsed, so a failure in deserialization
                        // below still leaves later commands free to run.
                        isCmdBusy = false;
                        // A null reply gives an early return; answer is not called.
                        if (bytes == null)
                        {
                            Log.Warning("SwitchbackLink is empty, abort");
                            return; // there are more than 1 CAD, don't do anymore
                        }
                        try
                        {
                            // The reply is a MsgArg whose asBinary field holds a separately
                            // serialized SwitchbackLink.
                            var arg = MsgArg.Deserialize(bytes);
                            var switchbacklink = SwitchbackLink.Deserialize(arg.asBinary);
                            answer?.Invoke(switchbacklink);
                        }
                        catch (Exception ex)
                        {
                            // On a parse error only the log is written; answer is not called.
                            SLog.Write(ex.ToString());
                        }
                    });
            });
        }

        public void CmdExport(Action ended = null)
        {
            tryCmdExec((connected) =>
            {
                SLog.Write("CmdExport {0}", connected);
                if (connected)
                {
                    var current_process = Process.GetCurrentProcess();
                    // asBool false marks a plain export; CmdNight sends the same request name with
                    // true and an optional project list.
                    rpc.request(appShare, "rpcRequestExport",
                       MsgArg.SerializeToBytes(new MsgArg
                       {
                           asUInt64 = new MsgArgUInt64 { val = (ulong)current_process.MainWindowHandle },
                           asBool = new MsgArgBool { val = false },
                       }),
                       (res, _data) =>
                       {
                           // The reply payload, when present, is a MsgArg int that goes to
                           // CheckActiveViewer; ended is called after every reply, even an empty
                           // one.
                           isCmdBusy = false;
                           if (_data != null)
                           {
                               CheckActiveViewer(
                                   MsgArg.Deserialize(_data).asInt.val);
                           }
                           SLog.Write("CmdExport end");
                           ended?.Invoke();
                       });
                }
                else
                {
                    // On the disconnected path ended is never invoked.
                    isCmdBusy = false;
                }
            });
        }

        public void CmdProjectLink()
        {
            tryCmdExec((connected) =>
            {
                SLog.Write($"CmdProjectLink {connected}");
                if (!connected)
                {
                    isCmdBusy = false;
                    return;
                }

                var current_process = Process.GetCurrentProcess();

                void upProjectActivateRequest()
                {
                    rpc.request(appShare, "rpcRequestProjectLink",
                        MsgArg.SerializeToBytes(new MsgArg
                        {
                            asUInt64 = new MsgArgUInt64 { val = (ulong)current_process.MainWindowHandle },
                        }),
                        (res, _data) =>
                        {
                            isCmdBusy = false;
                            int pid = -1;
                            // This reply is read as a bare MsgArgInt, while CmdExport and
                            // CmdClashes read an int wrapped in MsgArg.
                            if (_data != null)
                            {
                                // A missing reply maps to -1, which CheckActiveViewer ignores.
                                pid = MsgArgInt.Deserialize(_data)?.val ?? -1;
                            }

                            SLog.Write($"CmdProjectLink end, vieverPeerId = {pid}");
                            CheckActiveViewer(pid);

                            // Read after CheckActiveViewer(pid), so it sees whatever viewer that
                            // call leaves in linkedViewer.
                            if (linkedViewer?.IsConnected == true)
                            {
                                // The raw reply bytes are passed on unchanged to the newly linked
                                // viewer.
                                linkedViewer.rpc.action("rpcActionUpdateSwitchbackLink", _data);
                            }
                        });
                }

                upProjectActivateRequest();
            });
        }

        /// <summary>
        /// Blocks the calling thread until the peer replies, with no overall timeout, logging every
        /// 5 seconds. Returns true only when the peer answered with asBool false (retry). No reply,
        /// an error or a null payload counts as cancel.
        /// </summary>
        public bool CmdRequestRetryCancel(AppCommon _from, string text)
        {
            if (_from == null)
            {
                SLog.Write("CmdRequestRetryCancel : '_app_from' is null");
                return false;
            }

            // Starts as true, so a failed RPC result or an empty payload both end as cancel.
            bool cancel = true;
            var evnt = new ManualResetEvent(false);

            // Sent through _from's own rpc to _from, not to appShare, and not through tryCmdExec,
            // so neither isCmdBusy nor isRpcActive is checked or changed.
            _from.rpc.request(_from, "rpcRequestRetryCancel", MsgArg.SerializeToBytes(new MsgArg
            {
                asString = text
            }),
            (res, _data) =>
            {
                SLog.Write("CmdRequestRetryCancel end");
                if (res == RPC.Result.Ok)
                {
                    if (_data != null)
                    {
                        var data = MsgArg.Deserialize(_data);
                        cancel = data.asBool.val;
                    }
                }
                evnt.Set();
            });

            // WaitOne returns false after each 5000 ms timeout, so the loop logs and waits again
            // until the reply callback calls Set.
            while (!evnt.WaitOne(5000))
            {
                SLog.Write("wait for CmdRequestRetryCancel end");
            }

            // For example, a reply with asBool true sets cancel to true and the method returns
            // false; a reply with asBool false returns true.
            return cancel == false;
        }

        public void CmdActivate()
        {
            tryCmdExec((connected) =>
            {
                SLog.Write("CmdActivate {0}", connected);

                // Cleared before the action, because the action may run its own request and needs
                // no exclusive slot.
                isCmdBusy = false;
                if (connected)
                {
                    ActivateViewer();
                }
            });
        }

        [Obsolete("Used for old-style switchback")]
        public void CmdNewIssue(SMarkerApi sMarkerApi, Action<SMarker, int> convertToWorld = null)
        {
            tryCmdExec((connected) =>
            {
                SLog.Write("CmdNewIssue {0}", connected);

                // Released before PostMarker, in the same way as in CmdActivate.
                isCmdBusy = false;
                if (connected)
                {
                    PostMarker(sMarkerApi, convertToWorld);
                }
            });
        }

        public void CommandNewIssueExecuted(ToIssue_Request request)
        {
            tryCmdExec((connected) =>
            {
                SLog.Write("CommandNewIssueExecuted {0}", connected);

                // Released before SendToIssueRequest, in the same way as in CmdActivate.
                isCmdBusy = false;
                if (connected)
                    SendToIssueRequest(request);
            });
        }

        public void CmdClashes()
        {
            tryCmdExec((connected) =>
            {
                SLog.Write("CmdClashes {0}", connected);
                
                if (connected)
                {
                    var current_process = Process.GetCurrentProcess();
                    // Only the window handle is sent here; unlike the export request, there is no
                    // asBool flag.
                    var arg = new MsgArg { asUInt64 = new MsgArgUInt64 { val = (ulong)current_process.MainWindowHandle } };
                    rpc.request(appShare, "rpcRequestExportClashes", MsgArg.SerializeToBytes(arg),
                       (res, _data) =>
                       {
                           // As in CmdExport, the optional int in the reply selects the viewer
                           // through CheckActiveViewer.
                           isCmdBusy = false;
                           if (_data != null)
                           {
                               CheckActiveViewer(MsgArg.Deserialize(_data).asInt.val);
                           }
                           SLog.Write("CmdClashes end");
                       });

                }

                else
                {
                    isCmdBusy = false;
                }
            });
        }

        /// <summary>
        /// Atomic test-and-set under lock(this) that guards dispatched RPC work; tryCmdExec reads
        /// the flag without the lock.
        /// </summary>
        protected bool setRpcActive()
        {
            // A second caller finds the flag already set and gets false without changing it, so
            // only one holder exists at a time.
            lock (this)
            {
                if (isRpcActive) return false;
                isRpcActive = true;
            }
            return true;
        }
        protected void clearRpcActive()
        {
            lock (this)
            {
                // Clearing is not tied to a holder; any caller resets the flag.
                isRpcActive = false;
            }
        }
    }
}

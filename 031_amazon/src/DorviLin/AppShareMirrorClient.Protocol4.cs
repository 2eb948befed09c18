// New in the build: written from its callers (009 AppShareGUIMaster.cs and .7.cs, the launch, lock and editor
// requests of an older generation of the share GUI), each handed on to the request that the share app serves
// (rpcRequestLaunchViewer, rpcLockHostDB) or sent through the RPC layer as the caller writes it.
using System;
using System.Collections.Generic;
using amazon.lib;
using ralveto;

namespace DorviLin
{
    public partial class AppShareMirrorClient
    {
        /// <summary>The stream of issue changes from a core peer (the share GUI drops it when the peer changed).</summary>
        public object change_stream;

        /// <summary>The share app's id, as the share GUI keys its editor tasks: its peer id.</summary>
        public int ProcessId => PeerID;

        /// <summary>What a direct launch answers: the peer id of the launched viewer.</summary>
        public class DirectArgs
        {
            public int peerId;
        }

        /// <summary>Asks the share app for a task's state while it runs; wait_sec is the next wait.</summary>
        public delegate bool CheckStatus(ref int wait_sec);

        /// <summary>Launches a viewer on a project file (rpcRequestLaunchViewer); answers its peer id, 0 when none.</summary>
        public void RequestAsyncDirect(string file_path, string viewer_arg, Action<ResultInfo, DirectArgs> answer)
        {
            List<string> request = new List<string>() { "", file_path ?? "" };
            if (!string.IsNullOrEmpty(viewer_arg))
                request.Add(viewer_arg);
            rpc.request(RpcMethods.LaunchViewer, MsgStrings.SerializeToBytes(new MsgStrings { list = request }), (res, data) =>
            {
                if (res != RPC.Result.OK || data == null)
                {
                    answer(new ResultInfo(Result.Fail, res.ToString()), new DirectArgs());
                    return;
                }
                int peer = MsgArgInt.Deserialize(data).val;
                answer(peer < 0 ? new ResultInfo(Result.Fail, "Error launch viewer") : ResultInfo.Ok, new DirectArgs { peerId = Math.Max(peer, 0) });
            });
        }

        /// <summary>
        /// Locks the project's folder in the share app (rpcLockHostDB) and opens the project: on_locked gets it;
        /// on_progress gets the lock's progress (the lock lasts until it ends); on_lock_host gets the failure
        /// when the lock can't be had.
        /// </summary>
        public ResultInfo lockProjectToWrite(string file_path, Action<ResultInfo, Project> on_locked, Action<ProgressAsyncInterface> on_progress, Action<ResultInfo, Project> on_lock_host)
        {
            if (string.IsNullOrEmpty(file_path))
                return new ResultInfo(Result.InvalidArgument, "no project path");
            ProgressAsyncInterface progress = null;
            progress = rpc.requestLock("rpcLockHostDB", MsgArg.SerializeToBytes(new MsgArg { asString = System.IO.Path.GetDirectoryName(file_path) }), (res) =>
            {
                if (res != RPC.Result.OK)
                {
                    on_lock_host(new ResultInfo(Result.Fail, res.ToString()), null);
                    return;
                }
                on_progress(progress);
                Project project = Project.TryOpen(file_path, null, false, false);
                on_locked(project == null ? new ResultInfo(Result.RevistoNotFound, "Local evvirel project not found") : ResultInfo.Ok, project);
            });
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Runs a task in the share app (RPC.task). While it runs, check is asked for its state after each wait
        /// (5 s unless check sets another); when check answers false the task is canceled.
        /// </summary>
        public void task(string method, byte[] data, Action<RPC.Result, byte[]> answer, ProgressAsyncInterface progress, CheckStatus check)
        {
            bool done = false;
            rpc.task(method, data, (res, ans) => { done = true; answer(res, ans); }, progress);
            if (check == null)
                return;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                int wait_sec = 5;
                while (!done)
                {
                    System.Threading.Thread.Sleep(Math.Max(wait_sec, 1) * 1000);
                    if (!done && !check(ref wait_sec))
                    {
                        progress?.CancelRequest();
                        return;
                    }
                }
            });
        }
    }

    public partial class ServiceClient
    {
        /// <summary>Told the peer id of each app that connects.</summary>
        public delegate void ServiceEventCallback(int app_id);

        /// <summary>Calls callback for each app that connects from now on (the master's ActionOnConnected).</summary>
        public void Subscribe(ServiceEventCallback callback)
        {
            appMaster.ActionOnConnected += app => callback(app.peerId);
        }
    }

    public partial class AppCadMirrorClient
    {
        /// <summary>The export that the CAD's editor task answers to (set by the share GUI).</summary>
        public object process_returned;
    }
}

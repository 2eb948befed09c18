/*
 * Runs calls between the two ends of one Link channel, and each end can both make calls and serve
 * them. On the calling side, request and task give each call a fresh marker and keep it in calls
 * until its answer frame or a disconnect arrives; progress and pipe frames use that marker to find
 * the call. On the serving side, OnLinkMessage looks up the handler method by name and exact
 * parameter types, and answers are posted back under the caller's marker. Running tasks are kept
 * in tasks so that cancel and pipe frames can reach them. All map access locks this instance.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using ralveto;

namespace QuavoBex
{
    /// <summary>
    /// RPC over one channel of a Link, as DorviLin.RPC is over the router: MsgRPC frames carry
    /// actions, requests and tasks (with a data and a control pipe). The channel id of the frames is
    /// the hash of the channel name, so both ends of a link find each other by name. Incoming calls
    /// are found by name on the handler: action (byte[] data), request (byte[], Action&lt;byte[]&gt; answer),
    /// task (byte[], Action&lt;byte[]&gt;, ProgressAsyncInterface[, TaskPipeHost]).
    /// </summary>
    public class RPC : Link.Listener
    {
        /// <summary>
        /// Sent as the integer result of an answer frame and cast back when the answer arrives; a
        /// frame posted without a result carries 0, which is OK.
        /// </summary>
        public enum Result
        {
            OK = 0,
            Disconnected = -1,
            NotFound = -2,
            Exception = -4,
        }

        /// <summary>
        /// Error codes that the handlers answer in MsgArg.asInt; the other side reads them as
        /// WebRequestWrapErrorEnum, so they carry its numbers.
        /// </summary>
        public enum Error
        {
            UNDEFINED = WebRequestWrapErrorEnum.Unexpected,
            CANCELED = WebRequestWrapErrorEnum.UserCancel,
            IO_ERR = WebRequestWrapErrorEnum.IOException,
        }

        /// <summary>
        /// Object whose public methods are looked up by name for every incoming call; if it is
        /// null, no method is ever found and requests and tasks are answered NotFound.
        /// </summary>
        private readonly object handler;
        private readonly Link link;
        private readonly int channelId;

        /// <summary>
        /// Next marker to hand out: 0, then 1, 2 and so on, counted per instance under the lock.
        /// </summary>
        private int marker = 0;
        /// <summary>
        /// Calls this end has sent and not yet seen answered, keyed by their marker; an entry lives
        /// from send until takeCall or OnLinkDisconnected removes it.
        /// </summary>
        private readonly Dictionary<int, Call> calls = new Dictionary<int, Call>();
        /// <summary>
        /// Tasks this end runs for the other end, keyed by the marker the caller chose; an entry is
        /// removed when the handler answers, when it throws, or on disconnect.
        /// </summary>
        private readonly Dictionary<int, HostTask> tasks = new Dictionary<int, HostTask>();

        private class Call
        {
            public Action<Result, byte[]> answer;
            public ProgressAsyncInterface progress;
            public Action cancelListener;
            public TaskPipeClient pipe;
        }

        private class HostTask
        {
            public ProgressAsyncInterface progress;
            public TaskPipeHost pipe;
        }

        public RPC(string channel, object handler, Link link)
        {
            this.handler = handler;
            this.link = link;
            // Both ends must pass the same channel string, or their frames carry different ids and
            // never meet.
            channelId = (int)vim.Hash.Int(channel);
            link.AddListener(channelId, this);
        }

        public bool IsConnected => link.IsConnected;

        private void post(MsgRPC.Code code, int marker, string method, byte[] data, int result = 0)
        {
            // Every frame carries this RPC's channel id; result is left at 0 (OK) unless an error
            // answer sets it.
            link.Post(channelId, MsgRPC.SerializeToBytes(new MsgRPC { code = code, marker = marker, method = method, data = data, result = result }));
        }

        public void action(string method, byte[] data)
        {
            // Actions use marker 0 and are never registered, so nothing comes back for them.
            post(MsgRPC.Code.action, 0, method, data);
        }

        public void request(string method, byte[] data, Action<Result, byte[]> answer)
        {
            send(MsgRPC.Code.request, method, data, new Call { answer = answer });
        }

        public void task(string method, byte[] data, Action<Result, byte[]> answer, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
        {
            var call = new Call { answer = answer, progress = progress, pipe = pipeClient };
            // The pipe variant tells the other end to call the four-argument handler method, which
            // takes a TaskPipeHost.
            send(pipeClient == null ? MsgRPC.Code.task_request : MsgRPC.Code.task_request_pipe, method, data, call);
        }

        private void send(MsgRPC.Code code, string method, byte[] data, Call call)
        {
            // When the link is down, the answer runs at once on the caller's thread and is not
            // handed to Task.Run as finish does.
            if (!link.IsConnected)
            {
                call.answer(Result.Disconnected, null);
                return;
            }
            int m;
            // the call is registered before it is sent, so a fast answer finds it
            lock (this)
            {
                m = marker++;
                calls.Add(m, call);
            }
            // The pipe is bound only here, so its Put returns false until the call has been sent.
            if (call.pipe != null)
            {
                call.pipe.rpc = this;
                call.pipe.marker = m;
            }
            if (call.progress != null)
            {
                // The caller's cancel becomes a task_cancel frame under the same marker; finish
                // removes the listener so that a finished call sends no cancel.
                call.cancelListener = () => post(MsgRPC.Code.task_cancel, m, method, null);
                call.progress.AddCancelRequestListener(call.cancelListener);
            }
            post(code, m, method, data);
        }

        /// <summary>
        /// Removing the entry under the lock means an answer is delivered only once: if an answer
        /// frame and a disconnect race, only the one that takes the call finishes it.
        /// </summary>
        private Call takeCall(int m)
        {
            lock (this)
            {
                if (!calls.TryGetValue(m, out var call))
                {
                    return null;
                }
                calls.Remove(m);
                return call;
            }
        }

        private void finish(Call call, Result result, byte[] data)
        {
            if (call.cancelListener != null)
            {
                // cancelListener is set only when progress is non-null, so progress is safe to use
                // here.
                call.progress.RemCancelRequestListener(call.cancelListener);
            }
            // answers may take long to handle: not on the link's reading thread
            System.Threading.Tasks.Task.Run(() => call.answer(result, data));
        }

        /// <summary>
        /// GetMethod with a type array matches only public methods whose parameters have exactly
        /// these types, so a handler method declared with other parameter types is not found.
        /// </summary>
        private System.Reflection.MethodInfo find(string method, params Type[] args)
        {
            return handler?.GetType().GetMethod(method, args);
        }

        public void OnLinkMessage(byte[] msg)
        {
            var m = MsgRPC.Deserialize(msg);
            switch (m.code)
            {
                case MsgRPC.Code.action:
                    var a = find(m.method, typeof(byte[]));
                    if (a != null)
                    {
                        a.Invoke(handler, new object[] { m.data });
                    }
                    else
                    {
                        Log.Write("rpc.onAction: method '{0}' not found", m.method);
                    }
                    break;

                case MsgRPC.Code.request:
                    onRequest(m);
                    break;

                case MsgRPC.Code.task_request:
                case MsgRPC.Code.task_request_pipe:
                    onTask(m, m.code == MsgRPC.Code.task_request_pipe);
                    break;

                // A marker with no waiting call, for example one already finished as Disconnected,
                // is ignored.
                case MsgRPC.Code.answer:
                case MsgRPC.Code.task_answer:
                    var call = takeCall(m.marker);
                    if (call != null)
                    {
                        finish(call, (Result)m.result, m.data);
                    }
                    break;

                // The call is looked up but not removed, because more progress frames and the
                // final answer still follow.
                case MsgRPC.Code.task_progress:
                    Call c;
                    lock (this)
                    {
                        calls.TryGetValue(m.marker, out c);
                    }
                    if (c?.progress != null)
                    {
                        var p = MsgProgress.Deserialize(m.data);
                        c.progress.setOperation(p.operation, p.complete, p.total);
                        c.progress.set(p.progress, p.info);
                    }
                    break;

                case MsgRPC.Code.task_cancel:
                    // Reaches only tasks still running here; a cancel that arrives after the
                    // answer finds no task and does nothing.
                    getTask(m.marker)?.progress.CancelRequest();
                    break;

                // Frames sent by the task go to the caller's TaskPipeClient, found through the
                // pending call.
                case MsgRPC.Code.task_data_pipe_from_host:
                case MsgRPC.Code.task_control_pipe_from_host:
                    TaskPipeClient pipe;
                    lock (this)
                    {
                        pipe = calls.TryGetValue(m.marker, out var pc) ? pc.pipe : null;
                    }
                    (m.code == MsgRPC.Code.task_data_pipe_from_host ? pipe?.OnGet : pipe?.OnGetControl)?.Invoke(m.data);
                    break;

                // Frames sent by the caller go to the TaskPipeHost of the running task.
                case MsgRPC.Code.task_data_pipe_to_host:
                case MsgRPC.Code.task_control_pipe_to_host:
                    var host = getTask(m.marker)?.pipe;
                    (m.code == MsgRPC.Code.task_data_pipe_to_host ? host?.OnGet : host?.OnGetControl)?.Invoke(m.data);
                    break;
            }
        }

        private HostTask getTask(int m)
        {
            lock (this)
            {
                return tasks.TryGetValue(m, out var t) ? t : null;
            }
        }

        /// <summary>
        /// For example, a request for "x" with marker 0, on a handler that has no x(byte[],
        /// Action&lt;byte[]&gt;), is answered with marker 0 and result -2; the caller's takeCall(0)
        /// then finishes it as NotFound.
        /// </summary>
        private void onRequest(MsgRPC m)
        {
            var method = find(m.method, typeof(byte[]), typeof(Action<byte[]>));
            if (method == null)
            {
                Log.Write("rpc.onRequest: method '{0}' not found", m.method);
                post(MsgRPC.Code.answer, m.marker, m.method, null, (int)Result.NotFound);
                return;
            }
            try
            {
                // The handler may call this answer later, from any thread; every call posts an
                // answer frame with result OK, and the caller uses only the first one that finds
                // the call.
                method.Invoke(handler, new object[] { m.data, new Action<byte[]>(data => post(MsgRPC.Code.answer, m.marker, m.method, data)) });
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                // Only exceptions thrown while the handler runs are caught here; an answer the
                // handler gives later is not covered.
                post(MsgRPC.Code.answer, m.marker, m.method, null, (int)Result.Exception);
            }
        }

        private void onTask(MsgRPC m, bool asPipe)
        {
            var args = asPipe
                ? new[] { typeof(byte[]), typeof(Action<byte[]>), typeof(ProgressAsyncInterface), typeof(TaskPipeHost) }
                : new[] { typeof(byte[]), typeof(Action<byte[]>), typeof(ProgressAsyncInterface) };
            var method = find(m.method, args);
            if (method == null)
            {
                Log.Write("rpc.onTask: method '{0}' not found", m.method);
                post(MsgRPC.Code.task_answer, m.marker, m.method, null, (int)Result.NotFound);
                return;
            }
            // Every progress report is posted at once as a task_progress frame, which the caller
            // applies to its own progress.
            var task = new HostTask
            {
                progress = new ProgressAsync(pr =>
                {
                    var value = pr.Get(out string text);
                    var op = pr.GetOperation(out long complete, out long total);
                    post(MsgRPC.Code.task_progress, m.marker, m.method, MsgProgress.SerializeToBytes(
                        new MsgProgress { progress = value, info = text, operation = op, complete = complete, total = total }));
                }, false),
                pipe = asPipe ? new TaskPipeHost { rpc = this, marker = m.marker } : null,
            };
            // The task is registered before the handler runs, so cancel and pipe frames that
            // arrive during the call can find it.
            lock (this)
            {
                // The indexer replaces an earlier task under the same marker instead of throwing.
                tasks[m.marker] = task;
            }
            Action<byte[]> answer = data =>
            {
                lock (this)
                {
                    // Removing the task first means that afterwards TaskPipeHost.Put returns false
                    // and cancels no longer reach the task.
                    tasks.Remove(m.marker);
                }
                post(MsgRPC.Code.task_answer, m.marker, m.method, data);
            };
            try
            {
                method.Invoke(handler, asPipe
                    ? new object[] { m.data, answer, task.progress, task.pipe }
                    : new object[] { m.data, answer, task.progress });
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                lock (this)
                {
                    tasks.Remove(m.marker);
                }
                post(MsgRPC.Code.task_answer, m.marker, m.method, null, (int)Result.Exception);
            }
        }

        public void OnLinkConnected()
        {
        }

        /// <summary>
        /// Calls still waiting for the other end are answered Disconnected; tasks run for it are cancelled.
        /// </summary>
        public void OnLinkDisconnected()
        {
            // Both maps are copied and cleared under the lock; answers and cancels then run
            // outside it, so they can make new calls.
            List<Call> lost;
            List<HostTask> hosted;
            lock (this)
            {
                lost = new List<Call>(calls.Values);
                calls.Clear();
                hosted = new List<HostTask>(tasks.Values);
                tasks.Clear();
            }
            foreach (var call in lost)
            {
                finish(call, Result.Disconnected, null);
            }
            foreach (var task in hosted)
            {
                // Tasks are only asked to cancel here, and their handlers keep running until they
                // stop by themselves.
                task.progress.CancelRequest();
            }
        }

        /// <summary>
        /// The caller's end of a task's pipe: Put sends data frames, PutControl control frames, to
        /// the task on the other end; OnGet/OnGetControl receive the task's frames.
        /// </summary>
        public class TaskPipeClient
        {
            /// <summary>
            /// Set by the caller before the task is sent; invoked on the link's reading thread for
            /// each frame.
            /// </summary>
            public Action<byte[]> OnGet;
            public Action<byte[]> OnGetControl;

            public RPC rpc;
            public int marker;

            public bool Put(byte[] data)
            {
                return put(data, MsgRPC.Code.task_data_pipe_to_host);
            }

            public bool PutControl(byte[] data)
            {
                return put(data, MsgRPC.Code.task_control_pipe_to_host);
            }

            private bool put(byte[] data, MsgRPC.Code code)
            {
                // Returns false before the call is sent or while the link is down; otherwise the
                // frame is posted and no delivery is confirmed.
                if (rpc == null || !rpc.link.IsConnected)
                {
                    return false;
                }
                rpc.post(code, marker, null, data);
                return true;
            }
        }

        /// <summary>
        /// The task's end of the pipe, handed to the handler's task method.
        /// </summary>
        public class TaskPipeHost
        {
            public Action<byte[]> OnGet;
            public Action<byte[]> OnGetControl;

            public RPC rpc;
            public int marker;

            public bool Put(byte[] data)
            {
                return put(data, MsgRPC.Code.task_data_pipe_from_host);
            }

            public bool PutControl(byte[] data)
            {
                return put(data, MsgRPC.Code.task_control_pipe_from_host);
            }

            private bool put(byte[] data, MsgRPC.Code code)
            {
                // Once the task has answered, thrown or been dropped by a disconnect, it is no
                // longer registered, and the pipe refuses to send.
                if (rpc == null || rpc.getTask(marker) == null)
                {
                    return false;
                }
                rpc.post(code, marker, null, data);
                return true;
            }
        }
    }
}

/*
 * Runs a message-based remote call layer for an owning app. Outgoing calls are serialized into
 * MsgRPC messages of router type rpc and posted through the owner, and incoming ones enter at
 * OnInputMsgRPC, which dispatches on the message code. On the receiving side, handlers are found
 * by reflection on the owner's type, matched by method name and a fixed parameter list, and they
 * reply by posting an answer that carries the caller's marker back to the source peer. The caller
 * keeps pending calls in requestMap and taskRequestMap, keyed by incrementing markers, and the
 * callee keeps running tasks in taskMap; all three maps are guarded by lock(this). Tasks add
 * progress, cancellation and two-way pipes, and LockHost with the requestLock overloads builds a
 * queued lock on top of tasks; OnDisconnected fails or cancels everything tied to a peer that has
 * gone away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using ralveto;

namespace DorviLin
{
    public class RPC
    {
        /// <summary>
        /// Status delivered to callers and carried as an int in MsgRPC.result. The callee sends Ok,
        /// NotFound, Dublicate and Exception in its answers, while Disconnected is produced locally
        /// by this side when a peer is down or goes away.
        /// </summary>
        public enum Result
        {
            Ok = 0,
            Disconnected = -1,
            NotFound = -2,

            /// <summary>
            /// Sent by onTaskRequest when taskMap already holds a task with the same method, source
            /// peer and marker.
            /// </summary>
            Dublicate = -3,

            Exception = -4,
        }

        /// <summary>
        /// A pending call on the caller side. Target is compared with the departed app on
        /// disconnect, and OnResponse completes the call with a status and reply data.
        /// </summary>
        private interface IRequest
        {
            AppCommon Target { get; }
            void OnResponse(Result status, byte[] data);
        }

        /// <summary>
        /// Callback-style pending entry created by request(); it forwards the response straight to
        /// the user's delegate.
        /// </summary>
        private class RequestWithAnswer : IRequest
        {
            public AppCommon Target { get; private set; }
            private readonly Action<Result, byte[]> _Answer;

            internal RequestWithAnswer(AppCommon target, Action<Result, byte[]> answer)
            {
                Target = target;
                _Answer = answer;
            }

            public void OnResponse(Result status, byte[] data) => _Answer(status, data);
        }

        /// <summary>
        /// Value produced by awaiting a request or task. The callee never sends data with NotFound,
        /// Dublicate or Exception, and Disconnected carries none either.
        /// </summary>
        public class RpcResponse
        {
            public Result status;
            public byte[] data;
        }

        /// <summary>
        /// Hand-made awaitable: GetAwaiter returns the object itself, so awaiting requestAsync
        /// yields an RpcResponse. OnResponse may run on a thread-pool thread while OnCompleted runs
        /// on the awaiting thread. Continuation is swapped atomically, so whichever of the two
        /// arrives second runs the continuation, and it runs only once.
        /// </summary>
        public class RpcResponseAwaiter : INotifyCompletion, IRequest
        {
            public AppCommon Target { get; protected set; }
            public bool IsCompleted { get; protected set; }

            protected Action Continuation = null;
            /// <summary>
            /// Captured on the thread that constructs the awaiter, which is the caller of
            /// requestAsync or taskAsync. The continuation is posted back to that context when one
            /// exists; otherwise it runs inline on the thread that completed the response.
            /// </summary>
            protected readonly SynchronizationContext syncContext = SynchronizationContext.Current;
            protected RpcResponse response = null;

            internal RpcResponseAwaiter(AppCommon target)
            {
                Target = target;
            }

            /// <summary>
            /// For results known up front, such as Disconnected. IsCompleted is already true, so an
            /// await continues synchronously and never registers a continuation.
            /// </summary>
            internal RpcResponseAwaiter(Result status, byte[] data = null)
            {
                response = new RpcResponse() { status = status, data = data };
                IsCompleted = true;
            }

            protected void Continue()
            {
                // Exchange takes and clears the continuation in one step, so when OnResponse and
                // OnCompleted both reach Continue, only one of them sees a non-null value.
                var continuation = Interlocked.Exchange(ref Continuation, null);
                if (continuation != null)
                {
                    if (syncContext != null)
                    {
                        syncContext.Post(state =>
                        {
                            ((Action)state)();
                        }, continuation);
                    }
                    else
                        continuation();
                }
            }

            public void OnResponse(Result result, byte[] data)
            {
                // The response is stored before IsCompleted is set and before Continue runs, so
                // the continuation finds it through GetResult.
                response = new RpcResponse() { status = result, data = data };
                IsCompleted = true;
                Continue();
            }

            public void OnCompleted(Action continuation)
            {
                // The continuation is stored first and IsCompleted is checked afterwards. If the
                // response came in before the store, this call runs the continuation; if it comes
                // in after, Continue inside OnResponse picks it up.
                Interlocked.Exchange(ref Continuation, continuation);
                if (IsCompleted)
                    Continue();
            }

            public RpcResponse GetResult()
            {
                // Returns null until a response has been stored; an await only calls this once
                // IsCompleted is true or the continuation has fired.
                return response;
            }

            public RpcResponseAwaiter GetAwaiter()
            {
                return this;
            }
        }

        /// <summary>
        /// Pending request() and requestAsync() calls, keyed by marker. Entries are removed by
        /// onAnswer or onRequestDisconnected, whichever runs first.
        /// </summary>
        private readonly Dictionary<int, IRequest> requestMap = new Dictionary<int, IRequest>();
        /// <summary>
        /// Incremented under lock(this), so each marker is unique within this RPC instance until
        /// the int wraps around.
        /// </summary>
        private int requestMarker = 0;

        /// <summary>
        /// Caller-side pending task()/taskAsync() calls. They use their own counter, so a request
        /// and a task can share a marker number without clashing, because each is looked up in its
        /// own map.
        /// </summary>
        private readonly Dictionary<int, ITaskRequest> taskRequestMap = new Dictionary<int, ITaskRequest>();
        private int taskRequestMarker = 0;
        /// <summary>
        /// Callee-side running tasks keyed by taskKey. For example, peer 3 calling method Build
        /// with marker 7 is stored as "Build:3:7".
        /// </summary>
        private readonly Dictionary<string, Task> taskMap = new Dictionary<string, Task>();

        /// <summary>
        /// Receives incoming calls through reflection on its type and sends every outgoing message
        /// through its Post methods.
        /// </summary>
        protected AppCommon owner;

        public RPC(AppCommon owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Progress object handed to task handlers and used by the requestLock helpers. doUpdate
        /// runs the update callback and logs any exception instead of letting it propagate.
        /// </summary>
        public class ProgressAsync : ProgressAsyncBase
        {
            protected override void doUpdate()
            {
                if (update == null)
                    return;
                // The current value is recorded as the reported one before the callback reads it.
                value_reported = value;
                try
                {
                    update(this);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                }
            }

            /// <summary>
            /// Sends a one-off text through the update callback. The message is set only for the
            /// duration of doUpdate, so later ordinary updates do not repeat it. LockHost uses this
            /// to send its "lock", "busy N" and "request_free N" notices.
            /// </summary>
            public void post(string message)
            {
                this.message = message;
                doUpdate();
                this.message = null;
            }

            public ProgressAsync(Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) : base(update, isMainThreadUpdate) { }
        }

        #region action

        /// <summary>
        /// Fire-and-forget call. The message has no marker and nothing is stored, so no answer is
        /// expected; to_app and include_server_mirror pass straight to owner.Post.
        /// </summary>
        public void action(string method, byte[] data, AppCommon to_app = null, bool include_server_mirror = false)
        {
            MsgRPC msgRPC = new MsgRPC()
            {
                code = MsgRPC.Code.action,
                method = method,
                data = data
            };
            owner.Post(MsgRPC.SerializeToBytes(msgRPC), (byte)Router.Msg.Type.rpc, to_app, include_server_mirror);
        }

        /// <summary>
        /// Sends the same action message as action(), but through owner.PostBroadcast instead of to
        /// a single app.
        /// </summary>
        public void actionBroadcast(string method, byte[] data)
        {
            MsgRPC msgRPC = new MsgRPC()
            {
                code = MsgRPC.Code.action,
                method = method,
                data = data
            };
            owner.PostBroadcast(MsgRPC.SerializeToBytes(msgRPC), (byte)Router.Msg.Type.rpc);
        }

        /// <summary>
        /// Looks up a public method on the owner's type that takes (AppCommon, byte[]) and calls it
        /// with the sender and the payload; its return value is ignored. A missing method is only
        /// logged, and the sender is never told. An exception thrown by the handler is not caught
        /// here, so it leaves OnInputMsgRPC wrapped in a TargetInvocationException.
        /// </summary>
        private void onAction(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            var mi = owner.GetType()
                .GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]) });
            if (mi != null)
            {
                mi.Invoke(owner, new object[] { from, msgRPC.data });
            }
            else
            {
                SLog.Write("rpc.onAction: method '{0}' not found", msgRPC.method);
            }
        }
        #endregion


        #region request
        /// <summary>
        /// Uses the owner itself as the target.
        /// </summary>
        public void request(string method, byte[] data, Action<Result, byte[]> answer)
        {
            request(owner, method, data, answer);
        }

        /// <summary>
        /// answer is called exactly once per request that is sent. When the owner's master, the
        /// owner or the target is disconnected, it is called synchronously with Disconnected and
        /// nothing is posted. Otherwise it is called later on a thread-pool thread, from onAnswer
        /// or onRequestDisconnected.
        /// </summary>
        public void request(AppCommon target, string method, byte[] data, Action<Result, byte[]> answer)
        {
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                answer(Result.Disconnected, null);
                return;
            }

            int marker;
            lock (this)
            {
                // Only the counter update is locked here; the map insertion below takes the lock
                // again separately.
                marker = requestMarker++; 
            }

            MsgRPC msgRPC = new MsgRPC()
            {
                code = MsgRPC.Code.request,
                marker = marker,
                method = method,
                data = data
            };
            // PeerID is cast to byte, so only its low eight bits address the destination.
            Router.Msg msg = new Router.Msg()
            {
                type = (byte)Router.Msg.Type.rpc,
                buf = MsgRPC.SerializeToBytes(msgRPC),
                dest_peer_id = (byte)target.PeerID
            };

            var request = new RequestWithAnswer(target, answer); 
            // The pending entry is registered before Post, so an answer that arrives very quickly
            // still finds its marker in requestMap.
            lock (this)
            {
                requestMap.Add(
                    msgRPC.marker,
                    request
                );
            }

            owner.Post(msg);
        }

        public RpcResponseAwaiter requestAsync(string method, byte[] dataToSend)
            => requestAsync(owner, method, dataToSend);

        /// <summary>
        /// Awaitable form of request(). A down connection returns an already completed awaiter
        /// holding Disconnected, and the returned awaiter is the same object stored in requestMap.
        /// </summary>
        public RpcResponseAwaiter requestAsync(AppCommon target, string method, byte[] dataToSend)
        {
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                return new RpcResponseAwaiter(Result.Disconnected);
            }

            int marker;
            lock (this)
            {
                marker = requestMarker++;
            }

            MsgRPC msgRPC = new MsgRPC()
            {
                code = MsgRPC.Code.request,
                marker = marker,
                method = method,
                data = dataToSend
            };
            Router.Msg msg = new Router.Msg()
            {
                type = (byte)Router.Msg.Type.rpc,
                buf = MsgRPC.SerializeToBytes(msgRPC),
                dest_peer_id = (byte)target.PeerID
            };

            var request = new RpcResponseAwaiter(target);

            lock (this)
            {
                requestMap.Add(
                    msgRPC.marker,
                    request
                );
            }

            owner.Post(msg);

            return request;
        }

        /// <summary>
        /// Callee side of request(). It finds a public method taking (AppCommon, byte[],
        /// Action&lt;byte[]&gt;) and passes it a reply delegate. Calling that delegate posts an
        /// answer with Ok, the given data and the original marker to the source peer. The handler
        /// may call the delegate later or from another thread. A missing method leads to a NotFound
        /// answer, and a synchronous throw leads to an Exception answer.
        /// </summary>
        private void onRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            System.Reflection.MethodInfo mi = null;
            try
            {
                // Errors during lookup are logged and treated the same as a missing method.
                mi = owner.GetType()
                    .GetMethod( msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>)});
            }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
            }
            if (mi == null)
            {
                MsgRPC _msgRPC = new MsgRPC()
                {
                    code = MsgRPC.Code.answer,
                    marker = msgRPC.marker,
                    result = (int)Result.NotFound
                };
                owner.Post(
                    new Router.Msg()
                    {
                        type = (byte)Router.Msg.Type.rpc,
                        buf = MsgRPC.SerializeToBytes(_msgRPC),
                        dest_peer_id = msg.src_peer_id
                    }
                );

                SLog.Write("rpc.onRequest: method '{0}' not found", msgRPC.method);
                return;
            }

            try
            {
                // Each call of the reply delegate posts its own answer. The caller's onAnswer
                // removes the marker on the first answer, so any later answers are dropped there.
                mi.Invoke(owner, new object[] { from, msgRPC.data, new Action<byte[]>((data) =>
                {
                    MsgRPC _msgRPC = new MsgRPC()
                    {
                        code = MsgRPC.Code.answer,
                        data = data,
                        marker = msgRPC.marker,
                        result = (int)Result.Ok
                    };
                    owner.Post(
                        new Router.Msg()
                        {
                            type = (byte)Router.Msg.Type.rpc,
                            buf = MsgRPC.SerializeToBytes(_msgRPC),
                            dest_peer_id = msg.src_peer_id
                        }
                    );
                })});
            }
            catch (Exception ex)
            {
                // The handler threw while being invoked. If it had already called the reply
                // delegate, the caller acts on that Ok answer, and this Exception answer finds no
                // marker.
                SLog.Write(ex.ToString());
                MsgRPC _msgRPC = new MsgRPC()
                {
                    code = MsgRPC.Code.answer,
                    marker = msgRPC.marker,
                    result = (int)Result.Exception
                };
                owner.Post(
                    new Router.Msg()
                    {
                        type = (byte)Router.Msg.Type.rpc,
                        buf = MsgRPC.SerializeToBytes(_msgRPC),
                        dest_peer_id = msg.src_peer_id
                    }
                );
            }
        }

        /// <summary>
        /// The entry is removed under the lock, and the response is then delivered on the thread
        /// pool, so user callbacks never run inside lock(this) or on the receiving thread. A marker
        /// that was already answered, failed on disconnect, or never issued is ignored.
        /// </summary>
        private void onAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            IRequest req = null;
            lock (this)
            {
                if (!requestMap.TryGetValue(msgRPC.marker, out req))
                    return;
                requestMap.Remove(msgRPC.marker);
             }
            System.Threading.Tasks.Task.Run(() => req.OnResponse((Result)msgRPC.result, msgRPC.data));
        }

        /// <summary>
        /// Works in two phases: it collects the keys of requests targeting app under the lock, then
        /// removes and fails each one separately with Disconnected.
        /// </summary>
        private void onRequestDisconnected( AppCommon app)
        {
            List<int> removeRequestList = null;
            lock (this)
            {
                foreach (var req_item in requestMap)
                {
                    if (req_item.Value.Target == app)
                    {
                        if (removeRequestList == null)
                            removeRequestList = new List<int>();
                        removeRequestList.Add(req_item.Key);
                    }
                }
            }
            if (removeRequestList != null)
            {
                foreach (var key in removeRequestList)
                {
                    try
                    {
                        IRequest req = null;
                        lock (this)
                        {
                            // The indexer throws if onAnswer removed the entry between the two
                            // phases. The catch logs it and moves on, so that request keeps the
                            // real answer it already received.
                            req = requestMap[key];
                            requestMap.Remove(key);
                        }
                        System.Threading.Tasks.Task.Run(()=>req.OnResponse(Result.Disconnected, null));
                    }
                    catch (Exception ex)
                    {
                        SLog.Write(ex.ToString());
                    }
                }
            }

        }

        #endregion

        #region task
        /// <summary>
        /// Runs the task on the owner itself.
        /// </summary>
        public void task(string method, byte[] data, Action<Result, byte[]> answer, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
        {
            task(owner, method, data, answer, progress, pipeClient);
        }

        /// <summary>
        /// Long-running call that supports progress, cancellation and an optional pipe. The
        /// connection check and the way answer is delivered match request(). When progress is
        /// given, a cancel listener on it posts task_cancel to the target. When pipeClient is
        /// given, it is bound to this marker so its Put calls can address the running task.
        /// </summary>
        public void task(AppCommon target, string method, byte[] data, Action<Result, byte[]> answer, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
        {
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                answer(Result.Disconnected, null);
                return;
            }

            int marker=0;
            lock (this)
            {
                marker = taskRequestMarker++;
            }

            var request = new TaskRequest()
            {
                Target = target,
                answer = answer,
                progress = progress,
                pipeClient = pipeClient,
                method = method
            };
            if (progress != null)
            {
                // Captures marker and method, because the callee finds the task by taskKey, which
                // includes the method name, so the cancel message has to repeat it.
                request.progress_listener = () =>
                {
                    MsgRPC _msgRPC = new MsgRPC()
                    {
                        marker = marker,
                        method = method,
                        code = MsgRPC.Code.task_cancel
                    };
                    owner.Post(
                        new Router.Msg()
                        {
                            type = (byte)Router.Msg.Type.rpc,
                            buf = MsgRPC.SerializeToBytes(_msgRPC),
                            dest_peer_id = (byte)target.PeerID
                        }
                    );
                };
                progress.AddCancelRequestListener(request.progress_listener);
            }

            // The pipe is bound before the map entry exists, so Put returns false until
            // taskRequestMap holds this marker.
            if (pipeClient != null)
            {
                pipeClient.rpc = this;
                pipeClient.marker = marker;
            }
            lock (this)
            {
                taskRequestMap.Add(marker, request);
            }

            // task_request_pipe makes the callee look for the handler overload with a trailing
            // TaskPipeHost parameter.
            MsgRPC msgRPC = new MsgRPC()
            {
                code = pipeClient == null ? MsgRPC.Code.task_request : MsgRPC.Code.task_request_pipe,
                marker = marker,
                method = method,
                data = data
            };
            Router.Msg msg = new Router.Msg()
            {
                type = (byte)Router.Msg.Type.rpc,
                buf = MsgRPC.SerializeToBytes(msgRPC),
                dest_peer_id = (byte)target.PeerID
            };
            owner.Post(msg);
        }

        public TaskResponseAwaiter taskAsync(string method, byte[] data, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
        {
            return taskAsync(owner, method, data, progress, pipeClient);
        }
        /// <summary>
        /// Awaitable form of task(). The returned TaskResponseAwaiter is itself the ITaskRequest
        /// stored in taskRequestMap, so the completion, progress and pipe routing all reach the
        /// same object.
        /// </summary>
        public TaskResponseAwaiter taskAsync(AppCommon target, string method, byte[] data, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
        {
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                return new TaskResponseAwaiter(Result.Disconnected);
            }
            int marker = 0;
            lock (this)
            {
                marker = taskRequestMarker++;
            }

            var request = new TaskResponseAwaiter(target)
            {
                progress = progress,
                pipeClient = pipeClient,
                method = method
            };
            if (progress != null)
            {
                request.progress_listener = () =>
                {
                    MsgRPC _msgRPC = new MsgRPC()
                    {
                        marker = marker,
                        method = method,
                        code = MsgRPC.Code.task_cancel
                    };
                    owner.Post(
                        new Router.Msg()
                        {
                            type = (byte)Router.Msg.Type.rpc,
                            buf = MsgRPC.SerializeToBytes(_msgRPC),
                            dest_peer_id = (byte)target.PeerID
                        }
                    );
                };
                progress.AddCancelRequestListener(request.progress_listener);
            }

            if (pipeClient != null)
            {
                pipeClient.rpc = this;
                pipeClient.marker = marker;
            }
            lock (this)
            {
                taskRequestMap.Add(marker, request);
            }

            MsgRPC msgRPC = new MsgRPC()
            {
                code = pipeClient == null ? MsgRPC.Code.task_request : MsgRPC.Code.task_request_pipe,
                marker = marker,
                method = method,
                data = data
            };
            Router.Msg msg = new Router.Msg()
            {
                type = (byte)Router.Msg.Type.rpc,
                buf = MsgRPC.SerializeToBytes(msgRPC),
                dest_peer_id = (byte)target.PeerID
            };
            owner.Post(msg);

            return request;
        }

        /// <summary>
        /// The entry is removed, along with the cancel listener, so cancelling the progress
        /// afterwards no longer posts task_cancel. The response is then delivered on the thread
        /// pool.
        /// </summary>
        private void onTaskAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            ITaskRequest req = null;
            lock (this)
            {
                if (!taskRequestMap.TryGetValue(msgRPC.marker, out req))
                    return;
                taskRequestMap.Remove(msgRPC.marker);
            }
            // progress_listener is only ever set when progress is non-null, so req.progress can be
            // used safely here.
            if (req.progress_listener != null)
                req.progress.RemCancelRequestListener(req.progress_listener);

            System.Threading.Tasks.Task.Run(() => req.OnResponse((Result)msgRPC.result, msgRPC.data));
        }

        /// <summary>
        /// The entry stays in the map, because progress can arrive many times before the answer.
        /// The operation counters are applied first, then the value and info, on the thread that
        /// delivered the message.
        /// </summary>
        private void onTaskProgress(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            ITaskRequest req = null;
            lock (this)
            {
                if (!taskRequestMap.TryGetValue(msgRPC.marker, out req))
                    return;
            }
            if (req.progress != null)
            {
                var p = MsgProgress.Deserialize(msgRPC.data);
                req.progress.setOperation(p.operation,p.complete, p.total);
                req.progress.set(p.progress, p.info);
            }
        }

        /// <summary>
        /// Routes pipe data sent by the host to the caller's TaskPipeClient, looked up by marker.
        /// The data is dropped when the task has already finished, has no pipe, or the matching
        /// handler is unset.
        /// </summary>
        private void onTaskPipeFromHost(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool control)
        {
            ITaskRequest req = null;
            lock (this)
            {
                if (!taskRequestMap.TryGetValue(msgRPC.marker, out req))
                    return;
            }
            if (req.pipeClient == null)
                return;
            if (control)
                req.pipeClient.OnGetControl?.Invoke(msgRPC.data);
            else
                req.pipeClient.OnGet?.Invoke(msgRPC.data);
        }

        /// <summary>
        /// Markers are only unique within each caller's RPC instance, so the source peer is part of
        /// the key; two peers can both send marker 0 without colliding. Because method is part of
        /// the key too, cancel and pipe-to-host messages must carry the method name.
        /// </summary>
        private string taskKey(Router.Msg msg, MsgRPC msgRPC) => msgRPC.method + ":" + msg.src_peer_id.ToString() + ":" + msgRPC.marker.ToString();

        /// <summary>
        /// Does nothing when the task is already gone, for example after the initiator disconnected
        /// or after an earlier completion.
        /// </summary>
        private void taskRemoveFromMap(Router.Msg msg, MsgRPC msgRPC)
        {
            var key = taskKey(msg, msgRPC);
            lock (this)
            {
                if (taskMap.TryGetValue(key, out Task res))
                    taskMap.Remove(key);
            }
        }

        /// <summary>
        /// Callee side of task(). It picks the handler signature, with or without a TaskPipeHost,
        /// then builds a Task record whose progress is forwarded to the caller. The record is
        /// registered in taskMap before the handler is invoked, because cancel and pipe-to-host
        /// messages are looked up there. The completion delegate unregisters the task and posts
        /// task_answer with Ok, and the handler may call it asynchronously.
        /// </summary>
        private void onTaskRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool asPipe)
        {
            System.Reflection.MethodInfo mi = null;
            try
            {
                if (asPipe)
                    mi = owner.GetType()
                        .GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>), typeof(ProgressAsyncInterface), typeof(TaskPipeHost)});
                else
                    mi = owner.GetType()
                        .GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>), typeof(ProgressAsyncInterface) });
            }
            catch (Exception ex)
            {
                SLog.Write(ex.ToString());
            }
            if (mi == null)
            {
                MsgRPC _msgRPC = new MsgRPC()
                {
                    code = MsgRPC.Code.task_answer,
                    marker = msgRPC.marker,
                    result = (int)Result.NotFound
                };
                owner.Post(
                    new Router.Msg()
                    {
                        type = (byte)Router.Msg.Type.rpc,
                        buf = MsgRPC.SerializeToBytes(_msgRPC),
                        dest_peer_id = msg.src_peer_id
                    }
                );

                SLog.Write("rpc.onTask: method '{0}' not found", msgRPC.method);
                return;
            }

            // The host end of the pipe knows only its task_key; each Put looks up the Task to find
            // the marker and source peer.
            TaskPipeHost pipeHost = null;
            if(asPipe)
            {
                pipeHost = new TaskPipeHost()
                {
                    rpc = this,
                    task_key = taskKey(msg, msgRPC),
                };
            }

            // Every progress update the handler makes is packed into a MsgProgress with value,
            // info and operation counters, and posted as task_progress to the source peer under
            // the caller's marker.
            var task = new Task()
            {
                initiator = from,
                progress = new ProgressAsync((pr) =>
                {
                    MsgRPC _msgRPC = new MsgRPC()
                    {
                        code = MsgRPC.Code.task_progress,
                        marker = msgRPC.marker
                    };

                    // Get returns the value and gives out the info text, and GetOperation fills
                    // complete and total by reference.
                    float progress = pr.Get(out string info);
                    long complete = 0, total = 0;
                    MsgProgress msgProgress = new MsgProgress()
                    {
                        progress = progress,
                        info = info,
                        operation = pr.GetOperation(ref complete, ref total),
                        complete = complete,
                        total = total,
                    };

                    _msgRPC.data = MsgProgress.SerializeToBytes(msgProgress);
                    owner.Post(
                        new Router.Msg()
                        {
                            type = (byte)Router.Msg.Type.rpc,
                            buf = MsgRPC.SerializeToBytes(_msgRPC),
                            dest_peer_id = msg.src_peer_id
                        }
                    );
                },true),
                pipeHost = pipeHost,
                marker = msgRPC.marker,
                src_peer_id = msg.src_peer_id
            };

            try
            {
                lock (this)
                {
                    // Dictionary.Add throws ArgumentException on a key that is already present.
                    // That is how a repeated request with the same method, peer and marker is
                    // rejected with Dublicate, and the task already running is left untouched.
                    taskMap.Add(taskKey(msg, msgRPC), task);
                }
            }
            catch(Exception ex)
            {
                SLog.Write(ex.ToString());
                MsgRPC _msgRPC = new MsgRPC()
                {
                    code = MsgRPC.Code.task_answer,
                    marker = msgRPC.marker,
                    result = (int)Result.Dublicate
                };
                owner.Post(
                    new Router.Msg()
                    {
                        type = (byte)Router.Msg.Type.rpc,
                        buf = MsgRPC.SerializeToBytes(_msgRPC),
                        dest_peer_id = msg.src_peer_id
                    }
                );
                return;
            }

            try
            {
                // The argument list must match the signature chosen during lookup: the pipe
                // overload gets the extra pipeHost argument.
                if (asPipe)
                    mi.Invoke(owner, new object[] { from, msgRPC.data, new Action<byte[]>((data) =>
                    {
                        taskRemoveFromMap(msg, msgRPC);
                        MsgRPC _msgRPC = new MsgRPC()
                        {
                            code = MsgRPC.Code.task_answer,
                            data = data,
                            marker = msgRPC.marker,
                            result = (int)Result.Ok
                        };
                        owner.Post(
                            new Router.Msg()
                            {
                                type = (byte)Router.Msg.Type.rpc,
                                buf = MsgRPC.SerializeToBytes(_msgRPC),
                                dest_peer_id = msg.src_peer_id
                            }
                        );
                    }), task.progress, pipeHost });
                else
                    mi.Invoke(owner, new object[] { from, msgRPC.data, new Action<byte[]>((data) =>
                    {
                        taskRemoveFromMap(msg, msgRPC);
                        MsgRPC _msgRPC = new MsgRPC()
                        {
                            code = MsgRPC.Code.task_answer,
                            data = data,
                            marker = msgRPC.marker,
                            result = (int)Result.Ok
                        };
                        owner.Post(
                            new Router.Msg()
                            {
                                type = (byte)Router.Msg.Type.rpc,
                                buf = MsgRPC.SerializeToBytes(_msgRPC),
                                dest_peer_id = msg.src_peer_id
                            }
                        );
                    }), task.progress});
            }
            catch (Exception ex)
            {
                // The handler threw synchronously. The task is unregistered and the caller is told
                // Exception; if the handler had already completed, the removal does nothing.
                SLog.Write(ex.ToString());
                taskRemoveFromMap(msg, msgRPC);
                MsgRPC _msgRPC = new MsgRPC()
                {
                    code = MsgRPC.Code.task_answer,
                    marker = msgRPC.marker,
                    result = (int)Result.Exception
                };
                owner.Post(
                    new Router.Msg()
                    {
                        type = (byte)Router.Msg.Type.rpc,
                        buf = MsgRPC.SerializeToBytes(_msgRPC),
                        dest_peer_id = msg.src_peer_id
                    }
                );
            }
        }

        /// <summary>
        /// Cancellation is only forwarded to the handler through its progress object. The task
        /// stays in taskMap until the handler calls its completion delegate. CancelRequest is
        /// called while lock(this) is held, so cancel listeners run under that lock.
        /// </summary>
        private void onTaskCancel(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            var key = taskKey(msg, msgRPC);
            lock (this)
            {
                if (taskMap.TryGetValue(key, out Task task))
                {
                    task.progress.CancelRequest();
                }
            }

        }

        /// <summary>
        /// The key is rebuilt from the incoming message, which is why TaskPipeClient.put copies the
        /// task's method into the message it sends.
        /// </summary>
        private void onTaskPipeToHost(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool control)
        {
            var key = taskKey(msg, msgRPC);
            Task task = null;
            lock (this)
            {
                if (!taskMap.TryGetValue(key, out task))
                    return;
            }
            if (task.pipeHost == null)
                return;
            if (control)
                task.pipeHost.OnGetControl?.Invoke(msgRPC.data);
            else
                task.pipeHost.OnGet?.Invoke(msgRPC.data);
        }

        /// <summary>
        /// Caller-side end of a task pipe. The caller sets OnGet and OnGetControl to receive data
        /// from the host; task() or taskAsync() fills in rpc and marker.
        /// </summary>
        public class TaskPipeClient
        {
            public Action<byte[]> OnGet;
            public Action<byte[]> OnGetControl;

            public RPC rpc;
            public int marker;

            public bool Put(byte[] data)
            {
                return put(data, false);
            }

            public bool PutControl(byte[] data)
            {
                return put(data,true);
            }

            /// <summary>
            /// Returns false when the pipe has not been bound yet, or when the task has already
            /// been answered or failed on disconnect. A true result only means the message was
            /// posted.
            /// </summary>
            private bool put(byte[] data, bool control)
            {
                if (rpc == null)
                    return false;
                ITaskRequest req = null;
                lock (rpc)
                {
                    if (!rpc.taskRequestMap.TryGetValue(marker, out req))
                        return false;
                }
                // The method is sent along because the host's taskKey includes it.
                MsgRPC msgRPC = new MsgRPC() 
                {
                    marker = marker,
                    method = req.method,
                    code = control ? MsgRPC.Code.task_control_pipe_to_host : MsgRPC.Code.task_data_pipe_to_host,
                    data = data,
                };
                Router.Msg msg = new Router.Msg()
                {
                    type = (byte)Router.Msg.Type.rpc,
                    buf = MsgRPC.SerializeToBytes(msgRPC),
                    dest_peer_id = (byte)req.Target.PeerID
                };
                rpc.owner.Post(msg);
                return true;
            }

        }

        /// <summary>
        /// Callback-style ITaskRequest created by task(); it forwards the final response to answer.
        /// </summary>
        private class TaskRequest : ITaskRequest
        {
            public AppCommon Target { get; set; }
            public Action<Result, byte[]> answer;
            public TaskPipeClient pipeClient { get; set; }
            public string method { get; set; }
            public void OnResponse(Result status, byte[] data) => answer(status, data);
            public Action progress_listener { get; set; }
            public ProgressAsyncInterface progress { get; set; }
        }

        /// <summary>
        /// Adds the task fields that onTaskAnswer, onTaskProgress and pipe routing read to the
        /// awaiter's completion logic.
        /// </summary>
        public class TaskResponseAwaiter : RpcResponseAwaiter, ITaskRequest
        {
            public Action progress_listener { get; set; }
            public ProgressAsyncInterface progress { get; set; }
            public TaskPipeClient pipeClient { get; set; }
            public string method { get; set; }

            internal TaskResponseAwaiter(AppCommon target) : base(target)
            {
            }
        
            internal TaskResponseAwaiter(Result status, byte[] data = null) : base( status,  data)
            { 
            }
        }

        /// <summary>
        /// Caller-side view of a pending task: the cancel listener to detach, the progress to
        /// update, the pipe to route data to, and the method name needed to address the host.
        /// </summary>
        private interface ITaskRequest : IRequest
        {
            Action progress_listener { get; }
            ProgressAsyncInterface progress { get; }
            TaskPipeClient pipeClient { get; }
            string method { get; }
        }

        /// <summary>
        /// Callee-side record of a running task. Inside RPC this nested name hides
        /// System.Threading.Tasks.Task, which is why Task.Run is written with its full namespace in
        /// this class.
        /// </summary>
        private class Task
        {
            public AppCommon initiator;
            public ProgressAsyncInterface progress;
            public TaskPipeHost pipeHost;
            public int marker;
            /// <summary>
            /// The peer that started the task; progress, answers and host pipe data are all sent
            /// back to it.
            /// </summary>
            public Byte src_peer_id;
        }

        /// <summary>
        /// Handler-side end of a task pipe. The handler sets OnGet and OnGetControl to receive data
        /// from the caller, and calls Put or PutControl to send data back.
        /// </summary>
        public class TaskPipeHost
        {
            public Action<byte[]> OnGet;
            public Action<byte[]> OnGetControl;

            public RPC rpc;
            public string task_key;

            public bool Put(byte[] data)
            {
                return put(data, false);
            }
            public bool PutControl(byte[] data)
            {
                return put(data, true);
            }

            /// <summary>
            /// Returns false once the task has left taskMap, whether because it completed, threw,
            /// or its initiator disconnected.
            /// </summary>
            private bool put(byte[] data, bool control)
            {
                if (rpc == null)
                    return false;
                Task task = null;
                lock (rpc)
                {
                    if (!rpc.taskMap.TryGetValue(task_key, out task))
                        return false;
                }
                MsgRPC msgRPC = new MsgRPC()
                {
                    code = control ? MsgRPC.Code.task_control_pipe_from_host : MsgRPC.Code.task_data_pipe_from_host,
                    marker = task.marker,
                    data = data,
                };
                Router.Msg msg = new Router.Msg()
                {
                    type = (byte)Router.Msg.Type.rpc,
                    buf = MsgRPC.SerializeToBytes(msgRPC),
                    dest_peer_id = task.src_peer_id
                };
                rpc.owner.Post(msg);
                return true;
            }
        }

        #endregion

        #region lock

        /// <summary>
        /// Keeps a FIFO queue of lock requests driven through the progress objects of incoming
        /// tasks. The head of the queue holds the lock. An item becomes head by being first in the
        /// queue, and leaves only when its progress is cancelled, for example by a task_cancel from
        /// the caller or by its initiator disconnecting. Leaving calls on_end.
        /// </summary>
        public class LockHost
        {
            public const string MsgLocked = "lock";

            public virtual string id {  get { return ""; } }
            /// <summary>
            /// The lock counts as held whenever any item is queued, because the head is always the
            /// holder.
            /// </summary>
            public bool IsLocked {  get { lock (this) { return queue.Count > 0; } } }

            protected class Item
            {
                public AppCommon app;
                public Action on_end;
                public ProgressAsyncInterface progress;
            }

            protected LinkedList<Item> queue=new LinkedList<Item>();

            /// <summary>
            /// Hooks for subclasses, called under lock(this) when an app becomes the head of the
            /// queue.
            /// </summary>
            protected virtual void locked(AppCommon app)
            {

            }
            /// <summary>
            /// Called under lock(this) when the holder leaves and nobody is waiting.
            /// </summary>
            protected virtual void unlocked(AppCommon app)
            {

            }
 
            /// <summary>
            /// Requires item.progress to be a ProgressAsync, as the ones created by onTaskRequest
            /// are; post delivers the text to the remote caller as a progress message.
            /// </summary>
            protected void post(Item item, string msg)
            {
                var prs = item.progress as ProgressAsync;
                prs.post(msg);
            }

            private void addRequest( Item item)
            {
                lock (this)
                {
                    queue.AddLast(item);

                    // For example, with an empty queue A arrives and is told "lock". Then B
                    // arrives: B is told "busy" with A's PeerID, and A is told "request_free" with
                    // B's PeerID.
                    if(queue.Count == 1)
                    {
                        post(item, MsgLocked);
                        locked(item.app);
                    }
                    else
                    {
                        var first_item = queue.First;
                        post(item, string.Format("busy {0}", first_item.Value.app.PeerID));
                        post(first_item.Value, string.Format("request_free {0}", item.app.PeerID));
                    }
                }
            }

            /// <summary>
            /// The Contains check makes repeated cancels of the same item do nothing. on_end is
            /// normally the task's completion delegate, so calling it answers the remote caller.
            /// The lock only passes on when the head leaves; a waiting item leaving changes nothing
            /// for the others.
            /// </summary>
            private void onCancel(Item item)
            {
                lock (this)
                {
                    if (queue.Contains(item))
                    {
                        // This is checked before Remove, because afterwards queue.First already
                        // points at the next item.
                        bool isFirst = item == queue.First.Value;
                        queue.Remove(item);
                        try
                        {
                            item.on_end();
                        }
                        catch(Exception ex)
                        {
                            SLog.Write(ex.ToString());
                        }

                        if (isFirst)
                        {
                            if (queue.Count > 0)
                            {
                                var item_next = queue.First;
                                post(item_next.Value, MsgLocked);
                                locked(item_next.Value.app);
                            }
                            else
                            {
                                unlocked(item.app);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// return immediately
            /// </summary>
            public void requestLock(AppCommon from, Action on_end, ProgressAsyncInterface progress)
            {
                var item = new Item()
                {
                    app = from,
                    on_end = on_end,
                    progress = progress
                };

                progress.Threshold = -0.01f;
                Action on_cancel = null;
                // The listener removes itself before handling the cancel, so one cancel is
                // processed only once. The variable is declared as null first so the lambda can
                // refer to itself.
                on_cancel = () =>
                {
                    progress.RemCancelRequestListener(on_cancel);
                    onCancel(item);
                };
                progress.AddCancelRequestListener(on_cancel);

                addRequest(item);
            }
        }

        #endregion

        #region Request Overloads

        public ProgressAsyncInterface requestLock(string method, byte[] data, Action<ProgressAsyncInterface, int> on_busy, Action<ProgressAsyncInterface> on_lock, Action<ProgressAsyncInterface, int> on_request_free, Action<Result> on_end, Action<ProgressAsyncInterface, string> on_custom = null)
        {
            return requestLock(owner, method, data, on_busy, on_lock, on_request_free, on_end, on_custom);
        }

        /// <summary>
        /// Client side of a LockHost. It starts a task on the target's method, and a progress
        /// callback turns the host's messages into on_lock, on_busy, on_request_free or on_custom.
        /// The returned progress is the handle: cancelling it sends task_cancel, which frees the
        /// lock or leaves the queue on the host. on_end then receives the task's result.
        /// </summary>
        public ProgressAsyncInterface requestLock(AppCommon target, string method, byte[] data, Action<ProgressAsyncInterface, int> on_busy, Action<ProgressAsyncInterface> on_lock, Action<ProgressAsyncInterface, int> on_request_free, Action<Result> on_end, Action<ProgressAsyncInterface, string> on_custom = null)
        {
            ProgressAsync progress = null;
            progress = new ProgressAsync((prs) =>
            {
                int peer_id = 0;
                float value = prs.Get(out string message);

                if (string.Equals(LockHost.MsgLocked, message))
                {
                    on_lock(prs);
                }
                else if (message.StartsWith("busy "))
                {
                    // The peer id stays 0 if the text after the prefix does not parse; for
                    // example, "busy 5" leads to on_busy(prs, 5).
                    int.TryParse(message.Substring("busy ".Length), out peer_id);
                    on_busy(prs, peer_id);
                }
                else if (message.StartsWith("request_free "))
                {
                    int.TryParse(message.Substring("request_free ".Length), out peer_id);
                    on_request_free(prs, peer_id);
                }
                else if (on_custom != null)
                {
                    on_custom(prs, message);
                }
            }, false);

            // TaskEnded is set before on_end runs, once the task has been answered or failed on
            // disconnect.
            task(target, method, data, (_Result, _data) =>
            {
                progress.TaskEnded = true;
                on_end(_Result);
            }, progress);

            return progress;
        }

        public ProgressAsyncInterface requestLock(string method, byte[] data, Action<Result> on_lock)
        {
            return requestLock(owner, method, data, on_lock);
        }

        /// <summary>
        /// begin_lock is called only once: with Ok on the first "lock" message, or with the task's
        /// result if the task ends before the lock is granted. If begin_lock throws, the progress
        /// is cancelled, which makes the host release the lock or drop the queued request.
        /// </summary>
        public ProgressAsyncInterface requestLock(AppCommon target, string method, byte[] data, Action<Result> begin_lock)
        {
            ProgressAsync progress = null;
            Action<Result> do_lock = (Result res) =>
            {
                // The delegate clears itself on its first call, so later "lock" messages and the
                // task's ending both skip begin_lock.
                do_lock = null;
                try
                {
                    begin_lock(res);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                    if (progress != null)
                        progress.CancelRequest();
                }
            };
            progress = new ProgressAsync((prs) =>
            {
                if (do_lock != null)
                {
                    float value = prs.Get(out string message);

                    if (string.Equals(LockHost.MsgLocked, message))
                        do_lock(Result.Ok);
                }
            }, false);

            task(target, method, data, (_Result, _data) =>
            {
                if (do_lock != null)
                    do_lock(_Result);
            }, progress);

            return progress;
        }


        #endregion

        /// <summary>
        /// Entry point for incoming rpc messages; codes without a case are ignored. Handlers run on
        /// the calling thread, and only final answers are handed to the thread pool.
        /// </summary>
        public void OnInputMsgRPC(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            switch (msgRPC.code)
            {
                case MsgRPC.Code.action:
                    {
                        onAction(from, msg, msgRPC);
                        break;
                    }
                case MsgRPC.Code.request:
                    {
                        onRequest(from, msg, msgRPC);
                        break;
                    }
                case MsgRPC.Code.answer:
                    {
                        onAnswer(from, msg, msgRPC);
                        break;
                    }
                case MsgRPC.Code.task_request:
                    { 
                        onTaskRequest(from, msg, msgRPC, false);
                        break;
                    }
                case MsgRPC.Code.task_cancel:
                    {
                        onTaskCancel(from, msg, msgRPC);
                        break;
                    }
                case MsgRPC.Code.task_answer:
                    {
                        onTaskAnswer(from, msg, msgRPC);
                        break;
                    }
                case MsgRPC.Code.task_progress:
                    {
                        onTaskProgress(from, msg, msgRPC);
                        break;
                    }
                case MsgRPC.Code.task_request_pipe:
                    {
                        onTaskRequest(from, msg, msgRPC, true);
                        break;
                    }
                case MsgRPC.Code.task_data_pipe_from_host:
                    { 
                        onTaskPipeFromHost(from, msg, msgRPC, false);
                        break;
                    }
                case MsgRPC.Code.task_control_pipe_from_host:
                    {
                        onTaskPipeFromHost(from, msg, msgRPC, true);
                        break;
                    }
                case MsgRPC.Code.task_data_pipe_to_host:
                    {
                        onTaskPipeToHost(from, msg, msgRPC, false);
                        break;
                    }
                case MsgRPC.Code.task_control_pipe_to_host:
                    {
                        onTaskPipeToHost(from, msg, msgRPC, true);
                        break;
                    }
            }
        }

        /// <summary>
        /// For a peer that has gone away, pending calls aimed at it are failed and tasks it started
        /// here are cancelled.
        /// </summary>
        public void OnDisconnected(AppCommon app)
        {
            onRequestDisconnected( app);
            onTaskDisconnected( app);
        }

        /// <summary>
        /// First pass: caller-side tasks targeting app have their cancel listener detached and are
        /// completed with Disconnected. Unlike onRequestDisconnected, the response runs
        /// synchronously here. Second pass: callee-side tasks started by app are removed from
        /// taskMap and then cancelled. A LockHost item leaves its queue this way, and any later
        /// completion of the handler finds no map entry.
        /// </summary>
        private void onTaskDisconnected( AppCommon app)
        {
            List<int> removeRequestList = null;
            lock (this)
            {
                foreach (var req_item in taskRequestMap)
                {
                    if (req_item.Value.Target == app)
                    {
                        if (removeRequestList == null)
                            removeRequestList = new List<int>();
                        removeRequestList.Add(req_item.Key);
                    }
                }
            }
            if (removeRequestList != null)
            {
                foreach (var key in removeRequestList)
                {
                    try
                    {
                        ITaskRequest req = null;
                        lock (this)
                        {
                            // The indexer throws if onTaskAnswer removed the entry in the
                            // meantime; the catch logs it and continues with the next key.
                            req = taskRequestMap[key];
                            taskRequestMap.Remove(key);
                        }
                        if (req.progress_listener != null)
                            req.progress.RemCancelRequestListener(req.progress_listener);
                        req.OnResponse(Result.Disconnected, null);
                    }
                    catch(Exception ex) 
                    {
                        SLog.Write(ex.ToString());
                    }
                }
            }

            List<string> removeItemList = null;
            lock (this)
            {
                foreach (var item_pair in taskMap)
                {
                    if (item_pair.Value.initiator == app)
                    {
                        if (removeItemList == null)
                            removeItemList = new List<string>();
                        removeItemList.Add(item_pair.Key);
                    }
                }
            }
            if (removeItemList != null)
            {
                foreach (var key in removeItemList)
                {
                    try
                    {
                        Task task = null;
                        lock (this)
                        {
                            // The task is removed before being cancelled, so pipe, cancel and Put
                            // lookups for it fail from this point on.
                            task = taskMap[key];
                            taskMap.Remove(key);
                        }
                        task.progress.CancelRequest();
                    }
                    catch (Exception ex)
                    {
                        SLog.Write(ex.ToString());
                    }
                }
            }
        }
    }
}

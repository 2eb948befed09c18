/*
 * Carries remote calls between apps over the router in three forms: one-way actions,
 * request/answer calls, and long-running tasks with progress, cancellation and an optional two-way
 * pipe. An outgoing call takes an integer marker from a counter under lock(this). It is stored in
 * requestMap or taskRequestMap before its message is posted, so that the answer, which comes back
 * with the same marker, finds its waiter. OnInputMsgRPC sends each incoming message by code to a
 * handler. On the serving side, that handler finds the target method on owner by reflection and
 * posts results back to the sender's peer id. Running served tasks are kept in taskMap under a
 * "method:peer:marker" key, so that cancel and pipe messages from the initiator can reach them.
 * LockHost builds a first-come queue lock on top of task progress texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ralveto;

namespace DorviLin
{
    // RPC idea
    // request  - name, [data] - result:int < 0 ? result , [data]:'означает что метода нет
    // answer   - result:int, [data]
    // task
    // action   - для broadcast-сообщений
    public partial class RPC
    {
        /// <summary>
        /// owner is both the object whose runtime type is searched by reflection for handler
        /// methods and the channel through which every outgoing message is posted.
        /// </summary>
        protected AppCommon owner;

        public RPC(AppCommon owner)
        {
            this.owner = owner;
        }


        /// <summary>
        /// Each request reads the current value and then increments it, so markers run 0, 1, 2 and
        /// so on. The counter is shared by request and requestAsync. Tasks use the separate
        /// taskRequestMarker, so a request and a task can carry the same number; their message
        /// codes keep them apart.
        /// </summary>
        int requestMarker = 0; // только в lock(this) !
        /// <summary>
        /// Holds pending outgoing requests by marker. An entry leaves the map exactly once, either
        /// in onAnswer or in onRequestDisconnected, and whichever removes it delivers the result.
        /// </summary>
        readonly Dictionary<int, IRequest> requestMap = new Dictionary<int, IRequest>();

        int taskRequestMarker = 0; // только в lock(this) !
        /// <summary>
        /// Holds outgoing tasks by marker. Unlike requestMap, entries stay here through progress
        /// and pipe traffic and are removed only by a task_answer or a disconnection, so a pipe
        /// client can send only while its entry exists.
        /// </summary>
        readonly Dictionary<int, ITaskRequest> taskRequestMap = new Dictionary<int, ITaskRequest>();

        /// <summary>
        /// Tasks this app is serving for other apps, keyed by taskKey. Task here is the nested
        /// private class, not System.Threading.Tasks.Task, which is why thread-pool calls in this
        /// class spell out the full name.
        /// </summary>
        readonly Dictionary<string, Task> taskMap = new Dictionary<string, Task>();


        //  ============================================== действия - посылаются множеству получателей.  
        public void action(string method, byte[] data, AppCommon to_app = null, bool include_server_mirror = false)
        {
            // The message carries no marker and is not stored anywhere, so no answer is expected
            // and none is matched.
            var msgRPC = new MsgRPC
            {
                code = MsgRPC.Code.action,
                method = method,
                data = data,
            };
            // to_app and include_server_mirror are handed unchanged to owner.Post, which decides
            // the recipients.
            owner.Post(
                MsgRPC.SerializeToBytes(msgRPC),
                (int)Router.Address.Type.RPC,
                to_app,
                include_server_mirror
            );
        }
        public void actionBroadcast(string method, byte[] data) // как выше, но рассылается всем.
        {
            var msgRPC = new MsgRPC
            {
                code = MsgRPC.Code.action,
                method = method,
                data = data,
            };
            // The same action message as above, sent through PostBroadcast instead of to a chosen
            // app.
            owner.PostBroadcast(MsgRPC.SerializeToBytes(msgRPC), (int)Router.Address.Type.RPC);
        }
        void onAction(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            // The handler must be a public method on owner's runtime type with exactly the
            // parameters (AppCommon, byte[]). No reply is ever sent, whether or not the method is
            // found.
            var metod_info = owner.GetType().GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]) });
            if (metod_info != null)
            {
                // Exceptions thrown by the handler are not caught here. They reach the caller of
                // OnInputMsgRPC wrapped in a TargetInvocationException.
                metod_info.Invoke(owner, new object[] { from, msgRPC.data });
            }
            else
                SLog.Write("rpc.onAction: method '{0}' not found", msgRPC.method);
        }

        //  ============================================== c-s запросы.
        public void request(string method, byte[] data, Action<Result, byte[]> answer) // обычный запрос.
        {
            // Uses owner itself as the target app.
            request(owner, method, data, answer);
        }

        /// <summary>
        /// All three links must be up. Otherwise answer runs at once, on the calling thread and
        /// before return, with Disconnected. When the call is sent, answer runs later on a
        /// thread-pool thread from onAnswer or onRequestDisconnected.
        /// </summary>
        public void request(AppCommon target, string method, byte[] data, Action<Result, byte[]> answer) // обычный запрос.
        {
            // проверим соединения
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                answer(Result.Disconnected, null);

                return;
            }
            // определим маркер
            var marker = 0;
            lock (this)
            {
                // The marker is taken in its own lock. The map insert happens in a separate lock
                // below, so only the counter read and increment are atomic together.
                marker = requestMarker++;
            }

            // отправка.  // сначала добавляем, иначе при быстром ответе будем удалять то, что еще не добавили
            var msgRPC = new MsgRPC { code = MsgRPC.Code.request, marker = marker, method = method, data = data };
            // PeerID is cast to byte for dest_peer_id, so only its low 8 bits travel in the
            // message.
            var msgOut = new Router.Msg { type = (byte)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(msgRPC), dest_peer_id = (byte)target.PeerID };
            // The callback is wrapped in RequestWithAnswer so that awaiters and callbacks share
            // the IRequest shape in requestMap.
            IRequest req = new RequestWithAnswer(target, answer);
            lock (this)
            {
                // Dictionary.Add throws if the marker is already present. Because the counter only
                // increases, that can happen only after it wraps around while an old request with
                // the same number is still pending.
                requestMap.Add(msgRPC.marker, req);
            }
            owner.Post(msgOut);

        }
        /// <summary>
        /// The awaitable form of request: await the returned object to get an RpcResponse instead
        /// of passing a callback.
        /// </summary>
        public RpcResponseAwaiter requestAsync(string method, byte[] dataToSend)
        {
            return requestAsync(owner, method, dataToSend);
        }
        public RpcResponseAwaiter requestAsync(AppCommon target, string method, byte[] dataToSend)
        {
            // проверим соединения
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                // Returns an already completed awaiter, so await continues at once and GetResult
                // gives Disconnected with null data.
                return new RpcResponseAwaiter(Result.Disconnected, null);
            }
            // определим маркер
            var marker = 0;
            lock (this)
            {
                marker = requestMarker++;
            }
            // отправка.  // сначала добавляем, иначе при быстром ответе будем удалять то, что еще не добавили
            var msgRPC = new MsgRPC { code = MsgRPC.Code.request, marker = marker, method = method, data = dataToSend };
            var msgOut = new Router.Msg { type = (byte)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(msgRPC), dest_peer_id = (byte)target.PeerID };
            // Constructed on the calling thread, so it captures that thread's
            // SynchronizationContext; the continuation of an await is later posted back to it.
            var req = new RpcResponseAwaiter(target);
            lock (this)
            {
                requestMap.Add(msgRPC.marker, req);
            }
            owner.Post(msgOut);

            return req;
        }


        /// <summary>
        /// Acts as both awaitable and awaiter: GetAwaiter returns this, and IsCompleted,
        /// OnCompleted and GetResult are the members await uses. It also implements IRequest, so
        /// onAnswer completes it exactly like a callback request.
        /// </summary>
        public class RpcResponseAwaiter : System.Runtime.CompilerServices.INotifyCompletion, IRequest
        {
            /// <summary>
            /// Holds at most one waiting continuation. It is swapped atomically so that it runs no
            /// more than once.
            /// </summary>
            protected Action Continuation;
            /// <summary>
            /// Null until completion; GetResult called before completion returns null.
            /// </summary>
            protected RpcResponse response;

            /// <summary>The SynchronizationContext that was current at the time the suspension occurred.</summary>
            protected readonly SynchronizationContext syncContext = SynchronizationContext.Current;

            public AppCommon Target { get; protected set; }
            public bool IsCompleted { get; protected set; }

            internal RpcResponseAwaiter(AppCommon target)
            {
                Target = target;
            }
            /// <summary>
            /// Builds an already finished awaiter for results known locally, such as Disconnected
            /// when a connection check fails.
            /// </summary>
            internal RpcResponseAwaiter(Result status, byte[] data = null)
            {
                response = new RpcResponse() { status = status, data = data };
                IsCompleted = true;
            }
            // продолжаем выполнение. Освобождаем ожидание результата и запуск ранее созданной задачи.
            protected void Continue() // Release an objects waiting on this task
            {
                // Exchange takes the continuation and leaves null behind. If OnResponse and
                // OnCompleted both reach Continue, only the first one finds a continuation to run.
                Action c = Interlocked.Exchange(ref Continuation, null);

                if (c != null)
                {
                    if (syncContext != null)
                    {
                        // With a captured context, such as a UI context, the continuation is
                        // queued to it. Otherwise it runs inline on the thread that delivered the
                        // response, which is a thread-pool thread when called from onAnswer.
                        syncContext.Post(state => ((Action)state)(), c);
                    }
                    else
                    {
                        c();
                    }
                }
            }
            // получили результат - продолжаем выполнение - освобождается задача Await
            // response - результат b data - возвращаемые данные
            public void OnResponse(Result result, byte[] data)
            {
                // response is set before IsCompleted, and both are set before Continue, so a
                // continuation that runs will read a filled result.
                response = new RpcResponse() { status = result, data = data };
                IsCompleted = true;
                Continue();
            }
            // ожидает окончания выполнения запроса
            public void OnCompleted(Action continuation)
            {
                // The continuation is stored before IsCompleted is checked again. If the response
                // arrived between await's first IsCompleted check and this call, Continue runs it
                // here, and the Exchange in Continue keeps OnResponse from running it a second
                // time.
                Interlocked.Exchange(ref Continuation, continuation);
                if (IsCompleted)
                    Continue();
            }
            // результат запроса
            public RpcResponse GetResult()
            {
                // Never throws. Failures come back as a negative status, and data is null for
                // every locally produced result.
                return response;
            }
            // дополняет слот ожидания - один запрос
            public RpcResponseAwaiter GetAwaiter()
            {
                return this;
            }
        }
        // ответ на запрос(await).
        public class RpcResponse
        {
            /// <summary>
            /// Carries the remote result cast from the int in MsgRPC.result; a value outside the
            /// enum stays as that raw number.
            /// </summary>
            public Result status;
            public byte[] data;
        }


        /// <summary>
        /// Zero means success and every error is negative. Ok, OK, ok, ResultOk and SUCCESS are all
        /// the same value 0, so comparing against any of them is equivalent.
        /// </summary>
        public enum Result
        {
            Ok = 0,
            OK = Ok,
            ok = Ok,
            ResultOk = Ok,
            SUCCESS = Ok,
            /// <summary>
            /// Disconnected is made locally when a connection check fails or the peer drops.
            /// NotFound is sent when the serving app has no method with the needed signature,
            /// Dublicate when taskMap already holds the task key, and Exception when the handler
            /// throws.
            /// </summary>
            Disconnected = -1,
            NotFound = -2,
            Dublicate = -3,
            Exception = -4,
            // 009: no answer in time; a project update that failed; a step handed elsewhere
            TimeOut = -5,
            File_BadName = -6,
            FuncNotSupported = -7,
        }
        /// <summary>
        /// The common shape of a pending call. Target is what the disconnect scans compare with the
        /// lost app.
        /// </summary>
        private interface IRequest
        {
            AppCommon Target { get; }
            void OnResponse(Result status, byte[] data);
        }
        /// <summary>
        /// Adapts a plain callback to IRequest. The callback runs on whichever thread delivers the
        /// response.
        /// </summary>
        private class RequestWithAnswer : IRequest
        {
            public AppCommon Target { get; private set; }

            internal RequestWithAnswer(AppCommon target, Action<Result, byte[]> answer)
            {
                Target = target;
                _Answer = answer;
            }

            public void OnResponse(Result status, byte[] data)
            {
                _Answer(status, data);
            }

            private readonly Action<Result, byte[]> _Answer;
        }
        /// <summary>
        /// Serving side of a request. The handler receives a callback; each call of that callback
        /// posts an Ok answer with the given data and the original marker to the sender's peer id.
        /// The handler may call it later, from any thread.
        /// </summary>
        void onRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {   // определяем метод             
            System.Reflection.MethodInfo metod_info = null;
            try
            {
                // Any exception during lookup, for example a null method name, is logged and
                // treated as a missing method.
                metod_info = owner.GetType().GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>) });
            }
            catch (Exception ex) { SLog.Write(ex.ToString()); }
            if (metod_info == null) // метод аппликации не найден
            {
                // The NotFound answer carries the requester's marker, so onAnswer on the requester
                // removes its entry and reports NotFound.
                var _msgRPC = new MsgRPC { code = MsgRPC.Code.answer, marker = msgRPC.marker, result = (int)Result.NotFound, };
                owner.Post(new Router.Msg { type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(_msgRPC), dest_peer_id = msg.src_peer_id });
                SLog.Write("rpc.onRequest: method '{0}' not found", msgRPC.method);
                return;
            }
            // аннотация: methos(AppCommon from, byte[] data, Action<byte[]> answer) Action<byte[]> отправка ответа, byte[] 
            try
            {
                // If the handler never calls the callback, the requester's entry stays in
                // requestMap until a disconnection; this class has no timeout for it.
                metod_info.Invoke(owner, new object[] { from, msgRPC.data,new Action<byte[]>(data=> {
                    var _msgRPC = new MsgRPC { code = MsgRPC.Code.answer, marker = msgRPC.marker, data = data, result = (int)Result.Ok,  };
                    owner.Post(new Router.Msg {type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(_msgRPC), dest_peer_id = msg.src_peer_id });
                }) });
            }
            catch (Exception ex){
                 // Exceptions thrown synchronously by the handler become an Exception answer. If
                 // the handler had already answered, the second answer finds no marker on the
                 // requester and is dropped.
                 SLog.Write(ex.ToString());
                var _msgRPC = new MsgRPC { code = MsgRPC.Code.answer, marker = msgRPC.marker, result = (int)Result.Exception, };
                owner.Post(new Router.Msg { type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(_msgRPC), dest_peer_id = msg.src_peer_id });
            }
        }
        /// <summary>
        /// Client side of a request. The entry is looked up and removed in one lock, so duplicate
        /// or late answers for the same marker are ignored.
        /// </summary>
        void onAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {   // вернули ответ на request-запрос   
            IRequest req = null;
            lock (this)
            {
                if (!requestMap.TryGetValue(msgRPC.marker, out req))
                    return;
                requestMap.Remove(msgRPC.marker);
            }


            // The result is delivered on a thread-pool thread, so callback code and awaiters
            // without a context never run on the thread that feeds OnInputMsgRPC.
            System.Threading.Tasks.Task.Run(() => // данные могут идти долго, поэтому обрабатываем в фоновом потоке
            {
                req.OnResponse((Result)msgRPC.result, msgRPC.data);
            });
        }
        /// <summary>
        /// Markers are collected first and removed afterwards, because removing from a Dictionary
        /// while enumerating it would throw.
        /// </summary>
        void onRequestDisconnected(AppCommon app)
        {
            List<int> markers = null;
            lock (this)
            {
                foreach (var it in requestMap)
                {
                    if (it.Value.Target == app)
                    {
                        if (markers == null)
                            markers = new List<int>();
                        markers.Add(it.Key);
                    }
                }
            }
            if (markers != null)
            {
                foreach (var marker in markers)
                {
                    try
                    {
                        IRequest req = null;
                        lock (this)
                        {
                            // If an answer removed this marker between the two locks, the indexer
                            // throws KeyNotFoundException. It is logged, and that request has
                            // already received its real answer.
                            req = requestMap[marker];
                            requestMap.Remove(marker);
                        }

                        System.Threading.Tasks.Task.Run(() =>
                        {
                            // Disconnected is delivered on the thread pool, just like a normal
                            // answer.
                            req.OnResponse(Result.Disconnected, null);
                        });
                    }
                    catch (Exception ex)
                    {
                        SLog.Write(ex.ToString());
                    }
                }
            }
        }

        //   таск - добавляет слежение за прогрессом
        public void task(string method, byte[] data, Action<Result, byte[]> answer, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
        {
            // Uses owner itself as the target app.
            task(owner, method, data, answer, progress, pipeClient);
        }

        /// <summary>
        /// Like request, but the call stays registered until its task_answer, which lets progress
        /// updates, cancellation and pipe data flow in the meantime. answer is called once with the
        /// final status and data.
        /// </summary>
        public void task(AppCommon target, string method, byte[] data, Action<Result, byte[]> answer, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
        {
            // проверим соединения
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                // Returns before any cancel listener is attached or the pipe client is bound.
                // After a Disconnected result, pipeClient.Put therefore returns false.
                answer(Result.Disconnected, null);
                return;
            }
            // определим маркер
            var marker = 0;
            lock (this)
            {
                marker = taskRequestMarker++;
            }

            // отправка.  // сначала добавляем, иначе при быстром ответе будем удалять то, что еще не добавили
            var taskRequest = new TaskRequest
            {
                Target = target,
                answer = answer,
                progress = progress,
                pipeClient = pipeClient,
                method = method,
            };
            if (progress != null)
            {
                // When the progress object raises a cancel request, this sends task_cancel to the
                // target with the same marker and method. The method must be included because the
                // serving side rebuilds the task key from it.
                taskRequest.progress_listener = delegate
                {
                    var msgRPC = new MsgRPC { marker = marker, method = method, code = MsgRPC.Code.task_cancel };
                    var msgOut = new Router.Msg { type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(msgRPC), dest_peer_id = (byte)target.PeerID };
                    owner.Post(msgOut);
                };
                progress.AddCancelRequestListener(taskRequest.progress_listener);
            }
            if (pipeClient != null)
            {
                // Binding rpc and marker lets pipeClient.Put find this task in taskRequestMap. It
                // starts working only from this point.
                pipeClient.rpc = this;
                pipeClient.marker = marker;
            }

            lock (this)
            {
                // Registered before posting, so progress, pipe and answer messages that come back
                // quickly find the entry.
                taskRequestMap.Add(marker, taskRequest);
            }

            var msgRPC2 = new MsgRPC
            {
                code = pipeClient == null ? MsgRPC.Code.task_request : MsgRPC.Code.task_request_pipe,
                marker = marker,
                method = method,
                data = data
            };
            var msgOut2 = new Router.Msg { type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(msgRPC2), dest_peer_id = (byte)target.PeerID };
            owner.Post(msgOut2);
        }


        /// <summary>
        /// Uses owner itself as the target app.
        /// </summary>
        public TaskResponseAwaiter taskAsync(string method, byte[] data, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
        {
            return taskAsync(owner, method, data, progress, pipeClient);
        }

        /// <summary>
        /// The awaitable form of task. The same message flow as task, but the final result
        /// completes the returned TaskResponseAwaiter instead of calling a callback.
        /// </summary>
        public TaskResponseAwaiter taskAsync(AppCommon target, string method, byte[] data, ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
        {
            // проверим соединения
            if (!owner.AppMaster.IsConnected || !owner.IsConnected || !target.IsConnected)
            {
                // An already completed awaiter with Disconnected. The progress and pipe client are
                // left untouched.
                return new TaskResponseAwaiter(Result.Disconnected, null);
            }
            // определим маркер
            var marker = 0;
            lock (this)
            {
                marker = taskRequestMarker++;
            }

            // отправка.  // сначала добавляем, иначе при быстром ответе будем удалять то, что еще не добавили
            var taskRequest = new TaskResponseAwaiter(target)
            {
                progress = progress,
                pipeClient = pipeClient,
                method = method,
            };
            if (progress != null)
            {
                taskRequest.progress_listener = delegate
                {
                    var msgRPC = new MsgRPC { marker = marker, method = method, code = MsgRPC.Code.task_cancel };
                    var msgOut = new Router.Msg { type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(msgRPC), dest_peer_id = (byte)target.PeerID };
                    owner.Post(msgOut);
                };
                progress.AddCancelRequestListener(taskRequest.progress_listener);
            }
            if (pipeClient != null)
            {
                pipeClient.rpc = this;
                pipeClient.marker = marker;
            }

            lock (this)
            {
                taskRequestMap.Add(marker, taskRequest);
            }

            var msgRPC2 = new MsgRPC
            {
                code = pipeClient == null ? MsgRPC.Code.task_request : MsgRPC.Code.task_request_pipe,
                marker = marker,
                method = method,
                data = data
            };
            var msgOut2 = new Router.Msg { type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(msgRPC2), dest_peer_id = (byte)target.PeerID };
            owner.Post(msgOut2);
            return taskRequest;
        }

        // одновременная поддержка ожидания и коллбеков.
        public class TaskResponseAwaiter : RpcResponseAwaiter, ITaskRequest
        {
            /// <summary>
            /// These properties give the awaiter the full ITaskRequest shape, so the progress, pipe
            /// and disconnect handlers treat it the same as a callback TaskRequest.
            /// </summary>
            public Action progress_listener { get; set; }
            public ProgressAsyncInterface progress { get; set; }
            public TaskPipeClient pipeClient { get; set; }
            public string method { get; set; }

            internal TaskResponseAwaiter(AppCommon target) : base(target)
            {
            }

            internal TaskResponseAwaiter(Result status, byte[] data = null) : base(status, data)
            {
            }
        }

        /// <summary>
        /// Client side of a task result. The entry is removed under lock, so only the first answer
        /// for a marker is delivered.
        /// </summary>
        void onTaskAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {   // вернули ответ на таск-запрос
            //find TaskRequest by marker in TaskMap
            ITaskRequest req = null;
            lock (this)
            {
                if (!taskRequestMap.TryGetValue(msgRPC.marker, out req))
                    return;
                taskRequestMap.Remove(msgRPC.marker);
            }
            // progress_listener is set only when progress was non-null, so progress is safe to use
            // here. Removing the listener stops a later cancel on a finished task from sending
            // task_cancel.
            if (req.progress_listener != null)
                req.progress.RemCancelRequestListener(req.progress_listener);
            System.Threading.Tasks.Task.Run(() => // данные могут идти долго, поэтому обрабатываем в фоновом потоке
                req.OnResponse((Result)msgRPC.result, msgRPC.data)
            );
        }
        void onTaskProgress(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            // Progress handling runs on the receiving thread, unlike answers, and leaves the entry
            // in the map.
            ITaskRequest req = null;
            lock (this)
            {
                if (!taskRequestMap.TryGetValue(msgRPC.marker, out req))
                    return;
            }
            if (req.progress != null)
            {
                // Applies the remote operation name and complete/total counts first, then the
                // progress value and text, mirroring what the serving side packed.
                var msgProgress = MsgProgress.Deserialize(msgRPC.data);
                req.progress.setOperation(msgProgress.operation, msgProgress.complete, msgProgress.total);
                req.progress.set(msgProgress.progress, msgProgress.info);
            }
        }
        /// <summary>
        /// Client end of the pipe. The task is found by marker alone. Data is silently dropped if
        /// the task already finished or was started without a pipe client.
        /// </summary>
        void onTaskPipeFromHost(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool control)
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
            {
                // OnGetControl and OnGet run on the receiving thread and may be left unset.
                req.pipeClient.OnGetControl?.Invoke(msgRPC.data);
            }
            else
            {
                req.pipeClient.OnGet?.Invoke(msgRPC.data);
            }
        }
        /// <summary>
        /// Example: method "copy", sender peer 3 and marker 7 give "copy:3:7". The sender's peer id
        /// keeps two clients with the same marker apart. The method name means cancel and pipe
        /// messages must carry the same name as the original request.
        /// </summary>
        string taskKey(Router.Msg msg, MsgRPC msgRPC)
        {
            return msgRPC.method + ":" + msg.src_peer_id.ToString() + ":" + msgRPC.marker.ToString();
        }

        /// <summary>
        /// Called after an answer is sent or the handler throws. A key that is already gone, for
        /// example after a disconnect, is simply ignored.
        /// </summary>
        void taskRemoveFromMap(Router.Msg msg, MsgRPC msgRPC)
        {
            var key = taskKey(msg, msgRPC);
            lock (this)
            {
                if (taskMap.TryGetValue(key, out var task))
                {
                    taskMap.Remove(key);
                }
            }
        }

        /// <summary>
        /// Serving side of a task. It finds a handler with four parameters, or five for the pipe
        /// form. It then builds a Task whose progress forwards every update to the requester,
        /// registers it in taskMap, and invokes the handler. The handler answers later through the
        /// callback it receives.
        /// </summary>
        void onTaskRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool asPipe)
        {   // определяем метод task
            System.Reflection.MethodInfo metod_info = null;
            try
            {
                if (asPipe)
                {
                    // The pipe form adds a TaskPipeHost as the last parameter, through which the
                    // handler exchanges data with the client while it runs.
                    metod_info = owner.GetType().GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>), typeof(ProgressAsyncInterface), typeof(TaskPipeHost) });
                }
                else
                {
                    metod_info = owner.GetType().GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>), typeof(ProgressAsyncInterface) });
                }
            }
            catch (Exception ex) { SLog.Write(ex.ToString()); }
            if (metod_info == null) // метод аппликации не найден
            {
                // Answered with task_answer, not answer, so the client's onTaskAnswer removes its
                // pending task and reports NotFound.
                var _msgRPC = new MsgRPC { code = MsgRPC.Code.task_answer, marker = msgRPC.marker, result = (int)Result.NotFound, };
                owner.Post(new Router.Msg { type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(_msgRPC), dest_peer_id = msg.src_peer_id });
                SLog.Write("rpc.onTask: method '{0}' not found", msgRPC.method);
                return;
            }
            // аннотация: method(AppCommon initiator, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress, TaskPipeHost pipeHost)
            // Action<byte[]> отправка ответа, byte[] данные
            // progress  - в RPC
            TaskPipeHost pipeHost = null;
            if (asPipe)
            {
                // task_key ties the pipe host to this task's taskMap entry. Its Put returns false
                // once the entry is removed.
                pipeHost = new TaskPipeHost
                {
                    rpc = this,
                    task_key = taskKey(msg, msgRPC)
                };
            }
            var task = new Task
            {
                initiator = from,

                progress = new ProgressAsync(
                    pr =>
                    {
                        // Every progress update on the serving side sends one task_progress
                        // message with the requester's marker. It carries the progress value and
                        // text from Get and the operation with its complete and total counts from
                        // GetOperation. The client's onTaskProgress applies them in the same
                        // order.
                        var _msgRPC = new MsgRPC { code = MsgRPC.Code.task_progress, marker = msgRPC.marker };
                        var progress = pr.Get(out string text);
                        long complete = 0, total = 0;
                        var msgProgress = new MsgProgress
                        {
                            progress = progress, info = text,
                            operation = pr.GetOperation(out complete, out total),
                            complete = complete, total = total
                        };
                        _msgRPC.data = MsgProgress.SerializeToBytes(msgProgress);
                        owner.Post(new Router.Msg { type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(_msgRPC), dest_peer_id = msg.src_peer_id });
                    }
                ),
                pipeHost = pipeHost,
                marker = msgRPC.marker,
                src_peer_id = msg.src_peer_id
            };
            try
            {
                // Add throws ArgumentException if the key exists. For example, a second "copy:3:7"
                // arriving while the first is still running gets Dublicate and is never invoked,
                // and the first task keeps its entry.
                lock (this)
                    taskMap.Add(taskKey(msg, msgRPC), task);
            }
            catch (Exception ex)
            { // индекс добавлен, не выполняем
                SLog.Write(ex.ToString());
                var _msgRPC = new MsgRPC { code = MsgRPC.Code.task_answer, result = (int)Result.Dublicate, marker = msgRPC.marker };
                owner.Post(new Router.Msg { type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(_msgRPC), dest_peer_id = msg.src_peer_id });
                return;
            }
            try
            {
                if (asPipe)
                {
                    // The answer callback sends Ok with the data and then removes the task from
                    // taskMap. From that point, cancel and pipe messages for this key are ignored
                    // and pipeHost.Put returns false.
                    metod_info.Invoke(owner,
                        new object[]
                        {
                            from, msgRPC.data,
                            new Action<byte[]>(data =>
                            {
                                var _msgRPC = new MsgRPC
                                {
                                    code = MsgRPC.Code.task_answer,
                                    marker = msgRPC.marker, data = data, result = (int) Result.Ok
                                };
                                owner.Post(new Router.Msg
                                {
                                    type = (int) Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(_msgRPC),
                                    dest_peer_id = msg.src_peer_id
                                });
                                taskRemoveFromMap(msg, msgRPC);
                            }),
                            task.progress,
                            pipeHost
                        });
                }
                else
                {
                    metod_info.Invoke(owner, new object[]
                    {
                        from, msgRPC.data,
                        new Action<byte[]>(data =>
                        {
                            var _msgRPC = new MsgRPC { code = MsgRPC.Code.task_answer, marker = msgRPC.marker, data = data, result = (int) Result.Ok };
                            owner.Post(new Router.Msg { type = (int) Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(_msgRPC), dest_peer_id = msg.src_peer_id });
                            taskRemoveFromMap(msg, msgRPC);
                        }),
                        task.progress
                    });
                }
            }
            catch (Exception ex)
            {
                // A synchronous throw from the handler removes the task and sends Exception. If
                // the handler had already answered, the client ignores this second task_answer
                // because its marker is gone.
                SLog.Write(ex.ToString());

                taskRemoveFromMap(msg, msgRPC);

                var _msgRPC = new MsgRPC { code = MsgRPC.Code.task_answer, marker = msgRPC.marker, result = (int)Result.Exception, };
                owner.Post(new Router.Msg { type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(_msgRPC), dest_peer_id = msg.src_peer_id });
            }
        }
        /// <summary>
        /// Only raises a cancel request on the task's progress. The handler decides how to stop and
        /// still answers through its callback, and the entry stays in taskMap until then. The key
        /// includes the sender's peer id, so only the initiator can cancel its own task.
        /// </summary>
        void onTaskCancel(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            // находим задачу
            var key = taskKey(msg, msgRPC);
            lock (this)
            {
                if (taskMap.TryGetValue(key, out var task))
                {
                        // CancelRequest runs while the RPC lock is held, so cancel listeners such
                        // as LockHost's take their own locks inside it. They must not wait on
                        // another thread that needs this RPC lock.
                        task.progress.CancelRequest();
                }
            }

        }
        // данные из handlera host-у - то что пришло от host наверх
        void onTaskPipeToHost(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool control)
        {
            // определяем задачу  // в отличие от onTaskPipeFromHost - не по imarker, а по item_key - параклеьная инфа от нужного получателя (initiatora)
            var task_key = taskKey(msg, msgRPC);
            // Serving side of pipe traffic from the client. The key is built from the sender's
            // peer id, so only the initiator reaches its task.
            Task task = null;
            lock (this)
            {
                if (!taskMap.TryGetValue(task_key, out task))
                {
                    return;
                }
            }
            // Messages for a task started without the pipe form are dropped.
            if (task.pipeHost == null)
                return;
            if (control)
            {
                task.pipeHost.OnGetControl?.Invoke(msgRPC.data);
            }
            else
            {
                task.pipeHost.OnGet?.Invoke(msgRPC.data);
            }
        }
        /// <summary>
        /// Handles both directions for a lost app. Outgoing tasks that targeted it finish with
        /// Disconnected, and tasks it started here are removed and asked to cancel.
        /// </summary>
        void onTaskDisconnected(AppCommon app)
        {
            // task & request
            // request
            List<int> requestMarkers = null;
            lock (this)
            {
                foreach (var it in taskRequestMap)
                {
                    if (it.Value.Target == app)
                    {
                        if (requestMarkers == null)
                            requestMarkers = new List<int>();
                        requestMarkers.Add(it.Key);
                    }
                }
            }
            if (requestMarkers != null)
            {
                foreach (var marker in requestMarkers)
                {
                    try
                    {
                        ITaskRequest req = null;
                        lock (this)
                        {
                            // If a task_answer removed this marker between the two locks, the
                            // indexer throws. That is logged, and the task already received its
                            // real answer.
                            req = taskRequestMap[marker];
                            taskRequestMap.Remove(marker);
                        }
                        // The cancel listener is detached first, so cancelling the progress later
                        // does not post task_cancel to an app that is gone.
                        if (req.progress_listener != null)
                            req.progress.RemCancelRequestListener(req.progress_listener);
                        // Unlike requests, this OnResponse runs synchronously on the thread that
                        // reported the disconnection, not on the thread pool.
                        req.OnResponse(Result.Disconnected, null);
                    }
                    catch (Exception ex)
                    {
                        SLog.Write(ex.ToString());
                    }
                }
            }

            // task
            List<string> taskKeys = null;
            lock (this)
            {
                foreach (var it in taskMap)
                {
                    if (it.Value.initiator == app)
                    {
                        if (taskKeys == null)
                            taskKeys = new List<string>();
                        taskKeys.Add(it.Key);
                    }
                }
            }
            if (taskKeys != null)
            {
                foreach (var key in taskKeys)
                {
                    try
                    {
                        Task task = null;
                        lock (this)
                        {
                            task = taskMap[key];
                            // The entry is removed before cancelling. A later answer from the
                            // handler is still posted, but taskRemoveFromMap finds nothing and
                            // pipeHost.Put returns false.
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

        /// <summary>
        /// Uses owner itself as the target app.
        /// </summary>
        public ProgressAsyncInterface requestLock(string method, byte[] data, Action<Result> on_lock) // без прогресса
        {
            return requestLock(owner, method, data, on_lock);
        }
        /// <summary>
        /// Starts a task on the target and calls begin_lock exactly once. It passes Ok when the
        /// server's progress reports MsgLocked, or the task's final result if the task ends before
        /// the lock is granted. Cancelling the returned progress sends task_cancel, which lets the
        /// serving side release the lock.
        /// </summary>
        public ProgressAsyncInterface requestLock(AppCommon target, string method, byte[] data, Action<Result> begin_lock) // без прогресса
        {
            ProgressAsync progress = null;
            Action<Result> do_lock = null;
            do_lock = (Result res) =>
            {
                // Clearing the delegate makes every later trigger, from progress or from the
                // task's end, see null and do nothing.
                do_lock = null; // только один раз !
                try
                {
                    begin_lock.Invoke(res);
                }
                catch (Exception ex)
                { // retain from exception - cancel task
                    SLog.Write(ex.ToString());
                    // If the caller's handler throws, the task is cancelled so that the lock is
                    // not left held for a caller that failed.
                    progress?.CancelRequest();
                }
            };

            // The false is passed through to ProgressAsyncBase as isMainThreadUpdate.
            progress = new ProgressAsync(prs =>
            {
                if (do_lock != null)
                {
                    // Only the MsgLocked text matters here; busy and request_free notices are
                    // ignored in this simple form.
                    prs.Get(out var msg);
                    if (string.Equals(LockHost.MsgLocked, msg))
                    {
                        do_lock(Result.Ok);
                    }
                }
            }, false);
            // The task's final result reaches begin_lock only if the lock was never granted; after
            // granting, do_lock is null and the result is dropped.
            task(target, method, data, (Result res, byte[] res_data) =>
            {
                if (do_lock != null)
                {
                    do_lock(res);
                }
            }, progress);
            return progress;
        }
        public ProgressAsyncInterface requestLock(string method, byte[] data, 
            Action<ProgressAsyncInterface, int> on_busy, Action<ProgressAsyncInterface> on_lock,
            Action<ProgressAsyncInterface, int> on_request_free, Action<Result> on_end,
            Action<ProgressAsyncInterface, string> on_custom = null) // с задачей над запросом
        {
            return requestLock(owner, method, data, on_busy, on_lock, on_request_free, on_end, on_custom);
        }
        /// <summary>
        /// Dispatches each progress text from the server. "lock" calls on_lock. "busy N" calls
        /// on_busy with N as the peer id of the current holder, so "busy 4" gives 4. "request_free
        /// N" calls on_request_free with the waiting peer's id. Any other text goes to on_custom.
        /// The end of the task calls on_end.
        /// </summary>
        public ProgressAsyncInterface requestLock(AppCommon target, string method, byte[] data,
            Action<ProgressAsyncInterface, int> on_busy, Action<ProgressAsyncInterface> on_lock,
            Action<ProgressAsyncInterface, int> on_request_free, Action<Result> on_end,
            Action<ProgressAsyncInterface, string> on_custom = null  // action one entry get params
            ) // с задачей над запросом
        {
            var progress = new ProgressAsync(prs =>
            {
                var req_who = 0;
                prs.Get(out var msg);
                if (string.Equals(LockHost.MsgLocked, msg))
                {
                    on_lock(prs);
                }
                else if (msg.StartsWith("busy "))
                {
                    // If the text after the prefix is not a number, TryParse leaves 0 and the
                    // callback still runs with 0.
                    int.TryParse(msg.Substring("busy ".Length), out req_who);
                    on_busy(prs, req_who);
                }
                else if (msg.StartsWith("request_free "))
                {
                    int.TryParse(msg.Substring("request_free ".Length), out req_who);
                    on_request_free(prs, req_who);
                }
                else
                {
                    on_custom?.Invoke(prs, msg);
                }
            }, false);

            task(target, method, data, (Result res, byte[] res_data) =>
            {
                // TaskEnded is set before on_end, so code in on_end already sees the task as
                // finished.
                progress.TaskEnded = true;
                on_end(res);
            }, progress);
            return progress;
        }
        /// <summary>
        /// Runs each handler on the caller's thread. Only answer delivery moves to the thread pool.
        /// Codes not listed are ignored.
        /// </summary>
        public void OnInputMsgRPC(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
        {
            switch (msgRPC.code)
            {
                case MsgRPC.Code.action:
                    onAction(from, msg, msgRPC);
                    break;

                case MsgRPC.Code.request:
                    onRequest(from, msg, msgRPC);
                    break;
                case MsgRPC.Code.answer:
                    onAnswer(from, msg, msgRPC);
                    break;

                case MsgRPC.Code.task_request:
                    onTaskRequest(from, msg, msgRPC,false);
                    break;
                case MsgRPC.Code.task_cancel:
                    onTaskCancel(from, msg, msgRPC);
                    break;
                case MsgRPC.Code.task_answer:
                    onTaskAnswer(from, msg, msgRPC);
                    break;
                case MsgRPC.Code.task_progress:
                    onTaskProgress(from, msg, msgRPC);
                    break;


                case MsgRPC.Code.task_request_pipe:
                    onTaskRequest(from, msg, msgRPC, true);
                    break;


                // данные из handlera host-у - то что пришло от client наверх (открыт пайп) - это у handlera
                case MsgRPC.Code.task_data_pipe_from_host:
                    // These messages come from a serving app to this client and are matched by
                    // marker in taskRequestMap.
                    onTaskPipeFromHost(from, msg, msgRPC, false);
                    break;
                case MsgRPC.Code.task_control_pipe_from_host:
                    onTaskPipeFromHost(from, msg, msgRPC, true);
                    break;

                // данные из handlera host-у - то что пришло от host наверх - на другом апп-ре (connect открыт)
                // у owner.
                case MsgRPC.Code.task_data_pipe_to_host:
                    // These messages come from a client to a task served here and are matched by
                    // the method:peer:marker key in taskMap.
                    onTaskPipeToHost(from, msg, msgRPC, false);
                    break;
                case MsgRPC.Code.task_control_pipe_to_host:
                    onTaskPipeToHost(from, msg, msgRPC, true);
                    break;
            }
        }
        /// <summary>
        /// Outgoing requests are failed first, then outgoing tasks, and then tasks started by the
        /// lost app are cancelled.
        /// </summary>
        public void OnDisconnected(AppCommon app)
        {
            onRequestDisconnected(app);
            onTaskDisconnected(app);
        }


        /// <summary>
        /// A progress object whose updates call the given callback directly, logging any exception
        /// from it. post lets LockHost push one text event through the same callback.
        /// </summary>
        public class ProgressAsync : ProgressAsyncBase
        {
            protected override void doUpdate()
            {
                if (update == null)
                    return;
                // value is copied to value_reported before the callback runs, so the callback sees
                // the current value as already reported.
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
            public void post(string message)
            {
                // The message is set only for this one synchronous update and cleared afterwards,
                // so only that callback run sees the text.
                this.message = message;
                this.doUpdate();
                this.message = null;
            }

            public ProgressAsync(Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true
            ) : base(update, isMainThreadUpdate)
            {
            }
        }
        /// <summary>
        /// The serving-side record of a task. initiator is used by the disconnect scan, progress by
        /// cancel and updates, and pipeHost by incoming pipe data. marker and src_peer_id let
        /// TaskPipeHost address replies without a key.
        /// </summary>
        private class Task
        {
            public AppCommon initiator;
            public ProgressAsyncInterface progress;

            public TaskPipeHost pipeHost;
            // ключ - не здесь.
            public int marker;
            public byte src_peer_id;
        }


        /// <summary>
        /// A first-come queue lock. The head item holds the lock, and the others wait in order. A
        /// served task handler calls requestLock with its task progress, and every lock event
        /// reaches the client as a progress text.
        /// </summary>
        public class LockHost
        {
            protected class Item
            {
                public AppCommon app;
                public Action on_end;
                public ProgressAsyncInterface progress;
            }

            protected LinkedList<Item> queue = new LinkedList<Item>();

            virtual public string id { get { return ""; } }
            public bool IsLocked
            {
                // The lock is held while any item is queued, the head being the holder.
                get { lock(this) return queue.Count > 0; }
            }
            // некий объект с примитивными string-сообщениями, сообщения выводятся в прогресс, поэтому прогресс дублирую в item.
            public const string MsgLocked = "lock";
            /// <summary>
            /// Hooks for subclasses. locked and unlocked are called with the LockHost lock held.
            /// </summary>
            virtual protected void locked(AppCommon app)
            {
            }
            virtual protected void unlocked(AppCommon app)
            {
            }

            /// <summary>
            /// The progress must be a ProgressAsync, as onTaskRequest creates. Any other type makes
            /// the as-cast give null and the call throw.
            /// </summary>
            protected void post(Item item, string msg)
            {
                (item.progress as ProgressAsync).post(msg);
            }

            /// <summary>
            /// Example: with an empty queue, peer 2 arrives and gets "lock" while locked runs for
            /// it. Then peer 5 arrives and gets "busy 2", and peer 2 gets "request_free 5".
            /// Releasing the lock is left to the holder.
            /// </summary>
            void addRequest(Item item)
            {
                lock (this)
                {
                    queue.AddLast(item);
                    if (queue.Count == 1) // начало
                    {
                        post(item, MsgLocked);
                        locked(item.app);
                    }
                    else
                    {
                        var first = queue.First;
                        post(item, string.Format("busy {0}", first.Value.app.PeerID));
                        post(first.Value, string.Format("request_free {0}", item.app.PeerID));
                    }
                }
            }
            /// <summary>
            /// Removes the item and runs its on_end. When the holder leaves, the next item gets
            /// "lock", or unlocked runs if none remain. A waiter leaving notifies no one, and an
            /// item already removed is ignored.
            /// </summary>
            void onCancel(Item item)
            {
                lock (this)
                {
                    if (queue.Contains(item))
                    {
                        // Checked before removal, because after Remove the item can no longer be
                        // compared with the head.
                        var was_first = (item == queue.First.Value);
                        queue.Remove(item);
                        try
                        {
                            // An exception from on_end is logged so that the next waiter still
                            // receives the lock.
                            item.on_end();
                        }
                        catch (Exception ex)
                        {
                            SLog.Write(ex.ToString());
                        }
                        if (was_first)
                        {
                            if (queue.Count > 0) // уведомляем что снова Lock
                            {
                                var first = queue.First;
                                post(first.Value, MsgLocked);
                                locked(first.Value.app);
                            }
                            else // дополнительное событие
                            {
                                unlocked(item.app);
                            }
                        }
                    }
                }
            }
            public void requestLock(AppCommon from, Action on_end, ProgressAsyncInterface progress)
            {
                var item = new Item { app = from, on_end = on_end, progress = progress };
                // когда сработает progress - все равно - пропадание потребителя - вызываем завершение - в обертке.
                progress.Threshold = -0.01f;
                Action on_cancel = null;
                // The listener removes itself first, so repeated cancel requests on the same
                // progress run onCancel only once.
                on_cancel = delegate
                {
                    progress.RemCancelRequestListener(on_cancel);
                    onCancel(item);
                };
                // Cancellation reaches here from onTaskCancel or onTaskDisconnected while the RPC
                // lock is held, so the lock order is RPC first, then LockHost.
                progress.AddCancelRequestListener(on_cancel);
                // The listener is attached before queueing, so a cancel that arrives just after
                // the item joins the queue still removes it.
                addRequest(item);
            }
        }

        // Pipe 

        public class TaskPipeClient
        {
            /// <summary>
            /// Client end of a task pipe. OnGet and OnGetControl are called by onTaskPipeFromHost
            /// on the receiving thread.
            /// </summary>
            public Action<byte[]> OnGet;
            public Action<byte[]> OnGetControl;

            /// <summary>
            /// Set by task or taskAsync. Until then rpc is null and Put returns false.
            /// </summary>
            public RPC rpc;
            public int marker;

            public bool Put(byte[] data)
            {
                return put(data, false);
            }
            public bool PutControl(byte[] data)
            {
                return put(data, true);
            }
            /// <summary>
            /// Looks up the still-pending task by marker to get its method and target. It returns
            /// false before binding and after the task answered or was disconnected, and true once
            /// the message is posted.
            /// </summary>
            private bool put(byte[] data, bool control)
            {
                if (rpc == null)
                    return false;
                ITaskRequest req = null;
                // Locks the same RPC instance that the RPC methods lock as this, so the lookup is
                // consistent with map updates.
                lock (rpc)
                {
                    if (!rpc.taskRequestMap.TryGetValue(marker, out req))
                    {
                        return false;
                    }
                }
                var msgRPC = new MsgRPC
                {
                    marker = marker,
                    method = req.method,
                    code = control ? MsgRPC.Code.task_control_pipe_to_host : MsgRPC.Code.task_data_pipe_to_host,
                    data = data
                };
                var msgOut = new Router.Msg { type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(msgRPC), dest_peer_id = (byte)req.Target.PeerID };
                rpc.owner.Post(msgOut);
                return true;
            }
        }
        /// <summary>
        /// Serving end of a task pipe. OnGet and OnGetControl are called by onTaskPipeToHost on the
        /// receiving thread.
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
            /// Works only while the task is in taskMap. Once the handler answers, throws, or the
            /// initiator disconnects, Put returns false.
            /// </summary>
            private bool put(byte[] data, bool control)
            {
                if (rpc == null)
                    return false;
                Task task = null;
                lock (rpc)
                {
                    if (!rpc.taskMap.TryGetValue(task_key, out task))
                    {
                        return false;
                    }
                }
                var msgRPC = new MsgRPC
                {
                    code = control ? MsgRPC.Code.task_control_pipe_from_host : MsgRPC.Code.task_data_pipe_from_host,
                    marker = task.marker,
                    data = data
                };
                // Replies go to the peer id recorded when the task request arrived.
                var msgOut = new Router.Msg { type = (int)Router.Address.Type.RPC, buf = MsgRPC.SerializeToBytes(msgRPC), dest_peer_id = task.src_peer_id };
                rpc.owner.Post(msgOut);
                return true;
            }
        }
        /// <summary>
        /// Adds the task-only state the handlers need: the cancel listener to detach, the progress
        /// to update, the pipe client to feed, and the method used in pipe messages.
        /// </summary>
        private interface ITaskRequest : IRequest
        {
            Action progress_listener { get; }
            ProgressAsyncInterface progress { get; }

            TaskPipeClient pipeClient { get; }
            string method { get; }
        }
        /// <summary>
        /// The callback form of a pending task. answer receives the final status and data once, on
        /// whichever thread delivers it.
        /// </summary>
        private class TaskRequest : ITaskRequest
        {
            public AppCommon Target { get; set; }
            public Action<Result, byte[]> answer;
            public TaskPipeClient pipeClient { get; set; }
            public string method { get; set; }
            public void OnResponse(Result status, byte[] data)
            {
                answer(status, data);
            }
            public Action progress_listener { get; set; }

            public ProgressAsyncInterface progress { get; set; }
        }
    }
}

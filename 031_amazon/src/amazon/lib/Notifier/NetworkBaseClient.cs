/*
 * Keeps one WebSocket connection to a notification server and drives it as a state machine from
 * the per-frame Update call. While a user is logged in it connects, authenticates with a secret
 * fetched by login, joins the room requested through ChangeRoom, and leaves or switches rooms as
 * that request changes. Socket callbacks only queue work: messages go into a locked list that
 * socket_Update drains during Update, while open and close are posted to vim.MainThreadActions. A
 * thread-pool wake guard sends an empty message and flags a timeout when no empty reply arrives
 * within 15 seconds, and Update turns that flag into a disconnect. Incoming events are routed to
 * per-feature handlers, and the camera-share part sends join, swap and break requests and rebuilds
 * every room user's share state from player flags on each resync.
 */
using System.Collections.Generic;

using ralveto;
using vim;

using protocol = global::Notifier.protocol;


namespace amazon.lib.Notifier
{
    /// <summary>
    /// Base client whose virtual hooks (CreateUser, the On* handlers, OnPostCameraPosition,
    /// OnGetCameraPosition, OnSetCameraControl, IsConnectionEnable) let a subclass supply users,
    /// camera data and UI reactions, while connection and room logic stay here.
    /// </summary>
    public class NetworkBaseClient
    {
        /// <summary>
        /// Set by the first instance constructed; later instances leave it pointing at that first
        /// one.
        /// </summary>
        public static NetworkBaseClient Instance { get; private set;} = null;

        /// <summary>
        /// login overwrites this with host + ":" + port before every opConnect, and socket_init
        /// reads it right after that.
        /// </summary>
        public string ServerAddress = "ws://localhost:8888";
        private string prevServerAdderss = "";
        /// <summary>
        /// Threshold for DebugMsg(level, msg): messages at this level or above are written. It also
        /// gates the JSON dumps in the event handlers, which are built only when this is Info or
        /// lower, and it is copied to each new socket in socket_init.
        /// </summary>
        public WebSocketWrap.WebSocketWrapLogLevel logLevel = WebSocketWrap.WebSocketWrapLogLevel.Warn;
        /// <summary>
        /// Random GUID made once per instance in the constructor and sent by opUnique after each
        /// successful authentication, so it stays the same across reconnects of this instance.
        /// </summary>
        private string uniqueGuid;
        private ClientState state;
        private ClientState prev_state;

        /// <summary>
        /// Every assignment that changes the value records the old one in prev_state and then calls
        /// OnStateChanged synchronously, so state-change events fire inside whichever method set
        /// the state; assigning the current value does nothing.
        /// </summary>
        public ClientState State
        {
            get
            {
                return state;
            }
            private set
            {
                if (state != value)
                {
                    prev_state = state;
                    state = value;
                    OnStateChanged(prev_state, value);
                }
            }
        }

        /// <summary>
        /// The state before the most recent change.
        /// </summary>
        public ClientState PrevState { get { return prev_state; } }

        /// <summary>
        /// Room events fire on entering and leaving Joined, connect events on crossing the
        /// isConnected boundary; all four are raised from OnStateChanged, with each invocation
        /// wrapped in try/catch.
        /// </summary>
        public event System.Action          OnRoomReadyEstablished;
        public event System.Action          OnRoomReadyLost;
        public event System.Action          OnConnectEstablished;
        public event System.Action          OnConnectLost;

        /// <summary>
        /// Joined alone is not enough: the room object must also exist. Every Op* sender and
        /// camera-share request checks this and drops its message without notice when it is false.
        /// </summary>
        public bool IsReady { get { return State == ClientState.Joined && CurrentEvvirelRoom != null; } }
        public bool IsConnected { get { return isConnected(State); } }


        /// <summary>
        /// Any state other than Uninitialized, Connecting and Disconnected counts as connected, so
        /// Disconnecting still counts and OnConnectLost fires only when Disconnected is reached.
        /// </summary>
        private bool isConnected(ClientState st)
        {
            return (st != ClientState.Uninitialized) &&(st != ClientState.Connecting) && (st != ClientState.Disconnected);
        }

        /// <summary>
        /// LocalUser and LocalEvvirelPlayer are created once in init and reused across reconnects;
        /// login refreshes their identity fields and the camera-share code compares users against
        /// LocalUser by reference.
        /// </summary>
        public NetworkUser LocalUser { get; protected internal set; }
        public EvvirelPlayer LocalEvvirelPlayer { get; protected internal set; }
        /// <summary>
        /// Created on a successful JoinRoom response and set to null whenever the state leaves
        /// Joined.
        /// </summary>
        public EvvirelRoom CurrentEvvirelRoom { get; protected internal set; }
        /// <summary>
        /// Called from init, which the constructor runs, so an override executes before a derived
        /// class's constructor body and cannot rely on fields that body sets.
        /// </summary>
        public virtual NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
        {
            return new NetworkUser(userId, firstName, lastName, avatarUrl, eMail);
        }

        /// <summary>
        /// Desired room, as opposed to the joined one in CurrentEvvirelRoom. ChangeRoom writes it
        /// and updateState compares the two on every Update to join, switch or leave; null or empty
        /// means no room.
        /// </summary>
        private string requestRoomName;
        private int requestLicenseId;
        public string RoomName { get { return (CurrentEvvirelRoom != null) ? CurrentEvvirelRoom.Name : null; } }
        /// <summary>
        /// When false, Update skips connecting, draining received messages, camera posting and the
        /// timeout check, while the Before/After hooks and the worker queue still run; received
        /// messages stay queued in socket_input meanwhile.
        /// </summary>
        protected virtual bool IsConnectionEnable { get { return true; } }


        /// <summary>
        /// Milliseconds: minimum gap between connect attempts, wake-guard period and timeout, and
        /// minimum gap between camera-position posts.
        /// </summary>
        public const int intervalConnect = 2000;
        public const int intervalWake = 15000;
        public const int intervalMove = 100;
        /// <summary>
        /// Backdated by one interval so no wait is needed before the first attempt: at construction
        /// DeltaTicks normally gives exactly 2000, which fails the strict greater-than test, so the
        /// first connect can happen about one millisecond later.
        /// </summary>
        private int lastConnect = System.Environment.TickCount - intervalConnect;
        /// <summary>
        /// Starts at construction time, so the first camera post comes only after more than 100 ms.
        /// </summary>
        private int lastMove = System.Environment.TickCount;

        /////////////////////////////////////////////////
        /// MESSAGE EXCHANGE CLASSES
        /////////////////////////////////////////////////

        public virtual void DebugMsg(string msg)
        {
            Log.Write("NetworkClient: {0}", msg);
        }
        /// <summary>
        /// Writes through the virtual DebugMsg only when the given level is at or above logLevel;
        /// with the default Warn, Info and Debug messages are dropped.
        /// </summary>
        public void DebugMsg(WebSocketWrap.WebSocketWrapLogLevel _logLevel, string msg)
        {
            if (_logLevel >= logLevel)
            {
                DebugMsg(msg);
            }
        }

        /// <summary>
        /// Elapsed milliseconds between two Environment.TickCount readings that stays correct when
        /// the counter wraps; both inputs are first reduced to 31 bits, so negative tick counts
        /// become non-negative.
        /// </summary>
        private static int DeltaTicks(int cur, int prev)
        {
            cur &= 0x7fffffff;  // force uint convert
            prev &= 0x7fffffff; // force uint convert

            // Example: prev = 2147483640 and cur wrapped to 10 gives 10 + (2147483647 -
            // 2147483640) = 17. Without a wrap, cur 5000 and prev 3000 give 2000.
            return (cur >= prev) ? cur - prev : cur + (int.MaxValue - prev);
        }

        /////////////////////////////////////////////////
        /// SOCKET WORK
        /////////////////////////////////////////////////

        private WebSocketWrap.IWebSocketWrap socket;
        /// <summary>
        /// Taken by both send paths (socket_send and the wake guard) and by socket_delete, so a
        /// send never overlaps with the socket being detached, closed and nulled.
        /// </summary>
        private object socket_send_lock = new object();
        /// <summary>
        /// Identity of the current wake-guard run: wakeGuard_start replaces it, wakeGuard_stop
        /// nulls it and signals the old one, and a running worker exits as soon as its own event no
        /// longer matches this field.
        /// </summary>
        private System.Threading.AutoResetEvent wakeGuard_event;
        /// <summary>
        /// Set by the wake-guard thread on timeout and read by checkTimeoutWake during Update;
        /// socket_init and wakeGuard_start clear it.
        /// </summary>
        private bool wakeGuard_is_timeout;

        /// <summary>
        /// Defers the open handling to vim.MainThreadActions instead of running it inside the
        /// socket callback; socket_OnClose does the same for the close.
        /// </summary>
        private void socket_OnOpen()
        {
            vim.MainThreadActions.Add(() =>
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, "socket_OnOpen");
                onSocketOpen();
            });
        }

        private void socket_OnClose()
        {
            vim.MainThreadActions.Add(() =>
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, "socket_OnClose");
                onSocketClose();
            });
        }

        /// <summary>
        /// Hand-off queue between socket_OnMessage and socket_Update; every access takes its lock
        /// because the two run independently.
        /// </summary>
        private LinkedList<protocol.Msg> socket_input = new LinkedList<protocol.Msg>();

        /// <summary>
        /// Deserializes each frame on arrival. A message with neither operation nor eventCode is a
        /// wake reply, the same shape the wake guard sends, and only signals the guard; all others
        /// are queued for the next Update. A deserialize failure is logged through the main-thread
        /// queue and the frame is dropped.
        /// </summary>
        private void socket_OnMessage(byte[] data)
        {
            try
            {
                var msg = protocol.Msg.Deserialize(data);
                {
                    if (msg.operation == null && msg.eventCode == null)
                    {
                        wakeGuard_on_wake_msg();
                    }
                    else
                    {
                        lock (socket_input)
                        {
                            socket_input.AddLast(msg);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // The text is built here so the queued lambda captures a string rather than the
                // exception object.
                string msg = "socket_OnMessage Exception " + e.ToString();
                vim.MainThreadActions.Add(() =>
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Warn, msg));
            }
        }

        /// <summary>
        /// Serializes outside the lock and sends inside it. Any exception, including one from a
        /// null socket, is logged at Error and the message is lost with no retry.
        /// </summary>
        private void socket_send(protocol.Msg msg)
        {
            try
            {
                var data = protocol.Msg.SerializeToBytes(msg);
                lock (socket_send_lock)
                {
                    socket.Send(data);
                }
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "socket_send: " + e.Message);
            }
        }

        /// <summary>
        /// Pops one message at a time and releases the lock before handling it, so the socket can
        /// keep queueing during a long handler; it loops until the queue is empty, so messages
        /// queued during this call are handled in the same Update.
        /// </summary>
        private void socket_Update()
        {
            while (true)
            {
                protocol.Msg msg = null;

                lock (socket_input)
                {
                    if (socket_input.Count > 0)
                    {
                        msg = socket_input.First.Value;
                        socket_input.RemoveFirst();
                    }
                }

                if (msg == null) break;

                // A handler exception is logged at Warn and the loop moves on to the next message.
                try
                {
                    onSocketMessage(msg);
                }
                catch (System.Exception e)
                {
                    DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Warn, e.ToString());
                }
            }
        }

        private void socket_Log(string msg)
        {
            DebugMsg(msg);
        }

        /// <summary>
        /// Tears down the current socket under socket_send_lock. Handlers are detached before
        /// Close, so closing this socket no longer reaches socket_OnClose and does not move the
        /// state to Disconnected.
        /// </summary>
        private void socket_delete()
        {
            if (socket != null)
            {
                lock (socket_send_lock)
                {
                    socket.OnMessage -= socket_OnMessage;
                    socket.OnOpen -= socket_OnOpen;
                    socket.OnClose -= socket_OnClose;
                    socket.LogOutput -= socket_Log;

                    // Close is attempted only while connecting or open; close errors are logged at
                    // Warn and the teardown continues.
                    if (socket.ReadyState == WebSocketWrap.WebSocketWrapState.Connecting ||
                        socket.ReadyState == WebSocketWrap.WebSocketWrapState.Open)
                    {
                        try
                        {
                            socket.Close();
                        }
                        catch (System.Exception e)
                        {
                            DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Warn, e.ToString());
                        }
                    }

                    if (socket is System.IDisposable) (socket as System.IDisposable).Dispose();
                    socket = null;

                    // Stops the wake guard together with the socket, so a new socket never
                    // inherits a worker from the old one.
                    wakeGuard_stop();
                }
            }
        }

        /// <summary>
        /// Always replaces any existing socket. The wake guard is not started here but in
        /// onSocketOpen, once the connection is open.
        /// </summary>
        private void socket_init()
        {
            socket_delete();

            DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, string.Format("WebSocket init"));
            socket = WebSocketWrap.WebSocketWrapFactory.New(ServerAddress);
            prevServerAdderss = ServerAddress;

            socket.WaitTime = System.TimeSpan.FromSeconds(1);

            socket.OnMessage += socket_OnMessage;
            socket.OnOpen += socket_OnOpen;
            socket.OnClose += socket_OnClose;

            socket.LogOutput += socket_Log;

            socket.LogLevel = logLevel;
            // A timeout flagged against the previous socket must not disconnect the new one.
            wakeGuard_is_timeout = false;
        }

        /// <summary>
        /// Thread-pool loop, one per opened socket: send an empty message, wait up to intervalWake
        /// for wakeGuard_on_wake_msg to signal, wait out the rest of the interval, and repeat. No
        /// reply within 15000 ms sets wakeGuard_is_timeout; a stop, a socket that is no longer open
        /// or a send error ends the loop without setting it.
        /// </summary>
        private void wakeGuard_run(object __event)
        {
            System.Threading.AutoResetEvent _event = __event as System.Threading.AutoResetEvent;
            if (_event == null) return;
            // A worker queued before a newer start or a stop exits without sending anything.
            if (_event != wakeGuard_event) return;
            DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Debug, "WakeGuard: Start");

            while (true)
            {
                byte[] data;
                try
                {
                    // An empty Msg has neither operation nor eventCode, the same shape
                    // socket_OnMessage treats as a wake reply.
                    data = protocol.Msg.SerializeToBytes(new protocol.Msg());
                    lock (socket_send_lock)
                    {
                        // Rechecked inside the lock because socket_delete holds the same lock
                        // while nulling socket and stopping the guard; a worker that gets the lock
                        // afterwards sees a changed event and returns before touching the socket.
                        if (_event != wakeGuard_event) return;
                        // A socket that is no longer open ends the loop without flagging a
                        // timeout.
                        if (socket.ReadyState != WebSocketWrap.WebSocketWrapState.Open) return;
                        socket.Send(data);
                    }
                    DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Debug, "WakeGuard: Post Wake Message");
                }
                catch (System.Exception e)
                {
                    DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Debug, "WakeGuard: socket_send Exception: " + e.Message);
                    string msg = "WakeGuard socket_send Exception: " + e.Message;
                    vim.MainThreadActions.Add(() =>
                            DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, msg));
                    return;
                }

                var tick = System.Environment.TickCount;

                // WaitOne returns false only when the full 15000 ms pass with no signal, which is
                // the timeout path after the loop.
                if (!_event.WaitOne(intervalWake))
                {
                    break;
                }
                else
                {
                    // wakeGuard_stop also signals the event, so a wake-up can mean stop rather
                    // than reply; the identity check tells the two apart.
                    if (_event != wakeGuard_event) return;
                    DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Debug, "WakeGuard: On Wake Message");
                    var tick2 = System.Environment.TickCount;

                    // Keeps pings to about one per interval: a reply after 4000 ms gives delta
                    // 11000, so the next ping goes out roughly 15000 ms after the previous one.
                    // Another signal during this wait cuts it short.
                    var delta = intervalWake - DeltaTicks(tick2, tick);
                    if (delta > 0)
                    {
                        _event.WaitOne(delta);
                        if (_event != wakeGuard_event) return;
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Debug, "WakeGuard: On delta: " + delta);
                    }
                }
            }

            // Only the current run may flag a timeout; a worker stopped during its last wait
            // leaves the flag alone.
            if (_event != wakeGuard_event) return;
            DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Debug, "WakeGuard: On TIMEOUT");
            wakeGuard_is_timeout = true;
        }

        /// <summary>
        /// Clears the flag before the worker exists, then queues wakeGuard_run with the new event
        /// as its state so the worker can compare it with the field.
        /// </summary>
        private void wakeGuard_start()
        {
            wakeGuard_is_timeout = false;
            wakeGuard_event = new System.Threading.AutoResetEvent(false);
            System.Threading.ThreadPool.QueueUserWorkItem(wakeGuard_run, wakeGuard_event);
        }

        /// <summary>
        /// Nulls the field before signalling, so the woken worker sees the mismatch and returns.
        /// </summary>
        private void wakeGuard_stop()
        {
            var tmp = wakeGuard_event;
            wakeGuard_event = null;
            if (tmp != null) tmp.Set();
        }

        /// <summary>
        /// Runs on the receive path of socket_OnMessage; with no running guard it only logs.
        /// </summary>
        private void wakeGuard_on_wake_msg()
        {
            if (wakeGuard_event != null)wakeGuard_event.Set();
            DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Debug, "On Wake Message");
        }

        /////////////////////////////////////////////////
        /// NOTIFIER OPERATIONS
        /////////////////////////////////////////////////

        private void opConnect()
        {
            // Connect sequence: a fresh socket, state Connecting, then an asynchronous connect
            // whose success arrives through socket_OnOpen and onSocketOpen.
            socket_init();
            State = ClientState.Connecting;
            socket.ConnectAsync();
        }

        /// <summary>
        /// Does nothing when already disconnecting, disconnected or uninitialized, so updateState
        /// can call it every Update while logged out. Otherwise the state becomes Disconnecting and
        /// onSocketClose later moves it to Disconnected, the only state besides Uninitialized from
        /// which updateState reconnects.
        /// </summary>
        private void opDisconnect()
        {
            if (State != ClientState.Disconnecting && State != ClientState.Disconnected && State != ClientState.Uninitialized)
            {
                State = ClientState.Disconnecting;
                try
                {
                    socket.Close();
                }
                catch (System.Exception e)
                {
                    DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Warn, e.ToString());
                    prevServerAdderss = "";
                }
            }
        }
        /// <summary>
        /// Sends the secret stored by login; the reply is handled in onOperationResponse, which on
        /// success moves to JoinedLobby.
        /// </summary>
        private void opAuthenticate()
        {
            State = ClientState.Authenticating;
            protocol.Msg msg = new protocol.Msg();

            msg.operation = new protocol.ObjInt((int)protocol.OperationEnum.Authenticate);
            var items = protocol.ObjItemList.New();
            items.items.Add(new protocol.ObjItem((int)protocol.ParameterEnum.Auth_Secret, new protocol.Obj(secret)));

            msg.args = protocol.ObjItemList.SerializeToBytes(items);
            socket_send(msg);
        }

        /// <summary>
        /// Sends this instance's uniqueGuid right after authentication succeeds;
        /// onOperationResponse has no case for its reply.
        /// </summary>
        private void opUnique()
        {
            protocol.Msg msg = new protocol.Msg();

            msg.operation = new protocol.ObjInt((int)protocol.OperationEnum.Unique);
            var items = protocol.ObjItemList.New();
            items.items.Add(new protocol.ObjItem((int)protocol.ParameterEnum.Unique_Client, new protocol.Obj(uniqueGuid)));

            msg.args = protocol.ObjItemList.SerializeToBytes(items);
            socket_send(msg);
        }

        /// <summary>
        /// Runs every Update but acts only while the socket is open; it disconnects once per
        /// timeout and clears the flag so the next Update does not repeat it.
        /// </summary>
        private void checkTimeoutWake()
        {
            if (socket != null && socket.ReadyState == WebSocketWrap.WebSocketWrapState.Open)
            { 
                if (wakeGuard_is_timeout)
                {
                    DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, "Timeout " + "15" + "sec -> diconnect");
                    opDisconnect();
                    wakeGuard_is_timeout = false;
                }
            }
        }

        /// <summary>
        /// Sends the given properties as a Prop_Operation event, one ObjItem per key with the key
        /// as the item id; an empty dictionary sends an empty list.
        /// </summary>
        private void opProps(Dictionary<int, protocol.Obj> props)
        {
            protocol.Msg msg = new protocol.Msg();
            msg.eventCode = new protocol.ObjInt((int)protocol.EventEnum.Prop_Operation);

            var items = protocol.ObjItemList.New();

            foreach (var id in props.Keys)
            {
                var dpi = new protocol.ObjItem(id, props[id]);
                items.items.Add(dpi);
            }

            msg.args = protocol.ObjItemList.SerializeToBytes(items);
            socket_send(msg);
        }
		/// <summary>
		/// Refuses to send before the socket opens, while disconnecting or disconnected, or when no
		/// socket exists; Connected and Authenticating pass, unlike OpMasterProps, which needs
		/// Joined.
		/// </summary>
		protected internal void OpProps(Dictionary<int, protocol.Obj> props)
        {
            if (State == ClientState.Uninitialized ||
                State == ClientState.Connecting ||
                State == ClientState.Disconnecting ||
                State == ClientState.Disconnected ||
                socket == null)
            {
                return;
            }
            opProps(props);
        }


        /// <summary>
        /// Same shape as opProps but tagged MasterProp_Operation; receivers pass the items to the
        /// sender's CacheMasterProperties.
        /// </summary>
        private void opMasterProps(Dictionary<int, protocol.Obj> props)
        {
            protocol.Msg msg = new protocol.Msg();
            msg.eventCode = new protocol.ObjInt((int)protocol.EventEnum.MasterProp_Operation);

            var items = protocol.ObjItemList.New();

            foreach (var id in props.Keys)
            {
                var dpi = new protocol.ObjItem(id, props[id]);
                items.items.Add(dpi);
            }

            msg.args = protocol.ObjItemList.SerializeToBytes(items);
            socket_send(msg);
        }
		protected internal void OpMasterProps(Dictionary<int, protocol.Obj> props)
        {
            if (State != ClientState.Joined) return;
            opMasterProps(props);
        }

        /// <summary>
        /// The state becomes Joining before the request is sent, so updateState does not resend
        /// while the reply is pending; called from Joined, the setter treats the switch as leaving
        /// the room and drops CurrentEvvirelRoom first.
        /// </summary>
        private void opJoinRoom(string roomName, int license_id)
        {
            DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, string.Format("opJoinRoom: {0}", roomName));
            State = ClientState.Joining;
            protocol.Msg msg = new protocol.Msg();

            msg.operation = new protocol.ObjInt((int)protocol.OperationEnum.JoinRoom);
            var items = protocol.ObjItemList.New();
            items.items.Add(new protocol.ObjItem((int)protocol.ParameterEnum.JoinRoom_RoomName,   new protocol.Obj(roomName)));
            items.items.Add(new protocol.ObjItem((int)protocol.ParameterEnum.JoinRoom_LicenseId,  new protocol.Obj(license_id)));

            msg.args = protocol.ObjItemList.SerializeToBytes(items);
            socket_send(msg);
        }

        /// <summary>
        /// Leaving moves the state out of Joined, which runs the room-lost handling in
        /// OnStateChanged before the request is sent; a success reply returns the state to
        /// JoinedLobby.
        /// </summary>
        private void opLeaveRoom()
        {
            DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, "opLeaveRoom");
            State = ClientState.Leaving;
            protocol.Msg msg = new protocol.Msg();

            msg.operation = new protocol.ObjInt((int)protocol.OperationEnum.LeaveRoom);
            socket_send(msg);
        }

        /// <summary>
        /// Generic operation sender, used for camera-share commands; unlike the fixed operations it
        /// does not change State.
        /// </summary>
        private void opOperation(protocol.OperationEnum op, byte[] args)
        {
            protocol.Msg msg = new protocol.Msg();

            msg.operation = new protocol.ObjInt((int)op);
            msg.args = args;

            socket_send(msg);
        }

        /// <summary>
        /// Broadcast event with no target actor.
        /// </summary>
        private void opEvent(protocol.EventEnum eventNum, byte[] args)
        {
            protocol.Msg msg = new protocol.Msg();

            msg.eventCode = new protocol.ObjInt((int)eventNum);
            msg.args = args;

            socket_send(msg);
        }

        /// <summary>
        /// Same as the broadcast form but with actorId set to the target player's ID.
        /// </summary>
        private void opEvent(protocol.EventEnum eventNum, byte[] args, int to)
        {
            protocol.Msg msg = new protocol.Msg();

            msg.eventCode   = new protocol.ObjInt((int)eventNum);
            msg.args        = args;
            msg.actorId     = new protocol.ObjInt(to);

            socket_send(msg);
        }

        /// <summary>
        /// Payload-less event aimed at one actor, used for camera-share requests and answers.
        /// </summary>
        private void opEvent(protocol.EventEnum eventNum, int to)
        {
            protocol.Msg msg = new protocol.Msg();

            msg.eventCode = new protocol.ObjInt((int)eventNum);
            msg.actorId = new protocol.ObjInt(to);

            socket_send(msg);
        }

        /////////////////////////////////////////////////
        /// NOTIFIER LOGIC
        /////////////////////////////////////////////////

        public event System.Action BeforeUpdate;
        /// <summary>
        /// BeforeUpdate and AfterUpdate bracket each Update call and fire even when
        /// IsConnectionEnable is false.
        /// </summary>
        public event System.Action AfterUpdate;

        /// <summary>
        /// Construction does no networking; the first connect happens from Update once the user is
        /// logged in.
        /// </summary>
        public NetworkBaseClient()
        {
            if (Instance == null) Instance = this;

			uniqueGuid = System.Guid.NewGuid().ToString();

            init();
        }

        /// <summary>
        /// On open the state becomes Connected, so the connection events fire before the
        /// authenticate message is sent; the wake guard is started last.
        /// </summary>
        private void onSocketOpen()
        {
            State = ClientState.Connected;

            opAuthenticate();

            wakeGuard_start();
        }

        /// <summary>
        /// Reached through socket_OnClose for a close of the current socket; from Joined this also
        /// runs the room-lost path, and OnConnectLost fires because Disconnected counts as not
        /// connected.
        /// </summary>
        private void onSocketClose()
        {
            State = ClientState.Disconnected;
        }

        /// <summary>
        /// Operation responses take precedence, so a message with both fields set is handled only
        /// as a response.
        /// </summary>
        private void onSocketMessage(protocol.Msg msg)
        {
            if (msg.operation != null)
            {
                onOperationResponse(msg);
            }
            else  if (msg.eventCode != null)
            {
                onEvent(msg);
            }
        }

        /// <summary>
        /// Room events are raised first, then connection events, so on a drop from Joined to
        /// Disconnected subscribers see OnRoomReadyLost before OnConnectLost. A subscriber that
        /// throws skips the later subscribers of that one event, but the rest of this method still
        /// runs.
        /// </summary>
        public virtual void OnStateChanged(ClientState from, ClientState to)
        {
            DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, string.Format("OnStateChanged: {0}->{1} room: {2}/{3}",from, to, RoomName, requestRoomName));

            // Fires on every entry into Joined, including the rejoin after a room switch (Joined
            // to Joining to Joined).
            if (to == ClientState.Joined)
            {
                /// rooms established
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Warn, "OnReadyEstablished");
                if (OnRoomReadyEstablished != null)
                {
                    try
                    {
                        OnRoomReadyEstablished();
                    }
                    catch (System.Exception e)
                    {
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, e.ToString());
                    }
                }
            }
            else if (from == ClientState.Joined)
            {
                // Any transition out of Joined counts, including Joined to Joining on a room
                // switch.
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Warn, "OnReadyLost");

                /// online room lost
                if (CurrentEvvirelRoom != null)
                {
                    try
                    {
                        // Remote players are collected first and removed in a second loop so the
                        // room's collection is not changed while it is enumerated; the local
                        // player stays in the room object.
                        List<EvvirelPlayer> players = new List<EvvirelPlayer>();
                        foreach (var __props in CurrentEvvirelRoom.Players)
                        {
                            EvvirelPlayer player = __props.Value;
                            if (player.IsLocal == false) players.Add(player);
                        }
                        foreach (var __player in players)
                        {
                            CurrentEvvirelRoom.RemovePlayer(__player);
                        }
                    }
                    catch (System.Exception e)
                    {
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, e.ToString());
                    }

                    // The local camera-share state is reset and synced while CurrentEvvirelRoom is
                    // still set, because OnCameraShareSyncStates stops early on a null room.
                    LocalEvvirelPlayer.MasterCameraActorID = 0;
                    LocalEvvirelPlayer.Flags &= ~protocol.ActorFlag.CameraShare_BreakRequestLocal;
                    LocalEvvirelPlayer.CameraShare_slaveJoinRequest = false;
                    OnCameraShareSyncStates();
                }

                // Cleared after the camera-share reset and before OnRoomReadyLost, so its
                // subscribers find no current room.
                CurrentEvvirelRoom = null;

                if (OnRoomReadyLost != null)
                {
                    try
                    {
                        OnRoomReadyLost();
                    }
                    catch (System.Exception e)
                    {
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, e.ToString());
                    }
                }
            }

            // Uses the from/to arguments, so a room switch from Joined to Joining, where both
            // sides count as connected, raises no connection event.
            var conFrom = isConnected(from);
            var conTo = isConnected(to);

            if (conTo != conFrom)
            {
                if (conTo)
                {
                    DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Warn, "OnConnectEstablished");

                    /// network online established
                    if (OnConnectEstablished != null)
                    {
                        try
                        {
                            OnConnectEstablished();
                        }
                        catch (System.Exception e)
                        {
                            DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, e.ToString());
                        }
                    }
                }
                else
                {
                    DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Warn, "OnConnectLost");

                    /// network online lost
                    if (OnConnectLost != null)
                    {
                        try
                        {
                            OnConnectLost();
                        }
                        catch (System.Exception e)
                        {
                            DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, e.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An error return code on Authenticate, JoinRoom or LeaveRoom disconnects, and
        /// reconnection then goes through updateState with its 2000 ms gap. Logout and operations
        /// without a case are ignored.
        /// </summary>
        private void onOperationResponse(protocol.Msg msg)
        {
            // A null returnCode means success and is printed as "OK".
            DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, string.Format("onOperationResponse: {0} res:{1} state: {2}", (protocol.OperationEnum)msg.operation.val, msg.returnCode != null ? ((protocol.ReturnEnum)msg.returnCode.val).ToString() : "OK", State.ToString()));
            switch ((protocol.OperationEnum)msg.operation.val)
            {
                case protocol.OperationEnum.Authenticate:
                    if (msg.returnCode != null)
                    {
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, string.Format("onOperationResponse: {0} res:{1} state: {2}", (protocol.OperationEnum)msg.operation.val, (protocol.ReturnEnum)msg.returnCode.val, State.ToString()));
                        opDisconnect();
                    }
                    else
                    {
                        // The server-assigned actor ID is applied before JoinedLobby, so later
                        // sender lookups in onEvent can match the local player by it.
                        LocalEvvirelPlayer.changeLocalID(msg.actorId.val);
                        State = ClientState.JoinedLobby;
                        // Unique and the local player's CustomProperties are sent every time
                        // authentication succeeds, so the server has them before any JoinRoom.
                        opUnique();
                        opProps(LocalEvvirelPlayer.CustomProperties);
                    }
                    break;
                case protocol.OperationEnum.JoinRoom:
                    if (msg.returnCode != null)
                    {
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, string.Format("onOperationResponse: {0} res:{1} state: {2}", (protocol.OperationEnum)msg.operation.val, (protocol.ReturnEnum)msg.returnCode.val, State.ToString()));
                        opDisconnect();
                    }
                    else
                    {
                        var items = protocol.ObjItemList.Deserialize(msg.args).toDictionary();

                        // The room is named from the reply's JoinRoom_RoomName item, and
                        // updateState later compares that name, through RoomName, with
                        // requestRoomName.
                        CurrentEvvirelRoom = new EvvirelRoom(this, items[(int)protocol.ParameterEnum.JoinRoom_RoomName].asString);
                        // Set after the room exists, so OnRoomReadyEstablished handlers see
                        // IsReady true; the local player is stored in the room only after those
                        // handlers have run.
                        State = ClientState.Joined;

                        CurrentEvvirelRoom.StorePlayer(LocalEvvirelPlayer);
                    }
                    break;
                case protocol.OperationEnum.LeaveRoom:
                    if (msg.returnCode != null)
                    {
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, string.Format("onOperationResponse: {0} res:{1} state: {2}", (protocol.OperationEnum)msg.operation.val, (protocol.ReturnEnum)msg.returnCode.val, State.ToString()));
                        opDisconnect();
                    }
                    else
                    {
                        State = ClientState.JoinedLobby;
                    }
                    break;
                // No handling; the switch has no default, so operations without a case are
                // ignored.
                case protocol.OperationEnum.Logout:
                    break;
            }
        }

        /// <summary>
        /// sender resolves to the local player or to a player already in the room, and stays null
        /// when actorId is absent or unknown; the sender-based cases then do nothing.
        /// </summary>
        private void onEvent(protocol.Msg msg)
        {
            EvvirelPlayer sender = null;
            int actorId = 0;
            if (msg.actorId != null)
            {
                actorId = msg.actorId.val;
                // The local player is matched before the room lookup, so events carrying this
                // client's own ID resolve even without a room.
                if (LocalEvvirelPlayer.ID == actorId) sender = LocalEvvirelPlayer;
                else if (CurrentEvvirelRoom != null) sender = CurrentEvvirelRoom.GetPlayer(actorId);
            }

            switch ((protocol.EventEnum)msg.eventCode.val)
            {
                case protocol.EventEnum.Prop_Operation:
                    if (sender != null && msg.args != null)
                    {
						sender.CacheProperties(protocol.ObjItemList.Deserialize(msg.args).toDictionary());
                    }
                    break;

                case protocol.EventEnum.Join_Operation:
                    if (CurrentEvvirelRoom != null)
                    {
                        // A new remote player is built from actorId rather than looked up; the
                        // event is ignored when no room is joined.
                        sender = new EvvirelPlayer(this, msg.actorId.val, false);
                        if (msg.args != null)
                        {
                            sender.CacheProperties(protocol.ObjItemList.Deserialize(msg.args).toDictionary());
                        }
                        CurrentEvvirelRoom.StorePlayer(sender);
                    }
                    break;
                case protocol.EventEnum.Leave_Operation:
                    if (CurrentEvvirelRoom != null)
                    {
                        if (sender != null)
                        {
                            CurrentEvvirelRoom.RemovePlayer(sender);
                        }
                    }
                    break;

                case protocol.EventEnum.CameraPosition:
                    // actorId 0 means recompute camera-share states; otherwise the position is
                    // applied only when it comes from the player this client follows.
                    if (actorId == 0)
                    {
                        OnCameraShareSyncStates();
                    }
                    else
                    {
                        if (LocalEvvirelPlayer.MasterCameraActorID == actorId)
                        {
                            OnGetCameraPosition(protocol.ObjFloats.Deserialize(msg.args).val.ToArray());
                        }
                    }
                    break;

                case protocol.EventEnum.CameraRequest_Join:
                    if (sender != null)
                    {
                        OnCameraShare_RequestJoin(sender);
                    }
                    break;
                case protocol.EventEnum.CameraAnswer_Join_Cancel:
                    if (sender != null)
                    {
                        OnCameraShare_AnswerJoin_Cancel(sender);
                    }
                    break;
                case protocol.EventEnum.CameraRequest_Swap:
                    if (sender != null)
                    {
                        OnCameraShare_RequestSwap(sender);
                    }
                    break;
                case protocol.EventEnum.CameraRequest_Swap_Cancel:
                    if (sender != null)
                    {
                        OnCameraShare_RequestSwap_Cancel(sender);
                    }
                    break;
                case protocol.EventEnum.CameraAnswer_Swap_Cancel:
                    if (sender != null)
                    {
                        OnCameraShare_AnswerSwap_Cancel(sender);
                    }
                    break;

                // These cases use neither sender nor the room; each handler receives the raw args
                // and deserializes them itself.
                case protocol.EventEnum.Marker_Operation:
                    {
                        OnMarker_Operation(msg.args);
                    }
                    break;

                case protocol.EventEnum.FilterPresets_Operation:
                    {
                        OnFilterPresets_Operation(msg.args);
                    }
                    break;

                case protocol.EventEnum.IssuePresets_Operation:
                    {
                        OnIssuePresets_Operation(msg.args);
                    }
                    break;

                case protocol.EventEnum.Viewpoint_Operation:
                    {
                        OnViewpoint_Operation(msg.args);
                    }
                    break;

                case protocol.EventEnum.Project_Operation:
                    OnProject_Operation(msg.args);
                    break;

                case protocol.EventEnum.Mail_Operation:
                    OnMail_Operation(msg.args);
                    break;

                case protocol.EventEnum.License_Operation:
                    OnLicense_Operation(msg.args);
                    break;
                case protocol.EventEnum.ExternalService_Operation:
                    OnExternalService_Operation(msg.args);
                    break;
                case protocol.EventEnum.UserDataChange_Operation:
                    OnUserDataChange_Operation(msg.args);
                    break;

                case protocol.EventEnum.SearchSets_Operation:
                    {
                        OnSearchSets_Operation(msg.args);
                    }
                    break;

                case protocol.EventEnum.FavoriteAttribs_Operation:
                    {
                        OnFavoriteAttribs_Operation(msg.args);
                    }
                    break;

                case protocol.EventEnum.LinkPresets_Operation:
                    {
                        OnLinkPresets_Operation(msg.args);
                    }
                    break;
                case protocol.EventEnum.AppearSets_Operation:
                    {
                        OnAppearSets_Operation(msg.args);
                    }
                    break;
                case protocol.EventEnum.ClashTests_Operation:
                    {
                        OnClashTests_Operation(msg.args);
                    }
                    break;

                // Master properties are cached only for known senders that sent a payload.
                case protocol.EventEnum.MasterProp_Operation:
                    if (sender != null)
                    {
                        if (msg.args != null)
                        {
                            sender.CacheMasterProperties(protocol.ObjItemList.Deserialize(msg.args).toDictionary());
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Called every Update before messages are drained, so a reply handled this frame is acted
        /// on by the next Update. While logged out it calls opDisconnect, which does nothing once
        /// disconnecting. States without a case, such as Connecting or Joining, wait for a reply or
        /// a close.
        /// </summary>
        private void updateState()
        {
            if (UserInfo.IsLogin)
            {
                switch (State)
                {
                    case ClientState.Uninitialized:
                    case ClientState.Disconnected:
                        // Reconnects only when the web layer reports a connection, the application
                        // is not quitting and more than intervalConnect ms have passed since the
                        // last attempt. lastConnect updates even when login returns false, so
                        // attempts are at least 2000 ms apart.
                        if (Web.LastConnected &&
                            !isApplicationQuit &&
                            DeltaTicks(System.Environment.TickCount, lastConnect) > intervalConnect)
                        {
                            lastConnect = System.Environment.TickCount;
                            if (login())
                            {
                                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, string.Format("Connect to {0}", ServerAddress));
                                opConnect();
                            }
                        }
                        break;
                    case ClientState.JoinedLobby:
                        {
                            // From the lobby any non-empty request triggers a join; there is no
                            // resend if the reply never arrives, because the state stays Joining.
                            if (!string.IsNullOrEmpty(requestRoomName))
                                opJoinRoom(requestRoomName, requestLicenseId);
                        }
                        break;
                    case ClientState.Joined:
                        // In a room, an empty request leaves, a different name switches directly
                        // with a new join, and a matching name does nothing.
                        if (string.IsNullOrEmpty(requestRoomName))
                            opLeaveRoom();
                        else if (!string.Equals(requestRoomName, RoomName))
                        {
                            opJoinRoom(requestRoomName, requestLicenseId);
                        }
                        break;
                    default:
                        break;
                }
            }
            else
            {
                opDisconnect();
            }
        }

        /// <summary>
        /// Per-frame driver. Order: BeforeUpdate, the worker queue, then, if enabled, state
        /// transitions, queued messages, a camera post at most once per interval while ready and
        /// master, and the wake timeout check, and finally AfterUpdate.
        /// </summary>
        public virtual void Update()
        {
            if (this.BeforeUpdate != null) this.BeforeUpdate();

            // Runs even when the connection is disabled.
            vim.WorkersQueue.update();

            if (IsConnectionEnable)
            {
                updateState();

                socket_Update();

                // Consecutive posts are strictly more than 100 ms apart, measured with DeltaTicks
                // so a tick-counter wrap does not stall them.
                if (DeltaTicks(System.Environment.TickCount, lastMove) > intervalMove)
                {
                    lastMove = System.Environment.TickCount;
                    if (IsReady && LocalEvvirelPlayer.IsMaster)
                    {
                        OnPostCameraPosition();
                    }
                }

                // Turns a timeout flagged by the wake-guard thread into opDisconnect here, during
                // Update.
                checkTimeoutWake();
            }

            if (this.AfterUpdate != null)  this.AfterUpdate();
        }

        public virtual void LateUpdate()
        {
        }

        /// <summary>
        /// Returns false and changes nothing when no user is logged in or the user has no
        /// notification host. Otherwise it refreshes ServerAddress, the identity of the local
        /// player and LocalUser, and the secret, and returns true regardless of what the secret
        /// request returned.
        /// </summary>
        private bool login()
        {
            if (!UserInfo.IsLogin
                || UserInfo.CurrentUser.ServerNotification == null
                || string.IsNullOrEmpty(UserInfo.CurrentUser.ServerNotification.host))
            {
                return false;
            }

            // The port is appended to the host string as given, so a port of 8888 adds ":8888" to
            // whatever the host holds.
            ServerAddress = UserInfo.CurrentUser.ServerNotification.host + ":" + UserInfo.CurrentUser.ServerNotification.port;

            var userId      = UserInfo.CurrentUser.UserId;
            var firstName   = UserInfo.CurrentUser.FirstName;
            var lastName    = UserInfo.CurrentUser.LastName;
            var avatarUrl   = UserInfo.CurrentUser.AvatarUrl;
            var eMail       = UserInfo.CurrentUser.EMail;

            // Each value goes both into the typed field and into the matching CustomProperties
            // entry, since opProps sends CustomProperties after authentication; the indexer reads
            // need entries for these PropID keys to exist already. The nickname is the user ID,
            // which the camera-share code uses to map players to users through GetUser(NickName).
            LocalEvvirelPlayer.NickName     = userId;    LocalEvvirelPlayer.CustomProperties[(int)protocol.PropID.NickName].asString = userId;
            LocalEvvirelPlayer.CustomProperties[(int)protocol.PropID.AppVersion].asString = ralveto.Utils.ProductVer;
            LocalEvvirelPlayer.FirstName    = firstName; LocalEvvirelPlayer.CustomProperties[(int)protocol.PropID.FirstName].asString = firstName;
            LocalEvvirelPlayer.LastName     = lastName;  LocalEvvirelPlayer.CustomProperties[(int)protocol.PropID.LastName].asString  = lastName;
            LocalEvvirelPlayer.AvatarUrl    = avatarUrl; LocalEvvirelPlayer.CustomProperties[(int)protocol.PropID.AvatarUrl].asString = avatarUrl;
            LocalEvvirelPlayer.EMail        = eMail;     LocalEvvirelPlayer.CustomProperties[(int)protocol.PropID.EMail].asString = eMail;
            
            LocalUser.UserId = userId;
            LocalUser.FirstName = firstName;
            LocalUser.LastName = lastName;
            LocalUser.AvatarUrl = avatarUrl;
            LocalUser.EMail = eMail;

            // The secret request runs with logging disabled for this scope, so it does not reach
            // the log.
            using (Log.DisableInScope())
            {
                secret = Web.MakeRequestString(Web.Methods.userAuthCheck, true);
            }

            return true;
        }

        /// <summary>
        /// Filled by login and sent by opAuthenticate.
        /// </summary>
        private string secret;
        private bool isApplicationQuit = false;
        /// <summary>
        /// After this no reconnect happens and ChangeRoom ignores requests; clearing the room
        /// request keeps updateState from joining a room while the disconnect completes.
        /// </summary>
        public virtual void OnApplicationQuit()
        {
            isApplicationQuit = true;
            requestRoomName = null;
            opDisconnect();
        }

        /// <summary>
        /// Only records the request; updateState performs the join, switch or leave on a later
        /// Update. A call with the current name changes nothing, not even the license ID, and calls
        /// after quit are ignored.
        /// </summary>
        private void ChangeRoom(string _requestRoomName, int _requestLisenceId)
        {
            if (!string.Equals(requestRoomName, _requestRoomName) &&
                !isApplicationQuit)
            {
                requestRoomName  = _requestRoomName;
                requestLicenseId = _requestLisenceId;

                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, string.Format("ChangeRoom: {0}", requestRoomName));
            }
        }

        /// <summary>
        /// Forwards readiness from the web layer and revision control to Marker.api; init also
        /// calls it directly when the web layer is already connected.
        /// </summary>
        private void OnConnectionEstablished()
        {
            Marker.api.OnConnectionEstablished();
        }

        /// <summary>
        /// A loss reported by the web layer closes the notifier socket too; updateState reconnects
        /// once Web.LastConnected is true again.
        /// </summary>
        private void OnConnectionLost()
        {
            opDisconnect();
        }

        /// <summary>
        /// Clearing the request makes updateState leave the room on the next Update.
        /// </summary>
        private void OnProjectClose()
        {
            ChangeRoom(null, 0);
        }
        /// <summary>
        /// Only cloud projects get a room, named by the project's bucket name and joined with its
        /// license ID; other projects leave the previous request unchanged.
        /// </summary>
        private void OnProjectOpen()
        {
            if (UserInfo.Project.GetProjectReference().IsCloudProject())
            {
                ChangeRoom(UserInfo.Project.GetProjectReference().BucketName, UserInfo.Project.Params.license_id);
            }
        }


        /// <summary>
        /// Creates the local player with actor ID 0, replaced after authentication, and a blank
        /// local user, then subscribes to room, connection and project events.
        /// </summary>
        private void init()
        {
            LocalEvvirelPlayer  = new EvvirelPlayer(this, 0, true);
            LocalUser           = CreateUser("", "", "", null, null);

            Marker.api.SetWebAPI(new MarkerWebAPI());

            // Both the room-ready event and the connection handlers reach
            // Marker.api.OnConnectionEstablished, so it can run more than once per session.
            OnRoomReadyEstablished                              += Marker.api.OnConnectionEstablished;
            OnConnectEstablished                                += delegate{ AccountManager.OnConnectionEstablished(); };
            OnRoomReadyEstablished                              += Web.OpNotifierRoomEstablished;
            OnRoomReadyLost                                     += Web.OpNotifierRoomLost;

            Web.OnConnectionEstablished                         += OnConnectionEstablished;
            RevisionControl.OnCurrentUserReady                  += OnConnectionEstablished;
            Web.OnConnectionLost                                += OnConnectionLost;

            UserInfo.OnProjectOpen                              += OnProjectOpen;
            UserInfo.OnProjectClose                             += OnProjectClose;

            // Catches up when the web layer connected before this instance was constructed, since
            // the subscription above sees only later events.
            if (Web.LastConnected)
            {
                OnConnectionEstablished();
            }
        }

        /////////////////////////////////////////////////
        /// EVVIREL LOGIC
        /////////////////////////////////////////////////
        private void OpMarker_Operation(
            SMarkerOperation operaion)
        {
            // Marker operations are dropped unless IsReady.
            if (!IsReady) return;

            // Only code, the two markers and out_comments are copied into the new operation that
            // gets serialized.
            var op = new SMarkerOperation();
            op.code = operaion.code;
            op.in_marker = operaion.in_marker;
            op.out_marker = operaion.out_marker;
            op.out_comments = operaion.out_comments;

            opEvent(protocol.EventEnum.Marker_Operation, SMarkerOperation.SerializeToBytes(op));
        }


        /// <summary>
        /// Recursively copies proto3_flags and proto3_type into flags and type for a group and all
        /// its descendants; null groups are skipped.
        /// </summary>
        private void fix_proto3(VisGroup group)
        {
            if (group == null) return;
            group.flags = group.proto3_flags;
            group.type = group.proto3_type;
            if (group.childs != null) foreach (var child in group.childs) fix_proto3(child);
        }
        /// <summary>
        /// Looks only at direct children, not deeper levels, and returns true if any has a proto3
        /// type other than None.
        /// </summary>
        private bool fix_exist_proto3(VisGroup group)
        {
            if (group.childs != null) foreach (var child in group.childs) if (child.proto3_type != VisGroup.GroupType.None) return true;
            return false;
        }

        /// <summary>
        /// For ColorGroup only the type is copied.
        /// </summary>
        private void fix_proto3(ColorGroup group)
        {
            if (group == null) return;
            group.type = group.proto3_type;
            if (group.childs != null) foreach (var child in group.childs) fix_proto3(child);
        }
        private bool fix_exist_proto3(ColorGroup group)
        {
            if (group.childs != null) foreach (var child in group.childs) if (child.proto3_type != ColorGroup.GroupType.None) return true;
            return false;
        }


        /// <summary>
        /// The copy runs only when a direct child carries a proto3 type, so markers without one
        /// keep their existing flags and type.
        /// </summary>
        private void fix_proto3(SMarker sm)
        {
            if (sm == null) return;
            if (sm.vis_select != null && fix_exist_proto3(sm.vis_select.group)) fix_proto3(sm.vis_select.group);
            if (sm.color_select != null && fix_exist_proto3(sm.color_select.group)) fix_proto3(sm.color_select.group);
        }
        /// <summary>
        /// Markups that have text data but null text get an empty string, so later consumers never
        /// see null text there.
        /// </summary>
        private void fix_markup_text(SMarker sm)
        {
            if (sm == null) return;
            if (sm.markups != null)
            {
                foreach(var markup in sm.markups)
                {
                    if (markup.text_data != null && markup.text_data.text == null) {
                        markup.text_data.text = string.Empty;
                    }
                }
            }
        }
        /// <summary>
        /// Both markers of a received operation get the proto3 copy and empty-string texts before
        /// Marker.api sees them; a failure in deserializing or forwarding is logged at Error and
        /// the operation is dropped.
        /// </summary>
        protected virtual void OnMarker_Operation(byte[] buf)
        {
            try
            {
                var op = SMarkerOperation.Deserialize(buf);

                fix_proto3(op.in_marker);
                fix_proto3(op.out_marker);
                fix_markup_text(op.in_marker);
                fix_markup_text(op.out_marker);

                // The JSON string is built only when Info messages would be shown, and
                // DebugMsg(string) is called directly because the level is already checked here.
                if (logLevel <= WebSocketWrap.WebSocketWrapLogLevel.Info)
                {
                    DebugMsg("Notifier.OnMarker_Operation: " + LitJson.JsonMapper.ToJson(op));
                }
                Marker.api.RemoteMarkerOperation(op);
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnMarker_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Passes the deserialized filter preset operation straight to Marker.api without
        /// translating its code.
        /// </summary>
        protected virtual void OnFilterPresets_Operation(byte[] buf)
        {
            try
            {
                var op = MarkerFilterPresetOperation.Deserialize(buf);

                if (logLevel <= WebSocketWrap.WebSocketWrapLogLevel.Info)
                {
                    DebugMsg("Notifier.OnFilterPresets_Operation: " + LitJson.JsonMapper.ToJson(op));
                }

                Marker.api.FilterPresets.RemoteFilterPresetsOperation(op);
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnFilterPresets_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Issue presets arrive with integer codes that are mapped to MarkerPresetOperation.Code
        /// before forwarding; an unknown code is logged and the operation discarded.
        /// </summary>
        protected virtual void OnIssuePresets_Operation(byte[] buf)
        {
            try
            {
                var op = protocol.IssuePresetsOperation.Deserialize(buf);

                if (logLevel <= WebSocketWrap.WebSocketWrapLogLevel.Info) {
                    DebugMsg("Notifier.OnIssuePresets_Operation: " + LitJson.JsonMapper.ToJson(op));
                }

                // The initial value only satisfies definite assignment; every path that reaches
                // the forward call sets it in the switch.
                MarkerPresetOperation.Code code = MarkerPresetOperation.Code.REQUEST;
                switch(op.code)
                {
                    case (int)protocol.PresetsOperation.Code.REQUEST   : code = MarkerPresetOperation.Code.REQUEST; break;
                    case (int)protocol.PresetsOperation.Code.DATA      : code = MarkerPresetOperation.Code.DATA; break;
                    case (int)protocol.PresetsOperation.Code.ERROR     : code = MarkerPresetOperation.Code.ERROR; break;
                    default:
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnIssuePresets_Operation unknown code: {0}" + op.code);
                        return;
                }

                Marker.api.Presets.RemotePresetsOperation(code, op.presets);
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnIssuePresets_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Sends an already serialized viewpoint payload to the room when ready.
        /// </summary>
        private void OpViewpoint_Operation(byte[] buf)
        {
            if (!IsReady) return;
            opEvent(protocol.EventEnum.Viewpoint_Operation, buf);
        }

        /// <summary>
        /// Empty here; a subclass overrides it to use received viewpoint payloads.
        /// </summary>
        protected virtual void OnViewpoint_Operation(byte[] buf)
        {
        }

        /// <summary>
        /// Broadcast to the room; the overload below targets one actor.
        /// </summary>
        public void OpProject_Operation(protocol.ProjectOperation op)
        {
            if (!IsReady) return;
            opEvent(protocol.EventEnum.Project_Operation, protocol.ProjectOperation.SerializeToBytes(op));
        }

        public void OpProject_Operation(protocol.ProjectOperation op, int to)
        {
            if (!IsReady) return;
            opEvent(protocol.EventEnum.Project_Operation, protocol.ProjectOperation.SerializeToBytes(op), to);
        }

        /// <summary>
        /// Handles external-link changes and project updates; other codes, including
        /// CODE_ACCESS_RIGHTS_UPDATED, are acted on only by overrides.
        /// </summary>
        protected virtual void OnProject_Operation(protocol.ProjectOperation op)
        {
            switch (op.code)
            {
                case protocol.ProjectOperation.CODE_EXTERNAL_LINKS_CHANGED:
                    if (vim.UserInfo.Project != null)
                    {
                        // The project info cache is cleared before the project is notified.
                        ClouderProject.ClearProjectInfoCache();

                        ProjectExternalLinks externalLinks = null;
                        if (!string.IsNullOrEmpty(op.externalLinks))
                        {
                            // Empty JSON yields null links, which are still passed to
                            // onExternalLinksChanged; parsed links get the current user's e-mail.
                            externalLinks = AccountManager.ProjectExternalLinksFromJson(LitJson.JsonMapper.ToObject(op.externalLinks));
                            if (externalLinks != null) externalLinks.email = vim.UserInfo.CurrentUserEMail;
                        }

                        vim.UserInfo.Project.onExternalLinksChanged(externalLinks);
                    }
                    break;

                case protocol.ProjectOperation.CODE_UPDATED:
                    {
                        // The project is captured now, so the asynchronous reply updates the
                        // project that was current when the event arrived.
                        ralveto.Project project = vim.UserInfo.Project;
                        if (project != null)
                        {
                            RevisionControl.RequestGetProjectInfo(project.GetProjectReference(), true, (ResultInfo resInfo, ClouderProjectInfo info) =>
                            {
                                if (resInfo.IsOk) RevisionControl.TryUpdateProjectProps(project, info);
                            });
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Byte-level entry for received project events: deserialize, log at Info or lower, then
        /// call the virtual overload, logging any exception.
        /// </summary>
        private void OnProject_Operation(byte[] buf)
        {
            try
            {
                var op = protocol.ProjectOperation.Deserialize(buf);

                if (logLevel <= WebSocketWrap.WebSocketWrapLogLevel.Info)
                {
                    DebugMsg("Notifier.OnProject_Operation: " + LitJson.JsonMapper.ToJson(op));
                }

                OnProject_Operation(op);
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnProject_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Raises the access-rights code locally through the virtual handler without sending
        /// anything.
        /// </summary>
        public void PostOnProject_OperationUpdateAccess()
        {
            OnProject_Operation(new protocol.ProjectOperation() { code = protocol.ProjectOperation.CODE_ACCESS_RIGHTS_UPDATED });
        }

        /// <summary>
        /// Dropped unless IsReady; the receive side goes through the byte handler below into the
        /// virtual OnMail_Operation.
        /// </summary>
        public void OpMail_Operation(
            protocol.MailOperation op)
        {
            if (!IsReady) return;
            opEvent(protocol.EventEnum.Mail_Operation, protocol.MailOperation.SerializeToBytes(op));
        }

        protected virtual void OnMail_Operation(protocol.MailOperation op)
        {
        }

        /// <summary>
        /// Unlike the marker handlers, the JSON dump is always built here and DebugMsg filters it
        /// by level afterwards.
        /// </summary>
        private void OnMail_Operation(byte[] buf)
        {
            try
            {
                var op = protocol.MailOperation.Deserialize(buf);
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, string.Format("OnMail_Operation {0}", LitJson.JsonMapper.ToJson(op)));
                OnMail_Operation(op);
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnMail_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Same pattern as mail: a guarded send, and a receive path through a byte handler into an
        /// overridable hook that is empty here.
        /// </summary>
        public void OpLicense_Operation(
            protocol.LicenseOperation op)
        {
            if (!IsReady) return;
            opEvent(protocol.EventEnum.License_Operation, protocol.LicenseOperation.SerializeToBytes(op));
        }

        protected virtual void OnLicense_Operation(protocol.LicenseOperation op)
        {
        }

        private void OnLicense_Operation(byte[] buf)
        {
            try
            {
                var op = protocol.LicenseOperation.Deserialize(buf);
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, string.Format("OnLicense_Operation {0}", LitJson.JsonMapper.ToJson(op)));
                OnLicense_Operation(op);
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnLicense_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Forwards to AccountManager, with no subclass hook.
        /// </summary>
        private void OnExternalService_Operation(byte[] buf)
        {
            try
            {
                var op = protocol.ExternalServiceOperation.Deserialize(buf);
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, string.Format("OnExternalService_Operation {0}", LitJson.JsonMapper.ToJson(op)));
                AccountManager.OnExternalService_Operation(op);
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnExternalService_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// The payload is UTF-8 JSON, not a protocol message; a null payload still raises the
        /// revision-control change, with a null info object.
        /// </summary>
        private void OnUserDataChange_Operation(byte[] buf)
        {
            try
            {
                string jsonStr = null;
                RevisionControl.UserDataInfo op = null;
                if (buf != null)
                {
                    jsonStr = System.Text.Encoding.UTF8.GetString(buf);
                    op = new RevisionControl.UserDataInfo();
                    op.set(LitJson.JsonMapper.ToObject(jsonStr));
                }

                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Info, string.Format("OnUserDataChange_Operation {0}", jsonStr));

                RevisionControl.InvokeOnCurrentUserDataCanged(op);
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnUserDataChange_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Same code mapping as issue presets, onto MarkerSearchSetOperation.Code, with the sets
        /// forwarded to Marker.api.SearchSets.
        /// </summary>
        protected virtual void OnSearchSets_Operation(byte[] buf)
        {
            try
            {
                var op = protocol.SearchSetsOperation.Deserialize(buf);

                if (logLevel <= WebSocketWrap.WebSocketWrapLogLevel.Info)
                {
                    DebugMsg("Notifier.OnSearchSets_Operation: " + LitJson.JsonMapper.ToJson(op));
                }

                MarkerSearchSetOperation.Code code = MarkerSearchSetOperation.Code.REQUEST;
                switch (op.code)
                {
                    case (int)protocol.SearchSetsOperation.Code.REQUEST: code = MarkerSearchSetOperation.Code.REQUEST; break;
                    case (int)protocol.SearchSetsOperation.Code.DATA: code = MarkerSearchSetOperation.Code.DATA; break;
                    case (int)protocol.SearchSetsOperation.Code.ERROR: code = MarkerSearchSetOperation.Code.ERROR; break;
                    default:
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnSearchSets_Operation unknown code: {0}" + op.code);
                        return;
                }

                Marker.api.SearchSets.RemoteSetsOperation(code, op.sets);
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnSearchSets_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Maps five protocol codes onto the vim codes and forwards the attributes with their
        /// orders; unknown codes are dropped.
        /// </summary>
        protected virtual void OnFavoriteAttribs_Operation(byte[] buf)
        {
            try
            {
                var op = protocol.FavoriteAttribOperation.Deserialize(buf);

                if (logLevel <= WebSocketWrap.WebSocketWrapLogLevel.Info)
                {
                    DebugMsg("Notifier.FavoriteAttribs_Operation: " + LitJson.JsonMapper.ToJson(op));
                }

                vim.FavoriteAttribOperation.Code code;
                switch (op.code)
                {
                    case (int)FavoriteAttribOperation.Code.REQUEST:         code = vim.FavoriteAttribOperation.Code.REQUEST; break;
                    case (int)FavoriteAttribOperation.Code.REPLACE_DATA:    code = vim.FavoriteAttribOperation.Code.REPLACE_DATA; break;
                    case (int)FavoriteAttribOperation.Code.MERGE_DATA:      code = vim.FavoriteAttribOperation.Code.MERGE_DATA; break;
                    case (int)FavoriteAttribOperation.Code.ACCEPTED:        code = vim.FavoriteAttribOperation.Code.ACCEPTED; break;
                    case (int)FavoriteAttribOperation.Code.ERROR:           code = vim.FavoriteAttribOperation.Code.ERROR; break;
                    default:
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "FavoriteAttribs_Operation unknown code: {0}" + op.code);
                        return;
                }

                Marker.api.FavoriteAttribs.RemoteFavoriteAttribOperation(code, op.attribs, op.orders);
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "FavoriteAttribs_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Four codes are mapped here, with no MERGE_DATA, and the presets are forwarded with their
        /// orders.
        /// </summary>
        protected virtual void OnLinkPresets_Operation(byte[] buf)
        {
            try
            {
                var op = protocol.LinkPresetOperation.Deserialize(buf);

                if (logLevel <= WebSocketWrap.WebSocketWrapLogLevel.Info)
                {
                    DebugMsg("Notifier.LinkPresets_Operation: " + LitJson.JsonMapper.ToJson(op));
                }

                vim.LinkPresetOperation.Code code;
                switch (op.code)
                {
                    case (int)LinkPresetOperation.Code.REQUEST:     code = vim.LinkPresetOperation.Code.REQUEST; break;
                    case (int)LinkPresetOperation.Code.REPLACE_DATA:code = vim.LinkPresetOperation.Code.REPLACE_DATA; break;
                    case (int)LinkPresetOperation.Code.ACCEPTED:    code = vim.LinkPresetOperation.Code.ACCEPTED; break;
                    case (int)LinkPresetOperation.Code.ERROR:       code = vim.LinkPresetOperation.Code.ERROR; break;
                    default:
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "LinkPresets_Operation unknown code: {0}" + op.code);
                        return;
                }

                Marker.api.LinkPresets.RemoteLinkPresetOperation(code, op.presets, op.orders);
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "LinkPresets_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Six codes are mapped, including REMOVE_HOME.
        /// </summary>
        protected virtual void OnAppearSets_Operation(byte[] buf)
        {
            try
            {
                var op = protocol.AppearSetOperation.Deserialize(buf);

                if (logLevel <= WebSocketWrap.WebSocketWrapLogLevel.Info)
                {
                    DebugMsg("Notifier.OnAppearSets_Operation: " + LitJson.JsonMapper.ToJson(op));
                }

                AppearSetOperation.Code code;
                switch (op.code)
                {
                    case (int)AppearSetOperation.Code.REQUEST:      code = vim.AppearSetOperation.Code.REQUEST;         break;
                    case (int)AppearSetOperation.Code.REPLACE_DATA: code = vim.AppearSetOperation.Code.REPLACE_DATA;    break;
                    case (int)AppearSetOperation.Code.MERGE_DATA:   code = vim.AppearSetOperation.Code.MERGE_DATA;      break;
                    case (int)AppearSetOperation.Code.ACCEPTED:     code = vim.AppearSetOperation.Code.ACCEPTED;        break;
                    case (int)AppearSetOperation.Code.REMOVE_HOME:  code = vim.AppearSetOperation.Code.REMOVE_HOME;     break;
                    case (int)AppearSetOperation.Code.ERROR:        code = vim.AppearSetOperation.Code.ERROR;           break;
                    default:
                        DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnAppearSets_Operation unknown code: {0}" + op.code);
                        return;
                }

                // The last argument is true only for REMOVE_HOME and is passed alongside the home
                // value.
                Marker.api.AppearSets.RemoteAppearSetOperation(code, op.sets, op.orders, op.home, code == vim.AppearSetOperation.Code.REMOVE_HOME);
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "FavoriteAttribs_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// Raw clash-test payload callback; as a public field rather than an event, assigning it
        /// replaces any earlier callback.
        /// </summary>
        public System.Action<byte[]>                    OnClashTestsOperation;

        protected virtual void OnClashTests_Operation(byte[] buf)
        {
            try
            {
                if (logLevel <= WebSocketWrap.WebSocketWrapLogLevel.Info)
                {
                    // Deserialized only for the log; the callback receives the raw bytes.
                    var op = protocol.ClashTestOperation.Deserialize(buf);
                    DebugMsg("Notifier.OnClashTests_Operation: " + LitJson.JsonMapper.ToJson(op));
                }

                if (OnClashTestsOperation != null)
                {
                    // Callback exceptions are caught here and written with Log.Write directly,
                    // bypassing the level filter.
                    try
                    {
                        OnClashTestsOperation(buf);
                    }
                    catch (System.Exception e)
                    {
                        Log.Write(e.ToString());
                    }
                }
            }
            catch (System.Exception e)
            {
                DebugMsg(WebSocketWrap.WebSocketWrapLogLevel.Error, "OnClashTests_Operation Exception: " + e.ToString());
            }
        }

        /// <summary>
        /// User-level notifications raised by the On* methods below, which map per-player server
        /// events to NetworkUser objects; a user can own several players.
        /// </summary>
        public event System.Action<NetworkUser>                 NetworkUser_Joined;
        public event System.Action<NetworkUser>                 NetworkUser_Leaved;
        public event System.Action                              NetworkUser_SyncStates;
        public event System.Action<NetworkUser.CameraShareState>CameraShare_LocalUser_State;
        public event System.Action<NetworkUser, NetworkUser>    CameraShare_MasterChanged;
        public event System.Action<NetworkUser>                 CameraShare_RequestJoin;
        public event System.Action<NetworkUser>                 CameraShare_AnswerJoin_Ok;
        public event System.Action<NetworkUser>                 CameraShare_AnswerJoin_Cancel;
        public event System.Action<NetworkUser>                 CameraShare_RequestSwap;
        public event System.Action<NetworkUser>                 CameraShare_RequestSwap_Cancel;
        public event System.Action<NetworkUser>                 CameraShare_AnswerSwap_Ok;
        public event System.Action<NetworkUser>                 CameraShare_AnswerSwap_Cancel;

        /// <summary>
        /// Empty in this class.
        /// </summary>
        public virtual void OnUpdateMasterProps(Dictionary<int, protocol.Obj> properties)
        {
        }

        /// <summary>
        /// Sends CameraRequest_Join to each of the given user's players that is not ignored,
        /// master, slave, editor or share-disabled, and stores the number sent in that user's
        /// CameraShare_JoinRequests. When this client is a slave, the user is not free, or no
        /// player qualifies, a cancel is reported locally instead.
        /// </summary>
        public void OpCameraShare_Request_Join(NetworkUser slave)
        {
            if (!IsReady) return;

            if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave &&
                slave.CameraShare_State == NetworkUser.CameraShareState.Free)
            {
                int reqId = 0;
                foreach (var player in slave.evvirelPlayers.Values)
                {
                    if (!player.IsIgnore && !player.IsMaster && !player.IsSlave && !player.IsEditor && !player.IsDisableCameraShare)
                    {
						// The local player's delayed properties are flushed before each request
						// goes out.
						LocalEvvirelPlayer.FlushDelayedProps();
                        opEvent(protocol.EventEnum.CameraRequest_Join, player.ID);
                        reqId++;
                    }
                }

                // Each player's cancel reply decrements this count through
                // OnCameraShare_AnswerJoin_Cancel(EvvirelPlayer), and OnCameraShareSyncStates
                // resets it to 0 once a player's role settles.
                if (reqId > 0)
                {
                    slave.CameraShare_JoinRequests = reqId;
                    return;
                }
            }

            OnCameraShare_AnswerJoin_Cancel(slave);
        }

        /// <summary>
        /// Sends CameraAnswer_Join_Cancel to each eligible player of the given user that has a
        /// pending join request and clears that request flag; nothing is sent when that user is a
        /// slave.
        /// </summary>
        public void OpCameraShare_Answer_Join_Cancel(NetworkUser master)
        {
            if (!IsReady) return;

            if (master.CameraShare_State == NetworkUser.CameraShareState.Slave) return;

            foreach (var player in master.evvirelPlayers.Values)
            {
                if (!player.IsIgnore && !player.IsSlave && !player.IsEditor && !player.IsDisableCameraShare && player.CameraShare_slaveJoinRequest)
                {
                    player.CameraShare_slaveJoinRequest = false;
                    opEvent(protocol.EventEnum.CameraAnswer_Join_Cancel, player.ID);
                }
            }
        }

        /// <summary>
        /// Works only while this client is a slave of the given user: sends CameraRequest_Swap to
        /// that user's first master player and records the request in CameraShare_SwapRequestLocal.
        /// In any other case, including no master player, a swap cancel is reported locally.
        /// </summary>
        public void OpCameraShare_Request_Swap(NetworkUser master)
        {
            if (!IsReady) return;

            if (LocalUser.CameraShare_State ==  NetworkUser.CameraShareState.Slave && LocalUser.CameraShare_Master == master)
            {
                bool bRequest = false;
                foreach (var player in master.evvirelPlayers.Values)
                {
                    if (player.IsMaster)
                    {
                        opEvent(protocol.EventEnum.CameraRequest_Swap, player.ID);
                        bRequest = true;
                        break;
                    }
                }
                if (bRequest)
                {
                    LocalUser.CameraShare_SwapRequestLocal = master;
                    return;
                }
            }

            OnCameraShare_AnswerSwap_Cancel(master);
        }

        /// <summary>
        /// Acts only when a swap request is pending; the local record is cleared and the cancel
        /// reported locally even if no master player was found to send to.
        /// </summary>
        public void OpCameraShare_Request_Swap_Cancel(NetworkUser master)
        {
            if (!IsReady) return;

            if (LocalUser.CameraShare_State ==  NetworkUser.CameraShareState.Slave
                && LocalUser.CameraShare_Master == master
                && LocalUser.CameraShare_SwapRequestLocal != null)
            {
                foreach (var player in master.evvirelPlayers.Values)
                {
                    if (player.IsMaster)
                    {
                        opEvent(protocol.EventEnum.CameraRequest_Swap_Cancel, player.ID);
                        break;
                    }
                }
                LocalUser.CameraShare_SwapRequestLocal = null;
                OnCameraShare_AnswerSwap_Cancel(master);
            }
        }

        /// <summary>
        /// Ignored unless the given user is a slave. Tells that user's first slave player the swap
        /// is declined, clears the user's swap request flag and recounts pending swap requests.
        /// </summary>
        public void OpCameraShare_Answer_Swap_Cancel(NetworkUser slave)
        {
            if (!IsReady) return;

            if (slave.CameraShare_State != NetworkUser.CameraShareState.Slave) return;

            foreach (var player in slave.evvirelPlayers.Values)
            {
                if (player.IsSlave)
                {
                    opEvent(protocol.EventEnum.CameraAnswer_Swap_Cancel, player.ID);
                    break;
                }
            }

            slave.CameraShare_SwapRequest = false;
            computeCameraShare_SwapRequests();
        }

        /// <summary>
        /// Sends a Join command naming a master player and the local player as slave. The master
        /// player is the one with a pending join request, whose flag is cleared, or else any master
        /// player of that user; nothing happens when neither exists or this client is neither free
        /// nor a slave.
        /// </summary>
        public void OpCameraShare_JoinToMaster(NetworkUser masterUser)
        {
            if (!IsReady) return;

            if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Free &&
                LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave) return;

            EvvirelPlayer masterPlayer = null;
            foreach (var player in masterUser.evvirelPlayers.Values)
            {
                if (!player.IsIgnore && !player.IsSlave && !player.IsEditor && !player.IsDisableCameraShare && player.CameraShare_slaveJoinRequest)
                {
                    player.CameraShare_slaveJoinRequest = false;
                    masterPlayer = player;
                    break;
                }
            }
            if (masterPlayer == null)
            {
                foreach (var player in masterUser.evvirelPlayers.Values)
                {
                    if (player.IsMaster)
                    {
                        masterPlayer = player;
                        break;
                    }
                }
            }
            if (masterPlayer == null) return;

            CameraShare_Request(protocol.CameraShareCommandEnum.Join, masterPlayer, LocalEvvirelPlayer);
        }

        /// <summary>
        /// Requires a ready room, the local slave state, this exact user as master and its master
        /// player as the followed actor. After SlaveBreak is sent, MasterCameraActorID is cleared
        /// and states are recomputed locally without waiting for the server.
        /// </summary>
        public void OpCameraShare_BreakFromMaster(NetworkUser masterUser)
        {
            if (!IsReady) return;
            if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Slave) return;
            if (LocalUser.CameraShare_Master != masterUser) return;
            EvvirelPlayer masterPlayer = null;
            foreach (var player in masterUser.evvirelPlayers.Values)
            {
                if (player.IsMaster)
                {
                    masterPlayer = player;
                    break;
                }
            }
            if (masterPlayer == null) return;
            if (LocalEvvirelPlayer.MasterCameraActorID != masterPlayer.ID) return;

            CameraShare_Request(protocol.CameraShareCommandEnum.SlaveBreak, masterPlayer, LocalEvvirelPlayer);
            LocalEvvirelPlayer.MasterCameraActorID = 0;
            OnCameraShareSyncStates();
        }

        /// <summary>
        /// As master, breaks a slave that follows this client: clears that user's swap request,
        /// recounts, then sends SlaveBreak naming this client as master.
        /// </summary>
        public void OpCameraShare_BreakSlave(NetworkUser slaveUser)
        {
            if (!IsReady) return;
            if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master) return;
            EvvirelPlayer slavePlayer = null;
            foreach (var player in slaveUser.evvirelPlayers.Values)
            {
                if (player.IsSlave)
                {
                    slavePlayer = player;
                    break;
                }
            }
            if (slavePlayer == null) return;
            if (slavePlayer.MasterCameraActorID != LocalEvvirelPlayer.ID) return;

            slaveUser.CameraShare_SwapRequest = false;
            computeCameraShare_SwapRequests();

            CameraShare_Request(protocol.CameraShareCommandEnum.SlaveBreak, LocalEvvirelPlayer, slavePlayer);
        }

        /// <summary>
        /// Sends MasterBreak naming the local player as both master and slave.
        /// </summary>
        public void OpCameraShare_BreakMaster()
        {
            if (!IsReady) return;
            if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master) return;
            if (!LocalEvvirelPlayer.IsMaster) return;

            CameraShare_Request(protocol.CameraShareCommandEnum.MasterBreak, LocalEvvirelPlayer, LocalEvvirelPlayer);
        }

        /// <summary>
        /// Swaps with a slave that follows this client after clearing its pending swap request; the
        /// command names this client as master and that player as slave.
        /// </summary>
        public void OpCameraShare_SwapSlave(NetworkUser slaveUser)
        {
            if (!IsReady) return;
            if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master) return;
            EvvirelPlayer slavePlayer = null;
            foreach (var player in slaveUser.evvirelPlayers.Values)
            {
                if (player.IsSlave)
                {
                    slavePlayer = player;
                    break;
                }
            }
            if (slavePlayer == null) return;
            if (slavePlayer.MasterCameraActorID != LocalEvvirelPlayer.ID) return;

            slaveUser.CameraShare_SwapRequest = false;
            computeCameraShare_SwapRequests();

            CameraShare_Request(protocol.CameraShareCommandEnum.Swap, LocalEvvirelPlayer, slavePlayer);
        }

        /// <summary>
        /// Only this notification is wrapped in try/catch; the other camera-share notifications let
        /// subscriber exceptions propagate to their caller.
        /// </summary>
        protected virtual void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state)
        {
            try
            {
                if (CameraShare_LocalUser_State != null)
                {
                    CameraShare_LocalUser_State(state);
                }
            }catch(System.Exception e) {
                Log.Write("{0}", e.ToString());
            }
        }
        protected virtual void OnCameraShare_MasterChanged(
            NetworkUser prev,
            NetworkUser current)
        {
            if (CameraShare_MasterChanged != null)
            {
                CameraShare_MasterChanged(prev, current);
            }
        }

        protected virtual void OnCameraShare_RequestJoin(
            NetworkUser master)
        {
            if (CameraShare_RequestJoin != null)
            {
                CameraShare_RequestJoin(master);
            }
        }

        /// <summary>
        /// Events whose player cannot be mapped to a room user by nickname are ignored. This and
        /// the other player-based handlers assume CurrentEvvirelRoom is set.
        /// </summary>
        protected virtual void OnCameraShare_RequestJoin(
            EvvirelPlayer masterPlayer)
        {
            var masterUser = CurrentEvvirelRoom.GetUser(masterPlayer.NickName);
            if (masterUser != null)
            {
                masterPlayer.CameraShare_slaveJoinRequest = true;
                OnCameraShare_RequestJoin(masterUser);
            }
        }

        protected virtual void OnCameraShare_AnswerJoin_Ok(
            NetworkUser slave)
        {
            if (CameraShare_AnswerJoin_Ok != null)
            {
                CameraShare_AnswerJoin_Ok(slave);
            }
        }

        protected virtual void OnCameraShare_AnswerJoin_Cancel(
            NetworkUser slave)
        {
            if (CameraShare_AnswerJoin_Cancel != null)
            {
                CameraShare_AnswerJoin_Cancel(slave);
            }
        }

        /// <summary>
        /// Each player's cancel decrements the user's outstanding count without going below zero
        /// and raises the user-level cancel, so a user with several players can produce several
        /// cancels.
        /// </summary>
        protected virtual void OnCameraShare_AnswerJoin_Cancel(
            EvvirelPlayer slavePlayer)
        {
            var slaveUser = CurrentEvvirelRoom.GetUser(slavePlayer.NickName);
            if (slaveUser != null)
            {
                if (slaveUser.CameraShare_JoinRequests > 0) --slaveUser.CameraShare_JoinRequests;
                OnCameraShare_AnswerJoin_Cancel(slaveUser);
            }
        }

        protected virtual void OnCameraShare_RequestSwap(
            NetworkUser slave)
        {
            if (CameraShare_RequestSwap != null)
            {
                CameraShare_RequestSwap(slave);
            }
        }

        /// <summary>
        /// The flag is set and the count recomputed before subscribers run, so they see the new
        /// CameraShare_SwapRequests.
        /// </summary>
        protected virtual void OnCameraShare_RequestSwap(
            EvvirelPlayer slavePlayer)
        {
            var slaveUser = CurrentEvvirelRoom.GetUser(slavePlayer.NickName);
            if (slaveUser != null)
            {
                slaveUser.CameraShare_SwapRequest = true;
                computeCameraShare_SwapRequests();
                OnCameraShare_RequestSwap(slaveUser);
            }
        }

        protected virtual void OnCameraShare_RequestSwap_Cancel(
            NetworkUser slave)
        {
            if (CameraShare_RequestSwap_Cancel != null)
            {
                CameraShare_RequestSwap_Cancel(slave);
            }
        }
        /// <summary>
        /// Cancels only a swap request that is still pending for that user.
        /// </summary>
        protected virtual void OnCameraShare_RequestSwap_Cancel(
            EvvirelPlayer slavePlayer)
        {
            var slaveUser = CurrentEvvirelRoom.GetUser(slavePlayer.NickName);
            if (slaveUser != null && slaveUser.CameraShare_SwapRequest)
            {
                slaveUser.CameraShare_SwapRequest = false;
                computeCameraShare_SwapRequests();
                OnCameraShare_RequestSwap_Cancel(slaveUser);
            }
        }

        protected virtual void OnCameraShare_AnswerSwap_Ok(
            NetworkUser master)
        {
            if (CameraShare_AnswerSwap_Ok != null)
            {
                CameraShare_AnswerSwap_Ok(master);
            }
        }

        protected virtual void OnCameraShare_AnswerSwap_Cancel(
            NetworkUser master)
        {
            if (CameraShare_AnswerSwap_Cancel != null)
            {
                CameraShare_AnswerSwap_Cancel(master);
            }
        }

        /// <summary>
        /// The cancel is reported for the stored local swap target rather than the sender's user,
        /// and that target can be null; the record is cleared first.
        /// </summary>
        protected virtual void OnCameraShare_AnswerSwap_Cancel(
            EvvirelPlayer masterPlayer)
        {
            var masterUser = CurrentEvvirelRoom.GetUser(masterPlayer.NickName);
            if (masterUser != null)
            {
                NetworkUser tmp = LocalUser.CameraShare_SwapRequestLocal;
                LocalUser.CameraShare_SwapRequestLocal = null;
                OnCameraShare_AnswerSwap_Cancel(tmp);
            }
        }


        /// <summary>
        /// Relays to the public user events; protected internal so other types in the assembly can
        /// raise them, and virtual so subclasses can react first.
        /// </summary>
        protected internal virtual void OnNetworkUser_Joined(NetworkUser user)
        {
            if (NetworkUser_Joined != null)
            {
                NetworkUser_Joined(user);
            }
        }
        protected internal virtual void OnNetworkUser_Leaved(NetworkUser user)
        {
            if (NetworkUser_Leaved != null)
            {
                NetworkUser_Leaved(user);
            }
        }
        protected internal virtual void OnNetworkUser_SyncStates()
        {
            if (NetworkUser_SyncStates != null) NetworkUser_SyncStates();
        }


        /// <summary>
        /// Broadcasts only while ready and master; receivers apply the position only when they
        /// follow this player.
        /// </summary>
        protected void PostCameraPosition(float[] pos)
        {
            if (!IsReady) return;
            if (!LocalEvvirelPlayer.IsMaster) return;

            var op = new protocol.ObjFloats();
            op.val = new List<float>(pos);
            opEvent(protocol.EventEnum.CameraPosition, protocol.ObjFloats.SerializeToBytes(op));
        }

        /// <summary>
        /// Called from Update (post), from onEvent for the followed master (get) and from
        /// OnCameraShareSyncStates (control flag); all empty here.
        /// </summary>
        virtual protected void OnPostCameraPosition() { }
        virtual protected void OnGetCameraPosition(float[] pos) { }
        virtual protected void OnSetCameraControl(bool bRemoteControl) { }

        /// <summary>
        /// Rebuilds every room user's camera-share state from player flags, then raises the local
        /// consequences: state change, swap outcome, join request outcomes, master change and a
        /// final sync notification. Called on CameraPosition events with actorId 0, after a local
        /// break from a master, and when the room is lost.
        /// </summary>
        protected virtual void OnCameraShareSyncStates()
        {
            // Camera control is set from the local player's slave flag before the room check, so
            // it updates even with no room.
            OnSetCameraControl(LocalEvvirelPlayer.IsSlave);
            if (CurrentEvvirelRoom == null) return;

            // The previous master and state are saved before the rebuild for the comparisons at
            // the end.
            var masterPrev = LocalUser.CameraShare_Master;

            LocalUser.CameraShare_StatePrev = LocalUser.CameraShare_State;

            // All slave counts are zeroed first, because the next loop increments them for each
            // slave it finds.
            foreach (var user in CurrentEvvirelRoom.Users.Values)
            {
                user.CameraShare_Slaves = 0;
            }
            foreach (var user in CurrentEvvirelRoom.Users.Values)
            {
                int ignored = 0;
                foreach (var player in user.evvirelPlayers.Values)
                {
                    if (!player.IsIgnore && !player.IsEditor && !player.IsDisableCameraShare)
                    {
                        // Each eligible player overwrites the user's state, so with several
                        // eligible players the last one enumerated decides it.
                        user.CameraShare_State = player.IsMaster ? NetworkUser.CameraShareState.Master : NetworkUser.CameraShareState.Free;
                        if (player.IsSlave)
                        {
                            // A slave whose master player, or that player's user, cannot be found
                            // keeps the Master or Free value set above.
                            EvvirelPlayer masterPlayer = CurrentEvvirelRoom.GetPlayer(player.MasterCameraActorID);
                            if (masterPlayer != null)
                            {
                                NetworkUser masterUser = CurrentEvvirelRoom.GetUser(masterPlayer.NickName);
                                if (masterUser != null)
                                {
                                    user.CameraShare_State = NetworkUser.CameraShareState.Slave;
                                    user.CameraShare_Master = masterUser;
                                    masterUser.CameraShare_Slaves++;
                                }
                            }
                        }
                        else
                        {
                            user.CameraShare_Master = null;
                        }
                    }
                    else
                    {
                        // Ineligible players are only counted and do not change the user's state.
                        ignored++;
                        continue;
                    }
                }
                if (user.IsLocal)
                {
                    if (LocalEvvirelPlayer.IsIgnore)
                    {
                        user.CameraShare_State = NetworkUser.CameraShareState.Ignore;
                        user.CameraShare_Master = null;
                    }
                }
                else
                {
                    // Example: a remote user with two players, both editors, ends with ignored 2
                    // equal to Count 2 and becomes Ignore; a user with no players also matches, 0
                    // == 0. The local user depends only on the local player's ignore flag.
                    if (user.evvirelPlayers.Count == ignored)
                    {
                        user.CameraShare_State = NetworkUser.CameraShareState.Ignore;
                    }
                }
            }

            // Reacts only when the local state differs from the value saved before the rebuild.
            if (LocalUser.CameraShare_StatePrev != LocalUser.CameraShare_State)
            {
                if ((LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master || LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave) &&
                    LocalUser.CameraShare_StatePrev == NetworkUser.CameraShareState.Free)
                {
                    // The session start is stamped only on going from Free directly to Master or
                    // Slave.
                    LocalUser.CameraShare_SessionStartup = System.DateTime.UtcNow;
                }
                OnCameraShare_LocalUser_State(LocalUser.CameraShare_State);
                // A pending local swap request is resolved on any state change: becoming master
                // reports success, and any other new state just clears it.
                if (LocalUser.CameraShare_SwapRequestLocal != null)
                {
                    var master = LocalUser.CameraShare_SwapRequestLocal;
                    LocalUser.CameraShare_SwapRequestLocal = null;
                    if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master)
                    {
                        OnCameraShare_AnswerSwap_Ok(master);
                    }
                }
                // Incoming swap requests matter only to a master, so they are all cleared
                // otherwise; a new master flushes its delayed properties instead.
                if (LocalUser.CameraShare_State != NetworkUser.CameraShareState.Master)
                {
                    foreach (var user in CurrentEvvirelRoom.Users.Values)
                    {
                        user.CameraShare_SwapRequest = false;
                    }
                }
                else
                {
                    LocalEvvirelPlayer.FlushDelayedProps();
                }
            }
            // A pending swap whose target is no longer this client's master is cancelled.
            if (LocalUser.CameraShare_SwapRequestLocal != null && LocalUser.CameraShare_SwapRequestLocal != LocalUser.CameraShare_Master)
            {
                var master = LocalUser.CameraShare_SwapRequestLocal;
                LocalUser.CameraShare_SwapRequestLocal = null;
                OnCameraShare_AnswerSwap_Cancel(master);
            }

			// Resolves outgoing join requests for users with a nonzero count: a player now slave
			// gives Ok if it follows this client and cancel otherwise, and a player now master
			// gives cancel. The local-slave check runs after those branches, so one user can
			// receive an answer and then a further cancel.
			foreach (var __props in CurrentEvvirelRoom.Players)
			{
				EvvirelPlayer player = __props.Value;
                if (player.IsLocal) continue;

                EvvirelPlayer otherPlayer = player;

                NetworkUser otherUser = CurrentEvvirelRoom.GetUser(otherPlayer.NickName);
                if (otherUser == null) continue;

                if (otherUser.CameraShare_JoinRequests > 0)
                {
                    if (otherPlayer.IsSlave)
                    {
                        otherUser.CameraShare_JoinRequests = 0;
                        if (otherPlayer.MasterCameraActorID == LocalEvvirelPlayer.ID)
                        {
                            OnCameraShare_AnswerJoin_Ok(otherUser);
                        }
                        else
                        {
                            OnCameraShare_AnswerJoin_Cancel(otherUser);
                        }
                    }
                    else if (otherPlayer.IsMaster)
                    {
                        otherUser.CameraShare_JoinRequests = 0;
                        OnCameraShare_AnswerJoin_Cancel(otherUser);
                    }
                    if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave)
                    {
                        otherUser.CameraShare_JoinRequests = 0;
                        OnCameraShare_AnswerJoin_Cancel(otherUser);
                    }
                }
                // A remote player's incoming join request flag is dropped once that player is a
                // slave.
                if (otherPlayer.CameraShare_slaveJoinRequest)
                {
                    if (otherPlayer.IsSlave)
                    {
                        otherPlayer.CameraShare_slaveJoinRequest = false;
                    }
                }
            }

            // Swap counts are recomputed last, then the master-change and sync notifications fire.
            computeCameraShare_SwapRequests();
            if (masterPrev != LocalUser.CameraShare_Master)
            {
                OnCameraShare_MasterChanged(masterPrev, LocalUser.CameraShare_Master);
            }
            OnNetworkUser_SyncStates();
        }

        /// <summary>
        /// Recounts only while this client is master; in other states the previous count is left
        /// untouched, and LocalUser itself is never counted.
        /// </summary>
        private void computeCameraShare_SwapRequests()
        {
            if (LocalUser.CameraShare_State == NetworkUser.CameraShareState.Master)
            {
                int swapRequests = 0;
                foreach (var user in CurrentEvvirelRoom.Users.Values)
                {
                    if (user == LocalUser) continue;
                    if (user.CameraShare_SwapRequest)
                    {
                        ++swapRequests;
                    }
                }
                LocalUser.CameraShare_SwapRequests = swapRequests;
            }
        }

        /// <summary>
        /// Camera-share commands go out as an operation, not an event, carrying the command and
        /// whichever of the master and slave actor IDs are given; onOperationResponse has no case
        /// for the reply.
        /// </summary>
        private void CameraShare_Request(protocol.CameraShareCommandEnum cmd, EvvirelPlayer master, EvvirelPlayer slave)
        {
            if (!IsReady) return;

            var items = protocol.ObjItemList.New();
            items.items.Add(new protocol.ObjItem((int)protocol.ParameterEnum.CameraShare_Command, new protocol.Obj((int)cmd)));
            if (master != null)
            {
                items.items.Add(new protocol.ObjItem((int)protocol.ParameterEnum.CameraShare_MasterId, new protocol.Obj((int)master.ID)));
            }
            if (slave != null)
            {
                items.items.Add(new protocol.ObjItem((int)protocol.ParameterEnum.CameraShare_SlaveId, new protocol.Obj((int)slave.ID)));
            }
            opOperation(protocol.OperationEnum.CameraShare, protocol.ObjItemList.SerializeToBytes(items));
        }
    }
}

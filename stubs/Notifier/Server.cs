// Stand-in of the product's notification server (the live session): what the viewer's NetworkBaseClient
// (031 amazon.lib.Notifier) asks of it over a WebSocket, in the Notifier.protocol messages, and no more.
// Authenticate gives the connection an actor id (any secret is taken: no sign-in check here); the actor's
// properties are kept and sent on; JoinRoom puts the actor in a room (the project's bucket name), tells it of the
// actors there and them of it; an event goes to the actor it names, else to the others in the room, marked with
// the sender's actor id; a CameraShare operation sets the actors' master flag and followed master
// (MasterCameraActorID), sends those properties to the room and asks its clients to sync their camera-share
// states (a CameraPosition event with no actor); an empty message is the keep-alive and is answered in kind.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Notifier.protocol;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace NotifierStandIn
{
    public sealed class Server : IDisposable
    {
        readonly WebSocketServer server;
        readonly object gate = new object();
        readonly Dictionary<int, Actor> actors = new Dictionary<int, Actor>();
        int lastActorId;

        public Server(int port)
        {
            server = new WebSocketServer(IPAddress.Loopback, port, false);
            server.AddWebSocketService<Connection>("/", () => new Connection(this));
            Url = "ws://127.0.0.1:" + port;
        }

        public string Url { get; }

        public void Start() => server.Start();

        public void Dispose() => server.Stop();

        /// <summary>The rooms and the actors in them, by room name.</summary>
        public Dictionary<string, int[]> Rooms
        {
            get
            {
                lock (gate)
                    return actors.Values.Where(a => a.Room != null).GroupBy(a => a.Room).ToDictionary(g => g.Key, g => g.Select(a => a.Id).ToArray());
            }
        }

        sealed class Actor
        {
            public int Id;
            public Connection Connection;
            public string Room;
            public readonly Dictionary<int, Obj> Props = new Dictionary<int, Obj>();

            public int Flags
            {
                get => Props.TryGetValue((int)PropID.ActorFlags, out var o) && o?.asInt != null ? o.asInt.val : 0;
                set => Props[(int)PropID.ActorFlags] = new Obj(value);
            }

            public int Master
            {
                get => Props.TryGetValue((int)PropID.MasterCameraActorID, out var o) && o?.asInt != null ? o.asInt.val : 0;
                set => Props[(int)PropID.MasterCameraActorID] = new Obj(value);
            }
        }

        sealed class Connection : WebSocketBehavior
        {
            readonly Server server;
            internal Actor Actor;

            public Connection(Server server)
            {
                this.server = server;
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (!e.IsBinary)
                    return;
                var msg = Msg.Deserialize(e.RawData);
                lock (server.gate)
                    server.Handle(this, msg);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                lock (server.gate)
                    server.Drop(this);
            }

            internal void Post(Msg msg)
            {
                if (State == WebSocketState.Open)
                    Send(Msg.SerializeToBytes(msg));
            }
        }

        void Handle(Connection from, Msg msg)
        {
            if (msg.operation == null && msg.eventCode == null)
            {
                from.Post(new Msg());
                return;
            }
            if (msg.operation != null)
            {
                Operation(from, msg);
                return;
            }
            var actor = from.Actor;
            if (actor == null)
                return;
            var code = (EventEnum)msg.eventCode.val;
            if (code == EventEnum.Prop_Operation && msg.args != null)
                foreach (var item in ObjItemList.Deserialize(msg.args).items)
                    actor.Props[item.key] = item.obj;
            var relayed = new Msg { eventCode = msg.eventCode, args = msg.args, actorId = new ObjInt(actor.Id) };
            if (msg.actorId != null)
            {
                if (actors.TryGetValue(msg.actorId.val, out var to) && to.Room == actor.Room)
                    to.Connection.Post(relayed);
            }
            else
                ToRoom(actor.Room, relayed, actor);
        }

        void Operation(Connection from, Msg msg)
        {
            var op = (OperationEnum)msg.operation.val;
            var args = msg.args != null ? ObjItemList.Deserialize(msg.args).toDictionary() : new Dictionary<int, Obj>();
            var actor = from.Actor;
            switch (op)
            {
                case OperationEnum.Authenticate:
                    if (!args.TryGetValue((int)ParameterEnum.Auth_Secret, out var secret) || string.IsNullOrEmpty(secret?.asString))
                    {
                        from.Post(new Msg { operation = msg.operation, returnCode = new ObjInt((int)ReturnEnum.AuthenticationFailed) });
                        return;
                    }
                    if (actor == null)
                    {
                        actor = new Actor { Id = ++lastActorId, Connection = from };
                        from.Actor = actor;
                        actors[actor.Id] = actor;
                    }
                    from.Post(new Msg { operation = msg.operation, actorId = new ObjInt(actor.Id) });
                    return;
                case OperationEnum.Unique:
                case OperationEnum.Logout:
                    return;
            }
            if (actor == null)
            {
                from.Post(new Msg { operation = msg.operation, returnCode = new ObjInt((int)ReturnEnum.OperationNotAllowedInCurrentState) });
                return;
            }
            switch (op)
            {
                case OperationEnum.JoinRoom:
                    Leave(actor);
                    actor.Room = args[(int)ParameterEnum.JoinRoom_RoomName].asString;
                    var reply = ObjItemList.New();
                    reply.items.Add(new ObjItem((int)ParameterEnum.JoinRoom_RoomName, new Obj(actor.Room)));
                    from.Post(new Msg { operation = msg.operation, args = ObjItemList.SerializeToBytes(reply) });
                    foreach (var other in actors.Values.Where(a => a != actor && a.Room == actor.Room).ToList())
                    {
                        from.Post(JoinEvent(other));
                        other.Connection.Post(JoinEvent(actor));
                    }
                    return;
                case OperationEnum.LeaveRoom:
                    Leave(actor);
                    from.Post(new Msg { operation = msg.operation });
                    return;
                case OperationEnum.CameraShare:
                    CameraShare(actor, (CameraShareCommandEnum)args[(int)ParameterEnum.CameraShare_Command].asInt.val,
                        Find(args, ParameterEnum.CameraShare_MasterId), Find(args, ParameterEnum.CameraShare_SlaveId));
                    return;
            }
        }

        Actor Find(Dictionary<int, Obj> args, ParameterEnum key)
        {
            return args.TryGetValue((int)key, out var id) && id?.asInt != null && actors.TryGetValue(id.asInt.val, out var a) ? a : null;
        }

        // The camera-share commands, as the clients ask them (NetworkBaseClient.OpCameraShare_*): Join (the slave
        // follows the master), SlaveBreak (the slave stops following), MasterBreak (the master's followers are let go),
        // Swap (the slave leads the master's followers and the master follows it).
        void CameraShare(Actor by, CameraShareCommandEnum command, Actor master, Actor slave)
        {
            if (master == null || slave == null || master.Room != by.Room || slave.Room != by.Room)
                return;
            var changed = new List<Actor> { master, slave };
            const int masterFlag = (int)ActorFlag.Master;
            switch (command)
            {
                case CameraShareCommandEnum.Join:
                    slave.Master = master.Id;
                    master.Flags |= masterFlag;
                    break;
                case CameraShareCommandEnum.SlaveBreak:
                    slave.Master = 0;
                    if (!actors.Values.Any(a => a.Master == master.Id))
                        master.Flags &= ~masterFlag;
                    break;
                case CameraShareCommandEnum.MasterBreak:
                    foreach (var follower in actors.Values.Where(a => a.Master == master.Id))
                    {
                        follower.Master = 0;
                        changed.Add(follower);
                    }
                    master.Flags &= ~masterFlag;
                    break;
                case CameraShareCommandEnum.Swap:
                    foreach (var follower in actors.Values.Where(a => a.Master == master.Id && a != slave))
                    {
                        follower.Master = slave.Id;
                        changed.Add(follower);
                    }
                    slave.Master = 0;
                    slave.Flags |= masterFlag;
                    master.Flags &= ~masterFlag;
                    master.Master = slave.Id;
                    break;
            }
            foreach (var actor in changed.Distinct())
                ToRoom(by.Room, PropsEvent(actor), null);
            ToRoom(by.Room, new Msg { eventCode = new ObjInt((int)EventEnum.CameraPosition) }, null);
        }

        void Leave(Actor actor)
        {
            if (actor.Room == null)
                return;
            var room = actor.Room;
            actor.Room = null;
            ToRoom(room, new Msg { eventCode = new ObjInt((int)EventEnum.Leave_Operation), actorId = new ObjInt(actor.Id) }, null);
            var followers = actors.Values.Where(a => a.Master == actor.Id && a.Room == room).ToList();
            foreach (var follower in followers)
            {
                follower.Master = 0;
                ToRoom(room, PropsEvent(follower), null);
            }
            if (followers.Count > 0)
                ToRoom(room, new Msg { eventCode = new ObjInt((int)EventEnum.CameraPosition) }, null);
        }

        void Drop(Connection connection)
        {
            var actor = connection.Actor;
            if (actor == null)
                return;
            Leave(actor);
            actors.Remove(actor.Id);
        }

        static Msg JoinEvent(Actor actor) => new Msg { eventCode = new ObjInt((int)EventEnum.Join_Operation), actorId = new ObjInt(actor.Id), args = PropsBytes(actor) };

        static Msg PropsEvent(Actor actor) => new Msg { eventCode = new ObjInt((int)EventEnum.Prop_Operation), actorId = new ObjInt(actor.Id), args = PropsBytes(actor) };

        static byte[] PropsBytes(Actor actor)
        {
            var list = ObjItemList.New();
            foreach (var prop in actor.Props)
                list.items.Add(new ObjItem(prop.Key, prop.Value));
            return ObjItemList.SerializeToBytes(list);
        }

        void ToRoom(string room, Msg msg, Actor except)
        {
            if (room == null)
                return;
            foreach (var actor in actors.Values.Where(a => a.Room == room && a != except).ToList())
                actor.Connection.Post(msg);
        }
    }
}

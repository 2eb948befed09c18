/*
 * Keeps one actor's properties in CustomProperties, keyed by protocol.PropID values and this
 * program's own Property values. The Flags and MasterCameraActorID setters write through setProp;
 * for the local player, setProp also queues the change in delayedProps. FlushDelayedProps drains
 * that queue into one client.OpProps call. CacheProperties applies values that came from the
 * server to the dictionary and the typed fields without queuing them, so they are not sent back.
 * Master properties live in a separate dictionary: SetMasterProperties stores them and sends them
 * at once, while CacheMasterProperties only stores them.
 */
using System.Collections.Generic;
using protocol = global::Notifier.protocol;

namespace amazon.lib.Notifier
{
    /// <summary>
    /// One notifier actor (a program of a user) with its properties. The local player's property
    /// changes are kept until FlushDelayedProps sends them.
    /// </summary>
    public class EvvirelPlayer
    {
        /// <summary>
        /// Property keys of this program beyond protocol.PropID.
        /// </summary>
        public enum Property
        {
            /// <summary>
            /// Shares the int key space of CustomProperties with protocol.PropID, so this value
            /// must not equal any PropID value.
            /// </summary>
            LocalType = 100,
        }

        public enum PlayerType
        {
            Reader = 0,
            Writer = 1,
        }

        readonly NetworkBaseClient client;
        /// <summary>
        /// Holds only the latest value per key since the last flush; every access locks this
        /// dictionary itself.
        /// </summary>
        readonly Dictionary<int, protocol.Obj> delayedProps = new Dictionary<int, protocol.Obj>();

        public EvvirelPlayer(NetworkBaseClient client, int id, bool isLocal)
        {
            this.client = client;
            ID = id;
            IsLocal = isLocal;
            CustomProperties = new Dictionary<int, protocol.Obj>();
            MasterProperties = new Dictionary<int, protocol.Obj>();
            // Only the local player gets these defaults, set directly rather than through setProp,
            // so none of them are queued for the first flush. Remote players start empty and fill
            // through CacheProperties.
            if (isLocal)
            {
                CustomProperties[(int)protocol.PropID.NickName] = new protocol.Obj("");
                CustomProperties[(int)protocol.PropID.AppVersion] = new protocol.Obj("");
                CustomProperties[(int)protocol.PropID.FirstName] = new protocol.Obj("");
                CustomProperties[(int)protocol.PropID.LastName] = new protocol.Obj("");
                CustomProperties[(int)protocol.PropID.AvatarUrl] = new protocol.Obj("");
                CustomProperties[(int)protocol.PropID.EMail] = new protocol.Obj("");
                CustomProperties[(int)protocol.PropID.ActorFlags] = new protocol.Obj(0);
                CustomProperties[(int)protocol.PropID.MasterCameraActorID] = new protocol.Obj(0);
                CustomProperties[(int)Property.LocalType] = new protocol.Obj((int)PlayerType.Reader);
            }
        }

        public int ID { get; private set; }
        public bool IsLocal { get; private set; }
        public string NickName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string AvatarUrl { get; set; }
        public string EMail { get; set; }
        public bool CameraShare_slaveJoinRequest { get; set; }

        public Dictionary<int, protocol.Obj> CustomProperties { get; private set; }
        public Dictionary<int, protocol.Obj> MasterProperties { get; private set; }

        protocol.ActorFlag flags;
        public protocol.ActorFlag Flags
        {
            get { return flags; }
            set
            {
                flags = value;
                setProp((int)protocol.PropID.ActorFlags, new protocol.Obj((int)value));
            }
        }

        int masterCameraActorID;
        public int MasterCameraActorID
        {
            get { return masterCameraActorID; }
            set
            {
                masterCameraActorID = value;
                setProp((int)protocol.PropID.MasterCameraActorID, new protocol.Obj(value));
            }
        }

        public bool IsMaster { get { return (flags & protocol.ActorFlag.Master) != 0; } }
        /// <summary>
        /// A master camera actor id of 0 means the player follows no master.
        /// </summary>
        public bool IsSlave { get { return masterCameraActorID != 0; } }
        public bool IsIgnore { get { return (flags & protocol.ActorFlag.Ignore) != 0; } }
        public bool IsEditor { get { return (flags & protocol.ActorFlag.Editor) != 0; } }
        public bool IsDisableCameraShare { get { return (flags & protocol.ActorFlag.DisableCameraShare) != 0; } }

        void setProp(int key, protocol.Obj value)
        {
            // Every player's dictionary is updated, but only the local player queues the change.
            // Setting the same key twice before a flush sends only the second value.
            CustomProperties[key] = value;
            if (IsLocal)
                lock (delayedProps)
                    delayedProps[key] = value;
        }

        /// <summary>
        /// Changes only the id; properties and queued changes are kept.
        /// </summary>
        public void changeLocalID(int id)
        {
            ID = id;
        }

        /// <summary>
        /// Sends the local property changes made since the last flush.
        /// </summary>
        public void FlushDelayedProps()
        {
            Dictionary<int, protocol.Obj> props;
            lock (delayedProps)
            {
                if (delayedProps.Count == 0)
                    return;
                // The queue is copied and cleared under the lock, and OpProps runs outside it. A
                // change made while the send runs goes into the next flush.
                props = new Dictionary<int, protocol.Obj>(delayedProps);
                delayedProps.Clear();
            }
            client.OpProps(props);
        }

        /// <summary>
        /// Takes properties that came from the server.
        /// </summary>
        public void CacheProperties(Dictionary<int, protocol.Obj> props)
        {
            if (props == null)
                return;
            foreach (var kv in props)
            {
                // The raw value is stored even for keys the switch ignores, such as LocalType.
                CustomProperties[kv.Key] = kv.Value;
                var obj = kv.Value;
                switch ((protocol.PropID)kv.Key)
                {
                    case protocol.PropID.NickName: NickName = obj?.asString; break;
                    case protocol.PropID.FirstName: FirstName = obj?.asString; break;
                    case protocol.PropID.LastName: LastName = obj?.asString; break;
                    case protocol.PropID.AvatarUrl: AvatarUrl = obj?.asString; break;
                    case protocol.PropID.EMail: EMail = obj?.asString; break;
                    // The backing fields are set directly rather than through the properties, so
                    // server values are not queued. A missing or non-integer value gives 0: no
                    // flags, and no master camera actor.
                    case protocol.PropID.ActorFlags: flags = (protocol.ActorFlag)(obj?.asInt?.val ?? 0); break;
                    case protocol.PropID.MasterCameraActorID: masterCameraActorID = obj?.asInt?.val ?? 0; break;
                }
            }
        }

        public void CacheMasterProperties(Dictionary<int, protocol.Obj> props)
        {
            if (props == null)
                return;
            // Merges into the existing entries; older keys stay until ClearMasterProperties runs.
            foreach (var kv in props)
                MasterProperties[kv.Key] = kv.Value;
        }

        /// <summary>
        /// The master's shared view state; sent to the room at once.
        /// </summary>
        public void SetMasterProperties(Dictionary<int, protocol.Obj> props)
        {
            CacheMasterProperties(props);
            client.OpMasterProps(props);
        }

        public void ClearMasterProperties()
        {
            MasterProperties.Clear();
        }
    }
}

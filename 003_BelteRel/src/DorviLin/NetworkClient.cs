/*
 * Extends the notifier network client in two ways: each user remembers the profile and
 * camera-share values it last reported and can list which have changed, and incoming operation
 * messages are routed by command number. NetworkUserExt.update compares cached copies with the
 * current properties, refreshes the cache and writes only the changed fields into a JSON object.
 * The client calls update when a user joins or leaves, for every room user on a state sync, and
 * for the local user when its camera-share state changes. _OpEvent reads a command number and an
 * optional user id from a message, looks the user up in the current room and calls the matching
 * base operation.
 */
using amazon.lib.Notifier;
using LitJson;
using Notifier.protocol;
using System;

namespace DorviLin
{
    public class NetworkUserExt : NetworkUser
    {
        /// <summary>
        /// Public because _OpEvent reads the message's user id under this same key.
        /// </summary>
        public const string userId = "userId";
        const string isLocal = "isLocal";
        const string firstName = "firstName";
        const string lastName = "lastName";

        const string cameraShare_StatePrev = "cameraShare_StatePrev";
        public const string cameraShare_State = "cameraShare_State";
        const string cameraShare_Master = "cameraShare_Master";
        const string cameraShare_JoinRequests = "cameraShare_JoinRequests";
        const string cameraShare_Slaves = "cameraShare_Slaves";
        const string cameraShare_SwapRequest = "cameraShare_SwapRequest";

        // current update variables
        public string _UserId = null;
        public bool _IsLocal = false;
        public string _FirstName = null;
        public string _LastName = null;
        /// <summary>
        /// Caches start at 0, null or false, so the first update reports only properties that
        /// differ from these defaults, such as the user id, which is never empty when update gets
        /// past its first check.
        /// </summary>
        public CameraShareState _CameraShare_StatePrev = 0;
        public CameraShareState _CameraShare_State = 0;
        public NetworkUser _CameraShare_Master = null;
        public int _CameraShare_JoinRequests = 0;
        public int _CameraShare_Slaves = 0;
        public bool _CameraShare_SwapRequest = false;

        /// <summary>
        /// Returns false with the cache untouched when UserId is empty; otherwise returns true if
        /// any field changed. Each changed field is copied into the cache as it is written, so a
        /// second call with nothing new returns false and leaves data empty. For example, if only
        /// the camera-share state moved from 0 to 2, data holds just that key with value 2.
        /// </summary>
        public bool update(out JsonData data)
        {
            bool update = false;
            data = new JsonData();

            if(string.IsNullOrEmpty(this.UserId))
                return false;

            // base message fields
            if (_UserId != this.UserId)
            {
                _UserId = this.UserId;
                data["userId"] = this.UserId;
                update = true;
            }

            if(_IsLocal != this.IsLocal)
            {
                _IsLocal = this.IsLocal;
                data[isLocal] = this.IsLocal;
                update = true;
            }

            if (_FirstName != this.FirstName) {
                _FirstName = this.FirstName;
                data[firstName] = this.FirstName;
                update = true;
            }
            if (_LastName != this.LastName)
            {
                _LastName = this.LastName;
                data[lastName] = this.LastName;
                update = true;
            }

            // custom fields
            if (_CameraShare_StatePrev != this.CameraShare_StatePrev)
            {
                _CameraShare_StatePrev = this.CameraShare_StatePrev;
                // Enum states are stored as their integer values in the JSON.
                data[cameraShare_StatePrev] = (int) this.CameraShare_StatePrev;
                update = true;
            }

            if (_CameraShare_State != this.CameraShare_State)
            {
                _CameraShare_State = this.CameraShare_State;
                data[cameraShare_State] = (int) this.CameraShare_State;
                update = true;
            }

            // The master is compared by reference, and the JSON carries its UserId, or an empty
            // string once the master is cleared.
            if (_CameraShare_Master != this.CameraShare_Master)
            {
                _CameraShare_Master = this.CameraShare_Master;
                data[cameraShare_Master] = this.CameraShare_Master != null ? this.CameraShare_Master.UserId : "";
                update = true;
            }

            if (_CameraShare_JoinRequests != this.CameraShare_JoinRequests)
            {
                _CameraShare_JoinRequests = this.CameraShare_JoinRequests;
                data[cameraShare_JoinRequests] = (int)this.CameraShare_JoinRequests;
                update = true;
            }

            if (_CameraShare_Slaves != this.CameraShare_Slaves)
            {
                _CameraShare_Slaves = this.CameraShare_Slaves;
                data[cameraShare_Slaves] = (int)this.CameraShare_Slaves;
                update = true;
            }

            if (_CameraShare_SwapRequest != this.CameraShare_SwapRequest)
            {
                _CameraShare_SwapRequest = this.CameraShare_SwapRequest;
                data[cameraShare_SwapRequest] = this.CameraShare_SwapRequest;
                update = true;
            }

            return update;
        }

        public NetworkUserExt(string userId, string firstName, string lastName, string avatarUrl, string eMail)
            : base(userId, firstName, lastName, avatarUrl, eMail) { }
    }

    public class NetworkClient : NetworkBaseClient
    {
        /// <summary>
        /// Null when the shared base instance is not a NetworkClient.
        /// </summary>
        public static NetworkClient Client { get { return NetworkBaseClient.Instance as NetworkClient; } }

        public enum _OnCmd
        {
            OnNetworkUser_SyncStates,
            OnNetworkUser_Joined,
            OnNetworkUser_Leaved,
            OnNetworkUser_Sync,

            OnCameraShare_LocalUser_State,

            OnCameraShare_RequestJoin,
            OnCameraShare_AnswerJoin_Ok,
            OnCameraShare_AnswerJoin_Cancel,

            OnCameraShare_RequestSwap,
            OnCameraShare_AnswerSwap_Ok,
            OnCameraShare_AnswerSwap_Cancel,

            OnSetCameraControl,
            OnGetCameraPosition
        }

        /// <summary>
        /// Commands travel as integers under the opCmd key and are read back by declaration order
        /// from 0, so reordering or inserting members changes what a received number means.
        /// </summary>
        public enum _OpCmd
        {
            // camera share messages
            OpCameraShare_Request_Join,
            OpCameraShare_Answer_Join_Cancel,

            OpCameraShare_Request_Swap,
            OpCameraShare_Answer_Swap_Cancel,

            OpCameraShare_JoinToMaster,
            OpCameraShare_BreakFromMaster,
            OpCameraShare_BreakSlave,
            OpCameraShare_BreakMaster,
            OpCameraShare_SwapSlave,

            // custom messages
            OpCameraPosition
        }

        const string onCmd = "onCmd";
        const string opCmd = "opCmd";
        const string remoteControl = "remote";
        const string cameraPosition = "campos";

        /// <summary>
        /// The local player is set up as a Writer-type player with the JOIN_AS_NONUSER flag when
        /// the client is constructed.
        /// </summary>
        public NetworkClient()
        {
            LocalEvvirelPlayer.CustomProperties[(int)EvvirelPlayer.Property.LocalType].asInt.val = (int)EvvirelPlayer.PlayerType.Writer;
            LocalEvvirelPlayer.Flags = ActorFlag.JOIN_AS_NONUSER;
        }

        /// <summary>
        /// Every user the base client creates is a NetworkUserExt, which the handlers below rely on
        /// when casting with as.
        /// </summary>
        public override NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
        {
            return new NetworkUserExt(userId, firstName, lastName, avatarUrl, eMail);
        }

        /// <summary>
        /// Refreshing the cache on join means later syncs report only changes made after joining;
        /// users with no id are skipped.
        /// </summary>
        protected internal override void OnNetworkUser_Joined(NetworkUser user)
        {
            NetworkUserExt userExtend = user as NetworkUserExt;
            if (!string.IsNullOrEmpty(userExtend.UserId))
            {
                JsonData eventArgs;
                userExtend.update(out eventArgs);
            }
        }

        protected internal override void OnNetworkUser_Leaved(NetworkUser user)
        {
            NetworkUserExt userExtend = user as NetworkUserExt;
            if (!string.IsNullOrEmpty(userExtend.UserId))
            {
                JsonData eventArgs;
                userExtend.update(out eventArgs);
            }
        }

        /// <summary>
        /// Brings every room user's cache up to date; with no current room nothing happens.
        /// </summary>
        protected internal override void OnNetworkUser_SyncStates()
        {
            if (CurrentEvvirelRoom != null)
            {
                foreach (NetworkUser user in CurrentEvvirelRoom.Users.Values)
                {
                    JsonData eventArgs;
                    (user as NetworkUserExt).update(out eventArgs);
                }
            }
        }

        /// <summary>
        /// The data must hold an integer under opCmd. The user id is optional: user stays null when
        /// it is missing, when there is no room, or when the room has no such user, and that null
        /// is passed on to the operation.
        /// </summary>
        protected internal void _OpEvent(JsonData data)
        {
            var cmd = (_OpCmd)data[opCmd].GetInt();
            string userId = null;
            NetworkUser user = null;

            if (data.TryGetValue(NetworkUserExt.userId, out userId) && CurrentEvvirelRoom != null)
                CurrentEvvirelRoom.Users.TryGetValue(userId, out user);

            switch (cmd)
            {
                // Join and swap requests are followed by a room-wide state sync so each user's
                // cache is refreshed right after the request is handled.
                case _OpCmd.OpCameraShare_Request_Join:
                    {
                        OpCameraShare_Request_Join(user);
                        OnNetworkUser_SyncStates();
                    }
                    break;

                case _OpCmd.OpCameraShare_Answer_Join_Cancel:
                    OpCameraShare_Answer_Join_Cancel(user);
                    break;

                case _OpCmd.OpCameraShare_Request_Swap:
                    {
                        OpCameraShare_Request_Swap(user);
                        OnNetworkUser_SyncStates();
                    }
                    break;

                case _OpCmd.OpCameraShare_Answer_Swap_Cancel:
                    OpCameraShare_Answer_Swap_Cancel(user);
                    break;

                case _OpCmd.OpCameraShare_JoinToMaster:
                    OpCameraShare_JoinToMaster(user);
                    break;

                case _OpCmd.OpCameraShare_BreakFromMaster:
                    OpCameraShare_BreakFromMaster(user);
                    break;

                case _OpCmd.OpCameraShare_BreakSlave:
                    OpCameraShare_BreakSlave(user);
                    break;

                // This operation takes no user, so any user id in the message is not passed on.
                case _OpCmd.OpCameraShare_BreakMaster:
                    OpCameraShare_BreakMaster();
                    break;

                case _OpCmd.OpCameraShare_SwapSlave:
                    OpCameraShare_SwapSlave(user);
                    break;

                case _OpCmd.OpCameraPosition:
                    OpCameraPosition(data);
                    break;

                // Command numbers outside the enum are ignored.
                default:
                    break;
            }
        }

        protected override void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state)
        {
            // Refreshes only the local user's cache when its camera-share state changes.
            JsonData eventArgs;
            (LocalUser as NetworkUserExt).update(out eventArgs);
        }

        protected override void OnCameraShare_RequestJoin(NetworkUser master)
        {
            
        }

        protected override void OnCameraShare_AnswerJoin_Ok(NetworkUser slave)
        {
            
        }

        protected override void OnCameraShare_AnswerJoin_Cancel(NetworkUser slave)
        {
           
        }

        protected override void OnCameraShare_RequestSwap(NetworkUser slave)
        {
            
        }

        protected override void OnCameraShare_AnswerSwap_Ok(NetworkUser master)
        {
            
        }

        protected override void OnCameraShare_AnswerSwap_Cancel(NetworkUser master)
        {
            
        }

        protected override void OnSetCameraControl(bool bRemoteControl)
        {
            
        }

        /*
         * CameraPosition
         */
        float[] cameraPos = null;

        protected override void OnGetCameraPosition(float[] raw)
        {
            
        }

        void OpCameraPosition(JsonData args)
        {
            
        }

        protected override void OnPostCameraPosition()
        {
            // Nothing is posted while cameraPos is null.
            if (cameraPos == null)
                return;

            PostCameraPosition(cameraPos);
        }



        /// <summary>
        /// Always false for this client.
        /// </summary>
        protected override bool IsConnectionEnable { get => false; }

       
    }
}

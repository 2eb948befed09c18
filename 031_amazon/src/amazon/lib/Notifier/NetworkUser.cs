/*
 * Describes one person in the notifier room with contact details and camera-sharing state. The
 * person's EvvirelPlayer instances are stored in evvirelPlayers by actor id. ToString shows the
 * first name, last name and user id.
 */
using System;
using System.Collections.Generic;

namespace amazon.lib.Notifier
{
    /// <summary>
    /// A person in the notifier room. One user may be present with several players (one per
    /// program); players are matched to users by NickName, which holds the user id.
    /// </summary>
    public class NetworkUser
    {
        public enum CameraShareState
        {
            None,
            Off,
            Free,
            Master,
            Slave,
            Lead,
            Ignore,
            Busy,
            /// <summary>
            /// Alias names share the value of the member they name, so Buzy equals Busy and each
            /// CameraShare_ name equals its short form.
            /// </summary>
            Buzy = Busy,
            HOST,
            Observed,
            WatchAndCreate,
            active,
            RequestToMaster,
            CameraShare_Free = Free,
            CameraShare_Master = Master,
            CameraShare_Slave = Slave,
            CameraShare_RequestToMaster = RequestToMaster,
        }

        public NetworkUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
        {
            UserId = userId;
            FirstName = firstName;
            LastName = lastName;
            AvatarUrl = avatarUrl;
            EMail = eMail;
        }

        public string UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string AvatarUrl { get; set; }
        public string EMail { get; set; }
        public bool IsLocal { get; internal set; }
        /// <summary>
        /// Returns UserId, so both names always give the same value.
        /// </summary>
        public string ID { get { return UserId; } }

        /// <summary>
        /// This user's players, by actor id.
        /// </summary>
        public readonly Dictionary<int, EvvirelPlayer> evvirelPlayers = new Dictionary<int, EvvirelPlayer>();

        /// <summary>
        /// A new user starts in the Free state, with None as its previous state.
        /// </summary>
        public CameraShareState CameraShare_State { get; set; } = CameraShareState.Free;
        public CameraShareState CameraShare_StatePrev { get; set; } = CameraShareState.None;
        public NetworkUser CameraShare_Master { get; set; }
        public int CameraShare_Slaves { get; set; }
        public int CameraShare_JoinRequests { get; set; }
        public bool CameraShare_SwapRequest { get; set; }
        public NetworkUser CameraShare_SwapRequestLocal { get; set; }
        public int CameraShare_SwapRequests { get; set; }
        public DateTime CameraShare_SessionStartup { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} ({2})", FirstName, LastName, UserId);
        }
    }
}

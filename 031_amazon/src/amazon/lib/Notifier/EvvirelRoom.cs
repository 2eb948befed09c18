using System.Collections.Generic;

namespace amazon.lib.Notifier
{
    /// <summary>
    /// The room of one project: its players by actor id and its users by user id (NickName).
    /// </summary>
    public class EvvirelRoom
    {
        readonly NetworkBaseClient client;

        public EvvirelRoom(NetworkBaseClient client, string name)
        {
            this.client = client;
            Name = name;
        }

        public string Name { get; private set; }
        public readonly Dictionary<int, EvvirelPlayer> Players = new Dictionary<int, EvvirelPlayer>();
        public readonly Dictionary<string, NetworkUser> Users = new Dictionary<string, NetworkUser>();

        public EvvirelPlayer GetPlayer(int id)
        {
            EvvirelPlayer player;
            Players.TryGetValue(id, out player);
            return player;
        }

        public NetworkUser GetUser(string userId)
        {
            if (userId == null)
                return null;
            NetworkUser user;
            Users.TryGetValue(userId, out user);
            return user;
        }

        /// <summary>
        /// Adds the player and its user; a user seen for the first time is announced as joined.
        /// </summary>
        public void StorePlayer(EvvirelPlayer player)
        {
            Players[player.ID] = player;
            string userId = player.NickName ?? "";
            var user = GetUser(userId);
            bool isNew = user == null;
            if (isNew)
            {
                if (player.IsLocal && client.LocalUser != null)
                    user = client.LocalUser;
                else
                    user = client.CreateUser(userId, player.FirstName, player.LastName, player.AvatarUrl, player.EMail);
                user.IsLocal = player.IsLocal;
                Users[userId] = user;
            }
            user.evvirelPlayers[player.ID] = player;
            if (isNew)
                client.OnNetworkUser_Joined(user);
        }

        /// <summary>
        /// Removes the player; a user with no players left is announced as leaving.
        /// </summary>
        public void RemovePlayer(EvvirelPlayer player)
        {
            Players.Remove(player.ID);
            var user = GetUser(player.NickName ?? "");
            if (user == null)
                return;
            user.evvirelPlayers.Remove(player.ID);
            if (user.evvirelPlayers.Count == 0)
            {
                Users.Remove(player.NickName ?? "");
                client.OnNetworkUser_Leaved(user);
            }
        }
    }
}

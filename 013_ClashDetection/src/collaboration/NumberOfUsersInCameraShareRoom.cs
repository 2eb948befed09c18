using aux;
using UnityEngine;

namespace collaboration
{
    /// <summary>
    /// The number of users in the project's camera-share room (the network client's current room);
    /// 0 while the client is not connected to one.
    /// </summary>
    public class NumberOfUsersInCameraShareRoom : MonoBehaviour
    {
        public int UserCount
        {
            get
            {
                var client = Singleton<NetworkControl>.Instance.Client;
                var room = client != null && client.IsReady ? client.CurrentEvvirelRoom : null;
                return room?.Users.Count ?? 0;
            }
        }
    }
}

/*
 * Connection lifecycle states of a notifier client, ordered from Uninitialized through connecting,
 * authenticating and joining to Disconnected.
 */
namespace amazon.lib.Notifier
{
    public enum ClientState : int
    {
        Uninitialized = 0,
        Connecting = 1,
        Connected = 2,
        Authenticating = 3,
        JoinedLobby = 4,
        Joining = 5,
        Joined = 6,
        Leaving = 7,
        Disconnecting = 8,
        Disconnected = 9,
    }
}

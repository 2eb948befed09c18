/*
 * OSC receive and send mode choices, one enum for each direction.
 */
using UnityEngine;

public enum OscReceiveMode
{
    UnicastBroadcast,
    UnicastBroadcastMulticast,
}
public enum OscSendMode
{
    UnicastToSelf,
    Unicast,
    Broadcast,
    Multicast
}

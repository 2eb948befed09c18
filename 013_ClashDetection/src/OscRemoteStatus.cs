using UnityEngine;

// Tracking data OSC remote status
public enum OscRemoteStatus {
    Connected,
    Disconnected,
    /// <summary>
    /// Unknown means the status has not been found yet.
    /// </summary>
    Unknown
};

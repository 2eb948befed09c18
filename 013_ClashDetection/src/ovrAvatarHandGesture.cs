// Gesture a given hand is formed into
public enum ovrAvatarHandGesture
{
    /// <summary>
    /// Count comes last.
    /// </summary>
    Default,
    GripSphere,
    GripCube,
    Count,
}

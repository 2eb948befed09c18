// New in the build: written from its caller (NetworkClient: the local player's do-not-disturb property).
/// <summary>
/// The viewer's own actor properties in the notifier room, beside the notifier's PropertyId (1-29, whose
/// numbers are wire identifiers): DoNotDisturbMode takes the next free id.
/// </summary>
public static class Props
{
    public enum PropIds
    {
        DoNotDisturbMode = 30,
    }

    /// <summary>How the other users' sharing reaches a user who works in do-not-disturb mode.</summary>
    public enum DoNotDisturbMode
    {
        Off,
        Skip,
    }
}

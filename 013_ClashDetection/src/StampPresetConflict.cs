/*
 * Holds an immutable pair: the preset already present and the incoming preset that clashes with
 * it.
 */
using vim;

public sealed class StampPresetConflict
{
    public MarkerPreset ExistPreset { get; private set; }
    public MarkerPreset ConflictedPreset { get; private set; }

    public StampPresetConflict(MarkerPreset existPreset, MarkerPreset conflictedPreset)
    {
        ExistPreset = existPreset;
        ConflictedPreset = conflictedPreset;
    }
}

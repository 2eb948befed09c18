/// <summary>
/// Holds the text shown for a preset import conflict and the state of its apply-to-all toggle.
/// </summary>
public sealed class StampsPresetConflictData
{
    public string ConflictTitle { get; set; }
    public string SecondConflictText { get; set; }
    public string SkipText { get; set; }
    public string ImportText { get; set; }
    public string ApplyToAllText { get; set; }
    public string ConflictText { get; set; }
    public bool ApplyToAllSelected { get; set; }
    public bool ShowApplyToAllToggle { get; set; }
}

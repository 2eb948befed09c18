/*
 * Test-panel column kinds, separate from the results-panel eHeaderType; EnumLength, value 19,
 * equals the nineteen real columns.
 */
namespace ClashDetection.TestPanel
{
    public enum eHeaderType
    {
        CDStatus,
        ITSync,
        Access,
        Clashes,
        Groups,
        Clashing,
        Resolved,
        New,
        Issues,
        Stamp,
        Assignee,
        Priority,
        Deadline,
        CreatedAt,
        CreatedBy,
        ClashDetectionAt,
        ClashDetectionBy,
        SyncWithITAt,
        SyncWithITBy,
        EnumLength
    }
}

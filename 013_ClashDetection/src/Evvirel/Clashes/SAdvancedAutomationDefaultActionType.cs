// New in the build: written from its callers (AdvancedAutomationPopupTab, which stores the default action of the
// advanced issue automation in SAdvancedAutomationData.Action).
namespace Evvirel.Clashes
{
    /// <summary>
    /// What the advanced issue automation does with a clash no rule matched: nothing, or create an issue.
    /// </summary>
    public enum SAdvancedAutomationDefaultActionType
    {
        NONE = 0,
        CREATE_ISSUE = 1,
    }
}

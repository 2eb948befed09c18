// New in the build: written from its callers (AdvancedClashAutomator's condition checks, the advanced issue
// automation's condition pickers and defaults).
namespace Evvirel.Clashes
{
    /// <summary>
    /// Values of SAdvancedAutomationCondition.AdvancedAutomationCondition: whether any, no or all of the clashing
    /// objects (of both sides, of side A or of side B) lie in the condition's search sets.
    /// </summary>
    public enum SAdvancedAutomationConditionEnum
    {
        AnyObject = 0, SearchsetsContain = AnyObject,
        AnyObjectA = 1,
        AnyObjectB = 2,
        NoObjects = 3,
        NoObjectsA = 4,
        NoObjectsB = 5,
        AllObjects = 6,
        AllObjectsA = 7,
        AllObjectsB = 8,
    }

    /// <summary>
    /// Values of SAdvancedAutomationCondition.LogicalOP: how a condition joins the result of the ones before it.
    /// </summary>
    public enum SLogicalOPEnum
    {
        Or = 0,
        And = 1,
    }
}

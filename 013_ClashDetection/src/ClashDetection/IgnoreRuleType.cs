// New in the build: written from its callers (IgnoreClashesFieldController, IgnoreClashesData) and the rule types
// SceneBuilder applies to a clash test (0 objects of the sets on both sides, 1 as object A, 2 as object B).
namespace ClashDetection
{
    /// <summary>
    /// Ignore rule types that name search sets whose objects a clash test leaves out (ClashTestIgnoreRule.RuleType).
    /// </summary>
    public enum IgnoreRuleType
    {
        BETWEEN_SELECTIONS = 0,
        INTERNAL_SELECTION = 1,
        EXTERNAL_SELECTION = 2,
    }
}

using aux;
using Evvirel.Clashes;
using System;

namespace ClashDetection.IssueAutomation.Advanced
{
    /// <summary>
    /// Factory for fresh rule, condition and action values used when creating or resetting rules.
    /// </summary>
    public static class AdvancedAutomationDefaults
    {
        // Used to create a starting/empty value
        public static SAdvancedAutomationRule GetRuleData(int id)
        {
            // A new rule always starts with one empty condition and a create-issue action.
            var value = new SAdvancedAutomationRule()
            {
                Action = GetCreateIssueActionData(),
                Conditions = new() { GetConditionData() },
                Title = GetRuleTitle(id),
            };

            return value;
        }

        public static string GetRuleTitle(int id)
        {
            // For example, id 3 fills the format's first placeholder with 3.
            return string.Format(UserText.IssueAutomation_Advanced_ConditionX, id);
        }

        // Used to create a starting/empty value
        public static SAdvancedAutomationCondition GetConditionData(SLogicalOPEnum logicalOP = SLogicalOPEnum.Or)
        {
            var value = new SAdvancedAutomationCondition()
            {
                AdvancedAutomationCondition = (int)SAdvancedAutomationConditionEnum.SearchsetsContain,
                LogicalOP = (int)logicalOP,
                SearchSets = null
            };

            return value;
        }

        // Used to create a Disabled Action value from scratch
        public static SAdvancedAutomationAction GetEmptyActionData()
        {
            return default;
        }

        // Used to create a Create Issue Action value, not dependant on the Default Action value
        public static SAdvancedAutomationAction GetCreateIssueActionData()
        {
            var issueData = new SAdvancedAutomationActionCreateIssue();
            var value = new SAdvancedAutomationAction
            {
                CreateIssue = issueData
            };

            return value;
        }

        // Used to create a Create Issue Action value by modifying the Default Action value
        // Use <see cref="GetCreateIssueActionData()"/> when creating action data from scratch
        public static SAdvancedAutomationAction GetCreateIssueActionData(SAdvancedAutomationActionCreateIssue defaultIssueData)
        {
            // Copies the default issue data so edits to this rule's action do not reach the shared
            // default.
            SAdvancedAutomationActionCreateIssue issueData = IssueAutomationHelper.GetCreateIssueActionCopy(defaultIssueData);
            var value = new SAdvancedAutomationAction
            {
                CreateIssue = issueData
            };

            return value;
        }
    }
}

/*
 * Tests whether a create-issue automation action includes a field: any bit shared between its
 * Fields mask and the flag counts.
 */
namespace Evvirel.Clashes
{
    public static class SAdvancedAutomationActionCreateIssueExtensions
    {
        public static bool IsExist(this SAdvancedAutomationActionCreateIssue obj, SClashesTestIssueAutomation.Field fields)
        {
            return ((obj.Fields & (int) fields) != 0);
        }
    }
}

// New in the build: written from its callers (ClashesTestResult's check of removed, closed and reopened issues: a
// clash in process state 2 keeps it while its issue's first comment starts with MarkupWithoutIssue.TYPE, and an
// approving comment counts only when its author is not a markup author).
namespace Evvirel.Clashes
{
    /// <summary>
    /// A markup kept on an issue that stands for no issue of its own: its first comment starts with TYPE.
    /// </summary>
    internal static class MarkupWithoutIssue
    {
        public const string TYPE = "!mwi=";
    }

    /// <summary>
    /// Authors of markups without issue: such a comment's author is TYPE followed by the email of the user the
    /// markup was made for.
    /// </summary>
    internal static class MarkupAuthorManager
    {
        public static bool TryGetMarkupEmail(string author, out string email)
        {
            email = null;
            if (author == null || !author.StartsWith(MarkupWithoutIssue.TYPE))
                return false;
            email = author.Substring(MarkupWithoutIssue.TYPE.Length);
            return true;
        }
    }
}

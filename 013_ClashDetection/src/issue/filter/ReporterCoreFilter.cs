/*
 * Filters markers by their reporter's email, with "Not Set" enabled. An empty reporter is matched
 * as the not-set id.
 */
using System.Linq;
using vim;

namespace issue.filter;
    using Marker = vim.Marker;

public class ReporterCoreFilter : BaseUsersCoreFilter
{
    public ReporterCoreFilter() : base(true)
    {
    }

    public override bool MatchFilter(Marker data)
    {
        if (!selectedMails.Any())
        {
            return true;
        }

        bool found;

        // An empty or null reporter matches only when "Not Set" is chosen.
        if (string.IsNullOrEmpty(data.Reporter))
        {
            found = selectedMails.Contains(notSetUserId);
        }
        else
        {
            found = selectedMails.Contains(data.Reporter);
        }

        // Any mode other than OR passes markers whose reporter is not chosen.
        bool result = filterMode == IssueFilterMode.OR && found ||
                      filterMode != IssueFilterMode.OR && !found;
        return result;
    }
}

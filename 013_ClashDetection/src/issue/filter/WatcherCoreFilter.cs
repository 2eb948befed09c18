/*
 * Filters markers by their watcher mail addresses, matched against the addresses selected in
 * BaseUsersCoreFilter.
 */
using System;
using vim;
using System.Linq;

namespace issue.filter
{
    using Marker = vim.Marker;
    public class WatcherCoreFilter : BaseUsersCoreFilter
    {
        public WatcherCoreFilter() : base(false)
        {
        }

        /// <summary>
        /// An empty selection matches every marker. For example, with selected {x, y} and watchers
        /// [x], AND gives false, OR true and NOT false. Any other mode returns false.
        /// </summary>
        public override bool MatchFilter(Marker data)
        {
            if (selectedMails.Any())
            {
                var issueWatchers = MarkersHelper.notNullWatchers(data);

                switch (filterMode)
                {
                    case IssueFilterMode.AND:
                        if (selectedMails.All(w => issueWatchers.Exists(w2 => w2 == w)))
                        {
                            return true;
                        }
                        break;
                    case IssueFilterMode.OR:
                        if (issueWatchers.Exists(w => selectedMails.Contains(w)))
                        {
                            return true;
                        }
                        break;
                    case IssueFilterMode.NOT:
                        if (selectedMails.All(w => !issueWatchers.Exists(w2 => w2 == w)))
                        {
                            return true;
                        }
                        break;
                    default:
                        break;
                }
                return false;
            }
            return true;
        }
    }
}

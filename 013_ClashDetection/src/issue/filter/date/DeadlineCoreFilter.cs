/*
 * Tests markers by deadline, giving null when MarkersHelper reports the deadline as none.
 */
using System;
using vim;

namespace issue.filter.date
{
    using Marker = vim.Marker;
    public class DeadlineCoreFilter : BaseDateCoreFilter
    {
        protected override DateTime? GetDateTime(Marker marker)
        {
            if (MarkersHelper.IsDeadlineNone(marker.Deadline))
                return null;

            return marker.Deadline;
        }
    }
}

/*
 * Tests markers by creation date, giving null when MarkersHelper treats that date as none.
 */
using System;
using vim;

namespace issue.filter.date
{
    using Marker = vim.Marker;
    public class CreatedDateCoreFilter : BaseDateCoreFilter
    {
        protected override DateTime? GetDateTime(Marker marker)
        {
            if (MarkersHelper.IsDeadlineNone(marker.Created))
                return null;
            return marker.Created;
        }
    }
}

/*
 * Tests markers by their status time, but only closed markers with a set time; all others give
 * null.
 */
using System;
using vim;

namespace issue.filter.date
{
    using Marker = vim.Marker;
    public class ClosedDateCoreFilter : BaseDateCoreFilter
    {
        protected override DateTime? GetDateTime(Marker marker)
        {
            if (marker.Status != Marker.StatusEnum.Closed || MarkersHelper.IsDeadlineNone(marker.t_Status))
                return null;

            return marker.t_Status;
        }
    }
}

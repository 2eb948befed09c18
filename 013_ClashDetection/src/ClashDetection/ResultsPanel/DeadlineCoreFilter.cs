/*
 * Supplies the date filter with the target marker's deadline, or null when the clash has no marker
 * or MarkersHelper reports its deadline as none.
 */
using System;
using vim;

namespace ClashDetection.ResultsPanel
{
    using Marker = vim.Marker;
    public class DeadlineCoreFilter : BaseDateCoreFilter
    {
        protected override DateTime? TryGetDateTime(IClashData clashData)
        {
            Marker marker = clashData.TargetMarker;

            if (marker == null || MarkersHelper.IsDeadlineNone(marker.Deadline))
            {
                return null;
            }

            return marker.Deadline;
        }
    }
}

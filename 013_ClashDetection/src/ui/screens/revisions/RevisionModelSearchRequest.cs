/*
 * Matches a revision against the search text using several rules, tried in order. A null item
 * never matches, and an empty request matches everything. After that, the request is lowercased
 * and matched against the shown revision number, a day-and-month date, part of the month name, or
 * part of the author. Month names come from the current culture's format.
 */
using System;
using ui.common;
using UnityEngine;

namespace ui.screens.revisions
{
    public sealed class RevisionModelSearchRequest:SearchRequest<RevisionModel>
    {
        public override bool MatchFilter(RevisionModel item)
        {
            if (item == null)
                return false;

            if (string.IsNullOrEmpty(StringRequest))
                return true;

            var request = StringRequest.ToLower();

            // The stored number is zero-based and the UI shows it plus one, so a stored revision 4
            // matches the request "5".
            if ((item.Revision + 1).ToString() == request) return true;

            DateTime localDate    = item.Date.ToLocalTime();
            string   day          = string.Format("{0:dd}", localDate);
            string   monthName    = string.Format("{0:MMMM}", localDate).ToLower();

            // The request must start with the two-digit local day and contain the full month name.
            // For example, "07 march" matches a local date of 7 March.
            if (request.StartsWith(day) && request.Contains(monthName)) return true;

            // A partial month such as "mar" matches any revision from that month.
            if (monthName.Contains(request)) return true;

            string author = item.Author?.ToLower();
            if (author != null && author.Contains(request))
                return true;

            return false;
        }


        public RevisionModelSearchRequest(SimpleFilterViewImpl search, int order = 0): base(search, order)
        {
        }
    }
}

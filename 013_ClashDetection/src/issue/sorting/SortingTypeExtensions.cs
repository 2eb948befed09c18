/*
 * Gives each sorting type its starting direction. Dates, priority, unread state and clash count
 * start descending; status, deadline, assignee and title start ascending.
 */
using UnityEngine;

namespace issue.sorting
{
    public static class SortingTypeExtensions
    {
        public static bool GetDefaultAscending(this SortingType sortingType)
        {
            switch (sortingType)
            {
                case SortingType.CreationDate:
                case SortingType.Priority:
                case SortingType.LastCommentDate:
                case SortingType.LastUpdateDate:
                case SortingType.Unread:
                case SortingType.ClashCount:
                    return false;
                case SortingType.Status:
                case SortingType.Deadline:
                case SortingType.Assignee:
                case SortingType.Title:
                    return true;
                // Types without a case start descending as well.
                default:
                    return false;
            }
        }
    }
}

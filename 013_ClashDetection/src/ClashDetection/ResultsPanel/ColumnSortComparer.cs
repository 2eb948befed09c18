/*
 * Sorts clash result rows by the column that is currently selected. Compare looks up a per-column
 * comparison function from CurrentType and applies it, so callers set CurrentType before sorting.
 * A header type with no mapped function logs an error, and every pair then compares equal.
 * Location columns compare whole ordered lists position by position, and Level ranks its names
 * through the table given to SetLevelOrderDict. Several columns swap their arguments so that items
 * with a value, new items or larger counts come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Daltalia.Localization;

namespace ClashDetection.ResultsPanel
{
    public class ColumnSortComparer : IComparer<ClashBase>
    {
        /// <summary>
        /// Selects the column that the next Compare call uses; it is a plain field, so changing it
        /// between sorts needs no other call.
        /// </summary>
        public eHeaderType CurrentType;

        /// <summary>
        /// Maps a level name to its rank. LevelComparer reads it without a null check, so it must
        /// be set before sorting by Level.
        /// </summary>
        private Dictionary<string, int> levelOrderDict;

        public DefaultClashSortComparer DefaultSortComparer = new DefaultClashSortComparer();
        /// <summary>
        /// Requesting every header type once makes any type without a comparer log its error when
        /// the object is built, rather than at the first sort.
        /// </summary>
        public ColumnSortComparer()
        {
            for (int i = 0; i < (int)eHeaderType.EnumLength; i++)
            {
                GetComparerByType((eHeaderType)i);
            }
        }
        public void SetLevelOrderDict(Dictionary<string, int> dict)
        {
            levelOrderDict = dict;
        }
        public int Compare(ClashBase a, ClashBase b)
        {
            var func = GetComparerByType(CurrentType);
            var grA = IsNullOrEmptyGroup(a);
            var grB = IsNullOrEmptyGroup(b);
            var result = 0;
            // A null function comes from an unmapped header type and leaves the pair equal.
            if (func != null)
            {
                result = func(a, b);
            }
            return result;
        }
        Func<ClashBase, ClashBase, int> GetComparerByType(eHeaderType type)
        {
            switch (type)
            {
                case eHeaderType.Clashes: return ClashesComparer;
                case eHeaderType.Clashing: return ClashingComparer;
                case eHeaderType.New: return NewComparer;
                case eHeaderType.Status: return StatusComparer;
                case eHeaderType.ApprovedAt: return IgnoredAtComparer;
                case eHeaderType.ApprovedBy: return IgnoredByComparer;
                case eHeaderType.Priority: return PriorityComparer;
                case eHeaderType.Stamp: return StampComparer;
                case eHeaderType.FoundAt: return FoundAtComparer;
                case eHeaderType.Number: return NumberComparer;
                case eHeaderType.Group: return GroupComparer;
                case eHeaderType.Level: return LevelComparer;
                case eHeaderType.Room: return RoomComparer;
                case eHeaderType.Zone: return ZoneComparer;
                case eHeaderType.Space: return SpaceComparer;
                case eHeaderType.Area: return AreaComparer;
                case eHeaderType.Grid: return GridComparer;
                case eHeaderType.Viewpoint: return ViewpointColumnComparer;
                case eHeaderType.Assignee: return AssigneeColumnComparer;
                case eHeaderType.Deadline: return DeadlineComparer;
                default:
                    UnityEngine.Debug.LogError($"Can't get comparer for header type {type}");
                    return null;
            }
        }
        private bool IsNullOrEmptyGroup(ClashBase presenter)
        {
            if (presenter == null)
            {
                return true;
            }
            if (presenter.IsGroup)
            {
                var children = presenter.Children;
                return (children == null || children.Count == 0);
            }
            return false;
        }
        int DeadlineComparer(ClashBase a, ClashBase b)
        {
            // A row without a marker gets DateTime.MaxValue, so in ascending order rows with no
            // deadline sort after all dated ones.
            DateTime deadlineA = a.TargetMarker?.Deadline ?? DateTime.MaxValue;
            DateTime deadlineB = b.TargetMarker?.Deadline ?? DateTime.MaxValue;

            return deadlineA.CompareTo(deadlineB);
        }

        int AssigneeColumnComparer(ClashBase a, ClashBase b)
        {
            var assignedA = a.TargetMarker?.Assigned;
            var assignedB = b.TargetMarker?.Assigned;

            // The arguments are passed as b, a, so assignees come out in descending natural order;
            // a row without a marker passes null.
            return aux.NaturalOrderComparer.Instance.Compare(assignedB, assignedA);
        }

        int ViewpointColumnComparer(ClashBase a, ClashBase b)
        {
            bool result1 = a.ClashBaseData.IsUserDefinedView &&
                a.ClashBaseData.Box != null &&
                a.ClashBaseData.Camera != null;

            bool result2 = b.ClashBaseData.IsUserDefinedView &&
                b.ClashBaseData.Box != null &&
                b.ClashBaseData.Camera != null;

            // Comparing result2 to result1 puts rows that have a complete user-defined view (flag,
            // box and camera) ahead of rows that do not.
            return result2.CompareTo(result1);
        }

        int LevelComparer(ClashBase a, ClashBase b)
        {
            // Without an ordered list, the single caption stands in as a one-element list.
            var nA = a.OrderedLevels ?? new List<string>() { a.LevelCaption };
            var nB = b.OrderedLevels ?? new List<string>() { b.LevelCaption };
            var maxLen = UnityEngine.Mathf.Max(nA.Count, nB.Count);
            var result = 0;
            for (int i = 0; i < maxLen; i++)
            {
                // Ranks are int.MinValue for an empty or missing entry, the table rank for a known
                // level, and int.MaxValue for a level absent from the table. Example: table {L1:0,
                // L2:1}, a = [L1, L2], b = [L1]. Position 0 ties at 0, position 1 gives 1 against
                // int.MinValue, so a sorts after b.
                var orderIdA = int.MinValue;
                var orderIdB = int.MinValue;
                if (!IsEmptyAt(nA, i))
                {
                    int n;
                    if (levelOrderDict.TryGetValue(nA[i], out n))
                        orderIdA = n;
                    else
                        orderIdA = int.MaxValue;
                }

                if (!IsEmptyAt(nB, i))
                {
                    int n;
                    if (levelOrderDict.TryGetValue(nB[i], out n))
                        orderIdB = n;
                    else
                        orderIdB = int.MaxValue;
                }
                result = orderIdA.CompareTo(orderIdB);
                // Two names that are both absent from the table tie at int.MaxValue and are then
                // put in natural string order. Both entries exist at this index, because an empty
                // entry would rank int.MinValue.
                if (result == 0 && orderIdA == int.MaxValue)
                {
                    result = aux.NaturalOrderComparer.Instance.Compare(nA[i], nB[i]);
                }

                // The first position that differs decides the result; later entries only break
                // ties.
                if (result != 0)
                    break;
            }
            return result;
        }
        int RoomComparer(ClashBase a, ClashBase b)
        {
            var nA = a.OrderedRooms ?? new List<string>() { a.RoomCaption };
            var nB = b.OrderedRooms ?? new List<string>() { b.RoomCaption };
            return CompareByStrings(nA, nB);
        }
        int ZoneComparer(ClashBase a, ClashBase b)
        {
            var nA = a.OrderedZones ?? new List<string>() { a.ZoneCaption };
            var nB = b.OrderedZones ?? new List<string>() { b.ZoneCaption };
            return CompareByStrings(nA, nB);
        }
        int AreaComparer(ClashBase a, ClashBase b)
        {
            var nA = a.OrderedAreas ?? new List<string>() { a.AreaCaption };
            var nB = b.OrderedAreas ?? new List<string>() { b.AreaCaption };
            return CompareByStrings(nA, nB);
        }

        int SpaceComparer(ClashBase a, ClashBase b)
        {
            var nA = a.OrderedSpaces ?? new List<string>() { a.SpaceCaption };
            var nB = b.OrderedSpaces ?? new List<string>() { b.SpaceCaption };
            return CompareByStrings(nA, nB);
        }
        /// <summary>
        /// Compares two lists position by position in natural order, using an empty string where
        /// one list is shorter, and stops at the first difference.
        /// </summary>
        int CompareByStrings(List<string> a, List<string> b)
        {
            var maxLen = UnityEngine.Mathf.Max(a.Count, b.Count);
            var result = 0;
            for (int j = 0; j < maxLen; j++)
            {
                var nameA = a.Count > j ? a[j] : string.Empty;
                var nameB = b.Count > j ? b[j] : string.Empty;

                result = aux.NaturalOrderComparer.Instance.Compare(nameA, nameB);
                if (result != 0)
                    break;
            }
            return result;
        }
        int GridComparer(ClashBase a, ClashBase b)
        {
            var nA = a.OrderedGrids;
            var nB = b.OrderedGrids;
            // A null grid list counts as empty.
            var maxLen = UnityEngine.Mathf.Max(nA?.Count ?? 0, nB?.Count ?? 0);
            var result = 0;
            for (int i = 0; i < maxLen; i++)
            {
                var aEnabled = nA != null && nA.Count > i;
                var bEnabled = nB != null && nB.Count > i;

                // false sorts before true. So at the first position where only one row still has a
                // grid pair, the row whose list ended sorts first. For example, lists of 1 and 2
                // pairs tie on the first pair, and then the one-pair row comes first.
                result = aEnabled.CompareTo(bEnabled);
                if (result == 0 && aEnabled)
                {
                    result = GridComparer(nA[i], nB[i]);
                }

                if (result != 0)
                    break;
            }
            return result;
        }

        /// <summary>
        /// Orders grid pairs by ItemA in natural order, then by ItemB when ItemA ties.
        /// </summary>
        public static int GridComparer(vim.SGridPair a, vim.SGridPair b)
        {
            var result = aux.NaturalOrderComparer.Instance.Compare(a.ItemA, b.ItemA);
            if (result == 0)
            {
                result = aux.NaturalOrderComparer.Instance.Compare(a.ItemB, b.ItemB);
            }
            return result;
        }

        int GroupComparer(ClashBase a, ClashBase b)
        {
            // The swapped arguments put groups before plain rows, and manual groups before the
            // other groups; two plain rows compare equal.
            var result = b.IsGroup.CompareTo(a.IsGroup);
            if (result == 0 && b.IsGroup)
            {
                result = b.IsManual.CompareTo(a.IsManual);
            }
            return result;
        }
        int NumberComparer(ClashBase a, ClashBase b)
        {
            return a.Number.CompareTo(b.Number);
        }
        int ClashesComparer(ClashBase a, ClashBase b)
        {
            // Descending: rows with more clashes come first.
            return b.ClashesCount.CompareTo(a.ClashesCount);
        }
        int ClashingComparer(ClashBase a, ClashBase b)
        {
            // Ascending by clashing state, with ties broken by descending clash count.
            var result = a.ClashingState.CompareTo(b.ClashingState);
            if (result == 0)
            {
                result = b.ClashesCount.CompareTo(a.ClashesCount);
            }
            return result;
        }
        int NewComparer(ClashBase a, ClashBase b)
        {
            // New rows come first, and among new rows a higher IsNewCount comes first; two rows
            // that are not new compare equal.
            var result = b.IsNew.CompareTo(a.IsNew);
            if (result == 0 && b.IsNew)
            {
                result = b.IsNewCount.CompareTo(a.IsNewCount);
            }
            return result;
        }
        int StatusComparer(ClashBase a, ClashBase b)
        {
            // Ranks a row: -1 for an empty group or an unmatched state; 0 to 2 for a created
            // marker by review status (not reviewed, reviewed, approved); then 3 for deleted, 4
            // for loaded and 5 for loading.
            int GetValue(ClashBase target)
            {
                int result = -1;
                if (target.IsGroup && (target.Children == null || target.Children.Count == 0))
                {
                    result = -1;
                }
                else if (target.MarkerState == eMarkerState.Created)
                {
                    switch (target.ReviewStatus)
                    {
                        case eReviewStatus.NotReviewed: result = 0; break;
                        case eReviewStatus.Reviewed: result = 1; break;
                        case eReviewStatus.Approved: result = 2; break;
                    }
                }
                else
                {
                    if (target.MarkerState == eMarkerState.Deleted) result = 3;
                    else if (target.MarkerState == eMarkerState.Loaded) result = 4;
                    else if (target.MarkerState == eMarkerState.Loading) result = 5;
                }
                return result;
            }
            var vA = GetValue(a);
            var vB = GetValue(b);
            var result = vA.CompareTo(vB);
            // Only loaded rows get a further tie-break, by their marker's Status. This step
            // dereferences TargetMarker, so loaded rows must carry one.
            if (result == 0 && vA == 4)
            {
                result = a.TargetMarker.Status.CompareTo(b.TargetMarker.Status);
            }
            return result;
        }

        int IgnoredAtComparer(ClashBase a, ClashBase b)
        {
            return a.ApprovedAt.CompareTo(b.ApprovedAt);
        }

        int FoundAtComparer(ClashBase a, ClashBase b)
        {
            var result = 0;
            // Rows are grouped by whether a found-at value exists before any dates are compared. A
            // tie here means both states match, so checking a alone also covers b.
            result = a.FoundAtValueState.CompareTo(b.FoundAtValueState);
            if (result == 0 && a.FoundAtValueState == eHasValue.HasValue)
            {
                result = a.FoundAt.CompareTo(b.FoundAt);
            }
            return result;
        }

        int IgnoredByComparer(ClashBase a, ClashBase b)
        {
            var result = 0;
            // Null or empty approvers sort after named ones, two names are put in natural order,
            // and identical strings compare equal.
            if (a.ApprovedBy != b.ApprovedBy)
            {
                if (string.IsNullOrEmpty(a.ApprovedBy))
                {
                    result = 1;
                }
                else if (string.IsNullOrEmpty(b.ApprovedBy))
                {
                    result = -1;
                }
                else
                {
                    result = aux.NaturalOrderComparer.Instance.Compare(a.ApprovedBy, b.ApprovedBy);
                }
            }
            return result;
        }

        int PriorityComparer(ClashBase a, ClashBase b)
        {
            // Rows with a loaded marker come first; among them, higher Priority comes first
            // because b's priority is compared to a's.
            var result = CompareByHasIssue(a, b);
            if (result == 0 && HasIssue(a))
            {
                result = b.TargetMarker.Priority.CompareTo(a.TargetMarker.Priority);
            }
            return result;
        }
        int StampComparer(ClashBase a, ClashBase b)
        {
            // A missing marker counts as an empty stamp.
            var stampA = a.TargetMarker?.StampAbbr ?? string.Empty;
            var stampB = b.TargetMarker?.StampAbbr ?? string.Empty;
            return aux.NaturalOrderComparer.Instance.Compare(stampA, stampB);
        }

        int CompareByHasIssue(ClashBase a, ClashBase b)
        {
            var aHasIssue = HasIssue(a);
            var bHasIssue = HasIssue(b);
            return bHasIssue.CompareTo(aHasIssue);
        }

        bool HasIssue(ClashBase target)
        {
            return target.MarkerState == eMarkerState.Loaded;
        }

        /// <summary>
        /// True when the index is past the end of the list or the entry there is null or empty.
        /// </summary>
        internal static bool IsEmptyAt(List<string> list, int index)
        {
            if(list.Count <= index)
            {
                return true;
            }
            return string.IsNullOrEmpty(list[index]);
        }
    }
}

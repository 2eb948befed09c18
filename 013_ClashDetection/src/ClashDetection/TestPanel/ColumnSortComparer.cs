/*
 * Sorts clash test wrappers by one column and keeps the default sort choice in PlayerPrefs.
 * SortByDefaultValues loads the saved column, direction and by-name flag once and copies the
 * column into CurrentType. It then orders either by name with NaturalOrderComparer or through this
 * comparer, whose Compare looks up a per-column delegate from CurrentType on every call.
 * SaveDefaultSorting updates the in-memory fields and PlayerPrefs together, so the next
 * SortByDefaultValues uses the new choice without reading PlayerPrefs again.
 */
using aux;
using ClashDetection.ResultsPanel;
using ClashDetection.TestPanel;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using static vim.Marker;
using ralveto;
using static ralveto.Project;
using static ClashDetection.TestPanel.ColumnSortComparer;

namespace ClashDetection.TestPanel
{
    using Marker = vim.Marker;
    public class ColumnSortComparer : IComparer<ClashTestDataWrapper>
    {
        public static ColumnSortComparer Instance => LSingleton<ColumnSortComparer>.Instance;

        /// <summary>
        /// Compare reads this public field on every call, so changing it between sorts changes the
        /// column. SortByDefaultValues overwrites it with the saved column; SaveDefaultSorting
        /// leaves it unchanged.
        /// </summary>
        public eHeaderType CurrentType;

        /// <summary>
        /// The declaration order is the Access sort order: tests locked by the current user, then
        /// local ones, then tests locked by others, then all the rest.
        /// </summary>
        enum eSortAccessState { EditingByCurrentUser, New, EditedByOther, Other}

        /// <summary>
        /// Each setting is stored as one PlayerPrefs int, with the two flags written as 1 or 0.
        /// </summary>
        private const string columnSaveKey = "ClashTestSorter_Column";
        private const string sortingTypeSaveKey = "ClashTestSorter_Sorting";
        private const string sortedByNameSaveKey = "ClashTestSorter_SortedByName";

        /// <summary>
        /// These defaults apply when a key has never been saved: CreatedAt, ascending, not sorted
        /// by name.
        /// </summary>
        private const eHeaderType defaultType = eHeaderType.CreatedAt;
        private const bool defaultIsAscSortingValue = true;
        private const bool defaultSortedByNameValue = false;

        private bool sortedByNameColumn;
        private eHeaderType columnType;
        private bool isAscSorting;

        /// <summary>
        /// Makes Load read PlayerPrefs only on its first call for this instance.
        /// </summary>
        private bool loaded;

        public ColumnSortComparer()
        {
            // Calls GetComparerByType for the enum values 0 through 18 and discards the result, so
            // the only effect is the error log from the default branch for any value with no
            // comparer.
            for (int i = 0; i < 19; i++)
            {
                GetComparerByType((eHeaderType)i);
            }
        }

        /// <summary>
        /// Reorders the given list in place. For example, with nothing saved it sorts by CreatedAt
        /// ascending: tests with a real creation date come oldest first, and tests whose date is
        /// DateTime.MinValue come last.
        /// </summary>
        public void SortByDefaultValues(List<ClashTestDataWrapper> tests)
        {
            Load();

            CurrentType = columnType;
            List<ClashTestDataWrapper> testsToSort = null;
            if (sortedByNameColumn)
            {
                // The name path uses only the Name property with natural ordering. The column
                // comparers are not consulted, although CurrentType is still set.
                testsToSort = isAscSorting ?
                    tests.OrderBy(p => p.Name, NaturalOrderComparer.Instance).ToList() :
                    tests.OrderByDescending(p => p.Name, NaturalOrderComparer.Instance).ToList();
            }
            else
            {
                // OrderByDescending reverses every result of Compare. Nulls, which Compare puts
                // last, therefore come first, and columns that already compare in reverse end up
                // ascending.
                testsToSort = isAscSorting ?
                    tests.OrderBy(t => t, this).ToList() :
                    tests.OrderByDescending(t => t, this).ToList();
            }

            // ToList has already copied the sorted items into a new list, so clearing is safe.
            // Refilling the same list keeps the reference that callers hold.
            tests.Clear();
            tests.AddRange(testsToSort);
        }

        #region Compare
        /// <summary>
        /// Nulls are checked before the column delegate runs, so the delegates can assume non-null
        /// wrappers. A null goes after a non-null, and two nulls are equal.
        /// </summary>
        public int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            var comparer = GetComparerByType(CurrentType);

            var ah = a == null;
            var bh = b == null;

            if (ah && bh)
                return 0;
            if (ah)
                return 1;
            if (bh)
                return -1;

            // When no comparer exists for CurrentType, every pair compares as 0. Because LINQ
            // ordering is stable, the list keeps its input order.
            var result = 0;
            if (comparer != null)
                result = comparer(a, b);
            return result;
        }

        /// <summary>
        /// Maps each column to its comparison delegate. An enum value not listed here logs an error
        /// and returns null, which Compare treats as all-equal.
        /// </summary>
        private Func<ClashTestDataWrapper, ClashTestDataWrapper, int> GetComparerByType(eHeaderType type)
        {
            switch (type)
            {
                case eHeaderType.Access:
                    return AccessComparer;
                case eHeaderType.Clashes:
                    return ClashesComparer;
                case eHeaderType.Groups:
                    return GroupComparer;
                case eHeaderType.Clashing:
                    return ClashingComparer;
                case eHeaderType.Resolved:
                    return ResolvedComparer;
                case eHeaderType.New:
                    return NewComparer;
                case eHeaderType.ITSync:
                    return ITSyncComparer;
                case eHeaderType.CDStatus:
                    return CDStatusComparer;
                case eHeaderType.Issues:
                    return IssuesComparer;
                case eHeaderType.Priority:
                    return PriorityComparer;
                case eHeaderType.Stamp:
                    return StampComparer;
                case eHeaderType.Assignee:
                    return AssigneeComparer;
                case eHeaderType.Deadline:
                    return DeadlineComparer;
                case eHeaderType.CreatedAt:
                    return CreateAtComparer;
                case eHeaderType.CreatedBy:
                    return CreatedByComparer;
                case eHeaderType.ClashDetectionAt:
                    return ClashDetectionAtComparer;
                case eHeaderType.ClashDetectionBy:
                    return ClashDetectiondByComparer;
                case eHeaderType.SyncWithITAt:
                    return SyncWithITAtComparer;
                case eHeaderType.SyncWithITBy:
                    return SyncWithITdByComparer;
                default:
                    Debug.LogError($"Can't get comparer for header {type}");
                    return null;
            }
        }

        /// <summary>
        /// Orders tests by access state first. Two tests that are both locked by others are then
        /// ordered by BlockedBy in natural order, so "user2" comes before "user10".
        /// </summary>
        private int AccessComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            var stateA = GetAccessState(a);
            var stateB = GetAccessState(b);

            int result = stateA.CompareTo(stateB);

            if (result == 0 && stateA == eSortAccessState.EditedByOther)
            {
                result = NaturalOrderComparer.Instance.Compare(a.BlockedBy, b.BlockedBy);
            }

            return result;
        }

        private eSortAccessState GetAccessState(ClashTestDataWrapper clashTest)
        {
            // The order of these checks decides overlaps: a test that is both locked by me and
            // local counts as EditingByCurrentUser.
            if (clashTest.Data.IsLockedByMe)
                return eSortAccessState.EditingByCurrentUser;

            if (clashTest.Data.IsLocal)
                return eSortAccessState.New;

            if (clashTest.Data.IsLocked)
                return eSortAccessState.EditedByOther;

            return eSortAccessState.Other;
        }

        /// <summary>
        /// The arguments are swapped so larger counts come first in ascending order. With a.Clashes
        /// 5 and b.Clashes 2 this gives 2.CompareTo(5) = -1, which puts a before b.
        /// </summary>
        private int ClashesComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            return IntComparer(b.Clashes, a.Clashes);
        }
        private int GroupComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            return IntComparer(b.Groups, a.Groups);
        }
        /// <summary>
        /// Plain ascending int comparison. The callers decide the direction by the order they pass
        /// the values in.
        /// </summary>
        private int IntComparer(int a, int b)
        {
            return a.CompareTo(b);
        }
        private int ClashingComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            return IntComparer(b.Clashing, a.Clashing);
        }
        private int ResolvedComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            return IntComparer(b.Resolved, a.Resolved);
        }
        private int NewComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            return IntComparer(b.New, a.New);
        }

        /// <summary>
        /// Uses the CompareTo of the values from GetSyncWithITState, without reversal.
        /// </summary>
        private int ITSyncComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            var stateA = a.GetSyncWithITState();
            var stateB = b.GetSyncWithITState();
            return stateA.CompareTo(stateB);
        }

        private int CDStatusComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            var stateA = a.isCDStateActual;
            var stateB = b.isCDStateActual;
            return stateA.CompareTo(stateB);
        }

        private int IssuesComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            return IntComparer(b.Issues, a.Issues);
        }
        /// <summary>
        /// Reversed like the count columns, so the higher Priority value sorts first.
        /// </summary>
        private int PriorityComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            return b.Priority.CompareTo(a.Priority);
        }
        /// <summary>
        /// Tests with a null or empty StampAbbr go after those with one. Stamped tests are ordered
        /// naturally by their abbreviation.
        /// </summary>
        private int StampComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            var hasStampA = !string.IsNullOrEmpty(a.StampAbbr);
            var hasStampB = !string.IsNullOrEmpty(b.StampAbbr);
            if (!hasStampA && !hasStampB)
                return 0;
            if (!hasStampA)
                return 1;
            if (!hasStampB)
                return -1;
            return NaturalOrderComparer.Instance.Compare(a.StampAbbr, b.StampAbbr);
        }
        private int AssigneeComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            return NaturalOrderComparer.Instance.Compare(a.Assignee, b.Assignee);
        }
        /// <summary>
        /// A missing deadline counts as DateTime.MaxValue, so it sorts after every real date in
        /// ascending order.
        /// </summary>
        private int DeadlineComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            var deadlineA = a?.Deadline?.Value ?? DateTime.MaxValue;
            var deadlineB = b?.Deadline?.Value ?? DateTime.MaxValue;

            var result = deadlineA.CompareTo(deadlineB);

            // On equal dates where both deadlines exist, TimeOffsetUnits breaks the tie.
            if (result == 0 && a?.Deadline != null && b?.Deadline != null)
                return a.Deadline.TimeOffsetUnits.CompareTo(b.Deadline.TimeOffsetUnits);

            return result;
        }
        /// <summary>
        /// A creation date of DateTime.MinValue is treated as unset and placed after all set dates.
        /// Set dates sort oldest first.
        /// </summary>
        private int CreateAtComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            var createDateA = a.Data.Created;
            var createDateB = b.Data.Created;

            if (createDateA == DateTime.MinValue && createDateB == DateTime.MinValue)
                return 0;
            if (createDateA == DateTime.MinValue)
                return 1;
            if (createDateB == DateTime.MinValue)
                return -1;
            return createDateA.CompareTo(createDateB);
        }
        private int CreatedByComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            return NaturalOrderComparer.Instance.Compare(a.CreatedBy, b.CreatedBy);
        }
        /// <summary>
        /// The arguments are reversed, so the larger ClashDetectionAt value sorts first.
        /// </summary>
        private int ClashDetectionAtComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            var syncAtA = a.Data.Revision.ClashDetectionAt;
            var syncAtB = b.Data.Revision.ClashDetectionAt;
            return syncAtB.CompareTo(syncAtA);
        }
        private int ClashDetectiondByComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            return NaturalOrderComparer.Instance.Compare(a.ClashDetectionBy, b.ClashDetectionBy);
        }
        /// <summary>
        /// The arguments are reversed here too, so the larger SyncITAt value sorts first.
        /// </summary>
        private int SyncWithITAtComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            var syncAtA = a.Data.Revision.SyncITAt;
            var syncAtB = b.Data.Revision.SyncITAt;
            return syncAtB.CompareTo(syncAtA);
        }
        private int SyncWithITdByComparer(ClashTestDataWrapper a, ClashTestDataWrapper b)
        {
            return NaturalOrderComparer.Instance.Compare(a.SyncedWithITBy, b.SyncedWithITBy);
        }

        #endregion 

        #region SaveLoad

        /// <summary>
        /// Sets the fields that SortByDefaultValues reads and writes them to PlayerPrefs.
        /// CurrentType is not changed until the next SortByDefaultValues.
        /// </summary>
        public void SaveDefaultSorting(eHeaderType type, bool isAscSorting, bool sortByName)
        {
            this.columnType = type;
            this.isAscSorting = isAscSorting;
            this.sortedByNameColumn = sortByName;

            PlayerPrefs.SetInt(columnSaveKey, (int)columnType);
            PlayerPrefs.SetInt(sortingTypeSaveKey, isAscSorting ? 1 : 0);
            PlayerPrefs.SetInt(sortedByNameSaveKey, sortByName ? 1 : 0);
        }

        /// <summary>
        /// Fills the three settings from PlayerPrefs on the first call only. After that, changes
        /// come only through SaveDefaultSorting.
        /// </summary>
        private void Load()
        {
            if (!loaded)
            {
                loaded = true;
                columnType = LoadHeaderType();
                isAscSorting = LoadIsAscSortingValue();
                sortedByNameColumn = LoadIsSortedByName();
            }
        }

        /// <summary>
        /// The stored int is cast without a range check. A value with no comparer case makes
        /// Compare return 0 for every pair.
        /// </summary>
        private eHeaderType LoadHeaderType()
        {
            return (eHeaderType)PlayerPrefs.GetInt(columnSaveKey, (int)defaultType);
        }

        /// <summary>
        /// Only a stored 1 reads as true; any other stored value reads as false.
        /// </summary>
        private bool LoadIsAscSortingValue()
        {
            return PlayerPrefs.GetInt(sortingTypeSaveKey, defaultIsAscSortingValue ? 1 : 0) == 1;
        }

        private bool LoadIsSortedByName()
        {
            return PlayerPrefs.GetInt(sortedByNameSaveKey, defaultSortedByNameValue ? 1 : 0) == 1;
        }

        #endregion
    }
}

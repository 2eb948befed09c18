/*
 * Represents a group row whose displayed values are derived from its Children: review status,
 * combined clashing state and clashing count, approver and approval time, found-at time, new-item
 * count, and the level, room, zone, area, space and grid captions. The child list is changed
 * through AddChild, InsertChild, RemoveChild and SortChildren. After such changes,
 * ChildrenChangedHandler recomputes every aggregate and redraws its columns. Review status and
 * group settings are written both to the wrapper and to ClashGroupData. Instances come from a
 * lazily created static pool and go back to it through Recycle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using ClashDetection.ResultsPanel;
using UnityEngine;
using static ralveto.Project.Props5;
using vim;

namespace ClashDetection.ResultsPanel
{
    public class ClashDetectionGroupDataWrapper : ClashBase, IClashGroupData
    {
        /// <summary>
        /// Shared pool for all group rows, created on first use by SpawnPool.
        /// </summary>
        private static LObjectPool<ClashDetectionGroupDataWrapper> elementsPool;
        /// <summary>
        /// Result of one pass over the children. Its defaults are false, null and
        /// DateTime.MinValue, so any approved child's time is later than the starting value.
        /// </summary>
        private struct ApproveStats
        {
            public bool AllChildrenApproved;
            public string LastApprovedBy;
            public DateTime LastApprovedAt;
        }
        #region ClashBase

        public override bool IsGroup => true;

        /// <summary>
        /// Collects items from each direct child through GetClashingItem. A child that is itself a
        /// group adds nothing this way, since its GetClashingItem is empty.
        /// </summary>
        public override void GetClashingItems(bool second, List<EntityID> auxList)
        {
            if (Children != null && Children.Count > 0)
            {
                foreach (var clash in Children)
                {
                    clash.GetClashingItem(second, auxList);
                }
            }
        }
        
        /// <summary>
        /// A group holds no clash data of its own, so these overloads add nothing.
        /// </summary>
        public override void GetClashingItem(bool second, List<EntityID> auxList)
        {
        }


        public override void GetClashingItem(bool second, List<SceneBuilder.ClashV70Item> auxList)
        {
        }

        #endregion ClashBase

        /// <summary>
        /// Marks the group as manual both on the row and in ClashGroupData, then redraws the Group
        /// column.
        /// </summary>
        public void SetGroupAsManual()
        {
            IsManual = true;
            ClashGroupData.IsManual = true;
            RefreshColumnContent(eHeaderType.Group);
        }

        public void RecalculateReviewState()
        {
            if (Children?.Count > 0)
            {
                bool allApproved = true;
                foreach (ClashBase clash in Children)
                {
                    if (clash.IsApproved == false)
                    {
                        allApproved = false;
                        break;
                    }
                }

                // A fully approved group is promoted to Approved only from NotReviewed or
                // Reviewed. A group marked Approved that has any unapproved child drops to
                // NotReviewed. Every other combination keeps its status and only redraws it.
                if ((allApproved && (ReviewStatus == eReviewStatus.NotReviewed || ReviewStatus == eReviewStatus.Reviewed)))
                {
                    SetReviewStatus(eReviewStatus.Approved);
                }
                else if (!allApproved && ReviewStatus == eReviewStatus.Approved)
                {
                    SetReviewStatus(eReviewStatus.NotReviewed);
                }
                else
                {
                    RefreshColumnContent(eHeaderType.Status);
                }
            }
            else
            {
                // With no children the group falls back to NotReviewed.
                SetReviewStatus(eReviewStatus.NotReviewed);
                RefreshColumnContent(eHeaderType.Status);
            }

            // Runs after the status is settled, because RefreshClashingState reports Approved
            // whenever ReviewStatus is Approved.
            RefreshClashingState();
            RefreshApprovedState();
        }

        public override void SetName(string value)
        {
            ClashGroupData.Name = value;
            RefreshClashName(value);       
        }

        public override void SetParent(ClashDetectionGroupDataWrapper parent)
        {
        }

        /// <summary>
        /// Base cleanup runs first, then the group goes back to the shared pool.
        /// </summary>
        public override void Recycle()
        {
            base.Recycle();
            Recycle(this);
        }

        public override void RefreshClashingState()
        {
            eClashState commonChildState = eClashState.Resolved;
            int clashingCount = 0;

            // An Approved group reports Approved and a clashing count of zero without looking at
            // its children.
            if (ReviewStatus == eReviewStatus.Approved)
            {
                commonChildState = eClashState.Approved;
            }
            else if (Children?.Count > 0)
            {
                foreach (var child in Children)
                {
                    // Otherwise Clashing outranks Approved, which outranks Resolved. Example:
                    // child states Approved, Clashing, Resolved, Clashing give Clashing with a
                    // count of 2, while Resolved and Approved give Approved with a count of 0.
                    switch (child.ClashingState)
                    {
                        case eClashState.Clashing:
                            commonChildState = eClashState.Clashing;
                            clashingCount++;
                            break;
                        case eClashState.Approved:
                            {
                                if (commonChildState == eClashState.Resolved)
                                    commonChildState = eClashState.Approved;
                                break;
                            }
                        default:
                            break;
                    }
                }
            }

            ClashingState = commonChildState;
            ClashesCount = clashingCount;
            RefreshColumnContent(eHeaderType.Clashing);
        }

        /// <summary>
        /// Unlike the single-clash version, this only stores the status; approval is not touched
        /// here and is derived from the children in RefreshApprovedState.
        /// </summary>
        public override void SetReviewStatus(eReviewStatus value)
        {
            ReviewStatus = value;
            ClashGroupData.ReviewStatus = ClashDetectionDataHelper.GetClashReviewStatus(value);
            RefreshColumnContent(eHeaderType.Status);
        }

        /// <summary>
        /// Order matters: RecalculateReviewState settles the review status before it rebuilds the
        /// clashing and approval states that depend on it.
        /// </summary>
        public void ChildrenChangedHandler()
        {
            RefreshIsNewCount();
            RecalculateReviewState();
            RefreshFoundAtValue();
            RefreshMetadata();

            RefreshColumnContent(eHeaderType.Clashes);
            RefreshColumnContent(eHeaderType.FoundAt);
            RefreshIsExpandable();
        }

        private void RefreshMetadata()
        {
            RefreshLevel();
            RefreshRoom();
            RefreshZone();
            RefreshArea();
            RefreshSpace();
            RefreshGrids();
        }
        
        /// <summary>
        /// Rebuilds only the level ordering and caption, leaving the other columns as they are.
        /// </summary>
        public override void RefreshLevelsList()
        {
            RefreshLevel();
        }
        
        private void RefreshLevel()
        {
            // Levels are ordered with LevelComparer rather than by name, and OrderedLevels keeps
            // that order for the joined caption.
            OrderedLevels = ClashDetectionDataHelper.GetSortedListOfLevels(GetEnumOfChildsField((child) => child.LevelCaption), LevelComparer);
            LevelCaption = ClashDetectionDataHelper.JoinListOfStrings(OrderedLevels);
            RefreshColumnContent(eHeaderType.Level);
        }
        
        /// <summary>
        /// Null sorts last, and levels found in context.Level2Index sort by that index. Unknown
        /// levels get int.MaxValue, so they follow all known ones and are ordered among themselves
        /// in natural order. Example: with L1 at 0 and L2 at 1, the inputs L2, Roof, null, L1 sort
        /// as L1, L2, Roof, null.
        /// </summary>
        private int LevelComparer(string a, string b)
        {
            if(a == null && b == null)
                return 0;
            if(a == null)
                return 1;
            if(b == null)
                return -1;
            
            int aIndex = int.MaxValue;
            int bIndex = int.MaxValue;
            if (context.Level2Index.TryGetValue(a, out aIndex) == false)
                aIndex = int.MaxValue;
            if (context.Level2Index.TryGetValue(b, out bIndex) == false)
                bIndex = int.MaxValue;
            
            int result = aIndex.CompareTo(bIndex);
            
            if(result == 0 && aIndex == int.MaxValue)
                result = NaturalOrderComparer.Instance.Compare(a, b);
            return result;
        }
        
        private void RefreshRoom()
        {
            // The list is allocated once and cleared on each refresh. Null or empty captions are
            // filtered out, duplicates are dropped by FillListWithUniqFields, and the rest is
            // sorted naturally before joining. The zone, area and space refreshes follow the same
            // steps, and with null Children the caption is built from the empty list.
            if (OrderedRooms == null)
                OrderedRooms = new List<string>();

            OrderedRooms.Clear();
            
            if (Children != null)
            {
                ClashDetectionDataHelper.FillListWithUniqFields(ClashDetectionDataHelper.GetEnumerationOfFields(Children, (c) => c.RoomCaption,
                    (s) => string.IsNullOrEmpty(s) == false), OrderedRooms);
                OrderedRooms.Sort(NaturalOrderComparer.Instance.Compare);
            }

            RoomCaption = ClashDetectionDataHelper.JoinListOfStrings(OrderedRooms);
            RefreshColumnContent(eHeaderType.Room);
        }

        private void RefreshZone()
        {
            if (OrderedZones == null)
                OrderedZones = new List<string>();

            OrderedZones.Clear();
            
            if (Children != null)
            {
                ClashDetectionDataHelper.FillListWithUniqFields(ClashDetectionDataHelper.GetEnumerationOfFields(Children, (c) => c.ZoneCaption,
                      (s) => string.IsNullOrEmpty(s) == false), OrderedZones);
                OrderedZones.Sort(NaturalOrderComparer.Instance.Compare);
            }

            ZoneCaption = ClashDetectionDataHelper.JoinListOfStrings(OrderedZones);
            RefreshColumnContent(eHeaderType.Zone);
        }
        
        private void RefreshArea()
        {
            if (OrderedAreas == null)
                OrderedAreas = new List<string>();

            OrderedAreas.Clear();
            
            if (Children != null)
            {
                ClashDetectionDataHelper.FillListWithUniqFields(ClashDetectionDataHelper.GetEnumerationOfFields(Children, (c) => c.AreaCaption,
                    (s) => string.IsNullOrEmpty(s) == false), OrderedAreas);
                OrderedAreas.Sort(NaturalOrderComparer.Instance.Compare);
            }

            AreaCaption = ClashDetectionDataHelper.JoinListOfStrings(OrderedAreas);
            RefreshColumnContent(eHeaderType.Area);
        }
        
        private void RefreshSpace()
        {
            if (OrderedSpaces == null)
                OrderedSpaces = new List<string>();

            OrderedSpaces.Clear();
            
            if (Children != null)
            {
                ClashDetectionDataHelper.FillListWithUniqFields(ClashDetectionDataHelper.GetEnumerationOfFields(Children, (c) => c.SpaceCaption,
                    (s) => string.IsNullOrEmpty(s) == false), OrderedSpaces);
                OrderedSpaces.Sort(NaturalOrderComparer.Instance.Compare);
            }

            SpaceCaption = ClashDetectionDataHelper.JoinListOfStrings(OrderedSpaces);
            RefreshColumnContent(eHeaderType.Space);
        }
        
        public override void RefreshGrids()
        {
            // Takes the union of every child's OrderedGrids, so a grid pair shared by several
            // children appears once; children with no grid list are skipped.
            HashSet<SGridPair> uniq = new HashSet<SGridPair>();
            
            if (Children != null)
            {
                foreach (var child in Children)
                {
                    if(child.OrderedGrids == null)
                        continue;
                    
                    foreach (var sGridPair in child.OrderedGrids)
                        uniq.Add(sGridPair);
                }
            }

            if (OrderedGrids == null)
                OrderedGrids = new List<SGridPair>(); 

            OrderedGrids.Clear();
            OrderedGrids.AddRange(uniq);
            // Sorting with GridComparer before building the caption makes the caption independent
            // of child order.
            OrderedGrids.Sort(ColumnSortComparer.GridComparer);

            GridsCaption = ClashDetectionDataHelper.ConvertGridsListToString(OrderedGrids);
            RefreshColumnContent(eHeaderType.Grid);
        }

        /// <summary>
        /// Lazy iterator: getter runs for each child only when the result is enumerated, and
        /// nothing is yielded when Children is null.
        /// </summary>
        private IEnumerable<T> GetEnumOfChildsField<T>(Func<ClashBase, T> getter)
        {
            if (Children != null)
            {
                foreach (var child in Children)
                {
                    yield return getter(child);
                }
            }
        }

        private void RefreshIsNewCount()
        {
            int count = 0;
            // When Children is null, the lifted comparison against a null count is false, so the
            // loop does not run and the count stays 0.
            for (int i = 0; i < Children?.Count; i++)
            {
                if (Children[i].IsNew)
                    count++;
            }

            // IsNew and the New column change only when the count changes; IsNew is true when at
            // least one child is new.
            if (IsNewCount != count)
            {
                IsNewCount = count;
                IsNew = count > 0;
                RefreshColumnContent(eHeaderType.New);
            }
        }

        private void RefreshApprovedState()
        {
            var approveStats = GetApproveStats();
            
            // When all children are approved, the group takes the time of the most recently
            // approved child and its stored ApprovedBy, passed through GetUserNameFromEMail.
            // Otherwise the approval fields are cleared.
            if (approveStats.AllChildrenApproved == true)
            {
                ApprovedBy = ClashDetectionDataHelper.GetUserNameFromEMail(approveStats.LastApprovedBy);
                ApprovedAt = approveStats.LastApprovedAt;
                IsApproved = true;
            }
            else
            {
                ApprovedAt = default;
                ApprovedBy = null;
                IsApproved = false;
            }
            RefreshColumnContent(eHeaderType.ApprovedAt);
            RefreshColumnContent(eHeaderType.ApprovedBy);
            RefreshColumnContent(eHeaderType.Status);
        }

        private ApproveStats GetApproveStats()
        {
            ApproveStats stats = new ApproveStats();
            // Null or empty Children leaves AllChildrenApproved false, so an empty group is never
            // shown as approved.
            if (Children != null && Children.Count > 0)
            {
                stats.AllChildrenApproved = true;
                foreach (var child in Children)
                {
                    
                    // Keeps the child with the latest ApprovedAt, and the strict comparison lets
                    // the earlier child win a tie. The loop stops at the first unapproved child,
                    // and RefreshApprovedState then ignores the partial values.
                    if (child.IsApproved && child.ApprovedAt > stats.LastApprovedAt)
                    {
                        stats.LastApprovedAt = child.ApprovedAt;
                        stats.LastApprovedBy = child.ApprovedBy;
                    }
                    if (child.IsApproved == false)
                    {
                        stats.AllChildrenApproved = false;
                        break;
                    }
                }
            }

            return stats;
        }

        private void RefreshFoundAtValue()
        {
            GetFoundAtValue(out var foundAt, out var foundAtState);
            FoundAt = foundAt;
            FoundAtValueState = foundAtState;
            RefreshColumnContent(eHeaderType.FoundAt);
        }

        private string GetIgnoreByCaption(string value, eHasValue hasValueState)
        {
            // These caption helpers return the formatted value for HasValue, UserText.multiple for
            // Multiple, and an empty string otherwise.
            if (hasValueState == eHasValue.HasValue)
                return MarkersHelper.GetUserName(value);
            else
                return GetHasValueStateCapiton(hasValueState);
        }

        private string GetIgnoreAtCaption(DateTime value, eHasValue hasValueState)
        {
            if (hasValueState == eHasValue.HasValue)
                return ClashDetectionDataHelper.DateTimeToString(value);
            else
                return GetHasValueStateCapiton(hasValueState);
        }

        private string GetHasValueStateCapiton(eHasValue hasValueState)
        {
            switch (hasValueState)
            {
                case eHasValue.Multiple:
                    return UserText.multiple;
                case eHasValue.NoValue:
                    return string.Empty;
                default:
                    return string.Empty;
            }
        }

        private void GetIgnoredByValue(out string value, out eHasValue hasValue)
        {
            // Only approved children count here; approvers match when their ApprovedBy strings are
            // equal, and the fallback is an empty string.
            hasValue = GetGeneralValueOrDefault((e => e.ApprovedBy), (e => e.IsApproved), (prevValue, currentValue) => prevValue.Equals(currentValue), string.Empty, out value);
        }

        private void GetIgnoredAtValue(out DateTime value, out eHasValue hasValue)
        {
            hasValue = GetGeneralValueOrDefault((e => e.ApprovedAt), (e => e.IsApproved), DateTimeComparer, DateTime.MaxValue, out value);
        }

        private void GetFoundAtValue(out DateTime value, out eHasValue hasValue)
        {
            // Every child counts as having a value, so the result is HasValue when all FoundAt
            // times format the same and Multiple otherwise. DateTime.MaxValue is the fallback.
            hasValue = GetGeneralValueOrDefault((e => e.FoundAt), (e => true), DateTimeComparer, DateTime.MaxValue, out value);
        }

        /// <summary>
        /// Times are compared through their formatted strings, so two times that differ only below
        /// the format's precision count as equal.
        /// </summary>
        private bool DateTimeComparer(DateTime dt1, DateTime dt2)
        {
            string currentDTString = ClashDetectionDataHelper.DateTimeToString(dt2);
            string prevDTString = ClashDetectionDataHelper.DateTimeToString(dt1);
            return currentDTString.Equals(prevDTString);
        }

        /// <summary>
        /// Children must not be null here, since its Count is read directly. The first child sets
        /// the starting state: HasValue with its value, or NoValue. A later child with a matching
        /// value continues the scan. A differing value, or a missing value after a HasValue start,
        /// ends the scan with Multiple and the default. Example with approvers: A, A gives HasValue
        /// A; A, B gives Multiple; two unapproved children give NoValue; A then unapproved gives
        /// Multiple.
        /// </summary>
        private eHasValue GetGeneralValueOrDefault<T>(Func<ClashBase, T> valueGetter, Func<ClashBase, bool> hasValueGetter,
            Func<T, T, bool> isEqualFunc, T defaultValue, out T value)
        {
            eHasValue state = eHasValue.NoValue;
            value = defaultValue;
            if (Children.Count > 0)
            {
                bool isFirst = true;
                foreach (var child in Children)
                {
                    if (isFirst)
                    {
                        isFirst = false;
                        if (hasValueGetter(child))
                        {
                            value = valueGetter(child);
                            state = eHasValue.HasValue;
                        }
                        else
                        {
                            state = eHasValue.NoValue;
                        }
                    }
                    else
                    {
                        if (hasValueGetter(child))
                        {
                            T tempValue = valueGetter(child);
                            // The null checks matter only for reference types such as string; a
                            // null on either side counts as a difference.
                            if (tempValue != null && value != null && isEqualFunc(value, tempValue))
                                continue;
                            value = defaultValue;
                            state = eHasValue.Multiple;
                            break;
                        }
                        else if (state != eHasValue.NoValue)
                        {
                            value = defaultValue;
                            state = eHasValue.Multiple;
                            break;
                        }
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// Groups ignore this call; their approval is derived from the children.
        /// </summary>
        public override void SetIsIgnored(bool value)
        {
        }


        /// <summary>
        /// Children is created on first add. With changeParent true, the child's SetParent runs
        /// first, which for a single clash also stores this group's GUID in its ClashData. Adding
        /// does not refresh the aggregated columns; ChildrenChangedHandler does that.
        /// </summary>
        public void AddChild(ClashBase clash, bool changeParent = true)
        {
            if (Children == null)
                Children = new List<ClashBase>();

            if (changeParent)
            {
                clash.SetParent(this);
            }
            Children.Add(clash);
            RefreshIsExpandable();
        }

        /// <summary>
        /// Same as AddChild but at a position; index must be between 0 and Count, as List.Insert
        /// requires.
        /// </summary>
        public void InsertChild(int index, ClashBase clash, bool changeParent = true)
        {
            if (Children == null)
                Children = new List<ClashBase>();

            if (changeParent)
            {
                clash.SetParent(this);
            }
            Children.Insert(index, clash);
            RefreshIsExpandable();
        }

        /// <summary>
        /// Only removes the entry: the child's Parent is left as it is and no refresh runs.
        /// Children must not be null here.
        /// </summary>
        public void RemoveChild(ClashBase clash)
        {
            Children.Remove(clash);
        }

        public void SortChildren(IComparer<ClashBase> comparer)
        {
            // ToList materializes the deferred OrderBy before Clear, which would otherwise empty
            // the list it reads from. OrderBy is stable, so equal children keep their current
            // order.
            var orderedChildren = Children.OrderBy((c) => c,comparer).ToList();
            Children.Clear();
            Children.AddRange(orderedChildren);
        }

        #region Object Pool

        public static ClashDetectionGroupDataWrapper Spawn()
        {
            SpawnPool();
            return elementsPool.Spawn();
        }

        public static void Recycle(ClashDetectionGroupDataWrapper element)
        {
            SpawnPool();
            elementsPool.Recycle(element);
        }

        /// <summary>
        /// Creates the pool on first use, so Spawn and Recycle need no separate setup.
        /// </summary>
        private static void SpawnPool()
        {
            if (elementsPool == null)
                elementsPool = new LObjectPool<ClashDetectionGroupDataWrapper>();
        }

        #endregion //Object Pool
    }
}

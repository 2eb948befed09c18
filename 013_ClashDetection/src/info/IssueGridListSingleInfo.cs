/*
 * Grid list field for one issue, optionally narrowed to one clash pair. The static GetViewData
 * collects grid labels into a set from the first source present: clash-analysis items, then plain
 * clash items, then the marker's location properties. It joins them with ListUtil.FormString. A
 * clash id narrows either clash source to the item at its index, and the properties source ignores
 * it. The instance refreshes with notification when status, clash, analysis or property fields of
 * its issue change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using static Markers2;
using vim;


namespace info
{
    using Marker = vim.Marker;
    public class IssueGridListSingleInfo : GenericBaseInfo<InfoListField.RefreshData, MarkerInfoGuiElements.ListFieldController>, IRespondToIssueFieldChange, ISingleInfoField, ICommonInfoField
    {
        MarkerComponent issue;
        vim.Marker data;
        ClashPair? clashId;

        public IssueGridListSingleInfo(MarkerComponent issue, ClashPair? clashId)
        {
            this.issue = issue;
            this.data = issue.data;
            this.clashId = clashId;

            Init();
        }

        protected override bool HasDataForController()
        {
            return true;
        }

        protected override MarkerInfoGuiElements.ListFieldController Controller
        {
            get
            {
                return ge.gridController;
            }
        }

        protected override InfoListField.RefreshData GetViewData()
        {
            return GetViewData(data, clashId);
        }

        public static InfoListField.RefreshData GetViewData(Marker data, ClashPair? clashId)
        {
            // The set drops duplicates, so a grid pair reported by several items appears once;
            // FormString receives the set in its own enumeration order.
            HashSet<string> grids = new HashSet<string>();

            // The sources are exclusive: once rclash exists, clash and prop are never read, even
            // when rclash.Items is null and the text ends up empty.
            if (data.rclash != null)
            {
                //есть результат анализа
                var rclash = data.rclash;
                if (rclash.Items != null)
                {
                    if (clashId != null)
                    {
                        int indx = clashId.Value.index;
                        // An index of -1 or one past the end adds nothing, leaving the text empty
                        // instead of throwing.
                        if (0 <= indx && indx < rclash.Items.Count)
                        {
                            var item = rclash.Items[indx];
                            AddToHashSet(grids, item.ClosestGrid, item.GridIntersectionsInProximity);
                        }
                    }
                    else
                    {
                        foreach (var item in rclash.Items)
                        {
                            AddToHashSet(grids, item.ClosestGrid, item.GridIntersectionsInProximity);
                        }
                    }
                }
            }
            else if (data.clash != null)
            {
                //нет результат анализа, но если это столкновение
                var clash = data.clash;
                if (clash.Items != null)
                {
                    if (clashId != null)
                    {
                        int indx = clashId.Value.index;
                        if (0 <= indx && indx < clash.Items.Count)
                        {
                            var item = clash.Items[indx];
                            // Plain clash items count only when both grid names are non-empty; for
                            // example "A" and "3" give "A-3".
                            if (!string.IsNullOrEmpty(item.Grid1) && !string.IsNullOrEmpty(item.Grid2))
                                grids.Add(GetGridString(item.Grid1, item.Grid2));
                        }
                    }
                    else
                    {
                        foreach (var item in clash.Items)
                        {
                            if (!string.IsNullOrEmpty(item.Grid1) && !string.IsNullOrEmpty(item.Grid2))
                                grids.Add(GetGridString(item.Grid1, item.Grid2));
                        }
                    }
                }
            }
            else if (data.prop != null)
            {
                var prop = data.prop;
                // The properties source has no items, so clashId plays no part here.
                AddToHashSet(grids, prop.ClosestGrid, prop.GridIntersectionsInProximity);               
            }

            return new InfoListField.RefreshData()
            {
                strText = ListUtil.FormString(grids)
            };
        }

        /// <summary>
        /// Adds every proximity intersection, then the closest grid's pair. If the closest pair
        /// equals an intersection label, it is not added twice. Both sources may be null, which
        /// adds nothing.
        /// </summary>
        private static void AddToHashSet(HashSet<string> grids, SGrid closestGrid, List<SGridPair> gridIntersectionsInProximity)
        {
            if (gridIntersectionsInProximity != null)
            {
                foreach (var gridPair in gridIntersectionsInProximity)
                {
                    grids.Add(GetGridString(gridPair));
                }
            }

            if (closestGrid != null)
            {
                grids.Add(GetGridString(closestGrid.GridPair));
            }
        }

        private static string GetGridString(string grid1, string grid2)
        {
            return grid1 + "-" + grid2;
        }

        private static string GetGridString(SGridPair grid)
        {
            // Labels keep A-then-B order, so a pair stored as B-A gives a different label from
            // A-B.
            return grid.ItemA + "-" + grid.ItemB;
        }

        void IRespondToIssueFieldChange.HandleFieldChanged(List<Markers2.IssueChange> changes)
        {
            // Also refreshes on a status change, besides the clash items and location properties that hold the grids.
            if (MarkersHelper.HasChange(changes, issue, Marker.Field.Status | Marker.Field.Clash | Marker.Field.RClash | Marker.Field.Prop))
            {
                RefreshViewData(true);
            }
        }
    }
}

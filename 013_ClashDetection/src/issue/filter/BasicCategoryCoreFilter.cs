/*
 * Holds three list filters: stamp colors, stamp types by abbreviation, and marker status. The
 * color and stamp filters build on BaseStampCoreFilter; each supplies the ids a project knows and
 * the way an id is read off a marker. The status filter keeps its own set of status values,
 * rebuilt by ConvertIds. Each GetDatas yields one list entry per choice and marks it selected from
 * the found ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using issue.filter;
using services;
using vim;

namespace issue.filter
{
    using Marker = vim.Marker;
    /// <summary>
    /// Filters stamp markers by color; the ids are enum values written as numbers.
    /// </summary>
    public sealed class ColorCoreFilter : BaseStampCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<markup.ColorTypeEnum>
    {
        public IEnumerable<ListFilterData<markup.ColorTypeEnum>> GetDatas()
        {
            var colors = StampsHelper.StampColors;
            HashSet<string> selectedIds = GetFoundIds();
        
            // i records each color's position in StampColors and becomes its order string.
            int i = 0;
            foreach(markup.ColorTypeEnum color in colors)
            {
                string id = ConvertToId(color);

                ListFilterData<markup.ColorTypeEnum> data = new ListFilterData<markup.ColorTypeEnum>
                {
                    id = id,
                    orderString = i.ToString(),
                    isSelected = selectedIds.Contains(id),
                    specificData = color
                };
                ++i;
                
                yield return data;
            }
        }

        protected override string GetIdFromMarker(Marker marker)
        {
            return marker.StampColor.ToString();
        }

        /// <summary>
        /// Every color in StampColors counts as known, so a color id is missing only when it is not
        /// in that list.
        /// </summary>
        protected override void FillProjectIds(ref HashSet<string> projectIds)
        {
            foreach (markup.ColorTypeEnum color in StampsHelper.StampColors)
            {
                projectIds.Add(ConvertToId(color));
            }
        }
		
        /// <summary>
        /// Example: an enum value of 2 becomes the id "2".
        /// </summary>
        private static string ConvertToId(markup.ColorTypeEnum color)
        {
            return ((int) color).ToString();
        }
    }

    /// <summary>
    /// Filters markers by stamp abbreviation, with one extra "&lt;Any stamp&gt;" entry that matches
    /// stamp markers of any kind.
    /// </summary>
    public sealed class StampCoreFilter : BaseStampCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<StampData>
    {
        /// <summary>
        /// Set from the raw chosen ids at each refresh, before the base conversion runs.
        /// </summary>
        private bool isAnyStampModeActive;
        
        public IEnumerable<ListFilterData<StampData>> GetDatas()
        {
            List<StampType> stampTypes = StampsRef.GetStamps();
            HashSet<string> missingAbbrs = LSingleton<MissingStampTracker>.Instance.Abbrs;
            HashSet<string> selectedIds = GetFoundIds();
        
            // The width of the format comes from the total entry count: known stamps, missing
            // abbreviations, and one more for the "<Any stamp>" entry.
            string idFormatString = "{0:" + aux.TypeHelper.GetZeroesStringForCount(stampTypes.Count + missingAbbrs.Count + 1) + "}";
        
            int i = 0;
            {
                // The "<Any stamp>" entry is always first, at i 0; its id is the same constant
                // that ConvertIds and FillProjectIds use.
                StampData specificData = new StampData { abbr = "78f63fa3-0bfa-44ec-928f-5c92bab647f2", text = "<Any stamp>", color = null };
                ListFilterData<StampData> data = new ListFilterData<StampData>
                {
                    id = "78f63fa3-0bfa-44ec-928f-5c92bab647f2",
                    orderString = string.Format(idFormatString, i),
                    isSelected = selectedIds.Contains("78f63fa3-0bfa-44ec-928f-5c92bab647f2"),
                    specificData = specificData
                };
                yield return data;
                i++;
            }
            
            foreach (StampType stampType in stampTypes)
            {
                string id = stampType.ABR;

                StampData specificData = new StampData
                {
                    abbr = stampType.ABR,
                    color = StampsHelper.GetColorOrDefault(stampType.vimStampData, stampType.vimCategoryData),
                    text = string.IsNullOrEmpty(stampType.desc) ? stampType.ABR : stampType.desc
                };

                ListFilterData<StampData> data = new ListFilterData<StampData>
                {
                    id = id, orderString = string.Format(idFormatString, i), isSelected = selectedIds.Contains(id),
                    specificData = specificData
                };

                yield return data;

                i++;
            }
        
            // Abbreviations the missing-stamp tracker holds come after the known stamps, with no
            // color, so they can still be chosen.
            foreach (string missingAbbr in missingAbbrs)
            {
                StampData specificData = new StampData { abbr = missingAbbr, color = null, text = missingAbbr };
                ListFilterData<StampData> data = new ListFilterData<StampData>
                {
                    id = missingAbbr,
                    orderString = string.Format(idFormatString, i),
                    isSelected = selectedIds.Contains(missingAbbr),
                    specificData = specificData
                };
                yield return data;
                i++;
            }
        }

        protected override void ConvertIds(HashSet<string> idsSet, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            if (fillSelectedDataFromIds)
            {
                // Reads idsSet, the chosen ids, so the flag is set even before the base conversion
                // sorts them; with the fill flag false it keeps its old value.
                isAnyStampModeActive = idsSet.Contains("78f63fa3-0bfa-44ec-928f-5c92bab647f2");
            }
            
            base.ConvertIds(idsSet, fillSelectedDataFromIds, out existings, out missings);
        }

        public override bool MatchFilter(Marker marker)
        {
            // While active, single-stamp choices are ignored: OR keeps every stamp marker, NOT
            // keeps every marker that is not a stamp, and any other mode keeps all markers.
            if (isAnyStampModeActive)
            {
                switch (filterMode)
                {
                    case IssueFilterMode.OR: return StampsHelper.IsStamp(marker);
                    case IssueFilterMode.NOT: return !StampsHelper.IsStamp(marker);
                    default: return true;
                }
            }
            else
            {
                return base.MatchFilter(marker);
            }
        }

        protected override string GetIdFromMarker(Marker marker)
        {
            return marker.StampAbbr;
        }

        protected override void FillProjectIds(ref HashSet<string> projectIds)
        {
            // Adding the "<Any stamp>" id makes it count as existing, so choosing it alone still
            // leaves the base selectedIds non-null.
            projectIds.Add("78f63fa3-0bfa-44ec-928f-5c92bab647f2");
            List<StampType> allStampTypes = StampsRef.GetStamps();
            foreach (StampType stampType in allStampTypes)
            {
                projectIds.Add(stampType.ABR);
            }

            HashSet<string> missingAbbrs = LSingleton<MissingStampTracker>.Instance.Abbrs;
            foreach (string missingAbbr in missingAbbrs)
            {
                projectIds.Add(missingAbbr);
            }
        }
    }
    
    /// <summary>
    /// Filters markers by status; the ids are status enum values written as numbers.
    /// </summary>
    public class StatusCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<MarkersHelper.Status>
    {
        /// <summary>
        /// Built once from every enum value; ConvertIds uses it to reject unknown ids.
        /// </summary>
        private Dictionary<string, Marker.StatusEnum> statusIdToEnum;
        private HashSet<Marker.StatusEnum> selected = new HashSet<Marker.StatusEnum>();

        public StatusCoreFilter()
        {
            this.statusIdToEnum = new Dictionary<string, Marker.StatusEnum>();
            foreach (Marker.StatusEnum priorityType in Enum.GetValues(typeof(Marker.StatusEnum)))
            {
                statusIdToEnum[ConvertToId(priorityType)] = priorityType;
            }
        }
		
        public IEnumerable<ListFilterData<MarkersHelper.Status>> GetDatas()
        {
            // The entries come from MarkersHelper.statuses, not from the enum itself.
            List<MarkersHelper.Status> statuses = MarkersHelper.statuses.Values.ToList();
            HashSet<string> selectedIds = GetFoundIds();
            foreach(MarkersHelper.Status status in statuses)
            {
                string id = ConvertToId(status.status);

                ListFilterData<MarkersHelper.Status> data = new ListFilterData<MarkersHelper.Status>
                {
                    id = id,
                    orderString = id,
                    isSelected = selectedIds.Contains(id),
                    specificData = status
                };
				
                yield return data;
            }
        }
        
        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();

            if (fillSelectedDataFromIds)
            {
                selected.Clear();
            }
            
            foreach (string id in ids)
            {
                if (statusIdToEnum.TryGetValue(id, out Marker.StatusEnum status))
                {
                    existings.Add(id);
                    if (fillSelectedDataFromIds)
                    {
                        selected.Add(status);
                    }
                }
                else
                {
                    missings.Add(id);
                }
            }
        }

        public override bool MatchFilter(Marker data)
        {
            if (!selected.Any())
            {
                return true;
            }
        
            bool contains = selected.Contains(data.Status);
            // Any mode other than OR inverts the test. Example: with {s} selected in NOT mode, a
            // marker whose status is not s passes.
            bool result = filterMode == IssueFilterMode.OR && contains ||
                          filterMode != IssueFilterMode.OR && !contains;
            return result;
        }

        public static string ConvertToId(Marker.StatusEnum statusType)
        {
            return ((int)statusType).ToString();
        }
    }
}

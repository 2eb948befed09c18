/*
 * Text search over clash tests. A test stays visible when the search string is empty or the
 * wildcard pattern matches its name, assignee user name, stamp abbreviation, or the caption of any
 * search set in SetsA or SetsB.
 */
using static vim.Marker;
using ralveto;
using static ralveto.Project.Props5;
using System.Linq;

namespace ClashDetection.TestPanel
{
    using Marker = vim.Marker;
    public class SearchCoreFilter : BaseSearchCoreFilter, ISimpleCoreFilter
    {
        public void ProcessFilter(ClashTestDataWrapper clashTest)
        {
            // Unlike the label filter, this assigns the flag both ways. The || chain stops at the
            // first match, so the set captions are looked up only when every other check fails.
            var isFiltered = !(string.IsNullOrEmpty(SearchString) || CheckMatchesName(clashTest) || CheckMatchesAssignee(clashTest) || CheckMatchesStampAbbr(clashTest) || CheckMatchesSearchSetNames(clashTest));
            clashTest.isFiltered = isFiltered;
        }

        private bool CheckMatchesName(ClashTestDataWrapper clashTest)
        {
            return wildcardRegex.IsMatch(clashTest.Name);
        }

        private bool CheckMatchesAssignee(ClashTestDataWrapper clashTest)
        {
            return wildcardRegex.IsMatch(MarkersHelper.GetUserName(clashTest.Assignee));
        }

        private bool CheckMatchesStampAbbr(ClashTestDataWrapper clashTest)
        {
            // A null stamp is matched as an empty string.
            return wildcardRegex.IsMatch(clashTest.StampAbbr ?? string.Empty);
        }

        private bool CheckMatchesSearchSetNames(ClashTestDataWrapper clashTest)
        {
            return clashTest.SetsA.Any(x => wildcardRegex.IsMatch(GetSearchSetCaption(x))) ||
                   clashTest.SetsB.Any(x => wildcardRegex.IsMatch(GetSearchSetCaption(x)));
        }

        /// <summary>
        /// A null reference passes null as the loaded set to TryGetSearchSetDisplayName instead of
        /// looking it up.
        /// </summary>
        private string GetSearchSetCaption(Search.SetRef setRef) => HelperV5.TryGetSearchSetDisplayName(setRef == null ? null : vim.Marker.api.SearchSets.GetLoaded(setRef.GUID), setRef);
    }
}

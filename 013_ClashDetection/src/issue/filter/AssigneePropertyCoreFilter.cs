/*
 * Base for the filters that match a marker by one property of its assignee, such as company,
 * department or location. A subclass supplies two things: the full set of values, through
 * GetAllItems, and how to read the property from a TeamUser. GetDatas turns those values into list
 * entries and adds a fixed not-set entry. ConvertIds checks saved ids against the current values
 * and can refill the private selection. MatchFilter resolves the marker's assignee through
 * AccountController and tests the property against that selection.
 */
using System.Linq;
using System.Collections.Generic;
using aux;
using vim;
using static ralveto.Project;
using services;

namespace issue.filter
{
    using Marker = vim.Marker;
    public abstract class AssigneePropertyCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<LocalizableData>
    {
        /// <summary>
        /// Holds the active selection that MatchFilter tests. Only ConvertIds changes it, and only
        /// when fillSelectedDataFromIds is true.
        /// </summary>
        private HashSet<string> selected = new HashSet<string>();
        /// <summary>
        /// A fixed id for the not-set choice. It stands for markers whose assignee cannot be found
        /// or has an empty property value.
        /// </summary>
        private const string notSetGUID = "8ca67d37-1cac-47a1-b458-e611666cfba1";
        private const string notSetString = "Not Set";

        protected abstract HashSet<string> GetAllItems();

        protected abstract string GetTeamUserProperty(TeamUser user);

        /// <summary>
        /// Yields one entry per distinct non-empty value, with the value as id, sort key and
        /// caption, left unlocalized. The not-set entry, which is localized, is always yielded
        /// last.
        /// </summary>
        public IEnumerable<ListFilterData<LocalizableData>> GetDatas()
        {
            var allItems = GetAllItems();
            var selectedIds = GetFoundIds();
            // Tracks values already yielded, so a value repeated in the source produces only one
            // entry.
            var companies = new HashSet<string>();
            
            foreach (var code in allItems) {
                if (string.IsNullOrEmpty(code)) {
                    continue;
                }

                if (companies.Contains(code))
                {
                    continue;
                }
                
                companies.Add(code);

                yield return new ListFilterData<LocalizableData>
                {
                    id = code,
                    orderString = code,
                    isSelected = selectedIds.Contains(code),
                    specificData =  new LocalizableData()
                    {
                        caption = code,
                        shouldLocalize = false
                    }
                };
            }
            
            // This entry is yielded even when the source set is empty, so the list always has at
            // least one entry.
            yield return new ListFilterData<LocalizableData>
            {
                id = notSetGUID,
                orderString = "X", // <- is last
                isSelected = selectedIds.Contains(notSetGUID),
                specificData = new LocalizableData()
                {
                    caption = notSetString,
                    shouldLocalize = true
                }
            };
        }

        public AssigneePropertyCoreFilter() {
            
        }
        
        /// <summary>
        /// An empty selection lets every marker through.
        /// </summary>
        public override bool MatchFilter(Marker marker)
        {
            if (!selected.Any())
            {
                return true;
            }
            
            bool found = true;
            
            // найдем по email'у пользователя, назначенного в задаче
            var user = Singleton<AccountController>.Instance.FindUser(marker.Assigned);

            string propertyOfUser = null;
            if (!(user is null))
            {
                propertyOfUser = GetTeamUserProperty(user);
            }

            // An unknown assignee and a known user with an empty property both fall back to the
            // not-set id. So with only not-set selected, both kinds of marker count as found.
            if (string.IsNullOrEmpty(propertyOfUser))
            {
                found = selected.Contains(notSetGUID);
            }
            else
            {
                found = selected.Contains(propertyOfUser);
            }

            // OR mode keeps found markers; every other mode keeps markers that are not found.
            // Example: selection {Acme} in any other mode drops a marker whose assignee's property
            // is Acme and keeps the rest.
            return filterMode == IssueFilterMode.OR & found || filterMode != IssueFilterMode.OR & !found;
        }

        /// <summary>
        /// Sorts the incoming ids into existings (a current value or the not-set id) and missings
        /// (anything else). With fillSelectedDataFromIds, the selection is first cleared and then
        /// rebuilt from the existing ids only, so stale ids never reach MatchFilter.
        /// </summary>
        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings) {
            var allItems = GetAllItems();
            existings = new HashSet<string>();
            missings = new HashSet<string>();

            if (fillSelectedDataFromIds) {
                selected.Clear();
            }

            foreach (var id in ids)
            {
                var found = false;

                // The not-set id is accepted on its own, because it is never in the source set.
                if (allItems.Contains(id) || id == notSetGUID)
                {
                    found = true;
                    existings.Add(id);
                    if (fillSelectedDataFromIds) {
                        selected.Add(id);
                    }
                }

                if (!found) {
                    missings.Add(id);
                }
            }
        }
    }
}

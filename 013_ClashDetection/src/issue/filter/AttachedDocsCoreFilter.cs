/*
 * Filters markers by the documents they are attached to, using DocIssuesTracker's map from
 * document id to the markers tied to it. ConvertIds parses the stored string ids into CDEId values
 * and keeps those the tracker knows. MatchFilter combines the per-document checks according to the
 * filter mode. GetDatas lists every tracked document, using its file name as the entry data.
 */
using System.Collections.Generic;
using aux;
using cde;

namespace issue.filter
{
    public sealed class AttachedDocsCoreFilter :
        BaseCoreFilter, 
        IListFilterDataAccessor, IListFilterDataProvider<string>
    {
        /// <summary>
        /// Holds the parsed selection that MatchFilter uses. ConvertIds rebuilds it.
        /// </summary>
        private List<CDEId> selectedIds = new List<CDEId>();

        protected override void ConvertIds(HashSet<string> strIds, bool fillSelectedDataFromIds, 
            out HashSet<string> existings, out HashSet<string> missings)
        {
            existings = new HashSet<string>();
            missings = new HashSet<string>();
            
            if (fillSelectedDataFromIds)
            {
                selectedIds.Clear();
            }
            
            var issuesDocs = DocIssuesTracker.Instance.Doc2Issues.Keys;
            foreach (var docId in strIds)
            {
                // Create returns a nullable value. An id that does not parse lands in missings
                // along with unknown documents.
                var cdeId = CDEId.Create(docId);
                var found = false;
            
                if (cdeId.HasValue && issuesDocs.Contains((CDEId) cdeId))
                {
                    found = true;
                    existings.Add(docId);
                    if (fillSelectedDataFromIds)
                    {
                        selectedIds.Add((CDEId) cdeId);
                    }
                }

                if (!found)
                {
                    missings.Add(docId);
                }
            }
        }
        
        public override bool MatchFilter(vim.Marker issue)
        {
            // With no selected document, every marker passes.
            if (selectedIds == null || selectedIds.Count == 0)
            {
                return true;
            }

            // True when the document is still tracked and its marker collection holds this marker.
            // A selected document that has since left the map counts as not containing it.
            System.Predicate<CDEId> docContainsIssue = (CDEId id) =>
            {
                CDEData data;
                return DocIssuesTracker.Instance.Doc2Issues.TryGetValue(id, out data) 
                       && data.markers.Contains(issue);
            };
            
            if (filterMode == IssueFilterMode.AND)
            {
                // AND needs every selected document to hold the marker.
                return selectedIds.TrueForAll(docContainsIssue);
            }
            
            if (filterMode == IssueFilterMode.OR)
            {
                return selectedIds.Exists(docContainsIssue);    
            }
            
            // NOT keeps markers held by none of the selected documents. Any mode other than AND,
            // OR or NOT lets every marker through.
            return filterMode != IssueFilterMode.NOT || !selectedIds.Exists(docContainsIssue);
        }


        public IEnumerable<ListFilterData<string>> GetDatas()
        {
            var docs2Issues = DocIssuesTracker.Instance.Doc2Issues;
            // This local shadows the field, so here the selection comes from GetFoundIds, not from
            // the parsed CDEId list.
            var selectedIds = GetFoundIds();
            
            var i = 0;
            // Builds a custom numeric format of '#' digit placeholders, one per document and at
            // least one. '#' adds no leading zeros, so with 3 documents the second entry's order
            // string is "2".
            var orderPlaceholder = docs2Issues.Count == 0 ? "#" : new string('#', docs2Issues.Count);
            foreach (var doc2Issue in docs2Issues)
            {
                var id = doc2Issue.Key.strId;
                yield return new ListFilterData<string>
                {
                    id = id,
                    orderString = (++i).ToString(orderPlaceholder),
                    isSelected = selectedIds.Contains(id),
                    specificData = doc2Issue.Value.cdeFileName
                };
            }
        }
    }
}

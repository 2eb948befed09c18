/*
 * Filters markers by their tag strings, with a pseudo-tag id that stands for markers without tags.
 * ConvertIds splits stored ids into tags that exist in Markers2, plus the pseudo-tag, and ids that
 * do not exist; it can make the existing ones the selection. MatchFilter loads the marker's tags,
 * or the pseudo-tag when it has none, into a reused TwoListExtension and applies the AND, OR or
 * NOT mode. GetDatas lists the pseudo-tag first and then every known tag, each marked with its
 * selection state.
 */
using System;
using System.Collections.Generic;
using vim;
using aux;
using System.Linq;

namespace issue.filter
{
    using Marker = vim.Marker;
    public class TagCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
    {
        /// <summary>
        /// Tags that MatchFilter tests. It is replaced only by ConvertIds when asked to fill the
        /// selection, and while empty every marker matches.
        /// </summary>
        private List<string> selected = new List<string>();

        /// <summary>
        /// Reset on every MatchFilter call, so it keeps the last marker's tags between calls.
        /// </summary>
        private TwoListExtension<string> issueTagIds;

        private List<string> emptyList = new List<string> { };
        /// <summary>
        /// Must hold the same text as IssueFiltersHelper.NoTagStringId.
        /// </summary>
        private List<string> noTagIdAsList = new List<string> { "_No_Tag_Key_" };

        public TagCoreFilter() : base()
        {
            issueTagIds = new TwoListExtension<string>(null, null);
        }

        protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
        {
            SplitTagsByExistence(ids, out existings, out missings);
            if (fillSelectedDataFromIds)
            {
                selected = new List<string>(existings);
            }
        }

        void SplitTagsByExistence(HashSet<string> tags, out HashSet<string> existingTags, out HashSet<string> missingTags)
        {
            existingTags = new HashSet<string>();
            missingTags = new HashSet<string>();
            var markers = Singleton<Markers2>.Instance;
            foreach (var tagId in tags)
            {
                // The pseudo-tag always counts as existing, so a stored selection of "no tag" is
                // never reported as missing.
                if (markers.TagExists(tagId) || tagId == IssueFiltersHelper.NoTagStringId)
                {
                    existingTags.Add(tagId);
                }
                else
                {
                    missingTags.Add(tagId);
                }
            }
        }

        private bool Condition(string id) { return issueTagIds.Exists(issueTag => issueTag == id); }

        /// <summary>
        /// For example, with selected {a, b} and a marker tagged [a], AND gives false, OR true and
        /// NOT false. An untagged marker holds only the pseudo-tag, so selecting it under OR
        /// matches untagged markers. Any other mode falls through to true.
        /// </summary>
        public override bool MatchFilter(Marker data)
        {
            if (selected.Any())
            {
                var tags = data.Tags;
                if (tags != null && tags.Count > 0)
                {
                    issueTagIds.Reset(tags, emptyList);
                }
                else
                {
                    issueTagIds.Reset(emptyList, noTagIdAsList);
                }

                switch (filterMode)
                {
                    case IssueFilterMode.AND:
                        return selected.TrueForAll(Condition);
                    case IssueFilterMode.OR:
                        return selected.Exists(Condition);
                    case IssueFilterMode.NOT:
                        return !selected.Exists(Condition);
                }
            }
            return true;
        }

        /// <summary>
        /// The list is built lazily, so tags and selection are read when it is enumerated. The "0:"
        /// and "1:" prefixes put the pseudo-tag ahead of every real tag, whatever the tags' text.
        /// </summary>
        public IEnumerable<ListFilterData<string>> GetDatas()
        {
            List<string> allTags = Singleton<Markers2>.Instance.GetTags();

            HashSet<string> selectedIds = GetFoundIds();

            ListFilterData<string> noTagData = default(ListFilterData<string>);
            noTagData.id = "_No_Tag_Key_";
            noTagData.orderString = "0:___"; // underscores are 95, higher than 'Z'
            noTagData.isSelected = selectedIds.Contains(noTagData.id);
            noTagData.specificData = "< " + UserText.NoTagFilterKey + " >";
            yield return noTagData;

            int counter = 0;
            foreach (var t in allTags)
            {
                ListFilterData<string> data = default(ListFilterData<string>);
                data.id = t;
                data.orderString = "1:" + t; // to be the last in sorting
                data.isSelected = selectedIds.Contains(t);
                data.specificData = t;
                ++counter;
                yield return data;
            }
        }
    }
}

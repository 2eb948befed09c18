/*
 * Filters clash results by the tags on their target marker, with a sentinel key standing for
 * clashes that have no tag list. The selectable list is the sentinel followed by all tags from the
 * markers manager, and ProcessFilter applies All, Any or NoneOf to the selected ids, only ever
 * marking a clash and its group children as filtered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using vim;

namespace ClashDetection.ResultsPanel
{
    public class TagsCoreFilter : IListCoreFilter<string>, ISimpleCoreFilter
    {
        private const ListFilterMode defaultMode = ListFilterMode.Any;
        /// <summary>
        /// Yielded first by GetAllDatas and used as the only tag of a clash whose target marker or
        /// tag list is null.
        /// </summary>
        private const string noTagKey = "_No_Tag_Key_";
        
        public ListFilterMode Mode { get; private set; } = ListFilterMode.Any;
        private HashSet<string> selectedIds = new HashSet<string>();

        public bool IsDefaultState
        {
            get
            {
                return selectedIds.Any() == false;
            }
        }

        public IEnumerable<string> GetAllDatas()
        {
            // As an iterator, GetTags is called again on every enumeration, so each pass reflects
            // the current tags.
            yield return noTagKey;
            var allTags = Markers2.Instance.GetTags();
            foreach (var tag in allTags)
            {
                yield return tag;
            }
        }

        public IEnumerable<string> GetSelectedDatas()
        {
            return selectedIds;
        }

        public void SetMode(ListFilterMode mode)
        {
            Mode = mode;
        }

        public void SetSelection(IEnumerable<string> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    selectedIds.Add(item);
                }
                else
                {
                    selectedIds.Remove(item);
                }
            }
        }
        
        public void ProcessFilter(IClashData clashData)
        {
            List<string> tagIdsInClash;
            // Only a null tag list maps to the sentinel; a non-null empty list yields no ids, so
            // selecting the sentinel does not match it.
            if (clashData.TargetMarker?.Tags != null)
            {
                tagIdsInClash = new List<string>(clashData.TargetMarker.Tags);
            }
            else
            {
                tagIdsInClash = new List<string>();
                tagIdsInClash.Add(noTagKey);
            }
            
            // for Any mode, select any clash that has ANY of the tags
            // for All mode, select any clash that has ALL of the tags
            // for NoneOf mode, never select clashes that has ANY of the tags
            // * no selected tag = no other tags are allowed with it
            bool shouldFilterOut;
            // Example with clash tags {a, b} and selection {a, c}: All drops it because c is
            // missing, Any keeps it because a is present, and NoneOf drops it because a is
            // present. With an empty selection, Any drops every clash while All and NoneOf drop
            // none.
            if (Mode == ListFilterMode.All)
            {
                shouldFilterOut = selectedIds.Any(x => tagIdsInClash.Contains(x) == false);
            }
            else if (Mode == ListFilterMode.Any)
            {
                shouldFilterOut = selectedIds.All(x => tagIdsInClash.Contains(x) == false);
            }
            else if (Mode == ListFilterMode.NoneOf)
            {
                shouldFilterOut = selectedIds.Any(x => tagIdsInClash.Contains(x) == true);
            }
            else
            {
                shouldFilterOut = false;
            }
            
            // override isFiltered flag
            if (shouldFilterOut)
            {
                clashData.SetIsFiltered(true);
                
                if (clashData is IClashGroupData asGroup)
                {
                    foreach (var child in asGroup.Children)
                    {
                        child.SetIsFiltered(true);
                    }
                }
            }
        }

        public bool ClearSelection()
        {
            bool wasModified = selectedIds.Any();
            selectedIds.Clear();
            return wasModified;
        }

        public bool Reset()
        {
            bool wasModified = ClearSelection() || (Mode != defaultMode);
            Mode = defaultMode;
            return wasModified;
        }
        


    }
}

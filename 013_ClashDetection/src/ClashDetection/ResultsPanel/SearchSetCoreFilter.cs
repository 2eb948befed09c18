/*
 * Filters clashes by saved search sets: the chosen set references are combined into a single OR
 * condition stored as Selection, and the selection counts as valid only while each referenced set
 * still resolves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using static ralveto.Project.Props5.Search;

namespace ClashDetection.ResultsPanel
{
    using Marker = vim.Marker;
    /// <summary>
    /// Describes a clash result filter, filtering by one (or many) saved Search Sets
    /// </summary>
    public class SearchSetCoreFilter : BaseSearchConditionCoreFilter<SetCondition>
    {
        protected override bool IsValidSelection => CheckCurrentSelectionIsValid();

        protected override IAsyncFilterCache<SetCondition> GetSubCache(AsyncFiltersCache cache)
        {
            return cache.SearchSetFilterCache;
        }

        public void RefreshSelection(List<SetRef> setRefs)
        {
            // Null and empty lists both clear the selection rather than building an empty
            // condition.
            if (setRefs == null || setRefs.Count == 0) // isNullOrEmpty
            {
                Selection = null;
                return;
            }

            // Each reference becomes a SetCondition, and the conditions are joined with OR tokens,
            // so the combined condition is satisfied by any one of the sets.
            var tokens = HelperV5.JoinConditionsByOperation(setRefs.ConvertAll(x => new SetCondition(x, null)), Set.TokenEnum.OR);
            Selection = HelperV5.GetSetConditionFromTokens(tokens, false, Set.ResolutionEnum.Any);
        }

        private bool CheckCurrentSelectionIsValid()
        {
            // A null selection is treated as valid; otherwise each condition token is checked, and
            // the first NotFound, Recursive or Broken link makes the whole selection invalid.
            if (Selection != null)
            {
                foreach (var token in Selection.set.Expression)
                {
                    if (token.Type == Set.TokenEnum.Condition && token.condition is SetCondition setCondition)
                    {
                        var status = Marker.api.SearchSets.GetLinkFoundStatus(setCondition.Ref);
                        if (status == LinkFoundStatusEnum.NotFound ||
                            status == LinkFoundStatusEnum.Recursive ||
                            status == LinkFoundStatusEnum.Broken)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }
}

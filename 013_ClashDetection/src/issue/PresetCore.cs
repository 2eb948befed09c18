/*
 * Holds one saved issue-list preset: its id, filtering rules, sorting, kind and display name, plus
 * the rule ids that could not be resolved per rule type. The name is either a literal caption or a
 * localization key that is resolved at once and again whenever ReLocalize is called. Presets sort
 * by the order field alone. The missing-ids map is handed out by reference through
 * GetMissingIdsLink, so callers see and change the same data that drives IsBroken.
 */
using System;
using System.Collections.Generic;
using issue.filter;
using issue.sorting;

using System.Linq;
using Daltalia.Localization;

namespace issue
{
    public class PresetCore : IComparable<PresetCore>, IGotName
    {
        public enum pType { HARDCODED, PERSONAL, SHARED }

        public Guid GUID { get; private set; }

        public FilteringPreset filteringPreset { get; private set; }
        public SortingPreset sortingPreset { get; private set; }

        public pType type { get; private set; }

        public string nameStr { get; private set; }
        private string captionOrKey;
        private bool localize;
        public int order;
        
        /// <summary>
        /// Only non-empty sets are stored, so IsBroken is true exactly when some rule type has
        /// missing ids.
        /// </summary>
        private readonly Dictionary<IssueFilterRuleType, HashSet<string>> missingRuleIds = new Dictionary<IssueFilterRuleType, HashSet<string>>();
        public bool IsBroken => missingRuleIds.Any();

        public PresetCore(IssuePresetsListView.PresetCreateData data)
        {
            GUID = data.GUID;
            filteringPreset = new FilteringPreset();
            foreach (KeyValuePair<IssueFilterRuleType, FilteringRule> kv in data.presetRules)
            {
                filteringPreset.Add(kv.Key, kv.Value);
            }
            
            sortingPreset = data.sortingPreset;
            
            captionOrKey = data.captionOrKey;
            type = data.type;
            // The same captionOrKey is used either as a key to localize or as the literal name.
            if (data.localizeCaption)
            {
                SetLocalizationKey(captionOrKey);
            }
            else
            {
                SetName(captionOrKey);
            }
        }

        public void UpdateSortingPreset(SortingPreset sortingPreset)
        {
            this.sortingPreset = sortingPreset;
        }

        /// <summary>
        /// The rules are cleared first, so rule types absent from the new dictionary are dropped.
        /// </summary>
        public void UpdateRulesSet(Dictionary<IssueFilterRuleType, FilteringRule> presetRules)
        {
            filteringPreset.ClearRules();
            foreach (KeyValuePair<IssueFilterRuleType, FilteringRule> kv in presetRules)
            {
                filteringPreset.Add(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Passing false always yields PERSONAL, whatever the previous kind, HARDCODED included.
        /// </summary>
        public void ChangeShare(bool shared)
        {
            type = shared ? pType.SHARED : pType.PERSONAL;
        }
        
        /// <summary>
        /// Turns localization off, so a later ReLocalize leaves this literal name alone.
        /// </summary>
        public void SetName(string caption)
        {
            localize = false;
            captionOrKey = caption;
            nameStr = caption;
        }

        private void SetLocalizationKey(string key)
        {
            localize = true;
            captionOrKey = key;
            ReLocalize();
        }

        /// <summary>
        /// Returns whether nameStr was recomputed; literal names are left unchanged and return
        /// false.
        /// </summary>
        public bool ReLocalize()
        {
            if (localize)
            {
                nameStr = LocalizationImpl.Instance.Localize(captionOrKey);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Merges rather than replaces: rule types not in the update keep their entries, and an
        /// empty set clears its type. The stored set is the caller's own instance.
        /// </summary>
        public void UpdateRuleMissingIds(Dictionary<IssueFilterRuleType, HashSet<string>> updateMissingRuleIds)
        {
            foreach (KeyValuePair<IssueFilterRuleType, HashSet<string>> kv in updateMissingRuleIds)
            {
                if (kv.Value.Any())
                {
                    missingRuleIds[kv.Key] = kv.Value;
                }
                else
                {
                    missingRuleIds.Remove(kv.Key);
                }
            }
        }

        public Dictionary<IssueFilterRuleType, HashSet<string>> GetMissingIdsLink() => missingRuleIds;

        /// <summary>
        /// Orders by order alone; presets with equal order compare as 0 regardless of name or type.
        /// </summary>
        public int CompareTo(PresetCore other)
        {
            return order.CompareTo(other.order);
        }
    }
}

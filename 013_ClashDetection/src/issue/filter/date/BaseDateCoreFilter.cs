/*
 * Holds at most one date rule and decides whether each marker passes it. A rule arrives either as
 * a parsed IDateFilterRule or as a FilteringRule whose first id is the rule's JSON. TryParseRule
 * reads that JSON with RuleConverter, and GetCurrentRule writes it back the same way as a
 * one-element set in OR mode. Subclasses supply only GetDateTime, the marker date to test, which
 * MatchFilter passes with SelectedRule to DateFilterLogic. A null SelectedRule means no filtering,
 * so every marker matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Date.Filter;
using Date.Filter.Serialization;
using Newtonsoft.Json;
using vim;

namespace issue.filter.date
{
    using Marker = vim.Marker;
    public abstract class BaseDateCoreFilter : IRuleBasedCoreFilter, IDateFilterDataAccessor, IDateFilterDataProvider
    {
        public IDateFilterRule SelectedRule { get; private set; }

        private DateFilterLogic logic = new DateFilterLogic();

        public void ApplyRule(IFilteringRule rule)
        {
            // A null or id-less rule clears the selection instead of being parsed; otherwise only
            // the first id is read.
            if (rule == null || !rule.ids.Any())
                SelectedRule = null;
            else
                SelectedRule = TryParseRule(rule);
            Refresh();
        }

        public void ApplyRule(IDateFilterRule rule)
        {
            SelectedRule = rule;
            Refresh();
        }

        public IFilteringRule GetCurrentRule()
        {
            if (SelectedRule == null)
                return null;
            var ruleSet = new HashSet<string>();
            var ruleConvertor = new RuleConverter();
            string ruleStr = JsonConvert.SerializeObject(SelectedRule, ruleConvertor);
            ruleSet.Add(ruleStr);
            return new FilteringRule(ruleSet, IssueFilterMode.OR);
        }

        public bool IsCurrentOriginalRule(IFilteringRule rule)
        {
            // With no rule held, a null or id-less incoming rule counts as the same; otherwise the
            // incoming rule is parsed and compared through IsSame.
            if (SelectedRule == null)
                return rule == null || !rule.ids.Any();
            var logicRule = TryParseRule(rule);
            return SelectedRule.IsSame(logicRule);
        }

        public bool IsOriginalIdsAny()
        {
            return SelectedRule != null;
        }

        public void Refresh() { }

        public bool Reset()
        {
            // The return value tells callers whether anything was actually cleared.
            if (SelectedRule == null)
                return false;
            SelectedRule = null;
            return true;
        }

        public bool Clear()
        {
            return Reset();
        }

        public void TestConvertIds(HashSet<string> ids, out HashSet<string> existings, out HashSet<string> missings)
        {
            // Date rules have no id list to resolve, so every given id is reported as existing and
            // none as missing.
            existings = new HashSet<string>(ids);
            missings = new HashSet<string>();
        }

        public bool MatchFilter(Marker marker)
        {
            if (SelectedRule == null)
                return true;
            var dateToCheckMaybe = GetDateTime(marker);
            return logic.MatchFilter(dateToCheckMaybe, SelectedRule);
        }

        /// <summary>
        /// Returns null when the marker has no usable date; that null goes to DateFilterLogic
        /// unchanged.
        /// </summary>
        protected abstract DateTime? GetDateTime(Marker marker);

        private IDateFilterRule TryParseRule(IFilteringRule rule)
        {
            string ruleContent = rule?.ids?.FirstOrDefault();
            // A null rule, null ids or an empty first id all give no rule.
            if (String.IsNullOrEmpty(ruleContent))
                return null;
            var ruleConvertor = new RuleConverter();
            var parserRule = JsonConvert.DeserializeObject<IDateFilterRule>(ruleContent, ruleConvertor);
            return parserRule;
        }
    }
}

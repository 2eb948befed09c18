// New in the build: written from its callers (IgnoreClashesPopup and its toggles, search set and rules components,
// ClashTestsManager.SetClashTestIgnoreClashesData, the clash test wizard) and from the rule types SceneBuilder applies.
using System.Collections.Generic;
using static Evvirel.Clashes.ClashesAPI;
using static ralveto.Project.Props5.Search;

namespace ClashDetection.IgnoreClashes
{
    /// <summary>
    /// What a clash test ignores, as the ignore clashes popup edits it: the rule's "do not collide" flags, the
    /// search sets whose objects are ignored on both sides, as object A or as object B, and the other rules
    /// (same property, same set, specified sets).
    /// </summary>
    public class IgnoreClashesData
    {
        public bool IgnoreDuplicates;
        public bool IgnoreBothObjectsInSameModel;
        public bool IgnoreRooms;
        public bool IgnoreZones;
        public bool IgnoreAreas;
        public bool IgnoreSpaces;

        public List<SetRef> BothObjectsSets = new List<SetRef>();
        public List<SetRef> ObjectsASets = new List<SetRef>();
        public List<SetRef> ObjectsBSets = new List<SetRef>();
        public List<IgnoreClashesRuleData> Rules = new List<IgnoreClashesRuleData>();

        public IgnoreClashesData()
        {
        }

        public IgnoreClashesData(Evvirel.Clashes.SClashesTestRule rule)
        {
            IgnoreDuplicates = rule.IgnoreDublicates;
            IgnoreBothObjectsInSameModel = rule.NotCollideInSameModel;
            IgnoreRooms = rule.NotCollideRooms;
            IgnoreZones = rule.NotCollideZones;
            IgnoreAreas = rule.NotCollideAreas;
            IgnoreSpaces = rule.NotCollideSpaces;
        }

        /// <summary>
        /// The test's current settings; a test with no customization gives empty data.
        /// </summary>
        public IgnoreClashesData(IClashesTest test)
        {
            var customization = test?.Revision?.Customization;
            if (customization == null)
                return;

            var rule = customization.Rule;
            IgnoreDuplicates = rule.IgnoreDublicates;
            IgnoreBothObjectsInSameModel = rule.NotCollideInSameModel;
            IgnoreRooms = rule.NotCollideRooms;
            IgnoreZones = rule.NotCollideZones;
            IgnoreAreas = rule.NotCollideAreas;
            IgnoreSpaces = rule.NotCollideSpaces;

            if (customization.IgnoreRules == null)
                return;
            foreach (var ignoreRule in customization.IgnoreRules)
            {
                switch (ignoreRule.RuleType)
                {
                    case (int)IgnoreRuleType.BETWEEN_SELECTIONS:
                        addSets(BothObjectsSets, ignoreRule.SearchSets);
                        break;
                    case (int)IgnoreRuleType.INTERNAL_SELECTION:
                        addSets(ObjectsASets, ignoreRule.SearchSets);
                        break;
                    case (int)IgnoreRuleType.EXTERNAL_SELECTION:
                        addSets(ObjectsBSets, ignoreRule.SearchSets);
                        break;
                    case ClashTestIgnoreRule.eType.SameProperties:
                        if (ignoreRule.Condition != null)
                            Rules.Add(new IgnoreClashesRuleData { Type = eRuleType.SameProperties, Attrib = ignoreRule.Condition.GetAttrib() });
                        break;
                    case ClashTestIgnoreRule.eType.SameSet:
                        if (ignoreRule.SearchSets?.Count > 0)
                            Rules.Add(new IgnoreClashesRuleData { Type = eRuleType.SameSet, SearchSets = new[] { ignoreRule.SearchSets[0] } });
                        break;
                    case ClashTestIgnoreRule.eType.SpecifiedSets:
                        if (ignoreRule.SearchSets?.Count > 0 && ignoreRule.SearchSetsB?.Count > 0)
                            Rules.Add(new IgnoreClashesRuleData { Type = eRuleType.SpecifiedSets, SearchSets = new[] { ignoreRule.SearchSets[0], ignoreRule.SearchSetsB[0] } });
                        break;
                }
            }
        }

        /// <summary>
        /// The test's ignore rules: one per non-empty group of search sets, then one per other rule.
        /// </summary>
        public List<ClashTestIgnoreRule> BuildIgnoreRules()
        {
            var result = new List<ClashTestIgnoreRule>();
            addSetsRule(result, IgnoreRuleType.BETWEEN_SELECTIONS, BothObjectsSets);
            addSetsRule(result, IgnoreRuleType.INTERNAL_SELECTION, ObjectsASets);
            addSetsRule(result, IgnoreRuleType.EXTERNAL_SELECTION, ObjectsBSets);
            if (Rules != null)
                foreach (var rule in Rules)
                    result.Add(rule.BuildRule());
            return result;
        }

        static void addSets(List<SetRef> to, List<SetRef> sets)
        {
            if (sets != null)
                to.AddRange(sets);
        }

        static void addSetsRule(List<ClashTestIgnoreRule> to, IgnoreRuleType type, List<SetRef> sets)
        {
            if (sets?.Count > 0)
                to.Add(new ClashTestIgnoreRule { RuleType = (int)type, SearchSets = new List<SetRef>(sets) });
        }
    }
}

/*
 * Manages the list of ignore-rule presenters for a clash test. Refresh releases the existing
 * presenters and rebuilds them from data.Rules through AddRule, which picks a presenter type from
 * each rule's Type. The add button builds its dropdown just before opening, and each option adds
 * an empty rule. Every add and every delete raises OnRulesChanged, and every new presenter takes
 * the current edit mode. FillData exports only filled rules, while GetRulesData exports all of
 * them. SetSearchSetSelectionController should be called before search-set rules are added,
 * because those presenters capture the controller when they are constructed. IgnoreClashesRuleData
 * converts one rule into a ClashTestIgnoreRule.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static Evvirel.Clashes.ClashesAPI;
using aux;
using vim;
using AppProfiler;
using ralveto;
using ralveto.db;
using static ralveto.Project.Props5.Search;


namespace ClashDetection.IgnoreClashes
{
    public class RulesListComponent : MonoBehaviour
    {
        // Events.

        public event Action OnRulesChanged;


        // Accessors.

        public RectTransform ButtonAddNewRuleContent => buttonAddNewRuleContent;


        // Public methods.

        public void SetIsEditMode(bool value)
        {
            // Stored so that presenters added later start with the same interactability as the
            // existing ones.
            isEditMode = value;
            buttonAddNewRule.gameObject.SetActive(value);

            foreach (var p in Presenters)
                p.SetInteractable(value);
        }

        public void SetSearchSetSelectionController(SearchSetsSelectionController controller)
        {
            searchSetSelectionController = controller;
        }

        public void Refresh(IgnoreClashesData data)
        {
            // Release recycles each spawned view and drops its subscriptions before the list is
            // cleared. Refresh raises no event of its own, but each rule that is added raises
            // OnRulesChanged, so loading three valid rules fires the event three times.
            Presenters.ForEach((p) => p.Release());
            Presenters.Clear();

            foreach (var rule in data.Rules)
                AddRule(rule);
        }

        public void FillData(IgnoreClashesData data)
        {
            // Replaces any previous Rules list. The capacity is only an upper bound: with three
            // presenters and one of them unfilled, two rules are written.
            data.Rules = new List<IgnoreClashesRuleData>(Presenters.Count);

            foreach (var presenter in Presenters)
            {
                if (presenter.IsFilled)
                {
                    data.Rules.Add(presenter.GetData());
                }
            }
        }


        // Private methods.

        private void AddRule(IgnoreClashesRuleData rule)
        {
            // Rules with a missing payload are dropped without notice. SameProperties needs
            // Attrib. SameSet needs at least one set and uses only the first. SpecifiedSets needs
            // at least two sets and uses the first two. Any other type is ignored.
            switch (rule.Type)
            {
                case eRuleType.SameProperties:
                {
                    if (rule.Attrib != null)
                        AddSamePropertyRule(rule.Attrib);
                    break;
                }

                case eRuleType.SameSet:
                {
                    if (rule.SearchSets != null && rule.SearchSets.Length > 0)
                        AddSameSearchSetRule(rule.SearchSets[0]);

                    break;
                }

                case eRuleType.SpecifiedSets:
                {
                    if (rule.SearchSets != null && rule.SearchSets.Length > 1)
                        AddSpecifiedSetsRule(rule.SearchSets[0], rule.SearchSets[1]);

                    break;
                }
            }
        }

        /// <summary>
        /// Unlike FillData, this keeps unfilled presenters, so entries may carry a null Attrib or a
        /// null set.
        /// </summary>
        public List<IgnoreClashesRuleData> GetRulesData()
        {
            var rulesData = new List<IgnoreClashesRuleData>();

            foreach (var p in Presenters)
            {
                rulesData.Add(p.GetData());
            }

            return rulesData;
        }


        // Private methods.

        private void BuildAddNewRuleContextMenu()
        {
            // Called through BeforeOpening, registered in Awake, so the menu is rebuilt on every
            // opening. Each option creates a rule with no content for the user to fill in.
            var options = new List<DropdownOptions>()
            {
                new DropdownOptions(UserText.IgnoreClashes_Rule_SamePropertiesMenuOption, null, null,
                    () => AddSamePropertyRule(null)),

                new DropdownOptions(UserText.IgnoreClashes_Rule_SameSearchSetsMenuOption, null, null,
                    () => AddSameSearchSetRule(null)),

                new DropdownOptions(UserText.IgnoreClashes_Rule_SpecifiedSearchSetsMenuOption, null, null,
                    () => AddSpecifiedSetsRule(null, null))
            };

            contextMenu.SetOptions(options);
        }

        // Handlers.

        private void AddSameSearchSetRule(SetRef setRef)
        {
            // No view is spawned here; the presenter spawns one only when its Create is called.
            var presenter = new SameSearchSetRulePresenter(
                prefab: sameSearchSetRuleElementPrefab,
                editController: searchSetSelectionController,
                set: setRef);
                
            presenter.SetInteractable(isEditMode);
            // The lambda captures this exact presenter, so a delete click removes this instance
            // and no other.
            presenter.OnDeleteRequested += () => RuleDeleteRequestHandler(presenter);

            Presenters.Add(presenter);

            OnRulesChanged?.Invoke();
        }

        

        private void AddSamePropertyRule(AttribBase attrib)
        {
            var presenter = new SamePropertiesRulePresenter(
                prefab: samePropertyRuleElementPrefab,
                attr: attrib);

            presenter.SetInteractable(isEditMode);
            presenter.OnDeleteRequested += () => RuleDeleteRequestHandler(presenter);

            Presenters.Add(presenter);
            OnRulesChanged?.Invoke();
        }

        private void AddSpecifiedSetsRule(SetRef setA, SetRef setB)
        {
            var presenter = new SpecifiedSearchSetsRulePresenter(
                prefab: specifiedSetsRuleElementPrefab,
                editController: searchSetSelectionController,
                setA: setA,
                setB: setB);

            presenter.SetInteractable(isEditMode);
            presenter.OnDeleteRequested += () => RuleDeleteRequestHandler(presenter);

            Presenters.Add(presenter);
            OnRulesChanged?.Invoke();
        }

        /// <summary>
        /// The view is released before removal so the pooled element is recycled and its handlers
        /// are detached.
        /// </summary>
        private void RuleDeleteRequestHandler(IRulePresenter presenter)
        {
            presenter.Release();
            Presenters.Remove(presenter);

            OnRulesChanged?.Invoke();
        }


        // Fields.

        [SerializeField] private RectTransform buttonAddNewRuleContent;
        [SerializeField] private DropdownButton buttonAddNewRule;

        [SerializeField] private SameSearchSetRuleElement sameSearchSetRuleElementPrefab;
        [SerializeField] private SamePropertiesRuleElement samePropertyRuleElementPrefab;
        [SerializeField] private SpecifiedSearchSetsRuleElement specifiedSetsRuleElementPrefab;
        [SerializeField] private Dropdown contextMenu;

        private bool isEditMode;
        private SearchSetsSelectionController searchSetSelectionController;

        #region Unity event functions

        private void Awake()
        {
            buttonAddNewRule.BeforeOpening += BuildAddNewRuleContextMenu;
        }

        #endregion Unity event functions

        /// <summary>
        /// The list is public and mutable; changes made to it directly do not raise OnRulesChanged.
        /// </summary>
        public List<IRulePresenter> Presenters = new List<IRulePresenter>();
    }

    /// <summary>
    /// Data for one ignore rule; Type decides whether SearchSets or Attrib holds the payload.
    /// </summary>
    public struct IgnoreClashesRuleData
    {
        // Public methods.

        public ClashTestIgnoreRule BuildRule()
        {
            // Indexes SearchSets without checks. SpecifiedSets needs at least two entries, SameSet
            // needs one, and SameProperties needs a non-null Attrib. An unknown type logs an error
            // and returns the default rule.
            switch (Type)
            {
                case eRuleType.SameProperties:
                {
                    return new ClashTestIgnoreRule()
                    {
                        RuleType = ClashTestIgnoreRule.eType.SameProperties,
                        Condition = AttribToCondition()
                    };
                }

                case eRuleType.SpecifiedSets:
                {
                    return new ClashTestIgnoreRule()
                    {
                        RuleType = ClashTestIgnoreRule.eType.SpecifiedSets,
                        SearchSets = new List<SetRef>() { SearchSets[0] },
                        SearchSetsB = new List<SetRef>() { SearchSets[1] }
                    };
                }

                case eRuleType.SameSet:
                {
                    return new ClashTestIgnoreRule()
                    {
                        RuleType = ClashTestIgnoreRule.eType.SameSet,
                        SearchSets = new List<SetRef>() { SearchSets[0] },
                    };
                }

                default:
                {
                    Debug.LogError(string.Format("Unhandled ignore type {0}", Type));
                    return default(ClashTestIgnoreRule);
                }
            }
        }


        /// <summary>
        /// Builds a property test from the attribute's category, property name and value type,
        /// using the helper's default condition flags.
        /// </summary>
        private PropertyCondition AttribToCondition()
        {
            var flags = HelperV5.GetDefaultPropertyConditionFlags();

            var dataType = new PropertyCondition.DataType(Attrib.ValueTypeAsDataTypeEnum, null);

            var condition = new PropertyCondition(flags, Attrib.CategoryAsNameType, Attrib.PropertyAsNameType,
                dataType, PropertyCondition.TestEnum.prop);
            return condition;
        }


        // Fields.

        public eRuleType Type;
        public SetRef[] SearchSets;
        public AttribBase Attrib;
    }
}

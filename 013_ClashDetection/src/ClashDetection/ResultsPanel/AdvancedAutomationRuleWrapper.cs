/*
 * Pairs an automation rule with its order number. The default wrapper carries no rule and takes
 * its title from the localized Default text.
 */
using System.Security.Cryptography;
using Evvirel.Clashes;
using UnityEngine;
using aux;

namespace ClashDetection.ResultsPanel
{
    public class AdvancedAutomationRuleWrapper
    {
        /// <summary>
        /// Default wrappers show UserText.Default; all others show the wrapped rule's title.
        /// </summary>
        public string Title
        {
            get
            {
                if (IsDefaultRule)
                {
                    return UserText.Default;

                }

                return Rule.Title;
            }
        }
        public int OrderNumber { get; private set; }

        public SAdvancedAutomationRule Rule { get; private set; }

        public bool IsDefaultRule { get; private set; }

        public AdvancedAutomationRuleWrapper(int order, SAdvancedAutomationRule rule)
        {
            OrderNumber = order;
            Rule = rule;
        }

        public AdvancedAutomationRuleWrapper(int order)
        {
            OrderNumber = order;
        }

        /// <summary>
        /// The only path that sets IsDefaultRule to true. It uses the constructor that leaves Rule
        /// unset.
        /// </summary>
        public static AdvancedAutomationRuleWrapper GetDefaultRule(int order)
        {
            return new AdvancedAutomationRuleWrapper(order)
            {
                IsDefaultRule = true,
            };
        }
    }
}

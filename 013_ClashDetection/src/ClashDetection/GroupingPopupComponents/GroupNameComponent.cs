// New in the build: written from its callers (GroupingPopup edits the clash group name through it: a caption in
// which each grouping rule with a brick stands as "{brick name}").
using System.Collections.Generic;
using Evvirel.Clashes;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    /// <summary>
    /// The group name's caption field. The popup splits the caption at the rules' "{brick}" tokens when it
    /// builds the name format.
    /// </summary>
    public class GroupNameComponent : MonoBehaviour
    {
        [SerializeField] private InputField inputField;

        private readonly List<IGroupingRule> rules = new List<IGroupingRule>();

        public void Refresh(string caption)
        {
            inputField.text = caption ?? string.Empty;
        }

        public string GetCaption()
        {
            return inputField.text ?? string.Empty;
        }

        /// <summary>A caption item stands as its text, a brick as "{its name}".</summary>
        public string ConvertNameFormatItemToCaption(SClashesNameFormatItem item)
        {
            return item.Key == SClashesNameFormatItem.TypeEnum.Caption ? item.Text : "{" + item.Text + "}";
        }

        /// <summary>The rules whose bricks the caption may hold, in the popup's order.</summary>
        public void RefreshRules(IEnumerable<IGroupingRule> allRules)
        {
            rules.Clear();
            rules.AddRange(allRules);
        }

        /// <summary>
        /// Drops the removed rule's brick from the caption, unless another rule still has a brick of that name.
        /// </summary>
        public void OnRuleRemovedHandler(IGroupingRule rule)
        {
            rules.Remove(rule);
            if (!rule.HasBrick || rules.Exists(r => r.HasBrick && r.GetBrickName() == rule.GetBrickName()))
            {
                return;
            }
            inputField.text = GetCaption().Replace("{" + rule.GetBrickName() + "}", string.Empty);
        }

        public void Clear()
        {
            inputField.text = string.Empty;
        }

        public void SetIsActive(bool value)
        {
            gameObject.SetActive(value);
        }

        public void SetIsEditMode(bool value)
        {
            inputField.interactable = value;
        }
    }
}

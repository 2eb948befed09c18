/*
 * Rule body holding one search-set selection component. Awake forwards its edit-button clicks,
 * with the button's RectTransform, as OnButtonEditClicked. Refresh passes display data straight to
 * the component, and SetInteractable applies to both the base element and the component.
 */
using System;
using UnityEngine;

namespace ClashDetection.IgnoreClashes
{
    public class SameSearchSetRuleElement : RuleBodyBaseElement
    {
        public event Action<RectTransform> OnButtonEditClicked;

        [SerializeField]
        private SearchSetsSelectionComponent selectionComponent = default;

        protected override void Awake()
        {
            base.Awake();

            this.selectionComponent.OnButtonEditClicked += buttonEditRT =>
            {
                this.OnButtonEditClicked?.Invoke(buttonEditRT);
            };
        }

        public void Refresh(SearchSetsSelectionComponent.RefreshData data)
        {
            this.selectionComponent.RefreshView(data);
        }

        public override void SetInteractable(bool value)
        {
            base.SetInteractable(value);

            this.selectionComponent.SetInteractable(value);
        }
    }
}

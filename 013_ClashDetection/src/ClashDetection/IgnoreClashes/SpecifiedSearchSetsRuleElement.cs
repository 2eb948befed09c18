/*
 * Rule body with two search-set selectors, A and B. Edit clicks on each are re-raised as
 * OnEditAClicked or OnEditBClicked, with the clicked button's RectTransform. Refresh updates both
 * views from separate data, and SetInteractable applies to the base element and both selectors.
 */
using System;
using UnityEngine;

namespace ClashDetection.IgnoreClashes
{
    public class SpecifiedSearchSetsRuleElement : RuleBodyBaseElement
    {
        /// <summary>
        /// Public delegate fields rather than events, so outside code can also invoke or overwrite
        /// them.
        /// </summary>
        public Action<RectTransform> OnEditAClicked;
        public Action<RectTransform> OnEditBClicked;

        [SerializeField]
        private SearchSetsSelectionComponent setsASelectionComponent = default;
        [SerializeField]
        private SearchSetsSelectionComponent setsBSelectionComponent = default;

        protected override void Awake()
        {
            base.Awake();

            this.setsASelectionComponent.OnButtonEditClicked += buttonEditRT =>
            {
                this.OnEditAClicked?.Invoke(buttonEditRT);
            };

            this.setsBSelectionComponent.OnButtonEditClicked += buttonEditRT =>
            {
                this.OnEditBClicked?.Invoke(buttonEditRT);
            };
        }

        public void Refresh(SearchSetsSelectionComponent.RefreshData dataA, SearchSetsSelectionComponent.RefreshData dataB)
        {
            this.setsASelectionComponent.RefreshView(dataA);
            this.setsBSelectionComponent.RefreshView(dataB);
        }

        public override void SetInteractable(bool value)
        {
            base.SetInteractable(value);

            this.setsASelectionComponent.SetInteractable(value);
            this.setsBSelectionComponent.SetInteractable(value);
        }
    }
}

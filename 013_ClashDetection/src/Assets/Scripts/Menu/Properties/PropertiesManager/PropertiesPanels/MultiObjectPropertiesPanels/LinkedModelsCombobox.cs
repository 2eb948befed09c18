/*
 * Drop-down for picking one linked model, or all models, with a text search that hides entries
 * that don't match. Start chains the search view into a filter, redraws the list whenever the
 * filter changes, and tells the item group to hide entries the filter rejects. Repaint sets the
 * header to the selection's name and shows a warning when the chosen model exists but is not
 * loaded.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Menu.Properties.PropertiesManager.PropertiesPanels.MultiObjectPropertiesPanels
{
    using amazon.lib;

    using aux;

    using ui5;

    using UnityEngine;

    using static ralveto.Project.Props5;

    public sealed class LinkedModelsCombobox : BaseDynamicComboBox5<EntityIdNamed, EntityIdNamedComboboxItemView>
    {

        /// <summary>
        /// Enabled only with a loaded project that allows toggling model visibility and has at
        /// least one model; a null model list gives false.
        /// </summary>
        protected override bool IsInteractable => (LoadedProject.Instance?.IsEnable(vim.Marker.OP.MARKER_TOGGLE_VISIBILITY_MODELS) ?? false) &&
                                                                     this.ItemsController.Models?.Count > 0;

        [SerializeField, Header("Extra data")] private Text expandTitleElement;

        [SerializeField] private RectTransform warningElement;

        [SerializeField] private SimpleFilterViewImpl5 searchElement;

        [SerializeField] private EntityIdNamedRadioGroup5 itemsGroupElement;

        protected override DynamicRadioGroupBase5<EntityIdNamed, EntityIdNamedComboboxItemView> ItemsController
        {
            get { return this.itemsGroupElement; }
        }

        private readonly FilterImpl<EntityIdNamed> listFilter = new FilterImpl<EntityIdNamed>();

        protected override void Repaint()
        {
            base.Repaint();
            var selectedId = this.ItemsController.SelectedItem;
            // An empty selection shows "Select", the all-models entry shows "All models", and any
            // other entry shows its own name.
            var title = selectedId.IsEmpty
                            ? UserText.GetLocalizedString("Select")
                            : selectedId.IsAllModels
                                ? UserText.GetLocalizedString("All models")
                                : selectedId.Name;

            CDStateHelper.ModelIdState state = CDStateHelper.GetModelState(selectedId);
            // The warning is visible only in the EXISTS_NOT_LOADED state and hidden in every other
            // state.
            this.warningElement.gameObject.SetActive(state == CDStateHelper.ModelIdState.EXISTS_NOT_LOADED);

            this.expandTitleElement.text = title;
        }

        protected override void Start()
        {
            base.Start();

            NodeSearchRequest req = new NodeSearchRequest(this.searchElement);
            this.listFilter.ConnectRequest(req);
            this.listFilter.OnFilterChanged += this.FireRepaintRequest;
            // The controller asks whether an item is filtered out, hence the negation of
            // PassFilter.
            this.ItemsController.IsNodeFilteredExternalChecher += id => !this.listFilter.PassFilter(id);
        }

        public override void ResetView()
        {
            base.ResetView();
            // Also clears the search text of the view.
            this.searchElement.Clear();
        }

        public class NodeSearchRequest : SearchRequest5<EntityIdNamed>
        {
            public override bool MatchFilter(EntityIdNamed item)
            {
                // With no active search every item matches; otherwise the item's name must match
                // the wildcard pattern.
                if (!this.IsActive) return true;

                if (this.wildcardRegex.IsMatch(item.Name))
                {
                    return true;
                }

                return false;
            }

            public NodeSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId)
            {
            }
        }
    }
}

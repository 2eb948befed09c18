/*
 * A rights-level drop-down built on the generic dynamic combo box, whose items are
 * AssignRightsItemView rows held by an AssignRightsRadioGroup5. Start hooks a name search from
 * searchElement into listFilter; filter changes ask for a repaint, and the radio group asks the
 * filter which items to hide. Each repaint hands the expand button's rect to the group for
 * placement and writes the selected name into the title.
 */
using aux;
using project.settings;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public sealed class AssignRightsDropdown : BaseDynamicComboBox5<IRightLevelDescriptor, AssignRightsItemView>
{
    [Header("Extra data")]
    [SerializeField]
    Text expandTitleElement;

    [SerializeField]
    SimpleFilterViewImpl5 searchElement;
    [SerializeField]
    AssignRightsRadioGroup5 itemsGroupElement;

    string nullRightsString;

    public class NodeSearchRequest : SearchRequest5<IRightLevelDescriptor>
    {
        /// <summary>
        /// An inactive request lets every item through; otherwise the item's Name must match the
        /// wildcard pattern built from the search text.
        /// </summary>
        public override bool MatchFilter(IRightLevelDescriptor item)
        {
            if (!IsActive)
                return true;

            if (wildcardRegex.IsMatch(item.Name))
                return true;

            return false;
        }

        public NodeSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId, true)
        {
        }
    }

    public bool Interactable { get; set; }
    /// <summary>
    /// A null Models list makes the lifted comparison false, so a list that is not yet loaded
    /// counts as empty.
    /// </summary>
    public bool IsNotEmpty { get { return ItemsController.Models?.Count > 0; } }
    protected override bool IsInteractable { get { return Interactable; } }
    protected override DynamicRadioGroupBase5<IRightLevelDescriptor, AssignRightsItemView> ItemsController { get { return itemsGroupElement; } }
    
    protected override void Repaint()
    {
        base.Repaint();

        // Handed over on every repaint so the group can place its holder next to the expand button
        // whenever its layout refreshes.
        itemsGroupElement.ExpandRectTransform = ExpandRectTransform;
        
        string nullNodeString = nullRightsString;
        // Falls back to nullRightsString when nothing is selected.
        string rightsText = ItemsController.SelectedItem?.Name ?? nullNodeString;
        expandTitleElement.text = rightsText;
    }

    FilterImpl<IRightLevelDescriptor> listFilter = new FilterImpl<IRightLevelDescriptor>();

    protected override void Start()
    {
        base.Start();

        var searchRequest = new NodeSearchRequest(searchElement);
        listFilter.ConnectRequest(searchRequest);

        // A changed search text triggers a repaint so the visible rows follow the filter.
        listFilter.OnFilterChanged += FireRepaintRequest;

        // The items group treats an item as filtered whenever it fails the connected search.
        ItemsController.IsNodeFilteredExternalChecher += id => !listFilter.PassFilter(id);
    }

    public override void ResetView()
    {
        base.ResetView();

        // Also clears the search text so the next opening shows every rights level.
        searchElement.Clear();
    }

    #region Behaviour

    /// <summary>
    /// Reads and writes go straight to the items group, which holds the actual selection.
    /// </summary>
    public IRightLevelDescriptor SelectedItem
    {
        get
        {
            return ItemsController.SelectedItem;
        }
        set
        {
            ItemsController.SelectedItem = value;
        }
    }

    #endregion
}

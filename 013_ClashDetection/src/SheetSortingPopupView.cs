/*
 * Holds the scene references the sorting popup reads: the scroll area, the list builder, the row
 * prefab and the drag ghost for the rules, plus the add-sort button with its parameter dropdown.
 * The two height constants are added together to give the list's top offset.
 */
using ClashDetection.GroupingPopupComponents;
using ClashDetection.ResultsPanel;
using info;
using UnityEngine;
using UnityEngine.UI;

public class SheetSortingPopupView : PopupBaseView
{
    public const int addSortButtonHeight = 32;
    public const int addFallbackSortingHeight = 32;

    [Header("sorting rulers")]
    public ScrollRect ScrollRect;

    public CustomHeightListBuilder5WithEditableOffsets ListBuilder;
    public SheetSortingRuleView sortPresenterPrefab;
    
    public DragColumnGhost DragGhost;


    [Header("add sorting dropdown")]
    public ui6.MultiStateButton6 addNewSortButton;
    public ListInfoPickerDropdown dropdown;
    public DropdownItemSimple dropdownItemPrefab;
}

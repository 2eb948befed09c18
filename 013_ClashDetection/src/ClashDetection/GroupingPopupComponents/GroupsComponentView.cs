/*
 * Holds the inspector-assigned references GroupsComponent works with: the scroll rect and list
 * builder for the rule rows, the add-group button, the row prefab and the drag ghost.
 */
using AppProfiler;
using ClashDetection.ResultsPanel;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    public class GroupsComponentView : MonoBehaviour
    {
        
        public ScrollRect ScrollRect;

        
        public DropdownButton AddNewGroupButton;

        
        public AppProfiler.Dropdown AddNewGroupDropdown;

        
        public CustomHeightListBuilder5WithEditableOffsets ListBuilder;
        
        public GroupsGroupingRuleElement GroupPresenterPrefab;
        
        public DragColumnGhost DragGhost;
    }
}

/*
 * Holds Inspector references for the custom advanced automation filter view: a height limit, a
 * test button, a custom list and its layout holder, a radio group view, and several content
 * objects.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel {
  public class AdvancedAutomationFilterCustomView : MonoBehaviour {
    public float MaxListsHolderHeight;

    public Button ButtonTestAutomationRules;
    public CustomListView CustomList;
    public LayoutElement CustomListLayoutHolder;
    public FilterRadioGroupView RadioGroupView;
    public GameObject RunAutomationConditionsTipContent;
    public GameObject FilterModeContent;
    public GameObject DefaultView;
    public GameObject NoAdvancedAutomationView;
  }
}

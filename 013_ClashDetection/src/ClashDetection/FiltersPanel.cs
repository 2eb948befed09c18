/*
 * Holds the scene references for the clash filters panel and drives its two controls: a toggle
 * button that shows or hides the expandable filter area, and a reset button whose clicks are
 * passed on as OnResetRequested. Its nested Prefabs groups are handed to the filter presenters,
 * which build their mode radio groups from radio.group and radio.groupItem.
 */
namespace ClashDetection
{
  using UnityEngine;
  using UnityEngine.UI;
  using System;

  using ui6;
  using aux;
  using System.Runtime.CompilerServices;

  public class FiltersPanel : MonoBehaviour
  {
    [SerializeField] public RectTransform basicFiltersArea;
    [SerializeField] public RectTransform extraFiltersArea;
    [SerializeField] public RectTransform overlaysArea;
    [SerializeField] public Prefabs prefabs;

    [SerializeField] public MoreFiltersDropdown moreFiltersDropdown;
    [SerializeField] public SimpleFilterViewImpl6 filterView;

    [SerializeField] ToggleButton6 expandBtn;
    [SerializeField] Button resetBtn;
    [SerializeField] GameObject expandableArea;

    /// <summary>
    /// Raised on every reset click; the panel itself clears nothing, so a subscriber has to do the
    /// reset.
    /// </summary>
    public event Action OnResetRequested;

    void Awake()
    {
      // Set before the handler is attached, so the area starts expanded; the IsOn handler then
      // keeps expandableArea's active state equal to the toggle value.
      expandBtn.SetState(true);
      expandBtn.OnClick.AddListener(ExpandBtn_OnClick);
      expandBtn.IsOn.SetHandlerAndRefresh(val =>{ expandableArea.SetActive(val); });

      resetBtn.onClick.AddListener(ResetBtn_OnClick);
    }

    /// <summary>
    /// While the button is hidden it cannot be clicked, so OnResetRequested is not raised.
    /// </summary>
    public void SetResetAvailable(bool value)
    {
      this.resetBtn.gameObject.SetActive(value);
    }

    private void ResetBtn_OnClick()
    {
      this.OnResetRequested?.Invoke();
    }

    /// <summary>
    /// Flips the state from the current IsOn value, e.g. true becomes false, which through the IsOn
    /// handler deactivates expandableArea.
    /// </summary>
    private void ExpandBtn_OnClick()
    {
      expandBtn.SetState(!expandBtn.IsOn.Value);
    }

    /// <summary>
    /// Prefab references grouped by filter kind, serialized so they are set in the inspector rather
    /// than in code.
    /// </summary>
    [Serializable]
    public class Prefabs
    {
      [SerializeField] public FilterDropdownHeader header;
      [SerializeField] public RadioCommon radio;
      [SerializeField] public ListFilterItems listFilterItems;
      [SerializeField] public ListFilterCommon listFilterCommon;
      [SerializeField] public DateFilterDropdown dateDropdown;
      [SerializeField] public CustomFilters customFilters;

      [Serializable]
      public class RadioCommon
      {
        [SerializeField] public FilterRadioGroupView group;
        [SerializeField] public FilterRadioGroupItem groupItem;
      }

      [Serializable]
      public class ListFilterCommon
      {
        [SerializeField] public ListFilterDropdown dropdown;
        [SerializeField] public SceneScreen5Delimiter delimiter;
      }

      [Serializable]
      public class ListFilterItems
      {
        [SerializeField] public DropdownItemMulti simpleItem;
        [SerializeField] public ResultsPanel.ClashingStateDropdownItem clashingStateItem;
        [SerializeField] public ResultsPanel.ClashStatusDropdownItem statusItem;
        [SerializeField] public PriorityDropdownItem priorityItem;
        [SerializeField] public StampDropdownItem stampItem;
      }

      [Serializable]
      public class CustomFilters
      {
        [SerializeField] public CustomFilterDropdown dropdown;
        [SerializeField] public SelectionFilterCustomView selectionView;
        [SerializeField] public SearchSetPickerComponent.SearchSetPickerComponentController searchSetView;
        [SerializeField] public GridFilterCustomView gridView;
        [SerializeField] public ResultsPanel.AdvancedAutomationFilterCustomView ruleCustomView;
      }
    }
  }
}

/*
 * Filter presenter for clash states that adds a scope radio group to the generic list filter. A
 * scope click is only forwarded through OnScopeClicked; the shown scope changes when the owner
 * calls RefreshScope. Each refresh of scope, items or selection rebuilds the title. The title
 * shows the scope's caption while any state is selected and the plain filter title otherwise.
 */
using System;
using System.Collections.Generic;

namespace ClashDetection.ResultsPanel {
  public class ClashingStateFilterPresenter : ListFilterPresenter<ClashingStateDropdownItem, eClashState, ClashingStateItemPresenter> {
    private ClashResultFilterScopeRadioGroup scopeRadioGroup;

    public event Action<ClashResultFilterScope> OnScopeClicked;

    public override string Title => aux.UserText.Filters_Clashing;
    /// <summary>
    /// The filter cannot be deactivated or searched, but its selection can be cleared.
    /// </summary>
    protected override bool AllowDeactivate => false;
    protected override bool AllowSearchItems => false;
    protected override bool AllowClearSelection => true;

    public ClashingStateFilterPresenter(ClashingStateDropdownItem itemPrefab, FiltersPanel.Prefabs commonPrefabs) : base(itemPrefab, commonPrefabs) {
      scopeRadioGroup = new ClashResultFilterScopeRadioGroup(commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
      // The radio group's current option is not changed here; it is updated only through
      // RefreshScope.
      scopeRadioGroup.OnOptionClicked += (ClashResultFilterScope scope) => {
        OnScopeClicked?.Invoke(scope);
      };

      AddRadioGroup(scopeRadioGroup);
    }

    public void RefreshScope(ClashResultFilterScope scope) {
      scopeRadioGroup.RefreshCurrentOption(scope);
      RefreshTitleCaption();
    }

    public override void RefreshItems(IEnumerable<eClashState> items, IEnumerable<eClashState> selectedItems) {
      base.RefreshItems(items, selectedItems);
      RefreshTitleCaption();
    }

    public override void RefreshSelection(IEnumerable<eClashState> selectedItems, bool reGroup) {
      base.RefreshSelection(selectedItems, reGroup);
      RefreshTitleCaption();
    }

    protected override ClashingStateItemPresenter CreatePresenterFor(eClashState item, ClashingStateDropdownItem itemPrefab) {
      // Each state takes the order slot of its value (Clashing, Approved, Resolved).
      return new ClashingStateItemPresenter((int)item, itemPrefab, item);
    }

    protected override string GetTitleCaption() {
      if (CheckHasAnySelection()) {
        return ClashDetectionDataHelper.GetCaption(scopeRadioGroup.Value);
      }
      else {
        return aux.UserText.Filters_Clashing;
      }
    }
  }
}

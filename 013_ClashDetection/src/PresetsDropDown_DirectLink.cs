/*
 * Drop-down of issue filter presets tied to the IssueFiltersPanel singleton. Choosing an entry
 * applies its preset to the filters. While attached, every filter change rebuilds the list from
 * the panel's current presets and selects the matching one; detaching unsubscribes and empties the
 * list.
 */
using System.Collections.Generic;
using aux;
using issue;

public class PresetsDropDown_DirectLink : PresetsDropDown
{
    private IssueFiltersPanel issueFilters;
    private int dropDownVisibleItems = 8;

    protected override void Awake()
    {
        base.Awake();

        issueFilters = Singleton<IssueFiltersPanel>.Instance;

        this.OnUserSelectedItem += ComboBoxListBulder_OnUserSelectedItem;
    }

    private void ComboBoxListBulder_OnUserSelectedItem()
    {
        PresetForDropDown selectedItem = this.SelectedItem;

        // Entries whose core is null are not applied, so picking one leaves the filters unchanged.
        if (selectedItem != null && selectedItem.core != null)
        {
            issueFilters.ApplyPreset(selectedItem.core);
        }
    }

    public void AttachToFiltersAndRefresh()
    {
        issueFilters.OnFilterValueChanged -= IssueFiltes_OnFilterValueChanged;  // To not subscribe twice 
        issueFilters.OnFilterValueChanged += IssueFiltes_OnFilterValueChanged;
        Refresh();
    }

    public void DetachFromFiltersAndClear()
    {
        issueFilters.OnFilterValueChanged -= IssueFiltes_OnFilterValueChanged;
        Clear();
    }

    private void IssueFiltes_OnFilterValueChanged()
    {
        Refresh();
    }

    private void Refresh()
    {
        Clear();

        var list = issueFilters.GetCopyOfCurrentPresets(out int matchedPresetIdx);
        List<PresetForDropDown> listOfWrapperPresets = list.ConvertAll(core => new PresetForDropDown(core));
        int currentIndex = matchedPresetIdx;
        // A negative index means the current filters match no preset, so a custom filter entry is
        // put first and selected; e.g. presets [A, B] with index -1 become [Custom, A, B] at index
        // 0.
        if (currentIndex < 0)
        {
            listOfWrapperPresets.Insert(0, new PresetForDropDown(UserText.CustomFilter));
            currentIndex = 0;
        }

        this.Refresh(listOfWrapperPresets, dropDownVisibleItems, currentIndex, false);
    }
}

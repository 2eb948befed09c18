/*
 * Two derived booleans for an issue's scene object: whether it counts as selected and whether it
 * is visible. Each is built from IHasValue<bool> inputs and computes Value once in its
 * constructor. After that it recomputes only when a caller invokes Refresh, and raises OnChanged
 * only if the result flipped. Nothing here subscribes to the inputs, so the owner must call
 * Refresh after any of them changes.
 */
using System;
using application.logic;
using aux;

public class IssueGameObjectSelectedProp : IGetEventedProperty<bool> {

    IHasValue<bool> isIssueTrackerMode;
    IHasValue<bool> isStamp3dMode;
    IHasValue<bool> IsSelectedInMainList;
    IHasValue<bool> IsSelectedInStamp3d;

    bool _value;
    public bool Value {
        get { return _value; }
        private set { _value = value; }
    }

    public event Action<bool> OnChanged;

    public IssueGameObjectSelectedProp(IHasValue<bool> isIssueTrackerMode, IHasValue<bool> isStamp3dMode,
    IHasValue<bool> IsSelectedInMainList, IHasValue<bool> IsSelectedInStamp3d) {
        this.isIssueTrackerMode = isIssueTrackerMode;
        this.isStamp3dMode = isStamp3dMode;

        this.IsSelectedInMainList = IsSelectedInMainList;
        this.IsSelectedInStamp3d = IsSelectedInStamp3d;

        Refresh();
    }

    public void Refresh() {
        bool prevValue = Value;
        // && binds tighter than ||. In issue-tracker mode the main-list selection alone is enough;
        // in stamp-3D mode the issue must be selected in both the main list and stamp 3D.
        Value = isIssueTrackerMode.Value && IsSelectedInMainList.Value ||
                isStamp3dMode.Value && IsSelectedInMainList.Value && IsSelectedInStamp3d.Value;

        // Compared with the value before recomputing, so repeated Refresh calls with unchanged
        // inputs raise nothing.
        if(prevValue != Value)
            OnChanged?.Invoke(Value);
    }
}


public class IssueGameObjsctVisibilityProp : IGetEventedProperty<bool> {

    IHasValue<bool> hideAllIssues;
    IHasValue<bool> isShowAllSettingsOn;
    IHasValue<bool> isIssueTrackerMode;
    IHasValue<bool> isStamp3dMode;
	IHasValue<bool> IsPassedFilter;
    IHasValue<bool> IsSelectedInMainList;
    IHasValue<bool> IsSelectedInStamp3d;
    bool _value;
    public bool Value {
        get { return _value; }
        private set { _value = value; }
    }

    public event Action<bool> OnChanged;

    public IssueGameObjsctVisibilityProp(
    IHasValue<bool> hideAllIssues, IHasValue<bool> isShowAllSettingsOn, IHasValue<bool> isIssueTrackerMode, IHasValue<bool> isStamp3dMode, IHasValue<bool> IsPassedFilter,
    IHasValue<bool> IsSelectedInMainList, IHasValue<bool> IsSelectedInStamp3d) {
        this.hideAllIssues = hideAllIssues;
        this.isShowAllSettingsOn = isShowAllSettingsOn;
        this.isIssueTrackerMode = isIssueTrackerMode;
        this.isStamp3dMode = isStamp3dMode;
        this.IsPassedFilter = IsPassedFilter;

        this.IsSelectedInMainList = IsSelectedInMainList;
        this.IsSelectedInStamp3d = IsSelectedInStamp3d;

        Refresh();
    }

    public void Refresh() {
        bool prevValue = Value;

        // Hiding all issues overrides every other input, selection included.
        if(hideAllIssues.Value) {
            Value = false;
        } else {
            // Uses the same selection rule as IssueGameObjectSelectedProp.Refresh.
            bool selectedInMode = isIssueTrackerMode.Value && IsSelectedInMainList.Value || isStamp3dMode.Value && IsSelectedInMainList.Value &&
            IsSelectedInStamp3d.Value;
            Value = IsIssueBubbleVisible(IsPassedFilter.Value, isShowAllSettingsOn.Value, selectedInMode);
        }

        if(prevValue != Value)
            OnChanged?.Invoke(Value);
    }

    /// <summary>
    /// With the show-bubbles setting off, only selection shows the bubble; with it on, passing the
    /// filter is enough too. E.g. (passed true, setting false, selected false) gives false, while
    /// (true, true, false) gives true.
    /// </summary>
    public static bool IsIssueBubbleVisible(bool passedFilter, bool showBubbleSettingIsOn, bool selectedInMode) {
        if(!showBubbleSettingIsOn)
            return selectedInMode;

        return selectedInMode || passedFilter;
    }
}

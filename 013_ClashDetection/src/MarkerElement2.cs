/*
 * Holds the list-row logic for one MarkerComponent: mode, selection, highlight and clash-group
 * state. It pushes this state to an optional attached MarkerElementView and reports it through its
 * own events. The view's clicks are forwarded only between SetView, which subscribes, and
 * ForgetView, which unsubscribes. The current State decides whether the row may be selected, using
 * per-marker permission checks, and NORMAL state always clears the selection.
 */
using System;
using ui;
using ui.common;
using ui6;
using Random = UnityEngine.Random;
using UnityEngine;

public class MarkerElement2: IViewLogic<MarkerElementView>, IHasToggleState, IFilterable, IHasHeight
{
    public event Action<MarkerElement2, bool> onSelect;
    public event Action<MarkerElement2> onAreaClicked;
    public event Action<MarkerElement2> onAreaSelectShiftClicked;
    public event Action<MarkerElement2> onAreaDoubleClicked;
    public event Action<MarkerElement2> onClashGroupClicked;
    public event Action<MarkerElement2> OnOpenSelectedNamesClicked;

    public MarkerComponent markerComponent { get; private set; }

    public bool isFiltered { get; set; }

    public bool isClashGroupOpened { get; private set; }

    /// <summary>
    /// Kept consistent with canSelect: RefreshState clears it whenever selection is not allowed.
    /// </summary>
    public bool isSelected = false;

    public State curState = State.NORMAL;
    public eHighlight highlight = eHighlight.NONE;
    public bool canSelect = true;

    private MarkerElementView _view;
    public MarkerElementView view { get
        {
            return _view;
        }
    }

    public bool IsToggled
    {
        get
        {
            return isSelected;
        }
    }

    /// <summary>
    /// MULTI_EDIT and METATAG take the implicit values 4 and 5.
    /// </summary>
    public enum State
    {
        NORMAL = 1,
        EXPORT = 2,
        DELETE = 3,
        MULTI_EDIT,
        METATAG,
    }
    public enum eHighlight
    {
        NONE = 1,
        WEAK = 2,
        STRONG = 3
    }

    /// <summary>
    /// Refresh runs while curState is NORMAL, so the selection starts false.
    /// </summary>
    public MarkerElement2(MarkerComponent comp)
    {
        Refresh(comp);
        RefreshState(State.NORMAL);
        this.isFiltered = false;
    }

    /// <summary>
    /// Swapping components reruns RefreshState with the current mode and selection, so permissions
    /// are re-checked against the new data. onSelect fires only if that check changed the
    /// selection. For example, in DELETE mode with a marker that may no longer be deleted,
    /// isSelected goes from true to false.
    /// </summary>
    public void Refresh(MarkerComponent comp)
    {
        markerComponent = comp;
        var oldIsSelected = isSelected;
        RefreshState(curState, isSelected);
        if (oldIsSelected != isSelected)
        {
            if (onSelect != null)
            {
                onSelect(this, isSelected);
            }
        }
        if (_view != null)
        {
            _view.Refresh(this);
        }
    }

    /// <summary>
    /// Stamps get 102 and other markers 117. The view resizes its container to this value.
    /// </summary>
    public float height
    {
        get
        {
            return StampsHelper.IsStamp(markerComponent.data) ? 102 : 117;
        }
    }

    /// <summary>
    /// Attaches only when no view is attached yet and pView is non-null. A second view is ignored
    /// until ForgetView runs.
    /// </summary>
    public void SetView(MarkerElementView pView)
    {
        if (_view != null || pView == null)
            return;

        _view = pView;
        Subscribe();
        pView.Refresh(this);
    }

    public void ForgetView()
    {
        if (_view != null)
        {
            Unsubscribe();
            _view = null;
        }
    }

    private void Subscribe()
    {
        _view.onAreaClicked += AreaClicked;
        _view.onAreaDoubleClicked += AreaDoubleClicked;
        _view.onAreaSelectShiftClicked += AreaShiftClicked;
        _view.onSelectClick += SelectClicked;
        _view.onClashGroupClicked += ClashGroupClicked;
        _view.OnOpenSelectedNamesClicked += OpenSelectedNamesClicked;
    }


    private void Unsubscribe()
    {
        _view.onAreaClicked -= AreaClicked;
        _view.onAreaDoubleClicked -= AreaDoubleClicked;
        _view.onAreaSelectShiftClicked -= AreaShiftClicked;
        _view.onSelectClick -= SelectClicked;
        _view.onClashGroupClicked -= ClashGroupClicked;
        _view.OnOpenSelectedNamesClicked -= OpenSelectedNamesClicked;
    }
    
    public bool IsSelected()
    {
        return isSelected;
    }

    /// <summary>
    /// NORMAL always discards the requested selection. Other modes take canSelect from the matching
    /// permission check. For example, DELETE on a marker whose DeleteMarker operation is disabled
    /// gives canSelect false and forces isSelected false, even when select was true.
    /// </summary>
    public void RefreshState(State t, bool select = false)
    {
        if (t == State.NORMAL)
            select = false;

        curState = t;
        isSelected = select;
        switch(t)
        {
            case State.METATAG:
                canSelect = CanСhangeMetadata();
                break;
            case State.DELETE:
                canSelect = CanDelete();
                break;
            case State.MULTI_EDIT:
                canSelect = CanMultiSelect();
                break;
            default:
                canSelect = true;
                break;
        }


        if (!canSelect)
            isSelected = false;

        _view?.RefreshSelectedState();
    }

    public void ToggleSelect(State state, bool selected)
    {
        RefreshState(state, selected);
    }

    /// <summary>
    /// Only stores the flag and redraws. The view reads isClashGroupOpened when it sets the toggle
    /// state.
    /// </summary>
    public void ToggleClashGroup(bool open)
    {
        isClashGroupOpened = open;
        if (_view != null)
        {
            _view.UpdateView();
        }
    }

    /// <summary>
    /// Allowed only when change operations are not globally disabled and at least one of the listed
    /// edits is permitted for this marker.
    /// </summary>
    bool CanMultiSelect()
    {
        var log = Markers2.Instance;
        var m = markerComponent.data;
        bool canTransferData = (!LoadedProject.AllChangeOperationsDisabled() &&
                                (MarkersHelper.IsEnabled(vim.Marker.OP.ChangeStampColor, m)
                                 || MarkersHelper.IsEnabled(vim.Marker.OP.EditTags, m)
                                 || MarkersHelper.IsEnabled(vim.Marker.OP.EditAssigned, m)
                                 || MarkersHelper.CanChangeSomeStatus(m)
                                 || MarkersHelper.CanChangeSomePriority(m)
                                 || MarkersHelper.IsEnabled(vim.Marker.OP.EditDeadline, m)
                                 || MarkersHelper.IsEnabled(vim.Marker.OP.EditWatchers, m)
                                 || MarkersHelper.IsEnabled(vim.Marker.OP.EditIssuePositionProperties, m)
                                 ));

        return canTransferData;
    }

    bool CanDelete()
    {
        var m = markerComponent.data;
        return MarkersHelper.IsEnabled(vim.Marker.OP.DeleteMarker, m);
    }

    /// <summary>
    /// Requires both a changeable location tag and permission to edit the issue position
    /// properties.
    /// </summary>
    private bool CanСhangeMetadata()
    {
        var m = markerComponent.data;
        return (MarkersHelper.CanChangeLocationTagOnIssue(m) &&
               MarkersHelper.IsEnabled(vim.Marker.OP.EditIssuePositionProperties, m)
               );
    }

    /// <summary>
    /// Any highlight other than NONE marks the marker as read.
    /// </summary>
    public void SetHighlight(eHighlight highlight)
    {
        this.highlight = highlight;
        if (highlight != eHighlight.NONE)
            ReadMarker();
        if (_view != null)
        {
            _view.UpdateView();
        }
    }

    /// <summary>
    /// Asks Markers2.Instance to mark the marker read, then reruns Refresh so the view shows the
    /// new state.
    /// </summary>
    private void ReadMarker()
    {
        if (markerComponent.data.Unread)
        {
            var wasUnread = markerComponent.data.Unread;
            var logic = Markers2.Instance;
            logic.ReadMarker(markerComponent);
            if (wasUnread)
            {
                Refresh(markerComponent);
            }
        }
    }

    /// <summary>
    /// Toggles on the view's select button. It is ignored while this mode does not allow selection.
    /// </summary>
    private void SelectClicked()
    {
        if (!canSelect)
            return;
        isSelected = !isSelected;
        if (onSelect != null)
        {
            onSelect(this, isSelected);
        }
        if (_view != null)
        {
            _view.RefreshSelectedState();
        }
    }

    private void AreaShiftClicked()
    {
        if (onAreaSelectShiftClicked != null)
        {
            onAreaSelectShiftClicked(this);
        }
    }

    /// <summary>
    /// Clicking the row marks the marker read before listeners are notified.
    /// </summary>
    private void AreaClicked()
    {
        ReadMarker();
        if (onAreaClicked != null)
        {
            onAreaClicked(this);
        }
    }

    private void AreaDoubleClicked()
    {
        ReadMarker();
        onAreaDoubleClicked(this);
    }

    private void ClashGroupClicked()
    {
        if (onClashGroupClicked != null)
        {
            onClashGroupClicked(this);
        }
    }

    private void OpenSelectedNamesClicked()
    {
        OnOpenSelectedNamesClicked?.Invoke(this);
    }
}

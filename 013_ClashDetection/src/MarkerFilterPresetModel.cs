/*
 * Holds the state of one marker filter preset row and mirrors it into an optional bound view. The
 * preset data comes from a PresetCore. The model keeps a mode state (normal, rename, delete, share
 * or export), a per-mode selection flag, a header-selected flag and a drag highlight, and most
 * changes call the view's Refresh with this model. Once SetView has bound a view, its events are
 * passed on as the model's own events until ForgetView unbinds it.
 */
using System;
using ui;
using issue;
using ui6;
using ui5;
using ui.text;
using UnityEngine;


public class MarkerFilterPresetModel : IViewLogic<MarkerFilterPresetView>, IGotName, ILegacyDragHoverable, ILegacyDragable, IComparable<MarkerFilterPresetModel>, IFilterable, IFilterableByString, ITogglable, IHasToggleState, IHasHeight
{

    /// <summary>
    /// Set by EnterDeleteState and read by the view to decide whether a shared preset may show its
    /// delete toggle.
    /// </summary>
    public bool hasRightsToDeleteShared;

    public string currentRenameString
    {
        get;
        private set;
    }

    public enum State
    {
        NORMAL,
        RENAME,
        DELETE,
        SHARE,
        EXPORT,
    }

    public enum DragHighlight
    {
        NONE,
        TOP,
        BOTTOM
    }

    public float height
    {
        get
        {
            // Every row reports the same height, 50 - 1 = 49.
            return 50f - 1f;
        }
    }

    public State CurrentState
    {
        get;
        private set;
    }

    public event Action OnClick;
    public event Action OnSelectForModeClick;
    public event Action OnSelectForModeShiftClick;
    public event Action OnDoubleClick;
    public event Action OnInputFinish;
    public event Action OnBrokenClick;

    public MarkerFilterPresetView view
    {
        get;
        private set;
    }

    public bool isFiltered
    {
        get;
        set;
    }

    public bool headerSelected
    {
        get;
        private set;
    }

    /// <summary>
    /// Its meaning depends on CurrentState: marked for deletion, export or sharing. It is also the
    /// value that ITogglable and IHasToggleState expose.
    /// </summary>
    public bool selectedForCurrentMode { get; private set; }

    void ITogglable.Toggle(bool on)
    {
        selectedForCurrentMode = on;
        RefreshView();
    }

    bool IHasToggleState.IsToggled { get { return selectedForCurrentMode; } }

    public void ToggleSelectedForModeState()
    {
        selectedForCurrentMode = !selectedForCurrentMode;
        RefreshView();
    }

    public PresetCore core
    {
        get;
        private set;
    }

    public Guid GUID
    {
        get
        {
            return core.GUID;
        }
    }

    public PresetCore.pType type
    {
        get
        {
            return core.type;
        }
    }

    public string nameStr
    {
        get
        {
            return core.nameStr;
        }
    }

    public bool isBroken
    {
        get
        {
            return core.IsBroken;
        }
    }

    string IFilterableByString.filterString
    {
        get
        {
            return nameStr;
        }
    }

    public MarkerFilterPresetModel(PresetCore core)
    {
        this.core = core;
        CurrentState = State.NORMAL;
        dragHighlight = DragHighlight.NONE;
        currentRenameString = string.Empty;
    }

    public void SetView(MarkerFilterPresetView pView)
    {
        // A view is bound only once: a second SetView is ignored until ForgetView clears the
        // current one, so handlers are never added twice to this model.
        if (view != null || pView == null)
            return;//already was set OR passed view is empty

        view = pView;
        view.OnClick += HandleAreaClicked;
        view.OnDoubleClick += HandleAreaDoubleClicked;
        view.OnBrokenClick += View_OnBrokenClick;
        view.OnInputFinish += HandleInputFinished;
        view.OnInputChanged += HandleInputChanged;
        view.OnSomeModeToggleClicked += HandleSomeModeToggleClicked;
        view.OnSomeModeToggleShiftClicked += HandleSomeModeTogglShiftClicked;
        RefreshView();
    }

    public void ForgetView()
    {
        if (view == null)
            return;

        view.OnClick -= HandleAreaClicked;
        view.OnDoubleClick -= HandleAreaDoubleClicked;
        view.OnBrokenClick -= View_OnBrokenClick;
        view.OnInputFinish -= HandleInputFinished;
        view.OnInputChanged -= HandleInputChanged;
        view.OnSomeModeToggleClicked -= HandleSomeModeToggleClicked;
        view.OnSomeModeToggleShiftClicked -= HandleSomeModeTogglShiftClicked;

        // Clearing the reference makes later refreshes and drag updates skip the view.
        view = null;
    }

    /// <summary>
    /// The core is not watched here; whoever changes it calls this to redraw the row.
    /// </summary>
    public void HandleCoreChanged()
    {
        RefreshView();
    }

    public void EnterShareState()
    {
        CurrentState = State.SHARE;
        // Share mode starts with already shared presets selected, so the selection reflects the
        // current sharing.
        selectedForCurrentMode = core.type == PresetCore.pType.SHARED;
        RefreshView();
    }

    public void EnterDeleteState(bool hasRightsToDeleteShared)
    {
        this.hasRightsToDeleteShared = hasRightsToDeleteShared;
        CurrentState = State.DELETE;
        // Delete mode always starts with nothing marked.
        selectedForCurrentMode = false;
        RefreshView();
    }

    public void EnterExportState(bool selected)
    {
        CurrentState = State.EXPORT;
        selectedForCurrentMode = selected;
        RefreshView();
    }

    public void ResumeNormalMode()
    {
        CurrentState = State.NORMAL;
        RefreshView();
    }

    /// <summary>
    /// Stores the starting text so the view can fill its input field; the field is focused after
    /// the refresh has enabled it.
    /// </summary>
    public void EnterRenameState(string renameString)
    {
        CurrentState = State.RENAME;
        currentRenameString = renameString;
        RefreshView();
        if (view != null)
        {
            view.FocusRenameField();
        }
    }

    /// <summary>
    /// Only leaves rename mode; the typed text stays in currentRenameString for whoever handles
    /// OnInputFinish to read.
    /// </summary>
    public void FinishRename()
    {
        CurrentState = State.NORMAL;
        RefreshView();
    }

    public void SetAreaState(bool selected)
    {
        headerSelected = selected;
        RefreshView();
    }

    void HandleSomeModeToggleClicked()
    {
        if (OnSelectForModeClick != null)
        {
            OnSelectForModeClick.Invoke();
        }
    }

    void HandleSomeModeTogglShiftClicked()
    {
        if (OnSelectForModeShiftClick != null)
        {
            OnSelectForModeShiftClick.Invoke();
        }
    }

    void RefreshView()
    {
        if (view != null)
        {
            view.Refresh(this);
        }
    }

    void HandleInputChanged(string text)
    {
        // Typing outside rename mode is ignored. In rename mode the text is stored and written
        // back to the field, which the view skips when the field already holds that text.
        if (CurrentState == State.RENAME)
        {
            currentRenameString = text;
            view.SetRenameStringSilent(currentRenameString);
        }
    }

    void HandleAreaClicked()
    {
        if (OnClick != null)
        {
            OnClick.Invoke();
        }
    }

    void HandleAreaDoubleClicked()
    {
        if (OnDoubleClick != null)
        {
            OnDoubleClick.Invoke();
        }
    }

    void HandleInputFinished()
    {
        if (OnInputFinish != null)
        {
            OnInputFinish.Invoke();
        }
    }

    void View_OnBrokenClick()
    {
        if (OnBrokenClick != null)
        {
            OnBrokenClick.Invoke();
        }
    }

    public DragHighlight dragHighlight
    {
        get;
        private set;
    }

    /// <summary>
    /// Drag highlight changes update only the drag markers, not the whole row.
    /// </summary>
    public void HighlightHoverOverTop()
    {
        dragHighlight = DragHighlight.TOP;
        if (view != null)
        {
            view.RefreshDragHover(dragHighlight);
        }
    }

    public void HighlightHoverOverBottom()
    {
        dragHighlight = DragHighlight.BOTTOM;
        if (view != null)
        {
            view.RefreshDragHover(dragHighlight);
        }
    }

    public void RemoveDragHighlight()
    {
        dragHighlight = DragHighlight.NONE;
        if (view != null)
        {
            view.RefreshDragHover(dragHighlight);
        }
    }

    public bool CanBeDraggedNow()
    {
        // Rows can be dragged only in normal mode, so renaming or choosing items for a mode locks
        // the order.
        return CurrentState == State.NORMAL;
    }

    #region IComparable implementation

    public int CompareTo(MarkerFilterPresetModel other)
    {
        // Ordering is delegated entirely to PresetCore.
        return core.CompareTo(other.core);
    }

    #endregion
}

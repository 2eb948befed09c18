/*
 * Presenter for one preset row. It keeps the preset's name, selection, share and current-preset
 * state while no view is bound, and copies that state into a PresetEditorElementPreset whenever
 * one is attached. Row height follows the caption text: a name change marks height dirty, and the
 * view measures its text on its next Update and raises OnHeightUpdated. RefreshHeight then clamps
 * the value to ROW_HEIGHT, resizes the view and raises OnChangedHeight. Without a view, the dirty
 * flag waits until SubscribeForView.
 */
using System;
using UnityEngine;
using ui6;

public class PresetEditorPresetPresenter : Presenter<PresetEditorElementPreset>, IDrawableCustomHeight
{
    public bool IsSelected { get; private set; }
	
    private bool isLocked;
    private bool isShare;
    private string Name;
    public PropertiesPresetData preset;

    /// <summary>
    /// Floor for the row height, so a short or empty name still gets a full row.
    /// </summary>
    private float minHeight = PresetEditorViewer.ROW_HEIGHT;
    private float _height = PresetEditorViewer.ROW_HEIGHT;

    public float height
    {
        get { return _height; }
        set { _height = value; }
    }

    public bool IsDefault { get; private set; }
    
    private bool isCurrentPreste;
    public bool IsCurrentPreset
    {
        get { return isCurrentPreste; }
        set
        {
            isCurrentPreste = value;
            if (IsViewExist) { View.SetCurrentPreset(value); }
        }
    }
    /// <summary>
    /// Set when the name changes while no view is bound; SubscribeForView then starts the
    /// measurement.
    /// </summary>
    private bool isHeightDirty;

    public event Action OnClick;
    public event Action OnToggleClick;
    public event Action OnRightClick;
    public event Action OnDoubleClick;
    public event Action OnChangedHeight;
    /// <summary>
    /// Guid.Empty when no preset is held.
    /// </summary>
    public Guid GUID { get { return preset == null ? Guid.Empty : preset.GUID; } }

    /// <summary>
    /// preset must not be null, because its Name is read here. SetName runs before any view exists,
    /// so a new name only sets isHeightDirty.
    /// </summary>
    public PresetEditorPresetPresenter(PropertiesPresetData preset, PresetEditorElementPreset prefab, bool isSelected, bool isDefault)
        : base(prefab)
    {
        this.preset = preset;
        IsDefault = isDefault;
        SetName(preset.Name);
        IsSelected = isSelected;
        isLocked = !preset.CanBeEdited;
        isShare = preset.IsShared;
    }

    public void SetIsShared(bool value)
    {
        isShare = value;
        if (IsViewExist) { View.SetIsShared(value); }
    }

    public void SetName(string name)
    {
        // Comparing before assigning means that setting the same name again never triggers a
        // re-measurement.
        if (Name != name)
        {
            SetHeightDirty();
        }

        Name = name;
        if (IsViewExist) { View.SetName(name); }
    }

    private void SetHeightDirty()
    {
        if (IsViewExist)
        {
            CalculateHeight();
        }
        else
        {
            isHeightDirty = true;
        }
        
    }

    private void CalculateHeight()
    {
        isHeightDirty = false;
        View.SetHeightDirty();
    }

    protected override void RefreshView()
    {
        View.SetCurrentPreset(IsCurrentPreset);
        View.SetSelected(IsSelected);
    }

    protected override void SubscribeForView()
    {
        if (isHeightDirty)
        {
            CalculateHeight();
        }
        // Applies the last known height at once, so the row has a size before the new measurement
        // arrives.
        View.SetHeight(height);
        View.SetName(Name);
        View.SetIsShared(isShare);
        SubscribeToEvents();
    }

    protected override void UnsubscribeFromView()
    {
        UnsubscribeFromEvents();
    }

    private void SubscribeToEvents()
    {
        View.OnClick += OnClick_Handler;
        View.OnSelectToggleClick += ToggleSelection_ClickHandler;
        View.OnHeightUpdated +=RefreshHeight;
        View.OnRightClick += OnRightClick_Handler;
        View.OnDoubleClick += OnDoubleClickHandler;
    }

    private void UnsubscribeFromEvents()
    {
        View.OnClick -= OnClick_Handler;
        View.OnSelectToggleClick -= ToggleSelection_ClickHandler;
        View.OnHeightUpdated -= RefreshHeight;
        View.OnRightClick -= OnRightClick_Handler;
        View.OnDoubleClick -= OnDoubleClickHandler;
    }

    private void OnDoubleClickHandler()
    {
        OnDoubleClick?.Invoke();
    }

    private void OnClick_Handler()
    {
        OnClick?.Invoke();
    }

    private void ToggleSelection_ClickHandler()
    {
        OnToggleClick?.Invoke();
    }

    private void RefreshHeight(float height)
    {
        // Example: with minHeight 24, a caption wanting 40 gives a 40-unit row, and one wanting 15
        // gives 24.
        height = Mathf.Max(minHeight, height);
        this.height = height;
        View.SetHeight(height);

        OnChangedHeight?.Invoke();
    }

    private void OnRightClick_Handler()
    {
        OnRightClick?.Invoke();
    }

    public void Select(bool state)
    {
        IsSelected = state;
        if (IsViewExist)
        {
            View.SetSelected(state);
        }
    }
}

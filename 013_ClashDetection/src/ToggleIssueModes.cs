/*
 * Toolbar that switches between issue modes 2D, 3D and markup, with compare and map buttons.
 * Clicks are only reported through OnModeClicked, OnCompareClicked and OnMapClicked. Changing the
 * shown mode is a separate step done by calling ToggleOn. The current mode sits in an evented
 * property that starts as ModeMarkup. The three observers created in Awake are built on that
 * property, one per mode.
 */
using System;
using System.Collections.Generic;
using ui;
using ui.common;
using UnityEngine;

public class ToggleIssueModes : MonoBehaviour
{
    /// <summary>
    /// Returns the instance held by aux.Singleton instead of one found through this component.
    /// </summary>
    public static ToggleIssueModes Instance => aux.Singleton<ToggleIssueModes>.Instance;
    public enum Mode
    {
        Mode2D,
        Mode3D,
        ModeMarkup
    }

    [SerializeField] Animatable transparencyAnimation;
    public iGUI.iGUIElement sheetsIndicator;
    public iGUI.iGUIElement sheetsIndicatorLines;
    public iGUI.iGUIElement sheetsIndicatorArrow;
    [SerializeField] private Element sheetsPickerBtn;
    [SerializeField] private ToggleButton toggle2D;
    [SerializeField] private ToggleButton toggle3D;
    [SerializeField] private ToggleButton toggleImg;
    [SerializeField] private iGUI.iGUIElement compareBtnContainer;
    [SerializeField] private Element compareBtn;
    [SerializeField] private iGUI.iGUIElement compareProgressElem;
    [SerializeField] private Element mapBtn;

    private Dictionary<Mode, ToggleButton> _toggles;

    private EventedProperty<Mode> _currentModeProp = new EventedProperty<Mode>(Mode.ModeMarkup);

    public bool Visible
    {
        // Visible is the inverse of the animation's OriginalState.
        get { return !transparencyAnimation.OriginalState; }
        set { transparencyAnimation.OriginalState = !value; }
    }

    public event Action<Mode> OnModeClicked;
    public event Action OnCompareClicked;
    public event Action OnMapClicked;

    /// <summary>
    /// Built on first use from the three toggle buttons, so each mode maps to exactly one button.
    /// </summary>
    private Dictionary<Mode, ToggleButton> toggles
    {
        get
        {
            if (_toggles == null)
            {
                _toggles = new Dictionary<Mode, ToggleButton>();
                _toggles.Add(Mode.Mode2D, toggle2D);
                _toggles.Add(Mode.Mode3D, toggle3D);
                _toggles.Add(Mode.ModeMarkup, toggleImg);
            }

            return _toggles;
        }
    }

    public Mode current
    {
        get { return _currentModeProp.Value; }
        private set { _currentModeProp.Value = value; }
    }
    /// <summary>
    /// Each observer is created in Awake from one mode and the shared current-mode property, so
    /// they are null before Awake runs.
    /// </summary>
    public IGetEventedProperty<bool> mode2dObserver { get; private set; }
    public IGetEventedProperty<bool> mode3dObserver { get; private set; }
    public IGetEventedProperty<bool> modeMarkupObserver { get; private set; }

    private void Awake()
    {
        mode2dObserver = new EventedPropObserver<Mode>(Mode.Mode2D, _currentModeProp);
        mode3dObserver = new EventedPropObserver<Mode>(Mode.Mode3D, _currentModeProp);
        modeMarkupObserver = new EventedPropObserver<Mode>(Mode.ModeMarkup, _currentModeProp);

        // Shows the starting mode, ModeMarkup, before the click handlers are attached.
        ToggleOn(current);
        foreach (var item in toggles)
        {
            KeyValuePair<Mode, ToggleButton> local = item;
            // Each lambda captures its own local pair, so every button reports its own mode.
            local.Value.clickCallback += () => { HandleModeClick(local.Key); };
        }

        // The sheets picker reports a 2D click, just like the 2D toggle.
        sheetsPickerBtn.clickCallback += () => { HandleModeClick(Mode.Mode2D); };

        compareBtn.clickCallback += () => { if (OnCompareClicked != null) OnCompareClicked(); };
        mapBtn.clickCallback += () => { if (OnMapClicked != null) OnMapClicked(); };

        // In forced VR the map button is disabled from the start.
        if (VRManager.VRForced)
        {
            mapBtn.setEnabled(false);
        }

        // Compare starts out non-interactable until ToggleCompareInteractable(true) is called.
        ToggleCompareInteractable(false);
    }

    public void ToggleCompareInteractable(bool interactable)
    {
        compareBtn.Interactable = interactable;
    }

    public void ToggleMapInteractable(bool interactable)
    {
        mapBtn.Interactable = interactable;
    }

    /// <summary>
    /// While loading, the compare button is swapped for the progress element.
    /// </summary>
    public void ToggleCompareLoading(bool progress)
    {
        compareBtn.setEnabled(!progress);
        compareProgressElem.setEnabled(progress);
    }

    /// <summary>
    /// Updates the current mode, notifying the observers, and sets the matching toggle's state to 1
    /// and all others to 0.
    /// </summary>
    public void ToggleOn(Mode mode)
    {
        current = mode;
        foreach (var item in toggles)
        {
            item.Value.CurrentState = (item.Key == mode ? 1 : 0);
        }
    }

    public void ToggleActive(Mode mode, bool active)
    {
        // An inactive mode's toggle becomes passive.
        toggles[mode].Passive = !active;
    }

    /// <summary>
    /// Reports a click for the mode again, but only if its toggle is Active.
    /// </summary>
    public void ForceRefresh(Mode mode)
    {
        if (toggles[mode].Active)
        {
            HandleModeClick(mode);
        }
    }

    /// <summary>
    /// Only raises the event; current changes only when ToggleOn is called.
    /// </summary>
    private void HandleModeClick(Mode mode)
    {
        if (OnModeClicked != null)
        {
            OnModeClicked(mode);
        }
    }
}

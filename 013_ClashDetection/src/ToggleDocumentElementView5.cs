/*
 * List item view with an on/off state shown by its background color, a separate selected flag, and
 * click and double-click events forwarded from its DoubleClickButton.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ToggleDocumentElementView5 : BaseView5, IClickable, ISelectable, IHasSelectedState {
    [SerializeField]
    Image background = null;

    [SerializeField]
    DoubleClickButton btn = null;

    [SerializeField]
    Text label = null;

    [SerializeField]
    Color highlightedColor = default;

    [SerializeField]
    private float _height;
    public float height {
        get { return _height; }
    }

    /// <summary>
    /// Toggle state, independent of IsSelected; Select does not change the background.
    /// </summary>
    bool state;

    public event Action OnClick;

    public event Action OnDoubleClick;

    public bool IsSelected { get; private set; }

    void Awake() {
        // Listeners are added in Awake and never removed, so btn must be assigned before the
        // object wakes.
        btn.onClick.AddListener(HandleClick);
        btn.onDoubleClick.AddListener(HandleDClick);
    }

    public void SetText(string text) {
        label.text = text;
    }

    public void Toggle(bool state) {
        this.state = state;
        // On shows highlightedColor and off shows plain white.
        background.color = state ? highlightedColor : Color.white;
    }

    public void Toggle() {
        Toggle(!state);
    }

    public bool IsOn() {
        return state;
    }

    public void Select(bool state) {
        IsSelected = state;
    }

    void HandleDClick() {
        OnDoubleClick?.Invoke();
    }

    void HandleClick() {
        OnClick?.Invoke();
    }
}

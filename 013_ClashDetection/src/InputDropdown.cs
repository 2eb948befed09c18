/*
 * A dropdown whose header is a text field. It forwards the field's value-changed and end-edit
 * events to its owner. It sizes the dropdown panel from a preferred content height set by the
 * owner, plus padding and an optional no-items row, capped at maxHeight. SetAllowExpand can block
 * opening; opening focuses the field and closing moves focus to a dummy button.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class InputDropdown : DropdownWithCanvas {
    [Header("InputDropdown")]
    [SerializeField]
    private InputField inputField;
    [SerializeField]
    private Button focusDummy;
    [SerializeField]
    private VerticalLayoutGroup dropdownContentLayout;
    [SerializeField]
    private ZText placeholderLabel;
    [SerializeField]
    private RectTransform noItemsHolder;
    [SerializeField]
    private LayoutElement noItemsLayout;
    [SerializeField]
    private Graphic[] allowExpandGraphics;
    [SerializeField]
    private Graphic[] inputGraphics;
    [SerializeField]
    private float maxHeight;
    [SerializeField]
    private RectTransform dropdownRT;

    /// <summary>
    /// Set by the owner through SetPreferredContentHeight; RefreshHeight adds padding and the
    /// no-items row.
    /// </summary>
    private float preferredContentHeight;
    private bool allowExpand;

    public event Action<string> OnInputValueChanged;
    public event Action OnInputDone;

    public string InputValue => inputField.text;
    public float ContentSpacing => dropdownContentLayout.spacing;

    protected override void Awake() {
        base.Awake();

        noItemsLayout.minHeight = noItemsLayout.preferredHeight = HelperV5.UIElementHeight;
        inputField.onValueChanged.AddListener(DispatchInputValueChanged);
        inputField.onEndEdit.AddListener(DispatchInputDone);
    }

    #region Dropdown

    public override bool Expanded {
        get => base.Expanded;
        set {
            SetInputRaycastable(value);
            // Raycast targets are updated before the early return, so they follow the requested
            // state even when nothing else changes.
            if (value == Expanded) {
                return;
            }
            // With expanding disallowed, a request to open leaves the base collapsed, though the
            // field still gets focus below.
            bool canExpand = allowExpand && value;
            base.Expanded = canExpand;
            RefreshHeight();
            if (value) {
                FocusInput();
            } else {
                TryUnfocus();
            }
        }
    }

    #endregion

    public void FocusInput() {
        inputField.ActivateInputField();
    }

    public void TryUnfocus() {
        // The dummy is optional; without it focus is left where it is.
        if (focusDummy != null) {
            focusDummy.Select();
        }
    }

    public void SetPlaceholderCaption(string value) {
        placeholderLabel.text = value;
    }

    public void SetValueCaption(string value) {
        // note: it is not guaranteed that OnValueChanged will be invoked after this method (Expanded may be forced to false)
        //       so, if you need value event - dispatch it manually
        inputField.SetTextWithoutNotify(value);
    }

    public void SetNoItemsView(bool visible) {
        noItemsHolder.gameObject.SetActive(visible);
        RefreshHeight();
    }

    public void SetAllowExpand(bool allowExpand) {
        this.allowExpand = allowExpand;
        // Disallowing while open collapses the dropdown first.
        if (Expanded && !allowExpand) {
            Expanded = false;
        }
        foreach (Graphic graphic in allowExpandGraphics) {
            graphic.enabled = allowExpand;
        }
    }

    public void SetPreferredContentHeight(float value) {
        preferredContentHeight = value;
        RefreshHeight();
    }

    /// <summary>
    /// Example: content 200, padding 8 and 8, and a visible 30-high no-items row give 246, which is
    /// cut to maxHeight if larger.
    /// </summary>
    private void RefreshHeight() {
        float height = preferredContentHeight;
        var padding = dropdownContentLayout.padding;
        height += padding.top;
        height += padding.bottom;
        if (noItemsHolder.gameObject.activeSelf) {
            height += noItemsHolder.rect.height;
        }
        if (height > maxHeight) {
            height = maxHeight;
        }

        dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }
    
    private void SetInputRaycastable(bool value) {
        foreach (Graphic graphic in inputGraphics) {
            graphic.raycastTarget = value;
        }
    }
    
    private void DispatchInputValueChanged(string newValue) {
        OnInputValueChanged?.Invoke(newValue);
    }

    /// <summary>
    /// The end-edit text is dropped; listeners read InputValue instead.
    /// </summary>
    private void DispatchInputDone(string newValue) {
        OnInputDone?.Invoke();
    }
}

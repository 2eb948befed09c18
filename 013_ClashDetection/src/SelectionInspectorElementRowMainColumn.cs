/*
 * Leftmost cell of a table row, showing the entity name and type icon, with a focus button, a
 * select toggle and click areas. Each input is relayed as a plain event, and the focus button's
 * click is raised as ShowBtn_Click. A row presenter can therefore subscribe once and never touch
 * the widgets.
 */
using System;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class SelectionInspectorElementRowMainColumn : BaseView5
{
    public RectTransform rectTransform => thisContainer;

    [SerializeField] MultiStateButton6 FocusBtn;
    public Text NameLabel;
    [SerializeField] LayoutElement nameLayoutElement;
    [SerializeField] ButtonToggle5 selectToggleBtn;
    [SerializeField] GameObject hierarchyArrowIcon;
    [SerializeField] RightClickArea rightClickArea;
    [SerializeField] MultiStateButton6 clickArea;
    [SerializeField] SelInspector.ButtonStateController textMultistate;
    [SerializeField] Image objectTypeIcon;
    [SerializeField] DoubleClickButton doubleClickButton;

    public event Action ShowBtn_Click;
    public event Action SelectBtn_Click;
    public event Action OnClick;
    public event Action OnRightClick;
    public event Action OnDoubleClick;

    public const float NAME_LEFT_OFFSET = 13;

    bool isSelected;

    public void Awake()
    {
        FocusBtn.OnClick.AddListener(FocusBtn_ClickHandler);
        selectToggleBtn.clickCallback += ()=>SelectBtn_Click?.Invoke();
        thisContainer = transform as RectTransform;
        clickArea.OnClick.AddListener(() => OnClick?.Invoke());
        rightClickArea.onRightClick += () => OnRightClick?.Invoke();
        // Only the height is forced to the shared row height, matching the other parts of the row.
        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, HelperV5.UIElementHeight);
        doubleClickButton.onDoubleClick.AddListener(() => OnDoubleClick?.Invoke());
    }

    public void SetValue(string Name)
    {
        NameLabel.text = Name;
    }

    public void SetWidth(float w)
    {
        // Sizes just the name area, not the whole cell.
        nameLayoutElement.preferredWidth = w;
    }

    public void SetSelected(bool value)
    {
        isSelected = value;
        selectToggleBtn.SetState(value);

        // State 1 marks the click area as selected and 0 as not selected; the toggle shows the
        // same value.
        clickArea.SetState(value ? 1 : 0);
    }

    private void FocusBtn_ClickHandler()
    {
        ShowBtn_Click?.Invoke();
    }

    public void SetIsFocused(bool value)
    {
        // The focus button uses the same 1/0 mapping.
        FocusBtn.SetState(value ? 1 : 0);
    }

    public void SetObjectIcon(Sprite spr)
    {
        objectTypeIcon.sprite = spr;
    }

    public SelInspector.ButtonStateController GetButtonStateController()
    {
        return textMultistate;
    }
}

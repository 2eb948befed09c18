/*
 * Row view for one preset in the editor's list. Awake relays clicks, double clicks, right clicks
 * and selection-toggle clicks from child widgets as plain events, and the owning presenter pushes
 * name, selection, share and current-preset state back in. Height is measured lazily:
 * SetHeightDirty only raises a flag, and the next Update reads the caption's preferred layout
 * height and reports it through OnHeightUpdated. The presenter answers that event by calling
 * SetHeight.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using ui6;

public class PresetEditorElementPreset : BaseView5
{
    private const float textLeftOffsetTablet = 2f;
    private const float textLeftOffsetNotTablet = 12f;

    [SerializeField] private Text nameCaption;
    [SerializeField] private ButtonToggle5 selectionToggle;
    [SerializeField] private MultiStateButton6 multyStyle;
    [SerializeField] private Image shareIcon;
    [SerializeField] private GameObject isCurrentPreset;
    [SerializeField] private RightClickArea rightClickArea;
    [SerializeField] private DoubleClickButton doubleClickBtn;

    private bool isHeightDirty = false;

    public RectTransform rectTransform { get { return thisContainer; } }

    public event Action OnSelectToggleClick;
    public event Action OnClick;
    public event Action<float> OnHeightUpdated;
    public event Action OnRightClick;
    public event Action OnDoubleClick;

    private void Awake()
    {
        selectionToggle.clickCallback += () => OnSelectToggleClick?.Invoke();
        doubleClickBtn.onClick.AddListener(() => OnClick?.Invoke());
        // rectTransform returns this field, so SetHeight only works once it is set here.
        thisContainer = transform as RectTransform;
        rightClickArea.onRightClick += () => OnRightClick?.Invoke();
        doubleClickBtn.onDoubleClick.AddListener(() => OnDoubleClick?.Invoke());
        // The selection toggle is shown only on tablets, and the caption's left inset follows the
        // same flag: 2 units on tablet, 12 otherwise.
        selectionToggle.gameObject.SetActive(GlobalObservers.Is_Tablet.Value);

        if (GlobalObservers.Is_Tablet.Value)
        {
            nameCaption.rectTransform.offsetMin = new Vector2(textLeftOffsetTablet, nameCaption.rectTransform.offsetMin.y);
        }
        else
        {
            nameCaption.rectTransform.offsetMin = new Vector2(textLeftOffsetNotTablet, nameCaption.rectTransform.offsetMin.y);
        }
    }

    private void Update()
    {
        if (isHeightDirty)
        {
            // Cleared before measuring, so several SetHeightDirty calls in one frame lead to a
            // single measurement and a single event.
            isHeightDirty = false;
            RefreshNameHeight();
        }
    }

    public void SetHeight(float h)
    {
        var s = rectTransform.sizeDelta;
        s.y = h;
        rectTransform.sizeDelta = s;
    }

    public void SetSelected(bool value)
    {
        selectionToggle.SetState(value);
        // Style index 1 is the selected look and 0 the normal one.
        multyStyle.SetState(value ? 1 : 0);
    }

    public void SetCurrentPreset(bool value)
    {
        isCurrentPreset.SetActive(value);
    }

    public void SetName(string name)
    {
        nameCaption.text = name;
    }

    public void SetHeightDirty()
    {
        isHeightDirty = true;
    }

    public void SetIsShared(bool value)
    {
        shareIcon.gameObject.SetActive(value);
    }

    private void RefreshNameHeight()
    {
        // The caption's preferred height for its current text; the presenter clamps it to the
        // minimum row height.
        float textH = LayoutUtility.GetPreferredHeight(nameCaption.rectTransform);
        OnHeightUpdated?.Invoke(textH);
    }
}

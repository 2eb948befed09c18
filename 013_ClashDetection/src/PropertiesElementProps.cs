/*
 * Unity view for one property row: it forwards clicks on the row, toggle and value areas and
 * right-clicks as events, and shows the name, value, selection, favourite and search-highlight
 * state set by its presenter. Text styling combines the selection state and whether the value is
 * clickable into one multistate index, and PartBeforeValue exposes how far from the row's left
 * edge the value text starts.
 */
using PropsHelper;
using System;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using aux;

public class PropertiesElementProps : BaseView5
{
    public Text Name;
    public Text Value;

    [SerializeField]
    Button clickArea;
    [SerializeField]
    Button toggleClickArea;

    [SerializeField]
    Image background;

    [SerializeField]
    Image backgroundName;
    [SerializeField]
    Image backgroundValue;

    [SerializeField]
    ButtonToggle5 toggleButton;

    [SerializeField]
    RightClickArea rightClickArea;
    [SerializeField]
    RightClickArea valueRightClickArea;

    [SerializeField]
    MultiStateButton6 multistateStyle;

    [SerializeField]
    Button valueClickArea;

    public RectTransform ValueRt;

    [SerializeField]
    Color finderColor;
    [SerializeField]
    Color selectedColor;

    [SerializeField]
    GameObject isFavoriteIcon;

    [Header("For calculating width")]
    [SerializeField]
    private LayoutElement ToggleLayout;
    [SerializeField]
    private LayoutElement PropNameLayout;
    [SerializeField] 
    private LayoutElement FavoriteIconLayout;
    [SerializeField]
    HorizontalLayoutGroup horizontalLayoutGroup;
    private const float ValueTextLeftOffset = 12f;
    [SerializeField] 
    private LayoutElement FavoriteIconArea;

    /// <summary>
    /// Sum of the fixed parts to the left of the value text. Example: toggle 20, name 100, left
    /// padding 8 and favourite area 28 give 2 + 20 + 100 + 8 + 12 + 28 = 170.
    /// </summary>
    public float PartBeforeValue => 2 +  ToggleLayout.minWidth + PropNameLayout.minWidth + horizontalLayoutGroup.padding.left + ValueTextLeftOffset + FavoriteIconArea.minWidth;
    private bool isSelected;
    private bool hasUrlInValue;

    public event Action OnClick;
    public event Action OnToggleClick;
    public event Action OnRightClick;
    public event Action OnValueClicked;
    public event Action OnValueRightClicked;

    private void Awake()
    {
        thisContainer = transform as RectTransform;

        clickArea.onClick.AddListener(OnClickHandler);
        toggleClickArea.onClick.AddListener(OnToggleClickHandler);
        rightClickArea.onRightClick += () => OnRightClick?.Invoke();
        valueRightClickArea.onRightClick += () => OnValueRightClicked?.Invoke();
        valueClickArea.onClick.AddListener(() => OnValueClicked?.Invoke());
        RefreshIconsSize();
    }

    /// <summary>
    /// Runs only from Awake, so the icon width follows the tablet flag at creation time: 32 on
    /// tablet, 28 otherwise.
    /// </summary>
    private void RefreshIconsSize() => FavoriteIconLayout.minWidth = GlobalObservers.Is_Tablet.Value ? 32 : 28;

    private void OnToggleClickHandler() => OnToggleClick?.Invoke();

    private void OnClickHandler() => OnClick?.Invoke();

    public void SetName(string name) => Name.text = name;

    public void SetValue(string value) => Value.text = value;

    public void SetHeight(float height)
    {
        Vector2 delta = thisContainer.sizeDelta;
        delta.y = height;
        thisContainer.sizeDelta = delta;
    }

    /// <summary>
    /// Updates the toggle and the text style together so the two cannot disagree.
    /// </summary>
    public void SetIsSelected(bool value)
    {
        toggleButton.SetState(value);

        isSelected = value;
        RefreshTextMultistate();
    }

    /// <summary>
    /// Index 0 is plain, 1 clickable value, 2 selected, 3 selected with clickable value; both
    /// SetIsSelected and SetValueIsClicked call this, so either change restyles the text.
    /// </summary>
    private void RefreshTextMultistate()
    {
        // если есть url-ка в значении, то раскрашиваем всегда как c url
        var multistateState = isSelected ? (hasUrlInValue ? 3 : 2) : (hasUrlInValue ? 1 : 0);
        multistateStyle.SetState(multistateState);
    }

    public void SetNameState(PropertiesPropertyPresenter.FindSelectState state) => SetNameBackgroundColor(GetStateColor(state));

    public void SetValueState(PropertiesPropertyPresenter.FindSelectState state) => SetValueBackgroundColor(GetStateColor(state));

    /// <summary>
    /// FINDED and SELECTED map to the serialized colours; any other state yields fully transparent
    /// black, which clears the highlight.
    /// </summary>
    private Color GetStateColor(PropertiesPropertyPresenter.FindSelectState state)
    {
        var color = new Color(0f, 0f, 0f, 0f);

        switch (state)
        {
            case PropertiesPropertyPresenter.FindSelectState.FINDED:
                color = finderColor;
                break;
            case PropertiesPropertyPresenter.FindSelectState.SELECTED:
                color = selectedColor;
                break;
        }
        return color;
    }

    private void SetNameBackgroundColor(Color color) => backgroundName.color = color;

    private void SetValueBackgroundColor(Color color) => backgroundValue.color = color;


    public void SetIsFavorite(bool value) => isFavoriteIcon.SetActive(value);

    /// <summary>
    /// Turns on the value click area and the URL text styles together, so the value is clickable
    /// exactly when it is styled as a link.
    /// </summary>
    public void SetValueIsClicked(bool value)
    {
        hasUrlInValue = value;
        valueClickArea.gameObject.SetActive(value);

        RefreshTextMultistate();
    }

}

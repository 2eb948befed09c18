/*
 * Unity view for a category row. It sets its height from whether it is the favourite element,
 * forwards selection-toggle, click and context-menu-opening events, and shows the context menu
 * button only for user categories when custom-prop management is allowed. It also sizes the name
 * label so the custom category sign keeps room, recomputing on rename and whenever the observed
 * container width changes, which Update polls every frame.
 */
using PropsHelper;
using System;
using AppProfiler;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using aux;

public class PropertiesElementCategory : BaseView5
{
    [SerializeField]
    Text categoryName;
    [SerializeField]
    private LayoutElement categoryNameLayout;

    [SerializeField]
    Button clickArea;

    [SerializeField]
    MultiStateButton6 selectionStates;

    [SerializeField]
    AppProfiler.DropdownButton contextMenuDropDown;

    [SerializeField]
    GameObject customCategorySign;
    [SerializeField]
    private LayoutElement customCategorySignLayout;

    [SerializeField]
    GameObject desktopArrowDown;

    [SerializeField]
    GameObject desktopArrowUp;

    [SerializeField]
    bool isFavorite;

    bool isUserCategory;

    bool isUserPropContextMenuBtnVisible;
    private WidthChangeObserver widthObs;

    public event Action OnToggleClicked;
    public event Action OnClick; // item select
    public event Action BeforeOpenUserCatContextMenu;

    private void Awake()
    {
        // Sign sizes are read once here: 20 high on tablet, 18 otherwise, and at least
        // minCustomSignWidth wide.
        if (customCategorySignLayout != null)
        {
            customCategorySignLayout.preferredHeight = GlobalObservers.Is_Tablet.Value ? 20 : 18;
            customCategorySignLayout.minWidth = minCustomSignWidth;
        }

        // thisContainer must be set before UpdateHeight and the width calculation below, since
        // both read it.
        thisContainer = transform as RectTransform;

        UpdateHeight();

        selectionStates.OnClick.AddListener(() => OnToggleClicked?.Invoke());
        clickArea.onClick.AddListener(() => OnClick?.Invoke());

        // The handler ignores the flag value and only recomputes the context menu button
        // visibility.
        TypeHelper.SetHandlerAndRefresh(GlobalObservers.isManageFavoriteAttribOperationEnabled, IsManageFavoriteAttribOperationEnabled_OnChanged);

        if (contextMenuDropDown != null)
        {
            contextMenuDropDown.BeforeOpening += () => BeforeOpenUserCatContextMenu?.Invoke();
        }

        // Посчитаем, какая длина у customCategorySign и текста.
        CalculateCategoryNameWidth();
        widthObs = new WidthChangeObserver(thisContainer);
        widthObs.OnChanged += CalculateCategoryNameWidth;
    }

    private void IsManageFavoriteAttribOperationEnabled_OnChanged(bool value) => RefreshUserCatContextMenuBtnVisibility();

    public void ApplyContextDropdown(AppProfiler.Dropdown dropdown) => contextMenuDropDown?.SetDropdown(dropdown);

    private void UpdateHeight()
    {
        var size = thisContainer.sizeDelta;
        size.y = isFavorite ? PropertiesFacade.FAVORITE_CAT_HEIGHT : PropertiesFacade.PROP_HEIGHT;
        thisContainer.sizeDelta = size;
    }

    public void SetIsUserCategory(bool value)
    {
        isUserCategory = value;

        if (customCategorySign != null)
        {
            customCategorySign.SetActive(value);
        }

        RefreshUserCatContextMenuBtnVisibility();
    }

    public void SetIsCustomPropsContextMenuBtnVisible(bool value)
    {
        isUserPropContextMenuBtnVisible = value;
        RefreshUserCatContextMenuBtnVisibility();
    }

    private void RefreshUserCatContextMenuBtnVisibility()
    {
        if (contextMenuDropDown != null)
        {
            // Both conditions are required: a user category without management permission, or a
            // permitted category that is not a user category, keeps the button hidden.
            var show = isUserPropContextMenuBtnVisible && isUserCategory;
            contextMenuDropDown.gameObject.SetActive(show);
        }
    }

    public void SetName(string name)
    {
        categoryName.text = name;
        CalculateCategoryNameWidth();
    }

    public float GetHeight() => PropertiesFacade.PROP_HEIGHT;

    public void SetSelectedState(SelectionState state)
    {
        // The enum value is used directly as the state index, so the order of SelectionState must
        // match the button's list of states.
        int index = (int) state;
        selectionStates.SetState(index);
    }

    public void SetIsOpen(bool value)
    {
        desktopArrowDown.SetActive(!value);
        desktopArrowUp.SetActive(value);
    }

    private float minCustomSignWidth = 35f;
    private float staticElementsWidth = 147f;
    /// <summary>
    /// Measures the name's preferred width at the UI DPI scale, divides the scale back out and
    /// rounds. If the space left after the 147 fixed units exceeds the name plus the 35-unit sign,
    /// the label gets its natural width; otherwise it is capped. Example: a 400-wide row leaves
    /// 253, so a 120-wide name keeps 120 while a 240-wide name gets 253 - 35 = 218.
    /// </summary>
    private void CalculateCategoryNameWidth()
    {
        if(customCategorySignLayout == null) return;
        TextGenerator OrigTextGenerator = new TextGenerator(categoryName.text.Length);
        TextGenerationSettings tempSettings = categoryName.GetGenerationSettings(new Vector2(0f, 30f));
        tempSettings.scaleFactor = RetinaSupport.uiDPIScale;

        var categoryNameWidth = (Mathf.Round(OrigTextGenerator.GetPreferredWidth(categoryName.text, tempSettings) / RetinaSupport.uiDPIScale));
        var maximumAvailable = thisContainer.rect.width - staticElementsWidth;
        if (maximumAvailable > categoryNameWidth + minCustomSignWidth)
        {
            categoryNameLayout.minWidth =  categoryNameWidth;
        }
        else
        {
            categoryNameLayout.minWidth = maximumAvailable - minCustomSignWidth;
        }
    }

    private void Update() => widthObs.Tick();
}

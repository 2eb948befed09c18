/*
 * Drives one expandable dropdown in a property condition row. The collapsed control shows a value
 * caption. The open panel can hold a search field, a load-more and paging row, an error row, a
 * temporary error row, a loading row, and content whose height callers supply. Most Set methods
 * toggle one part and then call TryRefreshDropdownSizeAndPosition. While the dropdown is expanded,
 * that method recomputes the panel's preferred height from the active parts and padding, then
 * resizes the panel and places it above or below the control. Cached width and height let
 * refreshes skip work unless the panel must grow or sits on the bottom side, and collapsing resets
 * both caches. GetEstimateHeight and SetSizeAndPosition let a parent layout size the collapsed
 * control by its caption.
 */
using System;
using System.Collections.Generic;
using amazon;
using aux;
using ui6;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class PropertyConditionDropdown : DropdownWithCanvas
{
    #region Declarations

    /// <summary>
    /// Top padding depends on whether the search field is shown, and bottom padding on whether a
    /// load-more or error row is shown. GetPreferredContentHeight writes the chosen pair into
    /// dropdownLayout.
    /// </summary>
    [SerializeField]
    private int topPaddingWithoutSearch = 5;
    [SerializeField]
    private int topPaddingWithSearch;
    [SerializeField]
    private int bottomPaddingWithoutExtras = 5;
    [SerializeField]
    private int bottomPaddingWithExtras;

    [Header("PropertyCondition Dropdown")]
    [SerializeField]
    private RectTransform rt;
    [SerializeField]
    private RectTransform dropdownRT;
    [SerializeField]
    private RectTransform underlineRT;
    /// <summary>
    /// Floor for the collapsed control's height; GetEstimateHeight never returns less than this.
    /// </summary>
    [SerializeField]
    private float minHeight;
    /// <summary>
    /// Margins between the control's edges and the value caption, subtracted before the caption's
    /// wrapped height is measured and added back afterward.
    /// </summary>
    [SerializeField]
    private RectOffset valueLabelOffset;

    [SerializeField]
    private LayoutGroup dropdownLayout;
    [SerializeField]
    private RectTransform filterHolder;
    [SerializeField]
    private GameObject loadMoreHolder;
    [SerializeField]
    private GameObject errorHolder;
    [SerializeField]
    private GameObject tempErrorHolder;
    [SerializeField]
    private GameObject searchHintHolder;
    [SerializeField]
    private GameObject loadingHolder;

    [SerializeField]
    private LayoutElement loadMoreBtnLayout;
    [SerializeField]
    private LayoutElement errorLayout;
    [SerializeField]
    private LayoutElement tempErrorLayout;
    [SerializeField]
    private LayoutElement loadingLayout;
    /// <summary>
    /// Added on top of one UI element height while the load-more row is shown, covering space
    /// beyond the button itself.
    /// </summary>
    [SerializeField]
    private float loadMoreExtraHeight;

    [SerializeField]
    private RawImageAnimation loadingAnim;
    [SerializeField]
    private SimpleFilterViewImpl6 filterView;
    [SerializeField]
    private Button loadMoreButton;
    [SerializeField]
    private ZText valueLabel;
    [SerializeField]
    private ZText valuePlaceholderLabel;
    [SerializeField]
    private ZText errorLabel;
    [SerializeField]
    private ZText tempErrorLabel;
    [SerializeField]
    private ZText loadMoreLabel;
    [SerializeField]
    private ZText pageCountLabel;
    [SerializeField]
    private ZText searchHintLabel;
    [SerializeField]
    private Selectable focusDummy;

    /// <summary>
    /// Side the panel was last placed on; a bottom placement makes every refresh redo the full
    /// height and position pass.
    /// </summary>
    private DropdownHelper.PositioningSide lastPositioning;
    private float basePreferredContentHeight;
    /// <summary>
    /// Height applied by the last refresh; it is -1 after a collapse or
    /// ResetPreferredContentHeight, so the next refresh always applies. Otherwise a refresh
    /// re-applies only when the new height is larger, so an open panel on the top side grows but
    /// does not shrink.
    /// </summary>
    private float cachedPreferredContentHeight;
    private float preferredContentWidth;
    /// <summary>
    /// Width applied by the last refresh, or -1 right after a reset; defaultContentWidth is the
    /// panel width read in Awake and restored on every collapse.
    /// </summary>
    private float cachedContentWidth;
    private float defaultContentWidth;

    public event Action<string> OnFilterValueChanged;
    public event Action OnLoadMoreClicked;

    #endregion

    #region Public Methods

    public float Height
    {
        get { return rt.rect.height; }
    }

    public string Caption
    {
        get { return valueLabel.text; }
    }

    /// <summary>
    /// Gives the load-more, error, temporary error and loading rows a fixed height of one UI
    /// element, matching what GetPreferredContentHeight adds for each row. ClearSearch runs
    /// silently here, so the initial empty value raises no filter event.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        loadMoreBtnLayout.minHeight = loadMoreBtnLayout.preferredHeight = HelperV5.UIElementHeight;
        errorLayout.minHeight = errorLayout.preferredHeight = HelperV5.UIElementHeight;
        tempErrorLayout.minHeight = tempErrorLayout.preferredHeight = HelperV5.UIElementHeight;
        loadingLayout.minHeight = loadingLayout.preferredHeight = HelperV5.UIElementHeight;

        defaultContentWidth = dropdownRT.rect.width;
        ResetDropdownWidth();
        loadMoreButton.onClick.AddListener(DispatchLoadMoreClick);
        ClearSearch();
    }

    /// <summary>
    /// Opening lays out the panel and focuses the search field if it is shown. Closing invalidates
    /// the height cache, restores the default width and moves the underline to the last sibling.
    /// </summary>
    public override bool Expanded
    {
        get
        {
            return base.Expanded;
        }
        set
        {
            base.Expanded = value;
            if (value)
            {
                RefreshDropdownHeightAndPosition();
                TryFocusSearch();
            }
            else
            {
                cachedPreferredContentHeight = -1f;
                ResetDropdownWidth();
                underlineRT.SetAsLastSibling();
            }
        }
    }

    /// <summary>
    /// Focuses only when the search field is visible and not already focused, so repeated calls do
    /// not refocus it.
    /// </summary>
    public void TryFocusSearch()
    {
        if (filterHolder.gameObject.activeSelf)
        {
            if (!filterView.IsFocused)
            {
                filterView.Focus();
            }
        }
    }

    /// <summary>
    /// Moves focus away by selecting a placeholder selectable, when one is assigned.
    /// </summary>
    public void TryUnfocus()
    {
        if (focusDummy != null)
        {
            focusDummy.Select();
        }
    }

    /// <summary>
    /// With silent set, the handler is detached while the value is cleared, so OnFilterValueChanged
    /// does not fire. Without it, the clear goes through the handler, which still raises the event
    /// only while expanded.
    /// </summary>
    public void ClearSearch(bool silent = true)
    {
        if (silent)
        {
            filterView.OnFilterValueChanged -= DispatchFilterValueChange;
        }
        filterView.Value = null;
        if (silent)
        {
            filterView.OnFilterValueChanged += DispatchFilterValueChange;
        }
    }

    /// <summary>
    /// A null caption shows the placeholder; an empty string counts as a value and shows the empty
    /// label.
    /// </summary>
    public void SetValueCaption(string caption)
    {
        bool hasValue = caption != null;
        valueLabel.gameObject.SetActive(hasValue);
        valuePlaceholderLabel.gameObject.SetActive(!hasValue);
        valueLabel.text = caption;
    }

    public void SetSearchAvailable(bool available)
    {
        filterHolder.gameObject.SetActive(available);
        TryRefreshDropdownSizeAndPosition();
    }

    /// <summary>
    /// The button text switches to go-to-first-page when the last shown index is the final item.
    /// For example, indexes 20 to 39 of 40 give "21-40 of 40 items" with the first-page text, while
    /// 0 to 19 of 40 give "1-20 of 40 items" with the load-more text. Page text is set only when
    /// showPages is true.
    /// </summary>
    public void SetLoadMoreState(bool available,
                                 bool showPages = false,
                                 int firstShownItemIndex = 0,
                                 int lastShownItemIndex = 0,
                                 int totalItemsCount = 0)
    {
        loadMoreHolder.gameObject.SetActive(available);
        if (available)
        {
            bool lastPage = lastShownItemIndex == totalItemsCount - 1;
            loadMoreLabel.text = lastPage ? UserText.GoToFirstPage : UserText.LoadMore;
            pageCountLabel.enabled = showPages;
            if (showPages)
            {
                int firstShownLocalized = firstShownItemIndex + 1;     // 0 - based to 1 - based
                int lastShownLocalized = lastShownItemIndex + 1;      // 0 - based to 1 - based
                pageCountLabel.text = string.Format(UserText.GetLocalizedString("{0}-{1} of {2} items"),
                                                    firstShownLocalized,
                                                    lastShownLocalized,
                                                    totalItemsCount);
            }
        }
        TryRefreshDropdownSizeAndPosition();
    }

    /// <summary>
    /// A null or empty caption hides the row; the row adds one element height to the panel only
    /// while shown.
    /// </summary>
    public void SetError(string caption)
    {
        bool available = !string.IsNullOrEmpty(caption);
        errorHolder.gameObject.SetActive(available);
        errorLabel.text = caption;
        TryRefreshDropdownSizeAndPosition();
    }

    /// <summary>
    /// Works like SetError on a separate row, so both messages can show at once and each adds its
    /// own height.
    /// </summary>
    public void SetTemporaryError(string caption)
    {
        bool available = !string.IsNullOrEmpty(caption);
        tempErrorHolder.gameObject.SetActive(available);
        tempErrorLabel.text = caption;
        TryRefreshDropdownSizeAndPosition();
    }

    /// <summary>
    /// Unlike the other setters, this does not refresh the panel, and GetPreferredContentHeight
    /// does not count the hint row.
    /// </summary>
    public void SetSearchHint(string caption)
    {
        bool available = !string.IsNullOrEmpty(caption);
        searchHintHolder.gameObject.SetActive(available);
        searchHintLabel.text = caption;
    }

    /// <summary>
    /// Starts or stops the animation together with the row's visibility.
    /// </summary>
    public void SetLoading(bool isLoading)
    {
        loadingHolder.gameObject.SetActive(isLoading);
        if (isLoading)
        {
            loadingAnim.Play();
        }
        else
        {
            loadingAnim.Stop();
        }
        TryRefreshDropdownSizeAndPosition();
    }

    /// <summary>
    /// Sets the content height that rows and padding are added to; on the top side a smaller value
    /// does not shrink an open panel.
    /// </summary>
    public void SetPreferredContentHeight(float value)
    {
        basePreferredContentHeight = value;
        TryRefreshDropdownSizeAndPosition();
    }

    /// <summary>
    /// Also clears the height cache, so the next refresh applies even a smaller height.
    /// </summary>
    public void ResetPreferredContentHeight()
    {
        basePreferredContentHeight = 0f;
        cachedPreferredContentHeight = -1f;
        TryRefreshDropdownSizeAndPosition();
    }

    /// <summary>
    /// A width at or below the last applied width is ignored by the refresh, and a value of zero or
    /// less never resizes the panel.
    /// </summary>
    public void SetPreferredContentWidth(float value)
    {
        preferredContentWidth = value;
        TryRefreshDropdownSizeAndPosition();
    }

    /// <summary>
    /// Without a caption, the estimate is minHeight. Otherwise the caption is measured in the space
    /// left inside valueLabelOffset, and the vertical offset is added back. For example, with
    /// minHeight 30 and an offset of 10, a caption measuring 40 gives 50, and one measuring 15
    /// gives 25, which is raised to 30.
    /// </summary>
    public float GetEstimateHeight(float availableWidth, string caption = null)
    {
        float estimateHeight = minHeight;
        if (!string.IsNullOrEmpty(caption))
        {
            Vector2 labelSize = new Vector2(availableWidth - valueLabelOffset.horizontal,
                                            minHeight - valueLabelOffset.vertical);
            estimateHeight = GetValueLabelPreferredHeight(labelSize, caption) + valueLabelOffset.vertical;
            if (estimateHeight < minHeight)
            {
                estimateHeight = minHeight;
            }
        }
        return estimateHeight;
    }

    /// <summary>
    /// Position and size apply to the collapsed control; the open panel follows only while
    /// expanded.
    /// </summary>
    public void SetSizeAndPosition(float width, float height, float posX, float posY)
    {
        rt.anchoredPosition = new Vector2(posX, posY);
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        TryRefreshDropdownSizeAndPosition();
    }

    public void SetMinimalHeight()
    {
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, minHeight);
        TryRefreshDropdownSizeAndPosition();
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        if (Expanded)
        {
            list.Add(dropdownRT);
        }
    }

    #endregion

    #region Implementation

    /// <summary>
    /// Text is generated at the screen scale, then the height is divided back by that scale and
    /// rounded, so the result is in UI units.
    /// </summary>
    private float GetValueLabelPreferredHeight(Vector2 labelSize, string caption)
    {
        TextGenerationSettings mySettings = valueLabel.GetGenerationSettings(labelSize);
        mySettings.scaleFactor = RetinaSupport.uiDPIScale;
        float preferredHeight = new TextGenerator(caption.Length).GetPreferredHeight(caption, mySettings);
        return Mathf.Round(preferredHeight / RetinaSupport.uiDPIScale);
    }

    /// <summary>
    /// Does nothing while collapsed, because opening lays out through the Expanded setter. Any
    /// width change also forces the height and position pass. For example, with a cached height of
    /// 120 and a new preferred height of 100, the pass is skipped on the top side but runs on the
    /// bottom side.
    /// </summary>
    private void TryRefreshDropdownSizeAndPosition()
    {
        if (Expanded)
        {
            bool isBottom = DropdownHelper.IsBottom(lastPositioning);
            float preferredHeight = GetPreferredContentHeight();
            bool needResizeHeight = cachedPreferredContentHeight < preferredHeight;
            bool needResizeWidth = cachedContentWidth < preferredContentWidth;
            if(needResizeWidth)
            {
                RefreshDropdownWidth();
                cachedContentWidth = preferredContentWidth;
            }

            if (isBottom || needResizeHeight || needResizeWidth)
            {
                RefreshDropdownHeightAndPosition();
                cachedPreferredContentHeight = preferredHeight;
            }
        }
    }

    private void RefreshDropdownWidth()
    {
        if (preferredContentWidth > 0)
        {
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, preferredContentWidth);
        }
    }

    private void ResetDropdownWidth()
    {
        cachedContentWidth = -1;
        preferredContentWidth = defaultContentWidth;
    }

    /// <summary>
    /// Picks the side with more free space, with ties going below, and caps the panel height to
    /// that space. The underline is placed last on the bottom side and first otherwise, which
    /// changes whether it draws over or under the panel.
    /// </summary>
    private void RefreshDropdownHeightAndPosition()
    {
        float preferredHeight = GetPreferredContentHeight();

        float availableTopHeight, availableBottomHeight;
        DropdownOpener.EvalFreeVerticalSpaceAtButton(rt, null, out availableTopHeight, out availableBottomHeight);
        if (availableBottomHeight < availableTopHeight)
        {
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(availableTopHeight, preferredHeight));
            lastPositioning = DropdownOpener.UpdatePositionByRectButtonPreferTop(dropdownRT, rt, null);
        }
        else
        {
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(availableBottomHeight, preferredHeight));
            lastPositioning = DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, rt, null);
        }

        if (DropdownHelper.IsBottom(lastPositioning))
        {
            underlineRT.SetAsLastSibling();
        }
        else
        {
            underlineRT.SetAsFirstSibling();
        }
    }

    /// <summary>
    /// Writes the chosen padding into dropdownLayout as a side effect. For example, base 100, a
    /// search field 30 high, no other rows, topPaddingWithSearch 8 and bottomPaddingWithoutExtras 5
    /// give 143. The loading row adds height but does not switch to the extra bottom padding.
    /// </summary>
    private float GetPreferredContentHeight()
    {
        float preferredHeight = basePreferredContentHeight;

        if (filterHolder.gameObject.activeSelf)
        {
            preferredHeight += filterHolder.rect.height;
        }

        if (loadMoreHolder.activeSelf)
        {
            preferredHeight += loadMoreExtraHeight;
            preferredHeight += HelperV5.UIElementHeight;    //because button
        }
        if (errorHolder.activeSelf)
        {
            preferredHeight += HelperV5.UIElementHeight;
        }
        if (tempErrorHolder.activeSelf)
        {
            preferredHeight += HelperV5.UIElementHeight;
        }
        if (loadingHolder.activeSelf)
        {
            preferredHeight += HelperV5.UIElementHeight;
        }

        bool usePaddingWithExtras = tempErrorHolder.activeSelf || errorHolder.activeSelf || loadMoreHolder.activeSelf;
        dropdownLayout.padding.bottom = usePaddingWithExtras ? bottomPaddingWithExtras : bottomPaddingWithoutExtras;
        dropdownLayout.padding.top = filterHolder.gameObject.activeSelf ? topPaddingWithSearch : topPaddingWithoutSearch;
        preferredHeight += dropdownLayout.padding.vertical;
        return preferredHeight;
    }

    /// <summary>
    /// Filter changes are passed on only while the dropdown is open; changes made while closed are
    /// dropped.
    /// </summary>
    private void DispatchFilterValueChange()
    {
        if(Expanded && OnFilterValueChanged != null)
        {
            OnFilterValueChanged(filterView.Value);
        }
    }

    /// <summary>
    /// Load-more clicks are ignored while collapsed.
    /// </summary>
    private void DispatchLoadMoreClick()
    {
        if (Expanded && OnLoadMoreClicked != null)
        {
            OnLoadMoreClicked();
        }
    }

    #endregion
}

/*
 * A generic searchable picker built on an InputDropdown. Typed text filters a list of presenters
 * built by InitList. When creation is enabled, a separate new-item presenter holds data that the
 * subclass parses from the same text. The committed value lives in toggleHolder, while
 * selectionHolder only tracks the hover or arrow-key highlight that Enter or a click turns into a
 * value. Input, expand/collapse and click events all end in SetValueInternal or RefreshView:
 * SetValueInternal writes the caption back and collapses, and RefreshView recomputes list
 * visibility, content height, placeholder and default highlight. Init runs from Awake and must
 * precede other calls, because it creates newItemPresenter.
 */
using aux;
using ui6;
using input2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using static ralveto.Project.Props5.Search;
using ListUtil = aux.ListUtil;

public abstract class BaseInputDropdownPicker<DATA> : MonoBehaviour, IInteractableConsumer, IToggleConsumer, IConsumer where DATA : class, IHasCaption {
    [SerializeField]
    private InputDropdown inputDropdown;
    [SerializeField]
    private DropdownItemSimple dropdownItemPrefab;
    [SerializeField]
    private CustomHeightListBuilder5 listBuilder;
    [SerializeField]
    private GameObject listHolder;
    [SerializeField]
    private GameObject newItemHolder;
    [SerializeField]
    private LayoutElement newItemContentLayout;
    [SerializeField]
    private DropdownItemSimple newItemView;
    [SerializeField]
    private ZText titleLabel;
    [SerializeField]
    private ZText errorLabel;

    [SerializeField]
    private string defaultTitle;

    /// <summary>
    /// Added to the dropdown content height in RefreshView whenever the new-item row is visible.
    /// </summary>
    private const int NewItemDelimiterHeight = 1;

    protected abstract string HotkeyTabLabel { get; }
    
    /// <summary>
    /// Presenter for the not-yet-existing item; it is never put into normalPresenters, so filtering
    /// and the list builder ignore it, and its data is replaced on every input change.
    /// </summary>
    private Presenter newItemPresenter;
    private readonly List<Presenter> normalPresenters = new List<Presenter>();
    /// <summary>
    /// Kept apart from selectionHolder so hovering or arrowing over rows never changes Value until
    /// a click or Enter commits the highlight.
    /// </summary>
    private readonly ToggleHolder<Presenter> toggleHolder = new ToggleHolder<Presenter>();
    private readonly SelectionHolder<Presenter> selectionHolder = new SelectionHolder<Presenter>();
    /// <summary>
    /// When false, RefreshPlaceholderCaption writes an empty placeholder whatever the search/create
    /// flags are.
    /// </summary>
    private bool isAllowPlaceholder = true;

    private readonly UpDownArrowsConsumer arrowsConsumer = new UpDownArrowsConsumer();
    private readonly List<TriggerData> triggers = new List<TriggerData>();

    public event Action OnInteracted;
    public event Action OnValueChanged;
    
    /// <summary>
    /// Trimmed text last taken from the field, or the current value's caption after RefreshCaption;
    /// new input equal to it after trimming is ignored.
    /// </summary>
    public string InputValue { get; private set; }

    public DATA Value => toggleHolder.current?.data;

    /// <summary>
    /// With an empty list the dropdown cannot expand and the picker acts as a plain text input for
    /// creating a value.
    /// </summary>
    protected bool CanSearch => normalPresenters.Count > 0;
    protected bool CanCreate => GlobalObservers.isManageObjectPropertiesEnabled.Value;

    /// <summary>
    /// Subclasses return null for empty input, which leaves the new item with an empty caption and
    /// hides its row.
    /// </summary>
    protected abstract DATA TryParseDataForNewItem(string input);
    protected abstract bool IsSameData(DATA a, DATA b);

    private void Awake() {
        Init();
    }

    protected virtual void Init() {
        if (string.IsNullOrEmpty(defaultTitle)) {
            // Remembers the scene title so SetOverrideTitle(null) can restore it later.
            defaultTitle = titleLabel.text;
        }
        inputDropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
        inputDropdown.OnInputValueChanged += HandleInputValueChanged;
        inputDropdown.OnInputDone += HandleInputDone;

        newItemContentLayout.minHeight = newItemContentLayout.preferredHeight = HelperV5.UIElementHeight;

        dropdownItemPrefab.CreatePool(1);
        newItemPresenter = CreatePresenter();
        // The new item renders into the fixed newItemView instead of a list element created from
        // the prefab.
        newItemPresenter.SetCustomView(newItemView);

        // The builder is linked to the live normalPresenters list, which is why ClearInternal
        // releases the builder before clearing the list.
        listBuilder.LinkList(new ElementsHolderCustom<Presenter>(normalPresenters));

        SetError(null);
        InitHotkeys();
        RefreshView();
    }

    public void ForceFocusInput() {
        inputDropdown.FocusInput();
    }

    public void SetPlaceholderAvailable(bool value) {
        isAllowPlaceholder = value;
        RefreshPlaceholderCaption();
    }

    public void SetOverrideTitle(string value) {
        titleLabel.text = string.IsNullOrEmpty(value) ? defaultTitle : value;
    }
    
    public void SetValue(DATA data) {
        // Data not found in the list goes into the new-item presenter so its caption still shows;
        // e.g. SetValue(null) matches nothing (both subclasses return false for null), so the
        // value becomes the new item with null data and Value returns null. Always silent, so
        // OnValueChanged is not raised.
        Presenter presenter = normalPresenters.Find(x => IsSameData(x.data, data));
        if (presenter == null) {
            newItemPresenter.Refresh(data);
            presenter = newItemPresenter;
        }
        SetValueInternal(presenter, true);
    }

    public void SetInteractable(bool value) {
        inputDropdown.Interactable = value;
    }

    public void InitList(List<DATA> data) {
        ClearInternal();
        foreach (DATA datum in data) {
            Presenter presenter = CreatePresenter();
            presenter.Refresh(datum);
            normalPresenters.Add(presenter);
        }
        RefreshView();
    }

    public void Clear() {
        ClearInternal();
        RefreshView();
    }

    private void ClearInternal() {
        listBuilder.Release();
        normalPresenters.Clear();
        newItemPresenter.Refresh(null);
        // Silent so that clearing or reloading the list never raises OnValueChanged.
        SetValueInternal(null, silent: true);
        SetSelectedItem(null);
        SetError(null);
        SetOverrideTitle(null);
        SetPlaceholderAvailable(true);
    }

    private Presenter CreatePresenter() {
        Presenter presenter = new Presenter(dropdownItemPrefab);
        // Each lambda captures its own presenter so the shared handlers know which row raised the
        // event.
        presenter.OnBeginHover += () => { HandleItemBeginHover(presenter); };
        presenter.OnEndHover += () => { HandleItemEndHover(presenter); };;
        presenter.OnClick += () => { HandleItemClick(presenter); };
        return presenter;
    }

    /// <summary>
    /// On collapse the typed text is resolved. E.g. the list has "Wall", creation is on and the
    /// user typed "Wall": the caption conflict selects the existing "Wall" instead of creating a
    /// duplicate. Typing "Door" makes the new item the value. Otherwise the new item is emptied and
    /// the field shows the current value again.
    /// </summary>
    private void Dropdown_OnExpandedChanged() {
        if (inputDropdown.Expanded) {
            listBuilder.ScrollToTop();
            SetError(null);
            OnInteracted?.Invoke();
        } else {
            if (CanSearch) {
                bool switchToNew = toggleHolder.current == newItemPresenter;
                bool canCreateNewItem = !switchToNew && CanCreate && !string.IsNullOrEmpty(inputDropdown.InputValue);
                if (switchToNew || canCreateNewItem) {
                    // Compares against the trimmed InputValue, not the raw field text.
                    Presenter creationConflictItem = normalPresenters.FirstOrDefault(x => x.Caption == InputValue);
                    if (creationConflictItem != null) {
                        SetValueInternal(creationConflictItem);
                        switchToNew = false;
                    } else {
                        SetValueInternal(newItemPresenter);
                        switchToNew = true;
                    }
                }
                if (!switchToNew) {
                    newItemPresenter.Refresh(null);
                    RefreshCaption();
                }
                // Clearing all filter flags makes the next expansion show the full list.
                ProcessFilter(null);
            }
        }
    }

    /// <summary>
    /// Trimming means typing "abc" then "abc " is a no-op. Otherwise the new item's data and the
    /// filter are rebuilt. If the new item is already the value, its data just changed, so
    /// listeners are notified. With an empty list, typing selects the new item directly.
    /// </summary>
    private void HandleInputValueChanged(string rawInput) {
        string inputValue = ProcessInput(rawInput);
        if (inputValue != InputValue) {
            InputValue = inputValue;
            DATA newItemData = TryParseDataForNewItem(inputValue);
            newItemPresenter.Refresh(newItemData);
            ProcessFilter(inputValue);
            if (CanCreate) {
                if (toggleHolder.current == newItemPresenter) {
                    OnValueChanged?.Invoke();
                } else if (!CanSearch) {
                    SetValueInternal(newItemPresenter, silent: false);
                }
            }
        }
    }

    private void HandleInputDone() {
        // In creation-only mode, if the raw field text differs from the trimmed InputValue (e.g.
        // trailing spaces), the field is rewritten with the current value's caption.
        if (CanCreate && !CanSearch && InputValue != inputDropdown.InputValue) {
            RefreshCaption();
        }
    }

    private void HandleItemClick(Presenter presenter) {
        SetValueInternal(presenter);
    }

    private void HandleItemBeginHover(Presenter presenter) {
        SetSelectedItem(presenter);
    }

    private void HandleItemEndHover(Presenter presenter) {
        // Clears only if this row is still highlighted, so a late end-hover does not wipe a
        // highlight another row's begin-hover already set.
        if (selectionHolder.current == presenter) {
            SetSelectedItem(null);
        }
    }

    /// <summary>
    /// Order: store the value, write its caption (which also resets InputValue), then collapse, and
    /// finally notify unless silent.
    /// </summary>
    private void SetValueInternal(Presenter presenter, bool silent = false) {
        toggleHolder.Set(presenter);
        RefreshCaption();
        inputDropdown.Expanded = false;
        if (!silent) {
            OnValueChanged?.Invoke();
        }
    }

    private void SetSelectedItem(Presenter presenter) {
        selectionHolder.Set(presenter);
        // The new-item row is not part of the list builder, so only normal rows are scrolled into
        // view.
        if (presenter != null && presenter != newItemPresenter) {
            listBuilder.FocusOnElem(presenter);
        }
    }

    public void SetError(string caption) {
        // Null or empty hides the label.
        bool isShowError = !string.IsNullOrEmpty(caption);
        errorLabel.gameObject.SetActive(isShowError);
        errorLabel.text = caption;
    }

    private string ProcessInput(string rawInput) {
        return rawInput.Trim();
    }

    /// <summary>
    /// The value is treated as a case-insensitive wildcard pattern; null or empty clears every
    /// flag. isFiltered true means hidden, as RefreshView counts only !isFiltered rows.
    /// </summary>
    private void ProcessFilter(string value) {
        Regex filterRegex = null;
        if (!string.IsNullOrEmpty(value)) {
            filterRegex = TypeHelper.WildcardToRegex(value, RegexOptions.IgnoreCase);
        }

        foreach (Presenter x in normalPresenters) {
            x.isFiltered = filterRegex != null && x.CheckIfShouldBeFiltered(filterRegex);
        }
        RefreshView();
    }

    private void RefreshCaption() {
        // No value gives an empty caption.
        var value = toggleHolder.current?.Caption ?? string.Empty;
        inputDropdown.SetValueCaption(value);
        InputValue = value;
    }

    /// <summary>
    /// Height example: 3 visible rows with the new-item row shown gives the height of 3 rows +
    /// ContentSpacing + newItemView.height + 1. The highlight defaults to the first visible row,
    /// then to the new item, so Enter right after typing commits the top match.
    /// </summary>
    private void RefreshView() {
        listBuilder.IsActive = CanSearch;
        inputDropdown.SetAllowExpand(CanSearch);

        bool isNewItemVisible = RefreshNewItemVisibility();
        RefreshPlaceholderCaption();
        if (CanSearch) {
            int visibleItemsCount = normalPresenters.Count(x => !x.isFiltered);
            listHolder.SetActive(visibleItemsCount > 0);
            float preferredHeight = visibleItemsCount == 0
                ? 0 // because "no items" is another object, acting in the same holder
                : listBuilder.GetHeightForXElementsSameHeight(visibleItemsCount, dropdownItemPrefab.height);

            if (isNewItemVisible) {
                preferredHeight += inputDropdown.ContentSpacing + newItemView.height; // adding "new item" and its vertical spacing
                preferredHeight += NewItemDelimiterHeight;
            }
            inputDropdown.SetPreferredContentHeight(preferredHeight);
            inputDropdown.SetNoItemsView(visibleItemsCount == 0 && !isNewItemVisible);
        
            if (visibleItemsCount > 0) {
                SetSelectedItem(normalPresenters.First(x => !x.isFiltered));
            } else if (isNewItemVisible) {
                SetSelectedItem(newItemPresenter);
            } else {
                SetSelectedItem(null);
            }
        } else {
            // With an empty list hasNonEmptyInput is false, so isNewItemVisible is false here and
            // the no-items view is switched on.
            inputDropdown.SetNoItemsView(!isNewItemVisible);
        }
    }

    /// <summary>
    /// The row shows only when creation is allowed, the list is non-empty, the parsed caption is
    /// non-empty and no listed item has exactly that caption (case-sensitive).
    /// </summary>
    private bool RefreshNewItemVisibility() {
        bool hasNonEmptyInput = CanSearch && !string.IsNullOrEmpty(newItemPresenter.Caption);
        bool isConflictingInput = hasNonEmptyInput && normalPresenters.Any(x => x.Caption == newItemPresenter.Caption);
        bool isShownNewItem = CanCreate && hasNonEmptyInput && !isConflictingInput;
        newItemHolder.gameObject.SetActive(isShownNewItem);
        return isShownNewItem;
    }

    private void RefreshPlaceholderCaption() {
        string caption = String.Empty;;
        if (isAllowPlaceholder) {
            if (CanSearch && CanCreate) {
                caption = UserText.TypeToSearchOrCreate;
            } else if (CanSearch) {
                caption = UserText.TypeToSearch;
            } else if (CanCreate) {
                caption = UserText.TypeToCreate;
            }
        }

        inputDropdown.SetPlaceholderCaption(caption);
    }

    /// <summary>
    /// Relies on newItemHolder's active state as last set by RefreshNewItemVisibility.
    /// </summary>
    private Presenter TryGetFirstVisibleItem() {
        Presenter presenter = normalPresenters.FirstOrDefault(x => !x.isFiltered);
        if (presenter == null && newItemHolder.gameObject.activeSelf) {
            presenter = newItemPresenter;
        }

        return presenter;
    }

    #region IToggleConsumer

    public bool IsActive => inputDropdown.Expanded;

    #endregion

    #region Consumer

    private void InitHotkeys() {
        arrowsConsumer.HandleArrow += HandleVerticalArrow;
        // Enter commits the highlighted row through HandleEnter.
        triggers.Add(new TriggerData(
            "Enter",
            callback: HandleEnter,
            new HotKeyConfig(UnityEngine.KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)
        ));
    }

    void IConsumer.Consume(IReusableData inputData) {
        arrowsConsumer.Consume(inputData);
        Strategy.Consume(inputData, triggers);
    }

    void IConsumer.Fill(Input2Log log) {
        log.Add(HotkeyTabLabel);
        arrowsConsumer.Fill(log);
        TriggerData.Fill(log, triggers, true);
    }
    
    /// <summary>
    /// Navigation order is the visible list rows, then the new item at the bottom, with no
    /// wrapping. E.g. Down on the last visible row moves to the new item if its row is shown; Up
    /// from the new item goes to the last visible row; Up with nothing highlighted does nothing.
    /// </summary>
    private void HandleVerticalArrow(bool isDown, IReusableData inputData) {
        Presenter nextFocusedPresenter = null;
        if (selectionHolder.current == null) {
            if (isDown) {
                nextFocusedPresenter = TryGetFirstVisibleItem();
            }
        } else if (selectionHolder.current == newItemPresenter) {
            if (!isDown) {
                nextFocusedPresenter = normalPresenters.LastOrDefault(x => !x.isFiltered);
            }
        } else {
            Presenter nextItem = ListUtil.FindConsecutiveElem(
                normalPresenters,
                selectionHolder.current,
                isDown,
                x => x != null && !x.isFiltered,
                isCycled: false
            );
            if (nextItem == null) {
                if (isDown && newItemHolder.gameObject.activeSelf) {
                    nextFocusedPresenter = newItemPresenter;
                }
            } else {
                nextFocusedPresenter = nextItem;
            }
        }
        if (nextFocusedPresenter != null) {
            SetSelectedItem(nextFocusedPresenter);
        }
    }
    
    private void HandleEnter() {
        // If nothing is highlighted and the new item is the only visible entry, it is highlighted
        // first so Enter can create it.
        if (selectionHolder.current == null && TryGetFirstVisibleItem() == newItemPresenter) {
            SetSelectedItem(newItemPresenter);
        }
        if (selectionHolder.current != null && !selectionHolder.current.isFiltered) {
            SetValueInternal(selectionHolder.current);
        }
    }

    #endregion
        
    /// <summary>
    /// Created with null data; each instance gets its data later through Refresh.
    /// </summary>
    private class Presenter : DropdownItemSimplePresenter<DATA> {
        public Presenter(DropdownItemSimple prefab) : base(prefab, data: null) { }
    }
}

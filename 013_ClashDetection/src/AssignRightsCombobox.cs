/*
 * A searchable drop-down for choosing one rights level from a list, with an optional "create new"
 * entry at the end. Assigning AvailableRights re-picks the selection and updates the label texts;
 * opening the list wraps each rights level for the FilteredScrollPicker, and a pick there flows
 * back through HandleUserPicked into SelectedRights and the user-pick callback. While showTextMode
 * is set, automatic re-selection is suspended and a caller-supplied text is shown until the user
 * picks. The drop-down closes on an outside mouse click, when the control is made
 * non-interactable, or after a pick.
 */
using System.Collections.Generic;
using aux;
using project.settings;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class AssignRightsCombobox : UIBehaviour
{
    /// <summary>
    /// Upper bound on rows the open list is sized for; a longer list scrolls inside that height.
    /// </summary>
    [SerializeField]
    int maxVisibleElements = 6;
    [SerializeField]
    TextButton5 expandElement;
    [SerializeField]
    TextButton5 collapseElement;
    [SerializeField]
    Canvas dropDownCanvas;
    [SerializeField]
    RectTransform clickArea;
    [SerializeField]
    FilteredScrollPicker picker;
    
    [Header("layout")]
    [SerializeField]
    LayoutElement scrollContentLayout;
    [SerializeField]
    bool hasCreateRightsBtn = false;

    /// <summary>
    /// Raised whenever the selection actually changes, whether from code or from a user pick.
    /// </summary>
    public System.Action<IRightLevelDescriptor> OnSelectedRightsChanged;
    /// <summary>
    /// Raised on every pick from the list, even when the picked level equals the current selection.
    /// </summary>
    public System.Action<IRightLevelDescriptor> OnUserSelectedRights;
    public System.Action OnCreateNewRights;
    
    IRightLevelDescriptor _selectedRights;
    
    public IRightLevelDescriptor SelectedRights
    {
        get
        {
            return _selectedRights;
        }
        private set
        {
            // Reference equality: re-assigning the same instance neither refreshes the labels nor
            // raises the change event.
            if (_selectedRights == value)
                return;

            _selectedRights = value;
            
            RefreshText();

            if (OnSelectedRightsChanged != null)
            {
                OnSelectedRightsChanged(_selectedRights);
            }
        }
    }

    /// <summary>
    /// Label shown while SelectedRights is null; it is stored before the selection is assigned so
    /// the setter's RefreshText already sees the new text.
    /// </summary>
    string nullRightsString;
    
    void SelectRights(IRightLevelDescriptor rights, string nullRightsString)
    {
        this.nullRightsString = nullRightsString;
        SelectedRights = rights;
    }

    List<IRightLevelDescriptor> _availableRights;
    
    public List<IRightLevelDescriptor> AvailableRights
    {
        get
        {
            return _availableRights;
        }
        set
        {
            if (_availableRights == value)
                return;

            // Refresh does nothing while the control is hidden, so a list assigned then only
            // reaches the labels on a later Refresh.
            _availableRights = value;
            Refresh();
        }
    }

    bool showTextMode = false;

    /// <summary>
    /// Shows the given text instead of a rights name and keeps RefreshLayout from auto-selecting
    /// until the user picks or TrySelectRights runs.
    /// </summary>
    public void SetTextUntilUserPick(string text)
    {
        showTextMode = true;
        SelectRights(null, text);
        // Needed when the selection was already null: the setter then returns early and would not
        // redraw the label with the new text.
        RefreshText();
    }

    public void Refresh()
    {
        if (!IsVisible)
            return;
        
        RefreshLayout(AvailableRights);
        RefreshText();
    }

    /// <summary>
    /// Outside text mode, picks what to show from the new list: the first entry when nothing was
    /// selected, otherwise the list's own instance with the old Id.
    /// </summary>
    void RefreshLayout(List<IRightLevelDescriptor> rightsCollection)
    {
        if (!showTextMode)
        {
            IRightLevelDescriptor rights = SelectedRights;

            if (rightsCollection != null && rightsCollection.Count > 0)
            {
                if (rights == null)
                {
                    rights = rightsCollection[0];
                }
                else
                {
                    // When the old selection is missing from the list, an assignable one becomes
                    // null here and falls back to the first entry, while a non-assignable one is
                    // kept.
                    IRightLevelDescriptor lastSelectedRights = rightsCollection.Find(r => r.Id == _selectedRights.Id);

                    if (lastSelectedRights != null || (rights != null && rights.IsAssignable))
                    {
                        rights = lastSelectedRights;
                    }

                    if (rights == null)
                    {
                        rights = rightsCollection[0];
                    }
                }
            }

            // With an empty or null list nothing can be chosen, so a null selection shows the
            // loading text.
            SelectRights(rights, UserText.Loading);
        }

        // An open list is rebuilt so its rows and highlight match the new data; a closed one is
        // left closed.
        if (AreItemsVisible)
        {
            RefreshItems(rightsCollection);
        }
    }

    void RefreshText()
    {
        // Uses the stored null text when no rights level is selected.
        string selectedRightsName = SelectedRights == null ? nullRightsString : _selectedRights.Name;

        // Both toggle buttons carry the same label, so the title reads the same whether the list
        // is open or closed.
        expandElement.text = selectedRightsName;
        collapseElement.text = selectedRightsName;
    }

    public bool Interactable
    {
        get
        {
            return expandElement.button.interactable;
        }
        set
        {
            expandElement.button.interactable = value;
        
            // Disabling the control also closes an open list so it cannot be used while
            // non-interactable.
            if (!value && AreItemsVisible)
            {
                AreItemsVisible = false;
            }
        }
    }

    /// <summary>
    /// Leaves text mode and applies the requested rights, then lets Refresh swap it for the list's
    /// matching instance or the first entry.
    /// </summary>
    public void TrySelectRights(IRightLevelDescriptor rights)
    {
        showTextMode = false;
        SelectRights(rights, UserText.Loading);
        Refresh();
    }

    public void HideDropDown()
    {
        if (AreItemsVisible)
        {
            AreItemsVisible = false;
        }
    }

    protected override void Awake()
    {
        base.Awake();

        expandElement.onClick.AddListener(HandleToggleList);
        collapseElement.onClick.AddListener(HandleToggleList);
        picker.Init();
        picker.OnElementPicked += HandleUserPicked;   
    }
    
    protected override void Start()
    {
        base.Start();
        // Gives the list its full height before any rights are known.
        UpdateContentHeight(maxVisibleElements);
    }

    public bool IsVisible { get { return UIHelper.IsVisible(this); } }

    void HandleCreateNewClicked()
    {
        if (OnCreateNewRights != null)
        {
            OnCreateNewRights();        
        }
    }

    void HandleToggleList()
    {
        // The same handler serves both buttons: it closes an open list, or rebuilds and opens a
        // closed one.
        if (AreItemsVisible)
        {
            AreItemsVisible = false;
            return;
        }
        RefreshItems(AvailableRights);
    }

    /// <summary>
    /// The drop-down canvas's enabled flag is the single source of truth for whether the list is
    /// open.
    /// </summary>
    bool AreItemsVisible
    {
        get
        {
            return dropDownCanvas.enabled;
        }
        set
        {
            if (AreItemsVisible == value)
                return;
            picker.IsActive = value;
            dropDownCanvas.enabled = value;
            
            // Closing clears the search text and releases the picker's rows, so each opening
            // starts unfiltered from freshly built items.
            if (!dropDownCanvas.enabled)
            {
                picker.filterInput.Clear();
                picker.ResetModel();
            }
        }
    }

    void RefreshItems(ICollection<IRightLevelDescriptor> rightsCollection)
    {
        RightsLevelWrapper selected = null;

        // The wrappers expose rights through the picker's generic IUniqueData and IGotName shapes.
        List<IUniqueData> elements = new List<IUniqueData>();

        if (rightsCollection != null)
        {
            foreach (IRightLevelDescriptor rights in _availableRights)
            {
                var element = new RightsLevelWrapper(rights);
                
                elements.Add(element);

                // Matched by Id rather than by reference, so a selection kept from an older list
                // still gets highlighted.
                if (SelectedRights != null && rights.Id == SelectedRights.Id)
                    selected = element;
            }
        }

        if (hasCreateRightsBtn)
        {
            elements.Add(new CreateNewWrapper());
        }

        // With no rights and no create button the list stays closed instead of opening empty.
        if (elements.Count > 0)
        {
            // For example, two rights plus the create entry size the list for three rows, while
            // ten rights are capped at maxVisibleElements.
            UpdateContentHeight(Mathf.Min(maxVisibleElements, elements.Count));
            picker.Refresh(elements, selected);
            AreItemsVisible = true;
        }
        else
        {
            AreItemsVisible = false;
        }
    }

    void UpdateContentHeight(int elements)
    {
        scrollContentLayout.minHeight = picker.listBuilder.GetHeightForXElements(elements);   
    }

    void HandleUserPicked(IUniqueData data)
    {
        // Closing first resets the picker's rows; the picked data is already held by the
        // parameter.
        HideDropDown();

        if (data is RightsLevelWrapper)
        {
            showTextMode = false;
            // The rights level is unwrapped from its picker row and applied through the same path
            // as code-driven selection.
            IRightLevelDescriptor rights = (data as RightsLevelWrapper).rights;
            SelectRights(rights, UserText.Loading);
            if (OnUserSelectedRights != null)
            {
                OnUserSelectedRights(rights);
            }
        }
        else if (data is CreateNewWrapper)
        {
            HandleCreateNewClicked();
        }
    }

    #region IntelliSense

    /// <summary>
    /// Adapts a rights level to a picker row, using its Id as text for matching and its Name for
    /// display and search.
    /// </summary>
    class RightsLevelWrapper : IUniqueData, IGotName
    {
        public IRightLevelDescriptor rights;

        public string Id
        {
            get
            {
                return rights.Id.ToString();
            }
        }

        public string nameStr
        {
            get
            {
                return rights.Name;
            }
        }

        public RightsLevelWrapper(IRightLevelDescriptor rights)
        {
            this.rights = rights;
        }
    }

    /// <summary>
    /// Row for the create-new entry; its constant Id sets it apart from rights rows when the picker
    /// looks up the selection by Id.
    /// </summary>
    class CreateNewWrapper : IUniqueData, IGotName
    {
        public string Id
        {
            get
            {
                return "new_rights_button_id";
            }
        }

        public string nameStr
        {
            get
            {
                return UserText.CreateNewAccessLevel;
            }
        }
    }
    #endregion

    /// <summary>
    /// Outside clicks are only checked while the control is visible, so a hidden control keeps
    /// whatever list state it had.
    /// </summary>
    void LateUpdate()
    {
        if (!IsVisible)
            return;

        if (IsExternalClick)
        {
            OnExternalClick();
        }
    }

    void OnExternalClick()
    {
        AreItemsVisible = false;
    }
    
    /// <summary>
    /// True only for a left or right press made this frame, with the list open and the middle
    /// button not pressed, whose pointer lies outside clickArea.
    /// </summary>
    bool IsExternalClick
    {
        get
        {
            if (!AreItemsVisible)
                return false;

            if (!Input.GetMouseButtonDown(0) &&
                !Input.GetMouseButtonDown(1))
                return false;

            if (Input.GetMouseButtonDown(2))
                return false;

            if (RectTransformUtility.RectangleContainsScreenPoint(clickArea, Input.mousePosition))
                return false;
            return true;
        }
    }
}

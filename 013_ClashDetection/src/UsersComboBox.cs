/*
 * Dropdown for choosing one TeamUser, prompting the user to select a new owner. Assigning
 * AvailableUsers fills the filtered picker and resizes the list. The expand and collapse buttons
 * toggle the dropdown canvas. Picking a user closes the list and sets SelectedUser, which raises
 * OnSelectedUserWasChanged. LateUpdate closes the list when a left or right press lands outside
 * clickArea. ResetModel clears both fields directly, without raising the change event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ralveto.Project;
using ui5;
using aux;

public sealed class UsersComboBox : UIBehaviour
{
    [SerializeField]
    private TextButton5 expandElement;
    [SerializeField]
    private TextButton5 collapseElement;
    [SerializeField]
    private Canvas dropDownCanvas;
    [SerializeField]
    private RectTransform clickArea;
    [SerializeField]
    private FilteredScrollUserPicker picker;

    [SerializeField, Header("layout")]
    private LayoutElement scrollContentLayout;
    [SerializeField]
    private int maxVisibleElements = 6;

    private TeamUser _selectedUser;
    private List<TeamUser> _availableUsers;

    public Action<TeamUser> OnSelectedUserWasChanged;

    public void Refresh()
    {
        // Nothing is redrawn while the combo box is hidden.
        if (!UIHelper.IsVisible(this))
            return;

        RefreshDropDown();
        RefreshText();
    }

    private void RefreshDropDown()
    {
        picker.FireRequestToRefresh();
    }

    private void RefreshText()
    {
        string nothingSelectedText;
        // A null or empty list means the users have not arrived yet, so the box shows the loading
        // text instead of the prompt.
        if (AvailableUsers == null || AvailableUsers.Count == 0)
            nothingSelectedText = UserText.Loading;
        else
            nothingSelectedText = UserText.GetLocalizedString("Select a new owner...");

        // The full name is preferred. A user with an empty full name is shown by email.
        string text = SelectedUser == null ? nothingSelectedText :
            (!string.IsNullOrEmpty(SelectedUser.FullName) ? SelectedUser.FullName : SelectedUser.EMail);

        expandElement.text = text;
        collapseElement.text = text;
    }

    private bool AreItemsVisible
    {
        get => dropDownCanvas.enabled;
        set
        {
            // Setting the same value again returns early, so the picker is not released a second
            // time.
            if (dropDownCanvas.enabled == value)
                return;

            dropDownCanvas.enabled = value;

            picker.IsActive = value;

            // Closing the list releases the picker's rows.
            if (!picker.IsActive)
            {
                picker.Release();
            }
        }
    }

    public TeamUser SelectedUser
    {
        get => _selectedUser;
        private set
        {
            // Picking the user who is already selected changes nothing and raises no event.
            if (ReferenceEquals(_selectedUser, value))
                return;

            _selectedUser = value;

            OnSelectedUserWasChanged?.Invoke(_selectedUser);
        }
    }

    public List<TeamUser> AvailableUsers
    {
        get => _availableUsers;
        set
        {
            // Assigning the same list object again, even after changing its contents, does not
            // rebuild the items. ResetModel nulls the field so the next assignment goes through.
            if (ReferenceEquals(_availableUsers, value))
                return;

            _availableUsers = value;

            UpdateItems(AvailableUsers);
        }
    }

    // Called when the script instance is being loaded.
    protected override void Awake()
    {
        base.Awake();
        expandElement.onClick.AddListener(HandleToggleList);
        collapseElement.onClick.AddListener(HandleToggleList);
        picker.Init();
        picker.OnUserWasPicked += HandleUserPicked;
    }

    protected override void Start()
    {
        base.Start();
        // Starts with room for the full maximum of rows until a list of users shrinks it.
        UpdateContentHeight(maxVisibleElements);
    }
    

    public void ResetModel()
    {
        // The backing fields are written directly, so neither the change event nor UpdateItems
        // runs.
        _availableUsers = null;
        _selectedUser = null;
        AreItemsVisible = false;
        picker.ResetModel();
    }

    private void UpdateItems(List<TeamUser> items)
    {
        if(items != null && items.Count > 0)
        {
            // With the default maximum of 6, three users give a 3-row list and twenty users give 6
            // rows with scrolling.
            int elementsToShow = Mathf.Min(maxVisibleElements, items.Count);
            UpdateContentHeight(elementsToShow);
            picker.RefreshModel(items);
            // Re-applies the current selection after the picker's model has been rebuilt.
            picker.Select(SelectedUser);
        }
        else 
        {
            // A null or empty list closes the dropdown rather than showing nothing.
            AreItemsVisible = false;
        }
    }

    private void UpdateContentHeight(int elements)
    {
        scrollContentLayout.minHeight = picker.listBuilder.GetHeightForXElements(elements);
    }


    private void HandleUserPicked(TeamUser user)
    {
        // The list is closed before SelectedUser changes, so change handlers already see it
        // closed.
        AreItemsVisible = false;
        SelectedUser = user;
    }

    private void LateUpdate()
    {
        if (!UIHelper.IsVisible(this))
            return;

        if (IsExternalClick)
        {
            OnExternalClick();
        }
    }

    private void OnExternalClick()
    {
        AreItemsVisible = false;
    }

    private bool IsExternalClick
    {
        get
        {
            if (!AreItemsVisible)
                return false;

            // A middle-button press in the same frame cancels the check, even if the left or right
            // button was also pressed.
            if ((!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) || Input.GetMouseButtonDown(2))
                return false;

            // A press inside clickArea never closes the list.
            if (RectTransformUtility.RectangleContainsScreenPoint(clickArea, Input.mousePosition))
                return false;

            return true;
        }
    }

    private void HandleToggleList()
    {
        AreItemsVisible = !AreItemsVisible;
    }
}

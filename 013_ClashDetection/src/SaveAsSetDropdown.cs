/*
 * Drop-down menu to save the current search as a new set, update an existing set, or update a
 * given current set. SetSearchSetForUpdate decides whether the third button shows. Every open or
 * close first asks the owner, through OnRefreshSetToUpdateRequested, to refresh that target;
 * opening then sizes and positions the panel by how many buttons are visible. Each button click
 * collapses the menu before raising its event, and keyboard input goes through a
 * SmartHoverActionList created in Awake.
 */
using System;
using aux;
using input2;
using ui6;
using UnityEngine;
using vim;


public class SaveAsSetDropdown : DropdownWithCanvas, IInteractableConsumer
{
    [Header("Save as Set Dropdown")]
    [SerializeField] private RectTransform buttonAreaRT;
    [SerializeField] private RectTransform dropdownRT;
    [SerializeField] private RectTransform constraintRT;
    [SerializeField] private float twoButtonContentHeight;
    [SerializeField] private float threeButtonContentHeight;

    [SerializeField] private SmartHoverTextButton saveAsNewSetBtn;
    [SerializeField] private SmartHoverTextButton updateExistingSetBtn;
    [SerializeField] private SmartHoverTextButton updateCurrentSetBtn;

    private SmartHoverActionList actionList;
    private MarkerSearchSet searchSetToUpdate;

    public bool IsActive => Expanded;

    public event Action OnSaveAsNewSetClick;
    public event Action OnUpdateExistingSetClick;
    public event Action<MarkerSearchSet> OnUpdateCurrentSetClick;
    public event Action OnInteracted;
    public event Action OnRefreshSetToUpdateRequested;

    protected override void Awake()
    {
        base.Awake();
        InitButtons();
    }

    public void SetSearchSetForUpdate(MarkerSearchSet targetSet)
    {
        searchSetToUpdate = targetSet;
        // A null target hides the update-current button, which also makes the next expansion use
        // the shorter two-button height.
        updateCurrentSetBtn.gameObject.SetActive(targetSet != null);
    }

    private void InitButtons()
    {
        actionList = new SmartHoverActionList();
        actionList.Add(saveAsNewSetBtn, SaveAsNewSetBtn_OnClick);
        actionList.Add(updateExistingSetBtn, UpdateExistingSetBtn_OnClick);
        actionList.Add(updateCurrentSetBtn, UpdateCurrentSetBtn_OnClick);
    }

    private void SaveAsNewSetBtn_OnClick()
    {
        Expanded = false;
        OnSaveAsNewSetClick?.Invoke();
    }

    private void UpdateExistingSetBtn_OnClick()
    {
        Expanded = false;
        OnUpdateExistingSetClick?.Invoke();
    }

    private void UpdateCurrentSetBtn_OnClick()
    {
        Expanded = false;
        // Setting Expanded to false above has already raised OnRefreshSetToUpdateRequested, so the
        // set passed is whatever the owner stored in response.
        OnUpdateCurrentSetClick?.Invoke(searchSetToUpdate);
    }

    #region IConsumer members

    public void Consume(IReusableData inputData)
    {
        actionList.Consume(inputData);
    }

    public void Fill(Input2Log log)
    {
        log.Add("'Save as Set' Dropdown");
        actionList.Fill(log);
    }
    #endregion

    public override bool Expanded
    {
        get => base.Expanded;
        set
        {
            // Raised before the base state changes, so an owner calling SetSearchSetForUpdate here
            // has the button visibility settled before OnExpand measures it.
            OnRefreshSetToUpdateRequested?.Invoke();
            base.Expanded = value;
            if (value)
            {
                OnExpand();
                OnInteracted?.Invoke();
            }
            else
            {
                // Closing clears the keyboard highlight, so the next opening starts with nothing
                // selected.
                actionList.ResetSelection();
            }
        }
    }

    private void OnExpand()
    {
        float contentHeight = updateCurrentSetBtn.gameObject.activeSelf
            ? threeButtonContentHeight
            : twoButtonContentHeight;
        dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);
        DropdownOpener.UpdatePositionBySquareButton(dropdownRT, buttonAreaRT, constraintRT);

        if (searchSetToUpdate != null)
        {
            updateCurrentSetBtn.SetCaption(string.Format(UserText.FI_SaveAsSetDropdown_UpdateCurrentSet,
                searchSetToUpdate.Name));
        }
    }
}

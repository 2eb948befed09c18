/*
 * Auto-complete popup listing license users who could be invited, narrowed by the text typed in
 * InputValue. Whenever the license manager reports a change, the users are reloaded, sorted by
 * display name and stripped of the owner, the current user and users already invited. ApplyFilter
 * then decides which rows show and keeps a highlight that arrow keys move through the visible
 * rows. The number of visible rows drives visibility: the popup shows when at least one user
 * matches and hides otherwise, and its height and left position are set from that number and from
 * the anchor. A chosen row is reported through OnUserWasSelected.
 */
using System;
using System.Collections.Generic;
using aux;
using project.settings;
using UnityEngine;
using UnityEngine.EventSystems;
using TeamUser = ralveto.Project.TeamUser;

[RequireComponent(typeof(Canvas))]
public sealed class IntelliSenceUserController : ReusableItemController5<LicenseUserModel, LicenseUserView>
{
    /// <summary>
    /// Seconds between two arrow-key steps while a key is held.
    /// </summary>
    const float arrowCheckInterval = 0.1f;
    float arrowCheckTime;

    public bool CanInviteNewLicenseUsers
    {
        // False when no project is loaded, which also shows the invite restriction warning.
        get { return LoadedProject.Instance != null && LoadedProject.Instance.IsEnable(vim.Marker.OP.InviteNewLicenseMember, true); }
    }

    ILicenseManager _licenseManager;

    public ILicenseManager LicenseManager
    {
        get { return _licenseManager; }
        // Moves the change subscription from the old manager to the new one, then reloads users at
        // once.
        set
        {
            if (_licenseManager == value)
                return;

            if (_licenseManager != null)
            {
                _licenseManager.OnWasChanged -= RefreshUsers;
            }

            _licenseManager = value;

            if (_licenseManager != null)
            {
                _licenseManager.OnWasChanged += RefreshUsers;
            }

            RefreshUsers();
        }
    }

    public event Func<string, bool> IsUserInInviteeList;

    string _inputValue;

    public string InputValue
    {
        get { return _inputValue; }
        set
        {
            if (_inputValue == value)
                return;
            _inputValue = value;
            ApplyFilter();
        }
    }

    /// <summary>
    /// Returns true to hide a user: anyone the invitee-list callback claims, and everyone while the
    /// trimmed input is empty.
    /// </summary>
    bool IsFiltered(TeamUser data)
    {
        if (IsUserInInviteeList != null && IsUserInInviteeList(data.EMail))
            return true;

        string text = InputValue == null ? string.Empty : InputValue.Trim();

        if (string.IsNullOrEmpty(text))
            return true;

        // Matching ignores case: input " Jo " becomes "jo", which matches an e-mail starting with
        // "jo" or a full name such as "Ann Jones".
        text = text.ToLowerInvariant();

        if (data.EMail.ToLowerInvariant().StartsWith(text))
            return false;

        if (data.FullName.ToLowerInvariant().Contains(text))
            return false;

        return true;
    }

    [SerializeField]
    int maxVisibleElementCount = 3;

    List<LicenseUserModel> filterMatchedElements = new List<LicenseUserModel>();

    /// <summary>
    /// Recomputes which rows pass the filter, keeps the highlight only when its e-mail still
    /// passes, and raises the count event only when the number of matches differs from the last
    /// pass.
    /// </summary>
    void ApplyFilter()
    {
        int originCount = filterMatchedElements.Count;
        filterMatchedElements.Clear();
        
        LicenseUserModel highlightCandidate = null;

        for (int i = 0; i < elements.Count; i++)
        {
            var element = elements[i];
            element.isFiltered = IsFiltered(element.User);
            // A highlighted user that gets filtered out loses the highlight, so the setter below
            // clears HighlightedModel.
            element.IsHighlighted = HighlightedId == element.User.EMail && !element.isFiltered; 

            if (!element.isFiltered)
            {
                filterMatchedElements.Add(element);
            }
            
            if (element.IsHighlighted)
                highlightCandidate = element;
        }

        HighlightedModel = highlightCandidate;

        // The count change handler from Start turns visibility on or off, which has to happen
        // before Refresh, because Refresh does nothing while hidden.
        if (originCount != FilterMatchedItemsCount)
        {
            if (OnFilterMatchedItemsCountWasChanged != null)
            {
                OnFilterMatchedItemsCountWasChanged();
            }
        }

        Refresh();
    }

    public int FilterMatchedItemsCount { get { return filterMatchedElements.Count; } }

    public event Action OnFilterMatchedItemsCountWasChanged;

    LicenseUserModel _highlightedModel;

    /// <summary>
    /// The highlight is remembered by e-mail, so it can be found again in the rebuilt model objects
    /// after a reload or filter pass.
    /// </summary>
    string HighlightedId;
    
    public LicenseUserModel HighlightedModel
    {
        get
        {
            return _highlightedModel;
        }
        // Unmarks the old model, marks the new one and scrolls to it; null clears the highlight
        // and its e-mail.
        private set
        {
            if (_highlightedModel == value)
                return;

            if (_highlightedModel != null)
            {
                _highlightedModel.IsHighlighted = false;
            }

            _highlightedModel = value;

            HighlightedId = _highlightedModel != null ? _highlightedModel.User.EMail : string.Empty;
            
            if (_highlightedModel != null)
            {
                _highlightedModel.IsHighlighted = true;
                FocusOnElement(_highlightedModel);
            }
        }
    }

    /// <summary>
    /// With nothing highlighted FindIndex gives -1, and the clamp lands on the first row; at the
    /// first row it stays there.
    /// </summary>
    public void HighlightPrevious()
    {
        if (filterMatchedElements.Count == 1)
        {
            HighlightedModel = filterMatchedElements[0];
        }
        else if (filterMatchedElements.Count > 1)
        {
            int idx = filterMatchedElements.FindIndex(model => model.User.EMail == HighlightedId);
            idx = Mathf.Clamp(idx - 1, 0, filterMatchedElements.Count - 1);
            HighlightedModel = filterMatchedElements[idx];
        }
    }
    
    /// <summary>
    /// From no highlight, -1 plus one gives the first row; at the last row, for example index 2 of
    /// 3, the clamp keeps it at 2.
    /// </summary>
    public void HighlightNext()
    {
        if (filterMatchedElements.Count == 1)
        {
            HighlightedModel = filterMatchedElements[0];
        }
        else if(filterMatchedElements.Count > 1)
        {
            int idx = filterMatchedElements.FindIndex(model => model.User.EMail == HighlightedId);
            idx = Mathf.Clamp(idx + 1, 0, filterMatchedElements.Count - 1);
            HighlightedModel = filterMatchedElements[idx];
        }
    }

    [NonSerialized]
    Canvas canvas;

    public bool IsVisible { get { return IsActive; } set {
            if (IsActive == value)
                return;
            
            // The canvas follows IsActive, so hiding only disables drawing while the object stays
            // active.
            IsActive = value;
            canvas.enabled = IsActive;

            if (IsVisible)
            {
                Refresh();
            }
            else
            {
                // Hiding releases the rows and scrolls back to the top, so the next showing starts
                // from the first user.
                Release();
                scrollView.SetTopOffset(0);
            }
        } }

    void RefreshUsers()
    {
        var userlist = LicenseManager != null ? LicenseManager.Users : null;
        RefreshUsers(userlist);
    }

    void RefreshUsers(List<TeamUser> userlist)
    {
        // Clears everything and hides the popup before the new list is loaded.
        Reset();

        // The empty-list return still leaves the using block, so ActionDisposer is disposed on
        // both paths.
        using (new ActionDisposer(ApplyFilter))
        {

            if (userlist == null || userlist.Count == 0)
            {
                return;
            }
            else
            {
                // Null entries sort to the end; the rest are ordered by full name, or by e-mail
                // when the name is missing.
                var comparison = new Comparison<TeamUser>((x, y) =>
                {
                    if (x == null && y == null)
                        return 0;

                    if (x == null)
                        return 1;

                    if (y == null)
                        return -1;

                    var xName = aux.TypeHelper.FullNameOrEmail(x);
                    var yName = aux.TypeHelper.FullNameOrEmail(y);
                    return xName.CompareTo(yName);
                });

                // Sorts the caller's list in place, which for the license manager's Users is that
                // list itself.
                userlist.Sort(comparison);

                foreach (var user in userlist)
                {
                    if (user == null)
                        continue;

                    if (user.IsOwner)
                        continue;

                    if (user.EMail == vim.UserInfo.CurrentUserEMail)
                        continue;

                    if (user.Invited)
                        continue;

                    elements.Add(CreateElement(user));
                }
            }
        }
    }

    LicenseUserModel CreateElement(TeamUser user)
    {
        var newmodel = new LicenseUserModel(user);
        
        // Model events are wired once here: a selection is passed on, a hover highlight becomes
        // the shared highlight, and a reset clears it only for the highlighted model.
        newmodel.OnWasSelected += FierOnUserWasSelected;
        newmodel.OnWasHighlighted += model => { HighlightedModel = model; };
        newmodel.OnWasNormalized += model => { if (model == HighlightedModel) HighlightedModel = null; };

        return newmodel;
    }

    public Action<TeamUser> OnUserWasSelected;
    
    void FierOnUserWasSelected(TeamUser data)
    {
        if (OnUserWasSelected != null)
        {
            OnUserWasSelected(data);
        }
    }

    public void Reset()
    {
        IsVisible = false;
        // Set through the field so the setter neither unmarks nor scrolls to models that are about
        // to be dropped.
        _highlightedModel = null;
        elements.Clear();
        filterMatchedElements.Clear();
    }

    public RectTransform Anchor { get; set;  }

    [SerializeField]
    public RectTransform ContentHolder;

    [SerializeField]
    RectTransform inviteRestrictionWarningElement;
    
    [ContextMenu("Refresh")]
    void Refresh()
    {
        if (!IsVisible)
            return;

        inviteRestrictionWarningElement.gameObject.SetActive(!CanInviteNewLicenseUsers);
        RefreshSize();
        SetDirty();
    }

    void RefreshSize()
    {
        if (!IsVisible)
            return;

        // For example five matches with the limit of three and a row height of 40 give 3 × 40 + 24
        // = 144, plus the warning's height when invites are restricted.
        int elementsCount = Math.Min(FilterMatchedItemsCount, maxVisibleElementCount);
        float height = elementsCount * elemHeight + 12 * 2;
        height += CanInviteNewLicenseUsers ? 0 : inviteRestrictionWarningElement.rect.height;
        ContentHolder.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

        if (Anchor != null)
        {
            float desiredWidth = 350;
            float anchorX = Anchor.anchoredPosition.x;
            float maxParentX = (ContentHolder.parent.transform as RectTransform).rect.width;

            // Keeps the fixed 350-unit width inside the parent: with a parent 800 wide, an anchor
            // at x 600 is moved to 450.
            if (anchorX + desiredWidth > maxParentX)
                anchorX = maxParentX - desiredWidth;

            ContentHolder.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, anchorX, desiredWidth);
        }
    }

    protected override void Start()
    {
        base.Start();
        canvas = GetComponent<Canvas>();
        // Visibility follows the number of matches from here on; the call right after sets it for
        // the current state.
        OnFilterMatchedItemsCountWasChanged += RefreshController;
        RefreshController();
    }

    void RefreshController()
    {
        IsVisible = FilterMatchedItemsCount > 0;
    }

    void LateUpdate()
    {
        if (IsVisible)
        {
            ProceedKeyboard();
        }
    }
    
    void ProceedKeyboard()
    {
        // Arrow-key navigation is skipped on iPhone and Android builds and when there is no
        // EventSystem.
        if (EventSystem.current == null || Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android)
            return;
   
        // Throttles a held key to one step per interval; a press after a pause acts at once
        // because the timer has already run out.
        arrowCheckTime -= Time.deltaTime;

        if (arrowCheckTime > 0) 
            return;

        arrowCheckTime = arrowCheckInterval;

        // Up wins when both arrows are held.
        if (Input.GetKey(KeyCode.UpArrow)) {
            HighlightPrevious();
        } else if (Input.GetKey(KeyCode.DownArrow)) {
            HighlightNext();
        }
    }
}

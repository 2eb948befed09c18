/*
 * Drives a filterable, scrollable list of team users in which one user can be selected.
 * RefreshModel rebuilds the item models from a user list sorted by display name and wires each
 * item's click into the selection. The selection is tracked by e-mail, so it survives a rebuild.
 * Two callbacks are raised: OnSelectedUserWasChanged fires only when the selected e-mail actually
 * differs, and OnUserWasPicked fires on every item click. The nested search request decides which
 * items pass the text filter.
 */
using System;
using System.Collections.Generic;
using aux;
using static ralveto.Project;


public sealed class FilteredScrollUserPicker : FilteredScroll<PickUserListBuilder,PickUserModel,PickUserView>
{
    PickUserModel _selectedUser;

    public PickUserModel SelectedUser
    {
        get => _selectedUser;
        // Moves the visual selected state from the old model to the new one. The change event
        // compares e-mails rather than model instances, so swapping to a rebuilt model for the
        // same user stays silent. For example, going from null to a user "a@x" compares "" with
        // "a@x" and fires.
        private set 
        {
            if(_selectedUser == value)
                return;
            
            var prevUserMail = _selectedUser != null ? _selectedUser.user.EMail : string.Empty;
            
            if(_selectedUser != null)
                _selectedUser.ToggleSelected(false);

            _selectedUser = value;

            if(_selectedUser != null)
                _selectedUser.ToggleSelected(true);
            
            var curUserMail = _selectedUser != null ? _selectedUser.user.EMail : string.Empty;
            
            if(OnSelectedUserWasChanged != null && prevUserMail != curUserMail)
                OnSelectedUserWasChanged(_selectedUser != null ? _selectedUser.user : null);
        }
    }

    public void Select(TeamUser user)
    {
        // Looks the user up by e-mail among the current items; when there is no match, Find
        // returns null and the selection is cleared.
        SelectedUser = user != null
            ? items.Find(m => m.user.EMail == user.EMail)
            : null;
    }

    public Action<TeamUser> OnSelectedUserWasChanged;
    public Action<TeamUser> OnUserWasPicked;

    public override void Init()
    {
        base.Init();
        
        // Connects a TeamItemSearchRequest built on filterInput, so the text typed there is
        // evaluated by MatchFilter.
        ConnectRequest(new TeamItemSearchRequest( filterInput ));
    }

    /// <summary>
    /// Releases the list builder first, then clears the selection, the items and the filter text,
    /// and scrolls back to the top.
    /// </summary>
    public void ResetModel()
    {
        Release();
        SelectedUser = null;
        items.Clear();
        filterInput.Clear();

        listBuilder.SetTopOffsetNow(0);
    }

    public void Release()
    {
        listBuilder.Release();
    }
    
    public void RefreshModel(List<TeamUser> userlist)
    {
        // The selected TeamUser is captured before the old models are released, so it can be
        // matched against the new list.
        var preselectedUser = SelectedUser != null ? SelectedUser.user : null;
        
        items.ForEach(it => it.Release());
        items.Clear();

        // Orders users by FullNameOrEmail, with null entries sorted after all non-null ones.
        Comparison<TeamUser> comparison = (x, y) =>
        {
            if (x == null && y == null)
                return 0;
            
            if (x == null)
                return 1;
            
            if (y == null)
                return -1;

            var xString = x.FullNameOrEmail();
            var yString = y.FullNameOrEmail();
            
            return xString.CompareTo(yString);
        };
        
        // Sorts the caller's list in place.
        userlist.Sort(comparison);

        for (var i = 0; i < userlist.Count; ++i)
        {
            var newitem = new PickUserModel(userlist[i]);

            // Every click raises OnUserWasPicked, even on the already selected item, while the
            // setter raises no selection change in that case.
            newitem.Click += () =>
            {
                SelectedUser = newitem;
                
                if(OnUserWasPicked != null)
                    OnUserWasPicked(SelectedUser != null ? SelectedUser.user : null);
            };

            // The initial filtered flag is taken from the current filter, so a rebuild keeps any
            // active search applied.
            newitem.isFiltered = !filter.PassFilter(newitem);
            
            items.Add(newitem);

            // Matched by e-mail, so the selection survives on the rebuilt item for the same user.
            if(preselectedUser != null && userlist[i] != null && preselectedUser.EMail == userlist[i].EMail)
                SelectedUser = newitem;
        }
        
        // Marks the list builder dirty so the rebuilt items are laid out again.
        FireRequestToRefresh();
    }
    
    public void FireRequestToRefresh()
    {
        listBuilder.SetDirty();
    }
    
    class TeamItemSearchRequest : SearchRequest5<PickUserModel> 
    {
        /// <summary>
        /// An empty query lets every item through. Otherwise an item is rejected when it has no
        /// user, or when its user has neither a first name nor an e-mail. A remaining item passes
        /// if the wildcard pattern matches its full name or its e-mail.
        /// </summary>
        public override bool MatchFilter(PickUserModel item)
        {
            if (string.IsNullOrEmpty(StringRequest))
                return true;

            if (item.user == null || (string.IsNullOrEmpty(item.user.FirstName) && string.IsNullOrEmpty(item.user.EMail)))
                return false;
            
            if (wildcardRegex.IsMatch(item.user.FullName))
                return true;
            
            if (wildcardRegex.IsMatch(item.user.EMail))
                return true;

            return false;
        }

        public TeamItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId)
        {
        }
    }
}

/*
 * Keeps the list of users a project is shared with in step with fresh data, reusing a row for each
 * user with the same e-mail instead of rebuilding the whole list. Rows report remove, info and
 * rights-change actions back through the public callbacks, with the row's current user data.
 * Sorting puts users with a full name ahead of those without, and runs when the number of rows
 * changes or the search is cleared. The search matches name, e-mail, rights name and status, and
 * the owner's name and e-mail are shown on separate labels.
 */
using System.Collections.Generic;
using aux;
using ralveto;
using ui5;
using UnityEngine;
using project.settings;
using vim;

public class FilteredScrollSharing : FilteredScroll<ShareUserListBuilder, ShareUserModel, ShareUserView>
{
    class UsersComparer : IComparer<ShareUserModel>
    {
        public int Compare(ShareUserModel left, ShareUserModel right)
        {
            return Compare(left.data.user, right.data.user);
        }

        public int Compare(global::ralveto.Project.TeamUser left, global::ralveto.Project.TeamUser right)
        {
            bool isFullNameEmptyRight = TypeHelper.IsFullNameEmpty(left);
            bool isFullNameEmptyLeft = TypeHelper.IsFullNameEmpty(right);

            // A user with a non-empty full name sorts ahead of one with an empty full name.
            if (!isFullNameEmptyRight && isFullNameEmptyLeft)
                return -1;

            if (isFullNameEmptyRight && !isFullNameEmptyLeft)
                return 1;

            if(!isFullNameEmptyRight && !isFullNameEmptyRight)
                return string.Compare(left.FullName, right.FullName);

            return string.Compare(left.EMail, right.EMail);
        }
    }
    
    class TeamItemSearchRequest : SearchRequest5<ShareUserModel>
    {
        public override bool MatchFilter(ShareUserModel item)
        {
            if (StringRequest == string.Empty)
                return true;

            // Rows without data never match a non-empty search.
            if (item.data == null)
                return false;

            if (wildcardRegex.IsMatch(item.data.FullName))
                return true;

            if (wildcardRegex.IsMatch(item.data.EMail))
                return true;

            if (wildcardRegex.IsMatch(item.data.rights.Name))
                return true;

            if (wildcardRegex.IsMatch(item.data.Status))
                return true;

            return false;
        }

        public TeamItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId, false)
        {
        }
    }

    [SerializeField]
    ZText ownerName;
    [SerializeField]
    ZText ownerEmail;
    [SerializeField]
    PickRightsCanvas rightsPicker;

    public System.Action<global::ralveto.Project.TeamUser> OnUserDelete;
    public System.Action<global::ralveto.Project.TeamUser, IRightLevelDescriptor> OnUserRightsChange;
    public System.Action<TeamUserWrapper> OnUserInfoClick;
    
    public override void Init()
    {
        var searchRequest = new TeamItemSearchRequest(filterInput);
        ConnectRequest(searchRequest);
        base.Init();
    }

    public void WillDisappear()
    {
        rightsPicker.Hide();
    }
    
    /// <summary>
    /// Reconciles the rows with the new list in three passes: mark all expired, revive and refresh
    /// rows whose e-mail matches, then release and remove the rows still marked.
    /// </summary>
    public void Refresh(global::ralveto.Project.TeamUser owner, List<TeamUserWrapper> userlist)
    {
        RefreshOwnerLabels(owner);

        // Only the row count is compared afterwards: with five rows, one removed and one added,
        // the count stays five and the newcomer stays at the end unsorted.
        int lastSorthash = items.Count;

        // Every row starts marked expired; only users still present in the new list clear the
        // mark.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            items[i].expired = true;
        }

        for (int i = 0; i < userlist.Count; i++)
        {
            TeamUserWrapper user = userlist[i];

            // E-mail is the identity key, so a user whose e-mail changes gets a new row and the
            // old one is removed.
            int item_idx = items.FindIndex(item => item.data.EMail == user.EMail);

            if (item_idx >= 0)
            {
                var item = items[item_idx];
                item.expired = false;
                item.Refresh(user);
            }
            else
            {
                var newitem = new ShareUserModel(user);
                // Handlers are attached once, when the row is created; they read the row's data
                // when they fire, so later refreshes of the same row still report its current
                // user.
                newitem.HandleRemove += () => { OnRemoveClick(newitem); };
                newitem.HandleInfo += () => { OnInfoClick(newitem); };
                newitem.HandleRightsSelected += rights => OnRightsPicked(newitem, rights);

                items.Add(newitem);
            }
        }

        // Walks backwards so RemoveAt does not shift rows the loop has not reached yet.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].expired)
            {
                items[i].Release();
                items.RemoveAt(i);
            }
        }

        if (lastSorthash != items.Count)
            Sort();

        listBuilder.SetDirty();
    }

    void RefreshOwnerLabels(global::ralveto.Project.TeamUser owner)
    {
        // A null owner shows the localized loading text and an empty e-mail; a missing full name
        // shows as empty.
        ownerName.text = owner == null ? UserText.GetLocalizedString("Loading...") : owner.FullName ?? string.Empty;
        ownerEmail.text = owner == null || string.IsNullOrEmpty(owner.EMail) ? string.Empty : owner.EMail;
    }
    
    void OnRightsPicked(ShareUserModel userModel, IRightLevelDescriptor rights)
    {
        // A null rights pick is ignored, so no change is reported.
        if (rights == null)
            return;

        OnUserRightsChange?.Invoke(userModel.data.user, rights);
    }

    void OnRemoveClick(ShareUserModel userModel)
    {
        if (OnUserDelete != null)
            OnUserDelete(userModel.data.user);
    }

    void OnInfoClick(ShareUserModel userModel)
    {
        // Rows without data have nothing to show, so the click is dropped.
        if (userModel == null || userModel.data == null)
            return;

        if (OnUserInfoClick != null)
            OnUserInfoClick(userModel.data);
    }
    
    public void Sort()
    {
        var comparer = new UsersComparer();
        items.Sort(comparer);
        listBuilder.SetDirty();
    }

    protected override void HandleOnFilterChanged()
    {
        // Clearing the search restores the sorted order before the base class refreshes the
        // visible rows.
        if (filterInput.IsNullOrEmpty)
        {
            Sort();
        }

        base.HandleOnFilterChanged();
    }
}

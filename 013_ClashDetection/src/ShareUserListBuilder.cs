/*
 * Model for one row of the share-user list, plus the list controller that recycles these rows.
 * RefreshView clears the view, shows the wrapped user, and wires remove, info and rights selection
 * back to this model.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ui5;

public class ShareUserListBuilder : ReusableItemController5<ShareUserModel, ShareUserView> { }

public class ShareUserModel : ViewModelBase<ShareUserView>
{
    public event Action<project.settings.IRightLevelDescriptor> HandleRightsSelected;

    public event Action HandleRemove = delegate { };
    public event Action HandleInfo = delegate { };

    public bool expired;
    public TeamUserWrapper data;

    public ShareUserModel(TeamUserWrapper user)
    {
        Refresh(user);
    }

    public void Refresh(TeamUserWrapper user)
    {
        data = user;
        RefreshView();
    }

    protected override void RefreshView()
    {
        if (View == null)
            return;

        View.ResetEvents();
        View.UpdateData(data);
        
        View.removeBtn.onClick.AddListener(() =>
        {
            HandleRemove();
        });
        View.infoBtn.onClick.AddListener(() =>
        {
            HandleInfo();
        });
        // This adds the delegate as it stands at refresh time. Handlers added to
        // HandleRightsSelected later are only reached after the next refresh, and nothing is added
        // while it has no subscribers.
        View.OnRightSelected += HandleRightsSelected;
    }
}

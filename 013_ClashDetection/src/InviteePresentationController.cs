/*
 * Presents one invitee row: it keeps a TeamUser and the row's position among its siblings, pushes
 * both into an InviteeView whenever a view is attached, and reports delete clicks with itself as
 * the argument.
 */
using System;
using static ralveto.Project;

public class InviteePresentationController : ViewModelBase<InviteeView>
{
    TeamUser _rawData;
    int _siblingIndex;
    
    /// <summary>
    /// The sibling index is assigned before RawData, so the RefreshView triggered by RawData
    /// already places the row correctly.
    /// </summary>
    public InviteePresentationController(TeamUser model, int siblingIndex)
    {
        _siblingIndex = siblingIndex;
        RawData = model;
    }

    public TeamUser RawData
    {
        get => _rawData; 
        set
        {
            if (_rawData == value) 
                return;
            
            _rawData = value;
            RefreshView();
        }
    }
    
    /// <summary>
    /// Existing delete listeners are removed before one is added, so repeated refreshes never stack
    /// handlers. When the full name is empty, the e-mail becomes the title with no tooltip;
    /// otherwise the full name is the title and the e-mail is the tooltip.
    /// </summary>
    protected override void RefreshView()
    {
        if (View == null) 
            return;

        View.ResetEvents();
        View.AddOnDeleteWasClickedAction(FireOnDeleteWasClicked);
        
        View.transform.SetSiblingIndex(SiblingIndex);
        var inviteeName = "";
        var tooltip = "";
        if (aux.TypeHelper.IsFullNameEmpty(RawData))
            inviteeName = RawData.EMail;
        else
        {
            inviteeName = RawData.FullName;
            tooltip = RawData.EMail;
        }
        
        View.Refresh(inviteeName, tooltip);
    }

    public int SiblingIndex
    {
        get => _siblingIndex;
        set
        {
            if (_siblingIndex == value) 
                return;
            
            _siblingIndex = value;

            // update immediately if the view is set up already
            if (View != null)
                View.transform.SetSiblingIndex(_siblingIndex);
        }
    }
    
    public event Action<InviteePresentationController> OnDeleteWasClicked;
    void FireOnDeleteWasClicked()
    {
        if (OnDeleteWasClicked != null) 
            OnDeleteWasClicked(this);
    }
}

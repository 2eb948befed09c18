/*
 * Wraps a TeamUser as one row of a license-user list and keeps a LicenseUserView in step with it.
 * Setting User or IsHighlighted to a new value re-runs RefreshView. RefreshView clears the view's
 * handlers, routes click, pointer-enter and pointer-exit to this model's three events, and then
 * pushes the display text and highlight flag. The wiring has to be redone on every refresh because
 * ResetEvents removes it first.
 */
using System;
using static ralveto.Project;

public class LicenseUserModel : ViewModelBase<LicenseUserView>
{
    private TeamUser _user;
    private bool _isHighlighted;

    public TeamUser User
    {
        get => _user;
        set
        {
            // The check is by reference, so passing the same TeamUser after changing its fields
            // does not redraw the row.
            if (ReferenceEquals(_user, value))
                return;

            _user = value;

            RefreshView();
        }
    }

    public bool IsHighlighted
    {
        get => _isHighlighted;
        set
        {
            if (_isHighlighted == value)
                return;

            _isHighlighted = value;

            RefreshView();
        }
    }

    public event Action<TeamUser> OnWasSelected;
    private void FireOnWasSelected()
    {
        OnWasSelected?.Invoke(User);
    }

    public event Action<LicenseUserModel> OnWasHighlighted;

    private void FireOnWasHighlighted()
    {
        OnWasHighlighted?.Invoke(this);
    }

    public event Action<LicenseUserModel> OnWasNormalized;

    private void FireOnWasNormalized()
    {
        OnWasNormalized?.Invoke(this);
    }

    public LicenseUserModel(TeamUser user)
    {
        User = user;
    }

    protected override void RefreshView()
    {
        if (View == null)
            return;

        View.ResetEvents();
        View.AddOnWasSelectedAction(FireOnWasSelected);
        View.OnWasHigglighted += FireOnWasHighlighted;
        View.OnPointerExit += FireOnWasNormalized;

        View.Refresh(VisibleContent, IsHighlighted);
    }

    private string VisibleContent
    {
        get
        {
            if (string.IsNullOrEmpty(User.FullName) && string.IsNullOrEmpty(User.EMail))
                return string.Empty;

            if (string.IsNullOrEmpty(User.FullName))
                return User.EMail;

            if (string.IsNullOrEmpty(User.EMail))
                return User.FullName;

            return $"{User.FullName} - {User.EMail}";
        }
    }
}

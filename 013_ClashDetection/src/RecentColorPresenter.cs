/*
 * Holds one recent color and its selected and remove-mode flags apart from any view, so this state
 * survives when the list builder releases and recreates the element. Changes reach the view only
 * while one exists. The selection marker is hidden in remove mode, and view clicks are relayed as
 * OnClick carrying this presenter.
 */
using ui6;
using UnityEngine;

public class RecentColorPresenter : Presenter<RecentColorElement>, IDrawableCustomHeight
{
    public System.Action<RecentColorPresenter> OnClick;
    public Color32 Color { get; private set; }

    public bool IsSelected { get; private set; } = false;
    public bool IsRemoveMode { get; private set; } = false;

    /// <summary>
    /// Matches the element size set in RecentColorElement, so the layout grid and the views agree.
    /// </summary>
    public float height => GlobalObservers.Is_Tablet.Value ? 36 : 30;

    public RecentColorPresenter(RecentColorElement prefab, Color32 color) : base(prefab)
    {
        Color = color;
    }

    protected override void RefreshView()
    {
        View.SetColor(Color);
        View.SetIsSelected(!IsRemoveMode && IsSelected);
        View.SetIsRemoveMode(IsRemoveMode);
    }

    protected override void SubscribeForView()
    {
        View.OnClick += OnClickHandler;
    }

    protected override void UnsubscribeFromView()
    {
        View.OnClick -= OnClickHandler;
    }

    private void OnClickHandler()
    {
        OnClick?.Invoke(this);
    }

    public void SetIsSelected(bool value)
    {
        IsSelected = value;
        if (IsViewExist)
        {
            View.SetIsSelected(!IsRemoveMode && IsSelected);
        }
    }

    public void SetIsRemoveMode(bool value)
    {
        IsRemoveMode = value;
        if (IsViewExist)
        {
            View.SetIsRemoveMode(value);
            View.SetIsSelected(!IsRemoveMode && IsSelected);
        }
    }
}

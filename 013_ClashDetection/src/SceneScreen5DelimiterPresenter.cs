/*
 * Presenter for a delimiter in a grouped list. For each group it decides whether to draw the line,
 * using the supplied checker on the group's order, and which caption to show. It keeps its height
 * matched to that state by asking the prefab for the height. The height is recomputed before the
 * view is refreshed, so layout can use it even when no view is attached.
 */
using System;
using ui.groups_list;
using ui6;

public class SceneScreen5DelimiterPresenter : Presenter<SceneScreen5Delimiter>, IDelimeterInGroup, ICommonPresenterInGroup, IDrawableCustomHeight, IDrawable, IFilterable, IHasHeight
{
    private SceneScreen5Delimiter heightProvider;
    private Func<string, bool> shouldShowLineChecker;
    private string visibleCaption;
    private bool visibleLine;

    public string orderInGroup
    {
        get { return string.Empty; }
    }

    public float height { get; private set; }

    public SceneScreen5DelimiterPresenter(SceneScreen5Delimiter prefab, Func<string, bool> shouldShowLineChecker) : base(prefab)
    {
        this.shouldShowLineChecker = shouldShowLineChecker;
        heightProvider = prefab;
        // At construction the caption is null and the line is hidden, so the height starts at
        // zero.
        RefreshHeight();
    }

    private void RefreshHeight()
    {
        bool visibleLabel = !string.IsNullOrEmpty(visibleCaption);
        height = heightProvider.GetHeightByState(visibleLabel, visibleLine);
    }

    public void Refresh(Group group)
    {
        visibleLine = shouldShowLineChecker(group.order);
        visibleCaption = group.visibleCaption;
        RefreshHeight();
        RefreshView();
    }

    protected override void RefreshView()
    {
        if (View != null)
        {
            View.Refresh(visibleCaption, visibleLine);
        }
    }

    /// <summary>
    /// The delimiter view raises no events, so there is nothing to subscribe to.
    /// </summary>
    protected override void SubscribeForView()
    {
    }

    protected override void UnsubscribeFromView()
    {
    }
}

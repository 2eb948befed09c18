// New in the build: written from its callers (Initializer creates it; the issue tracker toolbar's "edit tags"
// goes to ScreensEnum.EDIT_ISSUES_TAGS_SCREEN) and from the project tag operations of vim.MarkerAPI
// (RequestAddTags, RequestEditTags, RequestDelTags) and the tag texts of UserText.
using System.Collections.Generic;
using amazon.lib;
using application.logic;
using aux;

/// <summary>
/// The project's issue tags screen: opens on EDIT_ISSUES_TAGS_SCREEN and closes on any other screen; creates,
/// renames and removes (or merges into another tag) the tags of the project, for all its issues.
/// </summary>
public sealed class IssueTagsEditScreenLogic
{
    private IssueTagsEditScreen view => Singleton<IssueTagsEditScreen>.Instance;
    private bool isViewExist => Singleton<IssueTagsEditScreen>.IsInstantiated();

    public IssueTagsEditScreenLogic()
    {
        FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;
        Markers2.Instance.OnTagsChanged += RefreshTags;
    }

    private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        // Message and modal boxes overlay the screen, so they neither open nor close it.
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
            return;

        if (to == ScreensEnum.EDIT_ISSUES_TAGS_SCREEN)
        {
            view.Open(this);
            RefreshTags();
        }
        else if (isViewExist)
        {
            view.Close();
        }
    }

    private void RefreshTags()
    {
        if (isViewExist && view.IsOpen)
            view.ShowTags(Markers2.Instance.GetTags());
    }

    public void Create(string tag)
    {
        if (!string.IsNullOrEmpty(tag))
            vim.Marker.api.RequestAddTags(new List<string> { tag }, HandleAnswer);
    }

    public void Rename(string oldTag, string newTag)
    {
        if (!string.IsNullOrEmpty(oldTag) && !string.IsNullOrEmpty(newTag) && oldTag != newTag)
            vim.Marker.api.RequestEditTags(oldTag, newTag, HandleAnswer);
    }

    /// <summary>
    /// After the user confirms, removes the tags from the project and from every issue; with mergeInto they
    /// are replaced by that tag instead.
    /// </summary>
    public void Remove(List<string> tags, string mergeInto)
    {
        if (tags.Count == 0)
            return;
        var message = tags.Count == 1
            ? string.Format(UserText.RemoveTagConfirm, tags[0])
            : string.Format(UserText.RemoveTagsConfirm, tags.Count);
        MessageBoxPopup.Instance.ShowWarning(message, UserText.Remove,
            () => vim.Marker.api.RequestDelTags(tags, string.IsNullOrEmpty(mergeInto) ? null : mergeInto, HandleAnswer));
    }

    public void Close()
    {
        FeaturesController.Instance.RevertState();
    }

    private void HandleAnswer(ResultInfo res)
    {
        if (!res.IsOk)
            Trace.Warning(res.UserInfo ?? res.res.ToString());
    }
}

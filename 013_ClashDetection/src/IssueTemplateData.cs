/*
 * Collects the title, pin appearance and issue field values used to create an issue: assignee,
 * priority, deadline, visibility, watchers, tags, and for stamp markers the reporter. Each Fill
 * method sets these from one source: a simple clash automation, an advanced rule combined with the
 * automation's simple create-issue action, a stamp preset with its parent, or an existing stamp
 * marker. Properties change only through these methods, and a Fill method leaves any field it does
 * not set as it was.
 */
using aux;
using ClashDetection.IssueAutomation;
using Date;
using Evvirel.Clashes;
using System.Collections.Generic;
using vim;

public class IssueTemplateData
{
    public string title { get; private set; }
    public MarkupHelper.IIssuePinUpdateData pinData { get; private set; }

    public string Assignee { get; private set; }
    public string Reporter { get; private set; }
    public RefNullable<vim.Marker.PriorityEnum> Priority { get; private set; }
    public List<string> Watchers { get; private set; }
    public List<string> Tags { get; private set; }
    public IDateData Deadline { get; private set; }
    public RefNullable<bool> IsPublic { get; private set; }

    public IssueTemplateData(string title)
    {
        this.title = title;
    }

    public void SetTitle(string title)
    {
        this.title = title;
    }

    public void SetPinData(MarkupHelper.IIssuePinUpdateData pinData)
    {
        this.pinData = pinData;
    }

    /// <summary>
    /// Returns null for a null or empty abbreviation or one that Stamps does not resolve; a known
    /// stamp without a colour falls back to Red.
    /// </summary>
    static markup.ColorTypeEnum? TryGetStampColor(string stampAbr)
    {
        StampType stamp = string.IsNullOrEmpty(stampAbr) ? null : LSingleton<Stamps>.Instance.GetStampByABR(stampAbr);
        if (stamp != null)
        {
            return StampsHelper.GetColor(stamp.vimStampData, stamp.vimCategoryData)
                    .ValueOrDefault(markup.ColorTypeEnum.Red);
        }
        return null;
    }

    public void FillClashIssueDataFromSimpleAutomation(SClashesTestIssueAutomation automation)
    {
        // Pin data changes only if the automation has a Stamp field naming a known stamp.
        SetStampPinDataFromSimpleClashAutomation(automation);

        Assignee = IssueAutomationHelper.GetSimpleAutomationAssigneeEmail(automation);
        Priority =  IssueAutomationHelper.GetSimpleAutomationPriority(automation);
        Deadline = IssueAutomationHelper.GetSimpleAutomationDeadline(automation);
        // Automation-created issues are always public; Reporter is not set on this path.
        IsPublic = new RefNullable<bool>(true);
        Watchers = IssueAutomationHelper.GetSimpleAutomationWatchersEmailsMerged(automation);
        Tags = IssueAutomationHelper.GetSimpleAutomationTagsMerged(automation);
    }

    public void FillClashIssueFromAdvancedAutomationRule(SClashesTestIssueAutomation automation, SAdvancedAutomationActionCreateIssue rule)
    {
        // Each value below is resolved by IssueAutomationHelper from the rule together with the
        // automation's simple create-issue action.
        SAdvancedAutomationActionCreateIssue simpleAction = IssueAutomationHelper.GetCreateIssueActionBySimpleAutomation(automation);
        string stampAbbr = IssueAutomationHelper.GetStampAbbr(rule, simpleAction);
        TryApplyStampByAbr(stampAbbr);

        Assignee = IssueAutomationHelper.GetAssigneeEmail(rule, simpleAction);
        Priority = IssueAutomationHelper.GetPriority(rule, simpleAction);
        Deadline = IssueAutomationHelper.GetDeadline(rule, simpleAction);
        IsPublic = new RefNullable<bool>(true);
        Watchers = IssueAutomationHelper.GetWatchersEmailsMerged(rule, simpleAction);
        Tags = IssueAutomationHelper.GetTagsMerged(rule, simpleAction);
    }

    public void FillStampIssueData(vim.MarkerPreset mainData, vim.MarkerPreset parentData, float? stampSize)
    {
        // A null stampSize falls back to the stamp size in the current settings.
        float size = stampSize ?? SettingsService.Instance.CurrentSettings.StampSize;
        
        markup.ColorTypeEnum color = StampsHelper.GetColor(mainData, parentData).ValueOrDefault(markup.ColorTypeEnum.Red);
        SetPinData(new MarkupHelper.StampIssueApplyData(size, color, mainData.StampAbbr, true));



        // Each value is resolved from the preset and its parent by StampsHelper; list fields use
        // the merge variant, the others a single-value variant.
        Assignee = StampsHelper.GetTotalClassSingleValue(vim.Marker.Field.Assigned, p => p.Assigned, mainData, parentData);
        Priority = StampsHelper.GetTotalStructSingleValue(vim.Marker.Field.Priority, p => p.Priority, mainData, parentData);
        // A preset without a deadline offset gives no deadline; otherwise the offset becomes date
        // data.
        Deadline = StampsHelper.GetTotalClassSingleValue(vim.Marker.Field.Deadline, p => p.DeadlineOffset == null ? null : DateDataHelper.GetDateData(p.DeadlineOffset), mainData, parentData);
        // IsPublic is true only when the resolved visibility is All.
        IsPublic = StampsHelper.GetTotalStructSingleValue(vim.Marker.Field.Visibility, p => p.Visibility == vim.Marker.VisibilityEnum.All, mainData, parentData);
        Watchers = StampsHelper.GetTotalListMergeValue(vim.Marker.Field.Watchers, p => p.Watchers, mainData, parentData);
        Tags = StampsHelper.GetTotalListMergeValue(vim.Marker.Field.Tags, p => p.Tags, mainData, parentData);
    }

    public void FillFromStampIssue(vim.Marker stampMarker)
    {
        Assignee = stampMarker.Assigned;
        // This is the only method that sets Reporter.
        Reporter = stampMarker.Reporter;
        Priority = new RefNullable<vim.Marker.PriorityEnum>(stampMarker.Priority);
        Tags = new List<string>(MarkersHelper.notNullTags(stampMarker));
        Watchers = new List<string>(MarkersHelper.notNullWatchers(stampMarker));
        // A none deadline becomes null; tags and watchers above are copied into new lists.
        Deadline = MarkersHelper.IsDeadlineNone(stampMarker.Deadline) ? null : new AbsoluteDateData(stampMarker.Deadline);
        IsPublic = new RefNullable<bool>(stampMarker.Visibility == vim.Marker.VisibilityEnum.All);
    }

    void SetStampPinDataFromSimpleClashAutomation(SClashesTestIssueAutomation automation)
    {
        if (automation.IsExist(SClashesTestIssueAutomation.Field.Stamp))
        {
            string stampAbr = automation.Stamp;
            TryApplyStampByAbr(stampAbr);
        }
    }

    void TryApplyStampByAbr(string stampAbr)
    {
        // Pin data is replaced only for a known stamp; an empty or unknown abbreviation keeps the
        // current pinData.
        if (!string.IsNullOrEmpty(stampAbr))
        {
            markup.ColorTypeEnum? optStampColor = TryGetStampColor(stampAbr);
            if (optStampColor != null)
            {
                float size = SettingsService.Instance.CurrentSettings.StampSize;
                SetPinData(new MarkupHelper.StampIssueApplyData(size, optStampColor.Value, stampAbr, true));
            }
        }
    }
}

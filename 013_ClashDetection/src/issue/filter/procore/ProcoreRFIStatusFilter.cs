/*
 * List filter over RFI statuses, available only while RFI integration is active. Its header
 * caption key comes from IssueFiltersHelper for this rule type. Besides the base subscriptions, it
 * relocalizes element captions when the language changes and reloads its data when RFI integration
 * data changes.
 */
using vim;

namespace issue.filter.procore
{
    public class ProcoreRFIStatusFilter : BaseListFilter<LocalizableStringElement, LocalizableData, LocalizableStringElementView>
    {
        public override bool IsAvailable => ProcoreHelper.IsRFIIntegrationActive;

        public ProcoreRFIStatusFilter()
            : base(IssueFilterRuleType.ByProcoreRFIStatus, IssueFilterSet.OR_NOT)
        {
        }

        public override string GetHeaderCaptionLocaleKey()
        {
            // Uses the same rule type as the constructor, so the caption follows the filter's own
            // type.
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByProcoreRFIStatus);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FilterProcoreRfiStatusUsage);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnLanguageChanged += RefreshElementsLocale;
            eventDispatcher.OnProcoreChanged += RefreshFromData;
        }

        private void RefreshElementsLocale()
        {
            // Each element relocalizes its own caption; the list itself is not rebuilt.
            foreach (var element in elements)
                element.RefreshLocale();
        }
    }
}

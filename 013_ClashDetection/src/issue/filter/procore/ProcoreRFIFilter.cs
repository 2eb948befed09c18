/*
 * List filter over RFI types, available only while RFI integration is active. On top of the base
 * subscriptions, it refreshes element captions when the language changes and reloads its data when
 * RFI integration data changes.
 */
using vim;

namespace issue.filter.procore
{
    public class ProcoreRFIFilter : BaseListFilter<LocalizableStringElement, LocalizableData, LocalizableStringElementView>
    {
        public override bool IsAvailable => ProcoreHelper.IsRFIIntegrationActive;

        public ProcoreRFIFilter()
            : base(IssueFilterRuleType.ByProcoreRFIType, IssueFilterSet.OR_NOT)
        {
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FilterProcoreRfiTypeUsage);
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

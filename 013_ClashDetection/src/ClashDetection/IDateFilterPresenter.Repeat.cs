/*
 * Defines the date-filter presenter contract: refresh with a rule, with the UI update defaulting
 * to true.
 */
namespace ClashDetection
{
    using Date.Filter;

    public interface IDateFilterPresenter : IFilterPresenter
    {
        void RefreshSelection(IDateFilterRule dateFilterRule, bool updateSelectionUI = true);
    }
}

/*
 * Implements the "within last N days" day-count rule view, converting between the rule and its day
 * value.
 */
namespace ClashDetection
{
    using Date.Filter;

    public class WithinLastNDaysRuleView : BaseDaysInputRuleView
    {
        public void Refresh(WithinLastNDaysRule rule)
        {
            // A null rule passes a null day count.
            Refresh((ushort?)rule?.DaysOffset);
        }

        public override IDateFilterRule TryGetRule()
        {
            if (value != null)
                return new WithinLastNDaysRule((ushort)value);

            return null;
        }
    }
}

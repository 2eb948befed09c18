/*
 * Defines a range between two dates given in either order. FromDate and ToDate compare the current
 * Values on each read and return the earlier and the later one. Because of this, IsSame treats (A,
 * B) and (B, A) as the same rule.
 */
using Date.Filter.Serialization;

namespace Date.Filter
{
    public class BetweenCustomRule : IDateFilterRule
    {
        /// <summary>
        /// Relative dates recompute Value on every access, so the order is decided at each read,
        /// not at construction.
        /// </summary>
        public IDateData FromDate => Date1.Value > Date2.Value ? Date2 : Date1;
        public IDateData ToDate => Date1.Value > Date2.Value ? Date1 : Date2;

        public IDateData Date1 { get; private set; }
        public IDateData Date2 { get; private set; }

        public BetweenCustomRule(IDateData date1, IDateData date2)
        {
            Date1 = date1;
            Date2 = date2;
        }

        public bool IsSame(IDateFilterRule other)
        {
            var customBtw = other as BetweenCustomRule;
            if (customBtw == null)
            {
                return false;
            }

            // This compares the ordered bounds through each date's IsSame, so relative dates match
            // by their offsets.
            return FromDate.IsSame(customBtw.FromDate) && ToDate.IsSame(customBtw.ToDate);
        }

        public void WriteInto(IRuleWriter writer)
        {
            writer.Write(this);
        }

        public void ShowIn(IDateFilterRuleView view)
        {
            view.Show(this);
        }
    }
}

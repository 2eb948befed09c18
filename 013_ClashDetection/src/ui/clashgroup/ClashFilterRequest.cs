// New in the build: written from its callers (the clash group list connects it to its search field).
namespace ui.clashgroup
{
    /// <summary>
    /// Wildcard search over the clash rows' captions; an empty request matches every row.
    /// </summary>
    public class ClashFilterRequest : SearchRequest<ClashModel>
    {
        public ClashFilterRequest(SimpleFilterViewImpl filter, int orderBy = 0) : base(filter, orderBy)
        {
        }

        public override bool MatchFilter(ClashModel item)
        {
            if (StringRequest == string.Empty)
            {
                return true;
            }

            return wildcardRegex.IsMatch(item.caption ?? string.Empty);
        }
    }
}

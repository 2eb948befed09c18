using UnityEngine;
#if VIM_CLIENT
namespace ui6
#else
namespace ui6
#endif
{
    /// <summary>
    /// Search request that would match items with same string.
    /// </summary>
    internal class StringFilterRequest5<T> : SearchRequest5<T> where T : IFilterableByString
    {
        public StringFilterRequest5(SimpleFilterViewImpl5 view, int orderId = 0) : base(view, orderId, useWildcard: true)
        {  }


        public override bool MatchFilter(T item)
        {

            if (StringRequest == string.Empty)
            {
                return true;
            }
            else if (wildcardRegex.IsMatch(item.filterString))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}

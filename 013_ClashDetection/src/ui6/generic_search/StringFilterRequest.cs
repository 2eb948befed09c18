/*
 * Search request that tests each item's filterString against the request's wildcard pattern.
 */
namespace ui6.generic_search
{
    //-------------------------------------------
    //  Specific requests
    //-------------------------------------------
	
	internal class StringFilterRequest<T> : SearchRequest<T> where T: IFilterableByString {		
		public StringFilterRequest( SimpleFilterViewImpl view, int orderId=0 ) : base( view, orderId ) {}


		public override bool   MatchFilter(T item) {
			// An empty request matches every item and skips the pattern.
			if (StringRequestLower == string.Empty) {
				return true;
			}

            if(wildcardRegex.IsMatch( item.filterString )) {
                return true;
            }

			return false;
		}	
	}
}

/*
 * Text search over clashes: when active, a clash matches if its caption contains the search
 * string, compared case-sensitively.
 */
using issue.filter;
using ui.clashgroup;
using UnityEngine;
using aux;

namespace issue
{
	class ClashFilterRequest : SearchRequest<ClashModel> {
		public override bool MatchFilter(ClashModel item)
		{
			if (!IsActive)
				return true;

			return item.caption.ToString().Contains(StringRequest);
		}

		public ClashFilterRequest(SimpleFilterViewImpl view, int orderId = 0)
			: base(view, orderId) {
		}
	}
}

/*
 * Holds one favorites operation: a request id, an operation code, and input and output lists of
 * favorites and order items. Serialize writes only these six values; projectReference and
 * projectUUID are never written.
 */
using System.Collections.Generic;

namespace vim
{
	public partial class FavoriteAttribOperation
	{
		public enum Code
		{
			GetAll = 0,
			Add = 1,
			Edit = 2,
			Visibility = 3,
			Delete = 4,
			Reorder = 5,
			// Remote codes the notifier (031) forwards
			REQUEST = 10,
			REPLACE_DATA = 11,
			MERGE_DATA = 12,
			ACCEPTED = 13,
			ERROR = 14,
		}

		public ralveto.ProjectReference projectReference; //Not serialized
		public string projectUUID;//Not serialized

		public long db_request_id { get; set; }

		/// <summary>
		/// Wire field 2; every reader resets it to GetAll first, so a message without this field
		/// reads as GetAll.
		/// </summary>
		public Code code { get; set; }

		public List<FavoriteAttrib> in_favorites { get; set; }

		public List<FavoriteAttribOrder.Item> in_orders { get; set; }

		public List<FavoriteAttrib> out_favorites { get; set; }

		public List<FavoriteAttribOrder.Item> out_orders { get; set; }

	}
}

/*
 * Holds the serialized FavoriteAttribOrder; GetOrder and ConvertLocalToCloud read the row with id
 * 1.
 */
using SQLite;
namespace vim {
	public partial class MarkerAPI {
		public partial class Cache {
			[Table("FavoriteOrder")]
			public class dbFavoriteOrder {
				[PrimaryKey]
				public long id { get; set; }        // Internal RowID

				public byte[] order { get; set; }

				public dbFavoriteOrder() {
	}	}	}	}	}

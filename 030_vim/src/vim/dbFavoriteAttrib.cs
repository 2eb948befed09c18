/*
 * One favorite per row, stored as the blob from FavoriteAttrib.SerializeToBytes and looked up by
 * its indexed guid.
 */
using SQLite;

namespace vim {
	public partial class MarkerAPI {
		public partial class Cache {
			[Table("FavoriteAttrib")]
			public class dbFavoriteAttrib {
				[PrimaryKey, AutoIncrement]
				public long id { get; set; }		// Internal RowID

				[Indexed]
				public string guid { get; set; }	// Unique

				public byte[] favorite { get; set; }
				public dbFavoriteAttrib() {
	}	}	}	}	}

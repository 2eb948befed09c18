/*
 * Log row inheriting id, guid and favorite; request_id groups rows into batches, and op holds a
 * FavoriteAttribOperation.Code.
 */
using SQLite;

namespace vim {
	public partial class MarkerAPI {
		public partial class Cache {
			[Table("FavoriteAttribLog")]
			public class dbFavoriteAttribLog : dbFavoriteAttrib {
				[Indexed]
				public long request_id { get; set; }

				public int op { get; set; }

				public byte[] order { get; set; }		// only Reorder Command

				public dbFavoriteAttribLog() {
	}	}	}	}	}

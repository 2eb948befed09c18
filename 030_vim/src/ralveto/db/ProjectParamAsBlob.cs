using SQLite;
using ralveto.db;
using ralveto;

namespace ralveto.db
{
    /// <summary>
    /// Table ProjectParam. Store key-value pairs, id-blob
    /// </summary>
    [SQLite.Table("ProjectParam")]
    public class ProjectParamAsBlob
    {
        /// <summary>
        /// The enum value is the key, so each parameter type holds at most one row and a second
        /// insert with the same id conflicts.
        /// </summary>
        [SQLite.PrimaryKey]
        public ProjectParamType id { get; set; }

        public byte[] value { get; set; }        
    }
}

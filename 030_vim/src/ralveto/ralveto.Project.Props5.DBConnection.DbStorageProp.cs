/*
 * Maps rows of the SQLite table StorageProp, pairing a numeric id with a string value.
 */
namespace ralveto {
    public partial class Project {
        public partial class Props5 {
            public partial class DBConnection {
                [SQLite.Table("StorageProp")]
                public class DbStorageProp {
                    /// <summary>
                    /// Not auto-incremented, so the caller supplies id on insert.
                    /// </summary>
                    [SQLite.PrimaryKey]
                    public long id {
                        get;
                        set;
                    }

                    public string prop {
                        get;
                        set;
                    }
                }
            }
        }
    }
}

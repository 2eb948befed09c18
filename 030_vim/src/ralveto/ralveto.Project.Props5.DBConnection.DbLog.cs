/*
 * Describes the row shape of the SQLite table Log as mapped by sqlite-net attributes: each row
 * holds an operation code, an attribute id, a byte array of evvirel ids, and value columns for
 * long, double, string and blob data.
 */
namespace ralveto {
    public partial class Project {
        public partial class Props5 {
            public partial class DBConnection {
                [SQLite.Table("Log")]
                public class DbLog {
                    /// <summary>
                    /// The database assigns id on insert through AUTOINCREMENT, so ids are not
                    /// reused after rows are deleted.
                    /// </summary>
                    [SQLite.PrimaryKey]
                    [SQLite.AutoIncrement]
                    public long id {
                        get;
                        set;
                    }

                    /// <summary>
                    /// Holds an Op value as its int, 0 for InsertOrUpdate and 1 for Delete.
                    /// </summary>
                    public int op {
                        get;
                        set;
                    }

                    public long attrib_id {
                        get;
                        set;
                    }

                    public byte[] evvirel_ids {
                        get;
                        set;
                    }

                    public long value_long {
                        get;
                        set;
                    }

                    public double value_double {
                        get;
                        set;
                    }

                    public string value_string {
                        get;
                        set;
                    }

                    public byte[] value_blob {
                        get;
                        set;
                    }

                    /// <summary>
                    /// Explicit values keep stored op codes fixed even if members are reordered.
                    /// </summary>
                    public enum Op : int {
                        InsertOrUpdate = 0,
                        Delete = 1,
                    }
                }
            }
        }
    }
}

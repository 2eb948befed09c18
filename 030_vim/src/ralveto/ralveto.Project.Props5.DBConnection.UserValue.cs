namespace ralveto {
    public partial class Project {
        public partial class Props5 {
            public partial class DBConnection {
                /// <summary>
                /// Table created WITHOUT ROWID, keyed directly by evvirel_id.
                /// </summary>
                [SQLite.NoRowId]
                public class UserValue {
                    /// <summary>
                    /// One value per evvirel_id; a second insert with the same id fails the key
                    /// constraint.
                    /// </summary>
                    [SQLite.PrimaryKey]
                    [SQLite.Unique]
                    public long evvirel_id {
                        get;
                        set;
                    }

                    public long value_id {
                        get;
                        set;
                    }
                }
            }
        }
    }
}

/*
 * Wraps an attribute reader that is obtained from the DBConnection at construction, and reads one
 * entity's value through it inside a database transaction. GetValue returns null when no reader
 * was obtained, and also when the transaction call throws, because the exception is swallowed and
 * value keeps its null start.
 */
namespace ralveto {
    public partial class Project {
        public partial class Props5 {
            public partial class DBConnection {
                public partial class CachedAttrib {
                    public Project.Props5.Value GetValue(int entity_id) {
                        if (quickAttrib == null) return null;
                        Project.Props5.Value value = null;
                        try {
                            dbc.try_transaction(connection => {
                                value = quickAttrib.GetValue(entity_id);
                                return amazon.lib.ResultInfo.Ok;
                            }, false);
                        } catch {
                        }
                        return value;
                    }

                    /// <summary>
                    /// The reader is fetched once here and reused by every GetValue call; dbc is
                    /// kept for the transactions those calls open.
                    /// </summary>
                    internal CachedAttrib(Project.Props5.DBConnection dbc, ralveto.db.Attrib attrib, ralveto.db.AttribBase.FlagsEnum flags = default(ralveto.db.AttribBase.FlagsEnum)) {
                        this.dbc = dbc;
                        quickAttrib = dbc.getQuickAttrib(attrib, true, flags);
                    }
                }
            }
        }
    }
}

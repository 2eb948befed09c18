/*
 * Gives two storage property ids fixed int values, CommitUUID as 1 and UpdateUUID as 2.
 */
namespace ralveto {
    public partial class Project {
        public partial class Props5 {
            public partial class DBConnection {
                public enum StoragePropId : int {
                    CommitUUID = 1,
                    UpdateUUID = 2,
                }
            }
        }
    }
}

/*
 * Two SQLite row types, each keyed by a unique int primary key: Hierarhy holds a parent and a
 * right value for each id, and EntityObject gives an entity's starting object index and its object
 * count.
 */
using SQLite;
using vim;

namespace ralveto.db {

    [NoRowId]
    public class Hierarhy {
        [PrimaryKey]
        [Unique]
        public int id { get; set; }
        public int parent { get; set; }
        public int right { get; set; }

        public override string ToString() {
            return string.Format("{0} {1} {2}", id, parent, right);
        }
    }

    [NoRowId]
    public class EntityObject {
        [PrimaryKey]
        [Unique]
        public int entity_id { get; set; }
        public int object_idx { get; set; }
        public int object_count { get; set; }
    }
}

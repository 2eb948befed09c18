using SQLite;

namespace ralveto.db
{
    /// <summary>
    /// Хранит значения параметров из Забоя, например относительные пути и использованные логины
    /// С ключом id и значением key.
    /// </summary>
    public class WorkingFolderProp
    {
        /// <summary>
        /// Integer key, so each property slot holds at most one value blob.
        /// </summary>
        [SQLite.PrimaryKey]
        public int key { get; set; }
        public byte[] value { get; set; }
    }

    public class FullCacheLinkPreset {

        /// <summary>
        /// One preset per project, since the project uuid is the key.
        /// </summary>
        [SQLite.PrimaryKey]
        public string project_uuid { get; set; }
        public string preset_guid { get; set; }

    }

}

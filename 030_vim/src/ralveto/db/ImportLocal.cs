using SQLite;

namespace ralveto.db
{
    /// <summary>
    /// Таблица импорта для Rhinoceros, Нависворкса, 3DsMax (records *.3ds *.igs *.max *.iges *.nwc *.3dm  *.STL *.JT *.nw)
    /// Объекты должны быть привязаны к документу проекта (свойство document_id).
    /// Записи в этой таблице должны отображаться в содержимом документа - группы "Импорт"
    /// </summary>
    public class ImportLocal
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }

        /// <summary>
        /// Refers to Document.id, as the summary above requires.
        /// </summary>
        public int document_id { get; set; }

        public byte[] location { get; set; }
    }

    public class ImportLocalSave
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }

        /// <summary>
        /// Keyed by the document uuid instead of the integer id used by ImportLocal.
        /// </summary>
        public string document_uuid { get; set; }

        public byte[] location { get; set; }
    }
}

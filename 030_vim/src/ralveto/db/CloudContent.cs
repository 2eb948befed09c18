using SQLite;

namespace ralveto.db
{
    /// <summary>
    /// Таблица облака, куда кладутся все локальные бинарные записи
    /// В дальнейшем - контентные данные для отправки в облако, после этого комита отправляются в таблицу content
    /// </summary>
    public class CloudContent
    {
        /// <summary>
        /// The hash is the key, so two blobs with the same hash share one row and the second insert
        /// conflicts.
        /// </summary>
        [SQLite.PrimaryKey]
        public long hash { get; set; }
        public byte[] location { get; set; }
    }
}

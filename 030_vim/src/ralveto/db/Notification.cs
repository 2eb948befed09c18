using System;
using SQLite;

namespace ralveto.db
{
    /// <summary>
    /// Запись в БД есновных свойств уведомления. В будущем при решении вопросов уведомления используемых по прямому назначению будет расширяться.
    /// </summary>
    public class Notification
    {
        /// <summary>
        /// Stored in the int type column below, so new members need fixed explicit values.
        /// </summary>
        public enum TypeEnum
        {
            MarkerError = 0
        }

        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public long id { get; set; }
        public string uuid { get; set; }
        /// <summary>
        /// Holds a TypeEnum value as int; keep it in sync with TypeEnum.
        /// </summary>
        public int type { get; set; }
        public System.DateTime created { get; set; }
        public bool readed { get; set; }
        public byte[] body { get; set; }
    }  
}

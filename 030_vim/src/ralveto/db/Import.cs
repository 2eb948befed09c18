using System;
using SQLite;
using ICSharpCode.SharpZipLib.Zip;
using amazon;
using ralveto;


namespace ralveto.db
{
    /// <summary>
    /// Для таблицы, записи которой добавляются только в процессе выполнения импорта. 
    /// </summary>
    public class Import
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }

        public ImportRecordType type { get; set; }

        /// <summary>
        /// Время создания записи в таблице.
        /// </summary>
        public DateTime date { get; set; }

        /// <summary>
        /// Logic name
        /// </summary>
        public string bucketName { get; set; }

        /// <summary>
        /// LiveImage name
        /// </summary>
        public string folderName { get; set; }

        /// <summary>
        /// file name in folder
        /// </summary>
        public string cad_uuid { get; set; }

        public string cad_file_path { get; set; }

        public string project_title { get; set; }

        /// <summary>
        /// Probably holds a Result code as int, judging by the name; result_info carries the
        /// message.
        /// </summary>
        public int result { get; set; }

        public string result_info { get; set; }

        public string user_info { get; set; }

        public long update_time { get; set; }

        public long export_time { get; set; }

        public long convert_time { get; set; }

        /// <summary>
        /// Выгрузка в облако. в миллисекундах
        /// </summary>
        public long commit_time { get; set; }

        public string model_name { get; set; }
    }
}

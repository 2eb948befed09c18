/*
 * Describes one project revision as an SQLite table row: an auto-incremented id, a uuid, the
 * branch it belongs to, its number, author, creation time and notes.
 */
using System;
using SQLite;

namespace ralveto.db
{
    public class ProjectRev
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }

        /// <summary>
        /// Indexed so rows can be found by uuid; the index alone does not make values unique.
        /// </summary>
        [Indexed]
        public string uuid { get; set; }

        public ProjectBranchType branch_type { get; set; }

        public string branch_folder { get; set; }

        public int number { get; set; }

        public string author { get;  set; }

        public System.DateTime created { get; set; }

        public string notes { get;  set; }

        /// <summary>
        /// Получается форматированием releaseData. 
        /// </summary>
        public string description { get; set; }

        /// <summary>
        /// Unity version, to covert coordinates
        /// </summary>
        public string project_version { get; set; }

        public string home_viewpoint_uuid { get; set; }
    }
}

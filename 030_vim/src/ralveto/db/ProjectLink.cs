using System;
using SQLite;

namespace ralveto.db
{
    /// <summary>
    /// Таблица текущих загруженных проектов. 
    /// Таблица учитывает только cad-id загруженного проекта (0, 1, 2), не привязана к версии (данные : revision, project_version в таблице switchback_link)
    /// </summary>
    public class ProjectLink
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }

        /// <summary>
        /// Logic name
        /// </summary>
        public string bucketName { get; set; }

        /// <summary>
        /// Logic name
        /// </summary>
        public string folderName { get; set; }

        /// <summary>
        /// Идентификатор cad, уникальное имя проекта - руководствуясь прежней логикой в АПИ и дл
        /// </summary>
        public string cad_id { get; set; }

        public string cad_file_path { get; set; }

        // Используется только для SB привязки.
        // Положение в ядре и пространстве объекта перенесено в свойства VimObject.
        [Obsolete("Positioning now stored in scene transform. For switchback use SwitchbackLink. Both are in project DB")]
        public int positioning { get; set; }

        /// <summary>
        /// Приводит полях к нижнему регистру
        /// </summary>
        public void Normalise() {
            // Only folderName is lowered. bucketName and cad_id keep their case, and null or empty
            // values are left as they are.
            if (!string.IsNullOrEmpty(folderName)) folderName = folderName.ToLowerInvariant();
        }

        /// <summary>
        /// GetHashCode is not overridden, so hash-based collections will not treat equal links as
        /// the same key.
        /// </summary>
        public override bool Equals(object obj) {
            var other = obj as ProjectLink;
            // Positioning is ignored, so links that differ only in positioning compare equal.
            return other != null && EqualsExceptPositioning(other);
        }

        public bool EqualsExceptPositioning(ProjectLink other) {
            // The names and cad_id are compared case-sensitively while the path is not. Call
            // Normalise first to make folderName match regardless of case.
            return other != null
                && string.Equals(bucketName, other.bucketName)
                && string.Equals(folderName, other.folderName)
                && string.Equals(cad_id, other.cad_id)
                && string.Equals(cad_file_path, other.cad_file_path, System.StringComparison.InvariantCultureIgnoreCase);
        }
    }
}

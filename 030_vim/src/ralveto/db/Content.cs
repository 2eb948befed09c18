using SQLite;

namespace ralveto.db
{
    public class Location
    {
        /// <summary>
        /// Auto-assigned key that ContentLocation.loc_id points at, so several content rows can
        /// share one stored location blob.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }

        public byte[] location { get; set; }
    }

    /// <summary>
    /// Base for the content tables, so each of them gets a loc_id column pointing at a Location
    /// row.
    /// </summary>
    public class ContentLocation
    {
        public int loc_id { get; set; }
    }

    public class ContentUUID
    {
        /// <summary>
        /// Not auto-incremented, so the caller supplies the id, presumably the matching Content id.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }
        public string uuid { get; set; }
    }

    /// <summary>
    /// Таблица ассоциированного контента, сюда перекочевывают все records из file_location  
    /// content - файлы, ассоциированные с проектом, без разделения по типам
    /// </summary>
    public class Content : ContentLocation
    {              
        /// <summary>
        /// Declared here rather than in the base, so every derived table gets its own key alongside
        /// the inherited loc_id.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }        
        /// <summary>
        /// binary | uri
        /// </summary>
        public ContentType content_type { get; set; }

        /// <summary>
        /// Indexed because content is fetched by revision.
        /// </summary>
        [SQLite.Indexed]
        public int project_revision_id { get; set; }
    }

    /// <summary>
    /// Таблица документов, сюда перекочевывают все records из document_location 
    /// documents - документы, ассоциированные с документовыми объектами 
    /// </summary>
    public class Document
    {
        /// <summary>
        /// Константа для данного документа, generated once to create document_object, не изменяется для документового объекта.
        /// В проекте создается только один документовый объект для каждого документа
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get;  set; }

        /// <summary>
        /// Indexed but not unique; the one-object-per-document rule above is not enforced by the
        /// table.
        /// </summary>
        [SQLite.Indexed]
        public string uuid { get; set; }
        
        [Indexed]
        public string external_uuid { get; set; }
        /// <summary>
        /// Тип документа, например: File, Clash, Schedule и тд
        /// </summary>
        public DocumentType type { get; set; }

        /// <summary>
        /// Points at ProjectRev.id for the revision the document first appeared in.
        /// </summary>
        [SQLite.Indexed]
        public int created_project_revision_id { get; set; }
    }

    public class DocumentContentUUID
    {
        /// <summary>
        /// Caller-assigned key, not auto-incremented.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }
        public string uuid { get; set; }
    }

    /// <summary>
    /// Таблица ассоциированного контента, сюда перекочевывают все records из file_location  
    /// content - файлы, ассоциированные с проектом, без разделения по типам
    /// </summary>
    public class DocumentContent : ContentLocation
    {
        /// <summary>
        /// Id заголовка содержимого. Нужен, для получения данных из отдельной таблицы.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }

        /// <summary>
        /// Not indexed, so lookups by document scan the whole table.
        /// </summary>
        public int document_id { get; set; }
        /// <summary>
        /// binary | uri
        /// </summary>
        public DocumentContentType type { get; set; }
        /// <summary>
        /// главный или изображения и тд
        /// </summary>
        public DocumentContentSubType sub_type { get; set; }

        /// <summary>
        /// Indexed like Content.project_revision_id so a revision's document content can be fetched
        /// directly.
        /// </summary>
        [SQLite.Indexed]
        public int project_revision_id { get; set; }

    }

    /// <summary>
    /// Таблица документов, сюда перекочевывают все records из document_location 
    /// documents - документы, ассоциированные с проектом 
    /// </summary>
    public class DocumentPart 
    {
        /// <summary>
        /// Константа для данного документа, generated once to create document_object, не изменяется для документового объекта.
        /// В проекте создается только один документовый объект для каждого документа
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get;  set; }

        [SQLite.Indexed]
        public string uuid { get; set; }

        [SQLite.Indexed]
        public string external_uuid { get; set; }

        /// <summary>
        /// Refers to Document.id; there is no index or foreign-key constraint on it.
        /// </summary>
        public int document_id { get; set; }
        /// <summary>
        /// Тип документа, например: File, Clash, Schedule и тд
        /// </summary>
        public DocumentPartType type { get; set; }

        /// <summary>
        /// Indexed so parts can be selected by the revision they first appeared in.
        /// </summary>
        [SQLite.Indexed]
        public int created_project_revision_id { get; set; }
    }

    public class DocumentPartContentUUID
    {
        /// <summary>
        /// Caller-assigned key, not auto-incremented.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }
        public string uuid { get; set; }
    }

    /// <summary>
    /// Таблица ассоциированного контента, сюда перекочевывают все records из file_location  
    /// content - файлы, ассоциированные с проектом, без разделения по типам
    /// </summary>
    public class DocumentPartContent : ContentLocation
    {
        /// <summary>
        /// Id заголовка содержимого. Нужен, для получения данных из отдельной таблицы.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }

        /// <summary>
        /// Refers to DocumentPart.id; not indexed, unlike project_revision_id.
        /// </summary>
        public int document_part_id { get; set; }
        /// <summary>
        /// binary | uri
        /// </summary>
        public DocumentContentType type { get; set; }
        /// <summary>
        /// главный или изображения и тд
        /// </summary>
        public DocumentContentSubType sub_type { get; set; }

        [SQLite.Indexed]
        public int project_revision_id { get; set; }

    }
}

/*
 * A flat SQLite row whose properties mirror columns of the document object, document, document
 * part and document content tables, as its grouping comments mark, so a single row can carry one
 * combined record. It has no key attributes of its own and inherits loc_id from ContentLocation.
 */
using System;
using SQLite;

namespace ralveto.db
{
    public class Responce : ContentLocation
    {
        // document object table
        public int number { get; set; }
        public int project_revision_id { get; set; }       
        public string branch_folder { get; set; }
        public string author { get; set; }
        public DateTime created { get; set; }

        // document table
        public int id { get; set; }
        public string uuid { get; set; }
        public string external_uuid { get; set; }
        public int created_project_revision_id { get; set; }
        public DocumentType document_type { get; set; }

        // document_part table
        public int part_id { get; set; }
        public string part_uuid { get; set; }
        public string part_external_uuid { get; set; }
        public DocumentPartType document_part_type { get; set; }
        public int doc_created_project_revision_id { get; set; }

        // document_content table
        public int content_id { get; set; } 
        /// <summary>
        /// Raw location bytes, stored as the location columns of the content tables are.
        /// </summary>
        public byte[] location { get; set; }
        public DocumentContentSubType sub_type { get; set; }
        public DocumentContentType content_type { get; set; }

        public bool isPart { get; set; }
    }
}

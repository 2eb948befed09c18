/*
 * Each row type comes in a pair. The …JsonTo class is built from a local row together with the
 * uuids and location that the caller has already resolved. The …Json subclass is what comes back:
 * it adds revision_uuid, and its get() rebuilds only the row's typed fields while handing back the
 * content uuid and the raw location through out parameters. Enum values travel as plain ints in
 * both directions.
 */
using System;
using ralveto.db;

namespace amazon.lib {
    // The v5 project rows as they travel to the server (…JsonTo, posted by projectAdd*) and back
    // (…Json, paged by projectGet*). Rows are tied together by uuids, never by local ids: the
    // receiving side looks the uuids up and sets its own ids. A content location (the blob's
    // place in storage) travels as base64.

    public class ProjectRevJson {
        public string uuid;
        public int number;
        public string author;
        public string created;
        public string notes;
        public string description;
        public string project_version;
        public string home_viewpoint_uuid;

        public ProjectRev get() {
            DateTime date;
            // If created is missing or not a valid date, TryParse fails and the default DateTime
            // is kept, so a bad date does not throw.
            DateTime.TryParse(created, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out date);
            return new ProjectRev {
                uuid = uuid,
                number = number,
                author = author,
                created = date,
                notes = notes,
                description = description,
                project_version = project_version,
                home_viewpoint_uuid = home_viewpoint_uuid,
            };
        }
    }

    /// <summary>
    /// Converts between byte locations and their base64 text: null stays null, and an empty string
    /// is also read back as null. For example, the bytes 1, 2, 3 travel as "AQID".
    /// </summary>
    static class LocationJson {
        public static string To(byte[] location) {
            return location == null ? null : Convert.ToBase64String(location);
        }

        public static byte[] From(string location) {
            // Text that is not valid base64 makes Convert.FromBase64String throw.
            return string.IsNullOrEmpty(location) ? null : Convert.FromBase64String(location);
        }
    }

    public class ContentJsonTo {
        public string uuid;
        public int content_type;
        public string location;

        /// <summary>
        /// The empty constructor creates an object without a row, as is needed when its fields are
        /// filled in from JSON.
        /// </summary>
        public ContentJsonTo() { }

        /// <summary>
        /// The uuid and the location are passed in beside the row, so this takes neither of them
        /// from the row itself.
        /// </summary>
        public ContentJsonTo(Content row, string uuid, byte[] location) {
            this.uuid = uuid;
            content_type = (int)row.content_type;
            this.location = LocationJson.To(location);
        }
    }

    public class ContentJson : ContentJsonTo {
        public string revision_uuid;

        /// <summary>
        /// The rebuilt row holds only its type; the caller stores the uuid and the location it gets
        /// back through the out parameters. An int that no ContentType name matches is cast without
        /// any check.
        /// </summary>
        public Content get(out string content_uuid, out byte[] location_data) {
            content_uuid = uuid;
            location_data = LocationJson.From(location);
            return new Content { content_type = (ContentType)content_type };
        }
    }

    public class DocumentJsonTo {
        public string uuid;
        public string external_uuid;
        public int type;

        public DocumentJsonTo() { }

        /// <summary>
        /// Unlike contents, documents and parts copy their uuids straight from the row.
        /// </summary>
        public DocumentJsonTo(Document row) {
            uuid = row.uuid;
            external_uuid = row.external_uuid;
            type = (int)row.type;
        }
    }

    public class DocumentJson : DocumentJsonTo {
        public string revision_uuid;

        public Document get() {
            return new Document { uuid = uuid, external_uuid = external_uuid, type = (DocumentType)type };
        }
    }

    public class DocumentContentJsonTo {
        public string uuid;
        public int type;
        public int sub_type;
        public string location;
        public string document_uuid;

        public DocumentContentJsonTo() { }

        /// <summary>
        /// The parent document is referred to by its uuid, which the caller passes in.
        /// </summary>
        public DocumentContentJsonTo(DocumentContent row, string uuid, byte[] location, string document_uuid) {
            this.uuid = uuid;
            type = (int)row.type;
            sub_type = (int)row.sub_type;
            this.location = LocationJson.To(location);
            this.document_uuid = document_uuid;
        }
    }

    public class DocumentContentJson : DocumentContentJsonTo {
        public string revision_uuid;

        public DocumentContent get(out string content_uuid, out byte[] location_data) {
            content_uuid = uuid;
            location_data = LocationJson.From(location);
            // Only type and sub_type go into the row; the link to the parent through document_uuid
            // is left for the caller to resolve.
            return new DocumentContent { type = (DocumentContentType)type, sub_type = (DocumentContentSubType)sub_type };
        }
    }

    public class DocumentPartJsonTo {
        public string uuid;
        public string external_uuid;
        public int type;
        public string document_uuid;

        public DocumentPartJsonTo() { }

        /// <summary>
        /// The owning document is given by uuid, so the receiving side finds it through its own
        /// lookup.
        /// </summary>
        public DocumentPartJsonTo(DocumentPart row, string document_uuid) {
            uuid = row.uuid;
            external_uuid = row.external_uuid;
            type = (int)row.type;
            this.document_uuid = document_uuid;
        }
    }

    public class DocumentPartJson : DocumentPartJsonTo {
        public string revision_uuid;

        public DocumentPart get() {
            return new DocumentPart { uuid = uuid, external_uuid = external_uuid, type = (DocumentPartType)type };
        }
    }

    public class DocumentPartContentJsonTo {
        public string uuid;
        public int type;
        public int sub_type;
        public string location;
        public string document_part_uuid;

        public DocumentPartContentJsonTo() { }

        public DocumentPartContentJsonTo(DocumentPartContent row, string uuid, byte[] location, string document_part_uuid) {
            this.uuid = uuid;
            type = (int)row.type;
            sub_type = (int)row.sub_type;
            this.location = LocationJson.To(location);
            this.document_part_uuid = document_part_uuid;
        }
    }

    public class DocumentPartContentJson : DocumentPartContentJsonTo {
        public string revision_uuid;

        public DocumentPartContent get(out string content_uuid, out byte[] location_data) {
            content_uuid = uuid;
            location_data = LocationJson.From(location);
            return new DocumentPartContent { type = (DocumentContentType)type, sub_type = (DocumentContentSubType)sub_type };
        }
    }
}

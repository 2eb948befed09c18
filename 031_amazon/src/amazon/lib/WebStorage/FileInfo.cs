/*
 * Reads file and project details out of storage object metadata whose user keys carry the
 * "x-amz-meta-" prefix. A lookup tries the key as given and then its upper-case form.
 * GetMetadataValue can also fall back to a "<name>Base64" key holding Base64-encoded UTF-8 text.
 * ProjectInfo adds project fields to the same base, and WebStorageException carries an extra info
 * string beside its message.
 */
using System;
using System.Collections.Specialized;

namespace amazon.lib.WebStorage
{
    public class FileInfo
    {
        public static readonly string _prefix = "x-amz-meta-";

        public string name;
        public string author;
        public string comments;
        public DateTime date;
        public long size;
        public NameValueCollection metadata;

        /// <summary>
        /// Looks up the prefixed key, for example "x-amz-meta-author", and then
        /// "X-AMZ-META-AUTHOR". upper is true only when the value was found under the upper-case
        /// key. A missing or empty value returns that null or empty string, with upper false.
        /// </summary>
        public static string tryGetMetadata(NameValueCollection metadata, string paramName, out bool upper)
        {
            var val = _prefix + paramName;
            var p = metadata[val];
            upper = false;
            if (string.IsNullOrEmpty(p))
            {
                upper = true;
                p = metadata[val.ToUpper()];
                if (string.IsNullOrEmpty(p))
                    upper = false;
            }
            return p;
        }

        public static string tryGetMetadata(NameValueCollection metadata, string paramName)
        {
            bool _;
            return tryGetMetadata(metadata, paramName, out _);
        }

        /// <summary>
        /// Returns the plain value when there is one. Otherwise, if makeUSASCIICompatible is set,
        /// it reads "x-amz-meta-&lt;name&gt;Base64" and decodes it as UTF-8. A missing value gives
        /// defaultValue, and malformed Base64 throws a FormatException to the caller.
        /// </summary>
        public static string GetMetadataValue(NameValueCollection metadata, string paramName, bool makeUSASCIICompatible = false, string defaultValue = null)
        {
            bool upper;
            var content = tryGetMetadata(metadata, paramName, out upper);
            if (string.IsNullOrEmpty(content))
            {
                if (makeUSASCIICompatible)
                {
                    var unicodeSuffix = "Base64";
                    var _p = _prefix + paramName + unicodeSuffix;
                    if (upper)
                        _p = _p.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                    content = metadata[_p];
                    if (string.IsNullOrEmpty(content))
                        return defaultValue;
                    content = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(content));
                }
                else
                    return defaultValue;
            }
            return content;
        }

        /// <summary>
        /// Only name, author and comments come from the metadata; date and size keep their
        /// defaults, and null metadata leaves every field unset.
        /// </summary>
        public FileInfo(NameValueCollection metadata)
        {
            this.metadata = metadata;
            if (metadata != null)
            {
                name = tryGetMetadata(metadata, "name");
                author = tryGetMetadata(metadata, "author");
                comments = tryGetMetadata(metadata, "comments");
            }
        }

        /// <summary>
        /// The date is formatted with the current UI culture, so the output varies by locale.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3}", name, author, comments, date.ToString(System.Globalization.CultureInfo.CurrentUICulture));
        }
    }

    public class ProjectInfo : FileInfo
    {
        public string bucketName;
        public string uuid;
        public string version;
        public int revision;
        public int access;
        public string previewLink;
        public string smallPreviewLink;
        public DateTime created;
        public string localStorage;
        public bool suspended, archived, enableDelete, enableArchive, enableShare;

        public int licenseId;
        public int licenseRole;

        public ProjectInfo(NameValueCollection metadata)
            : base(metadata) { }

        /// <summary>
        /// Uses the same layout with the revision number inserted between author and comments.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3} {4}", name, author, revision.ToString(System.Globalization.CultureInfo.CurrentUICulture), comments, date.ToString(System.Globalization.CultureInfo.CurrentUICulture));
        }
    }

    public class WebStorageException : Exception
    {
        /// <summary>
        /// Extra detail kept apart from the exception message.
        /// </summary>
        public string Info { get; private set; }
        public WebStorageException(string msg, string info)
            : base(msg)
        {
            this.Info = info;
        }
    } 
}

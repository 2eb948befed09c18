/*
 * Holds the marker's value types (scene binding, lines, comments, snapshot, selections, sheets)
 * and converts each one to and from its SMarker counterpart. Each type has a constructor that
 * takes the SMarker form and a create() method that builds it back, so data read into SMarker
 * objects becomes these objects and edited objects turn back into SMarker objects. Comments are
 * polymorphic: the static Comment.create picks the subclass from the SMarker type tag, and each
 * subclass's create() override calls the base first and then adds its own fields and tag. The
 * static IsEquals helpers compare values field by field, some within a 1e-3 tolerance, and treat
 * null specially.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace vim
{
    public partial class Marker
    {
        public partial class Bind3d
        {
            /// <summary>
            /// Compares a Marker binding with an SMarker binding on scene id, cad_id and
            /// instance_cad_part_id; a null binding equals only another null.
            /// </summary>
            public static bool IsEquals(Marker.Bind3d b0, SMarker.Bind3d b1)
            {
                if (b0 == null)
                    return b1 == null;
                if (b1 == null)
                    return b0 == null;
                return
                    (b0.SceneId == b1.scene_id) &&
                    (b0.cad_id == b1.cad_id) &&
                    (b0.instance_cad_part_id == b1.instance_cad_part_id);
            }
            /// <summary>
            /// Builds a binding from a permanent instance id, casting sceneBindUniqueId to the
            /// ulong SceneId.
            /// </summary>
            public Bind3d(ralveto.Project.PermanentInstanceCadPartId permanentId)
            {
                SceneId = (ulong)permanentId.sceneBindUniqueId;
                cad_id = permanentId.cad_id;
                instance_cad_part_id = permanentId.instance_cad_part_id;
            }
            /// <summary>
            /// Copy constructor: takes all three ids from another Marker binding.
            /// </summary>
            public Bind3d(Bind3d s)
            {
                SceneId = s.SceneId;
                cad_id = s.cad_id;
                instance_cad_part_id = s.instance_cad_part_id;
            }
            public Bind3d(SMarker.Bind3d s)
            {
                SceneId = s.scene_id;
                cad_id = s.cad_id;
                instance_cad_part_id = s.instance_cad_part_id;
            }
            /// <summary>
            /// Builds the SMarker form of this binding; Bind3d(SMarker.Bind3d) reverses it, so the
            /// pair round-trips all three ids.
            /// </summary>
            public SMarker.Bind3d create()
            {
                return new SMarker.Bind3d {
                    scene_id = SceneId,
                    cad_id = cad_id,
                    instance_cad_part_id = instance_cad_part_id
                };
            }
        }

        /// <summary>
        /// A colored segment between two 3D points; its properties can only be set by its
        /// constructors.
        /// </summary>
        public class Line
        {
            public Int32 Color { get; private set; }
            public Vector3 Start { get; private set; }
            public Vector3 End { get; private set; }
            public Line(Int32 color, Vector3 start, Vector3 end)
            {
                this.Color = color;
                this.Start = start;
                this.End = end;
            }
            public Line(SMarker.Line s)
            {
                this.Color = s.color;
                this.Start = s.start;
                this.End = s.end;
            }

            public SMarker.Line create()
            {
                return new SMarker.Line {
                    color = this.Color,
                    start = this.Start,
                    end = this.End
                };
            }

            /// <summary>
            /// Color must match exactly, but each endpoint may differ by up to 1e-3 as judged by
            /// Vector3.IsEquals. Both arguments must be non-null, because they are dereferenced
            /// without a check.
            /// </summary>
            public static bool IsEquals(Marker.Line l0, Marker.Line l1)
            {
                if (l0.Color != l1.Color) return false;
                float epsilon = 1e-3f;
                if (!Vector3.IsEquals(l0.Start, l1.Start, epsilon)) return false;
                if (!Vector3.IsEquals(l0.End, l1.End, epsilon)) return false;
                return true;
            }
            /// <summary>
            /// Compares two line lists without regard to order: the counts must match and each line
            /// of l0 must match some line of l1. Example: [A,B] against [B,A] is true. The same
            /// list or two nulls give true; one null gives false, and an empty list is not equal to
            /// null here.
            /// </summary>
            public static bool IsEquals(List<Marker.Line> l0, List<Marker.Line> l1)
            {
                if (l0 == l1) return true;
                if (l0 == null || l1 == null) return false;
                if (l0.Count != l1.Count) return false;
                foreach (var s0 in l0)
                {
                    bool is_find = false;
                    foreach (var s1 in l1)
                    {
                        if (IsEquals(s0, s1))
                        {
                            is_find = true;
                            break;
                        }
                    }
                    if (is_find == false)
                    {
                        return false;
                    }
                }
                return true;
            }
            /// <summary>
            /// Turns an SMarker line list into Marker lines and keeps null as null, so the list
            /// comparison can still tell a null list from an empty one.
            /// </summary>
            static private List<Marker.Line> listLines(List<SMarker.Line> sl)
            {
                if (sl == null)
                    return null;
                var ml = new List<Marker.Line>(sl.Count);
                foreach (var v in sl)
                    ml.Add(new Marker.Line(v));
                return ml;
            }
            /// <summary>
            /// Converts both SMarker lists and then uses the unordered Marker list comparison with
            /// its null rules.
            /// </summary>
            public static bool IsEquals(List<SMarker.Line> _l0, List<SMarker.Line> _l1)
            {
                var l0 = listLines(_l0);
                var l1 = listLines(_l1);
                return IsEquals(l0, l1);
            }

        }

        /// <summary>
        /// Base of all marker comments. It holds the fields shared with SMarker.Comment and a
        /// lazily created bag of internal properties. Subclasses override create() and from() to
        /// add their own fields.
        /// </summary>
        public class Comment
        {
            /// <summary>
            /// Protected internal and not set anywhere in this class.
            /// </summary>
            protected internal int orderIndx;
            /// <summary>
            /// Stays null while there are no properties; the setters create it on first use and
            /// drop it again when it ends up empty.
            /// </summary>
            protected internal SMarker.InternalProperties internal_properties = null;

            public string Author { get; private set; }

            public Guid GUID { get; protected set; }
            public DateTime Created { get; protected set; }
            public string Reporter { get; protected set; }
            public int Id { get; protected set; }
            public bool isPosted { get; protected internal set; }
            public bool IsClashSync { get; protected internal set; }
            public bool IsRClashSync { get; protected internal set; }
            /// <summary>
            /// Lets code in this assembly change the creation time.
            /// </summary>
            protected internal void SetCreated(DateTime created)
            {
                Created = created;
            }
            /// <summary>
            /// Sets the flag only to true; no method in this class clears it.
            /// </summary>
            public void SetIsClashSync()
            {
                IsClashSync = true;
            }
            public void SetIsRClashSync()
            {
                IsRClashSync = true;
            }

            /// <summary>
            /// Creates the bag on first use. When set returns false and the bag is then empty, the
            /// field goes back to null, so a failed first set leaves no empty bag behind.
            /// </summary>
            protected internal void InternalPropertySet(string key, byte[] value)
            {
                if (internal_properties == null)
                    internal_properties = new SMarker.InternalProperties();
                if (!internal_properties.set(key, value))
                {
                    if (internal_properties.isEmpty())
                        internal_properties = null;
                }
            }
            /// <summary>
            /// The string overload follows the same create, set and drop-if-empty steps as the
            /// byte[] overload.
            /// </summary>
            protected internal void InternalPropertySet(string key, string value)
            {
                if (internal_properties == null)
                    internal_properties = new SMarker.InternalProperties();
                if (!internal_properties.set(key, value))
                {
                    if (internal_properties.isEmpty())
                        internal_properties = null;
                }
            }
            /// <summary>
            /// The Guid overload follows the same create, set and drop-if-empty steps.
            /// </summary>
            protected internal void InternalPropertySet(string key, Guid value)
            {
                if (internal_properties == null)
                    internal_properties = new SMarker.InternalProperties();
                if (!internal_properties.set(key, value))
                {
                    if (internal_properties.isEmpty())
                        internal_properties = null;
                }
            }
            /// <summary>
            /// Without a bag, returns false and null; otherwise hands the lookup to the bag.
            /// </summary>
            public bool InternalPropertyTryGet(string key, out byte[] value)
            {
                value = null;
                if (internal_properties == null) return false;
                return internal_properties.tryGet(key, out value);
            }
            public bool InternalPropertyTryGet(string key, out string value)
            {
                value = null;
                if (internal_properties == null) return false;
                return internal_properties.tryGet(key, out value);
            }
            /// <summary>
            /// Without a bag, returns false and Guid.Empty.
            /// </summary>
            public bool InternalPropertyTryGet(string key, out Guid value)
            {
                value = Guid.Empty;
                if (internal_properties == null) return false;
                return internal_properties.tryGet(key, out value);
            }

            /// <summary>
            /// Builds the subclass that matches the SMarker type tag and copies the shared fields.
            /// Text, Attachment and Markups comments are built with their own constructors and then
            /// filled in below. Any other tag throws.
            /// </summary>
            public static Comment create(SMarker.Comment s)
            {
                Comment camment;
                if (s.type == SMarker.Comment.CommentType.Text)
                {
                    camment = new TextComment(s.text);
                }
                else if (s.type == SMarker.Comment.CommentType.Attachment)
                {
                    // is360 is not passed here, but Is360 lives in the internal properties, so
                    // copying them below brings the flag back.
                    camment = new AttachmentComment(s.links.original, s.links.small, s.mime_type, s.size, s.filename);
                }
                else if (s.type == SMarker.Comment.CommentType.Markups)
                {
                    camment = new MarkupsComment(s.markups, s.links.original, s.links.small, s.mime_type, s.size, s.filename, s.sub_markups, s.sub_markups_type);
                }
                else if (s.type == SMarker.Comment.CommentType.Differences)
                {
                    // A diff comment is filled in entirely by from(), which also copies the shared
                    // fields, so it returns early and skips the assignments below.
                    camment = new DiffComment();
                    camment.from(s);
                    return camment;
                }
                else throw new Exception("Unknown CommentType");
                camment.Reporter = s.reporter;
                camment.GUID = s.GUID;
                camment.Created = s.created;
                camment.Author = s.author;
                camment.Id = s.id;
                // The bag is wrapped in a new InternalProperties object, so the comment does not
                // hold the SMarker object's instance.
                if (s.internal_properties != null)
                    camment.internal_properties = new SMarker.InternalProperties(s.internal_properties);
                camment.IsClashSync = s.clash_sync;
                camment.IsRClashSync = s.rclash_sync;
                return camment;
            }
            /// <summary>
            /// Converts every comment through its virtual create(), so each subclass writes its own
            /// type tag and fields. The list must not be null.
            /// </summary>
            public static List<SMarker.Comment> create(List<Comment> comments)
            {
                var comments_S = new List<SMarker.Comment>(comments.Count);
                foreach (var c in comments)
                    comments_S.Add(c.create());
                return comments_S;
            }
            /// <summary>
            /// Writes the shared fields into a new SMarker.Comment. Overrides call this first and
            /// then set their type tag and extra fields on the object it returns.
            /// </summary>
            public virtual SMarker.Comment create()
            {
                var ss = new SMarker.Comment()
                {
                    author = Author,
                    GUID = GUID,
                    created = Created,
                    reporter = Reporter,
                    id = Id,
                    clash_sync = IsClashSync,
                    rclash_sync = IsRClashSync,
                };
                // Passes a new InternalProperties built from this comment's bag, so the two
                // objects do not share one instance.
                if (internal_properties != null)
                    ss.internal_properties = new SMarker.InternalProperties(internal_properties);
                // update_guid runs before the subclass fields are added, because overrides set
                // theirs after this method returns.
                ss.update_guid();
                return ss;
            }
            /// <summary>
            /// Overwrites the shared fields from an SMarker comment. Unlike the static factory, it
            /// resets the bag to null when the source has none, so properties from an earlier state
            /// do not stay behind.
            /// </summary>
            public virtual void from(SMarker.Comment s)
            {
                Reporter = s.reporter;
                GUID = s.GUID;
                Created = s.created;
                Author = s.author;
                Id = s.id;
                if (s.internal_properties != null)
                    internal_properties = new SMarker.InternalProperties(s.internal_properties);
                else
                    internal_properties = null;
                IsClashSync = s.clash_sync;
                IsRClashSync = s.rclash_sync;
            }
        }
        /// <summary>
        /// Shared base for file-backed comments. It keeps the server links, the MIME type, size and
        /// file name, optional markups and the streams to upload.
        /// </summary>
        public class BaseAttachmentComment : Comment
        {
            public struct LinksStruct
            {
                public string Original;
                public string Small;
            }
            //
            // Summary:
            //     attachment mime types supported by server
            //
            // WARN: must be synchronized to server's version of supported mime types
            public enum MimeEnum { Other, Jpeg, Png, Pdf, Txt, Csv, Xls, Xlsx, Doc, Docx };
            /// <summary>
            /// Indexed by the MimeEnum value, so the entries must stay in enum order. Example:
            /// (int)MimeEnum.Png is 2, which selects "image/png".
            /// </summary>
            public static string[] Mime = new String[] { "application/octet-stream", // WARN: must be synchronized to server's version of supported mime types
                                                          "image/jpeg", "image/png", "application/pdf", "text/plain", "text/csv",
                                                          "application/vnd.ms-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                                                          "application/msword", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"};
            
            public object data;
            /// <summary>
            /// Only JPEG and PNG types report a small version; every other type, including null,
            /// gives false.
            /// </summary>
            public static bool ExistSmall(string mime_type)
            {
                return Mime[(int)MimeEnum.Jpeg].Equals(mime_type) || Mime[(int)MimeEnum.Png].Equals(mime_type);
            }
            /// <summary>
            /// Applies the static check to this comment's MimeType.
            /// </summary>
            public bool ExistSmall()
            {
                return ExistSmall(MimeType);
            }

            public List<Markup> Markups { get; private set; }
            public string MimeType { get; private set; }
            public LinksStruct Links { get; private set; }
            public long Size { get; private set; }
            public string Filename { get; private set; }
            public System.IO.Stream Data_original { get; set; }
            public System.IO.Stream Data_small { get; set; }

            public string sub_markups { get; protected set; }
            public int sub_markups_type { get; protected set; }

            /// <summary>
            /// The flag is stored as the "Is360" internal property. The getter is true whenever
            /// that key exists, whatever its value. The setter only writes the key when given true,
            /// so assigning false leaves things as they were.
            /// </summary>
            public bool Is360
            {
                get
                {
                    string str;
                    return InternalPropertyTryGet("Is360", out str);
                }
                protected set
                {
                    if (value)
                    {
                        InternalPropertySet("Is360", "true");
                    }
                }
            }

            protected BaseAttachmentComment() { }
            /// <summary>
            /// Constructor for a new attachment made on this side: it takes a new GUID, a creation
            /// time of UTC now shifted by LocalClockOffset seconds, and the streams to send. A null
            /// or empty file name becomes "empty". Links stay at their default.
            /// </summary>
            protected BaseAttachmentComment(string reporter, List<Markup> markups, string mime_type, long size, string filename, System.IO.Stream data_original, System.IO.Stream data_small)
            {
                Markups = markups;
                GUID = Guid.NewGuid();
                Created = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
                Reporter = reporter;
                MimeType = mime_type;
                Size = size;
                Filename = filename;
                if (String.IsNullOrEmpty(filename)) Filename = "empty";
                Data_original = data_original;
                Data_small = data_small;
            }
            /// <summary>
            /// Constructor for an attachment already known by its links. GUID, Created and the
            /// other shared fields are left for the caller or the static factory to set.
            /// </summary>
            protected BaseAttachmentComment(List<Markup> markups, string original, string small, string mime_type, long size, string filename)
            {
                Markups = markups;
                Links = new LinksStruct { Original = original, Small = small };

                MimeType = mime_type;
                Size = size;
                Filename = filename;
            }
            /// <summary>
            /// Same as the constructor above, but it converts SMarker markups one by one. A null
            /// markups list leaves Markups null.
            /// </summary>
            protected BaseAttachmentComment(List<SMarker.Markup> markups, string original, string small, string mime_type, long size, string filename)
            {
                if (markups != null)
                {
                    Markups = new List<Markup>(markups.Count);
                    foreach (var m in markups)
                        Markups.Add(new Markup(m));
                }
                Links = new LinksStruct { Original = original, Small = small };
                MimeType = mime_type;
                Size = size;
                Filename = filename;
            }

            /// <summary>
            /// Adds the attachment fields to the base output. Markups are written only when the
            /// list is non-empty, so an empty list and a null list give the same result.
            /// </summary>
            public override SMarker.Comment create()
            {
                var ss = base.create();
                ss.mime_type = MimeType;
                ss.links = new SMarker.Comment.LinksStruct { original = Links.Original, small = Links.Small };
                ss.size = Size;
                ss.filename = Filename;
                ss.data_original = Data_original;
                ss.data_small = Data_small;
                if (Markups != null && Markups.Count > 0)
                {
                    ss.markups = new List<SMarker.Markup>(Markups.Count);
                    foreach (var m in Markups)
                        ss.markups.Add(m.create());
                }
                ss.sub_markups = sub_markups;
                ss.sub_markups_type = sub_markups_type;
                return ss;
            }
            /// <summary>
            /// Copies the attachment fields back. Markups are replaced only when the source has
            /// them; otherwise the current list stays as it is.
            /// </summary>
            public override void from(SMarker.Comment s)
            {
                base.from(s);
                Links = new LinksStruct { Original = s.links.original, Small = s.links.small };
                MimeType = s.mime_type;
                Size = s.size;
                Filename = s.filename;
                Data_original = s.data_original;
                Data_small = s.data_small;
                if (s.markups != null)
                {
                    Markups = new List<Markup>(s.markups.Count);
                    foreach (var m in s.markups)
                        Markups.Add(new Markup(m));
                }
                sub_markups = s.sub_markups;
                sub_markups_type = s.sub_markups_type;
            }
        }
        /// <summary>
        /// Plain file attachment; the only thing it adds to the base is the Attachment type tag.
        /// </summary>
        public class AttachmentComment : BaseAttachmentComment
        {
            public override SMarker.Comment create()
            {
                var ss = base.create();
                ss.type = SMarker.Comment.CommentType.Attachment;
                return ss;
            }
            /// <summary>
            /// New local upload; the Is360 setter records the flag only when it is true.
            /// </summary>
            public AttachmentComment(string reporter, string mime_type, long size, string filename, System.IO.Stream data_original, System.IO.Stream data_small, bool is360 = false)
                : base(reporter, null, mime_type, size, filename, data_original, data_small)
            {
                Is360 = is360;
            }
            /// <summary>
            /// Attachment known by its links; the cast picks the Markup-list base constructor,
            /// since a bare null would match both list overloads.
            /// </summary>
            public AttachmentComment(string original, string small, string mime_type, long size, string filename, bool is360 = false)
                : base((List<Markup>)null, original, small, mime_type, size, filename)
            {
                Is360 = is360;
            }

        }
        /// <summary>
        /// Attachment that carries markups plus the sub_markups string and sub_markups_type value;
        /// create() tags it as Markups.
        /// </summary>
        public class MarkupsComment : BaseAttachmentComment
        {
            public override SMarker.Comment create()
            {
                var ss = base.create();
                ss.type = SMarker.Comment.CommentType.Markups;
                return ss;
            }
            /// <summary>
            /// Replaces only the sub_markups string; sub_markups_type stays unchanged.
            /// </summary>
            public void set_sub_markups(string sub_markups)
            {
                this.sub_markups = sub_markups;
            }

            /// <summary>
            /// New local markups comment with streams; it also stores the two sub-markup values
            /// that the base constructor does not take.
            /// </summary>
            public MarkupsComment(string reporter, List<Markup> markups, string mime_type, long size, string filename,
                                  System.IO.Stream data_original, System.IO.Stream data_small, string sub_markups, int sub_markups_type)
                : base(reporter, markups, mime_type, size, filename, data_original, data_small)
            {
                this.sub_markups = sub_markups;
                this.sub_markups_type = sub_markups_type;
            }
            public MarkupsComment(List<Markup> markups, string original, string small, string mime_type, long size, string filename, string sub_markups, int sub_markups_type)
                : base(markups, original, small, mime_type, size, filename)
            {
                this.sub_markups = sub_markups;
                this.sub_markups_type = sub_markups_type;
            }
            /// <summary>
            /// Builds the comment from SMarker markups, which the base converts into Marker
            /// markups.
            /// </summary>
            public MarkupsComment(List<SMarker.Markup> markups, string original, string small, string mime_type, long size, string filename, string sub_markups, int sub_markups_type)
                : base(markups, original, small, mime_type, size, filename)
            {
                this.sub_markups = sub_markups;
                this.sub_markups_type = sub_markups_type;
            }
            /// <summary>
            /// Leaves every field at its default; values must come later, for example through
            /// from().
            /// </summary>
            protected internal MarkupsComment() : base()
            {
            }
        };
        /// <summary>
        /// Comment whose content is a single text string.
        /// </summary>
        public class TextComment : Comment
        {
            public string Text { get; private set; }

            /// <summary>
            /// New local text comment: it takes a new GUID and a creation time of UTC now plus
            /// LocalClockOffset seconds.
            /// </summary>
            public TextComment(string reporter, string text)
            {
                GUID = Guid.NewGuid();
                Created = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
                Reporter = reporter;
                Text = text;
            }
            /// <summary>
            /// Used by the static factory, which fills in GUID, Created and the other shared fields
            /// afterwards.
            /// </summary>
            public TextComment(string text)
            {
                Text = text;
            }

            /// <summary>
            /// Adds the Text tag and the text to the base output.
            /// </summary>
            public override SMarker.Comment create()
            {
                var a = base.create();
                a.type = SMarker.Comment.CommentType.Text;
                a.text = Text;
                return a;
            }
            public override void from(SMarker.Comment s)
            {
                base.from(s);
                Text = s.text;
            }
        }

        /// <summary>
        /// Comment that records a change to a marker: which fields changed and the marker state
        /// before and after.
        /// </summary>
        public class DiffComment : Comment
        {
            /// <summary>
            /// A fixed bit mask of Marker.Field flags. A Fields value can be checked against it
            /// with a bitwise AND.
            /// </summary>
            public const Marker.Field Important = Marker.Field.Reporter | Marker.Field.Title | Marker.Field.Status |
                                                  Marker.Field.Assigned | Marker.Field.Watchers | Marker.Field.Visibility |
                                                  Marker.Field.Tags | Marker.Field.Deadline | Marker.Field.Priority |
                                                  Marker.Field.StampColor | Marker.Field.StampAbbr | Marker.Field.Procore | Marker.Field.CDELinks;
            public Marker.Field Fields { get; private set; }
            public Marker Prev { get; private set; }
            public Marker New { get; private set; }

            /// <summary>
            /// Only reachable inside the assembly; the static factory creates one this way and then
            /// fills it with from().
            /// </summary>
            protected internal DiffComment()
            {
            }

            /// <summary>
            /// Writes the changed-field flags and turns Prev and New into their SMarker diff form
            /// through SMarker.Diff.create.
            /// </summary>
            public override SMarker.Comment create()
            {
                var a = base.create();
                a.type = SMarker.Comment.CommentType.Differences;
                a.differences = Fields;
                a.prev_marker = SMarker.Diff.create(Prev);
                a.new_marker = SMarker.Diff.create(New);
                return a;
            }
            /// <summary>
            /// Builds new Marker objects from the stored previous and new markers, so Prev and New
            /// are rebuilt on every call.
            /// </summary>
            public override void from(SMarker.Comment s)
            {
                base.from(s);
                Fields = s.differences;
                Prev = new Marker(s.prev_marker);
                New = new Marker(s.new_marker);
            }
        }
        /// <summary>
        /// Image attached to a marker, known by its links, or by its streams while not yet
        /// uploaded, together with an integer type.
        /// </summary>
        public class Snapshot
        {
            /// <summary>
            /// Values of the integer stored in sub_markups_type and read through background_type.
            /// </summary>
            public enum BackgroundType : int
            {
                UNKNOWN = 0, // used also for missing data
                FROM_REVIT = 4,
                FROM_NAVIS = 5, // Autodesk(c), snapshot from navis was imported
                FROM_NAVIS_CLASH = 6, // Autodesk(c), snapshot from navis clash was generated
                FROM_ARCHICAD = 7, // Graphisoft(c), snapshot from archicad was imported
                FROM_AUTOCAD = 8, // Autodesk(c), snapshot from AutoCAD® was generated
                FROM_TEKLA = 9, // Trimble(c), snapshot from TEKLA was generated
                FROM_BCF = 10, // snapshot from BCF was generated
            }
            public struct LinksStruct
            {
                public string Original;
                public string Small;
            }
            public object data;
            public LinksStruct Links { get; set; }
            public string Filename { get; private set; }
            public System.IO.Stream Data_original { get; set; }
            public System.IO.Stream Data_small { get; set; }
            /// <summary>
            /// Carries the background type; background_type returns this value under a second name.
            /// </summary>
            public int sub_markups_type { get; private set; }
            public int background_type { get { return sub_markups_type; } }
            /// <summary>
            /// Two nulls are equal; a single null is not. It compares the file name, both links
            /// unless ignore_links is set, and the type. The streams are never compared. Example:
            /// two snapshots that differ only in their links are equal when ignore_links is true.
            /// </summary>
            public static bool IsEquals(Marker.Snapshot s0, Marker.Snapshot s1, bool ignore_links = false)
            {
                if (s0 == null)
                {
                    if (s1 == null)
                        return true;
                    return false;
                }
                if (s1 == null)
                {
                    return false;
                }
                if (!String.Equals(s0.Filename, s1.Filename)) return false;
                if (!ignore_links)
                {
                    if (!String.Equals(s0.Links.Original, s1.Links.Original)) return false;
                    if (!String.Equals(s0.Links.Small, s1.Links.Small)) return false;
                }
                if (s0.sub_markups_type != s1.sub_markups_type) return false;
                return true;
            }
            /// <summary>
            /// Factory that lets null pass through, so the mixed IsEquals overloads keep their null
            /// rules.
            /// </summary>
            public static Marker.Snapshot New(SMarker.Snapshot s)
            {
                if (s == null)
                    return null;
                return new Marker.Snapshot(s);
            }
            /// <summary>
            /// Converts both SMarker snapshots and compares them with the Marker rules.
            /// </summary>
            public static bool IsEquals(SMarker.Snapshot s0, SMarker.Snapshot s1, bool ignore_links = false)
            {
                return IsEquals(New(s0), New(s1), ignore_links);
            }
            public static bool IsEquals(Marker.Snapshot s0, SMarker.Snapshot s1, bool ignore_links = false)
            {
                return IsEquals(s0, New(s1), ignore_links);
            }
            /// <summary>
            /// New local snapshot: it holds its streams and has no links yet. A null or empty file
            /// name becomes "empty".
            /// </summary>
            public Snapshot(string filename, System.IO.Stream data_original, System.IO.Stream data_small, int sub_markups_type)
            {
                Filename = filename;
                if (String.IsNullOrEmpty(filename)) Filename = "empty";
                Data_original = data_original;
                Data_small = data_small;
                this.sub_markups_type = sub_markups_type;
            }
            /// <summary>
            /// Copies the links, name, streams and type from the SMarker snapshot; s must not be
            /// null.
            /// </summary>
            public Snapshot(SMarker.Snapshot s)
            {
                Links = new LinksStruct { Original = s.links.original, Small = s.links.small };
                Filename = s.filename;
                Data_original = s.data_original;
                Data_small = s.data_small;
                sub_markups_type = s.sub_markups_type;
            }
            /// <summary>
            /// Builds the SMarker form with the same links, name, streams and type.
            /// </summary>
            public SMarker.Snapshot create()
            {
                var ss = new SMarker.Snapshot
                {
                    links = new SMarker.Snapshot.LinksStruct { original = Links.Original, small = Links.Small },
                    filename = Filename,
                    data_original = Data_original,
                    data_small = Data_small,
                    sub_markups_type = sub_markups_type,
                };
                return ss;
            }
        }

        /// <summary>
        /// An element chosen in an authoring tool, named by the tool id string and a 64-bit id.
        /// </summary>
        public class Selection
        {
            public string AuthoringToolId { get; private set; }
            public Int64 UniqueEvvirelId { get; private set; }
            public Selection(string AuthoringToolId, Int64 UniqueEvvirelId)
            {
                this.AuthoringToolId = AuthoringToolId;
                this.UniqueEvvirelId = UniqueEvvirelId;
            }
            public Selection(SMarker.Selection s)
            {
                AuthoringToolId = s.authoring_tool_id;
                UniqueEvvirelId = s.unique_evvirel_id;
            }
            public SMarker.Selection create()
            {
                return new SMarker.Selection {
                    authoring_tool_id = AuthoringToolId,
                    unique_evvirel_id = UniqueEvvirelId
                };
            }
            /// <summary>
            /// Starts from the 64-bit id cast to int, which keeps the low 32 bits in the default
            /// unchecked context, then mixes in the tool id through Hash.Int with that value as the
            /// seed. Objects that Equals finds equal hash the same, since both use the same two
            /// fields.
            /// </summary>
            public override int GetHashCode()
            {
                int hash = (int)UniqueEvvirelId;
                if (!String.IsNullOrEmpty(AuthoringToolId))
                    hash = (int)Hash.Int(AuthoringToolId, (uint)hash);
                return hash;
            }
            /// <summary>
            /// Equal when the other object is a Selection with the same tool id, compared ordinally
            /// by String.Equals, and the same numeric id.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null) return false;
                if (obj == this) return true;
                if (!(obj is Selection)) return false;
                var s = (Selection)obj;
                return String.Equals(this.AuthoringToolId, s.AuthoringToolId) && this.UniqueEvvirelId == s.UniqueEvvirelId;
            }
            /// <summary>
            /// Null equals only null; otherwise both fields must match.
            /// </summary>
            public static bool IsEquals(Marker.Selection s0, Marker.Selection s1)
            {
                if (s0 == null)
                {
                    return s1 == null;
                }
                if (s1 == null)
                {
                    return s0 == null;
                }
                return (string.Equals(s0.AuthoringToolId, s1.AuthoringToolId))
                    && (s0.UniqueEvvirelId == s1.UniqueEvvirelId);
            }
            /// <summary>
            /// Order matters: items are compared position by position. A null list and an empty
            /// list count as equal, unlike the Line list comparison. Example: null against an empty
            /// list is true; [a,b] against [b,a] is false.
            /// </summary>
            public static bool IsEquals(List<Marker.Selection> s0, List<Marker.Selection> s1)
            {
                if (s0 == null || s0.Count == 0)
                {
                    return s1 == null || s1.Count == 0;
                }
                if (s1 == null || s1.Count == 0)
                {
                    return s0 == null || s0.Count == 0;
                }
                if (s0.Count != s1.Count)
                    return false;
                for (int i = 0; i < s0.Count; i++)
                    if (!IsEquals(s0[i], s1[i]))
                        return false;
                return true;
            }
            /// <summary>
            /// Converts each SMarker selection and keeps null as null; the list comparison then
            /// treats null and empty alike.
            /// </summary>
            static private List<Marker.Selection> listSelections(List<SMarker.Selection> s)
            {
                if (s == null)
                    return null;
                var selections = new List<Marker.Selection>(s.Count);
                foreach (var v in s)
                    selections.Add(new Marker.Selection(v));
                return selections;
            }
            public static bool IsEquals(List<SMarker.Selection> _s0, List<SMarker.Selection> _s1)
            {
                var s0 = listSelections(_s0);
                var s1 = listSelections(_s1);
                return IsEquals(s0, s1);
            }
            /// <summary>
            /// Mixed overload: only the SMarker side is converted.
            /// </summary>
            public static bool IsEquals(List<Marker.Selection> _s0, List<SMarker.Selection> _s1)
            {
                var s1 = listSelections(_s1);
                return IsEquals(_s0, s1);
            }
        }
        /// <summary>
        /// A named selection: a display name, an ATID, a storage item holding cad, instance, entity
        /// and scene ids, and an entity list.
        /// </summary>
        public class SelectionName
        {
            public string Name { get; private set; }
            public SearchProto.SelectionStorageItemLIIL StorageItem { get; private set; }
            public List<ralveto.Project.Props5.EntityID> Entities { get; private set; }
            public string ATID { get; private set; }
            /// <summary>
            /// Replaces the storage item that create() and IsEquals read.
            /// </summary>
            public void UpdateStorage(SearchProto.SelectionStorageItemLIIL storage)
            {
                StorageItem = storage;
            }
            public void UpdateEntities(List<ralveto.Project.Props5.EntityID> Entities)
            {
                this.Entities = Entities;
            }
            /// <summary>
            /// Starts with a single entity and no storage item, which can be set later with
            /// UpdateStorage.
            /// </summary>
            public SelectionName(string Name, string ATID, ralveto.Project.Props5.EntityID entity)
            {
                this.Name = Name;
                this.ATID = ATID;
                this.Entities = new List<ralveto.Project.Props5.EntityID> { entity };
            }
            /// <summary>
            /// Copies the four ids into a new storage item; Entities is not set here.
            /// </summary>
            public SelectionName(SMarker.SelectionName s)
            {
                Name = s.name;
                ATID = s.ATID;
                StorageItem = new SearchProto.SelectionStorageItemLIIL
                {
                    cad_id = s.cad_id,
                    instance_cad_part_id = s.instance_cad_part_id,
                    entity_id = s.entity_id,
                    sceneBindUniqueId = s.sceneBindUniqueId
                };
            }
            /// <summary>
            /// Writes the name, the ATID and the four storage ids. StorageItem must be set before
            /// this is called.
            /// </summary>
            public SMarker.SelectionName create()
            {
                return new SMarker.SelectionName
                {
                    name = Name,
                    ATID = ATID,
                    cad_id = StorageItem.cad_id,
                    instance_cad_part_id = StorageItem.instance_cad_part_id,
                    entity_id = StorageItem.entity_id,
                    sceneBindUniqueId = StorageItem.sceneBindUniqueId
                };
            }

            /// <summary>
            /// Compares name, ATID and storage item. Entities and the entity list are not part of
            /// equality.
            /// </summary>
            public static bool IsEquals(Marker.SelectionName s0, Marker.SelectionName s1)
            {
                if (s0 == null)
                {
                    return s1 == null;
                }
                if (s1 == null)
                {
                    return s0 == null;
                }
                if (!string.Equals(s0.Name, s1.Name))
                    return false;
                if (!string.Equals(s0.ATID, s1.ATID))
                    return false;
                return s0.StorageItem.Equals(s1.StorageItem);
            }
            /// <summary>
            /// Position by position, like the Selection lists; a null list and an empty list count
            /// as equal.
            /// </summary>
            public static bool IsEquals(List<Marker.SelectionName> s0, List<Marker.SelectionName> s1)
            {
                if (s0 == null || s0.Count == 0)
                {
                    return s1 == null || s1.Count == 0;
                }
                if (s1 == null || s1.Count == 0)
                {
                    return s0 == null || s0.Count == 0;
                }
                if (s0.Count != s1.Count)
                    return false;
                for (int i = 0; i < s0.Count; i++)
                    if (!IsEquals(s0[i], s1[i]))
                        return false;
                return true;
            }
        }
        /// <summary>
        /// A list of named selections with a revision number that callers can set and read.
        /// </summary>
        public class SelectionNames
        {
            public List<SelectionName> Items { get; private set; }
            public int cacheRevision { get; set; }
            /// <summary>
            /// Compares only the item lists; cacheRevision does not affect equality.
            /// </summary>
            public static bool IsEquals(SelectionNames s0, SelectionNames s1)
            {
                if (s0 == null)
                {
                    return s1 == null;
                }
                if (s1 == null)
                {
                    return s0 == null;
                }
                return SelectionName.IsEquals(s0.Items, s1.Items);
            }
            public SelectionNames(List<SelectionName> Items)
            {
                this.Items = Items;
            }
        }
        /// <summary>
        /// A revision of a sheet: its uuid, a project revision uuid and an optional CDE link.
        /// </summary>
        public class SheetRevision
        {
            public string uuid { get; private set; }
            public string project_revision_uuid { get; private set; }
            public CDELink cde_link { get; private set; }

            /// <summary>
            /// Compares both uuids, then leaves the links to CDELink.IsEquals.
            /// </summary>
            public static bool IsEquals(Marker.SheetRevision s0, Marker.SheetRevision s1)
            {
                if (s0 == null)
                {
                    return s1 == null;
                }
                if (s1 == null)
                {
                    return s0 == null;
                }
                if (!string.Equals(s0.uuid, s1.uuid))
                    return false;
                if (!string.Equals(s0.project_revision_uuid, s1.project_revision_uuid))
                    return false;
                return ralveto.Project.CDELink.IsEquals(s0.cde_link, s1.cde_link);
            }
            /// <summary>
            /// Wraps the link in a new Marker.CDELink only when one exists, so a missing link stays
            /// null.
            /// </summary>
            public SheetRevision(SMarker.SheetRevision other)
            {
                uuid = other.uuid;
                project_revision_uuid = other.project_revision_uuid;
                if(other.cde_link != null)
                    cde_link = new Marker.CDELink(other.cde_link);
            }
            public SheetRevision(Marker.SheetRevision other)
            {
                uuid = other.uuid;
                project_revision_uuid = other.project_revision_uuid;
                if (other.cde_link != null)
                    cde_link = new Marker.CDELink(other.cde_link);
            }
            /// <summary>
            /// The passed link is wrapped in a new CDELink rather than stored as the same instance.
            /// </summary>
            public SheetRevision(string uuid, string project_revision_uuid, CDELink cde_link)
            {
                this.uuid = uuid;
                this.project_revision_uuid = project_revision_uuid;
                if (cde_link != null)
                {
                    this.cde_link = new Marker.CDELink(cde_link);
                }
            }
            /// <summary>
            /// A null link is written as null; otherwise the link's own create() output is used.
            /// </summary>
            public SMarker.SheetRevision create()
            {
                var ss = new SMarker.SheetRevision
                {
                    uuid = this.uuid,
                    project_revision_uuid = this.project_revision_uuid,
                    cde_link = cde_link != null ? cde_link.create() : null
                };
                return ss;
            }
        }

        public partial class Sheet
        {
            public string Name { get; private set; }
            public string Number { get; private set; }
            public int Id { get; private set; }
            public string Guid { get; private set; }
            public Vector2 ViewCenter { get; private set; }
            public float ViewScale { get; private set; }
            public Vector2 ViewMarker { get; private set; }
            public string PortId { get; private set; }
            public Vector3 Position3d { get; private set; }
            public bool Is3d { get; private set; }
            public float Aspect { get; private set; }
            public string UUID { get; private set; }
            public bool IsExistBind { get; protected internal set; }
            public Vector3d Position3dBind { get; private set; }
            public Marker.SheetRevision Revision { get; private set; }

            /// <summary>
            /// Field-by-field comparison. View center, view marker and 3D positions may differ by
            /// up to 1e-3, while ViewScale and Aspect must match exactly. Position3d counts only
            /// for 3D sheets, and Position3dBind only when both sheets are 3D and have a bind.
            /// Example: two 2D sheets that differ only in Position3d are equal.
            /// </summary>
            static public bool IsEquals(Marker.Sheet s0, Marker.Sheet s1)
            {
                if (s1 == null)
                    return s0 == null;
                if (s0 == null)
                    return s1 == null;
                const float epsilon = 1e-3f;
                if (!String.Equals(s0.Name, s1.Name)) return false;
                if (!String.Equals(s0.Number, s1.Number)) return false;
                if (s0.Id != s1.Id) return false;
                if(!String.Equals(s0.Guid, s1.Guid)) return false;
                if (!Vector2.IsEquals(s0.ViewCenter, s1.ViewCenter, epsilon)) return false;
                if (s0.ViewScale != s1.ViewScale) return false;
                if (!Vector2.IsEquals(s0.ViewMarker, s1.ViewMarker, epsilon)) return false;
                if (!String.Equals(s0.PortId, s1.PortId)) return false;
                if (s0.Is3d != s1.Is3d) return false;
                if (s0.Is3d)
                {
                    if (!Vector3.IsEquals(s0.Position3d, s1.Position3d, epsilon)) return false;
                }
                if (s0.Aspect != s1.Aspect) return false;
                if (!String.Equals(s0.UUID, s1.UUID)) return false;
                if (s0.IsExistBind != s1.IsExistBind)
                    return false;
                if (s0.IsExistBind)
                {
                    if (s0.Is3d)
                    {
                        if (!Vector3d.IsEquals(s0.Position3dBind, s1.Position3dBind, epsilon)) return false;
                    }
                }
                return SheetRevision.IsEquals(s0.Revision, s1.Revision);
            }

            /// <summary>
            /// Copy constructor; a revision is given a new SheetRevision object so the two sheets
            /// do not share one.
            /// </summary>
            public Sheet(Marker.Sheet other)
            {
                Name = other.Name;
                Number = other.Number;
                Id = other.Id;
                Guid = other.Guid;
                ViewCenter = other.ViewCenter;
                ViewScale = other.ViewScale;
                ViewMarker = other.ViewMarker;
                PortId = other.PortId;
                Position3d = other.Position3d;
                Is3d = other.Is3d;
                Aspect = other.Aspect;
                UUID = other.UUID;
                IsExistBind = other.IsExistBind;
                Position3dBind = other.Position3dBind;
                if(other.Revision != null)
                    Revision = new Marker.SheetRevision(other.Revision);
            }
            /// <summary>
            /// Builds the revision from UUID alone, with a null project revision and no link.
            /// </summary>
            public Sheet(string name, string number, int id, string guid, vim.Marker.Vector2 viewCenter, float viewScale, vim.Marker.Vector2 viewMarker, string portId, vim.Vector3 position3d, bool is3d, float aspect, string UUID)
            {
                Name = name;
                Number = number;
                Id = id;
                Guid = guid;
                ViewCenter = viewCenter;
                ViewScale = viewScale;
                ViewMarker = viewMarker;
                PortId = portId;
                Position3d = position3d;
                Is3d = is3d;
                Aspect = aspect;
                this.UUID = UUID;
                Revision = new Marker.SheetRevision(UUID, null, null);
            }
            /// <summary>
            /// The sheet's UUID is taken from the revision, so revision must not be null.
            /// </summary>
            public Sheet(string name, string number, int id, string guid, vim.Marker.Vector2 viewCenter, float viewScale, vim.Marker.Vector2 viewMarker, string portId, vim.Vector3 position3d, bool is3d, float aspect, SheetRevision revision)
            {
                Name = name;
                Number = number;
                Id = id;
                Guid = guid;
                ViewCenter = viewCenter;
                ViewScale = viewScale;
                ViewMarker = viewMarker;
                PortId = portId;
                Position3d = position3d;
                Is3d = is3d;
                Aspect = aspect;
                UUID = revision.uuid;
                Revision = new Marker.SheetRevision(revision);
            }
            /// <summary>
            /// Converts the view center and marker into Marker Vector2 values and copies the bind
            /// flag and bind position.
            /// </summary>
            public Sheet(vim.SMarker.Sheet s)
            {
                Name = s.name;
                Number = s.number;
                Id = s.id;
                Guid = s.guid;
                ViewCenter = new Marker.Vector2(s.viewCenter);
                ViewScale = s.viewScale;
                ViewMarker = new Marker.Vector2(s.viewMarker);
                PortId = s.portId;
                Position3d = s.position3d;
                Is3d = s.is3d;
                Aspect = s.aspect;
                UUID = s.uuid;
                IsExistBind = s.exist_bind;
                Position3dBind = s.position3d_bind;
            }
        }
    }
}

/*
 * Turns JSON comment records into Comment objects, and keeps a marker's Guid fields and their
 * string copies in step. CommentsFromJson walks a JSON array and hands each element to
 * CommentFromJson. That method reads every known key on its own, so a missing or unreadable key
 * leaves the matching Comment field at its default. For a "diff" object it fills two Diff values,
 * old and new, and sets a Marker.Field bit in differences for each key it sees; the "errors" array
 * goes through str2field to set bits in errTime and errPermission. The update_* pairs convert
 * between Guid values and guid strings, BeforeSerialize and AfterDeserialize run them in the
 * direction each step needs, and ClearLinks resets link structs on the marker's snapshot and on
 * each comment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ICSharpCode.SharpZipLib.Zip;
using LitJson;
using amazon.lib;

namespace vim
{
    public partial class SMarker
    {
        /// <summary>
        /// Builds one Comment from one JSON object. Every key is optional and read independently,
        /// so a record holding only "text" yields a Comment whose other fields keep their
        /// constructor defaults. Bad dates, bad base64 payloads and failed binary decodes are
        /// caught per field rather than aborting the whole comment, so one broken value loses only
        /// that value.
        /// </summary>
        public static Comment CommentFromJson(JsonData json)
        {
            // A fresh Comment is made on each call; nothing built here is shared with other
            // comments.
            Comment comment = new Comment();
            // s is the string out-target reused by every string lookup; each use reads it only
            // inside the branch where TryGetValue has just succeeded.
            string s;

            // update_GUID is called only when a uuid was read, right after guid is assigned; a
            // record without "uuid" never has it called here.
            if (json.TryGetValue("uuid", out s)) { comment.guid = s; comment.update_GUID(); }
            // Example: "file" gives Attachment and "diff" gives Differences, while any other
            // string, such as "note", falls to Text. If the key is missing entirely, the
            // constructor's type is kept.
            if (json.TryGetValue("type", out s)) {
                if      ("file"  .Equals(s)) comment.type = Comment.CommentType.Attachment;
                else if ("markup".Equals(s)) comment.type = Comment.CommentType.Markups;
                else if ("diff"  .Equals(s)) comment.type = Comment.CommentType.Differences;
                else  comment.type = Comment.CommentType.Text;
            }
            // These out-targets are reused across many keys below. Each value is read only in the
            // branch where its TryGetValue call succeeded, so a value left over from an earlier
            // key is never applied.
            int    intVal;
            float  floatVal;
            JsonData subJson;
            // The author is a nested object and only its "email" is kept; an author object without
            // "email" leaves author unchanged.
            if (json.TryGetValue("author", out subJson)) {
                if (subJson.TryGetValue("email", out s)) comment.author = s;
            }
            // Parsing uses the invariant format info, so the result does not depend on the
            // machine's locale. If Parse throws, the empty catch leaves created at its previous
            // value; a parsed value equal to dateZero is normalized to DateTime.MinValue.
            if (json.TryGetValue("created", out s)) {
                try {
                    comment.created = DateTime.Parse(s, DateTimeFormatInfo.InvariantInfo);
                    if (comment.created == dateZero)
                        comment.created = DateTime.MinValue;
                } catch { }
            }
            // id and size are taken through the int overload of TryGetValue and are set only when
            // that call succeeds.
            if (json.TryGetValue("id", out intVal)) {
                comment.id = intVal;
            }
            if (json.TryGetValue("reporter", out s)) {
                comment.reporter = s;
            }
            // text, reporter, filename and mimetype are plain string copies with no checks on
            // their content.
            if (json.TryGetValue("text", out s)) {
                comment.text = s;
            }
            if (json.TryGetValue("filename", out s)) {
                comment.filename = s;
            }
            if (json.TryGetValue("mimetype", out s)) {
                comment.mime_type = s;
            }
            if (json.TryGetValue("size", out intVal)) {
                comment.size = intVal;
            }
            // "preview" may be present as JSON null; the null check lets that case pass without
            // touching links, and original and small are each copied only when present.
            if (json.TryGetValue("preview", out subJson)) {
                if (subJson != null) {
                    if (subJson.TryGetValue("original", out s)) comment.links.original = s;
                    if (subJson.TryGetValue("small",    out s)) comment.links.small    = s;
                }
            }
            if (json.TryGetValue("markup", out subJson)) {
                if (subJson != null) {
                    // The subtree is written back to text with ToJson and mapped again by
                    // JsonMapper into List<Markup>. This round trip is how a raw JsonData node
                    // becomes typed objects throughout this method.
                    comment.markups = (List<Markup>)(LitJson.JsonMapper.TryToObject<List<Markup>>(subJson.ToJson()));
                }
            }
            // background and backgroundType are stored as sub_markups and sub_markups_type.
            if (json.TryGetValue("background", out s)) {
                comment.sub_markups = s;
            }
            if (json.TryGetValue("backgroundType", out intVal)) {
                comment.sub_markups_type = intVal;
            }
            // The value is base64 text holding a binary InternalProperties payload. Both a bad
            // base64 string and a failed Deserialize are caught, and internal_properties keeps its
            // previous value.
            if (json.TryGetValue("internalProperties", out s)) {
                try {
                    comment.internal_properties = InternalProperties.Deserialize(Convert.FromBase64String(s));
                } catch {
                }
            }
            // The flag arrives as an integer: any nonzero value, such as 2, becomes true, and only
            // 0 gives false.
            if (json.TryGetValue("clashSync", out intVal)) {
                comment.clash_sync = intVal != 0;
            }
            // rClashSync follows the same integer-to-bool rule as clashSync.
            if (json.TryGetValue("rClashSync", out intVal)) {
                comment.rclash_sync = intVal != 0;
            }
            // A non-null "diff" object always gets two new Diff instances, even if it holds no
            // known key, so prev_marker and new_marker are non-null whenever "diff" is a non-null
            // value. Each known key below adds its own Marker.Field bit to differences, then fills
            // "old" and "new" separately.
            if (json.TryGetValue("diff", out subJson)) {
                if (subJson != null) {
                    comment.prev_marker = new Diff();
                    comment.new_marker  = new Diff();
                    JsonData diffJson;
                    // The bit is set as soon as the key is present and non-null, even if neither
                    // "old" nor "new" is inside. In that case differences marks the field while
                    // both Diff values keep their defaults.
                    if (subJson.TryGetValue("reporter", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Reporter;
                        if (diffJson.TryGetValue("old", out s)) comment.prev_marker.reporter = s;
                        if (diffJson.TryGetValue("new", out s)) comment.new_marker.reporter  = s;
                    }
                    JsonData arrayJson;
                    // The "old" and "new" line lists are mapped through the same ToJson round
                    // trip; a missing or null side leaves that Diff's lines untouched.
                    if (subJson.TryGetValue("lines", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Lines;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null) comment.prev_marker.lines = (List<Line>)LitJson.JsonMapper.TryToObject<List<Line>>(arrayJson.ToJson());
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null) comment.new_marker.lines  = (List<Line>)LitJson.JsonMapper.TryToObject<List<Line>>(arrayJson.ToJson());
                    }
                    if (subJson.TryGetValue("title", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Title;
                        if (diffJson.TryGetValue("old", out s)) comment.prev_marker.title = s;
                        if (diffJson.TryGetValue("new", out s)) comment.new_marker.title  = s;
                    }
                    // The status strings are turned into enum values by toStatusEnum.
                    if (subJson.TryGetValue("status", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Status;
                        if (diffJson.TryGetValue("old", out s)) comment.prev_marker.status = toStatusEnum(s);
                        if (diffJson.TryGetValue("new", out s)) comment.new_marker.status  = toStatusEnum(s);
                        // statusAuto is looked at only inside the status branch. A diff carrying
                        // statusAuto without status changes neither Diff and sets no bit of its
                        // own. Reusing diffJson here is harmless because the status values have
                        // already been read.
                        if (subJson.TryGetValue("statusAuto", out diffJson) && diffJson != null) {
                            if (diffJson.TryGetValue("old", out intVal)) comment.prev_marker.status_auto = intVal != 0;
                            if (diffJson.TryGetValue("new", out intVal)) comment.new_marker.status_auto  = intVal != 0;
                        }
                    }
                    // The priority strings are turned into enum values by toPriorityEnum.
                    if (subJson.TryGetValue("priority", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Priority;
                        if (diffJson.TryGetValue("old", out s)) comment.prev_marker.priority = toPriorityEnum(s);
                        if (diffJson.TryGetValue("new", out s)) comment.new_marker.priority  = toPriorityEnum(s);
                    }
                    // The JSON key "assignee" sets the Assigned bit and the assigned field.
                    if (subJson.TryGetValue("assignee", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Assigned;
                        if (diffJson.TryGetValue("old", out s)) comment.prev_marker.assigned = s;
                        if (diffJson.TryGetValue("new", out s)) comment.new_marker.assigned  = s;
                    }
                    // watchers and tags hold plain string lists, mapped through the round trip.
                    if (subJson.TryGetValue("watchers", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Watchers;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null) comment.prev_marker.watchers = (List<string>)LitJson.JsonMapper.TryToObject<List<string>>(arrayJson.ToJson());
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null) comment.new_marker.watchers  = (List<string>)LitJson.JsonMapper.TryToObject<List<string>>(arrayJson.ToJson());
                    }
                    if (subJson.TryGetValue("visibility", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Visibility;
                        // 0 maps to Watchers and any other integer, such as 1 or 5, maps to All; a
                        // missing value leaves the Diff's default.
                        if (diffJson.TryGetValue("old", out intVal)) {
                            if (intVal == 0) comment.prev_marker.visibility = VisibilityEnum.Watchers;
                            else             comment.prev_marker.visibility = VisibilityEnum.All;
                        }
                        if (diffJson.TryGetValue("new", out intVal)) {
                            if (intVal == 0) comment.new_marker.visibility = VisibilityEnum.Watchers;
                            else             comment.new_marker.visibility = VisibilityEnum.All;
                        }
                    }
                    if (subJson.TryGetValue("tags", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Tags;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null) comment.prev_marker.tags = (List<string>)LitJson.JsonMapper.TryToObject<List<string>>(arrayJson.ToJson());
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null) comment.new_marker.tags  = (List<string>)LitJson.JsonMapper.TryToObject<List<string>>(arrayJson.ToJson());
                    }
                    // Deadlines follow the same rule as created: invariant parse, dateZero becomes
                    // DateTime.MinValue, and a parse failure leaves the previous value.
                    if (subJson.TryGetValue("deadline", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Deadline;
                        if (diffJson.TryGetValue("old", out s)) {
                            try {
                                comment.prev_marker.deadline = DateTime.Parse(s, DateTimeFormatInfo.InvariantInfo);
                                if (comment.prev_marker.deadline == dateZero)
                                    comment.prev_marker.deadline = DateTime.MinValue;
                            } catch { }
                        }
                        if (diffJson.TryGetValue("new", out s)) {
                            try {
                                comment.new_marker.deadline = DateTime.Parse(s, DateTimeFormatInfo.InvariantInfo);
                                if (comment.new_marker.deadline == dateZero)
                                    comment.new_marker.deadline = DateTime.MinValue;
                            } catch { }
                        }
                    }
                    if (subJson.TryGetValue("bind3d", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Bind3d;
                        // Only an object, not an array, is handed to Bind3dFromJson. An exception
                        // from it is logged with its message and bind3d is left as it was, so a
                        // broken bind3d does not stop the remaining keys.
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            try {
                                comment.prev_marker.bind3d = Bind3dFromJson(arrayJson);
                            } catch (Exception e) {
                                Log.Write("Error parsing prev Bind3d : {0}", e.Message);
                            }
                        }
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            try {
                                comment.new_marker.bind3d = Bind3dFromJson(arrayJson);
                            } catch (Exception e) {
                                Log.Write("Error parsing new Bind3d : {0}", e.Message);
                            }
                        }
                    }
                    // camera and snapshot are single objects mapped through the round trip into
                    // CameraTransform and Snapshot.
                    if (subJson.TryGetValue("camera", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Camera;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null) comment.prev_marker.camera = (CameraTransform)(LitJson.JsonMapper.TryToObject<CameraTransform>(arrayJson.ToJson()));
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null) comment.new_marker.camera = (CameraTransform)(LitJson.JsonMapper.TryToObject<CameraTransform>(arrayJson.ToJson()));
                    }
                    if (subJson.TryGetValue("snapshot", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Snapshot;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null) comment.prev_marker.snapshot = (Snapshot)(LitJson.JsonMapper.TryToObject<Snapshot>(arrayJson.ToJson()));
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null) comment.new_marker.snapshot = (Snapshot)(LitJson.JsonMapper.TryToObject<Snapshot>(arrayJson.ToJson()));
                    }
                    if (subJson.TryGetValue("selections", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Selections;
                        // Two encodings are accepted. A JSON array maps directly to
                        // List<Selection>, while an object is read as a Base64Wrap whose
                        // protoBase64 text is decoded and passed to SelectionStorage. An empty or
                        // missing protoBase64, or a failed decode, leaves selections unchanged.
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null) {
                            if (arrayJson.IsArray) {
                                comment.prev_marker.selections = (List<Selection>)(LitJson.JsonMapper.TryToObject<List<Selection>>(arrayJson.ToJson()));
                            } else {
                                Base64Wrap base64buf = (Base64Wrap)(LitJson.JsonMapper.TryToObject<Base64Wrap>(arrayJson.ToJson()));
                                if (!String.IsNullOrEmpty(base64buf.protoBase64)) {
                                    try {
                                        comment.prev_marker.selections = SelectionStorage.Deserialize(Convert.FromBase64String(base64buf.protoBase64)).GetSelection();
                                    } catch {
                                    }
                                }
                            }
                        }
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null) {
                            if (arrayJson.IsArray) {
                                comment.new_marker.selections = (List<Selection>)(LitJson.JsonMapper.TryToObject<List<Selection>>(arrayJson.ToJson()));
                            } else {
                                Base64Wrap base64buf = (Base64Wrap)(LitJson.JsonMapper.TryToObject<Base64Wrap>(arrayJson.ToJson()));
                                if (!String.IsNullOrEmpty(base64buf.protoBase64)) {
                                    try {
                                        comment.new_marker.selections = SelectionStorage.Deserialize(Convert.FromBase64String(base64buf.protoBase64)).GetSelection();
                                    } catch {
                                    }
                                }
                            }
                        }
                    }
                    // selectionNames uses the same array-or-wrapper choice as selections, with
                    // SelectionNameStorage for the encoded form.
                    if (subJson.TryGetValue("selectionNames", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.SelectionNames;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null) {
                            if (arrayJson.IsArray) {
                                comment.prev_marker.selection_names = (List<SelectionName>)(LitJson.JsonMapper.TryToObject<List<SelectionName>>(arrayJson.ToJson()));
                            } else {
                                Base64Wrap base64buf = (Base64Wrap)(LitJson.JsonMapper.TryToObject<Base64Wrap>(arrayJson.ToJson()));
                                if (!String.IsNullOrEmpty(base64buf.protoBase64)) {
                                    try {
                                        comment.prev_marker.selection_names = SelectionNameStorage.Deserialize(Convert.FromBase64String(base64buf.protoBase64)).GetSelection();
                                    } catch {
                                    }
                                }
                            }
                        }
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null) {
                            if (arrayJson.IsArray) {
                                comment.new_marker.selection_names = (List<SelectionName>)(LitJson.JsonMapper.TryToObject<List<SelectionName>>(arrayJson.ToJson()));
                            } else {
                                Base64Wrap base64buf = (Base64Wrap)(LitJson.JsonMapper.TryToObject<Base64Wrap>(arrayJson.ToJson()));
                                if (!String.IsNullOrEmpty(base64buf.protoBase64)) {
                                    try {
                                        comment.new_marker.selection_names = SelectionNameStorage.Deserialize(Convert.FromBase64String(base64buf.protoBase64)).GetSelection();
                                    } catch {
                                    }
                                }
                            }
                        }
                    }
                    if (subJson.TryGetValue("visualOperations", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.VisualOperations;
                        // Here the value is a bare base64 string rather than a wrapper object;
                        // decode and Deserialize failures are swallowed.
                        if (diffJson.TryGetValue("old", out s)) {
                            try {
                                comment.prev_marker.visual_operations = VisualOperations.Deserialize(Convert.FromBase64String(s));
                            } catch {
                            }
                        }
                        if (diffJson.TryGetValue("new", out s)) {
                            try {
                                comment.new_marker.visual_operations = VisualOperations.Deserialize(Convert.FromBase64String(s));
                            } catch {
                            }
                        }
                    }
                    // Section cuts map to a List<Plane>; sheet and compareSheet below map single
                    // objects the same way.
                    if (subJson.TryGetValue("sectioncuts", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Sectioncuts;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null) comment.prev_marker.sectioncuts = (List<Plane>)(LitJson.JsonMapper.TryToObject<List<Plane>>(arrayJson.ToJson()));
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null) comment.new_marker.sectioncuts = (List<Plane>)(LitJson.JsonMapper.TryToObject<List<Plane>>(arrayJson.ToJson()));
                    }
                    if (subJson.TryGetValue("sheet", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Sheet;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null) comment.prev_marker.sheet = (Sheet)(LitJson.JsonMapper.TryToObject<Sheet>(arrayJson.ToJson()));
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null) comment.new_marker.sheet = (Sheet)(LitJson.JsonMapper.TryToObject<Sheet>(arrayJson.ToJson()));
                    }
                    if (subJson.TryGetValue("compareSheet", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.CompareSheet;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null) comment.prev_marker.compare_sheet = (CompareSheet)(LitJson.JsonMapper.TryToObject<CompareSheet>(arrayJson.ToJson()));
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null) comment.new_marker.compare_sheet = (CompareSheet)(LitJson.JsonMapper.TryToObject<CompareSheet>(arrayJson.ToJson()));
                    }
                    // Array values are skipped. An object with a "protoBase64" key is decoded
                    // through ClashStorage, and an object without that key is mapped field by
                    // field as a Clash. Whether the key is present, not its content, picks the
                    // branch, so an invalid protoBase64 leaves clash unchanged instead of falling
                    // back to mapping.
                    if (subJson.TryGetValue("clashes", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Clash;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            string base64string;
                            if (arrayJson.TryGetValue("protoBase64", out base64string)) {
                                try {
                                    comment.prev_marker.clash = ClashStorage.Deserialize(Convert.FromBase64String(base64string)).GetClash();
                                } catch {
                                }
                            } else {
                                comment.prev_marker.clash = (Clash)(LitJson.JsonMapper.TryToObject<Clash>(arrayJson.ToJson()));
                            }
                        }
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            string base64string;
                            if (arrayJson.TryGetValue("protoBase64", out base64string)) {
                                try {
                                    comment.new_marker.clash = ClashStorage.Deserialize(Convert.FromBase64String(base64string)).GetClash();
                                } catch {
                                }
                            } else {
                                comment.new_marker.clash = (Clash)(LitJson.JsonMapper.TryToObject<Clash>(arrayJson.ToJson()));
                            }
                        }
                    }
                    // This uses the same two-way choice as clashes, with RClashStorage and RClash.
                    if (subJson.TryGetValue("rClashes", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.RClash;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            string base64string;
                            if (arrayJson.TryGetValue("protoBase64", out base64string)) {
                                try {
                                    comment.prev_marker.rclash = RClashStorage.Deserialize(Convert.FromBase64String(base64string)).GetClash();
                                } catch {
                                }
                            } else {
                                comment.prev_marker.rclash = (RClash)(LitJson.JsonMapper.TryToObject<RClash>(arrayJson.ToJson()));
                            }
                        }
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            string base64string;
                            if (arrayJson.TryGetValue("protoBase64", out base64string)) {
                                try {
                                    comment.new_marker.rclash = RClashStorage.Deserialize(Convert.FromBase64String(base64string)).GetClash();
                                } catch {
                                }
                            } else {
                                comment.new_marker.rclash = (RClash)(LitJson.JsonMapper.TryToObject<RClash>(arrayJson.ToJson()));
                            }
                        }
                    }
                    // This is the same choice again, but the encoded path calls
                    // VisSelect.Deserialize directly with no storage wrapper; colorSelection and
                    // phaseSelection below follow this pattern.
                    if (subJson.TryGetValue("visibilitySelection", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.VisSelect;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            string base64string;
                            if (arrayJson.TryGetValue("protoBase64", out base64string)) {
                                try {
                                    comment.prev_marker.vis_select = VisSelect.Deserialize(Convert.FromBase64String(base64string));
                                } catch {
                                }
                            } else {
                                comment.prev_marker.vis_select = (VisSelect)(LitJson.JsonMapper.TryToObject<VisSelect>(arrayJson.ToJson()));
                            }
                        }
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            string base64string;
                            if (arrayJson.TryGetValue("protoBase64", out base64string)) {
                                try {
                                    comment.new_marker.vis_select = VisSelect.Deserialize(Convert.FromBase64String(base64string));
                                } catch {
                                }
                            } else {
                                comment.new_marker.vis_select = (VisSelect)(LitJson.JsonMapper.TryToObject<VisSelect>(arrayJson.ToJson()));
                            }
                        }
                    }
                    if (subJson.TryGetValue("colorSelection", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.ColorSelect;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            string base64string;
                            if (arrayJson.TryGetValue("protoBase64", out base64string)) {
                                try {
                                    comment.prev_marker.color_select = ColorSelect.Deserialize(Convert.FromBase64String(base64string));
                                } catch {
                                }
                            } else {
                                comment.prev_marker.color_select = (ColorSelect)(LitJson.JsonMapper.TryToObject<ColorSelect>(arrayJson.ToJson()));
                            }
                        }
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            string base64string;
                            if (arrayJson.TryGetValue("protoBase64", out base64string)) {
                                try {
                                    comment.new_marker.color_select = ColorSelect.Deserialize(Convert.FromBase64String(base64string));
                                } catch {
                                }
                            } else {
                                comment.new_marker.color_select = (ColorSelect)(LitJson.JsonMapper.TryToObject<ColorSelect>(arrayJson.ToJson()));
                            }
                        }
                    }
                    if (subJson.TryGetValue("phaseSelection", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.PhaseSelect;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            string base64string;
                            if (arrayJson.TryGetValue("protoBase64", out base64string)) {
                                try {
                                    comment.prev_marker.phase_select = PhaseSelect.Deserialize(Convert.FromBase64String(base64string));
                                } catch {
                                }
                            } else {
                                comment.prev_marker.phase_select = (PhaseSelect)(LitJson.JsonMapper.TryToObject<PhaseSelect>(arrayJson.ToJson()));
                            }
                        }
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            string base64string;
                            if (arrayJson.TryGetValue("protoBase64", out base64string)) {
                                try {
                                    comment.new_marker.phase_select = PhaseSelect.Deserialize(Convert.FromBase64String(base64string));
                                } catch {
                                }
                            } else {
                                comment.new_marker.phase_select = (PhaseSelect)(LitJson.JsonMapper.TryToObject<PhaseSelect>(arrayJson.ToJson()));
                            }
                        }
                    }
                    // Inside a diff, internalProperties uses the same bare base64 string rule as
                    // the top-level key.
                    if (subJson.TryGetValue("internalProperties", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.InternalProperties;
                        if (diffJson.TryGetValue("old", out s)) {
                            try {
                                comment.prev_marker.internal_properties = InternalProperties.Deserialize(Convert.FromBase64String(s));
                            } catch {
                            }
                        }
                        if (diffJson.TryGetValue("new", out s)) {
                            try {
                                comment.new_marker.internal_properties = InternalProperties.Deserialize(Convert.FromBase64String(s));
                            } catch {
                            }
                        }
                    }
                    // The stamp color is stored as the raw integer, with no conversion.
                    if (subJson.TryGetValue("stampColor", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.StampColor;
                        if (diffJson.TryGetValue("old", out intVal)) comment.prev_marker.stamp_color  = intVal;
                        if (diffJson.TryGetValue("new", out intVal)) comment.new_marker.stamp_color   = intVal;
                    }
                    if (subJson.TryGetValue("stampAbbr", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.StampAbbr;
                        if (diffJson.TryGetValue("old", out s)) comment.prev_marker.stamp_abbr = s;
                        if (diffJson.TryGetValue("new", out s)) comment.new_marker.stamp_abbr  = s;
                    }
                    // The stamp scale is read through the float overload, so its old and new
                    // values are set only when they read as floats.
                    if (subJson.TryGetValue("stampScale", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.StampScale;
                        if (diffJson.TryGetValue("old", out floatVal)) comment.prev_marker.stamp_scale = floatVal;
                        if (diffJson.TryGetValue("new", out floatVal)) comment.new_marker.stamp_scale  = floatVal;
                    }
                    // pin and procore accept only objects; an array value is skipped while the
                    // Field bit is still set.
                    if (subJson.TryGetValue("pin", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Pin;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            comment.prev_marker.pin = (Pin)(LitJson.JsonMapper.TryToObject<Pin>(arrayJson.ToJson()));
                        }
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            comment.new_marker.pin = (Pin)(LitJson.JsonMapper.TryToObject<Pin>(arrayJson.ToJson()));
                        }
                    }
                    if (subJson.TryGetValue("procore", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Procore;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            comment.prev_marker.procore = (Procore)(LitJson.JsonMapper.TryToObject<Procore>(arrayJson.ToJson()));
                        }
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null && !arrayJson.IsArray) {
                            comment.new_marker.procore = (Procore)(LitJson.JsonMapper.TryToObject<Procore>(arrayJson.ToJson()));
                        }
                    }
                    // cdeLinks is the opposite case: only arrays are accepted. Each accepted side
                    // gets a new CDELinks container whose items come from CDELinkWrap.fromWrap
                    // over the mapped wrapper list, so an object value leaves cde_links unchanged.
                    if (subJson.TryGetValue("cdeLinks", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.CDELinks;
                        if (diffJson.TryGetValue("old", out arrayJson) && arrayJson != null && arrayJson.IsArray) {
                            comment.prev_marker.cde_links = new CDELinks();
                            comment.prev_marker.cde_links.items = CDELinkWrap.fromWrap((List<CDELinkWrap>)(LitJson.JsonMapper.TryToObject<List<CDELinkWrap>>(arrayJson.ToJson())));
                        }
                        if (diffJson.TryGetValue("new", out arrayJson) && arrayJson != null && arrayJson.IsArray) {
                            comment.new_marker.cde_links = new CDELinks();
                            comment.new_marker.cde_links.items = CDELinkWrap.fromWrap((List<CDELinkWrap>)(LitJson.JsonMapper.TryToObject<List<CDELinkWrap>>(arrayJson.ToJson())));
                        }
                    }
                    // The JSON key "positionProperties" is stored in prop and flagged as
                    // Marker.Field.Prop, using the same base64 rule as internalProperties.
                    if (subJson.TryGetValue("positionProperties", out diffJson) && diffJson != null) {
                        comment.differences |= Marker.Field.Prop;
                        if (diffJson.TryGetValue("old", out s)) {
                            try {
                                comment.prev_marker.prop = Prop.Deserialize(Convert.FromBase64String(s));
                            } catch {
                            }
                        }
                        if (diffJson.TryGetValue("new", out s)) {
                            try {
                                comment.new_marker.prop = Prop.Deserialize(Convert.FromBase64String(s));
                            } catch {
                            }
                        }
                    }
                }
            }
    
            // Each entry of "errors" may name a field together with a reason. Only "time" and
            // "permission" are used, and other reasons are ignored. Example:
            // [{"reason":"time","field":"title"},{"reason":"permission","field":"tags"}] sets
            // Title in errTime and Tags in errPermission. Bits are ORed in, so several entries
            // accumulate and repeats change nothing.
            if (json.TryGetValue("errors", out subJson) && subJson != null && subJson.IsArray) {
                for(int i = 0; i < subJson.Count; ++i) {
                    JsonData errJson = subJson[i];
                    string reason;
                    if (errJson.TryGetValue("reason", out reason)) {
                        if (reason == "time" || reason == "permission") {
                            // An entry with a used reason but no "field" key contributes nothing.
                            if (errJson.TryGetValue("field", out s)) {
                                Marker.Field tmpErrField = str2field(s);
                                // For an unknown name str2field returns Marker.Field.None; only
                                // results other than zero are added to the masks.
                                if(tmpErrField != 0) {
                                    if (reason == "time")  comment.errTime       |= tmpErrField;
                                    else                   comment.errPermission |= tmpErrField;
                                }
                            }
                        }
                    }
                }
            }
            // The comment is returned even if every key was missing or failed.
            return comment;
        }

        /// <summary>
        /// Maps the JSON key names used in diffs and error entries to their Marker.Field bits.
        /// Matching is exact and case-sensitive, so "Title" returns None. "version" maps to Header,
        /// which has no diff branch above, and "statusAuto" has no entry, so it cannot be named in
        /// an error.
        /// </summary>
        static Marker.Field str2field(string sfield) {
            switch(sfield) {
            case "reporter"             : return Marker.Field.Reporter;
            case "lines"                : return Marker.Field.Lines;
            case "title"                : return Marker.Field.Title;
            case "status"               : return Marker.Field.Status;
            case "priority"             : return Marker.Field.Priority;
            case "assignee"             : return Marker.Field.Assigned;
            case "watchers"             : return Marker.Field.Watchers;
            case "visibility"           : return Marker.Field.Visibility;
            case "tags"                 : return Marker.Field.Tags;
            case "deadline"             : return Marker.Field.Deadline;
            case "version"              : return Marker.Field.Header;
            case "bind3d"               : return Marker.Field.Bind3d;
            case "camera"               : return Marker.Field.Camera;
            case "snapshot"             : return Marker.Field.Snapshot;
            case "selections"           : return Marker.Field.Selections;
            case "sectioncuts"          : return Marker.Field.Sectioncuts;
            case "sheet"                : return Marker.Field.Sheet;
            case "clashes"              : return Marker.Field.Clash;
            case "visibilitySelection"  : return Marker.Field.VisSelect;
            case "colorSelection"       : return Marker.Field.ColorSelect;
            case "phaseSelection"       : return Marker.Field.PhaseSelect;
            case "internalProperties"   : return Marker.Field.InternalProperties;
            case "stampColor"           : return Marker.Field.StampColor;
            case "stampAbbr"            : return Marker.Field.StampAbbr;
            case "stampScale"           : return Marker.Field.StampScale;
            case "pin"                  : return Marker.Field.Pin;
            case "procore"              : return Marker.Field.Procore;
            case "cdeLinks"             : return Marker.Field.CDELinks;
            case "compareSheet"         : return Marker.Field.CompareSheet;
            case "visualOperations"     : return Marker.Field.VisualOperations;
            case "selectionNames"       : return Marker.Field.SelectionNames;
            case "rClashes"             : return Marker.Field.RClash;
            case "positionProperties"   : return Marker.Field.Prop;
            }
            return Marker.Field.None;
        }

        /// <summary>
        /// Returns null, not an empty list, when the input is not a JSON array, so callers must
        /// check for it; an empty array gives an empty list. Elements are converted in order by
        /// CommentFromJson, so output index i matches input index i.
        /// </summary>
        public static List<Comment> CommentsFromJson(JsonData json)
        {
            JsonData comments = json;
            if (comments.IsArray) {
                int length = comments.Count;
                // Capacity is preset to the array length, since exactly one comment is added per
                // element.
                List<Comment> list = new List<Comment>(length);
                for(int i = 0; i < length; ++i) {
                    Comment comment = CommentFromJson(comments[i]);
                    list.Add(comment);
                }
                return list;
            }
            else
                return null;
        }

        /// <summary>
        /// Copies the markups Guid into its string form only when it is non-empty; an empty Guid
        /// leaves the old string in place rather than clearing it.
        /// </summary>
        public void update_markup_guid() {
            if (markups_comment_GUID != Guid.Empty) markups_comment_guid = markups_comment_GUID.ToString();
        }

        /// <summary>
        /// This runs in the Guid-to-string direction, first for the marker's own id and then for
        /// the markups id.
        /// </summary>
        public void update_guid() {
            if (GUID != Guid.Empty) guid = GUID.ToString();
            update_markup_guid();
        }

        /// <summary>
        /// This runs in the string-to-Guid direction. A null or empty string, and any string the
        /// Guid constructor rejects such as "abc", give Guid.Empty, so markups_comment_GUID is
        /// always overwritten.
        /// </summary>
        public void update_markup_GUID() {
            if (String.IsNullOrEmpty(markups_comment_guid))
                markups_comment_GUID = Guid.Empty;
            else {
                try {
                    markups_comment_GUID = new Guid(markups_comment_guid);
                } catch {
                    markups_comment_GUID = Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Applies the same parse rule to the marker id, then to the markups id. Unlike
        /// update_guid, this always overwrites: a missing string clears the Guid.
        /// </summary>
        public void update_GUID() {
            if (String.IsNullOrEmpty(this.guid))
                this.GUID = Guid.Empty;
            else {
                try {
                    this.GUID = new Guid(this.guid);
                } catch {
                    this.GUID = Guid.Empty;
                }
            }
            update_markup_GUID();
        }

        /// <summary>
        /// Call this before writing the marker so the string fields carry the current Guid values.
        /// </summary>
        public void BeforeSerialize() {
            this.update_guid();
        }
        /// <summary>
        /// Call this after reading so the Guid fields are rebuilt from the loaded strings.
        /// </summary>
        public void AfterDeserialize() {
            this.update_GUID();
        }

        /// <summary>
        /// Replaces link structs with new default ones on the marker's snapshot, on every comment,
        /// and on the snapshots held in each comment's old and new Diff. A null snapshot, a null
        /// comments list and a null Diff are skipped.
        /// </summary>
        public void ClearLinks() {
            if (this.snapshot != null) this.snapshot.links = new Snapshot.LinksStruct();

            if (this.comments != null)
                foreach(Comment cmt in this.comments) {
                    cmt.links = new Comment.LinksStruct();
                    if ((cmt.prev_marker != null) && (cmt.prev_marker.snapshot != null)) cmt.prev_marker.snapshot.links = new Snapshot.LinksStruct();
                    if ((cmt.new_marker  != null) && (cmt.new_marker .snapshot != null)) cmt.new_marker .snapshot.links = new Snapshot.LinksStruct();
                }
        }
    }
}

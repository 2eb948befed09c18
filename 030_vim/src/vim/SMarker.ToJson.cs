/*
 * Turns a marker and its comment history into JSON through a LitJson JsonWriter. The marker writer
 * first copies type into proto3_type across the visibility and color group trees. It then writes
 * one property per field in a fixed order, each paired with that field's timestamp. Binary-backed
 * fields are packed to Base64 in normal output and written as plain JSON when debug is set. The
 * comment writer emits an array of objects whose body depends on the comment type; difference
 * comments carry an old/new pair for each bit set in the differences mask, mostly through
 * diffToJson, with the same Base64 or plain split. A small helper decodes a permission bitmask.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LitJson;
using ICSharpCode.SharpZipLib.Zip;

namespace vim
{
    public partial class SMarker
    {
        /// <summary>
        /// Copies type into proto3_type on this group and, depth first, on every descendant; a null
        /// group or null child list ends the walk at that branch.
        /// </summary>
        static void fix_proto3 (ColorGroup group)
        {
            if (group == null)
                return;
            // Only proto3_type is assigned and type is left alone, so running the walk again over
            // the same tree gives the same result; the recursion goes as deep as the group tree
            // does.
            group.proto3_type = group.type;
            if (group.childs != null) {
                foreach (ColorGroup child in group.childs)
                    fix_proto3 (child);
            }
        }

        /// <summary>
        /// Only the group trees of vis_select and color_select are touched; a null marker or null
        /// selection leaves nothing to do.
        /// </summary>
        static void fix_proto3 (SMarker sm)
        {
            if (sm == null)
                return;
            // phase_select and the other selections are not walked here, so their data is packed
            // exactly as it stands.
            if (sm.vis_select != null)
                fix_proto3 (sm.vis_select.group);
            if (sm.color_select != null)
                fix_proto3 (sm.color_select.group);
        }

        /// <summary>
        /// Shared zero-length array that the difference writer serializes as [] in place of a null
        /// lines, watchers or tags list; the shown code only reads it, so one instance serves every
        /// call.
        /// </summary>
        static object[] empty_array = new object[0];
        /// <summary>
        /// Writes one marker as a JSON object. When debug is false, binary-backed fields
        /// (selections, selection names, visual operations, clashes, rclashes, visibility, color
        /// and phase selections, internal properties, position properties) are packed as Base64;
        /// when debug is true they are written as plain JSON, and procore, comments and version are
        /// added. The all flag adds lines, and created too when not online.
        /// </summary>
        static void toJson(SMarker m, bool all, JsonWriter w, bool online, bool debug = false)
        {
            // Runs before any field is written so the Base64 payloads of vis_select and
            // color_select carry proto3_type equal to type for every group in the tree.
            fix_proto3 (m);
            // Everything down to the matching WriteObjectEnd lands inside this one object, so each
            // property below must be a complete name and value pair to keep the writer balanced.
            w.WriteObjectStart ();
            if (all)
            {
                // The creation time is written only for offline output; online output never
                // carries it.
                if (!online)
                {
                    // The creation time is passed as both the value and the timestamp argument, so
                    // its change time is the creation time itself.
                    toJson("created", m.created, m.created, w, online, false);
                }
                // Lines sit behind the all flag, so output made with all set to false never
                // contains them, whatever their value.
                toJson("lines", m.lines, m.t_lines, w, online, false);
            }
            // From here on, each call pairs a JSON name with a marker field and its matching
            // timestamp field. The last argument is false for every call except the snapshot,
            // which forwards debug.
            toJson("bind3d", m.bind3d, m._t_bind3d, w, online, false);
            toJson("camera", m.camera, m.t_camera, w, online, false);
            // A null selections list takes the plain path and is written as null by the generic
            // writer, so the Base64 wrapper is built only when there is data.
            if ( m.selections != null && !debug ) {
                // Packing runs in three steps: the list is wrapped in a storage object, that
                // object is serialized to bytes, and the bytes are Base64-encoded into protoBase64
                // of a Base64Wrap. The property value is therefore that wrapper, not the raw list.
                SelectionStorage st = new SelectionStorage (m.selections, true);
                byte[] buf = SelectionStorage.SerializeToBytes(st);
                Base64Wrap storage = new Base64Wrap();
                storage.protoBase64 = Convert.ToBase64String(buf);
                toJson("selections", storage, m.t_selections, w, online, false);
            }
            else {
                // Reached both for a null list and for debug output; in debug the full list object
                // is handed to the shared writer, so the output is readable but larger.
                toJson("selections", m.selections, m.t_selections, w, online, false);
            }
            if (m.selection_names != null && !debug)
            {
                // Same three-step packing as selections, with the names list wrapped in its own
                // storage type.
                SelectionNameStorage st = new SelectionNameStorage(m.selection_names, true);
                byte[] buf = SelectionNameStorage.SerializeToBytes(st);
                Base64Wrap storage = new Base64Wrap();
                storage.protoBase64 = Convert.ToBase64String(buf);
                toJson("selectionNames", storage, m.t_selection_names, w, online, false);
            }
            else
            {
                toJson("selectionNames", m.selection_names, m.t_selection_names, w, online, false);
            }
            if (m.visual_operations != null && !debug ) {
                // Unlike selections and clashes, the visual operations are serialized directly,
                // with no storage wrapper built around them first.
                byte[] buf = VisualOperations.SerializeToBytes (m.visual_operations);
                // Visual operations go out as a bare Base64 string, not inside a Base64Wrap object
                // like selections or clashes, so readers must expect both shapes.
                toJson("visualOperations", Convert.ToBase64String(buf), m.t_visual_operations, w, online, false);
            }
            else {
                toJson("visualOperations", m.visual_operations, m.t_visual_operations, w, online, false);
            }
            // Section cuts, sheet and compare sheet have no Base64 path; they go to the shared
            // writer as they are in both debug and normal output.
            toJson("sectioncuts", m.sectioncuts, m.t_sectioncuts, w, online, false);
            toJson("sheet", m.sheet, m.t_sheet, w, online, false);
            toJson("compareSheet", m.compare_sheet, m.t_compare_sheet, w, online, false);
            if (m.clash != null && !debug)
            {
                // Clashes here, and rclashes next, use the same wrap, serialize and encode
                // sequence as selections, each with its own storage type.
                ClashStorage st = new ClashStorage(m.clash, true);
                byte[] buf = ClashStorage.SerializeToBytes(st);
                Base64Wrap storage = new Base64Wrap();
                storage.protoBase64 = Convert.ToBase64String(buf);
                toJson("clashes", storage, m.t_clash, w, online, false);
            }
            else
            {
                toJson("clashes", m.clash, m.t_clash, w, online, false);
            }
            if (m.rclash != null && !debug)
            {
                RClashStorage st = new RClashStorage(m.rclash, true);
                byte[] buf = RClashStorage.SerializeToBytes(st);
                Base64Wrap storage = new Base64Wrap();
                storage.protoBase64 = Convert.ToBase64String(buf);
                toJson("rClashes", storage, m.t_rclash, w, online, false);
            }
            else {
                toJson("rClashes", m.rclash, m.t_rclash, w, online, false);
            }
            // This packing relies on fix_proto3 having run at the top of the method, so the
            // serialized groups carry proto3_type set from type.
            if ( m.vis_select != null && !debug ) {
                byte[] buf = VisSelect.SerializeToBytes (m.vis_select);
                Base64Wrap storage = new Base64Wrap();
                storage.protoBase64 = Convert.ToBase64String(buf);
                toJson("visibilitySelection", storage, m.t_vis_select, w, online, false);
            }
            else {
                toJson("visibilitySelection", m.vis_select, m.t_vis_select, w, online, false);
            }
            if (m.color_select != null && !debug)
            {
                // Like the visibility selection, the color selection is serialized directly and
                // its Base64 is put in a Base64Wrap.
                byte[] buf = ColorSelect.SerializeToBytes(m.color_select);
                Base64Wrap storage = new Base64Wrap();
                storage.protoBase64 = Convert.ToBase64String(buf);
                toJson("colorSelection", storage, m.t_color_select, w, online, false);
            }
            else {
                toJson("colorSelection", m.color_select, m.t_color_select, w, online, false);
            }
            if (m.phase_select != null && !debug)
            {
                // Phase selection takes the same wrapped Base64 form as the visibility and color
                // selections.
                byte[] buf = PhaseSelect.SerializeToBytes(m.phase_select);
                Base64Wrap storage = new Base64Wrap();
                storage.protoBase64 = Convert.ToBase64String(buf);
                toJson("phaseSelection", storage, m.t_phase_select, w, online, false);
            }
            else {
                toJson("phaseSelection", m.phase_select, m.t_phase_select, w, online, false);
            }
            // Reporter, title, status, priority, assignee, watchers, visibility, tags and deadline
            // need no special handling; each goes straight to the shared writer with its own
            // timestamp.
            toJson("reporter", m.reporter, m.t_reporter, w, online, false);
            toJson("title", m.title, m.t_title, w, online, false);
            toJson("status", m.status, m.t_status, w, online, false);
            // The auto-status flag shares the status timestamp, so it is always written as changed
            // whenever the status is.
            toJsonStatusAuto("statusAuto", m.status_auto, m.t_status, w, online, false);
            toJson("priority", m.priority, m.t_priority, w, online, false);
            toJson("assignee", m.assigned, m.t_assigned, w, online, false);
            toJson("watchers", m.watchers, m.t_watchers, w, online, false);
            toJson("visibility", m.visibility, m.t_visibility, w, online, false);
            toJson("tags", m.tags, m.t_tags, w, online, false);
            toJson("deadline", m.deadline, m.t_deadline, w, online, false);
            // The markup entry is written when either the list or its comment guid is present; a
            // null list is replaced by an empty one so the JSON always has an array here.
            if (m.markups != null || !String.IsNullOrEmpty(m.markups_comment_guid))
            {
                // Groups the markup list and its comment guid into one value, so both share a
                // single property and the markups timestamp.
                MarkupsAndGUID markup = new MarkupsAndGUID();
                markup.markups = m.markups;
                markup.guid = m.markups_comment_guid;
                // Only the wrapper's field is replaced. m.markups itself stays null, because
                // assigning to markup.markups does not touch the marker's field.
                if (markup.markups == null) {
                    markup.markups = new List<Markup>();
                }
                toJson("markup", markup, m.t_markups, w, online, false);
            }
            // With no snapshot, the snapshot, links and backgroundType properties are all left
            // out.
            if (m.snapshot != null)
            {
                // The links are detached so the snapshot is written without them, then emitted as
                // a separate top-level "links" property only when an original link exists; the
                // original links are put back on the snapshot once it has been written.
                Snapshot.LinksStruct saved_links = m.snapshot.links;
                // An empty links value is swapped in before the snapshot is written, so the links
                // do not appear inside it.
                m.snapshot.links = new Snapshot.LinksStruct ();
                toJson("snapshot", m.snapshot, m.t_snapshot, w, online, debug);
                // Restored right after writing, so the marker holds its own links again once this
                // method moves on.
                m.snapshot.links = saved_links;
                if (!string.IsNullOrEmpty (saved_links.original))
                {
                    // This overload is called with no timestamp argument, unlike the field writes
                    // above.
                    toJson("links", saved_links, w);
                }
                // Uses the snapshot timestamp because the background type lives inside the
                // snapshot.
                toJson("backgroundType", m.snapshot.sub_markups_type, m.t_snapshot, w, online, false);
            }
            
            if (m.internal_properties != null && !debug)
            {
                // Serialized directly, with no storage wrapper built first.
                byte[] buf = InternalProperties.SerializeToBytes(m.internal_properties);
                // Internal properties are written as a bare Base64 string, like visual operations
                // and position properties.
                toJson("internalProperties", Convert.ToBase64String(buf), m.t_internal_properties, w, online, false);
            }
            else {
                toJson("internalProperties", m.internal_properties, m.t_internal_properties, w, online, false);
            }
            // Stamp color, abbreviation and scale and the pin go to the shared writer unchanged in
            // both modes.
            toJson("stampColor", m.stamp_color, m.t_stamp_color, w, online, false);
            toJson("stampAbbr", m.stamp_abbr, m.t_stamp_abbr, w, online, false);
            toJson("stampScale", m.stamp_scale, m.t_stamp_scale, w, online, false);
            toJson("pin", m.pin, m.t_pin, w, online, false);
            // Procore data appears only in debug output; normal output never includes it.
            if (debug && m.procore != null)
            {
                toJson("procore", m.procore, m.t_procore, w, online, false);
            }
            // CDE links are written whole here, while the difference writer reduces them to
            // wrapped item lists.
            toJson("cdeLinks", m.cde_links, m.t_cde_links, w, online, false);

            if (m.prop != null && !debug)
            {
                // Position properties are serialized directly and written as a bare Base64 string,
                // with no Base64Wrap.
                byte[] buf = Prop.SerializeToBytes(m.prop);
                toJson("positionProperties", Convert.ToBase64String(buf), m.t_prop, w, online, false);
            }
            else
            {
                toJson("positionProperties", m.prop, m.t_prop, w, online, false);
            }

            // Comments and version are written only in debug output; in normal output the comment
            // history is produced separately by ToJson(List<Comment>, ...).
            if (debug && m.comments != null )
            {
                w.WritePropertyName("comments");
                // The comment array is nested as the value of "comments" inside this marker
                // object. It uses the same writer and the same debug flag, which is true here, so
                // the nested comments also get plain rather than Base64 fields.
                toJson (m.comments, w, online, debug);
            }

            if (debug)
            {
                w.WritePropertyName("version");
                // Written through JsonMapper directly with no timestamp, unlike the fields above.
                JsonMapper.ToJson(m.version, w);
            }
            // Closes the object opened at the start; nothing may be written to w for this marker
            // after it.
            w.WriteObjectEnd ();
        }
        /// <summary>
        /// Serializes a comment list as a JSON array. test_error appends trailing text after the
        /// closing bracket, so the result is not valid JSON when it is set.
        /// </summary>
        public static string ToJson( List<Comment> list, bool online, bool debug = false, bool test_error = false)
        {
            // A JsonWriter built with no arguments collects its text in memory, and ToString
            // returns everything written so far.
            JsonWriter w = new JsonWriter ();
            // debug is forwarded, so the Base64 packing of internal properties and difference
            // fields follows the same switch as in marker output.
            toJson (list, w, online, debug);
            if (test_error)
                return w.ToString () + " test_error]";
            return w.ToString ();
        }

        /// <summary>
        /// Each comment becomes an object with a uuid, optional created/reporter/sync flags and a
        /// type-specific body; a null list throws on enumeration.
        /// </summary>
        static void toJson( List<Comment> list, JsonWriter w, bool online, bool debug)
        {
            w.WriteArrayStart ();
            // Every comment opens and closes its own object and always gets uuid and type
            // properties; the other properties depend on which fields are set and on the type.
            foreach (Comment c in list) {
                w.WriteObjectStart ();
                w.WritePropertyName ("uuid");
                w.Write (c.guid);
                // DateTime.MinValue marks an unset creation time and is skipped; a set time is
                // written as invariant-culture "yyyy-MM-dd HH:mm:ss", e.g. "2021-03-04 05:06:07",
                // and only offline.
                if (c.created != DateTime.MinValue) {
                    if (!online) {
                        w.WritePropertyName ("created");
                        // JsonMapper writes the formatted time as a quoted JSON string value.
                        JsonMapper.ToJson (
                            c.created.ToString ("yyyy-MM-dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo), w);
                    }
                }
                // A null reporter leaves the property out entirely rather than writing null.
                if (c.reporter != null) {
                    w.WritePropertyName ("reporter");
                    w.Write (c.reporter);
                }
                // Sync flags are written as 1 only when set and are left out otherwise, never
                // written as 0.
                if (c.clash_sync) {
                    w.WritePropertyName("clashSync");
                    w.Write(1);
                }
                if (c.rclash_sync) {
                    w.WritePropertyName("rClashSync");
                    w.Write(1);
                }
                w.WritePropertyName ("type");
                // A comment type not listed here still gets the "type" property name but no value,
                // which leaves the writer expecting a value before the object end.
                switch (c.type) {
                case Comment.CommentType.Text:
                    // The type value is the string "text"; the other cases write "file", "markup"
                    // or "diff".
                    JsonMapper.ToJson ("text", w);
                    if (c.text != null) {
                        w.WritePropertyName ("text");
                        w.Write (c.text);
                    }
                    // Text and attachment comments write internal properties the same way: a bare
                    // Base64 string in normal output and plain JSON in debug.
                    if (c.internal_properties != null)
                    {
                        w.WritePropertyName("internalProperties");
                        if (!debug)
                        {
                            byte[] buf = InternalProperties.SerializeToBytes(c.internal_properties);
                            w.Write(Convert.ToBase64String(buf));
                        }
                        else {
                            JsonMapper.ToJson(c.internal_properties, w);
                        }
                    }
                    break;
                case Comment.CommentType.Attachment:
                    JsonMapper.ToJson ("file", w);
                    w.WritePropertyName ("size");
                    // Size is written for every attachment, while the filename is left out when
                    // null.
                    w.Write (c.size);
                    if (c.filename != null) {
                        w.WritePropertyName ("filename");
                        w.Write (c.filename);
                    }
                    if (c.internal_properties != null)
                    {
                        w.WritePropertyName("internalProperties");
                        if (!debug)
                        {
                            byte[] buf = InternalProperties.SerializeToBytes(c.internal_properties);
                            w.Write(Convert.ToBase64String(buf));
                        }
                        else
                        {
                            JsonMapper.ToJson(c.internal_properties, w);
                        }
                    }
                    break;
                case Comment.CommentType.Markups:
                    // Markup comments reuse the size and filename handling of attachments, then
                    // add the markup list and the background fields.
                    JsonMapper.ToJson("markup", w);
                    w.WritePropertyName("size");
                    w.Write(c.size);
                    if (c.filename != null)
                    {
                        w.WritePropertyName("filename");
                        w.Write(c.filename);
                    }
                    // A null markup list is written as an empty array so "markup" is always
                    // present for markup comments.
                    List<Markup> markup = c.markups;
                    if (markup == null)
                        markup = new List<Markup>();
                    w.WritePropertyName("markup");
                    // The whole list goes through JsonMapper, which writes each Markup element by
                    // reflection.
                    JsonMapper.ToJson(markup, w);
                    // An empty background string counts as missing and is left out, just like a
                    // null one.
                    if (!string.IsNullOrEmpty (c.sub_markups))
                    {
                        w.WritePropertyName("background");
                        w.Write(c.sub_markups);
                    }
                    // The background type is always written, unlike the background itself, which
                    // is omitted when empty.
                    w.WritePropertyName("backgroundType");
                    w.Write(c.sub_markups_type);
                    break;
                // Writes a "diff" object holding one entry per field whose bit is set in
                // c.differences; prev_marker and new_marker must both be non-null for any set bit.
                case Comment.CommentType.Differences:
                    JsonMapper.ToJson ("diff", w);
                    // The type value and the property holding the changes are both named "diff",
                    // so the object reads "type":"diff","diff":{...}.
                    w.WritePropertyName ("diff");
                    w.WriteObjectStart ();
                    // Each field is tested by AND-ing its bit with the mask. For example, a mask
                    // with only Title and Status set writes title, status and statusAuto and
                    // nothing else.
                    if ((c.differences & Marker.Field.Reporter) != 0) {
                        w.WritePropertyName ("reporter");
                        w.WriteObjectStart ();
                        w.WritePropertyName ("old");
                        // Null strings on either side become "" so "old" and "new" are always
                        // present for string fields.
                        w.Write (c.prev_marker.reporter ?? "");
                        w.WritePropertyName ("new");
                        w.Write (c.new_marker.reporter ?? "");
                        w.WriteObjectEnd ();
                    }
                    if ((c.differences & Marker.Field.Lines) != 0) {
                        w.WritePropertyName ("lines");
                        w.WriteObjectStart ();
                        w.WritePropertyName ("old");
                        // A null list is written as an empty array rather than null so both sides
                        // always serialize as arrays.
                        if (c.prev_marker.lines != null)
                            JsonMapper.ToJson (c.prev_marker.lines, w);
                        else
                            JsonMapper.ToJson (empty_array, w);
                        w.WritePropertyName ("new");
                        if (c.new_marker.lines != null)
                            JsonMapper.ToJson (c.new_marker.lines, w);
                        else
                            JsonMapper.ToJson (empty_array, w);
                        w.WriteObjectEnd ();
                    }
                    if ((c.differences & Marker.Field.Title) != 0) {
                        w.WritePropertyName ("title");
                        w.WriteObjectStart ();
                        w.WritePropertyName ("old");
                        w.Write (c.prev_marker.title ?? "");
                        w.WritePropertyName ("new");
                        w.Write (c.new_marker.title ?? "");
                        w.WriteObjectEnd ();
                    }
                    // Any status change also writes the auto-status pair, since the two share one
                    // difference bit.
                    if ((c.differences & Marker.Field.Status) != 0) {
                        w.WritePropertyName ("status");
                        w.WriteObjectStart ();
                        w.WritePropertyName ("old");
                        // Status, priority, visibility and deadline use two-argument toJson
                        // overloads for their own types rather than JsonMapper.
                        toJson (c.prev_marker.status, w);
                        w.WritePropertyName ("new");
                        toJson (c.new_marker.status, w);
                        w.WriteObjectEnd ();
                        w.WritePropertyName ("statusAuto");
                        w.WriteObjectStart ();
                        w.WritePropertyName ("old");
                        // statusAuto values go through toJsonStatusAuto, from the same helper
                        // family the marker writer uses for its statusAuto property.
                        toJsonStatusAuto (c.prev_marker.status_auto, w);
                        w.WritePropertyName ("new");
                        toJsonStatusAuto (c.new_marker.status_auto, w);
                        w.WriteObjectEnd ();
                    }
                    if ((c.differences & Marker.Field.Priority) != 0) {
                        w.WritePropertyName ("priority");
                        w.WriteObjectStart ();
                        w.WritePropertyName ("old");
                        toJson (c.prev_marker.priority, w);
                        w.WritePropertyName ("new");
                        toJson (c.new_marker.priority, w);
                        w.WriteObjectEnd ();
                    }
                    // Assignee, like reporter and title, writes "" for a null side.
                    if ((c.differences & Marker.Field.Assigned) != 0) {
                        w.WritePropertyName ("assignee");
                        w.WriteObjectStart ();
                        w.WritePropertyName ("old");
                        w.Write (c.prev_marker.assigned ?? "");
                        w.WritePropertyName ("new");
                        w.Write (c.new_marker.assigned ?? "");
                        w.WriteObjectEnd ();
                    }
                    if ((c.differences & Marker.Field.Watchers) != 0) {
                        w.WritePropertyName ("watchers");
                        w.WriteObjectStart ();
                        w.WritePropertyName ("old");
                        // Watchers follow the same rule as lines: a null side becomes [].
                        if (c.prev_marker.watchers != null)
                            JsonMapper.ToJson (c.prev_marker.watchers, w);
                        else
                            JsonMapper.ToJson (empty_array, w);
                        w.WritePropertyName ("new");
                        if (c.new_marker.watchers != null)
                            JsonMapper.ToJson (c.new_marker.watchers, w);
                        else
                            JsonMapper.ToJson (empty_array, w);
                        w.WriteObjectEnd ();
                    }
                    if ((c.differences & Marker.Field.Visibility) != 0) {
                        w.WritePropertyName ("visibility");
                        w.WriteObjectStart ();
                        w.WritePropertyName ("old");
                        toJson (c.prev_marker.visibility, w);
                        w.WritePropertyName ("new");
                        toJson (c.new_marker.visibility, w);
                        w.WriteObjectEnd ();
                    }
                    if ((c.differences & Marker.Field.Tags) != 0) {
                        w.WritePropertyName ("tags");
                        w.WriteObjectStart ();
                        w.WritePropertyName ("old");
                        if (c.prev_marker.tags != null)
                            JsonMapper.ToJson (c.prev_marker.tags, w);
                        else
                            JsonMapper.ToJson (empty_array, w);
                        w.WritePropertyName ("new");
                        if (c.new_marker.tags != null)
                            JsonMapper.ToJson (c.new_marker.tags, w);
                        else
                            JsonMapper.ToJson (empty_array, w);
                        w.WriteObjectEnd ();
                    }
                    if ((c.differences & Marker.Field.Deadline) != 0) {
                        w.WritePropertyName ("deadline");
                        w.WriteObjectStart ();
                        w.WritePropertyName ("old");
                        toJson (c.prev_marker.deadline, w);
                        w.WritePropertyName ("new");
                        toJson (c.new_marker.deadline, w);
                        w.WriteObjectEnd ();
                    }
                    if ((c.differences & Marker.Field.Bind3d) != 0)
                    {
                        w.WritePropertyName("bind3d");
                        w.WriteObjectStart();
                        // For bind3d, unlike the string and list fields, a null side is omitted,
                        // so the object may hold only "old", only "new", or nothing.
                        if (c.prev_marker.bind3d != null)
                        {
                            w.WritePropertyName("old");
                            // bind3d is written with its own toJson overload rather than
                            // JsonMapper.
                            toJson(c.prev_marker.bind3d, w);
                        }
                        if (c.new_marker.bind3d != null)
                        {
                            w.WritePropertyName("new");
                            toJson(c.new_marker.bind3d, w);
                        }
                        w.WriteObjectEnd();
                    }
                    // Camera goes through diffToJson, so a null side is left out rather than
                    // replaced with a default.
                    diffToJson(c, Marker.Field.Camera, "camera", c.prev_marker.camera, c.new_marker.camera, w);
                    // Here the snapshot is passed to JsonMapper as it stands, without the detach
                    // and restore of links that the marker writer does.
                    diffToJson(c, Marker.Field.Snapshot, "snapshot", c.prev_marker.snapshot, c.new_marker.snapshot, w);
                    // A missing snapshot on either side is written as background type 0 rather
                    // than omitted, so both "old" and "new" always appear under "backgroundType"
                    // when the Snapshot bit is set.
                    diffToJson(c, Marker.Field.Snapshot, "backgroundType", c.prev_marker.snapshot == null ? 0 : c.prev_marker.snapshot.sub_markups_type, c.new_marker.snapshot == null ? 0 : c.new_marker.snapshot.sub_markups_type, w);
                    // Both sides are packed independently; a null side stays null and diffToJson
                    // then omits that key.
                    if (!debug)
                    {
                        // Both wrappers start null, so a side with no selections list is omitted
                        // by diffToJson. Unlike visual operations below, this packing is not
                        // guarded by the field bit, so it runs for every difference comment in
                        // normal output.
                        Base64Wrap storage_old = null;
                        Base64Wrap storage_new = null;
                        if (c.prev_marker.selections != null)
                        {
                            SelectionStorage st = new SelectionStorage(c.prev_marker.selections, true);
                            byte[] buf = SelectionStorage.SerializeToBytes(st);
                            storage_old = new Base64Wrap();
                            storage_old.protoBase64 = Convert.ToBase64String(buf);
                        }
                        if (c.new_marker.selections != null)
                        {
                            SelectionStorage st = new SelectionStorage(c.new_marker.selections, true);
                            byte[] buf = SelectionStorage.SerializeToBytes(st);
                            storage_new = new Base64Wrap();
                            storage_new.protoBase64 = Convert.ToBase64String(buf);
                        }
                        diffToJson(c, Marker.Field.Selections, "selections", storage_old, storage_new, w);
                    }
                    else
                    {
                        // In debug, the raw lists go to diffToJson and on through JsonMapper.
                        diffToJson(c, Marker.Field.Selections, "selections", c.prev_marker.selections, c.new_marker.selections, w);
                    } 
                    if (!debug)
                    {
                        Base64Wrap storage_old = null;
                        Base64Wrap storage_new = null;
                        // Selection names follow the same pattern as selections, with each
                        // non-null side wrapped on its own.
                        if (c.prev_marker.selection_names != null)
                        {
                            SelectionNameStorage st = new SelectionNameStorage(c.prev_marker.selection_names, true);
                            byte[] buf = SelectionNameStorage.SerializeToBytes(st);
                            storage_old = new Base64Wrap();
                            storage_old.protoBase64 = Convert.ToBase64String(buf);
                        }
                        if (c.new_marker.selection_names != null)
                        {
                            SelectionNameStorage st = new SelectionNameStorage(c.new_marker.selection_names, true);
                            byte[] buf = SelectionNameStorage.SerializeToBytes(st);
                            storage_new = new Base64Wrap();
                            storage_new.protoBase64 = Convert.ToBase64String(buf);
                        }
                        diffToJson(c, Marker.Field.SelectionNames, "selectionNames", storage_old, storage_new, w);
                    }
                    else
                    {
                        diffToJson(c, Marker.Field.SelectionNames, "selectionNames", c.prev_marker.selection_names, c.new_marker.selection_names, w);
                    }
                    // This bit is checked here as well as inside diffToJson so no serialization
                    // work is done when the field did not change.
                    if((c.differences & Marker.Field.VisualOperations) != 0) {
                        if (!debug) {
                            // Each side's visual operations become a bare Base64 string, matching
                            // the shape the marker writer uses for the same field.
                            string storage_old = null;
                            string storage_new = null;
                            if (c.prev_marker.visual_operations != null) {
                                byte[] buf = VisualOperations.SerializeToBytes (c.prev_marker.visual_operations);
                                storage_old = Convert.ToBase64String (buf);
                            }
                            if (c.new_marker.visual_operations != null) {
                                byte[] buf = VisualOperations.SerializeToBytes (c.new_marker.visual_operations);
                                storage_new = Convert.ToBase64String (buf);
                            }
                            diffToJson(c, Marker.Field.VisualOperations, "visualOperations", storage_old, storage_new, w);
                        } else {
                            diffToJson(c, Marker.Field.VisualOperations, "visualOperations", c.prev_marker.visual_operations, c.new_marker.visual_operations, w);
                        }
                    }
                    // Section cuts, sheet and compare sheet have no packed form in either mode.
                    diffToJson(c, Marker.Field.Sectioncuts, "sectioncuts", c.prev_marker.sectioncuts, c.new_marker.sectioncuts, w);
                    diffToJson(c, Marker.Field.Sheet, "sheet", c.prev_marker.sheet, c.new_marker.sheet, w);
                    diffToJson(c, Marker.Field.CompareSheet, "compareSheet", c.prev_marker.compare_sheet, c.new_marker.compare_sheet, w);
                    if (!debug)
                    {
                        Base64Wrap storage_old = null;
                        Base64Wrap storage_new = null;
                        // Clash and rclash sides are packed with their storage types, exactly as
                        // in the marker writer.
                        if (c.prev_marker.clash != null)
                        {
                            ClashStorage st = new ClashStorage(c.prev_marker.clash, true);
                            byte[] buf = ClashStorage.SerializeToBytes(st);
                            storage_old = new Base64Wrap();
                            storage_old.protoBase64 = Convert.ToBase64String(buf);
                        }
                        if (c.new_marker.clash != null)
                        {
                            ClashStorage st = new ClashStorage(c.new_marker.clash, true);
                            byte[] buf = ClashStorage.SerializeToBytes(st);
                            storage_new = new Base64Wrap();
                            storage_new.protoBase64 = Convert.ToBase64String(buf);
                        }
                        diffToJson(c, Marker.Field.Clash, "clashes", storage_old, storage_new, w);
                    }
                    else
                    {
                        diffToJson(c, Marker.Field.Clash, "clashes", c.prev_marker.clash, c.new_marker.clash, w);
                    }
                    if (!debug)
                    {
                        Base64Wrap storage_old = null;
                        Base64Wrap storage_new = null;
                        if (c.prev_marker.rclash != null)
                        {
                            RClashStorage st = new RClashStorage(c.prev_marker.rclash, true);
                            byte[] buf = RClashStorage.SerializeToBytes(st);
                            storage_old = new Base64Wrap();
                            storage_old.protoBase64 = Convert.ToBase64String(buf);
                        }
                        if (c.new_marker.rclash != null)
                        {
                            RClashStorage st = new RClashStorage(c.new_marker.rclash, true);
                            byte[] buf = RClashStorage.SerializeToBytes(st);
                            storage_new = new Base64Wrap();
                            storage_new.protoBase64 = Convert.ToBase64String(buf);
                        }
                        diffToJson(c, Marker.Field.RClash, "rClashes", storage_old, storage_new, w);
                    }
                    else
                    {
                        diffToJson(c, Marker.Field.RClash, "rClashes", c.prev_marker.rclash, c.new_marker.rclash, w);
                    }
                    if (!debug)
                    {
                        Base64Wrap storage_old = null;
                        Base64Wrap storage_new = null;
                        // Visibility, color and phase selection sides are serialized directly and
                        // put in a Base64Wrap, matching the marker writer.
                        if (c.prev_marker.vis_select != null)
                        {
                            byte[] buf = VisSelect.SerializeToBytes(c.prev_marker.vis_select);
                            storage_old = new Base64Wrap();
                            storage_old.protoBase64 = Convert.ToBase64String(buf);
                        }
                        if (c.new_marker.vis_select != null)
                        {
                            byte[] buf = VisSelect.SerializeToBytes(c.new_marker.vis_select);
                            storage_new = new Base64Wrap();
                            storage_new.protoBase64 = Convert.ToBase64String(buf);
                        }
                        diffToJson(c, Marker.Field.VisSelect, "visibilitySelection", storage_old, storage_new, w);
                    }
                    else
                    {
                        diffToJson(c, Marker.Field.VisSelect, "visibilitySelection", c.prev_marker.vis_select, c.new_marker.vis_select, w);
                    }
                    if (!debug)
                    {
                        Base64Wrap storage_old = null;
                        Base64Wrap storage_new = null;
                        if (c.prev_marker.color_select != null)
                        {
                            byte[] buf = ColorSelect.SerializeToBytes(c.prev_marker.color_select);
                            storage_old = new Base64Wrap();
                            storage_old.protoBase64 = Convert.ToBase64String(buf);
                        }
                        if (c.new_marker.color_select != null)
                        {
                            byte[] buf = ColorSelect.SerializeToBytes(c.new_marker.color_select);
                            storage_new = new Base64Wrap();
                            storage_new.protoBase64 = Convert.ToBase64String(buf);
                        }
                        diffToJson(c, Marker.Field.ColorSelect, "colorSelection", storage_old, storage_new, w);
                    }
                    else
                    {
                        diffToJson(c, Marker.Field.ColorSelect, "colorSelection", c.prev_marker.color_select, c.new_marker.color_select, w);
                    }
                    if (!debug)
                    {
                        Base64Wrap storage_old = null;
                        Base64Wrap storage_new = null;
                        if (c.prev_marker.phase_select != null)
                        {
                            byte[] buf = PhaseSelect.SerializeToBytes(c.prev_marker.phase_select);
                            storage_old = new Base64Wrap();
                            storage_old.protoBase64 = Convert.ToBase64String(buf);
                        }
                        if (c.new_marker.phase_select != null)
                        {
                            byte[] buf = PhaseSelect.SerializeToBytes(c.new_marker.phase_select);
                            storage_new = new Base64Wrap();
                            storage_new.protoBase64 = Convert.ToBase64String(buf);
                        }
                        diffToJson(c, Marker.Field.PhaseSelect, "phaseSelection", storage_old, storage_new, w);
                    }
                    else
                    {
                        diffToJson(c, Marker.Field.PhaseSelect, "phaseSelection", c.prev_marker.phase_select, c.new_marker.phase_select, w);
                    }
                    if((c.differences & Marker.Field.InternalProperties) != 0)
                    {
                        if (!debug)
                        {
                            string storage_old = null;
                            string storage_new = null;
                            // Internal properties on each side become bare Base64 strings, as in
                            // the marker writer.
                            if (c.prev_marker.internal_properties != null)
                            {
                                byte[] buf = InternalProperties.SerializeToBytes(c.prev_marker.internal_properties);
                                storage_old = Convert.ToBase64String(buf);
                            }
                            if (c.new_marker.internal_properties != null)
                            {
                                byte[] buf = InternalProperties.SerializeToBytes(c.new_marker.internal_properties);
                                storage_new = Convert.ToBase64String(buf);
                            }
                            diffToJson(c, Marker.Field.InternalProperties, "internalProperties", storage_old, storage_new, w);
                        }
                        else
                        {
                            diffToJson(c, Marker.Field.InternalProperties, "internalProperties", c.prev_marker.internal_properties, c.new_marker.internal_properties, w);
                        }
                    }
                    // Stamp color and scale are value types, so both sides are always written.
                    if ((c.differences & Marker.Field.StampColor) != 0)
                    {
                        w.WritePropertyName("stampColor");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        w.Write(c.prev_marker.stamp_color);
                        w.WritePropertyName("new");
                        w.Write(c.new_marker.stamp_color);
                        w.WriteObjectEnd();
                    }
                    if ((c.differences & Marker.Field.StampAbbr) != 0)
                    {
                        w.WritePropertyName("stampAbbr");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        // Stamp abbreviation is a string, so it follows the "" rule for null
                        // sides.
                        w.Write(c.prev_marker.stamp_abbr ?? "");
                        w.WritePropertyName("new");
                        w.Write(c.new_marker.stamp_abbr ?? "");
                        w.WriteObjectEnd();
                    }
                    if ((c.differences & Marker.Field.StampScale) != 0)
                    {
                        w.WritePropertyName("stampScale");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        w.Write(c.prev_marker.stamp_scale);
                        w.WritePropertyName("new");
                        w.Write(c.new_marker.stamp_scale);
                        w.WriteObjectEnd();
                    }
                    // Pin goes through diffToJson, so a null side is omitted.
                    diffToJson(c, Marker.Field.Pin, "pin", c.prev_marker.pin, c.new_marker.pin, w);
                    if (debug)
                    {
                        // Procore changes appear only in debug output, matching the marker writer.
                        diffToJson(c, Marker.Field.Procore, "procore", c.prev_marker.procore, c.new_marker.procore, w);
                    }
                    // CDE links are reduced to wrapped item lists and a missing container or item
                    // list becomes an empty list, so "old" and "new" are always present as arrays
                    // when the CDELinks bit is set.
                    diffToJson(c, Marker.Field.CDELinks, "cdeLinks", c.prev_marker.cde_links == null || c.prev_marker.cde_links.items == null ?
                    new List<CDELinkWrap>() : CDELinkWrap.toWrap(c.prev_marker.cde_links.items), c.new_marker.cde_links == null || c.new_marker.cde_links.items == null ?
                    new List<CDELinkWrap>() : CDELinkWrap.toWrap(c.new_marker.cde_links.items), w);

                    if ((c.differences & Marker.Field.Prop) != 0)
                    {
                        if (!debug)
                        {
                            string storage_old = null;
                            string storage_new = null;
                            // Position properties on each side become bare Base64 strings,
                            // matching the marker writer.
                            if (c.prev_marker.prop != null)
                            {
                                byte[] buf = Prop.SerializeToBytes(c.prev_marker.prop);
                                storage_old = Convert.ToBase64String(buf);
                            }
                            if (c.new_marker.prop != null)
                            {
                                byte[] buf = Prop.SerializeToBytes(c.new_marker.prop);
                                storage_new = Convert.ToBase64String(buf);
                            }
                            diffToJson(c, Marker.Field.Prop, "positionProperties", storage_old, storage_new, w);
                        }
                        else
                        {
                            diffToJson(c, Marker.Field.Prop, "positionProperties", c.prev_marker.prop, c.new_marker.prop, w);
                        }
                    }

                    // Closes the diff object; the comment object itself closes after the switch.
                    w.WriteObjectEnd ();
                    break;
                }
                // Closes the comment object opened at the top of the loop, whatever the comment
                // type.
                w.WriteObjectEnd ();
            }
            // An empty list yields [], since the loop body never runs.
            w.WriteArrayEnd ();
        }
        /// <summary>
        /// Writes {"old":…, "new":…} under key only when the field bit is set in c.differences; a
        /// null side is left out rather than written as null.
        /// </summary>
        static void diffToJson(Comment c, Marker.Field field, String key, Object prev_, Object new_, JsonWriter w )
        {
            // A clear bit writes nothing, not even the key, so the diff object holds only the
            // fields that changed.
            if ((c.differences & field) != 0)
            {
                w.WritePropertyName(key);
                w.WriteObjectStart();
                // With prev set and new null, the key gets {"old":...} alone; with both null it
                // gets {}.
                if (prev_ != null)
                {
                    w.WritePropertyName("old");
                    // JsonMapper serializes any object by reflection, so Base64 strings and
                    // Base64Wrap objects built by the caller arrive here as ordinary values.
                    JsonMapper.ToJson(prev_, w);
                }
                if (new_ != null)
                {
                    w.WritePropertyName("new");
                    JsonMapper.ToJson(new_, w);
                }
                w.WriteObjectEnd();
            }
        }
        /// <summary>
        /// Decodes permission bits: 1 is author, 2 is assigned, 4 is user; other bits are ignored.
        /// For example 5 gives author and user but not assigned.
        /// </summary>
        static SPermission permissionFromInt(int ivalue)
        {
            // Bits above 4 are dropped, so 13 (8+4+1) decodes the same as 5, and 0 gives all three
            // flags false.
            SPermission ret = new SPermission();
            ret.author = ((ivalue & 1) != 0);
            ret.assigned = ((ivalue & 2) != 0);
            ret.user = ((ivalue & 4) != 0);
            return ret;
        }
    }
}

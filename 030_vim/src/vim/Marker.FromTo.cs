/*
 * Merges marker state from the serialized SMarker form into this Marker and writes it back out
 * again. `from` walks every field group in a fixed order, applies only the groups whose gate and
 * change test pass, and returns a Field bit set naming the groups it changed. `to` copies
 * everything back onto an SMarker, timestamps included. Both look up the bind transform for the
 * current bind3d before converting camera, section cuts and sheet. The bind3d update in `from`
 * must therefore come before that lookup. `GTE` is a small timestamp comparison helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace vim
{
    public partial class Marker
    {
        /// <summary>
        /// Each field group passes a two-step test. First comes a gate, which always passes when
        /// onlyChanges is false. Otherwise the gate needs a non-default incoming value or
        /// timestamp, or the group's bit in s.fromJsonFields. Second comes a change test, usually
        /// on the t_ timestamp and for some groups also on the value. The result ORs together the
        /// Field bits of every group that passed both tests, so Field.None means nothing was
        /// applied. Header can be set even when values were equal, because some header fields skip
        /// the change test.
        /// </summary>
        public Field from(SMarker s, bool onlyChanges, bool includeUndears, bool includeComments = false, bool onlyPublic = false, bool syncList = false, bool fromBcf = false)
        {
            // The bit check lets a group the JSON explicitly carried pass the gate while its
            // timestamp is still MinValue. For example, with the Camera bit set, s.t_camera at
            // MinValue and onlyChanges true, the gate passes, and the camera is applied if
            // t_Camera is not MinValue.
            Func<Marker.Field, bool> isUpdated = delegate (Field fieldBit) { return (s.fromJsonFields & fieldBit) != 0; };

            var changes = Field.None;
            // With onlyPublic true, Id and Author are left alone, as are the comment order
            // counters near the end of the method.
            if (!onlyPublic)
            {
                // In onlyChanges mode an incoming id of 0 counts as absent, and a null or empty
                // author likewise. Both id and author are still compared with the current values
                // before being written.
                if ((s.id != 0 || !onlyChanges) && Id != s.id)
                {
                    Id = s.id;
                    changes = changes | Field.Header;
                }
                if ((!string.IsNullOrEmpty(s.author) || !onlyChanges) && !string.Equals(Author, s.author))
                {
                    Author = s.author;
                    changes = changes | Field.Header;
                }
            }
            // db_id is taken whenever it is non-zero, whatever the flags are. It never adds a bit
            // to the result.
            if (s.db_id != 0)
                db_id = s.db_id;
            // GUID, version and created have no equality check, so any non-default incoming value
            // sets Header even when it matches the current one.
            if (s.GUID != Guid.Empty || !onlyChanges)
            {
                GUID = s.GUID;
                changes = changes | Field.Header;
            }
            if (s.version != 0 || !onlyChanges)
            {
                Version = s.version;
                changes = changes | Field.Header;
            }
            if (s.created != DateTime.MinValue || !onlyChanges)
            {
                Created = s.created;
                changes = changes | Field.Header;
            }
            // This must run before GetBindTransform below. Camera, section cuts and sheet are then
            // converted with the transform of the new bind3d rather than the old one.
            if ((s._t_bind3d != DateTime.MinValue || !onlyChanges || isUpdated(Field.Bind3d)) && t_bind3d != s._t_bind3d)
            {
                _setBind3d(s.bind3d, s._t_bind3d);
                changes = changes | Field.Bind3d;
            }
            MarkerAPI.BindTransform t;
            // origin_exists and t are computed once here and shared by _setCamera,
            // updateBind3dSectioncuts and the Sheet constructor.
            var origin_exists = api.GetBindTransform(bind3d, out t);

            if ((s.t_camera != DateTime.MinValue || !onlyChanges || isUpdated(Field.Camera)) && t_Camera != s.t_camera)
            {
                _setCamera(origin_exists, t, s.camera, s.t_camera);
                changes = changes | Field.Camera;
            }
            // Snapshot is reapplied when its timestamp differs, or when its content differs while
            // the timestamps are equal. Snapshot.New(s.snapshot) is built once for the comparison
            // and again for the assignment.
            if ((s.t_snapshot != DateTime.MinValue || !onlyChanges || isUpdated(Field.Snapshot)) && (t_snapshot != s.t_snapshot || !Snapshot.IsEquals(_snapshot, Snapshot.New(s.snapshot), false)))
            {
                _snapshot = Snapshot.New(s.snapshot);
                t_snapshot = s.t_snapshot;
                changes = changes | Field.Snapshot;
            }
            // syncList forces selections, clash and rclash to be reapplied even when the
            // timestamps match.
            if ((s.t_selections != DateTime.MinValue || !onlyChanges || isUpdated(Field.Selections)) && (t_Selections != s.t_selections || syncList))
            {
                setSelections(s.selections);
                t_Selections = s.t_selections;
                changes = changes | Field.Selections;
            }
            if ((s.t_selection_names != DateTime.MinValue || !onlyChanges || isUpdated(Field.SelectionNames)) && t_SelectionNames != s.t_selection_names)
            {
                setSelectionNames(s.selection_names);
                t_SelectionNames = s.t_selection_names;
                changes = changes | Field.SelectionNames;
            }
            if ((s.t_visual_operations != DateTime.MinValue || !onlyChanges || isUpdated(Field.VisualOperations)) && t_visual_operations != s.t_visual_operations)
            {
                setVisualOperations(s.visual_operations);
                t_visual_operations = s.t_visual_operations;
                changes = changes | Field.VisualOperations;
            }
            if ((s.t_sectioncuts != DateTime.MinValue || !onlyChanges || isUpdated(Field.Sectioncuts)) && t_Sectioncuts != s.t_sectioncuts)
            {
                updateBind3dSectioncuts(origin_exists, t, s.sectioncuts);
                t_Sectioncuts = s.t_sectioncuts;
                changes = changes | Field.Sectioncuts;
            }
            // A null incoming sheet clears the current sheet. The timestamp and the Sheet bit are
            // still updated, and the same pattern holds for the other sub-objects below.
            if ((s.t_sheet != DateTime.MinValue || !onlyChanges || isUpdated(Field.Sheet)) && t_sheet != s.t_sheet)
            {
                if (s.sheet != null)
                    _sheet = new Marker.Sheet(origin_exists, t, s.sheet);
                else
                    _sheet = null;
                t_sheet = s.t_sheet;
                changes = changes | Field.Sheet;
            }
            if ((s.t_compare_sheet != DateTime.MinValue || !onlyChanges || isUpdated(Field.CompareSheet)) && t_compare_sheet != s.t_compare_sheet)
            {
                if (s.compare_sheet != null)
                    _compare_sheet = new Marker.CompareSheet(s.compare_sheet);
                else
                    _compare_sheet = null;
                t_compare_sheet = s.t_compare_sheet;
                changes = changes | Field.CompareSheet;
            }
            if ((s.t_clash != DateTime.MinValue || !onlyChanges || isUpdated(Field.Clash)) && (t_clash != s.t_clash || syncList))
            {
                if (s.clash != null)
                    _clash = new Marker.Clash(s.clash);
                else
                    _clash = null;
                t_clash = s.t_clash;
                changes = changes | Field.Clash;
            }
            if ((s.t_rclash != DateTime.MinValue || !onlyChanges || isUpdated(Field.RClash)) && (t_rclash != s.t_rclash || syncList))
            {
                if (s.rclash != null)
                    _rclash = new Marker.RClash(s.rclash);
                else
                    _rclash = null;
                t_rclash = s.t_rclash;
                changes = changes | Field.RClash;
            }
            if ((s.t_vis_select != DateTime.MinValue || !onlyChanges || isUpdated(Field.VisSelect)) && t_visSelect != s.t_vis_select)
            {
                if (s.vis_select != null)
                    _visSelect = new Marker.VisSelect(s.vis_select);
                else
                    _visSelect = null;
                t_visSelect = s.t_vis_select;
                changes = changes | Field.VisSelect;
            }
            if ((s.t_color_select != DateTime.MinValue || !onlyChanges || isUpdated(Field.ColorSelect)) && t_colorSelect != s.t_color_select)
            {
                if (s.color_select != null)
                    _colorSelect = new Marker.ColorSelect(s.color_select);
                else
                    _colorSelect = null;
                t_colorSelect = s.t_color_select;
                changes = changes | Field.ColorSelect;
            }
            if ((s.t_phase_select != DateTime.MinValue || !onlyChanges || isUpdated(Field.PhaseSelect)) && t_phaseSelect != s.t_phase_select)
            {
                if (s.phase_select != null)
                    _phaseSelect = new Marker.PhaseSelect(s.phase_select);
                else
                    _phaseSelect = null;
                t_phaseSelect = s.t_phase_select;
                changes = changes | Field.PhaseSelect;
            }
            // Unread counters bypass all timestamp logic. When includeUndears is set they are
            // overwritten and Header is flagged unconditionally.
            if (includeUndears)
            {
                Unread = s.unread;
                UnreadComments = s.unread_comments;
                changes = changes | Field.Header;
            }
            // With fromBcf, a timestamp difference alone does not trigger an update, only a value
            // difference does. For example, if the titles are equal but t_title differs, nothing
            // is written and the old timestamp stays. The same rule holds for reporter, title,
            // status, priority, assigned and deadline.
            if ((s.t_reporter != DateTime.MinValue || !onlyChanges || isUpdated(Field.Reporter)) && (!string.Equals(reporter, s.reporter) || (!fromBcf && t_Reporter != s.t_reporter)))
            {
                reporter = s.reporter;
                t_Reporter = s.t_reporter;
                changes = changes | Field.Reporter;
            }
            // Lines are rebuilt one by one through the Line constructor into a new list sized to
            // the incoming count. A null incoming list clears lines.
            if ((s.t_lines != DateTime.MinValue || !onlyChanges || isUpdated(Field.Lines)) && t_Lines != s.t_lines)
            {
                if (s.lines != null)
                {
                    lines = new List<Line>(s.lines.Count);
                    foreach (var l in s.lines)
                        lines.Add(new Line(l));
                }
                else
                {
                    lines = null;
                }
                t_Lines = s.t_lines;
                changes = changes | Field.Lines;
            }
            if ((s.t_markups != DateTime.MinValue || !onlyChanges || isUpdated(Field.Markups)) && t_Markups != s.t_markups)
            {
                // MarkupsCommentGUID is replaced together with the markups, under the same
                // timestamp gate.
                setMarkups(s.markups);
                MarkupsCommentGUID = s.markups_comment_GUID;
                t_Markups = s.t_markups;
                changes = changes | Field.Markups;
            }
            if ((s.t_title != DateTime.MinValue || !onlyChanges || isUpdated(Field.Title)) && (!string.Equals(title, s.title) || (!fromBcf && t_Title != s.t_title)))
            {
                title = s.title;
                t_Title = s.t_title;
                changes = changes | Field.Title;
            }
            // A change in status_auto alone also counts as a status change.
            if ((s.t_status != DateTime.MinValue || !onlyChanges || isUpdated(Field.Status)) && ((status != (StatusEnum)s.status || status_auto != s.status_auto) || (!fromBcf && t_Status != s.t_status)))
            {
                status = (StatusEnum)s.status;
                status_auto = s.status_auto;
                t_Status = s.t_status;
                changes = changes | Field.Status;
            }
            if ((s.t_priority != DateTime.MinValue || !onlyChanges || isUpdated(Field.Priority)) && (priority != (PriorityEnum)s.priority || (!fromBcf && t_Priority != s.t_priority)))
            {
                priority = (PriorityEnum)s.priority;
                t_Priority = s.t_priority;
                changes = changes | Field.Priority;
            }
            if ((s.t_assigned != DateTime.MinValue || !onlyChanges || isUpdated(Field.Assigned)) && (!string.Equals(assigned, s.assigned) || (!fromBcf && t_Assigned != s.t_assigned)))
            {
                assigned = s.assigned;
                t_Assigned = s.t_assigned;
                changes = changes | Field.Assigned;
            }
            // Watchers are copied into a fresh list rather than holding s.watchers itself.
            // updateWatchersSet is called only in this branch, after the list has been replaced.
            if ((s.t_watchers != DateTime.MinValue || !onlyChanges || isUpdated(Field.Watchers)) && t_Watchers != s.t_watchers)
            {
                if (s.watchers != null)
                {
                    watchers = new List<string>(s.watchers.Count);
                    foreach (var nw in s.watchers)
                        watchers.Add(nw);
                }
                else
                {
                    watchers = null;
                }
                t_Watchers = s.t_watchers;
                changes = changes | Field.Watchers;
                // update Watchers.set
                updateWatchersSet();
            }
            // From here on, visibility, internal properties, stamp fields and pin react to either
            // a value or a timestamp difference. fromBcf does not affect them.
            if ((s.t_visibility != DateTime.MinValue || !onlyChanges || isUpdated(Field.Visibility)) && (visibility != (VisibilityEnum)s.visibility || t_Visibility != s.t_visibility))
            {
                visibility = (VisibilityEnum)s.visibility;
                t_Visibility = s.t_visibility;
                changes = changes | Field.Visibility;
            }
            if ((s.t_tags != DateTime.MinValue || !onlyChanges || isUpdated(Field.Tags)) && t_Tags != s.t_tags)
            {
                if (s.tags != null)
                {
                    tags = new List<string>(s.tags.Count);
                    foreach (var t_ in s.tags)
                        tags.Add(t_);
                }
                else
                {
                    tags = null;
                }
                t_Tags = s.t_tags;
                changes = changes | Field.Tags;
                // update Tags.set
                updateTagsSet();
            }
            if ((s.t_deadline != DateTime.MinValue || !onlyChanges || isUpdated(Field.Deadline)) && (deadline != s.deadline || (!fromBcf && t_Deadline != s.t_deadline)))
            {
                deadline = s.deadline;
                t_Deadline = s.t_deadline;
                changes = changes | Field.Deadline;
            }
            // Equality uses SMarker.InternalProperties.isEquals. The stored value is a new
            // InternalProperties built from the incoming one, or null.
            if ((s.t_internal_properties != DateTime.MinValue || !onlyChanges || isUpdated(Field.InternalProperties)) && (!SMarker.InternalProperties.isEquals(internal_properties, s.internal_properties) || t_internal_properties != s.t_internal_properties))
            {
                if (s.internal_properties != null)
                    internal_properties = new SMarker.InternalProperties(s.internal_properties);
                else
                    internal_properties = null;
                t_internal_properties = s.t_internal_properties;
                changes = changes | Field.InternalProperties;
            }
            if ((s.t_stamp_color != DateTime.MinValue || !onlyChanges || isUpdated(Field.StampColor)) && (stampColor != s.stamp_color || t_StampColor != s.t_stamp_color))
            {
                stampColor = s.stamp_color;
                t_StampColor = s.t_stamp_color;
                changes = changes | Field.StampColor;
            }
            if ((s.t_stamp_abbr != DateTime.MinValue || !onlyChanges || isUpdated(Field.StampAbbr)) && (!string.Equals(stampAbbr, s.stamp_abbr) || t_StampAbbr != s.t_stamp_abbr))
            {
                stampAbbr = s.stamp_abbr;
                t_StampAbbr = s.t_stamp_abbr;
                changes = changes | Field.StampAbbr;
            }
            if ((s.t_stamp_scale != DateTime.MinValue || !onlyChanges || isUpdated(Field.StampScale)) && (stampScale != s.stamp_scale || t_StampScale != s.t_stamp_scale))
            {
                stampScale = s.stamp_scale;
                t_StampScale = s.t_stamp_scale;
                changes = changes | Field.StampScale;
            }
            // Pin.IsEquals compares the live pin with the serialized one, so a content change with
            // an unchanged t_pin still triggers an update.
            if ((s.t_pin != DateTime.MinValue || !onlyChanges || isUpdated(Field.Pin)) && (!Pin.IsEquals(_pin, s.pin) || t_pin != s.t_pin))
            {
                if (s.pin != null)
                    _pin = new Pin(s.pin);
                else
                    _pin = null;
                t_pin = s.t_pin;
                changes = changes | Field.Pin;
            }
            // Procore, cde_links and prop are decided by timestamp alone. Unlike pin, they are not
            // compared by value.
            if ((s.t_procore != DateTime.MinValue || !onlyChanges || isUpdated(Field.Procore)) && t_procore != s.t_procore)
            {
                if (s.procore != null)
                    procore = new Procore(s.procore);
                else
                    procore = null;
                t_procore = s.t_procore;
                changes = changes | Field.Procore;
            }
            if ((s.t_cde_links != DateTime.MinValue || !onlyChanges || isUpdated(Field.CDELinks)) && t_cde_links != s.t_cde_links)
            {
                if (s.cde_links != null)
                    _cde_links = new CDELinks(s.cde_links);
                else
                    _cde_links = null;
                t_cde_links = s.t_cde_links;
                changes = changes | Field.CDELinks;
            }
            if ((s.t_prop != DateTime.MinValue || !onlyChanges || isUpdated(Field.Prop)) && t_prop != s.t_prop)
            {
                if (s.prop != null)
                    _prop = new Prop(s.prop);
                else
                    _prop = null;
                t_prop = s.t_prop;
                changes = changes | Field.Prop;
            }
            // Comments are replaced only when includeComments is set and s.comments is non-null. A
            // null list keeps the existing cache, and comments never add a bit to the result.
            if (includeComments)
            {
                if (s.comments != null)
                {
                    cachedOrderComments = new List<Comment>(s.comments.Count);
                    foreach (var comtoadd in s.comments)
                        cachedOrderComments.Add(Comment.create(comtoadd));
                }
            }
            if (!onlyPublic)
            {
                // An order counter of 0 counts as absent in onlyChanges mode, just like the header
                // ids.
                if (s.last_order_comments != 0 || !onlyChanges)
                {
                    LastOrderComments = s.last_order_comments;
                }
                if (s.last_request_order_comments != 0 || !onlyChanges)
                {
                    LastRequestOrderComments = s.last_request_order_comments;
                }
            }
            // commented and updated only move forward. For example, with updated at 10:00 and
            // s.updated at 09:00, the value stays 10:00. Neither adds a bit to the result.
            if (commented < s.commented) commented = s.commented;
            if (updated < s.updated) updated = s.updated;
            return changes;
        }

        /// <summary>
        /// Every scalar and every t_ timestamp is written unconditionally. When a sub-object or
        /// list on this marker is null, the matching field of s is left as it was. The exceptions
        /// are internal_properties and pin, which are set to null.
        /// </summary>
        public void to(SMarker s)
        {
            s.id = Id;
            s.author = Author;
            s.db_id = db_id;
            s.GUID = GUID;
            s.version = Version;
            s.update_guid();
            s.created = Created;
            {
                MarkerAPI.BindTransform t;
                // The transform for the current bind3d is passed to Camera.create, getSectioncuts
                // and sheet.create. Those values are then written relative to the same origin that
                // `from` used when reading.
                var origin_exists = api.GetBindTransform(bind3d, out t);
                if (bind3d != null)
                    s.bind3d = bind3d.create();
                if (Camera != null)
                    s.camera = Camera.create(origin_exists, t);
                s.t_camera = t_Camera;
                // The bind3d timestamp is written even when bind3d is null.
                s._t_bind3d = t_bind3d;
                if (snapshot != null)
                    s.snapshot = snapshot.create();
                s.t_snapshot = t_snapshot;
                s.selections = getSelections();
                s.t_selections = t_Selections;
                s.selection_names = getSelectionNames();
                s.t_selection_names = t_SelectionNames;
                s.visual_operations = getVisualOperations();
                s.t_visual_operations = t_visual_operations;
                s.sectioncuts = getSectioncuts(origin_exists, t);
                s.t_sectioncuts = t_Sectioncuts;
                if (sheet != null)
                    s.sheet = sheet.create(origin_exists, t);
                s.t_sheet = t_sheet;
                if (compare_sheet != null)
                    s.compare_sheet = compare_sheet.create();
                s.t_compare_sheet = t_compare_sheet;
                if (clash != null)
                    s.clash = clash.create();
                s.t_clash = t_clash;
                if (rclash != null)
                    s.rclash = rclash.create();
                s.t_rclash = t_rclash;
                if (visSelect != null)
                    s.vis_select = visSelect.create();
                s.t_vis_select = t_visSelect;
                if (colorSelect != null)
                    s.color_select = colorSelect.create();
                s.t_color_select = t_colorSelect;
                if (phaseSelect != null)
                    s.phase_select = phaseSelect.create();
                s.t_phase_select = t_phaseSelect;
            }
            // Unread counters are always written here, although `from` reads them only with
            // includeUndears.
            s.unread = Unread;
            s.unread_comments = UnreadComments;
            s.reporter = reporter;
            s.t_reporter = t_Reporter;
            if (lines != null)
            {
                // Lines are converted one by one with create into a new list sized to the current
                // count.
                s.lines = new List<SMarker.Line>(lines.Count);
                foreach (var l in lines)
                    s.lines.Add(l.create());
            }
            s.t_lines = t_Lines;
            s.markups = getMarkups();
            s.t_markups = t_Markups;
            s.markups_comment_GUID = MarkupsCommentGUID;
            s.update_markup_guid();
            s.title = title;
            s.t_title = t_Title;
            // The status, priority and visibility enums are cast by their numeric value in both
            // directions. The Marker and SMarker enum members must therefore keep matching values.
            s.status = (SMarker.StatusEnum)status;
            s.status_auto = status_auto;
            s.t_status = t_Status;
            s.priority = (SMarker.PriorityEnum)priority;
            s.t_priority = t_Priority;
            s.assigned = assigned;
            s.t_assigned = t_Assigned;
            // Watchers and tags are copied into new lists, so changing s.watchers or s.tags
            // afterwards does not touch this marker's lists.
            if (watchers != null)
            {
                s.watchers = new List<string>(watchers.Count);
                foreach (var w in watchers)
                    s.watchers.Add(w);
            }
            s.t_watchers = t_Watchers;
            s.visibility = (SMarker.VisibilityEnum)visibility;
            s.t_visibility = t_Visibility;
            if (tags != null)
            {
                s.tags = new List<string>(tags.Count);
                foreach (var t in tags)
                    s.tags.Add(t);
            }
            s.t_tags = t_Tags;
            s.deadline = deadline;
            s.t_deadline = t_Deadline;
            // InternalProperties is copied through its constructor, the same way `from` does it.
            if (internal_properties != null)
                s.internal_properties = new SMarker.InternalProperties(internal_properties);
            else
                s.internal_properties = null;
            s.t_internal_properties = t_internal_properties;
            s.stamp_color = stampColor;
            s.t_stamp_color = t_StampColor;
            s.stamp_abbr = stampAbbr;
            s.t_stamp_abbr = t_StampAbbr;
            s.stamp_scale = stampScale;
            s.t_stamp_scale = t_StampScale;
            if (pin != null)
                s.pin = _pin.create();
            else
                s.pin = null;
            s.t_pin = t_pin;
            if (procore != null)
                s.procore = procore.create();
            s.t_procore = t_procore;
            if (cde_links != null)
                s.cde_links = cde_links.create();
            s.t_cde_links = t_cde_links;
            if (prop != null)
                s.prop = prop.internal_body;
            s.t_prop = t_prop;
            // Both order counters are always written, even though `from` skips them when
            // onlyPublic is set.
            s.last_order_comments = LastOrderComments;
            s.last_request_order_comments = LastRequestOrderComments;
        }
        /// <summary>
        /// _new is first clamped to _cur and then compared with _prev. For example, with _new at
        /// 12:00, _cur at 11:00 and _prev at 10:30, _new becomes 11:00 and the result is true. With
        /// _new at 10:00 and _prev at 10:30, the result is false.
        /// </summary>
        public bool GTE(DateTime _new, DateTime _prev, DateTime _cur)
        {
            if (_new > _cur)
                _new = _cur;
            return _new >= _prev;
        }
    }
}

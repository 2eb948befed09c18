/*
 * Merges a marker's local state with a stored SMarker field by field, choosing a winner for each
 * field from its timestamps and the user's edit permissions. For each field, diff compares the
 * local and stored timestamps with checkTimestamp or checkTimestampOnly. When the local one is not
 * newer, it may also compare the values through checkChange. It then either pushes the local value
 * into s, the diff record and a delta SMarker, or pulls the stored value back into this Marker and
 * flags the field in disableChanges. Fields run in a fixed order, and internal properties depend
 * on it because they read whether any earlier field was pushed. The delta is returned only when
 * something was pushed, otherwise null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace vim
{
    public partial class Marker
    {
        /// <summary>
        /// Writes four things in place: s, this Marker, diff and disableChanges. diff.prev_marker
        /// and diff.new_marker receive both sides of each pushed field, and diff.differences gets
        /// its bit. disableChanges only ever has bits added, never cleared. cache supplies
        /// permissions, checked against s and the two sync flags; projectReference and src are used
        /// only for conflict records. Because s is rewritten as each field is pushed, every later
        /// IsEnable call sees s with the earlier pushes already applied.
        /// </summary>
        public SMarker diff(ralveto.ProjectReference projectReference, SMarkerOperation.Src src, MarkerAPI.Cache cache, SMarker s, SMarker.Comment diff, ref Field disableChanges, bool isClashSync, bool isRClashSync)
        {
            // The delta starts with only the three identity values of s. It then gains Version and
            // just the fields pushed below, each with its timestamp, so members that were not
            // pushed stay at their defaults.
            SMarker delta_smarker = new SMarker();
            delta_smarker.db_id = s.db_id;
            delta_smarker.GUID = s.GUID;
            delta_smarker.guid = s.guid;
            bool changed = false;
            
            // t_cur is taken once, as UTC now shifted by LocalClockOffset seconds. Every timestamp
            // comparison in this call reuses that same instant through the local helpers.
            DateTime t_cur = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
            bool gt, lt, eq;


            // --- Reporter ---
            gt = lt = eq = false;
            // In each block checkChange runs only when gt is false, because || short-circuits. On
            // a newer local timestamp the values are never compared, and gt and lt stay as
            // checkTimestamp set them. The static string.Equals used here is ordinal and counts
            // two nulls as equal.
            checkTimestamp(t_Reporter, s.t_reporter, out gt, out lt, out eq);
            // Every field follows the same rule. The local value is taken when its timestamp is
            // newer (or checkChange accepts it) and the user holds the permission. Otherwise, when
            // the values and the timestamps differ, the stored value and timestamp overwrite the
            // local ones and the field's bit is added to disableChanges. When the timestamps are
            // equal and the edit is not taken, neither side is touched.
            if ((gt || checkChange(string.Equals(reporter, s.reporter), eq)) && cache.IsEnable(s, OP.EditReporter, isClashSync, isRClashSync))
            {
                // prev_marker takes the stored value before s is overwritten, and new_marker takes
                // the local one, so diff holds both sides of this field.
                diff.prev_marker.reporter = s.reporter;
                diff.new_marker.reporter = reporter;
                changed = true;
                s.reporter = reporter;
                // s also takes the local timestamp, so after the push the stored record and this
                // Marker carry the same time for the field.
                s.t_reporter = t_Reporter;
                delta_smarker.reporter = s.reporter;
                delta_smarker.t_reporter = s.t_reporter;
                diff.differences |= Field.Reporter;
            }
            else if (lt || gt)
            {
                // showDebugInfo is called while lt and eq still hold this field's comparison.
                // Every block calls it before the next checkTimestamp overwrites them.
                showDebugInfo(Field.Reporter, eq);
                disableChanges |= Field.Reporter;
                // The pull copies the stored value and its timestamp into this Marker, undoing the
                // local edit for this field.
                reporter = s.reporter;
                t_Reporter = s.t_reporter;
            }

            // --- Lines ---
            checkTimestamp(t_Lines, s.t_lines, out gt, out lt, out eq);
            // Lines are pushed on a newer local timestamp alone. There is no permission check, no
            // checkChange and no branch that pulls the stored lines back. With an older or equal
            // local timestamp, both sides keep their lines and no Lines bit is set.
            if (gt)
            {
                diff.prev_marker.lines = s.lines;
                changed = true;

                // Each local line is converted by create into a fresh list, so s.lines never is
                // the local list object. A null local list becomes a null stored list.
                if (lines != null)
                {
                    s.lines = new List<SMarker.Line>(lines.Count);
                    foreach (Line line in lines)
                        s.lines.Add(line.create());
                }
                else
                {
                    s.lines = null;
                }

                // new_marker and the delta both point at the same list just placed in s.
                diff.new_marker.lines = s.lines;
                s.t_lines = t_Lines;
                delta_smarker.lines = s.lines;
                delta_smarker.t_lines = s.t_lines;
                diff.differences |= Field.Lines;
            }

            // --- Markups ---
            checkTimestampOnly(t_Markups, s.t_markups, out gt, out lt, out eq);
            // Markups compare timestamps only, with no value comparison, and there is no pull
            // branch. diff gets only the Markups bit; no previous or new markups go into
            // prev_marker or new_marker.
            if (gt &&
                cache.IsEnable(s, OP.EditMarkup, isClashSync, isRClashSync))
            {
                changed = true;
                if (markups != null)
                {
                    s.markups = new List<SMarker.Markup>(markups.Count);
                    foreach (Markup m in markups)
                        s.markups.Add(m.create());
                }
                else
                {
                    s.markups = null;
                }

                // The comment GUID travels with the markups. update_markup_guid runs on s before
                // the delta reads markups_comment_guid, so the delta takes whatever value that
                // call leaves.
                s.markups_comment_GUID = MarkupsCommentGUID;
                s.update_markup_guid();

                s.t_markups = t_Markups;
                delta_smarker.markups = s.markups;
                delta_smarker.markups_comment_GUID = s.markups_comment_GUID;
                delta_smarker.markups_comment_guid = s.markups_comment_guid;
                delta_smarker.t_markups = s.t_markups;
                diff.differences |= Field.Markups;
            }

            // --- Title ---
            checkTimestamp(t_Title, s.t_title, out gt, out lt, out eq);
            // Title follows the Reporter pattern, with ordinal string comparison and its own
            // permission, EditTitle.
            if ((gt || checkChange(string.Equals(title, s.title), eq)) && cache.IsEnable(s, OP.EditTitle, isClashSync, isRClashSync))
            {
                diff.prev_marker.title = s.title;
                diff.new_marker.title = title;
                changed = true;
                s.title = title;
                s.t_title = t_Title;
                delta_smarker.title = s.title;
                delta_smarker.t_title = s.t_title;
                diff.differences |= Field.Title;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Title, eq);
                disableChanges |= Field.Title;
                title = s.title;
                t_Title = s.t_title;
            }

            // --- Status ---
            checkTimestamp(t_Status, s.t_status, out gt, out lt, out eq);
            // Status and status_auto share one timestamp and are compared as a pair, so a change
            // to either pushes or pulls both. Closing needs CloseIssue as well. Example: local
            // Closed with a newer timestamp, EditStatus granted, CloseIssue refused. The condition
            // fails, gt sends control to the else branch, and status, status_auto and t_Status are
            // reset from s with the Status bit set.
            if ((gt || checkChange(s.status == (SMarker.StatusEnum)status && s.status_auto == status_auto, eq)) &&
                cache.IsEnable(s, OP.EditStatus, isClashSync, isRClashSync) &&
                (status != StatusEnum.Closed || cache.IsEnable(s, OP.CloseIssue, isClashSync, isRClashSync)))
            {
                diff.prev_marker.status = s.status;
                diff.prev_marker.status_auto = s.status_auto;
                // The local and stored enums are converted by cast, which maps by underlying
                // numeric value. The pull branch casts the other way.
                diff.new_marker.status = (SMarker.StatusEnum)status;
                diff.new_marker.status_auto = status_auto;
                changed = true;
                s.status = (SMarker.StatusEnum)status;
                s.status_auto = status_auto;
                s.t_status = t_Status;
                delta_smarker.status = s.status;
                delta_smarker.status_auto = s.status_auto;
                delta_smarker.t_status = s.t_status;
                diff.differences |= Field.Status;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Status, eq);
                disableChanges |= Field.Status;
                status = (StatusEnum)s.status;
                status_auto = s.status_auto;
                t_Status = s.t_status;
            }

            // --- Priority ---
            checkTimestamp(t_Priority, s.t_priority, out gt, out lt, out eq);
            // Priority follows the same pattern, comparing the enums after casting the local one
            // to SMarker.PriorityEnum.
            if ((gt || checkChange(s.priority == (SMarker.PriorityEnum)priority, eq)) && 
                cache.IsEnable(s, OP.EditPriority, isClashSync, isRClashSync))
            {
                diff.prev_marker.priority = s.priority;
                diff.new_marker.priority = (SMarker.PriorityEnum)priority;
                changed = true;
                s.priority = (SMarker.PriorityEnum)priority;
                s.t_priority = t_Priority;
                delta_smarker.priority = s.priority;
                delta_smarker.t_priority = s.t_priority;
                diff.differences |= Field.Priority;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Priority, eq);
                disableChanges |= Field.Priority;
                priority = (PriorityEnum)s.priority;
                t_Priority = s.t_priority;
            }

            // --- Watchers ---
            checkTimestamp(t_Watchers, s.t_watchers, out gt, out lt, out eq);
            // watchersEnable is decided in two steps. Full EditWatchers permission allows any
            // change, while EditIAmWathcher alone allows only the list shapes checked below. It
            // stays false when neither permission holds, and with gt set that sends control to the
            // pull branch.
            bool watchersEnable = false;
            if (gt || checkChange(IsEquals(watchers, s.watchers), eq))
            {
                if (cache.IsEnable(s, OP.EditWatchers, isClashSync, isRClashSync))
                    watchersEnable = true;
                else if (cache.IsEnable(s, OP.EditIAmWathcher, isClashSync, isRClashSync))
                {
                    // With exactly one side null, the other list must be empty, or hold one entry
                    // that IsUserEmailSameAsCurrent accepts. Example: stored null and local [x] is
                    // allowed only when x passes that check; local [x, y] against null is refused.
                    // When both sides are null, neither inner branch runs and watchersEnable stays
                    // false.
                    if (watchers == null || s.watchers == null)
                    {
                        if (watchers != null)
                        {
                            if (watchers.Count == 0)
                                watchersEnable = true;
                            else if (watchers.Count == 1)
                                watchersEnable = UserInfo.IsUserEmailSameAsCurrent(watchers[0]);
                        }
                        else if (s.watchers != null)
                        {
                            if (s.watchers.Count == 0)
                                watchersEnable = true;
                            else if (s.watchers.Count == 1)
                                watchersEnable = UserInfo.IsUserEmailSameAsCurrent(s.watchers[0]);
                        }
                    }
                    else if (Math.Abs(watchers.Count - s.watchers.Count) == 1)
                    {
                        // Both lists exist and their sizes differ by exactly one; any other
                        // difference, equal sizes included, leaves watchersEnable false. When the
                        // local list is longer, IsUserEmailInSet on watchersSet must pass first.
                        // Then every stored watcher must be found in watchersSet, and the loop
                        // stops at the first miss. Example: stored [a], local [a, b] passes the
                        // loop because a is in the set.
                        if (watchers.Count > s.watchers.Count)
                        {
                            if (UserInfo.IsUserEmailInSet(watchersSet))
                            {
                                watchersEnable = true;
                                foreach (string ew1 in s.watchers)
                                {
                                    if (!UserInfo.IsUserEmailInSet(watchersSet, ew1))
                                    {
                                        watchersEnable = false;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // When the stored list is longer, the same checks run the other way
                            // against s.watchers as a list. IsUserEmailInList must pass, then
                            // every local watcher must be in the stored list. Example: stored [a,
                            // b], local [a] passes the loop.
                            if (UserInfo.IsUserEmailInList(s.watchers))
                            {
                                watchersEnable = true;
                                foreach (string ew1 in watchers)
                                {
                                    if (!UserInfo.IsUserEmailInList(s.watchers, ew1))
                                    {
                                        watchersEnable = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Applying needs both gt and watchersEnable. On equal timestamps with a changed list
            // checkChange sets gt, and with equal lists it clears gt and lt, so nothing is reset.
            if (gt && watchersEnable)
            {
                // new_marker receives the local list object itself, while s gets its own
                // element-by-element copy just below.
                diff.prev_marker.watchers = s.watchers;
                diff.new_marker.watchers = watchers;
                changed = true;

                if (watchers != null)
                {
                    s.watchers = new List<string>(watchers.Count);
                    foreach (string a in watchers)
                        s.watchers.Add(a);
                }
                else
                {
                    s.watchers = null;
                }

                s.t_watchers = t_Watchers;
                delta_smarker.watchers = s.watchers;
                delta_smarker.t_watchers = s.t_watchers;
                diff.differences |= Field.Watchers;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Watchers, eq);

                // The pull copies s.watchers into a new local list instead of sharing the stored
                // one, then takes the stored timestamp.
                if (s.watchers != null)
                {
                    watchers = new List<string>(s.watchers.Count);
                    foreach (string a in s.watchers)
                        watchers.Add(a);
                }
                else
                {
                    watchers = null;
                }

                t_Watchers = s.t_watchers;
                // updateWatchersSet follows the list replacement, as updateTagsSet follows tags.
                // watchersSet is what the EditIAmWathcher checks above read.
                updateWatchersSet();
                disableChanges |= Field.Watchers;
            }

            // --- Visibility ---
            checkTimestamp(t_Visibility, s.t_visibility, out gt, out lt, out eq);
            // Visibility compares the stored enum with the local one cast to
            // SMarker.VisibilityEnum, under EditVisibility.
            if ((gt || checkChange(s.visibility == (SMarker.VisibilityEnum)visibility, eq)) &&
                cache.IsEnable(s, OP.EditVisibility, isClashSync, isRClashSync))
            {
                diff.prev_marker.visibility = s.visibility;
                diff.new_marker.visibility = (SMarker.VisibilityEnum)visibility;
                changed = true;
                s.visibility = (SMarker.VisibilityEnum)visibility;
                s.t_visibility = t_Visibility;
                delta_smarker.visibility = s.visibility;
                delta_smarker.t_visibility = s.t_visibility;
                diff.differences |= Field.Visibility;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Visibility, eq);
                disableChanges |= Field.Visibility;
                visibility = (VisibilityEnum)s.visibility;
                t_Visibility = s.t_visibility;
            }

            // --- Tags ---
            checkTimestamp(t_Tags, s.t_tags, out gt, out lt, out eq);
            // Tags are compared through IsEquals and, like watchers, copied element by element
            // into new lists in both directions, so neither side ends up holding the other's list.
            if ((gt || checkChange(IsEquals(tags, s.tags), eq)) && cache.IsEnable(s, OP.EditTags, isClashSync, isRClashSync))
            {
                diff.prev_marker.tags = s.tags;
                diff.new_marker.tags = tags;
                changed = true;

                if (tags != null)
                {
                    s.tags = new List<string>(tags.Count);
                    foreach (string tag in tags)
                        s.tags.Add(tag);
                }
                else
                {
                    s.tags = null;
                }

                s.t_tags = t_Tags;
                delta_smarker.tags = s.tags;
                delta_smarker.t_tags = s.t_tags;
                diff.differences |= Field.Tags;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Tags, eq);

                if (s.tags != null)
                {
                    tags = new List<string>(s.tags.Count);
                    foreach (string tag in s.tags)
                        tags.Add(tag);
                }
                else
                {
                    tags = null;
                }

                t_Tags = s.t_tags;
                // updateTagsSet is called after tags is replaced, in the same way watchers are
                // followed by updateWatchersSet.
                updateTagsSet();
                disableChanges |= Field.Tags;
            }

            // --- Deadline ---
            checkTimestamp(t_Deadline, s.t_deadline, out gt, out lt, out eq);
            // Deadline uses ==, so the equality its type defines decides whether equal timestamps
            // count as a change.
            if ((gt || checkChange(deadline == s.deadline, eq)) &&
                cache.IsEnable(s, OP.EditDeadline, isClashSync, isRClashSync))
            {
                diff.prev_marker.deadline = s.deadline;
                diff.new_marker.deadline = deadline;
                changed = true;
                s.deadline = deadline;
                s.t_deadline = t_Deadline;
                delta_smarker.deadline = s.deadline;
                delta_smarker.t_deadline = s.t_deadline;
                diff.differences |= Field.Deadline;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Deadline, eq);
                disableChanges |= Field.Deadline;
                deadline = s.deadline;
                t_Deadline = s.t_deadline;
            }

            // --- Assigned ---
            checkTimestamp(t_Assigned, s.t_assigned, out gt, out lt, out eq);
            // Assigned compares through UserInfo.IsUserEmailSame rather than plain string
            // equality, and needs EditAssigned.
            if ((gt || checkChange(UserInfo.IsUserEmailSame(s.assigned, assigned), eq)) && 
                cache.IsEnable(s, OP.EditAssigned, isClashSync, isRClashSync))
            {
                diff.prev_marker.assigned = s.assigned;
                diff.new_marker.assigned = assigned;
                changed = true;
                s.assigned = assigned;
                s.t_assigned = t_Assigned;
                delta_smarker.assigned = s.assigned;
                delta_smarker.t_assigned = s.t_assigned;
                diff.differences |= Field.Assigned;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Assigned, eq);
                disableChanges |= Field.Assigned;
                assigned = s.assigned;
                t_Assigned = s.t_assigned;
            }

            // The delta always carries Version. It is still returned only when changed is true, so
            // a call that pushes nothing returns null.
            delta_smarker.version = Version;

            MarkerAPI.BindTransform bind3dTransform;
            // Both binding transforms are read before the bind3d block can rewrite s.bind3d or the
            // local binding. bind3dTransform reflects the stored binding and m_BindTransform the
            // local one, as they stood when the call began. Camera, sectioncuts and sheet use the
            // local pair when pushed into s and the stored pair when pulled back.
            bool bind3dGetSucc = api.GetBindTransform(s.bind3d, out bind3dTransform);
            MarkerAPI.BindTransform m_BindTransform;
            bool m_GetSucc = api.GetBindTransform(bind3d, out m_BindTransform);
            // --- bind3d ---
            checkTimestamp(t_bind3d, s._t_bind3d, out gt, out lt, out eq);
            // The binding needs ChangeCamera, the same permission as the camera. On s its
            // timestamp is kept in _t_bind3d.
            if ((gt || checkChange(Bind3d.IsEquals(bind3d, s.bind3d), eq)) &&
                cache.IsEnable(s, OP.ChangeCamera, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.bind3d = s.bind3d;
                if (bind3d != null)
                    s.bind3d = bind3d.create();
                else
                    s.bind3d = null;
                diff.new_marker.bind3d = s.bind3d;
                s._t_bind3d = t_bind3d;
                delta_smarker.bind3d = s.bind3d;
                delta_smarker._t_bind3d = s._t_bind3d;
                diff.differences |= Field.Bind3d;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Bind3d, eq);
                disableChanges |= Field.Bind3d;
                // The pull builds a new Bind3d from the stored one into _bind3d. m_BindTransform
                // was read beforehand and is not recomputed here.
                if (s.bind3d != null)
                    _bind3d = new Bind3d(s.bind3d);
                else
                    _bind3d = null;
                t_bind3d = s._t_bind3d;
            }

            // --- Camera ---
            checkTimestampOnly(t_Camera, s.t_camera, out gt, out lt, out eq);
            // The camera compares timestamps only. When pushed, it is built from the local Camera
            // with the local binding transform and its success flag.
            if (gt && cache.IsEnable(s, OP.ChangeCamera, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.camera = s.camera;
                if (Camera != null)
                    s.camera = Camera.create(m_GetSucc, m_BindTransform);
                else
                    s.camera = null;
                diff.new_marker.camera = s.camera;
                s.t_camera = t_Camera;
                delta_smarker.camera = s.camera;
                delta_smarker.t_camera = s.t_camera;
                diff.differences |= Field.Camera;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Camera, eq);
                disableChanges |= Field.Camera;

                // _setCamera receives the stored camera, its timestamp and the stored binding
                // transform, so this pull does not assign t_Camera directly.
                _setCamera(bind3dGetSucc, bind3dTransform, s.camera, s.t_camera);
            }

            // --- Snapshot ---
            checkTimestamp(t_snapshot, s.t_snapshot, out gt, out lt, out eq);
            // The snapshot uses EditMarkup, the same permission as markups. Snapshot.IsEquals gets
            // a true third argument. The delta snapshot is set in both inner branches, null
            // included.
            if ((gt || checkChange(Snapshot.IsEquals(snapshot, s.snapshot, true), eq)) &&
                cache.IsEnable(s, OP.EditMarkup, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.snapshot = s.snapshot;
                if (snapshot != null)
                {
                    s.snapshot = snapshot.create();
                    delta_smarker.snapshot = s.snapshot;
                }
                else
                {
                    s.snapshot = null;
                    delta_smarker.snapshot = null;
                }
                diff.new_marker.snapshot = s.snapshot;
                s.t_snapshot = t_snapshot;
                delta_smarker.t_snapshot = s.t_snapshot;
                diff.differences |= Field.Snapshot;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Snapshot, eq);
                disableChanges |= Field.Snapshot;
                _snapshot = Snapshot.New(s.snapshot);
                t_snapshot = s.t_snapshot;
            }

            // --- Selections ---
            checkTimestamp(t_Selections, s.t_selections, out gt, out lt, out eq);
            // Selections, selection names and visual operations all need ChangeSelection. Here the
            // local Selections are compared with the stored ones, and getSelections builds the
            // value written to s.
            if ((gt || checkChange(Selection.IsEquals(Selections, s.selections), eq)) &&
                cache.IsEnable(s, OP.ChangeSelection, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.selections = s.selections;
                s.selections = getSelections();
                diff.new_marker.selections = s.selections;
                s.t_selections = t_Selections;
                delta_smarker.selections = s.selections;
                delta_smarker.t_selections = s.t_selections;
                diff.differences |= Field.Selections;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Selections, eq);
                disableChanges |= Field.Selections;
                // setSelections applies the stored selections to this Marker; the timestamp is
                // copied separately afterwards.
                setSelections(s.selections);
                t_Selections = s.t_selections;
            }

            // --- Selection Names ---
            checkTimestampOnly(t_SelectionNames, s.t_selection_names, out gt, out lt, out eq);
            // Selection names compare timestamps only. getSelectionNames builds the pushed value,
            // and setSelectionNames applies a pulled one.
            if (gt &&
                cache.IsEnable(s, OP.ChangeSelection, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.selection_names = s.selection_names;
                s.selection_names = getSelectionNames();
                diff.new_marker.selection_names = s.selection_names;
                s.t_selection_names = t_SelectionNames;
                delta_smarker.selection_names = s.selection_names;
                delta_smarker.t_selection_names = s.t_selection_names;
                diff.differences |= Field.SelectionNames;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.SelectionNames, eq);
                disableChanges |= Field.SelectionNames;
                setSelectionNames(s.selection_names);
                t_SelectionNames = s.t_selection_names;
            }

            // --- Visual Operations ---
            checkTimestamp(t_visual_operations, s.t_visual_operations, out gt, out lt, out eq);
            // Visual operations compare through SMarker.VisualOperations.IsEquals.
            // getVisualOperations builds the pushed value, and setVisualOperations applies a
            // pulled one.
            if ((gt || checkChange(SMarker.VisualOperations.IsEquals(visual_operations, s.visual_operations), eq)) && 
                cache.IsEnable(s, OP.ChangeSelection, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.visual_operations = s.visual_operations;
                s.visual_operations = getVisualOperations();
                diff.new_marker.visual_operations = s.visual_operations;
                s.t_visual_operations = t_visual_operations;
                delta_smarker.visual_operations = s.visual_operations;
                delta_smarker.t_visual_operations = s.t_visual_operations;
                diff.differences |= Field.VisualOperations;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.VisualOperations, eq);
                disableChanges |= Field.VisualOperations;
                setVisualOperations(s.visual_operations);
                t_visual_operations = s.t_visual_operations;
            }

            // --- Sectioncuts ---
            checkTimestampOnly(t_Sectioncuts, s.t_sectioncuts, out gt, out lt, out eq);
            if (gt &&
                cache.IsEnable(s, OP.ChangeSectioncuts, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.sectioncuts = s.sectioncuts;
                // Sectioncuts need ChangeSectioncuts and compare timestamps only. As with the
                // camera, the push uses the local binding transform and the pull the stored one.
                s.sectioncuts = getSectioncuts(m_GetSucc, m_BindTransform);
                diff.new_marker.sectioncuts = s.sectioncuts;
                s.t_sectioncuts = t_Sectioncuts;
                delta_smarker.sectioncuts = s.sectioncuts;
                delta_smarker.t_sectioncuts = s.t_sectioncuts;
                diff.differences |= Field.Sectioncuts;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Sectioncuts, eq);
                disableChanges |= Field.Sectioncuts;
                updateBind3dSectioncuts(bind3dGetSucc, bind3dTransform, s.sectioncuts);
                t_Sectioncuts = s.t_sectioncuts;
            }

            // --- Sheet ---
            checkTimestampOnly(t_sheet, s.t_sheet, out gt, out lt, out eq);
            // The sheet compares timestamps only under ChangeSheet. When pushed, it is created
            // with the local binding transform.
            if (gt && cache.IsEnable(s, OP.ChangeSheet, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.sheet = s.sheet;
                if (sheet != null)
                    s.sheet = sheet.create(m_GetSucc, m_BindTransform);
                else
                    s.sheet = null;
                diff.new_marker.sheet = s.sheet;
                s.t_sheet = t_sheet;
                delta_smarker.sheet = s.sheet;
                delta_smarker.t_sheet = s.t_sheet;
                diff.differences |= Field.Sheet;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Sheet, eq);
                disableChanges |= Field.Sheet;
                // The pulled sheet is rebuilt from the stored one with the stored binding
                // transform and its success flag.
                if (s.sheet != null)
                    _sheet = new Sheet(bind3dGetSucc, bind3dTransform, s.sheet);
                else
                    _sheet = null;
                t_sheet = s.t_sheet;
            }

            // --- Compare Sheet ---
            checkTimestampOnly(t_compare_sheet, s.t_compare_sheet, out gt, out lt, out eq);
            // The compare sheet shares ChangeSheet with the sheet but is created without any
            // binding transform.
            if (gt && cache.IsEnable(s, OP.ChangeSheet, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.compare_sheet = s.compare_sheet;
                if (compare_sheet != null)
                    s.compare_sheet = compare_sheet.create();
                else
                    s.compare_sheet = null;
                diff.new_marker.compare_sheet = s.compare_sheet;
                s.t_compare_sheet = t_compare_sheet;
                delta_smarker.compare_sheet = s.compare_sheet;
                delta_smarker.t_compare_sheet = s.t_compare_sheet;
                diff.differences |= Field.CompareSheet;
            }   
            else if (lt || gt)
            {
                showDebugInfo(Field.CompareSheet, eq);
                disableChanges |= Field.CompareSheet;
                if (s.compare_sheet != null)
                    _compare_sheet = new CompareSheet(s.compare_sheet);
                else
                    _compare_sheet = null;
                t_compare_sheet = s.t_compare_sheet;
            }

            // --- Clash ---
            checkTimestamp(t_clash, s.t_clash, out gt, out lt, out eq);
            // Clash and RClash both need ChangeClash. Clash.IsEquals gets an extra true argument
            // that RClash.IsEquals does not.
            if ((gt || checkChange(Clash.IsEquals(clash, s.clash, true), eq)) && cache.IsEnable(s, OP.ChangeClash, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.clash = s.clash;
                if (clash != null)
                    s.clash = clash.create();
                else
                    s.clash = null;
                diff.new_marker.clash = s.clash;
                s.t_clash = t_clash;
                delta_smarker.clash = s.clash;
                delta_smarker.t_clash = s.t_clash;
                diff.differences |= Field.Clash;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Clash, eq);
                disableChanges |= Field.Clash;
                if (s.clash != null)
                    _clash = new Clash(s.clash);
                else
                    _clash = null;
                t_clash = s.t_clash;
            }

            // --- RClash ---
            checkTimestamp(t_rclash, s.t_rclash, out gt, out lt, out eq);
            // RClash follows the Clash pattern: create on push, and a new RClash built from the
            // stored one on pull.
            if ((gt || checkChange(RClash.IsEquals(rclash, s.rclash), eq)) &&
                cache.IsEnable(s, OP.ChangeClash, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.rclash = s.rclash;
                if (rclash != null)
                    s.rclash = rclash.create();
                else
                    s.rclash = null;
                diff.new_marker.rclash = s.rclash;
                s.t_rclash = t_rclash;
                delta_smarker.rclash = s.rclash;
                delta_smarker.t_rclash = s.t_rclash;
                diff.differences |= Field.RClash;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.RClash, eq);
                disableChanges |= Field.RClash;
                if (s.rclash != null)
                    _rclash = new RClash(s.rclash);
                else
                    _rclash = null;
                t_rclash = s.t_rclash;
            }

            // --- VisSelect ---
            checkTimestamp(t_visSelect, s.t_vis_select, out gt, out lt, out eq);
            // VisSelect, ColorSelect and PhaseSelect each have their own permission. Each uses
            // create to push and a constructor copy of the stored value to pull, with null kept as
            // null.
            if ((gt || checkChange(VisSelect.IsEquals(visSelect, s.vis_select), eq)) &&
                cache.IsEnable(s, OP.ChangeVisibilitySelection, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.vis_select = s.vis_select;
                if (visSelect != null)
                    s.vis_select = visSelect.create();
                else
                    s.vis_select = null;
                diff.new_marker.vis_select = s.vis_select;
                s.t_vis_select = t_visSelect;
                delta_smarker.vis_select = s.vis_select;
                delta_smarker.t_vis_select = s.t_vis_select;
                diff.differences |= Field.VisSelect;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.VisSelect, eq);
                disableChanges |= Field.VisSelect;
                if (s.vis_select != null)
                    _visSelect = new VisSelect(s.vis_select);
                else
                    _visSelect = null;
                t_visSelect = s.t_vis_select;
            }

            // --- ColorSelect ---
            checkTimestamp(t_colorSelect, s.t_color_select, out gt, out lt, out eq);
            // ColorSelect needs ChangeColorSelection and follows the VisSelect pattern.
            if ((gt || checkChange(ColorSelect.IsEquals(colorSelect, s.color_select), eq)) &&
                cache.IsEnable(s, OP.ChangeColorSelection, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.color_select = s.color_select;
                if (colorSelect != null)
                    s.color_select = colorSelect.create();
                else
                    s.color_select = null;
                diff.new_marker.color_select = s.color_select;
                s.t_color_select = t_colorSelect;
                delta_smarker.color_select = s.color_select;
                delta_smarker.t_color_select = s.t_color_select;
                diff.differences |= Field.ColorSelect;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.ColorSelect, eq);
                disableChanges |= Field.ColorSelect;
                if (s.color_select != null)
                    _colorSelect = new ColorSelect(s.color_select);
                else
                    _colorSelect = null;
                t_colorSelect = s.t_color_select;
            }

            // --- PhaseSelect ---
            checkTimestamp(t_phaseSelect, s.t_phase_select, out gt, out lt, out eq);
            // PhaseSelect needs ChangePhaseSelection and follows the VisSelect pattern.
            if ((gt || checkChange(PhaseSelect.IsEquals(phaseSelect, s.phase_select), eq)) &&
                cache.IsEnable(s, OP.ChangePhaseSelection, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.phase_select = s.phase_select;
                if (phaseSelect != null)
                    s.phase_select = phaseSelect.create();
                else
                    s.phase_select = null;
                diff.new_marker.phase_select = s.phase_select;
                s.t_phase_select = t_phaseSelect;
                delta_smarker.phase_select = s.phase_select;
                delta_smarker.t_phase_select = s.t_phase_select;
                diff.differences |= Field.PhaseSelect;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.PhaseSelect, eq);
                disableChanges |= Field.PhaseSelect;
                if (s.phase_select != null)
                    _phaseSelect = new PhaseSelect(s.phase_select);
                else
                    _phaseSelect = null;
                t_phaseSelect = s.t_phase_select;
            }

            // When camera, sectioncuts or sheet were pushed but bind3d was not, diff gets the
            // unchanged s.bind3d as both its previous and new binding. The check sits after every
            // block that can set those bits.
            if ((diff.differences & (Field.Camera | Field.Sectioncuts | Field.Sheet)) != 0 && (diff.differences & Field.Bind3d) == 0)
            {
                diff.prev_marker.bind3d = s.bind3d;
                diff.new_marker.bind3d = s.bind3d;
            }

            // --- Internal Properties ---
            checkTimestamp(t_internal_properties, s.t_internal_properties, out gt, out lt, out eq);
            // Internal properties read changed, so only fields handled above this point count. The
            // stamp, pin, CDE link and prop blocks below cannot make them push. The outer test has
            // no permission check; permission is applied only inside.
            if ((gt || checkChange(SMarker.InternalProperties.isEquals(internal_properties, s.internal_properties), eq)))
            {
                // When no earlier field was pushed, internal properties never push on their own.
                // Even with a newer local timestamp, the local copy is replaced by a new
                // InternalProperties built from the stored one and takes the stored timestamp,
                // with no disableChanges bit. Example: only internal_properties edited locally, so
                // the local value reverts; if the later blocks push nothing either, diff returns
                // null.
                if (!changed)
                {
                    if (s.internal_properties != null)
                        internal_properties = new SMarker.InternalProperties(s.internal_properties);
                    else
                        internal_properties = null;
                    t_internal_properties = s.t_internal_properties;
                }
                else
                {
                    // With another field already pushed, CreateComment gates the push. Refusal
                    // reverts the local copy and sets the InternalProperties bit, but without a
                    // showDebugInfo call.
                    if (cache.IsEnable(s, OP.CreateComment, isClashSync, isRClashSync))
                    {
                        changed = true;
                        diff.prev_marker.internal_properties = s.internal_properties;
                        if (internal_properties != null)
                            s.internal_properties = new SMarker.InternalProperties(internal_properties);
                        else
                            s.internal_properties = null;
                        diff.new_marker.internal_properties = s.internal_properties;
                        s.t_internal_properties = t_internal_properties;
                        delta_smarker.internal_properties = s.internal_properties;
                        delta_smarker.t_internal_properties = s.t_internal_properties;
                        diff.differences |= Field.InternalProperties;
                    }
                    else
                    {
                        disableChanges |= Field.InternalProperties;
                        if (s.internal_properties != null)
                            internal_properties = new SMarker.InternalProperties(s.internal_properties);
                        else
                            internal_properties = null;
                        t_internal_properties = s.t_internal_properties;
                    }
                }
            }

            // --- Stamp Color ---
            checkTimestamp(t_StampColor, s.t_stamp_color, out gt, out lt, out eq);
            // The three stamp fields follow the Reporter pattern, each with == comparison and one
            // permission of its own.
            if ((gt || checkChange(stampColor == s.stamp_color, eq)) &&
                cache.IsEnable(s, OP.ChangeStampColor, isClashSync, isRClashSync))
            {
                diff.prev_marker.stamp_color = s.stamp_color;
                diff.new_marker.stamp_color = stampColor;
                changed = true;
                s.stamp_color = stampColor;
                s.t_stamp_color = t_StampColor;
                delta_smarker.stamp_color = s.stamp_color;
                delta_smarker.t_stamp_color = s.t_stamp_color;
                diff.differences |= Field.StampColor;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.StampColor, eq);
                disableChanges |= Field.StampColor;
                stampColor = s.stamp_color;
                t_StampColor = s.t_stamp_color;
            }

            // --- Stamp Abbreviation ---
            checkTimestamp(t_StampAbbr, s.t_stamp_abbr, out gt, out lt, out eq);
            if ((gt || checkChange(stampAbbr == s.stamp_abbr, eq)) &&
                cache.IsEnable(s, OP.ChangeStampAbbr, isClashSync, isRClashSync))
            {
                diff.prev_marker.stamp_abbr = s.stamp_abbr;
                diff.new_marker.stamp_abbr = stampAbbr;
                changed = true;
                s.stamp_abbr = stampAbbr;
                s.t_stamp_abbr = t_StampAbbr;
                delta_smarker.stamp_abbr = s.stamp_abbr;
                delta_smarker.t_stamp_abbr = s.t_stamp_abbr;
                diff.differences |= Field.StampAbbr;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.StampAbbr, eq);
                disableChanges |= Field.StampAbbr;
                stampAbbr = s.stamp_abbr;
                t_StampAbbr = s.t_stamp_abbr;
            }

            // --- Stamp Scale ---
            checkTimestamp(t_StampScale, s.t_stamp_scale, out gt, out lt, out eq);
            if ((gt || checkChange(stampScale == s.stamp_scale, eq)) &&
                cache.IsEnable(s, OP.ChangeStampScale, isClashSync, isRClashSync))
            {
                diff.prev_marker.stamp_scale = s.stamp_scale;
                diff.new_marker.stamp_scale = stampScale;
                changed = true;
                s.stamp_scale = stampScale;
                s.t_stamp_scale = t_StampScale;
                delta_smarker.stamp_scale = s.stamp_scale;
                delta_smarker.t_stamp_scale = s.t_stamp_scale;
                diff.differences |= Field.StampScale;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.StampScale, eq);
                disableChanges |= Field.StampScale;
                stampScale = s.stamp_scale;
                t_StampScale = s.t_stamp_scale;
            }

            // --- Pin ---
            checkTimestampOnly(t_pin, s.t_pin, out gt, out lt, out eq);
            // The pin compares timestamps only. The push calls _pin.create twice, once for
            // new_marker and once for s, rather than sharing one result.
            if (gt && cache.IsEnable(s, OP.ChangePin, isClashSync, isRClashSync))
            {
                diff.prev_marker.pin = s.pin;
                changed = true;
                if (_pin != null)
                {
                    diff.new_marker.pin = _pin.create();
                    s.pin = _pin.create();
                }
                else
                {
                    diff.new_marker.pin = null;
                    s.pin = null;
                }
                s.t_pin = t_pin;
                delta_smarker.pin = s.pin;
                delta_smarker.t_pin = s.t_pin;
                diff.differences |= Field.Pin;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Pin, eq);
                disableChanges |= Field.Pin;
                if (s.pin != null)
                    _pin = new Pin(s.pin);
                else
                    _pin = null;
                t_pin = s.t_pin;
            }

            // --- CDE Links ---
            checkTimestampOnly(t_cde_links, s.t_cde_links, out gt, out lt, out eq);
            // CDELinks.IsEnable decides from the stored links, the local cde_links and two
            // permissions. Delete is checked with both sync flags false whatever was passed in;
            // append is checked with the passed flags.
            if (gt && CDELinks.IsEnable(s.cde_links, cde_links, cache.IsEnable(s, OP.DeleteCDELink, false, false), cache.IsEnable(s, OP.AppendCDELink, isClashSync, isRClashSync)))
            {
                // A null local link set is replaced by an empty CDELinks before create, so this
                // push never writes null into s.cde_links.
                if (_cde_links == null)
                    _cde_links = new CDELinks();
                diff.prev_marker.cde_links = s.cde_links;
                changed = true;

                diff.new_marker.cde_links = _cde_links.create();
                s.cde_links = _cde_links.create();

                s.t_cde_links = t_cde_links;
                delta_smarker.cde_links = s.cde_links;
                delta_smarker.t_cde_links = s.t_cde_links;
                diff.differences |= Field.CDELinks;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.CDELinks, eq);
                disableChanges |= Field.CDELinks;
                if (s.cde_links != null)
                    _cde_links = new CDELinks(s.cde_links);
                else
                    _cde_links = null;
                t_cde_links = s.t_cde_links;
            }

            // --- Prop ---
            checkTimestamp(t_prop, s.t_prop, out gt, out lt, out eq);
            // Prop needs EditIssuePositionProperties and is compared through Prop.IsEquals.
            if ((gt || checkChange(Prop.IsEquals(prop, s.prop), eq)) &&
                cache.IsEnable(s, OP.EditIssuePositionProperties, isClashSync, isRClashSync))
            {
                changed = true;
                diff.prev_marker.prop = s.prop;

                // s.prop takes prop.internal_body directly, not through a create call as most
                // other fields do.
                if (prop != null)
                    s.prop = prop.internal_body;
                else
                    s.prop = null;
                diff.new_marker.prop = s.prop;

                s.t_prop = t_prop;
                delta_smarker.prop = s.prop;
                delta_smarker.t_prop = s.t_prop;
                diff.differences |= Field.Prop;
            }
            else if (lt || gt)
            {
                showDebugInfo(Field.Prop, eq);
                disableChanges |= Field.Prop;

                if (s.prop != null)
                    _prop = new Prop(s.prop);
                else
                    _prop = null;
                t_prop = s.t_prop;
            }

            // changed is set only in push branches, so a call that only pulls stored values or
            // touches nothing returns null while s and this Marker may still have been updated.
            return changed ? delta_smarker : null;

            // The comparisons and the conflict record are compareTimestamp, compareTimestampOnly,
            // compareChange and recordSaveConflict (Marker.PlaneAndCamera.cs); TimestampComparison
            // carries gt, lt and eq between them and these locals.
            void checkTimestamp(DateTime _new, DateTime _prev, out bool _gt, out bool _lt, out bool _eq)
            {
                // checkTimestamp wraps compareTimestamp. It seeds a TimestampComparison with the
                // shared t_cur and copies the three resulting flags out.
                var a = new TimestampComparison { t_cur = t_cur };
                compareTimestamp(_new, _prev, ref a);
                _gt = a.gt; _lt = a.lt; _eq = a.eq;
            }

            // checkTimestampOnly does the same through compareTimestampOnly. It serves the eight
            // blocks that never call checkChange: markups, camera, selection names, sectioncuts,
            // sheet, compare sheet, pin and CDE links.
            void checkTimestampOnly(DateTime _new, DateTime _prev, out bool _gt, out bool _lt, out bool _eq)
            {
                var a = new TimestampComparison { t_cur = t_cur };
                compareTimestampOnly(_new, _prev, ref a);
                _gt = a.gt; _lt = a.lt; _eq = a.eq;
            }

            // checkChange captures the enclosing gt and lt. It passes them with the field's eq to
            // compareChange, then writes back gt and lt but not eq, so the push test and the
            // else-if after each block see the updated pair.
            bool checkChange(bool equals, bool _eq)
            {
                var a = new TimestampComparison { gt = gt, lt = lt, eq = _eq };
                bool res = compareChange(equals, ref a);
                gt = a.gt; lt = a.lt;
                return res;
            }

            // showDebugInfo hands lt, the field's eq, cache, projectReference and src to
            // recordSaveConflict; gt is not passed.
            void showDebugInfo(Field field, bool _eq)
            {
                var a = new TimestampComparison { lt = lt, eq = _eq, cache = cache, projectReference = projectReference, src = src };
                recordSaveConflict(field, ref a);
            }
        }
    }
}

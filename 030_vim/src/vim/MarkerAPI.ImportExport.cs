/*
 * Exports markers into a vimmrk container file together with their snapshots, visual-operation
 * streams and comment attachments, and imports such a file back into the open project. On import
 * each marker is replayed in its own cache transaction: it is either merged into an already loaded
 * marker with the same GUID or added as a new one. Its comments are then reapplied in order, with
 * the field changes recorded in difference comments reproduced one by one. ConvertLocalToCloud
 * chains export, delete and a GUID-renaming import through a temporary file before it converts the
 * project's other cached sets. The remaining methods turn clash-import operations into marker
 * adds, changes, comment additions and read marks, resolve 3D bind transforms, and poll until the
 * cache log no longer holds given markers. All of this works on shared state: the cache,
 * projectReference, ignoreEvents and uploading_disabled.
 */
using amazon.lib;
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using ralveto;

namespace vim {
    /// <summary>API for work with markers</summary>
    public partial class MarkerAPI {

        /// <summary>
        /// Writes the given markers, or markersList when markers is null, to file_name and returns
        /// Ok. It returns UserCancel when progress asks to stop and IOError carrying the exception
        /// when anything throws. For each marker it exports a serializable copy with its blobs, and
        /// saves the copies in batches so that the pending list and the byte count stay bounded.
        /// </summary>
        protected internal ResultInfo Export(List<Marker> markers, String file_name, ProgressAsyncInterface progress = null) {
            try {
                // A failed delete of an old file is swallowed here. If vimmrk.Create then fails,
                // the outer catch turns that into an IOError result.
                try {
                    if (File.Exists(file_name))
                        File.Delete(file_name);
                } catch (Exception) {

                }

                using (vimmrk mrk = vimmrk.Create(file_name)) {
                    List<SMarker> list = new List<SMarker>();

                    if (markers == null)
                        markers = markersList;

                    // Progress is reported as idx/max before each marker. With 4 markers the
                    // values are 0, 0.25, 0.5 and 0.75, and then 1 after the last batch is saved.
                    int max = markers.Count();
                    int idx = 0;
                    // writed counts the bytes of blobs extracted since the last save. Together
                    // with the list size it decides when a batch is flushed.
                    long writed = 0;

                    foreach (Marker m in markers) {
                        if (progress != null) {
                            progress.set(((float)idx) / max);
                            if (progress.isCancelRequest())
                                return new ResultInfo(Result.UserCancel);
                        }
                        idx++;

                        // The exported object is a fresh SMarker built from the live marker. The
                        // changes below go to this copy, not to the marker itself.
                        SMarker sm = m.create();

                        // The small and then the original snapshot stream are pulled from the
                        // cache. Each successful extraction adds its length to writed and is
                        // written into the container under this marker.
                        if (sm.snapshot != null) {
                            sm.snapshot.data_small = sm.snapshot.data_original = null;
                            if (cache.ExtractSnapshot(sm, true, out sm.snapshot.data_small)) {
                                writed += sm.snapshot.data_small.Length;
                                mrk.AddSnapshot(sm, true);
                            }
                            if (cache.ExtractSnapshot(sm, false, out sm.snapshot.data_original)) {
                                writed += sm.snapshot.data_original.Length;
                                mrk.AddSnapshot(sm, true);
                            }
                        }

                        // Visual operations are exported only when they name a file. Their stream
                        // length also counts toward the batch limit.
                        if (sm.visual_operations != null && !String.IsNullOrEmpty(sm.visual_operations.file_name)) {
                            Stream vosmall;
                            if (cache.ExtractVO(sm, sm.visual_operations, out vosmall)) {
                                writed += vosmall.Length;
                                mrk.AddVO(sm, sm.visual_operations, vosmall, true);
                            }
                        }

                        // When the cache runs only in memory, comments come from the marker's
                        // ordered comment list. Otherwise they are read from the cache by the
                        // marker's GUID.
                        if (cache.OnlyMem) {
                            List<Marker.Comment> comments = GetOrderComments(m);
                            if (comments != null)
                                sm.comments = Marker.Comment.create(comments);
                        } else {
                            sm.comments = cache.GetComments(m.GUID);
                        }

                        // For a marker with comments, GetState rebuilds the marker from those
                        // comments, and the exported copy is replaced by that state. The comment
                        // list and the markup fields from the first copy are kept on the new copy.
                        // Blobs written above stay in the container, because they were keyed by
                        // the same marker.
                        if (sm.comments?.Count > 0) {
                            Marker.Comment markuped;
                            Marker mk = GetState(m, null, out markuped, sm.comments);
                            SMarker sms = mk.create();
                            sms.comments = sm.comments;
                            sms.markups = sm.markups;
                            sms.markups_comment_guid = sm.markups_comment_guid;
                            sms.markups_comment_GUID = sm.markups_comment_GUID;
                            sm = sms;
                            resetTimes(sm);
                        }
                        // Both clear calls strip data from the exported copy so that it is not
                        // written to the file. Import calls the same pair again on load.
                        sm.ClearLinks();
                        sm.ClearProcore();

                        if (sm.comments != null) {
                            foreach (SMarker.Comment comment in sm.comments) {
                                // Attachment and markup comments carry their own blobs. The small
                                // one is extracted only when ExistSmall reports it, and the
                                // original one is always tried.
                                if (comment.type == SMarker.Comment.CommentType.Attachment || comment.type == SMarker.Comment.CommentType.Markups) {
                                    comment.data_small = comment.data_original = null;
                                    if (comment.ExistSmall()) {
                                        if (cache.ExtractAttachment(sm, comment, true, out comment.data_small)) {
                                            writed += comment.data_small.Length;
                                            mrk.AddAttachment(sm, comment, true);
                                        }
                                    }
                                    if (cache.ExtractAttachment(sm, comment, false, out comment.data_original)) {
                                        writed += comment.data_original.Length;
                                        mrk.AddAttachment(sm, comment, true);
                                    }
                                } else if (comment.type == SMarker.Comment.CommentType.Differences) {
                                    if (comment.prev_marker != null && comment.prev_marker.snapshot != null) {
                                        comment.prev_marker.snapshot.data_small = comment.prev_marker.snapshot.data_original = null;
                                        if (cache.ExtractSnapshot(sm, comment.prev_marker.snapshot, true, out comment.prev_marker.snapshot.data_small)) {
                                            writed += comment.prev_marker.snapshot.data_small.Length;
                                            mrk.AddSnapshot(sm, comment.prev_marker.snapshot, true);
                                        }
                                        if (cache.ExtractSnapshot(sm, comment.prev_marker.snapshot, false, out comment.prev_marker.snapshot.data_original)) {
                                            writed += comment.prev_marker.snapshot.data_original.Length;
                                            mrk.AddSnapshot(sm, comment.prev_marker.snapshot, true);
                                        }
                                    }
                                    if (comment.new_marker != null && comment.new_marker.snapshot != null) {
                                        comment.new_marker.snapshot.data_small = comment.new_marker.snapshot.data_original = null;
                                        if (cache.ExtractSnapshot(sm, comment.new_marker.snapshot, true, out comment.new_marker.snapshot.data_small)) {
                                            writed += comment.new_marker.snapshot.data_small.Length;
                                            mrk.AddSnapshot(sm, comment.new_marker.snapshot, true);
                                        }
                                        if (cache.ExtractSnapshot(sm, comment.new_marker.snapshot, false, out comment.new_marker.snapshot.data_original)) {
                                            writed += comment.new_marker.snapshot.data_original.Length;
                                            mrk.AddSnapshot(sm, comment.new_marker.snapshot, true);
                                        }
                                    }
                                    if (comment.prev_marker != null && comment.prev_marker.visual_operations != null && !String.IsNullOrEmpty(comment.prev_marker.visual_operations.file_name)) {
                                        Stream vosmall;
                                        if (cache.ExtractVO(sm, comment.prev_marker.visual_operations, out vosmall)) {
                                            writed += vosmall.Length;
                                            mrk.AddVO(sm, comment.prev_marker.visual_operations, vosmall, true);
                                        }
                                    }
                                    if (comment.new_marker != null && comment.new_marker.visual_operations != null && !String.IsNullOrEmpty(comment.new_marker.visual_operations.file_name)) {
                                        Stream vosmall;
                                        if (cache.ExtractVO(sm, comment.new_marker.visual_operations, out vosmall)) {
                                            writed += vosmall.Length;
                                            mrk.AddVO(sm, comment.new_marker.visual_operations, vosmall, true);
                                        }
                                    }
                                }
                            }
                        }
                        // The copy is queued even when some blob extraction failed; that copy is
                        // then saved without the missing blob.
                        list.Add(sm);

                        // A batch is saved and flushed once more than 100 markers are pending or
                        // more than 100 MiB (104,857,600 bytes) of blobs have been written since
                        // the last save. For example, adding the 101st pending marker triggers a
                        // save, after which both counters start again from zero.
                        if (list.Count > 100 || writed > 100 * 1024 * 1024) {
                            mrk.Save(list);
                            mrk.Flush();

                            list.Clear();
                            writed = 0;
                        }
                    }

                    // The last partial batch is saved here. If no markers were pending, nothing
                    // more is written after Create.
                    if (list.Count > 0) {
                        mrk.Save(list);
                        mrk.Flush();
                    }

                    if (progress != null)
                        progress.set(1f);
                }
                return ResultInfo.Ok;

            } catch (Exception e) {
                // Any exception, including one from Create, Save or an extraction, is logged and
                // returned as IOError. The using block has already disposed the container by then.
                Log.Write("{0}", e);
                return new ResultInfo(Result.IOError, e.Message, e);
            }
        }

        /// <summary>
        /// Tries to add the local user as a watcher of the marker when the cache allows
        /// EditIAmWathcher on it. Change is called only when tryAddLocalUserAsWatcher reports that
        /// it did something, and it carries the clash-sync flags through.
        /// </summary>
        private void checkIAmWathcher(Marker marker, SMarkerOperation.Src src, bool isClashSync = false, bool isRClashSync = false) {
            if (cache.IsEnableMarker(marker, Marker.OP.EditIAmWathcher)) {
                if (tryAddLocalUserAsWatcher(marker)) {
                    Change(marker, true, src, isClashSync, isRClashSync);
                }
            }
        }

        /// <summary>Impots markers from vimmrk file</summary>
        public ResultInfo Import(String file_name, ProgressAsyncInterface progress = null) {
            // Without an open project reference there is nothing to import into.
            if (projectReference == null)
                return new ResultInfo(Result.UnexpectedError);
            // GUIDs are renamed only when the project has a non-empty BucketName. Otherwise
            // markers keep the GUIDs stored in the file, so a marker that is already loaded with
            // the same GUID is merged rather than duplicated.
            bool fromMarkers = !String.IsNullOrEmpty(projectReference.BucketName);
            return import(file_name, fromMarkers, SMarkerOperation.Src.Import, progress);
        }

        /// <summary>
        /// Replays one Differences comment onto m. It copies every field flagged in sc.differences
        /// from sc.new_marker into a copy of m, sets each such field's timestamp to the comment's
        /// creation time, and merges the copy back with m.from. It returns true only when that
        /// merge reports changed fields. Other comment types and an empty mask return false and
        /// leave m untouched.
        /// </summary>
        private bool generateChange(Marker m, SMarker.Comment sc) {
            Marker.Field fds = sc.differences;
            if (sc.type == SMarker.Comment.CommentType.Differences && fds != 0) {
                SMarker ssm = m.create();
                // This is a bit test on the field mask. With fds = Title | Status, only the title
                // and status blocks below run, and every other field keeps the value it has in m.
                Func<Marker.Field, Marker.Field, bool> checkField = (diff, field) => ((diff & field) != 0);

                if (checkField(fds, Marker.Field.Reporter)) {
                    ssm.reporter = sc.new_marker.reporter;
                    ssm.t_reporter = sc.created;
                }
                if (checkField(fds, Marker.Field.Lines)) {
                    ssm.lines = sc.new_marker.lines;
                    ssm.t_lines = sc.created;
                }
                if (checkField(fds, Marker.Field.Title)) {
                    ssm.title = sc.new_marker.title;
                    ssm.t_title = sc.created;
                }
                // The Status bit also carries status_auto, with a single timestamp for both.
                if (checkField(fds, Marker.Field.Status)) {
                    ssm.status = sc.new_marker.status;
                    ssm.status_auto = sc.new_marker.status_auto;
                    ssm.t_status = sc.created;
                }
                if (checkField(fds, Marker.Field.Priority)) {
                    ssm.priority = sc.new_marker.priority;
                    ssm.t_priority = sc.created;
                }
                if (checkField(fds, Marker.Field.Watchers)) {
                    ssm.watchers = sc.new_marker.watchers;
                    ssm.t_watchers = sc.created;
                }
                if (checkField(fds, Marker.Field.Visibility)) {
                    ssm.visibility = sc.new_marker.visibility;
                    ssm.t_visibility = sc.created;
                }
                if (checkField(fds, Marker.Field.Tags)) {
                    ssm.tags = sc.new_marker.tags;
                    ssm.t_tags = sc.created;
                }
                if (checkField(fds, Marker.Field.Deadline)) {
                    ssm.deadline = sc.new_marker.deadline;
                    ssm.t_deadline = sc.created;
                }
                if (checkField(fds, Marker.Field.Assigned)) {
                    ssm.assigned = sc.new_marker.assigned;
                    ssm.t_assigned = sc.created;
                }
                if (checkField(fds, Marker.Field.Camera)) {
                    ssm.camera = sc.new_marker.camera;
                    ssm._t_camera = sc.created;
                }
                if (checkField(fds, Marker.Field.Bind3d)) {
                    ssm.bind3d = sc.new_marker.bind3d;
                    ssm._t_bind3d = sc.created;
                }
                if (checkField(fds, Marker.Field.Selections)) {
                    ssm.selections = sc.new_marker.selections;
                    ssm._t_selections = sc.created;
                }
                if (checkField(fds, Marker.Field.SelectionNames)) {
                    ssm.selection_names = sc.new_marker.selection_names;
                    ssm._t_selection_names = sc.created;
                }
                if (checkField(fds, Marker.Field.VisualOperations)) {
                    ssm.visual_operations = sc.new_marker.visual_operations;
                    ssm._t_visual_operations = sc.created;
                }
                if (checkField(fds, Marker.Field.Sectioncuts)) {
                    ssm.sectioncuts = sc.new_marker.sectioncuts;
                    ssm._t_sectioncuts = sc.created;
                }
                if (checkField(fds, Marker.Field.Sheet)) {
                    ssm.sheet = sc.new_marker.sheet;
                    ssm._t_sheet = sc.created;
                }
                if (checkField(fds, Marker.Field.CompareSheet)) {
                    ssm.compare_sheet = sc.new_marker.compare_sheet;
                    ssm.t_compare_sheet = sc.created;
                }
                if (checkField(fds, Marker.Field.Clash)) {
                    ssm.clash = sc.new_marker.clash;
                    ssm._t_clash = sc.created;
                }
                if (checkField(fds, Marker.Field.RClash)) {
                    ssm.rclash = sc.new_marker.rclash;
                    ssm._t_rclash = sc.created;
                }
                if (checkField(fds, Marker.Field.VisSelect)) {
                    ssm.vis_select = sc.new_marker.vis_select;
                    ssm._t_vis_select = sc.created;
                }
                if (checkField(fds, Marker.Field.ColorSelect)) {
                    ssm.color_select = sc.new_marker.color_select;
                    ssm._t_color_select = sc.created;
                }
                if (checkField(fds, Marker.Field.PhaseSelect)) {
                    ssm.phase_select = sc.new_marker.phase_select;
                    ssm._t_phase_select = sc.created;
                }
                if (checkField(fds, Marker.Field.InternalProperties)) {
                    ssm.internal_properties = sc.new_marker.internal_properties;
                    ssm.t_internal_properties = sc.created;
                }
                if (checkField(fds, Marker.Field.StampColor)) {
                    ssm.stamp_color = sc.new_marker.stamp_color;
                    ssm.t_stamp_color = sc.created;
                }
                if (checkField(fds, Marker.Field.StampAbbr)) {
                    ssm.stamp_abbr = sc.new_marker.stamp_abbr;
                    ssm.t_stamp_abbr = sc.created;
                }
                if (checkField(fds, Marker.Field.StampScale)) {
                    ssm.stamp_scale = sc.new_marker.stamp_scale;
                    ssm.t_stamp_scale = sc.created;
                }
                if (checkField(fds, Marker.Field.Pin)) {
                    ssm.pin = sc.new_marker.pin;
                    ssm.t_pin = sc.created;
                }
                if (checkField(fds, Marker.Field.CDELinks)) {
                    ssm.cde_links = sc.new_marker.cde_links;
                    ssm.t_cde_links = sc.created;
                }
                if (checkField(fds, Marker.Field.Prop)) {
                    ssm.prop = sc.new_marker.prop;
                    ssm.t_prop = sc.created;
                }
                // The returned mask is nonzero only if the merge actually changed m. import uses
                // that to decide whether to call Change and flush the batched comments.
                Marker.Field fdsc = m.from(ssm, true, false, false, false, false, false);
                return fdsc != 0;
            }
            return false;
        }

        /// <summary>
        /// Loads every marker from the container and replays it into the project, one cache
        /// transaction per marker. The steps are: strip ids and per-file data, rename GUIDs when
        /// asked, extract blobs using the GUIDs they were stored under, then merge or add the
        /// marker and reapply its comments. The first failed transaction stops the import and its
        /// result is returned, while markers committed before it stay in place. The finally block
        /// runs on success, cancel and failure alike.
        /// </summary>
        private ResultInfo import(String file_name, bool renameGuids, SMarkerOperation.Src src, ProgressAsyncInterface progress = null) {
            // The project reference is captured so that finally can see whether another project
            // was opened during the import. If one was, the tag, event and upload steps are
            // skipped.
            ProjectReference prjRef = projectReference;
            // hstags holds the tags the project already has, and addedtags collects new tags met
            // in the file. The new tags are added together in finally, each once, because both are
            // sets.
            HashSet<String> hstags = new HashSet<String>();
            HashSet<String> addedtags = new HashSet<string>();
            foreach (String tag in tagsList)
                if (!hstags.Contains(tag))
                    hstags.Add(tag);

            try {
                List<SMarker> list;

                using (vimmrk from_cache = vimmrk.Open(file_name)) {
                    // The whole marker list is read into memory before any of it is applied.
                    list = from_cache.Load();

                    // A user import suspends uploading until the finally block turns it back on.
                    if (src == SMarkerOperation.Src.Import)
                        uploading_disabled = true;

                    int max = list.Count();
                    int idx = 0;
                    foreach (SMarker sm in list) {
                        if (progress != null) {
                            progress.set(((float)idx) / max);
                            if (progress.isCancelRequest())
                                return new ResultInfo(Result.UserCancel);
                        }
                        idx++;

                        // Markers carrying rclash data are skipped unless the project parameters
                        // enable clashAutomation. A null project or null parameters count as
                        // disabled.
                        if (sm.rclash != null && !(project?.Params?.clashAutomation ?? false))
                            continue;

                        // Tags are collected only when the user may create tags.
                        if (cache.IsEnable(null, Marker.OP.CreateTag)) {
                            if (sm.tags != null)
                                foreach (String tag in sm.tags) {
                                    if (!hstags.Contains(tag) && !addedtags.Contains(tag))
                                        addedtags.Add(tag);
                                }
                        }

                        // Convert425 keeps the id and author from the file. Every other source
                        // resets the id to 0 and drops the author.
                        if (src != SMarkerOperation.Src.Convert425) {
                            sm.id = 0;
                            sm.author = null;
                        }
                        sm.ClearLinks();
                        sm.ClearProcore();
                        resetTimes(sm);

                        // markupPrevGuid is remembered so that the comment holding the markups
                        // gets the same new GUID as markups_comment_GUID, which keeps the two
                        // linked. guid_origin is remembered because blobs in the container are
                        // keyed by the marker's guid as it was in the file.
                        Guid markupPrevGuid = sm.markups_comment_GUID;
                        Guid markupGuid = markupPrevGuid;
                        String guid_origin = sm.guid;
                        if(renameGuids) {
                            // An empty markups GUID means there is no markups comment, so it stays
                            // empty.
                            if(markupPrevGuid != Guid.Empty) {
                                markupGuid = Guid.NewGuid();
                                sm.markups_comment_GUID = markupGuid;
                            }
                            sm.GUID = Guid.NewGuid();
                            sm.update_guid();
                        }

                        // With renamed GUIDs this lookup finds no marker unless that GUID is
                        // already loaded, so the marker is added as new. Without renaming, a
                        // marker with the same GUID is updated instead.
                        Marker m = GetLoaded(sm.GUID);

                        // If any Differences comment holds a prev_marker snapshot, the first such
                        // snapshot replaces the marker's own, timestamped with the marker's
                        // creation time. The marker then starts from the picture before its first
                        // recorded change, and later Differences comments set the newer snapshots.
                        SMarker.Snapshot snapshot = sm.snapshot;
                        if (snapshot != null) {
                            if(sm.comments != null && sm.comments.Count > 0) {
                                foreach(SMarker.Comment cmt in sm.comments) {
                                    if(cmt.type == SMarker.Comment.CommentType.Differences && cmt.prev_marker != null && cmt.prev_marker.snapshot != null) {
                                        sm.snapshot = cmt.prev_marker.snapshot;
                                        sm.t_snapshot = sm.created;
                                        break;
                                    }
                                }
                            }

                            // The guid is swapped back to the one stored in the file only for the
                            // duration of the extraction, because container entries are keyed by
                            // it. It is restored afterwards so that the cache uses the new guid.
                            String sguid = sm.guid;
                            sm.guid = guid_origin;
                            sm.snapshot.data_small = from_cache.ExtractSnapshot(sm, true);
                            sm.snapshot.data_original = from_cache.ExtractSnapshot(sm, false);
                            // Without an original blob the snapshot is dropped completely: the
                            // small stream is disposed, t_snapshot goes to MinValue, and the skip
                            // is logged.
                            if(sm.snapshot.data_original == null) {
                                if(sm.snapshot.data_small != null)
                                    sm.snapshot.data_small.Dispose();
                                sm.snapshot = null;
                                sm.t_snapshot = DateTime.MinValue;
                                Log.Write("MarkerImport: skip Snapshot {0}", sm.title);
                            }

                            sm.guid = sguid;
                        }

                        // The visual-operations stream is read from the container under the
                        // original guid but stored in the cache under the current one. That is why
                        // sm.guid is restored before addVOFile.
                        if (sm.visual_operations != null && !String.IsNullOrEmpty(sm.visual_operations.file_name)) {
                            String sguid = sm.guid;
                            sm.guid = guid_origin;
                            Stream voSmall = from_cache.ExtractVO(sm, sm.visual_operations);
                            if (voSmall != null) {
                                sm.guid = sguid;
                                cache.addVOFile(sm, sm.visual_operations, voSmall, true);
                            }
                            sm.guid = sguid;
                        }

                        // Each marker is merged or added, and its comments replayed, inside one
                        // transaction. A non-Ok result returned from the lambda ends the whole
                        // import.
                        ResultInfo result = cache.try_transaction_commit(dbc => {
                            if (m != null) {
                                // The merge is taken from the imported copy. If it did not change
                                // the Snapshot field, the freshly extracted snapshot streams go
                                // unused and are disposed here.
                                Marker.Field fds = m.from(sm, true, false, false, true, false, false);
                                if((fds & Marker.Field.Snapshot) == 0) {
                                    if(sm.snapshot?.data_original != null) {
                                        sm.snapshot.data_original.Dispose();
                                        sm.snapshot.data_original = null;
                                    }
                                    if(sm.snapshot?.data_small != null) {
                                        sm.snapshot.data_small.Dispose();
                                        sm.snapshot.data_small = null;
                                    }
                                }

                                Change(m, false, src);
                            } else {
                                // New markers are also recorded in ignoreEvents, so that finally
                                // can post one added event for all of them.
                                m = new Marker(sm, true, true);
                                ignoreEvents.TryAdd(m.GUID, m);
                                add(m, src);
                            }

                            if (sm.comments != null && sm.comments.Count > 0) {
                                // delayedComments batches comments that change no field.
                                // addDelayedComments hands the batch to addCommentsSplit and
                                // starts an empty list. A flush happens before any comment that
                                // changes the marker and whenever the clash-sync flags change, so
                                // each batch shares one pair of flags and keeps its order relative
                                // to the field changes.
                                List<Marker.Comment> delayedComments = new List<Marker.Comment>();
                                Action addDelayedComments = () => {
                                    if (delayedComments.Count > 0) {
                                        addCommentsSplit(m, delayedComments, false, src, false);
                                        delayedComments = new List<Marker.Comment>();
                                    }
                                };
                                // These are the clash-sync flags of the current batch, and both
                                // start out false.
                                bool isclash = false;
                                bool isrclash = false;
                                foreach (SMarker.Comment sc in sm.comments) {
                                    // sguid keeps the comment's guid as it was in the file.
                                    // Attachment blobs are looked up under it even after the
                                    // comment has been renamed.
                                    String sguid = sc.guid;
                                    if(renameGuids) {
                                        if(sc.GUID == markupPrevGuid)
                                            sc.GUID = markupGuid;
                                        else
                                            sc.GUID = Guid.NewGuid();
                                        sc.update_guid();
                                    }
                                    // A comment whose GUID is already on m is skipped. Importing
                                    // the same file again without renaming therefore adds no
                                    // duplicate comments.
                                    List<Marker.Comment> cl = m.orderComments;
                                    bool find = false;
                                    foreach (Marker.Comment cmment in cl) {
                                        if (sc.GUID == cmment.GUID) {
                                            find = true;
                                            break;
                                        }
                                    }
                                    if (find)
                                        continue;

                                    Marker.Comment c = Marker.Comment.create(sc);
                                    // Take the sequence plain, plain, clash-sync. The two plain
                                    // comments are batched, and at the third the batch is flushed
                                    // and a new one starts with isclash set to true.
                                    if (isclash != c.IsClashSync || isrclash != c.IsRClashSync) {
                                        addDelayedComments();
                                        isclash = c.IsClashSync;
                                        isrclash = c.IsRClashSync;
                                    }

                                    // load sub sources
                                    if (c is Marker.DiffComment && sc.new_marker != null && sc.new_marker.visual_operations != null && !String.IsNullOrEmpty(sc.new_marker.visual_operations.file_name)) {
                                        String sguidm = sm.guid;
                                        sm.guid = guid_origin;
                                        Stream voSmall = from_cache.ExtractVO(sm, sc.new_marker.visual_operations);
                                        if (voSmall != null) {
                                            sm.guid = sguidm;
                                            cache.addVOFile(sm, sc.new_marker.visual_operations, voSmall, true);
                                        }
                                        sm.guid = sguidm;
                                    }   // evaluate attachments
                                    // For attachment comments both the marker guid and the comment
                                    // guid are switched back to their file values while the blobs
                                    // are read, and then restored. If the original blob is
                                    // missing, the comment is dropped and the skip is logged.
                                    if(c is Marker.BaseAttachmentComment) {
                                        Marker.BaseAttachmentComment ac = c as Marker.BaseAttachmentComment;
                                        String sguidm = sm.guid;
                                        sm.guid = guid_origin;
                                        String sguidc = sc.guid;
                                        sc.guid = sguid;
                                        if(sc.ExistSmall())
                                            ac.Data_small = from_cache.ExtractAttachment(sm, sc, true);
                                        ac.Data_original = from_cache.ExtractAttachment(sm, sc, false);
                                        sm.guid = sguidm;
                                        sc.guid = sguidc;
                                        if(ac.Data_original == null) {
                                            if(ac.Data_small != null)
                                                ac.Data_small.Dispose();
                                            Log.Write("MarkerImport: skip comment {0} / {1}", c.GetType().ToString(), sm.title);
                                            c = null;
                                        }
                                    }   // for diff change need snapshots
                                    else if(c is Marker.DiffComment && sc.new_marker != null && sc.new_marker.snapshot != null) {
                                        String sguidm = sm.guid;
                                        sm.guid = guid_origin;
                                        SMarker.Snapshot ssnp = sc.new_marker.snapshot;
                                        ssnp.data_small = from_cache.ExtractSnapshot(sm, ssnp, true);
                                        ssnp.data_original = from_cache.ExtractSnapshot(sm, ssnp, false);
                                        sm.guid = sguidm;

                                        if(ssnp.data_original != null) {
                                            addDelayedComments();
                                            addComments(m, new List<Marker.Comment>(1) { c }, false, src);
                                            DateTime change = sc.created;
                                            // Snapshot times are kept strictly increasing. If the
                                            // comment was created at or before the current
                                            // t_snapshot, the new time is t_snapshot plus one tick
                                            // (100 ns).
                                            if(change <= m.t_snapshot)
                                                change = m.t_snapshot.Add(new TimeSpan(1));
                                            m.setSnapshot(new Marker.Snapshot(ssnp), change);
                                            // The return value is not needed here, because Change
                                            // runs either way to record the snapshot.
                                            generateChange(m, sc);
                                            Change(m, false, src, c.IsClashSync, c.IsRClashSync);
                                            c = null;
                                        }else {
                                            // Without an original blob, the snapshot is removed
                                            // from both sides of the comment and the Snapshot bit
                                            // is cleared. The comment is then rebuilt from the
                                            // modified sc and goes through the ordinary path
                                            // below.
                                            if(ssnp.data_small != null) {
                                                ssnp.data_small.Dispose();
                                                ssnp.data_small = null;
                                            }
                                            Log.Write("MarkerImport: skip Change snapshot {0}", sm.title);
                                            if(sc.prev_marker != null)
                                                sc.prev_marker.snapshot = null;
                                            sc.new_marker.snapshot = null;
                                            sc.differences &= ~Marker.Field.Snapshot;
                                            c = Marker.Comment.create(sc);
                                        }
                                    }
                                    // Any comment still pending is added by itself with a Change
                                    // when generateChange altered m. Otherwise it joins the
                                    // current batch.
                                    if (c != null) {
                                        if (generateChange(m, sc)) {
                                            addDelayedComments();
                                            addComments(m, new List<Marker.Comment>(1) { c }, false, src);
                                            Change(m, false, src, c.IsClashSync, c.IsRClashSync);
                                        } else {
                                            delayedComments.Add(c);
                                        }
                                    }
                                }
                                // The last batch is flushed. After that the local user may be
                                // added as a watcher, using the clash flags of that batch.
                                addDelayedComments();
                                checkIAmWathcher(m, src, isclash, isrclash);
                            }
                            return ResultInfo.Ok;
                        }, false, true);

                        if (!result.IsOk) {
                            return result;
                        }
                    }
                }
                return ResultInfo.Ok;

            } catch (Exception e) {
                Log.Write("{0}", e);
                return new ResultInfo(Result.IOError, e.Message, e);
            } finally {
                // Tags, events and the upload restart apply only if the same project is still
                // open.
                if (prjRef == projectReference) {
                    if(cache.IsEnable(null, Marker.OP.CreateTag) && addedtags.Count > 0) {
                        List<String> list = addedtags.ToList();
                        AddTags(list);
                    }

                    // Every marker added during the import is posted in one added event, and
                    // ignoreEvents is emptied first.
                    if (enable_events) {
                        List<Marker> list = ignoreEvents.Values.ToList();
                        ignoreEvents.Clear();
                        postOnMarkersAdded(list);
                    }

                    if (src == SMarkerOperation.Src.Import) {
                        uploading_disabled = false;

                        // For cloud projects an upload step is queued on the main thread. It
                        // checks the project again before it runs.
                        if (projectReference.IsCloudProject())
                            MainThreadActions.Add(() => {
                                if (prjRef == projectReference)
                                    uploadStep();
                            });
                    }
                }
                // ignoreEvents is cleared even when the project changed, so entries are not
                // carried into a later call.
                ignoreEvents.Clear();
            }
        }


        /// <summary>Converte the local project to cloud</summary>
        public ResultInfo ConvertLocalToCloud(ralveto.Project _project, bool convert425 = false) {
            List<Marker> markers;
            ralveto.ProjectReference prjRef = new ProjectReference(null, _project.GetProjectReference().FilePath, null);
            ResultInfo result = OpenProject(prjRef, _project);
            if (!result.IsOk)
                return result;

            cache.logClear();

            GetAllLoaded(out markers);
            if (markers.Count > 0) {
                // The temporary file name comes from SharpZipLib's helper.
                String tmp_file_name = ICSharpCode.SharpZipLib.Zip.ZipConstants.GetTempFileName();

                result = cache.try_transaction_commit(dbc => {
                    // Export runs with no progress, so it cannot be cancelled. A failure there
                    // leaves the markers undeleted and ends the transaction.
                    result = Export(markers, tmp_file_name);
                    if (!result.IsOk)
                        return result;

                    foreach (Marker m in markers) {
                        Delete(m);
                    }
                    // The log is switched on only after the deletions, so only operations from the
                    // reimport run with it enabled.
                    cache.UseLog = true;
                    // GUIDs are always renamed here, whatever the bucket name. Convert425
                    // additionally keeps the ids and authors from the file.
                    result = import(tmp_file_name, true, convert425 ? SMarkerOperation.Src.Convert425 : SMarkerOperation.Src.ConvertLocal);
                    if (!result.IsOk)
                        return result;

                    cache.saveAddedTagsFromTags(dbc);

                    return ResultInfo.Ok;
                }, false, true);

                // The temporary file is removed whether or not the transaction succeeded, and any
                // failure to delete it is ignored.
                try {
                    if (File.Exists(tmp_file_name))
                        File.Delete(tmp_file_name);
                } catch (Exception) {
                }

                if (!result.IsOk) {
                    CloseProject();
                    return result;
                }
            }

            // With convert425 the filter presets and presets are reset instead of converted, and
            // search sets and favorite attributes are left as they are. Appearance sets and link
            // presets are converted in both modes. Each step runs only if the one before
            // succeeded.
            if (convert425) {
                cache.filterPresets.Reset();
                cache.presets.Reset();
            } else {
                result = cache.searchsets.ConvertLocalToCloud();
                if (result.IsOk)
                    result = cache.favoriteattribs.ConvertLocalToCloud();
                if (result.IsOk)
                    result = cache.filterPresets.ConvertLocalToCloud();
                if (result.IsOk)
                    result = cache.presets.ConvertLocalToCloud();
            }
            if (result.IsOk)
                result = cache.appearsets.ConvertLocalToCloud();
            if (result.IsOk)
                result = cache.linkpresets.ConvertLocalToCloud();
            CloseProject();

            return result;
        }

        /// <summary>Add clash operations for short period clash operations in memory, not in db. is safe for multithread</summary>
        public void addImportClashOps(IEnumerable<SMarkerOperation> ops) {
            if (projectReference == null)
                return;
            cache.try_transaction_commit(dbc => {
                foreach (SMarkerOperation op in ops) {
                    addImportClashOp(op);
                }
                return ResultInfo.Ok;
            }, false, true);
        }

        /// <summary>Add clash operation for short period clash operation in memory, not in db. is safe for multithread</summary>
        public void addImportClashOp(SMarkerOperation op) {
            if (projectReference == null)
                return;
            // The source of every operation is overwritten with ClashImport, whatever it was
            // before.
            op.src = SMarkerOperation.Src.ClashImport;

            // Only these five codes are handled. Other codes, a missing in_marker, and a marker
            // that is not loaded are all ignored without notice.
            switch (op.code) {
                case SMarkerOperation.Code.Add:
                    if (op.in_marker != null) {
                        Marker m = new Marker(op.in_marker, false, false);
                        // The added event is posted for this single marker only if Add succeeded,
                        // events are enabled and a handler is attached.
                        if (Add(m, op.src) && enable_events && OnMarkersAdded != null) {
                            List<Marker> lm = new List<Marker>(1);
                            lm.Add(m);
                            postOnMarkersAdded(lm);
                        }
                    }
                    break;
                case SMarkerOperation.Code.Readed:
                    if (op.in_marker != null) {
                        Marker m = GetLoaded(op.in_marker.GUID);
                        if (m != null)
                            Readed(m);
                    }
                    break;
                case SMarkerOperation.Code.Change:
                    if (op.in_marker != null) {
                        Marker m = GetLoaded(op.in_marker.GUID);
                        if (m != null) {
                            // The incoming state is merged into the loaded marker, and the change
                            // is recorded as clash-sync.
                            m.from(op.in_marker, true, false, false, true, false, false);
                            Change(m, false, op.src, true, false);
                        }
                    }
                    break;
                case SMarkerOperation.Code.AddComments:
                    if (op.in_marker != null && op.in_comments != null) {
                        Marker m = GetLoaded(op.in_marker.GUID);
                        if (m != null) {
                            List<Marker.Comment> comments = new List<Marker.Comment>();

                            foreach (SMarker.Comment c in op.in_comments) {
                                Marker.Comment cc = Marker.Comment.create(c);
                                comments.Add(cc);
                            }
                            // second tells addCommentsSplit whether the marker already has
                            // comments. It is read from the in-memory orderComments when comments
                            // are cached, and otherwise counted in the cache by marker guid.
                            bool second = false;
                            if (cacheComments)
                                second = m.orderComments != null && m.orderComments.Count != 0;
                            else
                                second = cache.countComments(op.in_marker.guid) > 0;
                            addCommentsSplit(m, comments, false, op.src, second);
                        }
                    }
                    break;
                case SMarkerOperation.Code.ReadedComments:
                    if (op.in_marker != null) {
                        Marker m = GetLoaded(op.in_marker.GUID);
                        if (m != null)
                            ReadedComments(m);
                    }
                    break;
            }
        }

        /// <summary>
        /// Resolves the world transform of a bound 3D entity. An empty id yields true with a null
        /// transform, meaning no binding. A missing or disposed project, or an entity that cannot
        /// be found, yields false. Otherwise the result is what GetTransform returns.
        /// </summary>
        private bool getBindTransform(ralveto.Project.PermanentInstanceCadPartId permanentId, out Transform_d transform) {
            transform = null;
            if (permanentId.IsEmpty())
                return true;

            if(project == null || project.IsDisposed)
                return false;

            ralveto.Project.Props5.EntityID en;
            if (project.bind3D.Find(permanentId, out en)) {
                // When cad_id is 0 the entity's host application id is checked, and ids 0, 9 and
                // 10 make the lookup fail.
                if (permanentId.cad_id == 0) {
                    long appId = project.bind3D.GetCadHostAppId(en);
                    if (appId == 0 || appId == 9 || appId == 10)
                        return false;
                }

                return project.bind3D.GetTransform(en, out transform, false);
            }
            return false;
        }

        /// <summary>
        /// Fills toWorld from the binding. Only when a world transform exists is toLocal derived
        /// from the offset in tr and that transform. An empty binding returns true with both left
        /// as the constructor set them.
        /// </summary>
        private Boolean fillWorldAndLocal(ralveto.Project.PermanentInstanceCadPartId permanentId, ref BindTransform tr) {
            if (getBindTransform(permanentId, out tr.toWorld)) {
                if (tr.toWorld != null)
                    tr.toLocal = Transform_d.AbsToRel(tr.offset, tr.toWorld);
                return true;
            }
            return false;
        }

        /// <summary>Get bind transform for marker 3d bind parameters</summary>
        public Boolean GetBindTransform(Marker.Bind3d bind, out BindTransform tr) {
            // A null bind counts as success and leaves tr as constructed for the project.
            tr = new BindTransform(project);
            if (bind == null)
                return true;

            // The id for the bind lookup is built from the marker's scene id, cad id and instance
            // part id.
            ralveto.Project.PermanentInstanceCadPartId id = new ralveto.Project.PermanentInstanceCadPartId();
            id.sceneBindUniqueId = (long)bind.SceneId;
            id.cad_id = bind.cad_id;
            id.instance_cad_part_id = bind.instance_cad_part_id;

            return fillWorldAndLocal(id, ref tr);
        }

        /// <summary>Get bind transform for marker 3d bind parameters</summary>
        public Boolean GetBindTransform(SMarker.Bind3d bind, out BindTransform tr) {
            // Same as the overload above, but it reads the serializable bind's field names.
            tr = new BindTransform(project);
            if (bind == null)
                return true;

            ralveto.Project.PermanentInstanceCadPartId id = new ralveto.Project.PermanentInstanceCadPartId();
            id.sceneBindUniqueId = (long)bind.scene_id;
            id.cad_id = bind.cad_id;
            id.instance_cad_part_id = bind.instance_cad_part_id;

            return fillWorldAndLocal(id, ref tr);
        }

        /// <summary>
        /// Calls answer once cancellation is requested or once the cache log holds none of the
        /// markers. Otherwise it queues itself on the main thread with a 0.1 delay and checks
        /// again, so answer runs exactly once. The locals hold the arguments for the queued retry.
        /// </summary>
        private void waitUploading(List<Marker> markers, ProgressAsyncInterface progress, Action answer) {
            if (progress != null && progress.isCancelRequest()) {
                answer();
                return;
            }

            Boolean logfilled = cache.existLogMarkers(markers);
            if (logfilled) {
                List<Marker> _markers = markers;
                ProgressAsyncInterface _progress = progress;
                Action _answer = answer;
                MainThreadActions.Add(0.1f, () => {
                    waitUploading(_markers, _progress, _answer);
                });
            }else {
                answer();
            }
        }

    }
}

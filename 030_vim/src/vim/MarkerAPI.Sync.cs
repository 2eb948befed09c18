/*
 * Pushes queued local marker operations to the web service and pulls remote marker and comment
 * changes into the in-memory marker collections. uploadStep_multy takes operations from the cache
 * log, checks their snapshot, attachment or visual-operation files, and dispatches several at
 * once; each successful completion calls uploadStep again to refill the freed slot. SyncList
 * fetches changes since the stored synchronization point, merges them into markersMap and
 * markersList, saves the new point, then ends operations deferred during the sync and restarts
 * uploading. SyncComments and SyncMarkersComments fetch comments newer than what each marker has
 * already requested, and Add and ChangeSnapshot prepare local markers before queuing operations.
 * Callbacks compare projectReference with the one stamped on the operation so results for a closed
 * or switched project are dropped, and UI-facing completions run through MainThreadActions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using amazon.lib;
using vib = ralveto;

namespace vim
{
    public partial class MarkerAPI
    {
        /// <summary>
        /// Fills free upload slots from the cache log. cache.upload_ops, keyed by marker GUID, is
        /// both the set of in-flight operations and the measure of free slots, so every path that
        /// finishes an operation removes its entry before calling uploadStep again.
        /// </summary>
        void uploadStep_multy(bool force = false)
        {
            // With force the web-only check is used instead of the general one. When uploading is
            // not allowed, nothing is dispatched, and the event only reports whether operations
            // started earlier are still in flight.
            if (!(force ? web.MarkerWebOperationEnabled() : web.MarkerOperationEnabled()))
            {
                doTryUploadingEvent(cache.upload_ops.Count > 0);
                return;
            }
            // The concurrency limit is half the process-wide connection limit, clamped to 1..20.
            // For example, a limit of 2 gives 1 slot, 10 gives 5, and 100 gives 50, which is cut
            // to 20.
            int write_operations = (ServicePointManager.DefaultConnectionLimit / 2);
            if (write_operations <= 0) write_operations = 1;
            if (write_operations > 20) write_operations = 20;
            // Each pass dispatches at most one operation. The loop ends when the slots are full,
            // the log is empty, or an operation is finished locally without a request.
            while (true)
            {
                // Once all slots are busy the method returns; the completion callbacks restart it
                // through uploadStep.
                if (cache.upload_ops.Count >= write_operations) return;
                SMarkerOperation op = cache.getLogFirst();
                // An empty log ends the loop, and the event then reflects only the operations
                // still running.
                if (op == null)
                {
                    doTryUploadingEvent(cache.upload_ops.Count > 0);
                    return;
                }
                else doTryUploadingEvent(true);
                // Stamping the current project on the operation lets every callback below
                // recognise results that belong to a project closed in the meantime.
                op.projectReference = projectReference;
                op.project = project;
                // The operation is registered as in flight before its files are checked, so the
                // early-finish branches below must remove this entry themselves.
                cache.upload_ops.Add(op.in_marker.GUID, op);
                // For Add and Change, a snapshot present on the queued marker must have its cached
                // original file checked before the upload. A snapshot with no cached file is sent
                // without that check.
                if (op.code == SMarkerOperation.Code.Add || op.code == SMarkerOperation.Code.Change)
                {
                    if (op.in_marker.snapshot != null)
                    {
                        string data_path_original = null;
                        this.cache.GetSnapshotFile(op.in_marker, false, out data_path_original);
                        if (!string.IsNullOrEmpty(data_path_original))
                        {
                            bool isGETM;
                            // isGETM selects which of the two Mime entries is recorded for the
                            // snapshot. The failure result is kept to be attached to the error
                            // entry.
                            var check_length = this.checkSnapshotOrAttachLength(data_path_original, true, out isGETM);
                            if (check_length.IsOk)
                            {
                                op.in_marker.snapshot.data_path_original = data_path_original;
                                if (isGETM) op.in_marker.snapshot.data_mime_type = Marker.BaseAttachmentComment.Mime[2];
                                else op.in_marker.snapshot.data_mime_type = Marker.BaseAttachmentComment.Mime[1];
                            }
                            else
                            {
                                // For a failed Add, the snapshot is removed from the live marker
                                // and its stored body only when the marker's t_snapshot still
                                // equals the operation's. A snapshot set after the operation was
                                // queued is left alone.
                                if (op.code == SMarkerOperation.Code.Add)
                                {
                                    Marker m = GetLoaded(op.in_marker.GUID);
                                    SMarker o = this.cache.GetBody(op.in_marker.GUID, op.in_marker.db_id);
                                    if (m != null && o != null && m.t_snapshot == op.in_marker.t_snapshot)
                                    {
                                        m._setSnapshot(null, DateTime.MinValue);
                                        o.snapshot = null;
                                        o.t_snapshot = DateTime.MinValue;
                                        this.cache.SaveChangesBody(o);
                                        postOnMarkerChanged(m, Marker.Field.Snapshot);
                                    }
                                    // The queued operation itself loses its snapshot and is saved
                                    // again, so the marker is still uploaded without it. The error
                                    // entry copies uploading_fields and carries the size-check
                                    // result.
                                    op.in_marker.snapshot = null;
                                    op.in_marker.t_snapshot = DateTime.MinValue;
                                    this.cache.SaveChanges(op);
                                    this.cache.ErrorsAdd(new SMarkerOperation(){ projectReference = projectReference, code = SMarkerOperation.Code.Add, in_marker = op.in_marker, src = op.src, uploading_fields = op.uploading_fields, result = new SMarkerOperation.Result(check_length) });
                                }
                                else
                                {
                                    // For a failed Change, the previous snapshot is recovered from
                                    // the Differences comment whose new snapshot has the same file
                                    // name as the marker's current snapshot. It is restored only
                                    // under the same t_snapshot guard as the Add case.
                                    Marker m = GetLoaded(op.in_marker.GUID);
                                    SMarker o = this.cache.GetBody(op.in_marker.GUID, op.in_marker.db_id);
                                    if (m != null && o != null && m.t_snapshot == op.in_marker.t_snapshot)
                                    {
                                        SMarker.Comment f = null;
                                        foreach (var comment_inner in o.comments)
                                        {
                                            if (comment_inner.type == SMarker.Comment.CommentType.Differences &&
                                                    comment_inner.new_marker != null && comment_inner.new_marker.snapshot != null &&
                                                    string.Equals(comment_inner.new_marker.snapshot.filename, m.snapshot.Filename))
                                            {
                                                f = comment_inner;
                                                break;
                                            }
                                        }
                                        // The restored snapshot comes from prev_marker and is
                                        // written to both the live marker and the stored body.
                                        // t_snapshot is kept unchanged.
                                        if (f != null && f.prev_marker != null)
                                        {
                                            m._setSnapshot(Marker.Snapshot.New(f.prev_marker.snapshot), m.t_snapshot);
                                            o.snapshot = f.prev_marker.snapshot;
                                            this.cache.SaveChangesBody(o);
                                            postOnMarkerChanged(m, Marker.Field.Snapshot);
                                        }
                                    }
                                    op.in_marker.snapshot = null;
                                    op.in_marker.t_snapshot = DateTime.MinValue;
                                    this.cache.SaveChanges(op);
                                    this.cache.ErrorsAdd(new SMarkerOperation() { projectReference = projectReference, code = SMarkerOperation.Code.Change, in_marker = op.in_marker, src = op.src, uploading_fields = op.uploading_fields, result = new SMarkerOperation.Result(check_length) });
                                    // Clears the Snapshot bit from the fields still to upload. For
                                    // example, Snapshot|Tags leaves Tags, and the change is
                                    // uploaded without the snapshot. Snapshot alone leaves None,
                                    // and the operation is finished locally.
                                    Marker.Field def = (Marker.Field)op.uploading_fields;
                                    def &= ~Marker.Field.Snapshot;
                                    if (def == Marker.Field.None)
                                    {
                                        // Removing the in-flight entry, ending the operation and
                                        // refilling slots are queued to the main thread. The
                                        // return leaves this loop; uploadStep continues it later.
                                        MainThreadActions.Add(new Action(() =>
                                        {
                                            cache.upload_ops.Remove(op.in_marker.GUID);
                                            endOperation(ResultInfo.Ok, op);
                                            uploadStep(force);
                                        }));
                                        return;
                                    }
                                    else op.uploading_fields = (ulong)def;
                                    // Saves the reduced field set so a reload of the log does not
                                    // bring back the failed snapshot.
                                    this.cache.SaveChanges(op);
                                }
                            }
                        }
                    }
                }
                else if (op.code == SMarkerOperation.Code.AddComments)
                {
                    // For AddComments, each Attachment or Markups comment's cached file is
                    // size-checked. Failures are collected in two parallel lists, where the same
                    // index holds a comment and its result.
                    List<SMarker.Comment> remove_comments = null;
                    List<ResultInfo> remove_comments_res = null;
                    foreach (SMarker.Comment attached_comment in op.in_comments)
                    {
                        // Only these two comment types carry a file; other comments pass through
                        // untouched.
                        if (attached_comment.type != SMarker.Comment.CommentType.Attachment && attached_comment.type != SMarker.Comment.CommentType.Markups) continue;
                        string data_path_original = null;
                        this.cache.GetAttachmentFile(op.in_marker, attached_comment, false, out data_path_original);
                        if (!string.IsNullOrEmpty(data_path_original))
                        {
                            bool isGETM;
                            // The second argument is true only for Markups comments, and only
                            // those get a mime type from isGETM below.
                            var check_length = this.checkSnapshotOrAttachLength(data_path_original, attached_comment.type == SMarker.Comment.CommentType.Markups, out isGETM);
                            if (check_length.IsOk)
                            {
                                attached_comment.data_path_original = data_path_original;
                                if (attached_comment.type == SMarker.Comment.CommentType.Markups)
                                {
                                    if (isGETM) attached_comment.mime_type = Marker.BaseAttachmentComment.Mime[2];
                                    else attached_comment.mime_type = Marker.BaseAttachmentComment.Mime[1];
                                }
                            }
                            else
                            {
                                // The lists are created on the first failure, so null after the
                                // loop means every checked file passed.
                                if (remove_comments == null)
                                {
                                    remove_comments = new List<SMarker.Comment>();
                                    remove_comments_res = new List<ResultInfo>();
                                }
                                remove_comments.Add(attached_comment);
                                remove_comments_res.Add(check_length);
                            }
                        }
                    }
                    if (remove_comments != null)
                    {
                        // Every comment in the batch failed, so nothing remains to send. The count
                        // is compared with all in_comments, so a batch that also holds comments
                        // without files takes the partial branch instead.
                        if (remove_comments.Count == op.in_comments.Count)
                        {
                            MainThreadActions.Add(new Action(() =>
                            {
                                // The queued action skips its work if the project changed before
                                // it ran.
                                if (!object.Equals(projectReference, op.projectReference)) return;
                                cache.upload_ops.Remove(op.in_marker.GUID);
                                op.out_comments = new List<SMarker.Comment>();
                                // One result is added per failed comment, in the same order as
                                // remove_comments, and out_comments is left empty.
                                op.results = new List<SMarkerOperation.Result>(remove_comments.Count);
                                foreach (var res in remove_comments_res)
                                {
                                    op.results.Add(new SMarkerOperation.Result(res));
                                }
                                endOperation(ResultInfo.Ok, op);
                                uploadStep(force);
                            }));
                            return;
                        }
                        else
                        {
                            // In a partial failure the bad comments leave the operation, which is
                            // saved and uploaded with the rest. A separate operation reports the
                            // failures. For example, with three attachments and one failure, two
                            // are uploaded and one is reported.
                            foreach (var comment_rem in remove_comments) op.in_comments.Remove(comment_rem);
                            this.cache.SaveChanges(op);
                            var cache_op = new SMarkerOperation(){ projectReference = projectReference, code = SMarkerOperation.Code.AddComments, in_marker = op.in_marker, src = op.src };
                            cache_op.in_comments = remove_comments;
                            cache_op.out_comments = new List<SMarker.Comment>();
                            cache_op.results = new List<SMarkerOperation.Result>(remove_comments.Count);
                            foreach (var res in remove_comments_res)
                            {
                                cache_op.results.Add(new SMarkerOperation.Result(res));
                            }
                            MainThreadActions.Add(new Action(()=> {
                                endOperation(ResultInfo.Ok, cache_op);
                            }));
                        }
                    }
                }
                else if (op.code == SMarkerOperation.Code.FileUpload)
                {
                    // For FileUpload, the visual-operations file must be found in the cache and
                    // its hash must equal the hash recorded when the operation was queued.
                    var check_result = ResultInfo.Ok;
                    string full_file_path;
                    if (this.cache.GetFile(op.in_marker, op.local_file_path, out full_file_path))
                    {
                        ulong hash = Hash.file(full_file_path);
                        if (hash != op.local_file_hash) check_result = new ResultInfo(Result.IOError, "Visual Operations file '" + op.local_file_path + "' corrupted", null);
                    }
                    else
                    {
                        check_result = new ResultInfo(Result.IOError, "Visual Operations file '" + op.local_file_path + "' not found", null);
                    }
                    // full_file_path is whatever GetFile returned through its out parameter,
                    // including the case where the file was not found.
                    op.full_file_path = full_file_path;
                    if (!check_result.IsOk)
                    {
                        // A missing or changed file is recorded as an error. The operation is
                        // ended with Ok on the main thread so the log moves past it instead of
                        // stopping on it.
                        this.cache.ErrorsAdd(new SMarkerOperation() { projectReference = projectReference, code = SMarkerOperation.Code.FileUpload, in_marker = op.in_marker, src = op.src, local_file_path = op.local_file_path, local_file_hash = op.local_file_hash, result = new SMarkerOperation.Result(check_result) });
                        MainThreadActions.Add(new Action(() =>
                        {
                            cache.upload_ops.Remove(op.in_marker.GUID);
                            endOperation(ResultInfo.Ok, op);
                            uploadStep(force);
                        }));
                        return;
                    }
                }
                // The callback decides whether this result still applies. It may run after the
                // project changed or after another operation replaced this one in upload_ops.
                web.MarkerOperationExec(CancellationToken.None, op, force, delegate (SMarkerOperation op_)
                {
                    var ri = op_.ResInfo;
                    // The result is discarded if the project changed or the in-flight entry was
                    // already removed, and only the operation's streams are released.
                    if (!object.Equals(projectReference, op_.projectReference) || !cache.upload_ops.ContainsKey(op.in_marker.GUID))
                    {
                        disposeStreams(op);
                    }
                    else if (!object.ReferenceEquals(cache.upload_ops[op.in_marker.GUID], op))
                    {
                        // A different operation for the same marker GUID now holds the slot, so
                        // this result is discarded without touching that entry.
                        disposeStreams(op);
                    }
                    else
                    {
                        // The slot is freed first. A success, or an error that ErrorSkip accepts,
                        // completes the operation and refills slots. Any other error does not call
                        // endOperation, stops the refill chain and reports that uploading is idle.
                        cache.upload_ops.Remove(op.in_marker.GUID);
                        if (ri.IsOk || ErrorSkip(op_, ri))
                        {
                            endOperation(op_);
                            uploadStep(force);
                        }
                        else
                        {
                            disposeStreams(op);
                            doTryUploadingEvent(false);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Reports sync progress twice. The caller's answer is invoked synchronously, with its
        /// exceptions logged and swallowed. The OnSyncList event is posted to the main thread only
        /// when events are enabled.
        /// </summary>
        void doSyncListEvent(ResultInfo res, int progress, Action<ResultInfo, int> answer)
        {
            if (answer != null)
            {
                try
                {
                    answer(res, progress);
                }
                catch (Exception e)
                {
                    Log.Write("{0}", e.ToString());
                }
            }
            if (enable_events)
            {
                if (OnSyncList != null)
                {
                    // The project is captured now, so the event is dropped if a different project
                    // is open when the main-thread action runs.
                    vib.ProjectReference prjRef = projectReference;
                    MainThreadActions.Add(() =>
                    {
                        if (object.ReferenceEquals(prjRef, projectReference))
                        {
                            OnSyncList(res, progress);
                        }
                    });
                }
                // A resync requested during the run is started only at the final progress of 100,
                // and the flag is cleared first.
                if (progress == 100)
                {
                    if (syncList_requestResync == true)
                    {
                        syncList_requestResync = false;
                        tryReSynk();
                    }
                }
            }
        }
        /// <summary>
        /// Does nothing while no project is open or a list sync is running. Otherwise it starts
        /// uploading with the web-only availability check.
        /// </summary>
        public void ForceUpload()
        {
            if (projectReference == null || syncList_execute == true) return;
            uploadStep(force: true);
        }
        /// <summary>
        /// Fetches marker changes from the server and merges them in. With an open project, answer
        /// is always called with progress 100 once, either immediately or when the final batch
        /// arrives.
        /// </summary>
        public void SyncList(CancellationToken cancellationToken, Action<ResultInfo, int> answer, bool detach = false)
        {
            if (projectReference == null) return;

            // A second call while a sync is running is not queued. It gets Conflict at progress
            // 100 straight away.
            if (syncList_execute == true)
            {
                doSyncListEvent(new ResultInfo(Result.Conflict), 100, answer);
                return;
            }

            // Set on every attempt that gets past the project check, even one that ends Offline
            // below.
            syncList_executed = true;
            // A detached call or do-not-disturb mode uses the web-only availability check.
            var en = detach || vib.Utils.GlobalConfig.IsDoNotDisturbMode ? web.MarkerWebOperationEnabled() : web.MarkerOperationEnabled();
            if (!en)
            {
                doSyncListEvent(new ResultInfo(Result.Offline), 100, answer);
                return;
            }

            // Projects that are not cloud projects have nothing to fetch and report success at
            // once.
            if (!projectReference.IsCloudProject())
            {
                doSyncListEvent(ResultInfo.Ok, 100, answer);
                return;
            }

            SMarkerOperation sync = new SMarkerOperation
            {
                projectReference = projectReference,
                code = SMarkerOperation.Code.GetChanges
            };
            // The stored synchronization point limits the request to changes since the last
            // complete sync. Without saved info, synchronized is left unset on the request.
            SMarkerCloudSync info = cache.SyncLoad();
            if (info != null) sync.synchronized = info.synchronized;

            // The flag blocks other list syncs and ForceUpload. It is cleared only by a callback
            // that has sync_complete set.
            syncList_execute = true;
            doSyncListEvent(new ResultInfo(Result.Ok), 0, answer);
            // Callbacks without sync_complete merge their batch but leave the sync running. Only
            // the one with sync_complete finishes it.
            web.MarkerOperationExec(cancellationToken, sync, false, delegate (SMarkerOperation op)
            {
                var resultInfo = op.ResInfo;

                if (!object.Equals(projectReference, op.projectReference)) return;

                if (resultInfo.IsOk)
                {
                    if (op.tags != null)
                    {
                        if (addTags(op.tags)) postOnTagsChanged();
                    }
                    List<Marker> markers_added = new List<Marker>();
                    List<Marker> markers_deleted = new List<Marker>();
                    if (op.out_markers != null)
                    {
                        foreach (SMarker b in op.out_markers)
                        {
                            // Server markers are matched to loaded ones by GUID. The local db_id
                            // is copied onto the server copy so cache writes hit the existing
                            // record.
                            Marker m = GetLoaded(b.GUID);
                            if (m != null)
                                b.db_id = m.db_id;
                            // Deleted markers that are loaded are collected and removed only after
                            // OperationComplete. Deleted markers that are not loaded are ignored.
                            if (b.status == SMarker.StatusEnum.Deleted)
                            {
                                if (m != null)
                                {
                                    markers_deleted.Add(m);
                                }
                            }
                            else
                            {
                                if (m != null)
                                {
                                    // fixUnread runs before the merge, while m still holds its
                                    // local state.
                                    cache.fixUnread(m, b);
                                    changeProps(m, b, true, fire_events: true);
                                    Marker.Field res = m.from(b, true, true, false, false, true, false);
                                    if (res != Marker.Field.None) postOnMarkerChanged(m, res);
                                }
                                else
                                {
                                    // Markers with a pending local delete or without a creation
                                    // date are not loaded. This keeps a marker deleted locally
                                    // from coming back before its delete is uploaded.
                                    if (cache.existLogDeleteMarker(b.GUID)) continue;
                                    if (b.created == DateTime.MinValue) continue;
                                    m = new Marker(b, cacheComments);
                                    m.isPosted = true;
                                    markersMap.Add(m.GUID, m);
                                    markersList.Add(m);
                                    markers_added.Add(m);
                                    addProps(m, fire_events: true);
                                }
                                // Tags from the merged or new marker are added to the tag list,
                                // and an event fires only when something was added.
                                if (addTags(m.Tags)) postOnTagsChanged();
                            }
                        }
                    }
                    // After this call the db_id values on out_markers are read back into the newly
                    // created markers.
                    cache.OperationComplete(op);
                    foreach (var m in markers_added)
                    {
                        // Each added marker was built from an entry of out_markers, so Find
                        // returns that entry.
                        var prop_m = op.out_markers.Find(s => s.GUID == m.GUID);
                        m.db_id = prop_m.db_id;
                    }
                    foreach (Marker m in markers_deleted)
                    {
                        markersMap.Remove(m.GUID);
                        markersList.Remove(m);
                        postOnMarkerDeleted(m);
                        delProps(m, fire_events: true);
                    }
                    postOnMarkersAdded(markers_added);
                    // The new synchronization point is saved only when the server marks the sync
                    // complete. Saved info is written with version Ver45.
                    if (op.sync_complete == true)
                    {
                        if (info == null)
                        {
                            info = new SMarkerCloudSync();
                        }
                        info.synchronized = op.synchronized;
                        info.version = SMarkerCloudSync.Version.Ver45;
                        cache.SyncSave(info);

                        updateMarkersUnreadedComments();
                    }
                }

                // Completion happens whether or not the result was OK. Operations deferred in
                // cacheOpInExecSyncList are ended, the flag is cleared, 100 is reported and
                // uploading restarts without force.
                if (op.sync_complete == true)
                {
                    if (this.cacheOpInExecSyncList != null)
                    {
                        foreach (var op_in in this.cacheOpInExecSyncList)
                        {
                            endOperation(ResultInfo.Ok, op_in);
                        }
                    }
                    this.cacheOpInExecSyncList = null;
                    this.syncList_lastResultInfo = resultInfo;
                    syncList_execute = false;
                    postOnMarkersSynced();
                    doSyncListEvent(resultInfo, 100, answer);
                    uploadStep(false);
                }
            });
        }
        public void SyncList(Action<ResultInfo, int> answer, bool detach = false)
        {
            SyncList(CancellationToken.None, answer, detach);
        }
        /// <summary>
        /// True from dispatch until a callback with sync_complete arrives.
        /// </summary>
        public bool IsSyncListExecute { get { return syncList_execute; } }
        /// <summary>
        /// Becomes true on the first SyncList attempt past the project check. Nothing in this file
        /// resets it.
        /// </summary>
        public bool IsSyncListExecuted { get { return syncList_executed; } }
        public ResultInfo SyncListLastResultInfo { get { return this.syncList_lastResultInfo; } }
        /// <summary>
        /// Wraps SyncList in a task. A closed project completes it at once with UnexpectedError.
        /// </summary>
        public Task<ResultInfo> SyncListAsync(CancellationToken cancellationToken, bool detach = false)
        {
            TaskCompletionSource<ResultInfo> tcs = new TaskCompletionSource<ResultInfo>();
            if (projectReference == null)
            {
                tcs.SetResult(new ResultInfo(Result.UnexpectedError, "Project closed"));
                return tcs.Task;
            }
            SyncList(cancellationToken, (ResultInfo res, int progress) =>
            {
                if (progress == 100)
                {
                    // Only the progress-100 call completes the task; every path of SyncList with
                    // an open project ends with one.
                    tcs.SetResult(res);
                }
            }, detach);
            return tcs.Task;
        }
        /// <summary>
        /// Fetches comments for one marker that are newer than its last request. answer receives
        /// progress 100 once, immediately or when the request, or the request it joined, finishes.
        /// </summary>
        public void SyncComments(CancellationToken cancellationToken, Marker marker, Action<ResultInfo, int, Marker> answer)
        {
            if (projectReference == null)
                return;
            // This method always uses the web-only availability check, unlike SyncList.
            bool en = web.MarkerWebOperationEnabled();
            if (!en)
            {
                if (answer != null)
                {
                    try
                    {
                        answer(new ResultInfo(Result.Offline), 100, marker);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return;
            }
            if (!projectReference.IsCloudProject())
            {
                if (answer != null)
                {
                    try
                    {
                        answer(ResultInfo.Ok, 100, marker);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return;
            }
            // A marker already requested up to its LastOrderComments needs no fetch. For example,
            // requested 5 with last 5 is skipped, while requested 3 with last 5 fetches from order
            // 3.
            int last_request_order_comments = marker.LastRequestOrderComments;
            if (last_request_order_comments >= marker.LastOrderComments)
            {//Not updated
                if (answer != null)
                {
                    try
                    {
                        answer(ResultInfo.Ok, 100, marker);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return;
            }
            // A marker with Id 0 is answered with Ok and no request is sent.
            if (marker.Id == 0)
            {
                if (answer != null)
                {
                    try
                    {
                        answer(ResultInfo.Ok, 100, marker);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return;
            }
            // While a request for this marker is running, a new answer is queued and called with
            // the same result when that request finishes. A null answer just returns.
            if (marker.IsExecSyncComments == true)
            {
                if (answer != null)
                {
                    if (marker.requestsSyncComments == null)
                        marker.requestsSyncComments = new List<Action<ResultInfo, int, Marker>>();
                    marker.requestsSyncComments.Add(answer);
                }
                return;
            }
            // The request identifies the marker only by db_id and GUID.
            SMarker sm = new SMarker() { db_id = marker.db_id, GUID = marker.GUID };
            sm.update_guid();
            // from_last_order_comments carries the order captured above, so the server returns
            // comments after it.
            SMarkerOperation op = new SMarkerOperation() { projectReference = projectReference, in_marker = sm, from_last_order_comments = last_request_order_comments, code = SMarkerOperation.Code.GetComments };
            marker.IsExecSyncComments = true;
            web.MarkerOperationExec(cancellationToken, op, false, delegate (SMarkerOperation op_)
            {
                var resultInfo = op_.ResInfo;

                if (!object.Equals(projectReference, op_.projectReference)) return;
                // The busy flag is cleared only for a result from the current project.
                marker.IsExecSyncComments = false;
                List<Marker.Comment> add_comments_res = null;
                bool isEqual = false;
                if (resultInfo.IsOk)
                {
                    // The current-marker check runs before insertion and decides whether the
                    // current-marker event fires below.
                    isEqual = this.IsCurrentMarker(marker);
                    if (op_.out_marker != null)
                    {
                        op_.out_marker.db_id = marker.db_id;
                        marker.from(op_.out_marker, true, false, false, false, false, false);
                    }
                    if (op_.out_comments != null)
                    {
                        add_comments_res = marker.insertComments(op_.out_comments, isEqual);
                    }
                    // Records that the marker is now requested up to its current
                    // LastOrderComments, which makes later calls return early until that value
                    // grows.
                    marker.LastRequestOrderComments = marker.LastOrderComments;
                    cache.OperationComplete(op_);
                }
                if (answer != null)
                {
                    answer(resultInfo, 100, marker);
                }
                if (marker.requestsSyncComments != null)
                {
                    // The queue is detached before it is iterated, so an answer that starts a new
                    // request builds a fresh list.
                    var l = marker.requestsSyncComments;
                    marker.requestsSyncComments = null;
                    foreach (var a in l)
                    {
                        a(resultInfo, 100, marker);
                    }
                }
                if (add_comments_res != null)
                {
                    postOnMarkerAddedComments(marker);
                    if (isEqual) postOnCurrentMarkerAddedComments(marker, add_comments_res);
                }

                if (resultInfo.IsOk && op_.out_comments != null)
                {
                    postOnMarkerChanged(marker, Marker.Field.Header);
                }
                // Comment operations deferred during the fetch are ended only if the marker caught
                // up. The list is cleared in either case.
                if (marker.LastRequestOrderComments == marker.LastOrderComments && marker.cacheCommentsInExecSyncComments != null)
                {
                    foreach (SMarkerOperation op_in in marker.cacheCommentsInExecSyncComments)
                    {
                        this.endOperation(ResultInfo.Ok, op_in);
                    }
                }
                marker.cacheCommentsInExecSyncComments = null;
            });
        }
        public void SyncComments(Marker marker, Action<ResultInfo, int, Marker> answer)
        {
            SyncComments(CancellationToken.None, marker, answer);
        }
        /// <summary>
        /// Wraps SyncComments in a task that completes on the progress-100 answer. Queued answers
        /// also complete with 100 when the running request finishes.
        /// </summary>
        public Task<ResultInfo> SyncCommentsAsync(CancellationToken cancellationToken, Marker marker)
        {
            TaskCompletionSource<ResultInfo> tcs = new TaskCompletionSource<ResultInfo>();
            if (projectReference == null)
            {
                tcs.SetResult(new ResultInfo(Result.UnexpectedError, "Project closed"));
                return tcs.Task;
            }
            SyncComments(cancellationToken, marker, (ResultInfo resInfo, int pr, Marker m) =>
            {
                if (pr == 100)
                {
                    tcs.SetResult(resInfo);
                }
            });
            return tcs.Task;
        }
        /// <summary>
        /// Fetches comments for a list of markers one at a time. Each response starts the next
        /// request, and the caller gets progress values below 100 followed by a single 100.
        /// </summary>
        public void SyncMarkersComments(CancellationToken cancellationToken, List<Marker> lst, Action<ResultInfo, int> answer)
        {
            if (projectReference == null)
                return;
            if (!projectReference.IsCloudProject())
            {
                if (answer != null)
                {
                    try
                    {
                        answer(ResultInfo.Ok, 100);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return;
            }

            var prjRef = projectReference;
            // A null answer is replaced with a no-op, so the chain below can call ans without
            // checks.
            Action<ResultInfo, int> ans = answer ?? ((ResultInfo r, int p) => { });
            // A null list means all markers. A copy is taken so changes to markersList during the
            // chain do not affect the iteration.
            if (lst == null) lst = new List<Marker>(markersList);
            int maxItems = ServicePointManager.DefaultConnectionLimit / 2;
            if (maxItems < 0) maxItems = 1;
            int indx = 0;
            int items = 0;
            int pr = 0;
            // The local function captures indx, items and pr, and each call starts at most one
            // request. Skipped markers recurse straight to the next one, and reaching the end this
            // way reports 100.
            void _staticMarkerOperationExec()
            {
                if (indx == lst.Count)
                {
                    ans(new ResultInfo(Result.Ok, "", null), 100);
                    return;
                }
                Marker m = lst[indx];
                indx++;
                if (m.Id == 0)
                {
                    _staticMarkerOperationExec();
                    return;
                }
                int last_order_comments = 0;
                if (m.LastRequestOrderComments >= m.LastOrderComments)
                {
                    //был обновлен до LastOrderComments
                    _staticMarkerOperationExec();
                    return;
                }
                // items counts requests in flight. Since the next request starts only from a
                // callback, it is at most 1.
                items++;
                SMarker sm = new SMarker() { db_id = m.db_id, GUID = m.GUID };
                sm.update_guid();
                SMarkerOperation op = new SMarkerOperation() { projectReference = projectReference, in_marker = sm, from_last_order_comments = last_order_comments, code = SMarkerOperation.Code.GetComments };
                // Progress counts finished markers over the list size plus one, capped at 99 so
                // only the final call reports 100. For example, indx 3, items 1 and 9 markers give
                // 100*3/10 = 30.
                pr = (int)(100.0f * (float)(indx - items + 1) / (float)(lst.Count + 1));
                if (pr > 99) pr = 99;
                ans(ResultInfo.Ok, pr);
                web.MarkerOperationExec(cancellationToken, op, false, delegate (SMarkerOperation op_)
                {
                    var resultInfo = op_.ResInfo;

                    // A result for a different project ends the chain silently, without a final
                    // answer.
                    if (!object.Equals(prjRef, op_.projectReference)) return;
                    items--;
                    if (resultInfo.IsOk)
                    {
                        if (op_.out_marker != null)
                        {
                            op_.out_marker.db_id = m.db_id;
                            m.from(op_.out_marker, true, false, false, false, false, false);
                        }
                        if (op_.out_comments != null)
                        {
                            m.insertComments(op_.out_comments, false);
                            postOnMarkerAddedComments(m);
                        }
                        m.LastRequestOrderComments = m.LastOrderComments;
                        cache.OperationComplete(op_);
                        if (resultInfo.IsOk && op_.out_comments != null)
                        {
                            postOnMarkerChanged(m, Marker.Field.Header);
                        }
                    }
                    // After the last marker, 100 is reported when no request is in flight.
                    // Otherwise the progress formula is reported with this result.
                    if (indx == lst.Count)
                    {
                        if (items == 0)
                        {
                            ans(new ResultInfo(Result.Ok), 100);
                        }
                        else
                        {
                            pr = (int)(100.0f * (float)(indx - items + 1) / (float)(lst.Count + 1));
                            ans(resultInfo, pr);
                        }
                        return;
                    }
                    // The chain moves to the next marker whether or not this request succeeded.
                    _staticMarkerOperationExec();
                });
            }
            _staticMarkerOperationExec();
        }
        public void SyncMarkersComments(List<Marker> lst, Action<ResultInfo, int> answer)
        {
            SyncMarkersComments(CancellationToken.None, lst, answer);
        }
        /// <summary>
        /// Task wrapper that completes on the progress-100 answer. A closed project completes it at
        /// once with UnexpectedError.
        /// </summary>
        public Task<ResultInfo> SyncMarkersCommentsAsync(CancellationToken cancellationToken, List<Marker> lst)
        {
            TaskCompletionSource<ResultInfo> tcs = new TaskCompletionSource<ResultInfo>();
            if (projectReference == null)
            {
                tcs.SetResult(new ResultInfo(Result.UnexpectedError, "Project closed"));
                return tcs.Task;
            }
            SyncMarkersComments(cancellationToken, lst, (ResultInfo resInfo, int pr) =>
            {
                if (pr == 100)
                {
                    tcs.SetResult(resInfo);
                }
            });
            return tcs.Task;
        }
        /// <summary>
        /// Checks a stream in order: null, then zero length, then over the web upload limit.
        /// Reading Length on a non-seekable stream throws, which lands in the catch as IOError.
        /// </summary>
        ResultInfo checkSnapshotOrAttachLength(System.IO.Stream stream, SMarkerOperation.Src src, bool test_exception = false)
        {
            // test_exception forces an error result without touching the stream.
            if (test_exception)
                return new ResultInfo(Result.UnexpectedError, "TEST EXCEPTION");
            try
            {
                if (stream == null)
                {
                    // A missing stream is accepted only for import sources; any other source gets
                    // WrongParameters.
                    if (src == SMarkerOperation.Src.ClashImport || src == SMarkerOperation.Src.Import) return ResultInfo.Ok;
                    Log.Write("MarkerAPI.checkSnapshotOrAttachLength: stream empty");
                    return new ResultInfo(Result.WrongParameters, "Stream is empty");
                }
                System.Int64 stream_length = stream.Length;
                if (stream_length == 0)
                {
                    Log.Write("MarkerAPI.checkSnapshotOrAttachLength: stream lenght == 0");
                    return new ResultInfo(Result.WrongParameters, "Stream lenght == 0");
                }
                // Too large gives RequestEntityTooLarge, and the message records both the stream
                // length and the limit.
                if (stream_length > web.MAX_UPLOAD_SIZE())
                {
                    Log.Write("MarkerAPI.checkSnapshotOrAttachLength: stream lenght {0} > {1}", stream_length, web.MAX_UPLOAD_SIZE());
                    return new ResultInfo(Result.RequestEntityTooLarge, string.Format("Stream lenght {0} > {1}", stream_length, web.MAX_UPLOAD_SIZE()));
                }
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
                return new ResultInfo(Result.IOError, e.Message, e);
            }
            return ResultInfo.Ok;
        }
        /// <summary>
        /// Registers a new local marker and queues its Add operation, plus a FileUpload for visual
        /// operations in cloud projects. Returns false only when no project is open or creating
        /// markers is not permitted.
        /// </summary>
        public bool Add(Marker marker, SMarkerOperation.Src src)
        {
            if (projectReference == null)
                return false;

            // When creation is refused, the snapshot streams are disposed and cleared because the
            // marker will not be added.
            if (cache.IsEnable(null, Marker.OP.CreateMarker, false, false) == false)
            {
                if (marker.snapshot != null)
                {
                    if (marker.snapshot.Data_original != null) marker.snapshot.Data_original.Dispose();
                    if (marker.snapshot.Data_small != null) marker.snapshot.Data_small.Dispose();
                    marker.snapshot.Data_original = null;
                    marker.snapshot.Data_small = null;
                }
                return false;
            }

            if (marker.snapshot != null)
            {
                // A snapshot that fails the check is disposed and cleared, and an error entry with
                // uploading_fields Snapshot is recorded. The marker is still added, without the
                // snapshot.
                var check_length = checkSnapshotOrAttachLength(marker.snapshot.Data_original, src);
                if (!check_length.IsOk)
                {
                    if (marker.snapshot != null)
                    {
                        if (marker.snapshot.Data_original != null) marker.snapshot.Data_original.Dispose();
                        if (marker.snapshot.Data_small != null) marker.snapshot.Data_small.Dispose();
                        marker.snapshot.Data_original = null;
                        marker.snapshot.Data_small = null;
                        marker.clearSnapshot();
                    }
                    var cache_op = new SMarkerOperation() { projectReference = projectReference, code = SMarkerOperation.Code.Add, in_marker = marker.create(), src = src, uploading_fields = (ulong)Marker.Field.Snapshot, result = new SMarkerOperation.Result(check_length) };
                    cache.ErrorsAdd(cache_op);
                }
            }

            // Except for clash imports, a snapshot with no original stream is cleared along with
            // its small stream.
            if (marker.snapshot != null)
            {
                if (src != SMarkerOperation.Src.ClashImport)
                {
                    if (marker.snapshot.Data_original == null)
                    {
                        if (marker.snapshot.Data_small != null) marker.snapshot.Data_small.Dispose();
                        marker.snapshot.Data_small = null;
                        marker.clearSnapshot();
                    }
                }
            }

            // Without permission to create tags, tags missing from tagsList are removed and one
            // AccessDenied error is recorded. For example, tags [a, b] with only a known leave
            // [a].
            if (cache.IsEnable(null, Marker.OP.CreateTag, false, false) == true)
            {
                this.AddTags(marker.Tags);
            }
            else
            {
                List<string> reject_tags = null;
                if (marker.Tags != null && marker.Tags.Count > 0)
                {
                    for (int i = 0; i < marker.Tags.Count; i++)
                    {
                        if (!tagsList.Contains(marker.Tags[i]))
                        {
                            if (reject_tags == null) reject_tags = new List<string>();
                            reject_tags.Add(marker.Tags[i]);
                        }
                    }
                }
                if (reject_tags != null)
                {
                    var cache_op = new SMarkerOperation() { projectReference = projectReference, code = SMarkerOperation.Code.Add, in_marker = marker.create(), src = src, uploading_fields = (ulong)Marker.Field.Tags, result = new SMarkerOperation.Result(new ResultInfo(Result.AccessDenied, "Create tags")) };
                    cache.ErrorsAdd(cache_op);
                    foreach (string delete in reject_tags) marker.Tags.Remove(delete);
                }
            }

            cache.trySaveToFile(marker.GUID.ToString(), marker.visual_operations, src);

            // The stored form is built after the snapshot and tag filtering, so rejected values
            // are not uploaded.
            SMarker sm = marker.create();

            // The FileUpload operation is queued before the Add operation and shares the same
            // in_marker.
            if (projectReference.IsCloudProject() && marker.visual_operations != null && !string.IsNullOrEmpty(marker.visual_operations.file_name))
            {
                SMarkerOperation cache_op_file = new SMarkerOperation() { projectReference = projectReference, project = project, code = SMarkerOperation.Code.FileUpload, in_marker = sm, src = src, local_file_path = marker.visual_operations.file_name, local_file_hash = marker.visual_operations.storage_hash };
                beginOperation(cache_op_file);
            }

            SMarkerOperation op = new SMarkerOperation() { projectReference = projectReference, code = SMarkerOperation.Code.Add, in_marker = sm, src = src };
            // isPosted false marks a locally created marker; SyncList sets it true for markers
            // received from the server.
            markersMap.Add(marker.GUID, marker);
            markersList.Add(marker);
            addProps(marker, fire_events: true);
            marker.isPosted = false;
            beginOperation(op);
            // db_id is copied from the operation's marker after beginOperation has handled it.
            marker.db_id = op.in_marker.db_id;

            if (marker.snapshot != null)
            {
                // The marker drops its stream references once the operation is queued.
                marker.snapshot.Data_original = null;
                marker.snapshot.Data_small = null;
            }

            return true;
        }
        public void Add(Marker marker)
        {
            Add(marker, SMarkerOperation.Src.Regular);
        }
        /// <summary>
        /// The markups comment GUID is updated before the marker is added, and the comment is added
        /// only when Add succeeds.
        /// </summary>
        public void Add(Marker marker, Marker.MarkupsComment markupsComment, SMarkerOperation.Src src = SMarkerOperation.Src.Regular)
        {
            if (projectReference == null)
                return;
            marker.updateMarkupsCommentGUID(markupsComment);
            if (Add(marker, src))
            {
                addComments(marker, new List<Marker.Comment>(1) { markupsComment }, true, src, false);
            }
        }
        /// <summary>
        /// Same as Add, but it also posts OnMarkersAdded for this single marker when events are
        /// enabled and a handler exists.
        /// </summary>
        protected internal void add(Marker marker, SMarkerOperation.Src src)
        {
            bool res = Add(marker, src);
            if (res == true)
            {
                if (enable_events == true && OnMarkersAdded != null)
                {
                    List<Marker> markers_added = new List<Marker>(1);
                    markers_added.Add(marker);
                    postOnMarkersAdded(markers_added);
                }
            }
        }
        public void Change(Marker marker, SMarkerOperation.Src src = SMarkerOperation.Src.Regular, bool isClashSync = false, bool isRClashSync = false)
        {
            Change(marker, true, src, isClashSync, isRClashSync);
        }
        public bool ChangeToPrevSnapshot(Marker marker, string backgroundName, SMarkerOperation.Src src = SMarkerOperation.Src.Regular)
        {
            if (projectReference == null)
                return false;
            return false;
        }
        /// <summary>
        /// Replaces the marker's snapshot with a new one named from a fresh GUID plus an extension,
        /// clears BcfViewGuid, and sends the marker through Change.
        /// </summary>
        public void ChangeSnapshot(Marker marker, System.IO.Stream data_original, System.IO.Stream data_small, int sub_markups_type, SMarkerOperation.Src src = SMarkerOperation.Src.Regular, bool isClashSync = false, bool isRClashSync = false)
        {
            if (projectReference == null)
                return;

            string ext = ".jpg";
            // The extension check needs a seekable stream with more than four bytes left after the
            // current position. Otherwise the name keeps .jpg.
            if (data_original != null && data_original.CanSeek && data_original.Length - data_original.Position > 4)
            {
                var pos = data_original.Position;
                // The loop runs once and acts as a block to break out of. The next four bytes are
                // compared with the PNG signature, and any mismatch leaves .jpg.
                while (true)
                {
                    if (data_original.ReadByte() != 0x89) break;
                    if (data_original.ReadByte() != 0x50) break;
                    if (data_original.ReadByte() != 0x4E) break;
                    if (data_original.ReadByte() != 0x47) break;
                    ext = ".png";
                    break;
                }
                // The position is restored so the snapshot data is later read from where the
                // caller left it.
                data_original.Position = pos;
            }

            Marker.Snapshot n = new Marker.Snapshot(System.Guid.NewGuid().ToString() + ext, data_original, data_small, sub_markups_type);
            marker.snapshot = n;
            marker.InternalPropertySet("BcfViewGuid", (byte[])null);
            Change(marker, true, src, isClashSync, isRClashSync);
        }
    }
}

/*
 * Applies local edits to markers of the open project, queues them as server operations, and
 * fetches their attachment and snapshot files. Change diffs a marker against its cached body
 * (SMarker), strips a snapshot that fails the size check and tags the user may not create, then
 * starts an SMarkerOperation through beginOperation and posts change events. Delete, Readed,
 * ReadedComments and the comment methods share one pattern: they build a minimal SMarker holding
 * only db_id and GUID, update the in-memory marker, then start the operation. Comment lists are
 * split so each attachment travels alone, and a markups comment or a first real comment can
 * trigger a nested Change. Tag requests go straight to the web layer and refresh tags on success;
 * attachment and snapshot requests answer from a cached file when one exists, otherwise download
 * it and report through a callback whose exceptions are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using SQLite;
using amazon;
using amazon.lib;
using ralveto;
using vim;
using ICSharpCode.SharpZipLib.Zip;

namespace vim
{
    public partial class MarkerAPI
    {
        /// <summary>
        /// Shortcut overload. It passes DateTime.MinValue, which the full overload treats as "no
        /// explicit date" so the diff comment keeps its own creation time, and the current user's
        /// email as the author.
        /// </summary>
        protected internal void Change(Marker marker, bool postDiff, SMarkerOperation.Src src, bool isClashSync = false, bool isRClashSync = false)
        {
            Change(marker, postDiff, src, DateTime.MinValue, UserInfo.CurrentUserEMail, isClashSync, isRClashSync);
        }
        /// <summary>
        /// Main change path. It needs an open project and a cached body for the marker, and
        /// silently does nothing without either. The watcher list is adjusted and properties are
        /// saved before marker.diff runs, so those edits become part of the diff.
        /// </summary>
        protected internal void Change(Marker marker, bool postDiff, SMarkerOperation.Src src, DateTime date_changes, string user, bool isClashSync = false, bool isRClashSync = false)
        {
            if (projectReference == null)
            {
                return;
            }

            SMarker bd = cache.GetBody(marker.GUID, marker.db_id);
            if (bd == null)
            {
                return;
            }

            // rl tells whether the assignee changed. For Import, Convert, Convert425 and Remote
            // sources it is forced to false, so those sources never add the assignee as a watcher.
            bool rl;
            switch (src)
            {
                case SMarkerOperation.Src.Import:
                case SMarkerOperation.Src.Convert:
                case SMarkerOperation.Src.Convert425:
                case SMarkerOperation.Src.Remote:
                    rl = false;
                    break;

                default:
                    rl = marker.isChangedAssigned(cache, bd);
                    break;
            }

            if (rl)
            {
                // The assignee may be added in two cases: the current user is the assignee and may
                // edit their own watch state, or the user may edit watchers in general.
                if ((UserInfo.IsUserEmailSameAsCurrent(marker.Assigned) && cache.IsEnable(bd, Marker.OP.EditIAmWathcher, isClashSync, isRClashSync))
                    || cache.IsEnable(bd, Marker.OP.EditWatchers, isClashSync, isRClashSync))
                {
                    // The assignee is added only when missing, and a new list is assigned through
                    // the Watchers setter instead of mutating the old one. Example: watchers [a]
                    // with assignee b gives the new list [a, b]; with assignee a nothing changes.
                    if (marker.Watchers == null || !marker.Watchers.Contains(marker.Assigned))
                    {
                        List<string> al = null;
                        if (marker.Watchers == null)
                        {
                            al = new List<string>();
                        }
                        else
                        {
                            al = new List<string>(marker.Watchers);
                        }

                        al.Add(marker.Assigned);

                        marker.Watchers = al;
                    }
                }
            }

            // An empty user falls back to the current user's email, so the diff comment always has
            // an author.
            if (string.IsNullOrEmpty(user))
            {
                user = UserInfo.CurrentUserEMail;
            }
            // c collects the differences bit mask that marker.diff fills. That mask later decides
            // which fields are uploaded and whether a history entry is written.
            SMarker.Comment c = new SMarker.Comment().initDifferences(user);
            // MinValue is the sentinel for "no date given"; any other value back-dates the change
            // comment.
            if (date_changes != DateTime.MinValue)
            {
                c.created = date_changes;
            }
            cache.trySaveToFile(marker.GUID.ToString(), marker.visual_operations, src);
            changeProps(marker, bd, false, enable_events);
            Marker.Field posted_fields = Marker.Field.None;

            // The previous snapshot and its upload time are kept so the marker and the cached body
            // can be rolled back if the new snapshot fails the size check below.
            SMarker.Snapshot prevSnapshot = bd.snapshot;
            var prevSnapshotUuploadingDate = bd.t_snapshot;

            // marker.diff returns null when nothing needs uploading. posted_fields separately
            // collects fields that must be announced to listeners even in that case.
            SMarker diff = marker.diff(projectReference, src, cache, bd, c, ref posted_fields, isClashSync, isRClashSync);

            if (posted_fields != Marker.Field.None)
                postOnMarkerChanged(marker, posted_fields);

            // With no diff, any snapshot image data held on the marker is disposed and cleared,
            // and no operation is queued.
            if (diff == null)
            {
                if (marker.snapshot != null)
                {
                    if (marker.snapshot.Data_original != null)
                    {
                        marker.snapshot.Data_original.Dispose();
                        marker.snapshot.Data_original = null;
                    }
                    if (marker.snapshot.Data_small != null)
                    {
                        marker.snapshot.Data_small.Dispose();
                        marker.snapshot.Data_small = null;
                    }
                }
                return;
            }
            else
            {
                // Проверяем доступность данных снапшота
                if (diff.snapshot != null && string.IsNullOrEmpty(diff.snapshot.links.original))
                {
                    // Only a snapshot whose original link is still empty is size-checked; a
                    // snapshot that already has an original link skips the check.
                    ResultInfo res = checkSnapshotOrAttachLength(diff.snapshot.data_original, src, false);
                    // On failure the image streams are disposed, the snapshot is dropped from the
                    // diff, and both the marker and the cached body are restored to the previous
                    // snapshot. The error is recorded with the full mask before the Snapshot bit
                    // is cleared.
                    if (!res.IsOk)
                    {
                        if (diff.snapshot.data_original != null) diff.snapshot.data_original.Dispose();
                        marker.snapshot.Data_original = null;
                        if (diff.snapshot.data_small != null) diff.snapshot.data_small.Dispose();
                        marker.snapshot.Data_small = null;
                        diff.snapshot.data_original = null;
                        diff.snapshot.data_small = null;

                        diff.snapshot = null;
                        diff.t_snapshot = DateTime.MinValue;
                        marker._setSnapshot(Marker.Snapshot.New(prevSnapshot), prevSnapshotUuploadingDate);
                        bd.snapshot = prevSnapshot;
                        bd.t_snapshot = prevSnapshotUuploadingDate;

                        cache.ErrorsAdd(new SMarkerOperation
                        {
                            projectReference = projectReference,
                            code = SMarkerOperation.Code.Change,
                            in_marker = diff,
                            src = src,
                            uploading_fields = (ulong)c.differences,
                            result = new SMarkerOperation.Result(res)
                        });

                        c.differences &= ~Marker.Field.Snapshot;
                        // Example: a mask of Snapshot alone becomes None and the method returns;
                        // Snapshot|Tags leaves Tags and continues.
                        if (c.differences == Marker.Field.None) return;
                    }
                }

                // Выполняем загрузку меток
                if (cache.IsEnable(null, Marker.OP.CreateTag, isClashSync, isRClashSync))
                {
                    // With the tag-creation right, the marker's tags are handed to AddTags.
                    AddTags(marker.Tags);
                }
                else
                {
                    // Without that right, tags not already in tagsList are collected. If there are
                    // any, one AccessDenied error covers them all, they are removed from the
                    // marker, and a Tags change event is posted.
                    if (marker.Tags != null && marker.Tags.Count > 0)
                    {
                        List<string> unavailable_tags = null;
                        for (int k = 0; k < marker.Tags.Count; k++)
                        {
                            if (!tagsList.Contains(marker.Tags[k]))
                            {
                                if (unavailable_tags == null)
                                    unavailable_tags = new List<string>();
                                unavailable_tags.Add(marker.Tags[k]);
                            }
                        }

                        if (unavailable_tags != null)
                        {
                            // The error record carries a full copy of the marker made by create(),
                            // with only the Tags field marked as uploading.
                            cache.ErrorsAdd(new SMarkerOperation
                            {
                                projectReference = projectReference,
                                code = SMarkerOperation.Code.Change,
                                in_marker = marker.create(),
                                src = src,
                                uploading_fields = (ulong)Marker.Field.Tags,
                                result = new SMarkerOperation.Result(new ResultInfo(Result.AccessDenied, "Create tags", null))
                            });

                            foreach (string tag_id in unavailable_tags)
                                marker.Tags.Remove(tag_id);

                            // tagsSet must be rebuilt after the removals because the comparison
                            // below reads it.
                            marker.updateTagsSet();

                            postOnMarkerChanged(marker, Marker.Field.Tags);

                            // diff.tags is filtered the same way. k-- after RemoveAt makes the
                            // element that shifted into slot k get checked too. Example: [a, x, y]
                            // with x and y unknown removes x at k=1, rechecks k=1, removes y, and
                            // leaves [a].
                            if (diff.tags != null)
                            {
                                for (int k = 0; k < diff.tags.Count; k++)
                                {
                                    if (!tagsList.Contains(diff.tags[k]))
                                    {
                                        diff.tags.RemoveAt(k);
                                        k--;
                                    }
                                }

                                // If the filtered diff tags match the marker's tags (same count,
                                // every diff tag in tagsSet), the tag edit has collapsed to no
                                // change, so the Tags bit is dropped from the upload mask.
                                // Example: marker [a] and diff [a] drops it; marker [a] and diff
                                // [a, b] keeps it.
                                bool yes = true;
                                if (marker.Tags.Count == diff.tags.Count)
                                {
                                    foreach (string tag_id in diff.tags)
                                    {
                                        if (!marker.tagsSet.Contains(tag_id))
                                        {
                                            yes = false;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    yes = false;
                                }

                                if (yes)
                                {
                                    c.differences &= (~Marker.Field.Tags);
                                }
                            }
                        }
                    }
                }

                // Если это облачный проект самостоятельно загружаем файл на storage, сервер туда из-за проблем с доступом зайти не сможет.
                if (projectReference.IsCloudProject() && diff.visual_operations != null && !string.IsNullOrEmpty(diff.visual_operations.file_name))
                {
                    // This upload is started before the Change operation below. It carries the
                    // local file path and storage hash from the diff's visual operations, and
                    // passes null as the body argument.
                    SMarkerOperation file_upload = new SMarkerOperation
                    {
                        projectReference = projectReference,
                        project = project,
                        code = SMarkerOperation.Code.FileUpload,
                        in_marker = diff,
                        src = src,
                        local_file_path = diff.visual_operations.file_name,
                        local_file_hash = diff.visual_operations.storage_hash
                    };

                    beginOperation(file_upload, null);
                }

                // The upload mask is read from c.differences only here, after the snapshot and tag
                // bits may already have been cleared above.
                SMarkerOperation op = new SMarkerOperation
                {
                    projectReference = projectReference,
                    code = SMarkerOperation.Code.Change,
                    in_marker = diff,
                    src = src,
                    uploading_fields = (ulong)c.differences,
                    clash_sync = isClashSync,
                    rclash_sync = isRClashSync
                };

                marker.isPosted = false;
                // A diff comment goes into the history only for a real change. An empty mask, or a
                // change of markups alone, writes none, because addComments itself calls Change
                // after adding a markups comment.
                if (c.differences != Marker.Field.None && c.differences != Marker.Field.Markups)
                {
                    if (postDiff)
                    {
                        List<Marker.Comment> diff_comments = new List<Marker.Comment>(1);
                        Marker.DiffComment diff_comment = new Marker.DiffComment();
                        diff_comment.from(c);
                        diff_comment.IsClashSync = isClashSync;
                        diff_comment.IsRClashSync = isRClashSync;
                        diff_comments.Add(diff_comment);
                        // checkWatcher is false and updateMarkups defaults to false. A DiffComment
                        // also never sets delta, so this nested addComments cannot call Change
                        // again.
                        addComments(marker, diff_comments, false, src, false);
                    }
                }

                // Unlike most operations in this class, the Change operation is started with the
                // cached body instead of null.
                beginOperation(op, bd);

                // Listeners hear about the uploaded fields first; then the marker's uploading
                // flags are synced from the cache, which happens for cloud projects only.
                if (c.differences != Marker.Field.None)
                {
                    postOnMarkerChanged(marker, c.differences);
                    uploadingFieldsUpdate(marker);
                }

                // If the user cannot manage project rights and the marker is no longer available
                // to them after the change, a Remote Delete flagged delete_not_available is passed
                // straight to endOperation instead of beginOperation.
                if (!IsEnable(marker, Marker.OP.ManageProjectRights) &&
                    !marker.isAvailable(IsEnable(marker, Marker.OP.ViewPublicIssue) , IsOwner))
                {
                    SMarker new_bd = new SMarker
                    {
                        db_id = marker.db_id,
                        GUID = marker.GUID
                    };
                    new_bd.update_guid();
                    SMarkerOperation nop = new SMarkerOperation
                    {
                        projectReference = projectReference,
                        code = SMarkerOperation.Code.Delete,
                        in_marker = new_bd,
                        src = SMarkerOperation.Src.Remote,
                        delete_not_available = true
                    };
                    endOperation(ResultInfo.Ok, nop);
                }
                // Unread counts are recomputed because the history may have gained a comment.
                updateMarkersUnreadedComments();
            }
        }
        /// <summary>
        /// Queues a Change that carries only a copy of the marker's external link object and its
        /// single field flag. It runs for cloud projects only and requires the attach right, a
        /// cached body, and a link with a non-empty id; any failed condition returns silently.
        /// </summary>
        public void ProcoreDetach(Marker marker)
        {
            if (projectReference == null || !projectReference.IsCloudProject())
            {
                return;
            }

            if (!cache.IsEnableMarker(marker, Marker.OP.AttachIssueToProcore, false, false))
            {
                return;
            }
            SMarker bd = cache.GetBody(marker.GUID, marker.db_id);
            if (bd == null)
            {
                return;
            }
            if (marker.procore == null || string.IsNullOrEmpty(marker.procore.id))
            {
                return;
            }

            SMarker diff = new SMarker
            {
                db_id = marker.db_id,
                GUID = marker.GUID,
                procore = marker.procore.create()
            };
            diff.update_guid();

            SMarkerOperation op = new SMarkerOperation
            {
                projectReference = projectReference,
                code = SMarkerOperation.Code.Change,
                in_marker = diff,
                src = SMarkerOperation.Src.Regular,
                uploading_fields = (ulong)Marker.Field.Procore
            };
            beginOperation(op, bd);
            uploadingFieldsUpdate(marker);
        }

        /// <summary>
        /// Clears UploadingFields on every in-memory marker, then clears the cache's record for the
        /// markers in markersMap.
        /// </summary>
        private void uploadingFieldsReset()
        {
            foreach (Marker marker in markersList)
                marker.UploadingFields = Marker.Field.None;
            cache.uploadingFieldsReset(markersMap);
        }

        /// <summary>
        /// Cloud projects only. Copies the cache's pending-upload mask onto the marker and posts an
        /// event only when the mask differs, so repeated calls with no change stay quiet.
        /// </summary>
        private void uploadingFieldsUpdate(Marker m)
        {
            if (!projectReference.IsCloudProject())
                return;
            Marker.Field bd = m.UploadingFields;
            Marker.Field mem = cache.uploadingFieldsSearch(m.GUID);
            if (mem != bd)
            {
                m.UploadingFields = mem;
                postOnMarkerUploadingChanged(m, mem);
            }
        }

        /// <summary>
        /// All deletes run inside one cache transaction that always reports Ok. Each goes through
        /// Delete, which suppresses the per-marker deleted event.
        /// </summary>
        public void Delete(List<Marker> markers)
        {
            if (projectReference == null)
            {
                return;
            }

            cache.try_transaction_commit((dbc) =>
            {
                foreach (var marker in markers)
                {
                    Delete(marker);
                }
                return ResultInfo.Ok;
            }, false, true);
        }

        /// <summary>
        /// The public single delete also passes postEvent false, so no deleted event is posted.
        /// </summary>
        public void Delete(Marker marker)
        {
            delete(marker, false);
        }

        /// <summary>
        /// Permission is checked first, then the marker leaves markersMap, markersList and its
        /// props before the Delete operation starts, so local lookups stop finding it even while
        /// the operation is pending.
        /// </summary>
        public void delete(Marker marker, bool postEvent = true)
        {
            if (projectReference == null)
            {
                return;
            }

            if (!cache.IsEnableMarker(marker, Marker.OP.DeleteMarker, false, false))
            {
                return;
            }
            // Operations here carry a minimal body: only db_id and GUID, with update_guid called
            // after both are set.
            SMarker bd = new SMarker();
            bd.db_id = marker.db_id;
            bd.GUID = marker.GUID;
            bd.update_guid();
            SMarkerOperation op = new SMarkerOperation();
            op.projectReference = projectReference;
            op.code = SMarkerOperation.Code.Delete;
            op.in_marker = bd;

            markersMap.Remove(marker.GUID);
            markersList.Remove(marker);
            delProps(marker, true);

            beginOperation(op, null);

            if (postEvent)
                postOnMarkerDeleted(marker);

            updateMarkersUnreadedComments();
        }

        public void Readed(Marker marker)
        {
            // Skips closed or read-only projects and markers already read, so repeated calls queue
            // at most one operation. The Unread flag is cleared locally before the operation
            // starts.
            if (projectReference == null || IsReadOnly())
            {
                return;
            }

            if (!marker.Unread) return;
            SMarker bd = new SMarker();
            bd.db_id = marker.db_id;
            bd.GUID = marker.GUID;
            bd.update_guid();
            SMarkerOperation op = new SMarkerOperation();
            op.projectReference = projectReference;
            op.code = SMarkerOperation.Code.Readed;
            op.in_marker = bd;

            marker.Unread = false;

            beginOperation(op, null);
        }

        /// <summary>
        /// Gives every comment the creation time of the last one, so a batch shares one timestamp.
        /// Example: times 10:00, 10:01 and 10:02 all become 10:02. Lists with fewer than two items
        /// are left alone.
        /// </summary>
        public void UpdateCreatedTime(List<Marker.Comment> comments)
        {
            if (comments == null || comments.Count < 2)
                return;
            int count = comments.Count;
            DateTime time = comments[count - 1].Created;
            for (int k = 0; k < count - 1; k++)
            {
                comments[k].SetCreated(time);
            }
        }
        public void AddComments(Marker marker, List<Marker.Comment> comments)
        {
            // Uses the Regular source with markups update enabled.
            AddComments(marker, comments, SMarkerOperation.Src.Regular, true);
        }
        public void AddComments(Marker marker, List<Marker.Comment> comments, SMarkerOperation.Src src, bool updateMarkups = true)
        {
            if (projectReference == null)
            {
                return;
            }

            // Comments from clash imports never add the current user as a watcher.
            bool checkWatcher = true;

            if (src == SMarkerOperation.Src.ClashImport || src == SMarkerOperation.Src.RClashImport)
            {
                checkWatcher = false;
            }
            addCommentsSplit(marker, comments, checkWatcher, src, updateMarkups);
        }
        /// <summary>
        /// Sends each BaseAttachmentComment in its own addComments call and keeps the order of
        /// everything else. Example: [t1, A, t2, t3] becomes [t1], [A], [t2, t3]. An empty list
        /// does nothing.
        /// </summary>
        private void addCommentsSplit(Marker marker, List<Marker.Comment> comments, bool checkWatcher, SMarkerOperation.Src src, bool updateMarkups = false)
        {
            if (comments.Count > 0)
            {
                int start_i = 0;
                int i = 0;
                for (; i < comments.Count; i++)
                {
                    if (comments[i] is Marker.BaseAttachmentComment) // Выделение вложений в отдельную посылку.
                    {
                        if (start_i < i)
                        {
                            List<Marker.Comment> part_list = new List<Marker.Comment>(i - start_i);
                            for (int k = start_i; k < i; k++)
                                part_list.Add(comments[k]);
                            addComments(marker, part_list, checkWatcher, src, updateMarkups);
                        }

                        List<Marker.Comment> attachment = new List<Marker.Comment>(1);
                        attachment.Add(comments[i]);
                        addComments(marker, attachment, checkWatcher, src, updateMarkups);
                        start_i = i + 1;
                    }
                }

                // This handles the run after the last attachment. start_i of 0 means no attachment
                // was seen, so the original list is passed without copying.
                if (start_i < i)
                {
                    List<Marker.Comment> sourceList = comments;
                    if (start_i != 0)
                    {
                        sourceList = new List<Marker.Comment>(i - start_i);
                        for (int k = start_i; k < i; k++)
                            sourceList.Add(comments[k]);
                    }
                    addComments(marker, sourceList, checkWatcher, src, updateMarkups);
                }
            }
        }

        /// <summary>
        /// Builds and queues one AddComments operation. Text and attachment comments need
        /// CreateComment, markups comments need EditMarkup, and attachments must also pass the size
        /// check. Rejected comments are dropped; a rejected attachment also records its own error
        /// and frees its image data. If no comment survives, nothing happens.
        /// </summary>
        private void addComments(Marker marker, List<Marker.Comment> comments, bool checkWatcher, SMarkerOperation.Src src, bool updateMarkups = false)
        {

            if (comments.Count == 0)
                return;
            SMarker bd = new SMarker();
            bd.db_id = marker.db_id;
            bd.GUID = marker.GUID;
            bd.update_guid();
            List<SMarker.Comment> comments_list = new List<SMarker.Comment>(comments.Count);
            // delta and only_diff change once any surviving comment is not a DiffComment; they
            // control the unread reset and the auto-watch below. The clash flags are set if any
            // comment has them, and they feed the later permission check and Change call.
            bool delta = false;
            bool only_diff = true;
            bool is_clash_sync = false;
            bool is_rclash_sync = false;
            foreach (Marker.Comment comment in comments)
            {
                if (comment.IsClashSync)
                    is_clash_sync = true;
                if (comment.IsRClashSync)
                    is_rclash_sync = true;
                bool isOk = true;
                ResultInfo r = ResultInfo.Ok;
                if ((comment is Marker.TextComment || comment is Marker.AttachmentComment) &&
                    !cache.IsEnableMarker( marker,
                                                Marker.OP.CreateComment,
                                                comment.IsClashSync,
                                                comment.IsRClashSync
                                                ))
                {
                    isOk = false;
                }
                if (comment is Marker.MarkupsComment &&
                    !cache.IsEnableMarker(marker,
                                                Marker.OP.EditMarkup,
                                                comment.IsClashSync,
                                                comment.IsRClashSync
                                                ))
                {
                    isOk = false;
                }
                if (comment is Marker.BaseAttachmentComment)
                {
                    Marker.BaseAttachmentComment at = comment as Marker.BaseAttachmentComment;
                    // This is the same size check Change applies to a new snapshot.
                    r = checkSnapshotOrAttachLength(at.Data_original, src, false);
                    if (!r.IsOk)
                    {
                        Log.Write("Marker {0} Comment {1} Add: invalid attach", marker.GUID, comment.GUID);
                        isOk = false;
                        if (at.Data_original != null) at.Data_original.Dispose();
                        if (at.Data_small != null) at.Data_small.Dispose();
                        at.Data_original = null;
                        at.Data_small = null;

                        SMarkerOperation nop = new SMarkerOperation
                        {
                            projectReference = projectReference,
                            code = SMarkerOperation.Code.AddComments,
                            in_marker = bd,
                            src = src
                        };
                        nop.in_comments = new List<SMarker.Comment>();
                        nop.in_comments.Add(comment.create());
                        nop.results = new List<SMarkerOperation.Result>();
                        nop.results.Add(new SMarkerOperation.Result(r));
                        cache.ErrorsAdd(nop);
                    }
                }
                if (isOk)
                {
                    if (!(comment is Marker.DiffComment))
                    {
                        delta = true;
                        only_diff = false;
                    }
                    comments_list.Add(comment.create());
                }
            }
            if (comments_list.Count == 0)
                return;

            // The loop keeps overwriting cMark, so only the last MarkupsComment in the list
            // updates the marker's markups, followed by a Change with postDiff true.
            if (updateMarkups)
            {
                Marker.MarkupsComment cMark = null;
                foreach (Marker.Comment comment in comments)
                {
                    if (comment is Marker.MarkupsComment)
                        cMark = comment as Marker.MarkupsComment;
                }
                if (cMark != null)
                {
                    marker.updateMarkups(cMark);
                    Change(marker, true, src, cMark.IsClashSync, cMark.IsRClashSync);
                }
            }

            // The operation carries only the comments that passed the checks above.
            SMarkerOperation op = new SMarkerOperation();
            op.projectReference = projectReference;
            op.code = SMarkerOperation.Code.AddComments;
            op.in_marker = bd;
            op.in_comments = comments_list;
            op.src = src;

            marker.addComments(comments);

            // Adding any real comment clears the read log and zeroes the unread count.
            if (only_diff == false)
            {
                cache.clearLogReadedComments(bd);
                marker.UnreadComments = 0;
            }
            // Events are posted after the operation starts, in this order: added comments, the
            // current-marker event with the comments, then a Header change.
            beginOperation(op, null);

            postOnMarkerAddedComments(marker);
            if (IsCurrentMarker(marker))
                postOnCurrentMarkerAddedComments(marker, comments);
            postOnMarkerChanged(marker, Marker.Field.Header);

            // After a real comment, the current user becomes a watcher if permitted and not
            // already one. The nested Change then uploads the new watcher list.
            if (delta)
            {
                Marker.Field pf = Marker.Field.None;

                if (checkWatcher)
                {
                    if ( cache.IsEnableMarker( marker,
                                                        Marker.OP.EditIAmWathcher,
                                                        is_clash_sync, is_rclash_sync))
                    {
                        if (tryAddLocalUserAsWatcher(marker))
                        {
                            pf |= Marker.Field.Watchers;
                        }
                    }
                }

                if (pf != Marker.Field.None)
                {
                    Change(marker, true, src, is_clash_sync, is_rclash_sync);
                }
            }
        }

        /// <summary>
        /// Returns true only when the watcher list actually grew. An empty current email returns
        /// false. The match uses IsUserEmailSameAsCurrent instead of plain string equality, and a
        /// new list is assigned instead of mutating the old one.
        /// </summary>
        private bool tryAddLocalUserAsWatcher(Marker marker)
        {
            string userEmail = UserInfo.CurrentUserEMail;
            if (string.IsNullOrEmpty(userEmail))
                return false;

            bool already = false;
            if (marker.Watchers != null)
            {
                foreach (string watcher in marker.Watchers)
                    if (UserInfo.IsUserEmailSameAsCurrent(watcher))
                    {
                        already = true;
                        break;
                    }
            }
            if (already)
                return false;

            List<string> watchers;
            if (marker.Watchers != null)
                watchers = new List<string>(marker.Watchers);
            else
                watchers = new List<string>(1);
            watchers.Add(userEmail);
            marker.Watchers = watchers;
            return true;
        }

        public void ReadedComments(Marker marker)
        {
            // Skips closed or read-only projects, markers with no comments, and markers whose
            // unread count is already zero. The count sent is the total number of ordered
            // comments: with 7 comments, comments_readed is 7 and the local count drops to 0.
            if (projectReference == null || IsReadOnly())
            {
                return;
            }

            List<Marker.Comment> comments = marker.orderComments;
            if (comments == null || comments.Count == 0)
                return;
            if (marker.UnreadComments == 0)
                return;
            SMarker bd = new SMarker();
            bd.db_id = marker.db_id;
            bd.GUID = marker.GUID;
            bd.update_guid();
            cache.clearLogReadedComments(bd);
            SMarkerOperation op = new SMarkerOperation();
            op.projectReference = projectReference;
            op.code = SMarkerOperation.Code.ReadedComments;
            op.in_marker = bd;
            op.comments_readed = comments != null ? comments.Count : 0;

            marker.UnreadComments = 0;

            beginOperation(op, null);
            updateMarkersUnreadedComments();
        }

        /// <summary>
        /// A null answer is ignored, and exceptions thrown by the answer are not caught here.
        /// </summary>
        private void doAnswerTagsOp(Action<ResultInfo> answer, ResultInfo res)
        {
            if (answer != null)
                answer(res);
        }

        /// <summary>
        /// Runs through web.MarkerOperationExec directly instead of beginOperation. Tags are
        /// refreshed only on success and only when the reply belongs to the currently open project;
        /// the answer receives the result either way.
        /// </summary>
        private void beginOperationTags(SMarkerOperation operation, Action<ResultInfo> answer)
        {
            web.MarkerOperationExec(CancellationToken.None, operation, false, (op) =>
            {
                ResultInfo re = op.ResInfo;
                if (re.IsOk && (projectReference.Equals(op.projectReference)))
                {
                    endOperationTags(op);
                }

                doAnswerTagsOp(answer, re);
            });
        }

        private void endOperationTags(SMarkerOperation op)
        {
            // AddTags only refreshes the tag list. EditTags and DelTags also resync the marker
            // list, unless syncList_execute is set or syncList_executed is not.
            switch (op.code)
            {
                case SMarkerOperation.Code.AddTags:
                    {
                        tagsUpdate();
                    }
                    break;
                case SMarkerOperation.Code.EditTags:
                case SMarkerOperation.Code.DelTags:
                    {
                        tagsUpdate();
                        if (syncList_execute || !syncList_executed)
                            return;
                        SyncList();
                    }
                    break;
            }
        }

        public void RequestAddTags(List<string> tags, Action<ResultInfo> answer)
        {
            if (projectReference == null)
            {
                doAnswerTagsOp(answer, new ResultInfo(Result.UnexpectedError, "project closed"));
                return;
            }
            // Requires the CreateTag right and a cloud project; otherwise the answer gets
            // AccessDenied. A closed project answers UnexpectedError with "project closed".
            if (!cache.IsEnable(null, Marker.OP.CreateTag, false, false) || !projectReference.IsCloudProject())
            {
                doAnswerTagsOp(answer, new ResultInfo(Result.AccessDenied));
                return;
            }
            SMarkerOperation op = new SMarkerOperation();
            op.projectReference = projectReference;
            op.tags = tags;
            op.code = SMarkerOperation.Code.AddTags;
            beginOperationTags(op, answer);
        }

        public void RequestEditTags(string oldTag, string newTag, Action<ResultInfo> answer)
        {
            if (projectReference == null)
            {
                doAnswerTagsOp(answer, new ResultInfo(Result.UnexpectedError, "project closed"));
                return;
            }
            // A rename is sent as EditTags, with the old tag as a one-element list and the new
            // name in new_tag. It requires ManageIssueTagsAcrossProject on a cloud project.
            if (!cache.IsEnable(null, Marker.OP.ManageIssueTagsAcrossProject, false, false) || !projectReference.IsCloudProject())
            {
                doAnswerTagsOp(answer, new ResultInfo(Result.AccessDenied));
                return;
            }
            List<string> tags = new List<string>();
            tags.Add(oldTag);
            SMarkerOperation op = new SMarkerOperation();
            op.projectReference = projectReference;
            op.tags = tags;
            op.new_tag = newTag;
            op.code = SMarkerOperation.Code.EditTags;
            beginOperationTags(op, answer);
        }

        public void RequestDelTags(List<string> tags, string newTag, Action<ResultInfo> answer)
        {
            if (projectReference == null)
            {
                doAnswerTagsOp(answer, new ResultInfo(Result.UnexpectedError, "project closed"));
                return;
            }
            // Same right and project checks as the rename; newTag is forwarded unchanged in
            // new_tag.
            if (!cache.IsEnable(null, Marker.OP.ManageIssueTagsAcrossProject, false, false) || !projectReference.IsCloudProject())
            {
                doAnswerTagsOp(answer, new ResultInfo(Result.AccessDenied));
                return;
            }
            SMarkerOperation op = new SMarkerOperation();
            op.projectReference = projectReference;
            op.tags = tags;
            op.new_tag = newTag;
            op.code = SMarkerOperation.Code.DelTags;
            beginOperationTags(op, answer);
        }

        /// <summary>
        /// Copies a file into the temp cache directory under fileName and returns the copy's path.
        /// The directory is ZipConstants.temporaryCachePath, or the system temp path when that is
        /// empty. If the name resolves outside that directory, or any exception occurs, the method
        /// logs and returns the source path.
        /// </summary>
        private string tryCopyToTmp(string from, string fileName)
        {
            try
            {
                string dir = ZipConstants.temporaryCachePath;
                if (string.IsNullOrEmpty(dir))
                    dir = Path.GetTempPath();
                string baseDir = Path.GetFullPath(dir);
                string to = Path.GetFullPath(Path.Combine(baseDir, fileName));
                // The separator is appended before the prefix test so that a base of C:\tmp does
                // not accept C:\tmp2\f. Full paths are compared ordinally, so a name such as ..\x
                // is refused.
                string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
                if (!to.StartsWith(prefix, StringComparison.Ordinal))
                {
                    Log.Write("Invalid attachment file name {0}", fileName);
                    return from;
                }
                // Overwrite is enabled, so an earlier copy with the same name is replaced.
                File.Copy(from, to, true);
                return to;
            }
            catch (Exception e)
            {
                Log.Write("{0}", e.ToString());
            }
            return from;
        }

        public void RequestAttachment(Marker marker, Marker.BaseAttachmentComment attachment, bool small, Action<ResultInfo, string> answer, bool isCopyToTmp = false, ProgressAsyncInterface progress = null)
        {
            // Every path calls answer inside try/catch; exceptions thrown by the caller's callback
            // are logged, not propagated.
            if (projectReference == null)
            {
                if (answer != null)
                {
                    try
                    {
                        answer(new ResultInfo(Result.UnexpectedError), null);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }

                }
                return;
            }

            // A request for the small version falls back to the original when the attachment has
            // no small version.
            if (small) small = attachment.ExistSmall();

            string full_path;
            // full_path is set whether or not the file is cached; on a miss it becomes the
            // download target.
            if (cache.GetAttachmentFile(marker, attachment, small, out full_path))
            {
                if (answer != null)
                {
                    ResultInfo r = ResultInfo.Ok;
                    string f = full_path;
                    try
                    {
                        // With isCopyToTmp the cached file is copied to temp, and small versions
                        // get a "small_" prefix so they don't overwrite the full-size copy.
                        if (isCopyToTmp)
                        {
                            string s = attachment.Filename;
                            if (small) s = "small_" + attachment.Filename;
                            f = tryCopyToTmp(full_path, s);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                        f = null;
                        r = new ResultInfo(Result.UnexpectedError, e.Message, e);
                    }
                    try
                    {
                        answer(r, f);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return;
            }

            // After the download, a failed result gives the callback a null path; an exception
            // during the copy replaces the result with UnexpectedError.
            web.Request_DownloadFile(small ? attachment.Links.Small : attachment.Links.Original, full_path, (res) =>
            {
                if (answer != null)
                {
                    string pfull_path = full_path;
                    try
                    {
                        if (res.IsOk)
                        {
                            if (isCopyToTmp)
                            {
                                string s = attachment.Filename;
                                if (small) s = "small_" + attachment.Filename;
                                pfull_path = tryCopyToTmp(full_path, s);
                            }
                        }
                        else
                        {
                            pfull_path = null;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                        pfull_path = null;
                        res = new ResultInfo(Result.UnexpectedError, e.Message, e);
                    }
                    try
                    {
                        answer(res, pfull_path);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
            }, progress);
        }

        public TaskAttachmentDowload NewTaskAttachmentDowload()
        {
            return new TaskAttachmentDowload(this);
        }

        /// <summary>
        /// Загрузка снпшота метки
        /// </summary>
        /// <param name="marker">BCF Issue.</param>
        /// <param name="small">Загружать маленький или большой по размеру файл.</param>
        /// <param name="progress">Показ прогресса загрузки данных.</param>
        /// <param name="answer">Ответ загрузки данных: результат, путь к файлу.</param>
        public void RequestSnapshot(Marker marker, bool small, Action<ResultInfo, string, string, int> answer, ProgressAsyncInterface progress = null)
        {
            // Guards against a null marker or a missing snapshot, then delegates with the marker's
            // current snapshot.
            if (projectReference == null || marker == null || marker.snapshot == null)
            {
                if (answer != null)
                {
                    try
                    {
                        answer(new ResultInfo(Result.UnexpectedError), null, null, 0);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return;
            }
            requestSnapshot(marker, marker.snapshot, small, answer, progress);
        }

        /// <summary>
        /// Загрузка снпшота метки
        /// </summary>
        /// <param name="marker">BCF Issue.</param>
        /// <param name="comment">Коментарий для которого нужно запросить снимок(должен принадлежать BCF issue).</param>
        /// <param name="small">Загружать маленький или большой по размеру файл.</param>
        /// <param name="progress">Показ прогресса загрузки данных.</param>
        /// <param name="answer">Ответ загрузки данных: результат, путь к файлу, имя подмаркап файла, тип подмаркап файла(из перечисления SubMarkupType).</param>
        public void RequestSnapshot(Marker marker, Marker.Comment comment, bool small, Action<ResultInfo, string, string, int> answer, ProgressAsyncInterface progress = null)
        {
            // doAnswer wraps answer with a null check and exception logging for the early exits
            // below.
            Action<ResultInfo, string, string, int> doAnswer = (ResultInfo resInfo, string path, string sub_markup, int sub_markup_type) =>
            {
                if (answer != null)
                {
                    try
                    {
                        answer(resInfo, path, sub_markup, sub_markup_type);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
            };

            if (projectReference == null || marker == null || comment == null)
            {
                doAnswer(new ResultInfo(Result.UnexpectedError), null, null, 0);
                return;
            }

            // Найти последний коментарий с параметрами маркап файла или удаления маркап файла
            List<Marker.Comment> comments = marker.orderComments;
            // The comment must be in the marker's ordered list; otherwise the answer is an error.
            int search_index = comments.FindIndex((Marker.Comment c) => c.GUID == comment.GUID);
            if (search_index == -1)
            {
                doAnswer(new ResultInfo(Result.UnexpectedError), null, null, 0);
                return;
            }
            // Walks back from the comment (inclusive) to the nearest markups comment, whose
            // sub_markups names the file ("snapshot.png" when empty). The current snapshot is used
            // if its filename matches; otherwise the first diff comment whose previous state held
            // a snapshot of that name. If neither matches, an error is answered without searching
            // further back.
            for (int k = search_index; k >= 0; k--)
            {
                Marker.Comment el = comments[k];
                if (el is Marker.MarkupsComment)
                {
                    Marker.MarkupsComment mcomment = el as Marker.MarkupsComment;
                    string sub_markups = mcomment.sub_markups;
                    if (string.IsNullOrEmpty(sub_markups))
                        sub_markups = "snapshot.png";
                    if (marker.snapshot != null && string.Equals(marker.snapshot.Filename, sub_markups))
                    {
                        requestSnapshot(marker, marker.snapshot, small, answer, progress);
                        return;
                    }
                    else
                    {
                        foreach (Marker.Comment _el in comments)
                        {
                            if (_el is Marker.DiffComment)
                            {
                                Marker.DiffComment mcomment_el = _el as Marker.DiffComment;
                                if ((mcomment_el.Fields & Marker.Field.Snapshot) != 0 && mcomment_el.Prev != null && mcomment_el.Prev.snapshot != null && string.Equals(mcomment_el.Prev.snapshot.Filename, sub_markups))
                                {
                                    requestSnapshot(marker, mcomment_el.Prev.snapshot, small, answer, progress);
                                    return;
                                }
                            }
                        }
                    }
                    doAnswer(new ResultInfo(Result.UnexpectedError), null, null, 0);
                    return;
                }
            }

            // With no markups comment at or before it, the search goes forward for the first diff
            // comment that changed the snapshot, and that comment's previous snapshot is used.
            // Example: [c0, d1 replacing S0] asked for c0 yields S0.
            for (int k = search_index; k < comments.Count; k++)
            {
                Marker.Comment el = comments[k];
                if (el is Marker.DiffComment)
                {
                    Marker.DiffComment mcomment_el = el as Marker.DiffComment;
                    if ((mcomment_el.Fields & Marker.Field.Snapshot) != 0 && mcomment_el.Prev != null && mcomment_el.Prev.snapshot != null)
                    {
                        requestSnapshot(marker, mcomment_el.Prev.snapshot, small, answer, progress);
                        return;
                    }
                }
            }
            // With no later snapshot change, the marker's current snapshot is used, or an error if
            // it has none.
            if (marker.snapshot != null)
                requestSnapshot(marker, marker.snapshot, small, answer, progress);
            else
                doAnswer(new ResultInfo(Result.UnexpectedError), null, null, 0);
        }

        private void requestSnapshot(Marker marker, Marker.Snapshot snapshot, bool small, Action<ResultInfo, string, string, int> answer, ProgressAsyncInterface progress = null)
        {
            // Has the same guards as the public overload because the comment-based overload calls
            // it directly.
            if (projectReference == null)
            {
                if (answer != null)
                {
                    try
                    {
                        answer(new ResultInfo(Result.UnexpectedError), null, null, 0);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return;
            }

            if (marker == null || snapshot == null)
            {
                if (answer != null)
                {
                    try
                    {
                        answer(new ResultInfo(Result.UnexpectedError), null, null, 0);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return;
            }

            string full_path;
            // A cache hit answers at once with the path, filename and sub_markups_type; on a miss,
            // full_path becomes the download target.
            if (cache.GetSnapshotFile(marker, snapshot, small, out full_path))
            {
                if (answer != null)
                {
                    try
                    {
                        answer(ResultInfo.Ok, full_path, snapshot.Filename, snapshot.sub_markups_type);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return;
            }

            // The path is passed only on success; the filename and type always come from the
            // snapshot.
            Action<ResultInfo> doAnswer = (ResultInfo res) =>
            {
                if (answer != null)
                {
                    try
                    {
                        answer(res, res.IsOk ? full_path : null, snapshot.Filename, snapshot.sub_markups_type);
                    }
                    catch (Exception e)
                    {
                        Log.Write("{0}", e.ToString());
                    }
                }
            };
            // When HostApp.textureMax2048 is set and the full-size image is wanted, the original
            // link with a "_2048x2048" suffix is tried first. Only a Forbidden result falls back
            // to the plain original link; success or any other failure is answered as is. Both
            // downloads write to full_path and share progress.
            if (HostApp.textureMax2048 && snapshot.Links.Original != null && !small)
            {
                web.Request_DownloadFile(snapshot.Links.Original + "_2048x2048", full_path, (res) =>
                {
                    if (res.IsOk || res.res != Result.Forbidden)
                        doAnswer(res);
                    else
                    {
                        web.Request_DownloadFile(snapshot.Links.Original, full_path, (_res) =>
                        {
                            doAnswer(_res);
                        }, progress);
                    }
                }, progress);
            }
            else
            {
                web.Request_DownloadFile(small ? snapshot.Links.Small : snapshot.Links.Original, full_path, (res) =>
                {
                    doAnswer(res);
                }, progress);
            }
        }
    }
}

/*
 * Serves marker data for a project: it finds visual-operations files in the local cache or
 * downloads them for cloud projects, and fetches CDE link content with its callback run on the
 * main thread. It also rebuilds a marker's state as of a given comment and reports which fields
 * changed between two comments. The rest applies marker operations. beginOperation stamps an
 * operation, runs it through the cache and starts an upload on cloud projects.
 * RemoteMarkerOperation takes operations that arrive from the server, queues them while a sync
 * runs, and otherwise hands them to endOperation. endOperation writes the result into the shared
 * markersMap and markersList, raises events, and on failure rolls back or re-fetches what a local
 * operation changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
using amazon.lib;

namespace vim
{
  public partial class MarkerAPI
  {


    /// <summary>
    /// Creates a download task bound to this API instance; a new task is returned on each call.
    /// </summary>
    public TaskSnapshotDowload NewTaskSnapshotDowload()
    {
      return new TaskSnapshotDowload(this);
    }




    /// <summary>
    /// Resolves the visual-operations file of a marker to a local path and passes it to answer,
    /// either at once or after a download finishes. Checks run in this order: missing project,
    /// invalid arguments, cache hit, non-cloud project, and only then a download.
    /// </summary>
    void requestVisualOperationsFile(Marker marker, SMarker.VisualOperations vo, Action<ResultInfo, string> answer, ralveto.ProgressAsyncInterface progress = null)
    {
      string full_path;

      // Wraps the caller's callback. A path is passed on only when the result is OK, so failures
      // always deliver null. An exception thrown by the callback is logged and not passed back to
      // the caller.
      Action<ResultInfo, string> doAnswer = (res, path) =>
      {
        if (answer != null)
        {
          try { answer(res, res.IsOk ? path : null); }
          catch (Exception ex) { Log.Write("{0}", ex.ToString()); }
        }
      };

      if (projectReference == null)
      {
        doAnswer(new ResultInfo(Result.UnexpectedError), null);
      }
      else if (marker == null || vo == null || string.IsNullOrEmpty(vo.file_name))
      {
        doAnswer(new ResultInfo(Result.UnexpectedError), null);
      }
      else if (cache.GetVOFile(marker, vo, out full_path))
      {
        // The file is already cached, so the answer is given synchronously with the path that
        // GetVOFile returned.
        doAnswer(ResultInfo.Ok, full_path);
      }
      else if(! projectReference.IsCloudProject())
      {
        // A project that is not in the cloud has no server to download from, so a cache miss is
        // final.
        doAnswer(new ResultInfo(Result.IOError, "Visual Operations File not found", null), null);
      } else
      {
        // Downloads the server file "markers/<file_name>" into the cache location for this marker
        // and operation. The answer arrives later, through the web callback.
        web.Request_DownloadProjectFile(
        project,
        "markers/" + vo.file_name,
        cache.GetVOPath(marker, vo),
        (ResultInfo resInfo) =>
        {
          // Reports full_path, the value GetVOFile set when it missed. doAnswer replaces it with
          // null if the download failed.
          doAnswer(resInfo, full_path);
        },
        progress);
      }
    }




    /// <summary>
    /// Creates a visual-operations download task bound to this API; a new instance is returned on
    /// each call.
    /// </summary>
    public TaskVisualOperationsDowload NewTaskVisualOperationsDowload()
    {
      return new TaskVisualOperationsDowload(this);
    }



    /// <summary>
    /// Asks the project for the content of a CDE link and reports the result as a path and a file
    /// extension. max_size is passed on to the project as is.
    /// </summary>
    internal void RequestCDELink(Marker.CDELink link, ralveto.Project.CDELink.FileDownloadSrc src, Action<ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer, ralveto.ProgressAsyncInterface progress = null, long max_size = -1)
    {

      Action<ResultInfo, string, ralveto.Project.CDEsCache.FileExt> doAnswer = (resInfo, path, fileExt) =>
      {
        if (answer != null)
        {
          // The callback is queued with MainThreadActions rather than called directly. Both the
          // immediate error path and the project's later reply therefore reach the caller through
          // this queue.
          MainThreadActions.Add(() =>
          {
            try
            {
              answer(resInfo, path, fileExt);
            }
            catch (Exception ex)
            {
              Log.Write("{0}", ex.ToString());
            }
          });
        }
      };

      // A disposed or missing project, or a null link, fails at once with UnexpectedError. The
      // answer still goes through the main-thread queue.
      if (project == null || project.IsDisposed || link == null)
      {
        doAnswer(new ResultInfo(Result.UnexpectedError), null, null);
      }
      else
      {
        project.RequestContent(link, src, doAnswer, progress, -1, 1, max_size);
      }
    }



    /// <summary>
    /// Creates a CDE link download task bound to this API; it is internal, unlike the other two
    /// factories.
    /// </summary>
    internal TaskCDELinkDowload NewTaskCDELinkDowload()
    {
      return new TaskCDELinkDowload(this);
    }





    /// <summary>
    /// Получить состояние метки (на основании файла _head и комментариев)
    /// 
    /// Внемание: у возвращенного результата IsChanged = false
    /// </summary>
    /// <param name="comment">комментарий, который берется за основу</param>
    /// <param name="realComment">возвращает комментарий, который взят в полном объеме.
    /// Например, если одновременно с комментарием с информацией о смене статуса идет комментарий с Markups,
    /// то при вызове метода с параметром comment равным комментарию со статусом, то на выходе получится метка с обновленным статусом и markups.
    /// В эта случае отправлять комментарий нужно будет уже не исходный, с информацией о смене статуса, а этот объединенный комментарий.</param>
    public Marker GetState(Marker marker, Marker.Comment comment, out Marker.Comment realComment, List<SMarker.Comment> comments = null)
    {
      // realComment defaults to the requested comment. Only the merged-markups case below replaces
      // it.
      realComment = comment;

      // null means the project is gone, the marker is null, or the marker is not in markersMap.
      if (projectReference == null || marker == null || markersMap.ContainsKey(marker.GUID) == false) return null;

      // When the caller does not supply a list, comments come from the cache in oldest-first
      // order. The loops below depend on that order.
      if (comments == null) comments = cache.GetComments(marker.GUID);

      // -1 stands for "no comment given". With -1 the rollback loop undoes every difference
      // comment and yields the marker's initial state.
      int finded_comment_index = -1;

      if (comment != null)
      {
        for (int k = 0; k < comments.Count; k++)
        {
          if (comments[k].GUID == comment.GUID)
          {
            finded_comment_index = k;
            break;
          }
        }
        // A comment that is not in the list gives null, not a partial state.
        if (finded_comment_index == -1) return null;
      }

      // Starts from the current marker and walks backwards in time. Each later difference comment
      // is undone by copying back the field values it recorded in prev_marker.
      SMarker sm = marker.create();
      // Tests whether a field flag is set in a Marker.Field bitmask.
      System.Func<Marker.Field, Marker.Field, bool> has = (diff, field) => { return (diff & field) != 0L; };


      // Undoes the comments newest first, down to the one just after the target. Example: with
      // comments [A, B, C] and target A (index 0), C is undone and then B. The values left are
      // those in effect right after A.
      for (int k = comments.Count - 1; k > finded_comment_index; k--)
      {
        SMarker.Comment sc = comments[k];
        if (sc.type == SMarker.Comment.CommentType.Differences)
        {
          // Only the fields flagged in differences are restored. Fields not flagged keep the value
          // from the newer state.
          Marker.Field fields = sc.differences;
          if (has(fields, Marker.Field.Reporter)) { sm.reporter = sc.prev_marker.reporter; }
          if (has(fields, Marker.Field.Lines)) { sm.lines = sc.prev_marker.lines; }
          if (has(fields, Marker.Field.Title)) { sm.title = sc.prev_marker.title; }
          // Status and status_auto are flagged by the single Status bit, so they are always
          // restored together.
          if (has(fields, Marker.Field.Status))
          {
            sm.status = sc.prev_marker.status;
            sm.status_auto = sc.prev_marker.status_auto;
          }
          if (has(fields, Marker.Field.Priority)) { sm.priority = sc.prev_marker.priority; }
          if (has(fields, Marker.Field.Watchers)) { sm.watchers = sc.prev_marker.watchers; }
          if (has(fields, Marker.Field.Visibility)) { sm.visibility = sc.prev_marker.visibility; }
          if (has(fields, Marker.Field.Tags)) { sm.tags = sc.prev_marker.tags; }
          if (has(fields, Marker.Field.Deadline)) { sm.deadline = sc.prev_marker.deadline; }
          if (has(fields, Marker.Field.Assigned)) { sm.assigned = sc.prev_marker.assigned; }
          if (has(fields, Marker.Field.Camera)) { sm.camera = sc.prev_marker.camera; }
          if (has(fields, Marker.Field.Bind3d)) { sm.bind3d = sc.prev_marker.bind3d; }
          if (has(fields, Marker.Field.Snapshot)) { sm.snapshot = sc.prev_marker.snapshot; }
          if (has(fields, Marker.Field.Selections)) { sm.selections = sc.prev_marker.selections; }
          if (has(fields, Marker.Field.SelectionNames)) { sm.selection_names = sc.prev_marker.selection_names; }
          if (has(fields, Marker.Field.VisualOperations)) { sm.visual_operations = sc.prev_marker.visual_operations; }
          if (has(fields, Marker.Field.Sectioncuts)) { sm.sectioncuts = sc.prev_marker.sectioncuts; }
          if (has(fields, Marker.Field.Sheet)) { sm.sheet = sc.prev_marker.sheet; }
          if (has(fields, Marker.Field.CompareSheet)) { sm.compare_sheet = sc.prev_marker.compare_sheet; }
          if (has(fields, Marker.Field.Clash)) { sm.clash = sc.prev_marker.clash; }
          if (has(fields, Marker.Field.RClash)) { sm.rclash = sc.prev_marker.rclash; }
          if (has(fields, Marker.Field.VisSelect)) { sm.vis_select = sc.prev_marker.vis_select; }
          if (has(fields, Marker.Field.ColorSelect)) { sm.color_select = sc.prev_marker.color_select; }
          if (has(fields, Marker.Field.PhaseSelect)) { sm.phase_select = sc.prev_marker.phase_select; }
          if (has(fields, Marker.Field.InternalProperties)) { sm.internal_properties = sc.prev_marker.internal_properties; }
          if (has(fields, Marker.Field.StampColor)) { sm.stamp_color = sc.prev_marker.stamp_color; }
          if (has(fields, Marker.Field.StampAbbr)) { sm.stamp_abbr = sc.prev_marker.stamp_abbr; }
          if (has(fields, Marker.Field.StampScale)) { sm.stamp_scale = sc.prev_marker.stamp_scale; }
          if (has(fields, Marker.Field.Pin)) { sm.pin = sc.prev_marker.pin; }
          if (has(fields, Marker.Field.Procore)) { sm.procore = sc.prev_marker.procore; }
          if (has(fields, Marker.Field.CDELinks)) { sm.cde_links = sc.prev_marker.cde_links; }
          if (has(fields, Marker.Field.Prop)) { sm.prop = sc.prev_marker.prop; }
        }
      }

      // A difference comment that changes Camera, Snapshot or Sheet may be followed directly by a
      // Markups comment. That comment is folded into the state and returned as the real comment.
      if (comment is Marker.DiffComment && finded_comment_index + 1 < comments.Count)
      {
        Marker.DiffComment dc = (Marker.DiffComment)comment;
        if ((dc.Fields & (Marker.Field.Camera | Marker.Field.Snapshot | Marker.Field.Sheet)) != 0)
        {
          SMarker.Comment sc = comments[finded_comment_index + 1];
          if (sc.type == SMarker.Comment.CommentType.Markups)
          {
            sm.markups = sc.markups;
            sm.markups_comment_guid = sc.guid;
            sm.markups_comment_GUID = sc.GUID;
            // The caller is meant to use this Markups comment in place of the one it passed in, as
            // the parameter documentation says. The state returned already includes both.
            realComment = Marker.Comment.create(comments[finded_comment_index + 1]);
            return new Marker(sm, false, true);
          }
        }
      }


      // With a target comment, the markups are taken from the nearest Markups comment at or before
      // it, searching backwards.
      if (comment != null)
      {
        for (int k = finded_comment_index; k >= 0; k--)
        {
          SMarker.Comment sc = comments[k];
          if (sc.type == SMarker.Comment.CommentType.Markups)
          {
            sm.markups = sc.markups;
            sm.markups_comment_guid = sc.guid;
            sm.markups_comment_GUID = sc.GUID;
            break;
          }
        }
      }
      else
      {
        // With no target, the state is the initial one, so the earliest Markups comment in the
        // list is used.
        foreach (SMarker.Comment sc in comments)
        {
          if (sc.type == SMarker.Comment.CommentType.Markups)
          {
            sm.markups = sc.markups;
            sm.markups_comment_guid = sc.guid;
            sm.markups_comment_GUID = sc.GUID;
            break;
          }
        }
      }

      // Reached when no merged-markups case applied; markups stay unchanged if no Markups comment
      // was found.
      return new Marker(sm, false, true);
    }




    /// <summary>
    /// Returns the union of the fields changed strictly after the earlier of the two comments, up
    /// to and including the later one. The order of the arguments does not matter. Equal comments,
    /// comments not found, or a marker that is not loaded give None.
    /// </summary>
    public Marker.Field GetChanges(Marker marker, Marker.Comment c0, Marker.Comment c1)
    {
      if (projectReference == null || marker == null || c0 == null || c1 == null || c0.GUID == c1.GUID) return Marker.Field.None;
      if (markersMap.ContainsKey(marker.GUID) == false) return Marker.Field.None;

      // Works on the marker's loaded orderComments, not on the cache list that GetState uses.
      List<Marker.Comment> comments = marker.orderComments;

      int index0 = comments.FindIndex(c => c.GUID == c0.GUID);
      int index1 = comments.FindIndex(c => c.GUID == c1.GUID);

      if (index0 == -1 || index1 == -1) return Marker.Field.None;

      // Swaps the indices so the range always runs forward in time.
      if (index0 > index1)
      {
        int x = index0;
        index0 = index1;
        index1 = x;
      }

      Marker.Field result = Marker.Field.None;

      // Example: indices 1 and 3 cover the comments at 2 and 3. The comment at index 1 is excluded
      // because it is the starting state.
      for (int k = index0 + 1; k <= index1; k++)
      {
        Marker.Comment c = comments[k];
        // A Markups comment carries no difference mask, so it adds only the Markups flag.
        if (c is Marker.DiffComment) result |= ((Marker.DiffComment)c).Fields;
        else if (c is Marker.MarkupsComment) result |= Marker.Field.Markups;
      }

      return result;
    }




    /// <summary>
    /// Starts a local operation: stamp it, let the cache execute it, then release the image streams
    /// it held. Cloud projects then begin uploading.
    /// </summary>
    void beginOperation(SMarkerOperation op, SMarker cache_marker = null)
    {
      // created is UTC shifted by LocalClockOffset seconds, the same correction applied wherever
      // ralveto.Utils.LocalClockOffset is used.
      op.created = DateTime.UtcNow.AddSeconds(ralveto.Utils.LocalClockOffset);
      cache.OperationExec(op, cache_marker);
      // Streams are disposed only after OperationExec, so the cache can read the snapshot and
      // comment data first.
      disposeStreams(op);

      // The false argument is passed to uploadStep unchanged. Local projects skip the upload.
      if (projectReference.IsCloudProject()) uploadStep(false);
    }


    /// <summary>
    /// Releases the image data streams of an operation and nulls them. A second call finds nulls
    /// and does nothing, so beginOperation and endOperation can both call it.
    /// </summary>
    void disposeStreams(SMarkerOperation op)
    {
      // Only Add and Change operations carry a marker snapshot with streams.
      if ((op.code == SMarkerOperation.Code.Add || op.code == SMarkerOperation.Code.Change) && op.in_marker != null && op.in_marker.snapshot != null)
      {
        if (op.in_marker.snapshot.data_original != null)
        {
          try
          {
            op.in_marker.snapshot.data_original.Dispose();
          }
          catch { }
          // The field is nulled even if Dispose threw, because exceptions from Dispose are ignored
          // here.
          op.in_marker.snapshot.data_original = null;
        }
        if (op.in_marker.snapshot.data_small != null)
        {
          try
          {
            op.in_marker.snapshot.data_small.Dispose();
          }
          catch { }
          op.in_marker.snapshot.data_small = null;
        }
      }

      // AddComments carries one pair of data streams for each comment being added.
      if (op.code == SMarkerOperation.Code.AddComments && op.in_comments != null)
      {
        foreach (SMarker.Comment sc in op.in_comments)
        {
          if (sc.data_original != null)
          {
            try
            {
              sc.data_original.Dispose();
            }
            catch { }
            sc.data_original = null;
          }
          if (sc.data_small != null)
          {
            try
            {
              sc.data_small.Dispose();
            }
            catch { }
            sc.data_small = null;
          }
        }
      }
    }


    /// <summary>
    /// Entry point for an operation pushed from the server. Read-only or unloaded projects ignore
    /// it. It is tagged Remote and this project's reference before it is processed.
    /// </summary>
    public void RemoteMarkerOperation(SMarkerOperation op)
    {

      // IsReadOnly blocks remote changes too, not just local edits.
      if (projectReference == null || IsReadOnly()) return;

      op.projectReference = projectReference;
      op.src = SMarkerOperation.Src.Remote;

      // Tag operations take their own path and never reach endOperation from here.
      switch (op.code)
      {
        case SMarkerOperation.Code.AddTags:
        case SMarkerOperation.Code.EditTags:
        case SMarkerOperation.Code.DelTags:
          endOperationTags(op);
          return;
      }

      // The local db_id of a loaded marker with the same GUID is copied onto the incoming marker
      // data.
      if (op.in_marker != null)
      {
        Marker m = GetLoaded(op.in_marker.GUID);
        if (m != null) op.in_marker.db_id = m.db_id;
      }

      if (op.out_marker != null)
      {
        Marker m = GetLoaded(op.out_marker.GUID);
        if (m != null) op.out_marker.db_id = m.db_id;
        // fromStorage is applied to out_marker and out_comments before use.
        op.out_marker.fromStorage();
      }

      if (op.out_comments != null)
        SMarker.fromStorage(op.out_comments);


      // While a sync list is executing, remote operations are only queued in
      // cacheOpInExecSyncList, which is created on first use.
      if (syncList_execute)
      {
        if (cacheOpInExecSyncList == null) cacheOpInExecSyncList = new List<SMarkerOperation>();
        cacheOpInExecSyncList.Add(op);
      }
      else
      {

        // Remote comments are dropped for markers that are not loaded, and queued for markers that
        // are syncing their comments.
        if (op.code == SMarkerOperation.Code.AddComments)
        {
          if (op.in_marker == null) return;
          Marker m = GetLoaded(op.in_marker.GUID);
          if (m == null) return;

          if (m.IsExecSyncComments)
          {
            if (m.cacheCommentsInExecSyncComments == null) m.cacheCommentsInExecSyncComments = new List<SMarkerOperation>();
            m.cacheCommentsInExecSyncComments.Add(op);
            return;
          }

          // When the last requested comment order differs from the last order, the comments are
          // not inserted. Only the unread count, in memory and in the cached body, and the header
          // are updated.
          if (m.LastRequestOrderComments != m.LastOrderComments)
          {
            if (op.out_comments != null)
            {
              int new_unread_comments = 0;
              foreach (var c in op.out_comments) if (! UserInfo.IsUserEmailSameAsCurrent(c.author)) new_unread_comments++;
              m.UnreadComments += new_unread_comments;
              var sm = cache.GetBody(op.in_marker.GUID, op.in_marker.db_id);
              sm.unread_comments += new_unread_comments;
              cache.SaveChangesBody(sm);

              m.updateCommentedUpdated(op.out_comments);
              postOnMarkerChanged(m, Marker.Field.Header);
            }
            return;
          }
        }

        // Remote operations are always treated as successful.
        endOperation(ResultInfo.Ok, op);
      }
    }



    /// <summary>
    /// Stores res as the operation's result before the shared completion logic runs.
    /// </summary>
    void endOperation(ResultInfo res, SMarkerOperation op)
    {
      op.result = new SMarkerOperation.Result(res);
      endOperation(op);
    }



    /// <summary>
    /// Applies a finished operation to the in-memory markers and raises events. It also handles
    /// follow-up deletes or fetches, which may recurse into endOperation or start beginOperation.
    /// </summary>
    void endOperation(SMarkerOperation op)
    {
      // An operation that belongs to a different project reference is ignored entirely, including
      // the cache update.
      if (object.Equals(projectReference, op.projectReference) == false) return;
      ResultInfo resInfo = op.ResInfo;

      // The cache is told the operation is complete before any in-memory change, whether it
      // succeeded or not.
      cache.OperationComplete(op);
      disposeStreams(op);

      Marker marker = null;
      if (op.in_marker != null) marker = GetLoaded(op.in_marker.GUID);

      if (resInfo.IsOk)
      {
        List<Marker.Comment> loaded_comments = null;
        Marker.Field changed_fields = Marker.Field.None;

        // A successful Add or Get for a marker that is not loaded creates it, unless the current
        // user may not see it.
        if (marker == null && (op.code == SMarkerOperation.Code.Add || op.code == SMarkerOperation.Code.Get))
        {
          marker = new Marker(op.in_marker, true, false);
          if (op.out_marker != null) marker.@from(op.out_marker, true, false, false, false, false, false);

          // Users without ManageProjectRights skip markers that isAvailable rejects. Nothing is
          // added to the map, list or events.
          if (! IsEnable(marker, Marker.OP.ManageProjectRights) && marker.isAvailable(IsEnable(marker, Marker.OP.ViewPublicIssue), IsOwner) == false)
          {
            return;
          }

          // A new marker counts as unread unless the current user is its author.
          marker.Unread = ! UserInfo.IsUserEmailSameAsCurrent(marker.Author);
          marker.isPosted = true;

          // markersMap and markersList are kept in step: both are added to here and both are
          // removed from on Delete.
          markersMap.Add(marker.GUID, marker);
          markersList.Add(marker);

          if (addTags(marker.Tags)) postOnTagsChanged();
          if (enable_events && OnMarkersAdded != null) { var l = new List<Marker>(1); l.Add(marker); postOnMarkersAdded(l); }
          addProps(marker, true);
        }
        else if (marker != null)
        {
          // From here on the marker is already loaded.
          switch (op.code)
          {
            case SMarkerOperation.Code.Add:
              if (op.out_marker != null)
              {
                marker.@from(op.out_marker, true, false, false, false, false, false);
                marker.fromWebDefaults(op.out_marker);
              }
              // isPosted is true only while the cache has no logged local change for this GUID.
              marker.isPosted = !cache.existLogMarkerChange(marker.GUID);
              if (addTags(marker.Tags)) postOnTagsChanged();
              if (enable_events && OnMarkersAdded != null) { var l = new List<Marker>(1); l.Add(marker); postOnMarkersAdded(l); }
              break;


            case SMarkerOperation.Code.Get:
            case SMarkerOperation.Code.Change:
              // Properties are updated from the server copy only for remote results.
              if (op.src == SMarkerOperation.Src.Remote && op.out_marker != null)
              {
                changeProps(marker, op.out_marker, true, enable_events);
              }

              // in_marker is merged first and then out_marker, so server values win. The change
              // event fires only if either merge reported changed fields.
              changed_fields |= marker.@from(op.in_marker, true, false, false, false, false, false);
              if (op.out_marker != null)
              {
                changed_fields |= marker.@from(op.out_marker, true, false, false, false, false, false);
              }
              marker.isPosted = ! cache.existLogMarkerChange(marker.GUID);
              if (addTags(marker.Tags)) postOnTagsChanged();
              if (changed_fields != Marker.Field.None) postOnMarkerChanged(marker, changed_fields);

              break;

            case SMarkerOperation.Code.Delete:

              // Props are removed from the same marker taken out of the map and list.
              markersMap.Remove(marker.GUID);
              markersList.Remove(marker);

              delProps(marker, true);

              postOnMarkerDeleted(marker);
              break;

            case SMarkerOperation.Code.Readed:
              break;

            case SMarkerOperation.Code.AddComments:
              bool currentMarkerAddedComments = false;
              if (op.out_comments != null)
              {
                currentMarkerAddedComments = IsCurrentMarker(marker);
                loaded_comments = marker.insertComments(op.out_comments, currentMarkerAddedComments);
              }

              // Results are matched to comments by position, and only when the counts agree. Each
              // comment whose own result failed is removed again.
              if (op.in_comments != null && op.results != null && op.in_comments.Count == op.results.Count)
              {
                for (int k = 0, k_end = op.in_comments.Count; k < k_end; k++)
                {
                  if (! op.results[k].ResInfo.IsOk) marker.removeComment(op.in_comments[k]);
                }
              }

              // Unread counts grow only for remote comments written by someone else. Null entries
              // are skipped.
              if (op.src == SMarkerOperation.Src.Remote && op.out_comments != null)
              {
                int new_unread_comments = 0;
                foreach (var c in op.out_comments)
                {
                  if (c == null) continue;
                  if (! UserInfo.IsUserEmailSameAsCurrent(c.author)) new_unread_comments++;
                }
                marker.UnreadComments += new_unread_comments;
              }

              if (loaded_comments != null)
              {
                postOnMarkerAddedComments(marker);
                if (currentMarkerAddedComments) postOnCurrentMarkerAddedComments(marker, loaded_comments);
              }
              postOnMarkerChanged(marker, Marker.Field.Header);
              break;

            case SMarkerOperation.Code.ReadedComments:
              break;
          }
        }



        // After any successful remote operation on a marker, the unread-comment totals for all
        // markers are recomputed.
        if (op.src == SMarkerOperation.Src.Remote && marker != null)
        {
          updateMarkersUnreadedComments();
        }




        // A successful Change may also alter who can see the marker.
        if (op.code == SMarkerOperation.Code.Change)
        {
          // The value depends only on ViewPublicIssue, checked with no marker.
          bool owner = IsEnable((Marker)null, Marker.OP.ViewPublicIssue);

          if (marker != null)
          {
            // The change hid the marker from this user, so a synthetic remote Delete, flagged
            // delete_not_available, is fed back through endOperation.
            if (! IsEnable(marker, Marker.OP.ManageProjectRights) && marker.isAvailable(owner, IsOwner) == false)
            {
              SMarker sm = new SMarker() { db_id = marker.db_id, GUID = marker.GUID };
              sm.update_guid();
              SMarkerOperation mop = new SMarkerOperation() { projectReference = projectReference, code = SMarkerOperation.Code.Delete, in_marker = sm, src = SMarkerOperation.Src.Remote, delete_not_available = true };
              endOperation(ResultInfo.Ok, mop);
            }
          }
          else if (op.src == SMarkerOperation.Src.Remote)
          {
            // For a remote change to a marker that is not loaded, a temporary marker is built only
            // to read the changed fields.
            marker = new Marker(new Marker.NewArgs());
            changed_fields |= marker.@from(op.in_marker, true, false, false, false, false, false);
            if(op.out_marker != null) changed_fields |= marker.@from(op.out_marker, true, false, false, false, false, false);

            bool loadingRequired = false;

            // Visibility set to All triggers loading only when the user has ViewPublicIssue.
            if ((changed_fields & Marker.Field.Visibility) != 0L & owner)
            {
              if (marker.Visibility == Marker.VisibilityEnum.All) loadingRequired = true;
            }

            if ((changed_fields & Marker.Field.Assigned) != 0)
            {
              if (UserInfo.IsUserEmailSameAsCurrent(marker.Assigned)) loadingRequired = true;
            }

            if ((changed_fields & Marker.Field.Watchers) != 0)
            {
              // The marker must be loaded if the current user is the assignee or is among the
              // watchers.
              foreach (string sss in marker.Watchers) if (UserInfo.IsUserEmailSameAsCurrent(sss))
                {
                  loadingRequired = true;
                  break;
                }
            }

            // Loading is a new Get operation. Its endOperation then takes the "not loaded" branch
            // above and adds the marker.
            if (loadingRequired)
            {
              SMarker sm = new SMarker() { db_id = marker.db_id, GUID = marker.GUID };
              sm.update_guid();
              SMarkerOperation mop = new SMarkerOperation() { projectReference = projectReference, code = SMarkerOperation.Code.Get, in_marker = sm };
              beginOperation(mop, null);
            }
          }
        }
      }
      else // !IsOk
      {
        // Failures are undone only for locally-originated operations on loaded markers. Remote
        // failures change nothing.
        if (marker != null && op.src != SMarkerOperation.Src.Remote)
        {
          switch (op.code)
          {
            // A failed local Add removes the marker again through a synthetic remote Delete.
            case SMarkerOperation.Code.Add:
              {
                SMarker sm = new SMarker() { db_id = marker.db_id, GUID = marker.GUID };
                sm.update_guid();
                SMarkerOperation mop = new SMarkerOperation() { projectReference = projectReference, code = SMarkerOperation.Code.Delete, in_marker = sm, src = SMarkerOperation.Src.Remote };
                endOperation(ResultInfo.Ok, mop);
              }
              break;


            // A failed local Change fetches the marker from the server again to restore its state.
            case SMarkerOperation.Code.Change:
              {
                SMarker sm = new SMarker() { db_id = marker.db_id, GUID = marker.GUID };
                sm.update_guid();
                SMarkerOperation mop = new SMarkerOperation() { projectReference = projectReference, code = SMarkerOperation.Code.Get, in_marker = sm };
                beginOperation(mop, null);

                marker.isPosted = !cache.existLogMarkerChange(marker.GUID);
              }
              break;

            // Failed comments are removed, and listeners get the added-comments events with an
            // empty list so views refresh.
            case SMarkerOperation.Code.AddComments:
              if (op.in_comments != null)
              {
                marker.removeComments(op.in_comments);
                if (enable_events && OnMarkerAddedComments != null)
                {
                  List<Marker.Comment> loaded_comments = new List<Marker.Comment>(0);
                  postOnMarkerAddedComments(marker);
                  if (IsCurrentMarker(marker)) postOnCurrentMarkerAddedComments(marker, loaded_comments);
                }
              }
              break;
          }
        }
      }



      // After a local Change, success or failure, uploadingFieldsUpdate is called for the loaded
      // marker.
      if (op.src != SMarkerOperation.Src.Remote && op.code == SMarkerOperation.Code.Change && op.in_marker != null)
      {
        Marker m = GetLoaded(op.in_marker.GUID);
        if (m != null)
        {
          uploadingFieldsUpdate(m);
        }
      }



      return;
    }

    /// <summary>
    /// Sets each field timestamp that has been set, meaning not DateTime.MinValue, to the marker's
    /// created time. Unset timestamps stay MinValue.
    /// </summary>
    void resetTimes(SMarker sm)
    {
      if (sm.t_reporter != DateTime.MinValue) sm.t_reporter = sm.created;
      if (sm.t_lines != DateTime.MinValue) sm.t_lines = sm.created;
      if (sm.t_title != DateTime.MinValue) sm.t_title = sm.created;
      if (sm.t_status != DateTime.MinValue) sm.t_status = sm.created;
      if (sm.t_priority != DateTime.MinValue) sm.t_priority = sm.created;
      if (sm.t_watchers != DateTime.MinValue) sm.t_watchers = sm.created;
      if (sm.t_visibility != DateTime.MinValue) sm.t_visibility = sm.created;
      if (sm.t_tags != DateTime.MinValue) sm.t_tags = sm.created;
      if (sm.t_deadline != DateTime.MinValue) sm.t_deadline = sm.created;
      if (sm.t_assigned != DateTime.MinValue) sm.t_assigned = sm.created;
      if (sm._t_camera != DateTime.MinValue) sm._t_camera = sm.created;
      if (sm._t_bind3d != DateTime.MinValue) sm._t_bind3d = sm.created;
      if (sm._t_snapshot != DateTime.MinValue) sm._t_snapshot = sm.created;
      if (sm._t_selections != DateTime.MinValue) sm._t_selections = sm.created;
      if (sm._t_selection_names != DateTime.MinValue) sm._t_selection_names = sm.created;
      if (sm._t_visual_operations != DateTime.MinValue) sm._t_visual_operations = sm.created;
      if (sm._t_sectioncuts != DateTime.MinValue) sm._t_sectioncuts = sm.created;
      if (sm._t_sheet != DateTime.MinValue) sm._t_sheet = sm.created;
      if (sm.t_compare_sheet != DateTime.MinValue) sm.t_compare_sheet = sm.created;
      if (sm._t_clash != DateTime.MinValue) sm._t_clash = sm.created;
      if (sm._t_vis_select != DateTime.MinValue) sm._t_vis_select = sm.created;
      if (sm._t_color_select != DateTime.MinValue) sm._t_color_select = sm.created;
      if (sm._t_phase_select != DateTime.MinValue) sm._t_phase_select = sm.created;
      if (sm.t_internal_properties != DateTime.MinValue) sm.t_internal_properties = sm.created;
      if (sm.t_stamp_color != DateTime.MinValue) sm.t_stamp_color = sm.created;
      if (sm.t_stamp_abbr != DateTime.MinValue) sm.t_stamp_abbr = sm.created;
      if (sm.t_stamp_scale != DateTime.MinValue) sm.t_stamp_scale = sm.created;
      if (sm.t_pin != DateTime.MinValue) sm.t_pin = sm.created;
      if (sm.t_cde_links != DateTime.MinValue) sm.t_cde_links = sm.created;
      if (sm._t_rclash != DateTime.MinValue) sm._t_rclash = sm.created;
      if (sm._t_prop != DateTime.MinValue) sm._t_prop = sm.created;
    }
  }
}

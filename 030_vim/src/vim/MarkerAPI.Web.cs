using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using amazon.lib;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using ralveto;
using System.Linq;

#if SERVER
using System.Net.Sockets;
using vim.server;
#else
#endif

// Marker API

namespace vim
{
  public partial class MarkerAPI
  {
    public partial class Cache
    {
      internal sealed partial class ConfirmedOperation {
        internal SMarkerOperation op;
        internal Cache cache;
        internal ResultInfo ApplyToCache(SQLiteConnection dbc) {
          // Подтвержденноая операция, надо внести изменения в КЭШ
          if (op.ResInfo.IsOk)
          {
            switch (op.code)
            {
              case SMarkerOperation.Code.GetChanges:
                if (op.tags != null)
                {
                  if (cache.addTags(op.tags))
                    cache.saveTags(dbc);
                }
                List<SMarker> toDelMarkers = new List<SMarker>();
                if (op.out_markers != null)
                  foreach (var om in op.out_markers)
                  {
                    var m = cache.GetBody(om.GUID, om.db_id);
                    if (om.status == SMarker.StatusEnum.Deleted)
                    {
                      if (m != null)
                        toDelMarkers.Add(m);
                    }
                    else
                    {
                      if (m != null)
                      {
                        if (m.from(om, true, true, false))
                        {
                          dbc.Update(new dbMarker()
                          {
                            id = m.db_id,
                            guid = m.guid,
                            marker = SMarker.SerializeToBytes(m)
                          });
                        }
                      }
                      else
                      {
                        if (cache.existLogDeleteMarker(dbc, om.GUID))
                          continue;
                        if (om.created == DateTime.MinValue)
                          continue; // недостаточно данных чтобы создать

                        m = new SMarker();
                        m.from(om, true, true, false);
                        if (cache.OnlyMem)
                        {
                          cache.markersMap.Add(m.GUID, m);
                          cache.markersList.Add(m);
                        }
                        else
                        {
                          
                          var mdb = new dbMarker()
                          {
                            guid = m.guid,
                            marker = SMarker.SerializeToBytes(m)
                          };
                          dbc.Insert(mdb);
                          m.db_id = mdb.id;
                          om.db_id = mdb.id; // обновить id в свежем маркере перед повторной сериализацей в код ниже
                        }
                      }

                      if (cache.addTags(m.tags))
                        cache.saveTags(dbc);
                    }
                  }
                if (toDelMarkers.Count > 0)
                  cache.delete(dbc, toDelMarkers);
                // вернуть результат
                return cache.OnlyMem ? new ResultInfo(Result.NoChanges) : ResultInfo.Ok;
              default:
                var marker = op.in_marker!=null ? cache.GetBody(op.in_marker.GUID, op.in_marker.db_id) : null;
                if(marker==null && (op.code==SMarkerOperation.Code.Add || op.code==SMarkerOperation.Code.Get))
                {
                  // добавляем, этого маркера нет в КЭШе

                  marker = new SMarker();
                  marker.from(op.in_marker, true, false, false);
                  if (op.out_marker != null)
                    marker.from(op.out_marker, true, false, false);
                  if (!marker.isAvailable(cache.IsEnable(marker, Marker.OP.ViewPublicIssue, false, false)))
                    return new ResultInfo(Result.NoChanges);// в любом другом случае залить в кэш
                  marker.unread = !UserInfo.IsUserEmailSameAsCurrent(marker.author);
                  if (cache.OnlyMem)
                  {
                    cache.markersMap.Add(marker.GUID, marker);
                    cache.markersList.Add(marker);
                  }
                  else
                  {
                    var mdb = new dbMarker()
                    {
                      guid = marker.guid,
                      marker = SMarker.SerializeToBytes(marker)
                    };
                    dbc.Insert(mdb);
                    marker.db_id = mdb.id;
                    op.in_marker.db_id = mdb.id;
                    if (op.out_marker != null)
                      op.out_marker.db_id = mdb.id;
                  }
                  if (cache.addTags(marker.tags))
                    cache.saveTags(dbc);
                }
                else if (marker != null)
                  switch (op.code)
                  {
                    case SMarkerOperation.Code.Add:
                      // надо присвоить dbid в соответсвии записи маркера по guid
                      if (op.out_marker != null)
                      {
                        marker.from(op.out_marker, true, false, false);
                        marker.fromWebDefaults(op.out_marker);
                        if(!cache.OnlyMem)
                          dbc.Update(new dbMarker()
                          {
                            id = marker.db_id,
                            guid = marker.guid,
                            marker = SMarker.SerializeToBytes(marker)
                          });
                        if (!cache.OnlyMem && op.out_marker.snapshot != null && !String.IsNullOrEmpty(op.out_marker.snapshot.links.original))
                        {
                          // нужно пересчитать маркер у которого есть snapshot
                          cache.FixDiffAndOps(dbc, marker, op);
                        }
                        if (cache.addTags(marker.tags))
                          cache.saveTags(dbc);
                      }
                      break;
                    case SMarkerOperation.Code.Get:
                    case SMarkerOperation.Code.Change:
                      // маркер получен с сервера, надо синхронизировать
                      if (op.src == SMarkerOperation.Src.Remote)
                        marker.from(op.in_marker, true, false, false);
                      if (op.out_marker != null)
                      {
                        marker.from(op.out_marker, true, false, false);
                        if (!cache.OnlyMem && op.out_marker.snapshot != null && !String.IsNullOrEmpty(op.out_marker.snapshot.links.original))
                        {
                          // нужно пересчитать маркер у которого есть snapshot
                          cache.FixDiffAndOps(dbc, marker, op);
                        }
                      }
                      // сохранить маркер в КЭШе
                      if (!cache.OnlyMem)
                        dbc.Update(new dbMarker()
                        {
                          id = marker.db_id,
                          guid = marker.guid,
                          marker = SMarker.SerializeToBytes(marker)
                        });
                      if (cache.addTags(marker.tags))
                        cache.saveTags(dbc);
                      cache.checkModificationIgnored(op);
                      break;
                    case SMarkerOperation.Code.Delete:
                      if (cache.OnlyMem)
                      {
                        cache.markersMap.Remove(marker.GUID);
                        cache.markersList.Remove(marker);
                      }
                      else
                      {
                        dbc.Delete<dbMarker>(marker.db_id);
                        dbc.ExecuteScalar<long>("DELETE FROM MarkerComment WHERE marker_guid == ?", marker.guid);
                        cache.storage.DeleteDir(marker.guid);
                      }
                      if (!op.delete_not_available)
                      {
                        if (cache.clearLogDeletedMarkerAndCheckAdded(dbc, marker))
                        {
                          cache.postLogChanged();
                          return cache.OnlyMem ? new ResultInfo(Result.NoChanges) : ResultInfo.Ok;
                        }
                      }
                      break;
                    case SMarkerOperation.Code.Readed:
                      break;
                    case SMarkerOperation.Code.AddComments:
                      // на сервер отправлено добавление коментариев, надо добавить коментарий в кэш
                      if (op.out_comments != null)
                      {
                        if (cache.OnlyMem)
                          marker.insertComments(op.out_comments);
                        else
                          cache.insertComments(dbc, marker, op.out_comments, true);
                        if (op.src == SMarkerOperation.Src.Remote)
                        {
                          int add_unread = 0;
                          foreach (var cmt in op.out_comments)
                            if (cmt != null && !UserInfo.IsUserEmailSameAsCurrent(cmt.author))
                              add_unread++;
                          marker.unread_comments += add_unread;
                        }
                        foreach(var comment in op.out_comments)
                        {
                          cache.CheckDiffErrors(op, comment);
                        }
                      }
                      if(op.out_empty_diffs != null)
                      {
                        foreach(var empty_diff in op.out_empty_diffs)
                        {
                          cache.CheckDiffErrors(op, empty_diff);
                        }
                      }
                      // сохранить маркер в КЭШе
                      if (op.in_comments != null && op.results != null && op.in_comments.Count == op.results.Count)
                      {
                        int iCount = op.in_comments.Count;
                        bool skfn = false;
                        for (int i = 0; i < iCount; i++)
                          if (!op.results[i].ResInfo.IsOk)
                          {
                            if(cache.OnlyMem)
                              marker.removeComment(op.in_comments[i]);
                            else
                              cache.removeComment(dbc, marker, op.in_comments[i]);
                            if (op.results[i].ResInfo.res != Result.DiffCommentIsEmpty)
                              skfn = true;
                          }
                        if (skfn)
                          cache.ErrorsAdd(op);
                      }
                      if (!cache.OnlyMem && op.src == SMarkerOperation.Src.Remote)
                        dbc.Update(new dbMarker() // сохранить маркер в КЭШе
                        {
                          id = marker.db_id,
                          guid = marker.guid,
                          marker = SMarker.SerializeToBytes(marker)
                        });
                      break;
                    case SMarkerOperation.Code.ReadedComments:
                      break;
                    case SMarkerOperation.Code.GetComments:
                      var changed = false;
                      if (op.out_marker != null)
                      {
                        marker.from(op.out_marker, true, false, false);
                        changed = true;
                      }
                      if(op.out_comments!=null)
                      {
                        if (cache.OnlyMem)
                          marker.insertComments(op.out_comments);
                        else
                          cache.insertComments(dbc, marker, op.out_comments, true);
                      }
                      if (marker.last_request_order_comments != marker.last_order_comments)
                      {
                        marker.last_request_order_comments = marker.last_order_comments;
                        changed = true;
                      }
                      if(changed)
                      {
                        if (!cache.OnlyMem)
                          dbc.Update(new dbMarker() // сохранить маркер в КЭШе
                          {
                            id = marker.db_id,
                            guid = marker.guid,
                            marker = SMarker.SerializeToBytes(marker)
                          });
                      }
                      break;


                  }
                break;
            }
          }
          else
          {
            // обработать ошибки операции
            switch (op.code)
            {
              case SMarkerOperation.Code.Add:
                break;
              case SMarkerOperation.Code.AddComments:
                //остутствует комментарий или маркер
                if (op.in_marker != null && op.in_comments!=null)
                {
                  var marker = cache.GetBody(op.in_marker.GUID, op.in_marker.db_id);
                  if (marker != null) // остутствует комментарий или маркер
                  {
                    if(cache.OnlyMem)
                      marker.removeComments(op.in_comments);
                    else
                      cache.removeComments(dbc, marker, op.in_comments);
                  }
                }
                break;
            }
            if (op.code != SMarkerOperation.Code.Change && (op.result == null || op.result.ResInfo.res != Result.AccessDenied))
            {
              var err = true;
              if (op.result!=null && op.result.ResInfo.res == Result.NoSuchMarker)
              {
                SMarker marker = null;
                if (op.in_marker != null)
                  marker = cache.GetBody(op.in_marker.GUID, op.in_marker.db_id);
                err = marker != null;
              }
              if (err)
                cache.ErrorsAdd(op);
            }
          }

          if(op.db_id!=0 && !cache.OnlyMem)
          {
            var lom = dbc.Find<dbMarkerLog>(op.db_id);
            if (lom != null)
            {
              dbc.Delete<dbMarkerLog>(op.db_id);
              dbc.Delete<dbMarkerLogBody>(op.db_id);
            }
          }
          cache.postLogChanged();
          return cache.OnlyMem ? new ResultInfo(Result.NoChanges) : ResultInfo.Ok;
        }
      }

      public enum ParamType
      {
        MarkersFormat = 1, // кэш маркеров содержит новый формат, старые версии кеша становятся невалидными
        FavoriteAttribsFormat = 2, // кэш избранных аттрибутов
        FilterPresetsFormat = 3, // кэш пресетов фильтров
        PresetsFormat = 4,  // кэш пресетов
        SearchSetsFormat = 5, // кэш наборов поиска
        Tags = 6, // кэш тегов
        Sync = 7, // кэш состояния синхронизации кэша
        Team = 8, // кэш пользователей проекта
        Permissions = 9, // кэш использования продукта, пользовательских прав, и ограничений
        LinkPresetsFormat = 10, // кэш пресетов для ссылок
        AppearSetFormat = 11, // кэш наборов появления
        GuidHomeAppearSet = 12, // кэш guid домашнего набора появления

        SIZE = 32 // не больше Int32, так как xml ns-1 это нормально, а 0-2^63-1 нет
      }

    }

    public class Web
    {
      // стартовая дата для запроса синхронизированных маркеров
      public const string START_SYNC_TIME = "2000-01-01 00:00:00";

    //--- ФАЙЛЫ

      public struct DownloadProjectStorageResult
      {
        public ResultInfo result;
        public byte[] storage; // в случае ошибки будет null
      }

      public virtual void Request_DownloadFile(string url, string outputFileName, Action<ResultInfo> answer, ProgressAsyncInterface progress = null)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections));
      }
      public virtual void Request_DownloadProjectFile(Project project, string cloudFilePath, string outputFilePath, Action<ResultInfo> answer, ProgressAsyncInterface progress = null)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections));
      }

      public virtual bool MarkerOperationEnabled()
      {
        return false;
      }
      public virtual void MarkerOperationEnable(bool enable)
      {

      }
      public virtual bool MarkerWebOperationEnabled()
      {
        return false;
      }
      public virtual void MarkerOperationExec(CancellationToken cancellationToken, SMarkerOperation op, bool force, Action<SMarkerOperation> answer)
      {
        if(answer!=null)
        {
          op.result = new SMarkerOperation.Result(new ResultInfo(Result.NoConnections));
          answer(op);
        }
      }

      public virtual void FilterPresetsOperationExec(MarkerFilterPresetOperation op, Action<ResultInfo, MarkerFilterPresetOperation> answer)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections), op);
      }
      public virtual void PresetsOperationExec(MarkerPresetOperation op, Action<ResultInfo, MarkerPresetOperation> answer)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections), op);
      }
      public virtual void SearchSetsOperationExec(MarkerSearchSetOperation op, Action<ResultInfo, MarkerSearchSetOperation> answer)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections), op);
      }
      public virtual Task<ResultInfo> UploadProjectStorageAsync(Project project, string cloud_path, byte[] storage)
      {
        var tcs = new TaskCompletionSource<ResultInfo>();
        tcs.SetResult(new ResultInfo(Result.NoConnections));
        return tcs.Task;
      }
      public virtual void FavoriteAttribsOperationExec(FavoriteAttribOperation op, Action<ResultInfo, FavoriteAttribOperation> answer)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections), op);
      }
      public virtual void LinkPresetsOperationExec(LinkPresetOperation op, Action<ResultInfo, LinkPresetOperation> answer)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections), op);
      }

      public virtual void AppearSetsOperationExec(AppearSetOperation op, Action<ResultInfo, AppearSetOperation> answer)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections), op);
      }

      public virtual Task<DownloadProjectStorageResult> DownloadProjectStorageAsync(Project project, string cloud_path, CancellationToken cancellationToken)
      {
        var tcs = new TaskCompletionSource<DownloadProjectStorageResult>();
        tcs.SetResult(new DownloadProjectStorageResult()
        {
          result = new ResultInfo(Result.NoConnections),
        });
        return tcs.Task;
      }
      public virtual void Request_ProjectTeam(ProjectReference projectReference, Action<ResultInfo, ProjectReference, List<Project.TeamUser>> answer)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections), projectReference, new List<Project.TeamUser>());
      }
      public virtual void Request_ProjectPermissions(ProjectReference projectReference, Action<ResultInfo, ProjectReference, SPermissions> answer)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections), projectReference, null);
      }

      public virtual void Request_ProjectTags(ProjectReference projectReference, Action<ResultInfo, ProjectReference, List<string>> answer)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections), projectReference, null);
      }

      public virtual void Request_ProcoreCreate(ProjectReference projectReference, string subject, string question, string manager, List<string> marker_guids, Action<ResultInfo, ProjectReference, string> answer)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections), projectReference, null);
      }

      public virtual void Request_ProcoreAttach(ProjectReference projectReference, string rfi_id, List<string> marker_guids, Action<ResultInfo, ProjectReference, string> answer)
      {
        if (answer != null) answer(new ResultInfo(Result.NoConnections), projectReference, null);
      }

      public virtual void AddWebBackgroundListener(Func<bool> listener)
      {
      
      }

      public virtual int MAX_UPLOAD_SIZE() {
        return 67108864; // 64 mega
      }
    }

    public class TaskAttachmentDowload
    {
      internal TaskAttachmentDowload(MarkerAPI api)
      {
        this.api = api;
      }
      private MarkerAPI api;
      public struct Res
      {
        public MarkerAPI api;
        public ResultInfo resInfo;
        public string path;
      }
      public Task<Res> DoAsync(Marker marker, Marker.BaseAttachmentComment attachment, bool small, bool isCopyToTmp = false, ProgressAsyncInterface progress = null)
      {
        var tcs = new TaskCompletionSource<Res>();
        api.RequestAttachment(marker, attachment, small, (resInfo, path) =>
          {
            tcs.SetResult(new Res()
            {
              api = api,
              resInfo = resInfo,
              path = path
            }); 
          }, isCopyToTmp, progress);
        return tcs.Task;
      }
    }
    public class TaskSnapshotDowload
    {
      internal TaskSnapshotDowload(MarkerAPI api)
      {
        this.api = api;
      }
      private MarkerAPI api;
      public struct Res
      {
        public MarkerAPI api;
        public ResultInfo resInfo;
        public string path;
        public string sub_markup;
        public int sub_markup_type;
      }
      public Task<Res> DoAsync(Marker marker, bool small, ProgressAsyncInterface progress = null)
      {
        var tcs = new TaskCompletionSource<Res>();
        api.RequestSnapshot(marker, small, (resInfo, path, sub_markup, sub_markup_type) =>
        {
          tcs.SetResult(new Res()
          {
            api = api,
            resInfo = resInfo,
            path = path,
            sub_markup = sub_markup,
            sub_markup_type = sub_markup_type
          });
        },progress);
        return tcs.Task;
      }
      public Task<Res> DoAsync(Marker marker, Marker.Comment comment, bool small, ProgressAsyncInterface progress = null) {
        var tcs = new TaskCompletionSource<Res>();
        api.RequestSnapshot(marker, comment, small, (resInfo, path, sub_markup, sub_markup_type) => {
          tcs.SetResult(new Res() {
            api = api,
            resInfo = resInfo,
            path = path,
            sub_markup = sub_markup,
            sub_markup_type = sub_markup_type
          });
        }, progress);
        return tcs.Task;
      }
      internal Task<Res> doAsync(Marker marker, Marker.Snapshot snapshot, bool small, ProgressAsyncInterface progress = null)
      {
        var tcs = new TaskCompletionSource<Res>();
        api.requestSnapshot(marker, snapshot, small, (resInfo, path, sub_markup, sub_markup_type) =>
        {
          tcs.SetResult(new Res()
          {
            api = api,
            resInfo = resInfo,
            path = path,
            sub_markup = sub_markup,
            sub_markup_type = sub_markup_type,
          });
        }, progress);
        return tcs.Task;
      }
    }
    public class TaskVisualOperationsDowload
    {
      private MarkerAPI api;
      public struct Res
      {
        public MarkerAPI api;
        public ResultInfo resInfo;
        public string path;
      }
      public Task<Res> DoAsync(Marker marker, SMarker.VisualOperations vo, ProgressAsyncInterface progress = null)
      {
        var tcs = new TaskCompletionSource<TaskVisualOperationsDowload.Res>();
        api.requestVisualOperationsFile(marker, vo, (resInfo, path) =>
        {
          tcs.SetResult(new TaskVisualOperationsDowload.Res()
          {
            api = api,
            resInfo = resInfo,
            path = path
          });
        }, progress);
        return tcs.Task;
      }
      public Task<Res> DoAsync(Marker marker, SMarker.VisualOperations vo, CancellationToken cancelToken)
      {
        var progress = new ProgressAsync(null, false);
        cancelToken.Register(() =>
        {
          progress.CancelRequest();
        });
        var tcs = new TaskCompletionSource<TaskVisualOperationsDowload.Res>();
        api.requestVisualOperationsFile(marker, vo, (resInfo, path) =>
        {
          tcs.SetResult(new TaskVisualOperationsDowload.Res()
          {
            api = api,
            resInfo = resInfo,
            path = path
          });
        }, progress);
        return tcs.Task;
      }
      public TaskVisualOperationsDowload(MarkerAPI api)
      {
        this.api = api;
      }
    }

    internal class TaskCDELinkDowload
    {
      private MarkerAPI api;
      public struct Res
      {
        public MarkerAPI api;
        public ResultInfo resInfo;
        public string path; // ссылка на путь в файловой системе
        public Project.CDEsCache.FileExt fileExt; // в случае ошибки будет null
      }
      public Task<Res> DoAsync(Marker.CDELink link, Project.CDELink.FileDownloadSrc src, ProgressAsyncInterface progress = null, long max_size = -1)
      {
        var tcs = new TaskCompletionSource<Res>();
        api.RequestCDELink(link, src, (resInfo, path, fileExt) => 
          tcs.SetResult(new Res()
          {
            api = api, 
            resInfo = resInfo,
            path = path,
            fileExt = fileExt
          }),
          progress, max_size);
        return tcs.Task;
      }
      internal TaskCDELinkDowload(MarkerAPI api)
      {
        this.api = api;
      }

    }


    public struct BindTransform
    {
      public Transform_d toLocal, toWorld;
      public Transform_d offset;
      public BindTransform(ralveto.Project prj)
      {
        toLocal = null;
        toWorld = null;
        if (prj != null)
          offset = prj.bind3D.projectOffset;
        else
          offset = Transform_d.CreateIdentity();
      }
      public BindTransform(bool _unused_)
      {
        toLocal = null;
        toWorld = null;
        var prj = Marker.api.project;
        if (prj != null)
          offset = prj.bind3D.projectOffset;
        else
          offset = Transform_d.CreateIdentity();
      }
    }

    public partial class TaskExportFile
    {
      private MarkerAPI api;
      private Action<MarkerAPI, Operation, ResultInfo, Action<bool?>> requestSkip;
      private ProgressAsyncInterface progress;
      private bool cancel_request;
      private TaskCompletionSource<bool?> tcs_current;
      public void SetLoadFullCacheSettings(LoadFullCahceAndGCSettings loadFullCacheSettings)
      {
        this.loadFullCacheSettings = loadFullCacheSettings;
      }
    }

  } // class MarkerAPI

} // namespace vim

#if DORVILIN
namespace BribeRo 
{
  using amazon.lib;
  using DorviLin;
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using ralveto;
  using vim;

  public partial class AppShareGUIMaster : AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter {

    public partial class ImportSheduler {
      public enum State {
        Start,
        Task,
        Timeout,
        Sleep,
        Ended,
      }
      State CurrentState = State.Ended;
      HashSet<String> startedTaskSet = new HashSet<string>();

      void login() {
        SLog.Write(string.Format("ImportSheduler.Stage: login"));
        THIS.showMarkersWindow(IntPtr.Zero, null);
        App.THIS.markersWindow.show_login((App.ResultExt res_login) => {
          if(App.THIS.markersWindow != null) {
            App.THIS.markersWindow.Close();
            App.THIS.markersWindow = null;
          }
          if(res_login.resInfo.res == Result.not_logged_in) {
            App.ShareGUI.launchViewer(new ProjectReference(string.Empty), string.Empty, (ResultInfo resInfo, AppViewerMirrorClient viewer) => {
              Exec(true);
            });
          } else {
            Exec(true);
          }
        });
      }
      public ImportSheduler(AppShareGUIMaster _THIS, Action<byte[]> onEnd) {
        THIS = _THIS;
        _onEnd = onEnd;
      }
      public void Begin(bool activateGUI) {
        wfDB = new WorkingFolderDB();

        CurrentState = State.Start;
        checkLongMarker = true; 

        SLog.Write(string.Format("ImportSheduler.Stage: wait login"));
        THIS.webShareOnlineRequestState(() => {
          if(vim.UserInfo.IsLogin || !activateGUI) {
            Exec(activateGUI);
            return;
          }
          if(vim.UserInfo.IsLoginTemporaty) {
            THIS.launchViewer(new ProjectReference(string.Empty), null, (amazon.lib.ResultInfo res, AppViewerMirrorClient viewer) => {
              checkLogin();
              doEnd();
            });
          } else {
            login();
          }
        });
      }
      bool IsEnded { get { return _onEnd == null; } }
      void doEnd(byte[] responce = null) {
        Action<byte[]> end = _onEnd;
        _onEnd = null;

        if(wfDB != null) {
          wfDB.Dispose();
          wfDB = null;
        }
        CurrentState = State.Ended;
        end(responce);
      }
      void tryEnd(DateTime tWakeup) {
        MsgArg msgw = new MsgArg();
        msgw.asUInt64 = new MsgArgUInt64(){ val = (ulong)tWakeup.Ticks };

        byte[] snd_arg_struct = MsgArg.SerializeToBytes(msgw);
        doEnd(snd_arg_struct);
      }
      void tryEnd() {
        if(App.THIS.nightWindow == null || !App.THIS.nightWindow.IsVisible) {
          doEnd();
        } else {
          CurrentState = State.Sleep;
        }
      }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    struct BITMAPFILEHEADER {
      /// <summary>
      /// Specifies the file type. This member must be the BM.
      /// </summary>
      public static readonly short BM = 0x4D42;
      public short bfType;
      public int bfSize;
      public short bfReserved1;
      public short bfReserved2;
      public int bfOffBits;
    }

    public static class BinaryStructConverter
    {
      public static T FromByteArray<T>(byte[] bytes) where T : struct
      {
        IntPtr ptr = IntPtr.Zero;
        try
        {
          int size = Marshal.SizeOf(typeof(T));
          ptr = Marshal.AllocHGlobal(size);
          Marshal.Copy(bytes, 0, ptr, size);
          object obj = Marshal.PtrToStructure(ptr, typeof(T));
          return (T)obj;
        }
        finally
        {
          if (ptr != IntPtr.Zero)
            Marshal.FreeHGlobal(ptr);
        }
      }

      public static byte[] ToByteArray<T>(T obj) where T : struct
      {
        IntPtr ptr = IntPtr.Zero;
        try
        {
          int size = Marshal.SizeOf(typeof(T));
          ptr = Marshal.AllocHGlobal(size);
          Marshal.StructureToPtr(obj, ptr, true);
          byte[] bytes = new byte[size];
          Marshal.Copy(ptr, bytes, 0, size);
          return bytes;
        }
        finally
        {
          if (ptr != IntPtr.Zero)
            Marshal.FreeHGlobal(ptr);
        }
      }
    }

    void loadMarkers(ralveto.Project project, Action<RPC.Result, ResultInfo> answer) {
      int try_counter = 0;
      var syncedResult = ResultInfo.Ok;
      ralveto.ProgressAsyncInterface lockProgress = null;
      bool syncedMarkers = false;
      bool syncedPresets = false;

      void openAndAnswer() {
        var res = Marker.api.OpenProject(project.GetProjectReference(), project, true, false, true, true);
        if(!res.IsOk) {
          res = new ResultInfo(res.res, "Can't open markers project");
          DorviLin.SLog.Write(res.ToString());
          answer(RPC.Result.Ok, res);
          return;
        }
        answer(RPC.Result.Ok, ResultInfo.Ok);
      }

      void syncComments() {
        if(syncedResult.IsOk) {
          Marker.api.SyncMarkersComments(null, (ResultInfo comments_sync_res, int comments_percent) => {
            if(comments_sync_res.IsOk) {
              if(comments_percent == 100) {
                Marker.api.CloseProject();
                lockProgress.CancelRequest();
                openAndAnswer();
              }
            } else {
              Marker.api.CloseProject();
              lockProgress.CancelRequest();
              DorviLin.SLog.Write(comments_sync_res.ToString());
              answer(RPC.Result.Ok, comments_sync_res);
            }
          });
          return;
        }
        Marker.api.CloseProject();
        lockProgress.CancelRequest();
        DorviLin.SLog.Write(syncedResult.ToString());
        answer(RPC.Result.Ok, syncedResult);
      }

      void syncLists() {
        Marker.api.SyncList((ResultInfo sync_res, int percent) => {
          if(sync_res.IsOk) {
            if(percent == 100) {
              syncedMarkers = true;
              if(syncedPresets) {
                syncComments();
              }
            }
          } else {
            syncedResult = sync_res;
            syncedMarkers = true;
            if(syncedPresets) {
              syncComments();
            }
          }
        }, true);

        Marker.api.Presets.SyncList((ResultInfo sync_res) => {
          if(!sync_res.IsOk) {
            syncedResult = sync_res;
          }
          syncedPresets = true;
          if(syncedMarkers) {
            syncComments();
          }
        }, true);
      }

      void openAndSync() {
        if(project.IsLocal) {
          lockProgress.CancelRequest();
          openAndAnswer();
          return;
        }
        var res = Marker.api.OpenProject(project.GetProjectReference(), project, false);
        if(!res.IsOk) {
          lockProgress.CancelRequest();
          res = new ResultInfo(res.res, "Can't open markers project");
          DorviLin.SLog.Write(res.ToString());
          answer(RPC.Result.Ok, res);
          return;
        }
        syncLists();
      }

      void flushViewer(AppViewerMirrorClient viewer) {
        ralveto.ProgressAsyncInterface lockViewerProgress = null;
        lockViewerProgress = viewer.rpc.requestLock("rpcFlushMarkesCache", null, (prs, peerId) => {
        }, (prs) => {
        }, (prs, peerId) => {
        }, (res) => {
          if(res != RPC.Result.Ok) {
            MainThreadActions.Add(() => {
              if(lockViewerProgress == null || !lockViewerProgress.isCancelRequest()) {
                DorviLin.SLog.Write(string.Format("getFromViewer: rpc.error: {0}", res.ToString()));
                answer(res, ResultInfo.Ok);
              }
            });
          }
        }, (prs, message) => {
          if("viewer_busy".Equals(message)) {
            prs.CancelRequest();
            if(try_counter < 3) {
              try_counter++;
              MainThreadActions.Add(0.5, requestLock);
            } else {
              var resInfo = new ResultInfo(Result.viewer_busy, "Viewer busy");
              DorviLin.SLog.Write(string.Format("getFromViewer: {0}", resInfo));
              answer(RPC.Result.Ok, resInfo);
            }
          } else if("sync_error".Equals(message)) {
            prs.CancelRequest();
            var resInfo = new ResultInfo(Result.viewer_sync_error, "Viewer: sync issues error");
            DorviLin.SLog.Write(string.Format("getFromViewer: {0}", resInfo));
            answer(RPC.Result.Ok, resInfo);
          } else if("flushed".Equals(message)) {
            MainThreadActions.Add(() => {
              prs.CancelRequest();
              openAndAnswer();
            });
          }
        });
      }

      void requestLock() {
        string folderName = project.GetProjectReference().FolderName;
        lockProgress = appShare.rpc.requestLock("rpcLockHostProject", MsgArg.SerializeToBytes(new MsgArg(){ asString = folderName }),
          (prs, peerId) => {
            MainThreadActions.Add(() => {
              if(prs.isCancelRequest()) return;

              var viewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
              prs.CancelRequest();
              if(viewer != null && (string.IsNullOrEmpty(viewer.config.custom_id) || viewer.config.custom_id == "EDITOR")) {
                flushViewer(viewer);
                return;
              }
              var resInfo = new ResultInfo(Result.viewer_busy, "project locked not viewer process");
              DorviLin.SLog.Write(string.Format("loadMarkers.requestLock: {0}", resInfo));
              answer(RPC.Result.Ok, resInfo);
            });
          },
          (prs) => {
            MainThreadActions.Add(() => {
              if(!prs.isCancelRequest()) {
                openAndSync();
              }
            });
          },
          (prs, peerId) => {
            MainThreadActions.Add(() => {
              if(prs.isCancelRequest()) return;

              var viewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
              if(viewer == null) {
              } else if(!string.IsNullOrEmpty(viewer.config.custom_id) && viewer.config.custom_id != "EDITOR") {
              } else {
                if(Marker.api.IsOpen()) {
                  if(Marker.api.IsSyncingList()) {
                    Marker.api.CloseProject();
                  } else {
                    prs.CancelRequest();
                    return;
                  }
                }
                prs.CancelRequest();
                ResultInfo res = new ResultInfo(Result.cancel_sync, "cancel sync for viewer loading");
                DorviLin.SLog.Write(string.Format("loadMarkers.requestLock: {0}", res));
                answer(RPC.Result.Ok, res);
              }
            });
          }, (res) => {
            if(res != RPC.Result.Ok && !lockProgress.isCancelRequest()) {
              MainThreadActions.Add(() => {
                DorviLin.SLog.Write(string.Format("loadMarkers.requestLock: rpc.error: {0}", res));
                if(Marker.api.IsOpen()) {
                  Marker.api.CloseProject();
                }
                answer(res, ResultInfo.Ok);
              });
            }
          }, null);
      }

      requestLock();
    }


    void saveMarkers(ralveto.Project project, System.Collections.Generic.LinkedList<SMarkerOperation> saved_log, Action<RPC.Result, amazon.lib.ResultInfo, int> answer) {
      AppCadMirrorClient appCad = (AppCommon)appShare as AppCadMirrorClient;
      AppViewerMirrorClient viewer = null;
      ralveto.ProgressAsyncInterface lockProgress = null;
      ralveto.ProgressAsyncInterface lockTrancferProgress = null;
      int try_counter = 0;
      var syncClashesOptions = App.THIS.appShareGUI.getSyncClashesOptions();
      var syncClashesPresets = App.THIS.appShareGUI.getSyncClashesPresets();

      void saveSyncClashesOptions() {
        ralveto.Project.SceneDesc sceneDesc = project.Prj4_GetSceneDesc(null);
        if(sceneDesc != null) {
          var defaultOptions = new vim.SyncClashesOptions();
          defaultOptions.SetDefault(true);
          if(vim.SyncClashesOptions.IsEquals(syncClashesOptions, defaultOptions, true)) {
            syncClashesOptions = null;
          }
          if(!vim.SyncClashesOptions.IsEquals(sceneDesc.Data.prev_sync_clashes_options, syncClashesOptions, true)
            || !vim.SyncClashesOptions.IsEquals(sceneDesc.Data.sync_clashes_options, syncClashesOptions, true)
            || syncClashesPresets.Changed) {
            sceneDesc.Data.sync_clashes_options = syncClashesOptions;
            sceneDesc.Data.prev_sync_clashes_options = syncClashesOptions;
            sceneDesc.Data.sync_clashes_presets = syncClashesPresets;
            project.Prj4_UpdateSceneDesc(sceneDesc.Data, null);
          }
        } else {
          var defaultOptions = new vim.SyncClashesOptions();
          defaultOptions.SetDefault(true);
          if(!vim.SyncClashesOptions.IsEquals(syncClashesOptions, defaultOptions, true) || syncClashesPresets.Changed) {
            var content = new SceneDescContent() {
              apply_project_location = true,
              sync_clashes_options = syncClashesOptions,
              prev_sync_clashes_options = syncClashesOptions,
              sync_clashes_presets = syncClashesPresets
            };
            project.Prj4_UpdateSceneDesc(content, null);
          }
        }
      }

      void saveToProject() {
        DorviLin.SLog.Write("save markers to project");
        if(saved_log.Count > 0) {
          var options = new Dictionary<string, string>();
          options.Add("count", saved_log.Count.ToString());
          Statistic.Add(vim.StatActionType.STAT_SYNC_MARKERS_HOST, 0, options);
          var res = Marker.api.OpenProject(project.GetProjectReference(), project, false);
          if(!res.IsOk) {
            if(lockProgress != null) lockProgress.CancelRequest();
            ResultInfo addResInfo = new ResultInfo(res.res, "Can't open markers project");
            DorviLin.SLog.Write(addResInfo.ToString());
            answer(RPC.Result.Ok, addResInfo, -1);
            return;
          }
          Marker.api.addImportClashOps(saved_log);
          Marker.api.CloseProject();
        }
        saveSyncClashesOptions();

        if(lockProgress != null) lockProgress.CancelRequest();
        launchViewer(project.GetProjectReference(), null, delegate(ResultInfo resInfo, AppViewerMirrorClient _viewer) {
          if(_viewer != null) {
            _viewer.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(new MsgArg() { asInt = new MsgArgInt() { val = appCad.PeerID } }), _viewer, false);
            answer(RPC.Result.Ok, ResultInfo.Ok, _viewer.PeerID);
          } else {
            answer(RPC.Result.Ok, ResultInfo.Ok, -1);
          }
        });
      }

      void sendToViewer() {
        DorviLin.SLog.Write(string.Format("save markers to viewer {0}", saved_log.Count));
        if(viewer != null) {
          var total = saved_log.Count;
          int saved_count = 0;
          var node = saved_log.First;
          const int blockCount = 32;
          if(total > 0) {
            var options = new Dictionary<string, string>();
            options.Add("count", total.ToString());
            Statistic.Add(vim.StatActionType.STAT_SYNC_MARKERS_HOST, 0, options);
          }

          while(saved_count < total) {
            SMarkerOperations mop = new SMarkerOperations();
            mop.operations = new List<SMarkerOperation>();
            for(int i = 0; i < blockCount && saved_count < total; i++) {
              mop.operations.Add(node.Value);
              saved_count++;
              node = node.Next;
            }
            viewer.rpc.action("rpcImportClashes", vim.SMarkerOperations.SerializeToBytes(mop), viewer, false);
          };
          saveSyncClashesOptions();
          viewer.rpc.action("rpcImportClashes", null, viewer, false);
        }
      }

      void requestTransfer() {
        lockTrancferProgress = viewer.rpc.requestLock("rpcImportClashes", null,

          // onProgress
          (prs, peerId) => {
          },

          // onCanceled
          (prs) => {
          },

          (prs, peerId) => {
          }, (res) => {
            if(res != RPC.Result.Ok) {
              MainThreadActions.Add(() => {
                if(lockTrancferProgress == null || !lockTrancferProgress.isCancelRequest()) {
                  SLog.Write(string.Format("saveToViewer: rpc.error: {0}", res.ToString()));
                  answer(res, amazon.lib.ResultInfo.Ok, -1);
                }
              });
            }
          }, (prs, message) => {
            MainThreadActions.Add(() => {
              if("closed".Equals(message)) {
                saveToProject();
              } else if("start".Equals(message)) {
                sendToViewer();
              } else if("end".Equals(message)) {
                prs.CancelRequest();
                answer(RPC.Result.Ok, amazon.lib.ResultInfo.Ok, -1);
              }
            });
          });
      }

      void requestLock() {
        string folderName = project.GetProjectReference().FolderName;
        lockProgress = appShare.rpc.requestLock("rpcLockHostProject", MsgArg.SerializeToBytes(new MsgArg(){ asString = folderName }),
          (prs, peerId) => {
            MainThreadActions.Add(() => {
              if(prs.isCancelRequest()) return;

              viewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
              prs.CancelRequest();
              if(viewer != null && (string.IsNullOrEmpty(viewer.config.custom_id) || viewer.config.custom_id == "EDITOR")) {
                requestTransfer();
                return;
              }
              if(try_counter < 100) {
                try_counter++;
                MainThreadActions.Add(0.5, requestLock);
                return;
              }
              var resInfo = new ResultInfo(Result.viewer_busy, "project locked not viewer process");
              SLog.Write(string.Format("saveMarkers.requestLock: {0}", resInfo));
              answer(RPC.Result.Ok, resInfo, -1);
            });
          },
          (prs) => {
            MainThreadActions.Add(() => {
              if(!prs.isCancelRequest()) {
                saveToProject();
              }
            });
          },
          (prs, peerId) => {
          }, (res) => {
            if(lockProgress != null && !lockProgress.isCancelRequest()) {
              MainThreadActions.Add(() => {
                if(res != RPC.Result.Ok) {
                  SLog.Write(string.Format("saveMarkers.requestLock: rpc.error: {0}", res));
                  viewer = null;
                  answer(res, amazon.lib.ResultInfo.Ok, -1);
                }
              });
            }
          }, null);
      }

      requestLock();
    }
  }
}
#endif

/*
 * Lets this GUI master act for a connected viewer as an uploader host, and runs two kinds of
 * one-shot sessions: opening a viewer from a browser link, and exports. The RPC handlers start and
 * stop uploader mode, relay a WebSocket through a task pipe, and make web requests whose results
 * are serialized back to the caller. A nested manager finds or launches a viewer for a bucket and
 * may open its issue tracker. It moves through its states until it finishes and exits the app. An
 * abstract export base sets up logging and a disconnect watch, restores login, repairs the stored
 * CAD project link, sorts export errors into retry flags, and ends the session.
 */
using amazon.lib;
using static amazon.lib.Utils;
using amazon.lib.WebSocketWrap;
using DorviLin;
using static DorviLin.RPC;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ralveto;
using vim;
using WebSocketSharp;
using static amazon.lib.RevisionControl;

namespace BribeRo
{
  public partial class AppShareGUIMaster: AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
  {
    /// <summary>
    /// Handles the uploader start request. All work is posted to the WPF dispatcher, so this method
    /// returns before `answer` is called. The caller is recorded as the uploader viewer, and the
    /// app exits with -1 once that viewer disconnects.
    /// </summary>
    public void rpcRequestUploaderStart(AppCommon from, byte[] data, Action<byte[]> answer)
    {
      Application.Current.Dispatcher.BeginInvoke(
        System.Windows.Threading.DispatcherPriority.Normal,
        new Action(
          delegate
          {
            try
            {
              active = true;
              App.THIS.HostStartup("gui_uploader", false, true);

              // Stored so that the disconnect handler and the completion callback below compare
              // against this peer.
              uploader_viewer_app = from;
              SLog.Write("Start Uploader");
              Action<AppClient> handler = (AppClient app) => {
                if (app==uploader_viewer_app)
                {
                  // The exit is queued on MainThreadActions rather than called inside the
                  // disconnect event itself.
                  MainThreadActions.Add(
                    new Action(
                      delegate() {
                        SLog.Write("Uploader: Host Viewer ended");
                        App.OpAppExit(-1);
                      }
                    )
                  );
                }
              };

              OnAppDisconnected += handler;
              webShareOnlineRequestState(
                new Action(
                  delegate {
                    // The reply is sent only after the online-state request completes, so the
                    // caller waits for that round trip.
                    answer(null);
                    // Catches a viewer that disconnected before the handler above was attached,
                    // which the event alone would miss.
                    if (!uploader_viewer_app.IsConnected)
                    {
                      App.OpAppExit(-1);
                    }
                  }
                )
              );
            }
            catch (Exception ex)
            {
              // A failure during startup still answers, so the caller is not left waiting, and
              // then exits with -1.
              SLog.Write(ex.ToString());
              answer(null);
              App.OpAppExit(-1);
            }
          }
        )
      );
    }

    public void rpcRequestUploaderStop(AppCommon from, byte[] data, Action<byte[]> answer)
    {
      // Answers before queueing the exit, so the caller gets its reply first.
      answer(null);
      MainThreadActions.Add(
        new Action(
          delegate ()
          {
            App.OpAppExit(-1);
          }
        )
      );
    }

    /// <summary>
    /// Relays between a task pipe and a WebSocket. Data from the pipe goes to socket.Send, and
    /// socket messages go to pipe.Put. The control channel carries MsgWebSocket values with the
    /// Log, Connect and Close codes. `answer` ends the task and is called only when the socket
    /// closes or setup throws.
    /// </summary>
    public void rpcTaskUploaderWebSocket(AppCommon from, byte[] _data, Action<byte[]> answer, ProgressAsyncInterface progress, TaskPipeHost taskPipeHost)
    {
      // Declared outside the try so that the catch and every lambda share one captured variable.
      // Setting it to null turns all the handlers below into no-ops.
      IWebSocketWrap socket = null;
      try
      {
        MsgWebSocket msgWebSocket = MsgWebSocket.Deserialize(_data);

        // The .NET 4.5 wrapper is tried first. If constructing it throws, the WebSocketSharp
        // wrapper is used instead, and only that path applies the proxy settings.
        try
        {
          socket = new WebSocketWrapNet45(msgWebSocket.url);
        }
        catch
        {
          socket = new WebSocketWrapSharp(msgWebSocket.url);
          ((socket.InternalImpl) as WebSocket).SetProxy(msgWebSocket.proxy_url, msgWebSocket.proxy_login, msgWebSocket.proxy_pwd);
        }

        socket.LogOutput += (string log_msg) => {
          if (socket != null)
          {
            MsgWebSocket log = new MsgWebSocket { code = MsgWebSocket.Code.Log, log_msg = log_msg };
            taskPipeHost.PutControl(MsgWebSocket.SerializeToBytes(log));
          }
        };
        socket.LogLevel = (WebSocketWrapLogLevel)msgWebSocket.log_level;
        // The TimeSpan(long) constructor reads the value as 100 ns ticks, so a wait_time of
        // 10000000 gives one second.
        socket.WaitTime = new TimeSpan((long)msgWebSocket.wait_time);

        // Sends coming from the pipe are queued onto the main thread. Incoming socket messages
        // below are forwarded on whatever thread raises them.
        taskPipeHost.OnGet += (byte[] data) => {
          MainThreadActions.Add(
            new Action(
              delegate ()
              {
                if (socket != null)
                {
                  socket.Send(data);
                }
              }
            )
          );
        };

        socket.OnMessage += (byte[] data) => {
          if (socket != null)
          {
            taskPipeHost.Put(data);
          }
        };

        socket.OnOpen += () => {
          if (socket != null)
          {
            MsgWebSocket state = new MsgWebSocket { code = MsgWebSocket.Code.Connect };
            taskPipeHost.PutControl(MsgWebSocket.SerializeToBytes(state));
          }
        };

        // Control messages other than Close are ignored. Close is acted on only while the socket
        // is Open or Connecting.
        taskPipeHost.OnGetControl += (byte[] data) => {
          MainThreadActions.Add(
            new Action(
              delegate ()
              {
                if (socket != null && MsgWebSocket.Deserialize(data).code == MsgWebSocket.Code.Close)
                {
                  if (socket.ReadyState == WebSocketWrapState.Open || socket.ReadyState == WebSocketWrapState.Connecting)
                  {
                    socket.Close();
                  }
                }
              }
            )
          );
        };

        // Notifies the pipe, clears `socket` so later events do nothing, then answers. The null
        // check keeps a second close event from answering again.
        socket.OnClose += () => {
          if (socket != null)
          {
            MsgWebSocket state = new MsgWebSocket { code = MsgWebSocket.Code.Close };
            taskPipeHost.PutControl(MsgWebSocket.SerializeToBytes(state));
            socket = null;
            answer(null);
          }
        };

        // Connects asynchronously. The task stays open after this method returns, until OnClose
        // fires.
        socket.ConnectAsync();
      }
      catch (Exception ex)
      {
        // The error text is both logged locally and sent to the pipe as a Log control message
        // before the task ends.
        socket = null;
        SLog.Write(ex.ToString());
        MsgWebSocket log = new MsgWebSocket { code = MsgWebSocket.Code.Log, log_msg = ex.ToString() };
        taskPipeHost.PutControl(MsgWebSocket.SerializeToBytes(log));
        answer(null);
      }
    }

    /// <summary>
    /// Copies the request fields onto a simple web request. The reply carries only the response
    /// data and the exception message, and it is serialized inside the completion callback.
    /// </summary>
    public void rpcRequestUploaderWebRequestSimple(AppCommon from, byte[] data, Action<byte[]> answer)
    {
      MsgWebRequestSimple msgWebRequestSimple = MsgWebRequestSimple.Deserialize(data);

      var webrequest = WebRequestSimpleFactory.New();
      webrequest.Url = msgWebRequestSimple.Url;
      webrequest.KeepAlive = msgWebRequestSimple.KeepAlive;
      webrequest.Timeout = msgWebRequestSimple.Timeout;
      webrequest.UserAgent = msgWebRequestSimple.UserAgent;
      webrequest.ContentType = msgWebRequestSimple.ContentType;
      webrequest.ContentData = msgWebRequestSimple.ContentData;
      webrequest.RequestAsync(
        (IWebRequestSimpleWrap ask_req)=>{
          MsgWebRequestSimple msgWebRequestSimpleAnswer = new MsgWebRequestSimple()
          {
            ResponceData = ask_req.ResponceData,
            ExceptionMessage = ask_req.ExceptionMessage
          };
          answer(MsgWebRequestSimple.SerializeToBytes(msgWebRequestSimpleAnswer));
        }
      );
    }

    /// <summary>
    /// Maps the message onto a full web request with progress reporting, headers, multipart content
    /// and an optional in-memory response. The reply carries the status, response, error fields,
    /// response bytes and response headers.
    /// </summary>
    public void rpcTaskUploaderWebRequest(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
    {
      MsgWebRequest msgWebRequest = MsgWebRequest.Deserialize(data);

      var webrequest = WebRequestWrapFactory.New(msgWebRequest.Url);
      webrequest.ContentString = msgWebRequest.ContentString;
      webrequest.ContentFilePath = msgWebRequest.ContentFilePath;
      // A timeout of zero or less keeps the wrapper's own default.
      if (msgWebRequest.Timeout > 0)
      {
        webrequest.Timeout = msgWebRequest.Timeout;
      }
      webrequest.UserAgent = msgWebRequest.UserAgent;
      webrequest.Progress = progress;
      webrequest.ResponseFilePath = msgWebRequest.ResponseFilePath;
      if (msgWebRequest.Metadata != null)
      {
        webrequest.Metadata = new NameValueCollection();
        foreach (var item in msgWebRequest.Metadata)
        {
          webrequest.Metadata.Add(item.name, item.value);
        }
      }
      webrequest.Options = (WebRequestWrapOptionsEnum)msgWebRequest.Options;
      // Always created, so the wrapper has a collection to fill with response headers.
      webrequest.ResponseMetadata = new NameValueCollection();

      // ContentData stays unset when the message has no items.
      if (msgWebRequest.ContentData!=null && msgWebRequest.ContentData.Count>0)
      {
        webrequest.ContentData = new List<amazon.lib.Web.MultipartFormDataItem>();
        foreach (var item in msgWebRequest.ContentData)
        {
          amazon.lib.Web.MultipartFormDataItem contentItem = new amazon.lib.Web.MultipartFormDataItem()
          {
            name = item.name,
            filename = item.filename,
            content_type = item.content_type,
            content_file_path = item.content_file_path
          };

          // Content is copied only when it is non-null; otherwise the item keeps its default.
          if (item.content!=null)
          {
            contentItem.content = item.content;
          }
          webrequest.ContentData.Add(contentItem);
        }
      }

      // When set, the response is captured in memory, and its bytes are copied into the reply
      // below.
      if (msgWebRequest.asResponseStream)
      {
        webrequest.ResponseStream = new MemoryStream();
      }

      webrequest.RequestAsync(
        (IWebRequestWrap ask_req) => {
          MsgWebRequest msgWebRequestAnswer = new MsgWebRequest()
          {
            ResponseStatusCode = (int)ask_req.ResponseStatusCode,
            ResponseType = ask_req.ResponseType,
            Response = ask_req.Response,
            Error = (int)ask_req.Error,
            ErrorMessage = ask_req.ErrorMessage,
            ErrorInfo = ask_req.ErrorInfo,
            webExceptionStatus = (int)ask_req.webExceptionStatus
          };

          if (ask_req.ResponseStream != null)
          {
            // The buffer is sized from the stream length. The position must be rewound to 0,
            // because writing the response leaves it at the end and Read would then copy nothing.
            msgWebRequestAnswer.ResponseStream = new byte[ask_req.ResponseStream.Length];
            ask_req.ResponseStream.Position = 0;
            ask_req.ResponseStream.Read(msgWebRequestAnswer.ResponseStream, 0, msgWebRequestAnswer.ResponseStream.Length);
          }

          if (ask_req.ResponseMetadata!=null && ask_req.ResponseMetadata.Count>0)
          {
            // Copies the headers by index to keep their order. NameValueCollection.Get(i) joins
            // several values of one key with commas, so values "a" and "b" under key "X" become
            // one entry "a,b".
            int count = ask_req.ResponseMetadata.Count;
            msgWebRequestAnswer.ResponseMetadata = new List<MsgNameValue>(count);
            for (int i=0; i<count; ++i)
            {
              msgWebRequestAnswer.ResponseMetadata.Add(
                new MsgNameValue
                {
                  name = ask_req.ResponseMetadata.GetKey(i),
                  value = ask_req.ResponseMetadata.Get(i)
                }
              );
            }
          }

          answer(MsgWebRequest.SerializeToBytes(msgWebRequestAnswer));
        }
      );
    }

    /// <summary>
    /// Runs a session started from a browser link. parameters[1] is the bucket name, parameters[2]
    /// the command, and parameters[3] an optional issue id. Setting State drives the lifecycle:
    /// Activated runs Activate, and Finished runs Dispose, which releases the mutex, closes the
    /// splash screen and exits with ExitCode.
    /// </summary>
    private class ViewerBrowserProtocolManager: IDisposable
    {
      public int ExitCode { get; private set; }
      public enum StateEnum { Noninitialized=-1,
                              Activated=0,
                              Finished=1}
      /// <summary>
      /// Assigning the current value does nothing. So when several callbacks each set Finished,
      /// Dispose runs only once through this setter.
      /// </summary>
      public StateEnum State
      {
        get
        {
          return _state;
        }
        private set
        {
          if (_state == value)
          {
            return;
          }
          _state = value;
          switch (_state)
          {
            case StateEnum.Activated:
              Activate();
              break;
            case StateEnum.Finished:
              {
                Dispose();
              }
              break;
          }
        }
      }

      private readonly SplashScreen splashScreen;
      private readonly System.Threading.Mutex mutex;
      private readonly string bucketName;
      private readonly string command;
      private readonly string[] parameters;
      private StateEnum _state = StateEnum.Noninitialized;
      private readonly List<ProjectItem> projectItems = new List<ProjectItem>();

      /// <summary>
      /// Reads parameters[1] and [2], so the array needs at least three elements. It subscribes to
      /// project-list additions before any list request, so no items are missed.
      /// </summary>
      public ViewerBrowserProtocolManager(string[] parameters, Mutex mutex, SplashScreen splashScreen)
      {
        this.parameters = parameters;
        this.mutex = mutex;
        this.splashScreen = splashScreen;
        bucketName = parameters[1];
        command = parameters[2];
        RevisionControl.OnProjectsListAdded += ProjectsListAddedHandler;
        // Stays -1 unless the viewer reports that the issue tracker opened, which sets it to 1.
        ExitCode = -1;
        App.ShareGUI.active = true;
      }

      public void Start()
      {
        // The state is set before the message box, so on a missing login Dispose runs before the
        // user sees the message.
        State = !UserInfo.IsLogin ? StateEnum.Finished : StateEnum.Activated;
        if (!UserInfo.IsLogin)
        {
          SLog.Write("user isn't logged in");
          MessageBox.Show("You aren't logged in Evvirel", "Evvirel");
        }
      }

      /// <summary>
      /// ReleaseMutex throws if the calling thread does not own the mutex, so this must run on the
      /// thread that acquired it.
      /// </summary>
      public void Dispose()
      {
        RevisionControl.OnProjectsListAdded -= ProjectsListAddedHandler;
        mutex.ReleaseMutex();
        mutex.Dispose();
        splashScreen.Close(TimeSpan.MinValue);
        App.ShareGUI.active = false;
        App.OpAppExit(ExitCode);
      }

      /// <summary>
      /// Compares bucket names ignoring case. Returns null for an empty id or when no collected
      /// item matches.
      /// </summary>
      private ProjectReference FindProjectReference(string id)
      {
        if (string.IsNullOrEmpty(id))
        {
          return null;
        }

        var item = projectItems.Find(i => { return string.Equals(i.Reference.BucketName, id, StringComparison.InvariantCultureIgnoreCase); });
        if (item == null)
        {
          return null;
        }
        return item.Reference;
      }

      /// <summary>
      /// Reuses a running viewer that already has this bucket open. Otherwise it requests the
      /// project list and launches a viewer once that list has arrived.
      /// </summary>
      private void Activate()
      {
        App.ShareGUI.active = true;

        AppViewerMirrorClient viewer = null;
        // The callback returns true to keep enumerating and false to stop at the first matching
        // viewer.
        ServiceClient.Singleton.EnumerateApps(app =>
        {
          AppViewerMirrorClient vw = app as AppViewerMirrorClient;
          if (vw == null || vw.projectRef == null || vw.projectRef.bucketName != bucketName)
          {
            return true;
          }
          else
          {
            viewer = vw;
            return false;
          }
        });
        if (viewer != null)
        {
          ViewWasFoundHandler(ResultInfo.Ok, viewer);
          return;
        }
        // The list reaches projectItems through ProjectsListAddedHandler. The lookup in the
        // completion handler depends on those items being present when OnEnded fires.
        RevisionControl.Request_GetProjectsList().OnEnded += OnGetProjectsWokerIsEnded;
      }

      private void OnGetProjectsWokerIsEnded(vim.WorkersQueue.Worker worker)
      {
        // Without a matching project the session finishes and reports the bucket id.
        ProjectReference pl = FindProjectReference(bucketName);
        if (pl == null)
        {
          State = StateEnum.Finished;
          MessageBox.Show(string.Format("project (id: {0}) was not found", bucketName), "Evvirel");
          return;
        }

        string parameters = "afterLoadingSceneMode=3";
        App.ShareGUI.launchViewer(pl, parameters, ViewWasFoundHandler);
      }

      private void ViewWasFoundHandler(ResultInfo resInfo, AppViewerMirrorClient viewer)
      {
        // The splash screen is closed whether the launch succeeded or failed.
        splashScreen.Close(TimeSpan.MinValue);
        if (!resInfo.IsOk)
        {
          State = StateEnum.Finished;
          MessageBox.Show("Can't launch Evvirel", "Evvirel");
          return;
        }
        // Only "issue_tracker" keeps the session open. Any other command finishes at once with the
        // default exit code.
        switch (command)
        {
          case "issue_tracker":
            // Without an issue id in parameters[3] there is nothing to show, so the session
            // finishes.
            if (parameters.Length <= 3)
            {
              State = StateEnum.Finished;
              return;
            }
            // The RPC reply is handled on the main thread. Every outcome ends in Finished, and
            // ExitCode becomes 1 only when the viewer reports success.
            Action<DorviLin.RPC.Result, byte[]> answ = (DorviLin.RPC.Result res, byte[] data) =>
            {
              MainThreadActions.Add(
                () =>
                {
                  if (res != DorviLin.RPC.Result.ok)
                  {
                    viewer.log("rpcRequestShowIssueTracker rpc.error {0} -  ignore", res.ToString());
                  }
                  else
                  {
                    MsgArg msg = MsgArg.Deserialize(data);
                    ResultInfo result = new ResultInfo((amazon.lib.Result)msg.asInt.val, msg.asString);
                    if (result.IsOk)
                    {
                      ExitCode = 1;
                    }
                    else
                    {
                      // Prefers the viewer's own message and falls back to the launch result's
                      // text.
                      string user_msg = !string.IsNullOrEmpty(result.info) ? result.info : resInfo.ToString();
                      viewer.log("rpcRequestShowIssueTracker error {0}, user msg: {1}", result.ToString(), user_msg);
                      MessageBox.Show(user_msg, "Evvirel");
                    }
                  }
                  State = StateEnum.Finished;
                });
            };
            int issueId = -1;
            // An id that does not parse is sent as -1 instead of stopping the session.
            if (!int.TryParse(parameters[3], out issueId))
            {
              issueId = -1;
            }
            // Declared as null first so the lambda can queue itself again. It polls with a 0.3
            // delay until the viewer has a project loaded or has disconnected.
            Action checker = null;
            checker = () =>
            {
              if (!viewer.IsConnected)
              {
                ExitCode = -1;
                State = StateEnum.Finished;
              }
              else if (viewer.projectRef == null)
              {
                MainThreadActions.Add(0.3f, checker);
              }
              else
              {
                var msg = new MsgArg
                {
                  asInt = new MsgArgInt
                  {
                    val = issueId
                  }
                };
                byte[] bytes = MsgArg.SerializeToBytes(msg);
                viewer.rpc.request("rpcRequestShowIssueTracker", bytes, answ);
                // Brings the viewer window to the front after the request is sent.
                AppCommon.Windows_SetForegroundWindow(viewer.hwnd);
              }
            };
            MainThreadActions.Add(0.3f, checker);
            break;
          default:
            State = StateEnum.Finished;
            break;
        }
      }

      /// <summary>
      /// Can run several times; each batch is appended to the list.
      /// </summary>
      private void ProjectsListAddedHandler(List<ProjectItem> lst)
      {
        projectItems.AddRange(lst);
      }
    }

    /// <summary>
    /// Base for export sessions. A subclass calls InitializeServiceGUI first, uses the login,
    /// project-link and error helpers, and finishes with End. cancelSource is cancelled when the
    /// CAD app disconnects, so subclass work can stop on that token.
    /// </summary>
    internal abstract class ExportBase
    {
      protected AppShareGUIMaster THIS;
      protected AppCadMirrorClient appCad;
      protected ExportType exportType;
      protected CancellationTokenSource cancelSource = new CancellationTokenSource();

      protected ExportBase(AppShareGUIMaster THIS, AppCadMirrorClient appCad)
      {
        this.THIS = THIS;
        this.appCad = appCad;
      }

      /// <summary>
      /// No-op by default. End calls it with keepBranch before shutting down.
      /// </summary>
      public virtual void freeResources(bool keepBranch)
      {

      }

      /// <summary>
      /// The await moves the rest of this handler onto the UI synchronization context, so the
      /// cancellation runs on the UI thread.
      /// </summary>
      private async void onAppDisconnected(AppClient app)
      {
        if (app == appCad)
        {
          await ScreenshotUtil.GetAwaiter(App.SynchronizationContextUI);

          SLog.Write("Export: Cad App ended");
          cancelSource.Cancel();
        }
      }

      /// <summary>
      /// Picks the HostStartup log key for each export type; any type not listed falls back to
      /// "gui".
      /// </summary>
      private static string GetLogKey (ExportType exportType)
      {
        switch (exportType)
        {
          case ExportType.Export:
            return "gui_export";
          case ExportType.Link:
            return "gui_link";
          case ExportType.Markers:
            return "gui_markers";
          case ExportType.Clashes:
            return "gui_clashes";
          case ExportType.Night:
            return "gui_night";
          case ExportType.MultiImport:
            return "gui_multi_import";
          case ExportType.MultiScheduler:
            return "gui_multi_scheduler";
          default:
            return "gui";
        }
      }

      /// <summary>
      /// Returns default(ResultExt) when setup succeeds. It returns an error result when the CAD
      /// app is not connected or has no active document. MultiImport and MultiScheduler skip all
      /// CAD checks.
      /// </summary>
      protected App.ResultExt InitializeServiceGUI(ExportType type, string windowTitle=null)
      {
        // initialization
        exportType = type;
        THIS.active = true;

        // HostStartup
        string logKey = GetLogKey(exportType);
        App.THIS.HostStartup(logKey, true, true);

        //Error handler
        if ((exportType != ExportType.MultiImport) && (exportType != ExportType.MultiScheduler))
        {
          // `?.` combined with `!= true` treats a null appCad as invalid too, so documentActive is
          // read only for a connected app.
          if ((appCad?.isConnected != true) || (string.IsNullOrEmpty(appCad.documentActive)))
          {
            SLog.Write("Export.InitializeServiceGUI: appCad invalid");
            return new App.ResultExt(new ResultInfo(amazon.lib.Result.ImportSessionAppCadIsInvalid, "AppCad invalid"));
          }

          // Only hosts that are not import plugins get the disconnect subscription that cancels
          // the export.
          if (!vim.HostApp.IsImportPlugin(HostAppId(appCad.config.type)))
          {
            THIS.OnAppDisconnected += onAppDisconnected;
          }

          SLog.Write(string.Format("Export from {0}, type {1} (custom_id: {2})", appCad.config.type, type, appCad.config.custom_id));
        }
        else
        {
          SLog.Write(string.Format("{0} is initiated", exportType.ToString()));
        }

        //MarkerWindow
        THIS.showMarkersWindow(IntPtr.Zero, windowTitle);
        return default(App.ResultExt);
      }

      protected struct ResultRestoreLogin
      {
        public App.ResultExt resExt;
        public bool logined;
      }

      /// <summary>
      /// Completes with UserCancel when the token is cancelled, and with default when the
      /// online-state request returns. TrySetResult lets the first of the two win and ignores the
      /// other. An already-cancelled token runs its callback at once during Register, so the result
      /// is then UserCancel.
      /// </summary>
      protected Task<ResultRestoreLogin> RestoreLogin(CancellationToken cancellationToken)
      {
        TaskCompletionSource<ResultRestoreLogin> tcs = new TaskCompletionSource<ResultRestoreLogin>();

        cancellationToken.Register(
          () => {
            tcs.TrySetResult(new ResultRestoreLogin() { resExt = App.ResultExt.UserCancel });
          }
        );

        THIS.webShareOnlineRequestState(
          () => {
            tcs.TrySetResult(default);
          }
        );

        return tcs.Task;
      }

      /// <summary>
      /// Finds the stored link for the CAD id and active document, then repairs it. A changed
      /// cad_id is saved. A missing bucket name is read from the project in the existing folder. A
      /// missing folder is replaced by a folder named after the bucket, if that folder exists. A
      /// project that cannot be opened, a link with neither name, or an exception deletes the link
      /// and returns null.
      /// </summary>
      protected ralveto.db.ProjectLink getProjectLink()
      {
        var pl = THIS.findCadLink(appCad.config.custom_id, appCad.documentActive);
        if (pl != null)
        {
          // These outputs of updateCadLink are not read afterwards.
          bool? modelState;
          bool done;
          if (!string.Equals(pl.cad_id, appCad.config.custom_id))
          {
            pl.cad_id = appCad.config.custom_id;
            THIS.updateCadLink(pl, out modelState, out done);
          }

          bool res = true;
          try
          {
            string projectFolderPath = null;
            if (!string.IsNullOrEmpty(pl.folderName))
            {
              projectFolderPath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, pl.folderName);
            }
            if (!string.IsNullOrEmpty(projectFolderPath) && Directory.Exists(projectFolderPath))
            {
              // The folder exists but the bucket name is unknown, so the name is read from the
              // project file and saved.
              if (string.IsNullOrEmpty(pl.bucketName))
              {
                var project = Project.TryOpen(ProjectReference.MakeFilePath(pl.folderName), null);
                if (project != null)
                {
                  if (!string.IsNullOrEmpty(project.Params.bucketName))
                  {
                    pl.bucketName = project.Params.bucketName;
                    THIS.updateCadLink(pl, out modelState, out done);
                  }
                  project.Dispose();
                }
                else
                {
                  res = false;
                }
              }
            }
            else if (!string.IsNullOrEmpty(pl.bucketName))
            {
              projectFolderPath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, pl.bucketName);
              if (Directory.Exists(projectFolderPath))
              {
                pl.folderName = pl.bucketName;
                THIS.updateCadLink(pl, out modelState, out done);
              }
            }
            else
            {
              res = false;
            }
          }
          catch (Exception ex)
          {
            SLog.Write(ex.ToString());
            res = false;
          }
          if (!res)
          {
            THIS.deleteCadLink(pl);
            pl = null;
          }
        }

        return pl;
      }

      /// <summary>
      /// Turns a failed update result into a user message and three retry flags. A failed RPC takes
      /// precedence, and resInfo is not examined then. ExportBadLogin sets only try_reauth and
      /// leaves the message empty. The method returns false only for FileOpenFailed, after showing
      /// a warning; otherwise it logs and returns true.
      /// </summary>
      protected bool doUpdateProjectErrorRenew(ProjectReference projectReference, App.ResultExt resExt, out string message, out bool try_error_renew, out bool try_renew, out bool try_reauth)
      {
        message = string.Empty;
        try_error_renew = false;
        try_renew = false;
        try_reauth = false;

        if (resExt.rpcRes != DorviLin.RPC.Result.ok)
        {
          message = LocResources.Resources.Error_Internal + ". Rpc: " + resExt.rpcRes.ToString();
        }
        else
        {
          switch (resExt.resInfo.res)
          {
            case amazon.lib.Result.ExportAccessDenied:
              message = LocResources.Resources.Error_NotEnoughRights;
              try_renew = true;
              break;
            case amazon.lib.Result.ExportLinkedProjectNotFound:
              message = LocResources.Resources.Error_LinkedProjectNotFound;
              try_renew = true;
              break;
            case amazon.lib.Result.ExportBadLogin:
              try_reauth = true;
              break;
            case amazon.lib.Result.ImportCurlConnectFailed:
              message = LocResources.Resources.Error_CantExportOffline;
              try_renew = true;
              break;
            case amazon.lib.Result.ExportProjectInactive:
              message = LocResources.Resources.Error_ProjectInactive;
              try_renew = true;
              break;
            case amazon.lib.Result.FileOpenFailed:
              message = string.Format(LocResources.Resources.Error_NetworkPathUnavailable1, projectReference.LocalStoragePath);
              App.THIS.markersWindow.show_warning(message, LocResources.Resources.Error_NetworkPathUnavailable2);
              return false;
            default:
              message = LocResources.Resources.Error_Internal + ". " + resExt.resInfo.ToString();
              try_error_renew = true;
              break;
          }
        }

        SLog.Write("RequestExport.Stage: doUpdateProjectErrorRenew: {0}", message);
        return true;
      }

      /// <summary>
      /// Ends the export. keepBranch is true when app_res is 0 or the config keeps branches on
      /// failure. An import-plugin CAD app is told to exit, and the caller is answered with the
      /// viewer peer id. The app then exits with app_res unless the markers window is showing an
      /// error; in that case it stays open.
      /// </summary>
      internal void End(Action<byte[]> answer, int app_res, int viewer_peerid)
      {
        bool keepBranch = (app_res == 0 || ralveto.Utils.GlobalConfig.IsKeepBranchOnFail());
        freeResources(keepBranch);

        if (appCad.IsConnected && vim.HostApp.IsImportPlugin(HostAppId(appCad.config.type)))
        {
          appCad.rpc.action("rpcActionExit", null, appCad, false);
        }

        if (answer != null)
        {
          MsgArg request = new MsgArg
          {
            asInt = new MsgArgInt
            {
              val = viewer_peerid
            }
          };
          answer(MsgArg.SerializeToBytes(request));
        }

        if (App.THIS.markersWindow != null)
        {
          if (App.THIS.markersWindow.error_show)
          {
            return;
          }
          else
          {
            App.THIS.markersWindow.close();
          }
        }

        App.OpAppExit(app_res);
      }
    }
  }
}

/*
 * Runs cloud project work and turns its failures into result codes. The 425 conversion is split
 * into two background steps. Step1 builds the converted project and moves markers into it. Step2
 * converts CAD data, uploads the result and refreshes the reference, and both steps share the same
 * close, dispose and delete-caches cleanup. Cloud calls go through Try, which retries NoConnection
 * failures with doubling waits and maps every other exception; processUnknownExceptionInfo also
 * sends throttled crash reports with log and journal excerpts. Commit uploads a new or existing
 * project, checking storage, access and permissions around the upload, while ErrorMessage, crash
 * info and the sent-message set are static state shared by all these paths.
 */
using Amazon.Util;
using amazon.lib.WebStorage;
using LitJson;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ralveto;
using vim;
using Newtonsoft.Json;
using static ralveto.Utils;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using System.Runtime.CompilerServices;
using amazon.lib.v2;
using System.Linq;
using static ralveto.Project;
using static amazon.lib.RevisionControl;
using System.Threading.Tasks;
using static amazon.lib.Web;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        #region data structures
        public static SharedOnlineLogoutDelegate sharedOnlineLogoutDelegate;
        public static RevisionControl.SharedOnlineLogin2faDelegate sharedOnlineLogin2faDelegate;
        public static RevisionControl.SharedOnline2faDelegate sharedOnline2faDelegate;
        public static RevisionControl.SharedOnlineSSODelegate sharedOnlineSSODelegate;
        public static RevisionControl.SharedOnlineLoginFinishDelegate sharedOnlineLoginFinishDelegate;
        static RequestCheckState requestUpdateUserCapsInfoState;        
        static RequestCheckState requestCheckTicketState;
       
#endregion

        #region Cloud

        static SsoState ssoState;
        static SsoLicenseState ssoLicenseState;

        public static Action<List<ProjectItem>> OnProjectsListAdded;
        public static Action<List<ProjectItem>> OnProjectsListChanged;
        public static Action<List<ProjectItem>> OnProjectsListDeleted;
        public static Action<ResultInfo> OnProjectsListCloudError;
        public static string cloudProjectsPath;
        static bool isInitLastCacheUpdates;
        
        public static void RequestConvert425Step1(
            ProjectItem projectItem, Stream trumb_stream, string trumb_contentType,
            Action<ResultInfo, Project, Project> answer,
            ProgressAsyncInterface progress,
            Action<MarkerAPI, MarkerAPI.TaskExportFile.Operation, ResultInfo, Action<bool?>> skipMarkerRequest = null,
            Action<Project, Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipContentRequest = null)
        {
            // Runs in the background and always reports through answer from the finally block, on
            // the worker thread. On success answer receives a null prj4 and the project made by
            // Prj4_CreateProject; on failure both are null.
            Task.Run(async () =>
            {
                // res starts Ok and is replaced only on failure, so the finally block decides on
                // cleanup from it alone.
                ResultInfo res = ResultInfo.Ok;
                Project prj4 = null, prj5 = null;
                try
                {
                    Log.Write("Convert425.BeginProject4");
                    // Prj4_CreateProject builds the converted project; its main version is the
                    // project the markers are converted into.
                    var res4 = Prj4_CreateProject(
                        new CreateProjectParams()
                        {
                            name = projectItem.Title,
                            is_cloud = true,
                            shared_location_path = projectItem.Parameters.GetLocalStoragePath(),
                            license = new UserInfo.License() { id = projectItem.Parameters.license_id },
                            Thumbnail_contentType = trumb_contentType,
                            Thumbnail_stream = trumb_stream,
                            cloudStorage = projectItem.Parameters.cloudStorage,
                            convert425 = true,
                            external_links = projectItem.Parameters.ExternalLinks,
                        },
                        out prj5);
                    // Markers are moved only after a successful create; a failed create passes its
                    // own result through res4, so the caller sees the specific error.
                    if (res4.IsOk)
                    {
                        Log.Write("Convert425.ConvertMarker");
                        // Moves the markers into prj5, the project just produced by
                        // Prj4_CreateProject.
                        vim.Marker.api.ConvertLocalToCloud(prj5, true);

                        // Half the progress range is reached here; Step2's upload and reference
                        // update later fill the span from 0.75 to 1.
                        progress.set(0.5f);
                    }
                    else
                    {
                        res = res4;
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    // Any exception becomes a Fail result carrying the message and the exception,
                    // which also triggers the cleanup below.
                    res = new ResultInfo(Result.Fail, e.Message, e);
                }
                finally
                {
                    // Cleanup runs only on failure; on success prj5 stays open and is handed to
                    // the caller for Step2.
                    if(!res.IsOk)
                    {
                        try
                        {
                            // The marker project is closed before the converted project is
                            // disposed.
                            vim.Marker.api.CloseProject();
                            if (prj4 != null && !prj4.IsDisposed)
                                prj4.Dispose();
                            if (prj5 != null)
                            {
                                // The reference is read before Dispose, while Params is still
                                // available, so the caches can still be located after the project
                                // is gone.
                                ProjectReference prjRef = null;
                                if (prj5.Params != null)
                                    prjRef = prj5.GetProjectReference();
                                if (!prj5.IsDisposed)
                                    prj5.Dispose();
                                //удаляем кэши если не смогли открыть версию файлов
                                if (prjRef != null)
                                    DeleteCaches(prjRef);
                            }
                        }
                        catch (Exception e1)
                        {
                            // Cleanup errors are only logged, so the answer below is still
                            // delivered.
                            Log.Write(e1.ToString());
                        }
                    }
                    // answer runs here on the background thread, not through MainThreadActions as
                    // in RequestConvert425InvokeAnswer's default.
                    answer.Invoke(res, res.IsOk ? prj4 : null, res.IsOk ? prj5 : null);
                }
            });
        }
        /// <summary>
        /// Second stage of the conversion. It runs cadConverter on the pair from Step1, uploads
        /// prj5 as a cloud project and updates its reference, then reports through
        /// RequestConvert425InvokeAnswer on the main thread.
        /// </summary>
        public static void RequestConvert425Step2(Project prj4, Project prj5, bool notArchive425, ICad425Converter cadConverter, Action<ResultInfo, Project> answer, ProgressAsyncInterface progress)
        {
            Task.Run(async () =>
            {
                ResultInfo res = ResultInfo.Ok;
                Project prj6 = null;
                try
                {
                    Log.Write("Convert425.ConvertCads");
                    // The token source bridges the progress object's cancel request to the
                    // converter: a cancel from the progress side calls Cancel on this source.
                    var cancellationTokenSource = new CancellationTokenSource();
                    Action cancelListener = () => cancellationTokenSource.Cancel();
                    progress.AddCancelRequestListener(cancelListener);
                    res = await cadConverter.ConvertAsync(prj4, prj5, cancellationTokenSource.Token);
                    // The listener is removed once conversion returns, so later cancel requests no
                    // longer reach this token source.
                    progress.RemCancelRequestListener(cancelListener);

                    if (res.IsOk)
                    {
                        // Bucket, license id and storage path are read from prj4 before it is
                        // disposed, because the upload below still needs them.
                        string bucket = prj4.Params.bucketName;
                        int license_id = prj4.Params.license_id;
                        string currPath = prj4.Params.GetLocalStoragePath();
                        prj4.Dispose();
                        // Setting prj4 to null keeps the final RequestConvert425InvokeAnswer from
                        // disposing it a second time.
                        prj4 = null;

                        Log.Write("Convert425.UploadV5");

                        var param = new CreateProjectParams()
                        {
                            is_cloud = true,
                            name = prj5.Title,
                            license = new UserInfo.License() { id = license_id },
                            shared_location_path = currPath
                        };
                        //грузим новую версию при откате 4.2.5
                        var subProgress = new ProgressAsyncChildSet();
                        // The upload reports into the 0.75 to 0.9 range of the parent progress.
                        subProgress.SetParent(progress, 0.75f, 0.9f);

                        // prj6 starts as prj5 and is passed by ref, so Prj4_UploadProject may hand
                        // back a different project object while prj5 keeps the original.
                        prj6 = prj5;
                        res = Prj4_UploadProject(param, ref prj6, subProgress, bucket, notArchive425);
                        // Detaching the child stops further upload updates from reaching the
                        // parent.
                        subProgress.SetParent(null);
                        if (res.IsOk)
                        {
                            var subProgress2 = new ProgressAsyncChildSet();
                            // The reference update fills the last range, 0.9 to 1.
                            subProgress2.SetParent(progress, 0.9f, 1f);
                            //выбираем версию для ссылки
                            UpdateProject4(prj6.GetProjectReference(), out ResultInfo res2, prj6 as ClouderProject, true, subProgress2);
                            // The update's result replaces the upload result, so a failed update
                            // makes the whole step fail and triggers cleanup.
                            res = res2;
                            subProgress2.SetParent(null);
                            // prj5 is disposed here only after a successful upload and update; on
                            // failure it is left to RequestConvert425InvokeAnswer, which also
                            // deletes its caches.
                            prj5.Dispose();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    res = new ResultInfo(Result.Fail, e.Message, e);
                }
                finally
                {
                    // DisposeProjects is true, so the projects are closed even on success; the
                    // caller receives prj6 only when the final result is Ok.
                    RequestConvert425InvokeAnswer(res, prj4, prj5, (resAnswer) => answer(resAnswer, resAnswer.IsOk ? prj6 : null), progress, true);
                }
            });
        }

        /// <summary>
        /// Shared tail of the conversion steps. It turns a late cancel into Cancel, cleans up
        /// projects and caches on failure or disposes them on request, then delivers the result.
        /// </summary>
        public static void RequestConvert425InvokeAnswer(ResultInfo res, Project prj4, Project prj5, Action<ResultInfo> answer, ProgressAsyncInterface progress, bool DisposeProjects = false, bool answerInWinThread = true)
        {
            // A successful result is still downgraded to Cancel if cancellation was requested
            // meanwhile, which also sends it through the failure cleanup below.
            if (res.IsOk)
            {
                if (progress.isCancelRequest())
                    res = new ResultInfo(Result.Cancel);
            }

            Log.Write("Convert425.Result: " + res.ToString());            
            // On failure the marker project is closed, both projects are disposed, and the caches
            // found through prj5's reference are deleted.
            if (!res.IsOk)
            {
                try
                {
                    vim.Marker.api.CloseProject();
                    if (prj4 != null && !prj4.IsDisposed)
                        prj4.Dispose();
                    if (prj5 != null)
                    {
                        ProjectReference prjRef = null;
                        if (prj5.Params != null)
                            prjRef = prj5.GetProjectReference();

                        if (!prj5.IsDisposed)
                            prj5.Dispose();
                        //удаляем кэши если не смогли открыть версию файлов
                        if (prjRef != null)
                            RevisionControl.DeleteCaches(prjRef);
                    }
                }
                catch (Exception e1)
                {
                    Log.Write(e1.ToString());
                }
            }
            else if (DisposeProjects)
            {
                    try
                    {
                        vim.Marker.api.CloseProject();
                        // The IsDisposed checks let callers pass projects they already disposed,
                        // as Step2 does with prj5.
                        if (prj4 != null && !prj4.IsDisposed)
                        {
                            prj4.Dispose();
                        }
                        if (prj5 != null && !prj5.IsDisposed)
                        {
                            prj5.Dispose();
                        }
                }
                catch (Exception e1)
                {
                    Log.Write(e1.ToString());
                }
            }
            // With answerInWinThread false the answer runs on the current thread and the method
            // returns at once; by default it is queued on MainThreadActions.
            if (!answerInWinThread)
            {
                answer(res);
                return;
            }
            MainThreadActions.Add(() =>
            {
                answer(res);
            });
        }
#endregion
#region crash transfer logic

        /// <summary>
        /// Path of the editor log that is appended to crash reports when crashInfo.SendEditorLog is
        /// set and the file exists.
        /// </summary>
        public static string EditorLogPath { get; set; }

        /// <summary>
        /// Returns just the Result code of processUnknownExceptionInfo, which may also send a crash
        /// report as a side effect.
        /// </summary>
        static Result processUnknownException(Exception e)
        {
            var res = processUnknownExceptionInfo(e);
            return res.res;
        }

        /// <summary>
        /// Maps an exception to a ResultInfo without reporting. Web wrapper exceptions go through
        /// the HTTP and network mapping, OutOfMemoryException becomes NoMemory, and everything else
        /// becomes Fail with msg.
        /// </summary>
        internal static ResultInfo processUnknownExceptionInfo(Exception e, string msg)
        {
            if (e is WebRequestWrapException)
                return processWebRequestWrapExceptionInfo(e as WebRequestWrapException);

            if (e is OutOfMemoryException)
                return new ResultInfo(Result.NoMemory, msg, e);

            return new ResultInfo(Result.Fail, msg, e);
        }
        /// <summary>
        /// Records the message and stack trace, decides whether this exception should be reported,
        /// and sends at most one report per 30 seconds. It then maps the exception through the
        /// two-argument overload.
        /// </summary>
        static ResultInfo processUnknownExceptionInfo(Exception e)
        {
            string msg = null;
            bool bDoExceptionReport = true;
            bool bSaveSendedMessage = false;
            var we = e as WebRequestWrapException;
            if (we != null)
            {
                // User cancels and proxy authentication failures are never reported.
                bDoExceptionReport = we.Wrap.Error != WebRequestWrapErrorEnum.UserCancel &&
                                    we.Wrap.ResponseStatusCode != HttpStatusCode.ProxyAuthenticationRequired;
                if (bDoExceptionReport)
                {
                    if (we.Wrap.ResponseStatusCode == HttpStatusCode.Forbidden)
                    {
                        // Forbidden responses for URLs ending in this suffix are not reported.
                        if(we.Wrap.Url != null && we.Wrap.Url.EndsWith("_2048x2048"))
                            bDoExceptionReport = false;
                    }
                    if(bDoExceptionReport)
                    {
                        // A Forbidden or NotFound response to a request sent with a Bearer
                        // Authorization header is not reported either.
                        if (we.Wrap.ResponseStatusCode == HttpStatusCode.Forbidden ||
                            we.Wrap.ResponseStatusCode == HttpStatusCode.NotFound)
                        {
                            if (we.Wrap.Metadata != null)
                            {
                                var auth = we.Wrap.Metadata["Authorization"];
                                if (auth != null && auth.StartsWith("Bearer"))
                                {
                            bDoExceptionReport = false;
                        }
                    }
                        }
                    }
                }
                // For web errors the wrapper's ErrorMessage becomes the message and also serves as
                // the key for skipping repeats.
                msg = we.Wrap.ErrorMessage;
                if (bDoExceptionReport)
                {
                    // A message already in sendedMessages is not reported again. It is added only
                    // after a successful send, so a failed send can be retried when the message
                    // occurs again.
                    if (sendedMessages.Contains(msg))
                    {
                        bDoExceptionReport = false;
                    } else
                    {
                        bSaveSendedMessage = true;
                    }
                }
            }
            else
            {
                // Non-web exceptions use their Message and always qualify for a report, still
                // subject to the 30-second throttle.
                msg = string.Format("{0}", e.Message);
            }
            StackTrace = e.StackTrace;
            ErrorMessage = msg;
            if (bDoExceptionReport)
            {
                var sbuilder = new StringBuilder();
                // The report is built and sent only if none was attempted yet or the last attempt
                // is over 30 seconds old. The time is stamped before sending, so a failed send
                // also blocks the next 30 seconds: reports at 0 s and 20 s send only the first,
                // and one at 31 s sends again.
                if (crashInfo.lastReportSendTime == null || (DateTime.Now - crashInfo.lastReportSendTime.GetValueOrDefault()).TotalSeconds > 30)
                {
                    crashInfo.lastReportSendTime = DateTime.Now;
                    // Size limit passed to TrimText for the log text and to logAppendFile for the
                    // editor log text.
                    int maxSize = 65536;
                    StringBuilder log = new StringBuilder();
                    Log.FullLog(log, Log.LineMarker);
                    sbuilder.AppendFormat("Build No: {0}\n\n", ralveto.Utils.ProductVer);
                    sbuilder.AppendFormat("Exception : {0}\n", e.ToString());
                    sbuilder.AppendFormat("Log : \n");

                    ExceptionSubmit.TrimText(log, sbuilder, maxSize, 1024);

                    sbuilder.AppendFormat("\nScores [{0}]\n\n", ScoreCounter.ToString());

                    lock (logJournalLock)
                    {
                        int start = 0;
                        int end = 0;
                        int journalTail = 100;
                        // Long journals are cut: with more than 100 entries, indices 0 to 10 and
                        // the last 90 are kept. For 250 entries end is 250 - 90 = 160, so indices
                        // 0-10 and 160-249 are written, 101 lines, with one dotted marker standing
                        // for the gap.
                        if (logJournal.Count > journalTail)
                        {
                            start = 10;
                            end = logJournal.Count - (journalTail - start);
                        }
                        int index = 0;
                        bool skipped = false;
                        foreach (var item in logJournal)
                        {
                            // With 100 or fewer entries start and end are both 0, so every index
                            // passes this test and the whole journal is written.
                            if (index <= start || index >= end)
                            {
                                sbuilder.Append(item.GetDate().ToString("s"));
                                sbuilder.Append(" ");
                                sbuilder.Append(item.ToString());
                                sbuilder.Append('\n');
                            }
                            else if (!skipped)
                            {
                                sbuilder.AppendLine(".........");
                                sbuilder.AppendLine();
                                skipped = true;
                            }
                            index++;
                        }
                    }
                    // The editor log is appended from the position reached by the previous report,
                    // and the returned position is kept for the next one.
                    if (crashInfo.SendEditorLog && !String.IsNullOrEmpty(EditorLogPath) && File.Exists(EditorLogPath))
                        crashInfo.lastSendedEditorPos = ExceptionSubmit.logAppendFile(EditorLogPath, crashInfo.lastSendedEditorPos, sbuilder, maxSize);


                    // The subject combines API version, product version, runtime name and the OS
                    // user name; reading the user name may fail without stopping the report.
                    string subj = Web.API_Ver + " " + ralveto.Utils.ProductVer + " clouder bug report from " + GetRuntimeString() + " ";
                    try
                    {
                        subj += Environment.UserName;
                    }
                    catch (Exception)
                    {
                    }

                    var result = CrashInfo.ErrorReport(subj, sbuilder.ToString());
                    // Only after a successful send do the markers move. The log marker and the
                    // journal line are set ten entries back from the current end, or 0 when there
                    // are ten or fewer, and the web message is remembered so it is not sent again.
                    if (result.IsSucceeded)
                    {
                        Log.LineMarker = (Log.LogLineCount > 10) ? Log.LogLineCount - 10 : 0;
                        crashInfo.lastSendedJournalLine = (logJournal.Count > 10) ? logJournal.Count - 10 : 0;
                        if (bSaveSendedMessage)
                        {
                            sendedMessages.Add(msg);
                        }
                    }
                }
                // The exception is written to the local log whenever it qualified for reporting,
                // even when the throttle skipped sending.
                if (ScoreCounter.IsInited)
                    Log.Write("\nException : {0}\nScores [{1}]\n", e.ToString(), ScoreCounter.ToString());
                else
                    Log.Write("\nException : {0}\n", e.ToString());
            }
            // The exception is mapped to a result in every case, whether it was reported or not.
            return processUnknownExceptionInfo(e, msg);
        }
        #endregion

        /// <summary>
        /// Maps an HTTP protocol error below 500 to a result and returns true. For 500 and above it
        /// returns false with a plain Fail, so the caller falls back to its own handling.
        /// </summary>
        static bool processWebRequestWrapExceptionProtocolError(WebRequestWrapException e, out ResultInfo resInfo)
        {
            resInfo = new ResultInfo(Result.Fail, e.Wrap.ErrorMessage);
            if (e.Wrap.ResponseStatusCode < HttpStatusCode.InternalServerError)
            {
                if (e.Wrap.ResponseStatusCode == HttpStatusCode.RequestEntityTooLarge)
                {
                    resInfo = new ResultInfo(Result.BigProject, e.Wrap.ErrorMessage);
                    return true;
                }
                if (e.Wrap.ResponseStatusCode == HttpStatusCode.NotFound)
                {
                    resInfo = new ResultInfo(Result.NotFound, e.Wrap.ErrorMessage);
                    return true;
                }
                if (e.Wrap.ResponseStatusCode == HttpStatusCode.Forbidden)
                {
                    resInfo = new ResultInfo(Result.PermissionDenied, "");
                    return true;
                }
                // A 401 while logged in is checked against the server. If the current ticket is
                // still valid, the rejection is treated as a connection problem: the connection
                // state is refreshed and NoConnection is returned.
                if (e.Wrap.ResponseStatusCode == HttpStatusCode.Unauthorized && vim.UserInfo.IsLogin)
                {
                    if (Web.CheckTicket(vim.UserInfo.CurrentTicket.Value) == Result.Ok)
                    {
                        Web.CheckConnectForceUpdate();
                        resInfo = new ResultInfo(Result.NoConnection);
                        return true;
                    }
                }
                // Any other 4xx, including a 401 whose ticket check fails or arrives while logged
                // out, is decoded from the response body by ParseServerRespond, which fills
                // resInfo; the returned JSON is not used.
                JsonData json = Web.ParseServerRespond(e.Wrap.Url, e.Wrap.ResponseType, e.Wrap.Response, out resInfo, true);
                return true;
            }
            return false;
        }

        internal static Result processWebRequestWrapException(WebRequestWrapException e)
        {
            var res = processWebRequestWrapExceptionInfo(e);
            return res.res;
        }

        /// <summary>
        /// Translates the wrapper's error kind into a result without reporting; None and any kind
        /// not listed here fall through to Ok.
        /// </summary>
        internal static ResultInfo processWebRequestWrapExceptionInfo(WebRequestWrapException e)
        {
            switch (e.Wrap.Error)
            {
                case WebRequestWrapErrorEnum.None:
                    break;

                case WebRequestWrapErrorEnum.Unexpected:
                    return new ResultInfo(Result.Fail, e.Wrap.ErrorMessage);
                case WebRequestWrapErrorEnum.UserCancel:
                    return new ResultInfo(Result.Cancel);
                case WebRequestWrapErrorEnum.WebException:
                    // Protocol errors first try the status-code mapping; a 5xx status falls
                    // through to the Fail below.
                    if (e.Wrap.webExceptionStatus == WebExceptionStatus.ProtocolError)
                    {
                        ResultInfo resInfo;
                        if (processWebRequestWrapExceptionProtocolError(e, out resInfo))
                        {
                            return resInfo;
                        }
                    }
                    else if (
                        e.Wrap.webExceptionStatus == WebExceptionStatus.UnknownError
                        && e.Message == "Forbidden")
                    {
                        // An UnknownError whose exception message is exactly Forbidden is treated
                        // as a permission failure.
                        return new ResultInfo(Result.PermissionDenied);
                    }
                    // The remaining protocol and unknown errors count as server-side failures, so
                    // they return Fail without touching the connection state.
                    if (e.Wrap.webExceptionStatus == WebExceptionStatus.ProtocolError ||
                        e.Wrap.webExceptionStatus == WebExceptionStatus.UnknownError)
                    {
                        return new ResultInfo(Result.Fail, e.Wrap.ErrorMessage);
                    }

                    // Every other WebException status counts as a lost connection: the connection
                    // check is forced and NoConnection is returned, which Try treats as retryable.
                    Web.CheckConnectForceUpdate();
                    return new ResultInfo(Result.NoConnection, e.Wrap.ErrorMessage);
                case WebRequestWrapErrorEnum.IOException:
                    return new ResultInfo(Result.IOError, e.Wrap.ErrorMessage);
                case WebRequestWrapErrorEnum.SocketException:
                    Web.CheckConnectForceUpdate();
                    return new ResultInfo(Result.NoConnection, e.Wrap.ErrorMessage);
                case WebRequestWrapErrorEnum.OutOfMemoryException:
                    return new ResultInfo(Result.NoMemory, e.Wrap.ErrorMessage);
                case WebRequestWrapErrorEnum.ServerDown:
                    return new ResultInfo(Result.NoAccessToServer, e.Wrap.ErrorMessage);
            }
            return ResultInfo.Ok;
        }

        //базовая функция запуска действий в облаке
        static internal Result Try(Func<Result> func, string methodId = null, int numAttemps = -1, bool braces = false)
        {
            // Fail is returned if numAttemps resolves to zero or less and the loop never runs.
            var res = Result.Fail;
            // Without a methodId, the delegate's method name labels the stopwatch log and the
            // Start call.
            if (String.IsNullOrEmpty(methodId))
                methodId = func.Method.Name;
            // The timing stopwatch exists only when braces is requested or when running outside
            // the Unity runtime; otherwise sw is null and using skips disposal.
            bool bBraces = braces || !UnityHelper.UnityRuntime;
            using (var sw = bBraces ? new ralveto.Utils.LogStopwatch(methodId, null, braces) : null)
            {
                if (numAttemps < 0)
                    numAttemps = WebStorage.Client.settings.numAttemps;
                int attempt = 0;
                // attempt is incremented before the body runs, so inside the loop it counts from
                // 1.
                while (attempt++ < numAttemps)
                {
                    try
                    {
                        // ErrorMessage is cleared on each attempt so a message from an earlier
                        // failure does not carry over.
                        ErrorMessage = String.Empty;

                        string strName = Utils.GetUserName(UserInfo.CurrentTicket);

                        // Start receives the current user's name, or unknown when there is none,
                        // together with the method id.
                        Start(strName ?? "unknown", methodId);
                        res = func();
                        break;
                    }
                    catch (WebRequestWrapException we)
                    {
                        res = processWebRequestWrapException(we);
                        // Only NoConnection is retried, with waits that double per attempt: 1 s
                        // after the first failure, 2 s after the second, 4 s after the third.
                        // After the last attempt there is no wait, and the loop ends with res
                        // still NoConnection.
                        if (res == Result.NoConnection)
                        {
                            if (attempt < numAttemps)
                            {
                                int nSleep = (1 << (attempt - 1)) * 1000;
                                Thread.Sleep(nSleep);
                                Log.Write("NoConnections : attempt {0}", attempt);
                            }
                            continue;
                        }
                        // Other web errors keep the mapped result in res; this call is made for
                        // its reporting side effects and its return value is dropped.
                        processUnknownException(we);
                        break;
                    }
                    catch (UserCancelException)
                    {
                        // This and the following exception kinds end the loop at once without a
                        // retry.
                        return Result.Cancel;
                    }
                    catch (TimeoutException te)
                    {
                        ErrorMessage = te.Message;
                        return Result.Fail;
                    }
                    catch (IOException e)
                    {
                        // IO and access errors are both mapped to IOError through
                        // ProcessException.
                        return ProcessException(e, null, false, Result.IOError);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        return ProcessException(e, null, false, Result.IOError);
                    }
                    catch (Exception e)
                    {
                        return processUnknownException(e);
                    }
                    finally
                    {
                        // ExtInfo is overwritten on every attempt, so the stopwatch shows the
                        // result of the last one.
                        if (sw != null)
                            sw.ExtInfo = String.Format("  res={0}", res);
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Same retry loop as the Result overload, but it returns the full ResultInfo. It skips
        /// Start when braces is set, and it sends errors logged during func as a report.
        /// </summary>
        public static ResultInfo Try(Func<ResultInfo> func, string methodId = null, int numAttemps = -1, bool braces = false)
        {
            ResultInfo ri = new ResultInfo(Result.Fail);
            if (String.IsNullOrEmpty(methodId))
                methodId = func.Method.Name;
            // Logged errors are cleared first, so HasErrors after func reflects only this call.
            Log.ClearErrors();
            bool bBraces = braces || !UnityHelper.UnityRuntime;
            using (var sw = bBraces ? new ralveto.Utils.LogStopwatch(methodId, null, braces) : null)
            {
                if (numAttemps < 0)
                    numAttemps = WebStorage.Client.settings.numAttemps;
                int attempt = 0;
                while (attempt++ < numAttemps)
                {
                    try
                    {
                        ErrorMessage = String.Empty;
                        string strName = Utils.GetUserName(UserInfo.CurrentTicket);
                        if (!braces)
                            Start(strName ?? "unknown", methodId);
                        ri = func();
                        // Errors logged while func ran, even when it returned normally, are sent
                        // as one Clouder report and then cleared.
                        if (Log.HasErrors)
                        {
                            var sb = new StringBuilder();
                            Log.GetErrorsString(sb);
                            Log.ClearErrors();
                            ExceptionSubmit.doSendReport("Clouder", sb, true);
                        }

                        break;
                    }
                    catch (WebRequestWrapException we)
                    {
                        ri = processWebRequestWrapExceptionInfo(we);
                        // NoConnection retries use the same doubling waits as the Result overload.
                        if (ri.res == Result.NoConnection)
                        {
                            if (attempt < numAttemps)
                            {
                                int nSleep = (1 << (attempt - 1)) * 1000;
                                Thread.Sleep(nSleep);
                                Log.Write("NoConnections : attempt {0}", attempt);
                            }
                            continue;
                        }
                        // This call is made for its reporting side effects; ri keeps the mapped
                        // result.
                        processUnknownExceptionInfo(we);
                        break;
                    }
                    catch (UserCancelException uce)
                    {
                        return new ResultInfo(Result.Cancel, null, uce);
                    }
                    catch (TimeoutException te)
                    {
                        ErrorMessage = te.Message;
                        return new ResultInfo(Result.Fail, te.Message, te);
                    }
                    catch (IOException e)
                    {
                        return ProcessExceptionInfo(e, null, false, Result.IOError);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        return ProcessExceptionInfo(e, null, false, Result.IOError);
                    }
                    catch (Exception e)
                    {
                        return processUnknownExceptionInfo(e);
                    }
                    finally
                    {
                        if (sw != null)
                            sw.ExtInfo = String.Format("  res={0}", ri.res);
                    }
                }
            }
            return ri;
        }

        /// <summary>
        /// Gives exceptions caught from async work the same mapping as Try's catch blocks, but
        /// without retrying. A web wrapper exception goes through processUnknownExceptionInfo, so
        /// it may be reported before it is mapped.
        /// </summary>
        internal static ResultInfo ProcessAsyncExceptionInfo(Exception exception)
        {
            var e = exception;
            if (e is WebRequestWrapException)
                return processUnknownExceptionInfo(exception);
            if (e is UserCancelException)
                return new ResultInfo(Result.Cancel, null, exception);
            if (e is TimeoutException)
                return new ResultInfo(Result.Fail, exception.Message, exception);
            if (e is IOException)
            {
                return ProcessExceptionInfo(exception, null, false, Result.IOError);
            }
            if (e is UnauthorizedAccessException)
            {
                return ProcessExceptionInfo(exception, null, false, Result.IOError);
            }
            return processUnknownExceptionInfo(exception);
        }
        static User CurrentUser
        {
            get;
            set;
        }

        public static event EventHandler<ClouderProgressArgs> progressCallback;

        /// <summary>
        /// Notifies progressCallback subscribers with a null sender. When MinorTrace logging is on,
        /// it also logs the step with the transferred and total bytes from ScoreCounter.
        /// </summary>
        internal static void RaiseProgress(ClouderProgressArgs args, string message = null)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot lead to invoking null.
            var e = progressCallback;
            if (e != null)
                e(null, args);

            bool bTrace = ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.MinorTrace);
            if (bTrace)
            {
                ScoreCounter.ScoreInfo scoreInfo = ScoreCounter.GetScoreInfo();
                var sb = new StringBuilder();

                if (scoreInfo != null)
                {
                    Log.appendSizeString(sb, scoreInfo.transferredBytes);
                    sb.Append("/");
                    Log.appendSizeString(sb, scoreInfo.totalBytes);
                }
                // g2 with the invariant culture prints two significant digits, so a value of 0.456
                // is logged as 0.46.
                Log.Write("{0}:{1} '{2}' {3}", args.Message, args.Value.ToString("g2", NumberFormatInfo.InvariantInfo), message, sb.ToString());
            }
        }

        /// <summary>
        /// Names the runtime for report subjects, adding Viewer when running under Unity.
        /// </summary>
        static string GetRuntimeString()
        {
            return UnityHelper.Runtime + (UnityHelper.UnityRuntime ? "Viewer" : "");
        }

        /// <summary>
        /// Uploads a project. New projects get a server user and a bucket folder, then go through
        /// PutNewProject4. Existing ones are checked for cloud, header, edit rights and local
        /// storage path, then go through PutProject4. After any first-time upload, permissions,
        /// license and links are read back into the project's params.
        /// </summary>
        internal static ResultInfo Commit(string projectPath, bool bNew, ClouderProject project, string licenseIdForNewProject, ClouderProgressArgs progress = null, bool checkPermissions = true, string convert425bucket = null, bool notArchive425 = false)        {
            ResultInfo resInfo = new ResultInfo(Result.Fail);
            ErrorMessage = string.Empty;

            bool bNeedDispose = false;
            User cacheUser = null;
            try
            {
                // ResetScoreCounter scopes the score counter to this commit.
                using (new ResetScoreCounter())
                {
                    using (new ralveto.Utils.LogStopwatch(string.Format("Commit : path [{0}]", projectPath)))
                    {
                        ScoreCounter.Init(0, SyncOperation.PrepareCommit);
                        Log.StartCounting();

                        if (project == null)
                        {
                            // When no project is passed, it is opened from projectPath and
                            // disposed in the outer finally.
                            project = ClouderProject.Open(projectPath, null);
                            bNeedDispose = true;
                        }

                        DateTime prevLastWriteTime = DateTime.Now;

                        // Start time as a Unix timestamp string, sent with the commit statistics
                        // below.
                        string localAdvStart = ConvertToUnixTimestamp(DateTime.UtcNow).ToString();

                        try
                        {
                            bool bPutNewProject = false;
                            if (bNew)
                            {
                                // For a new project a server-side user is created first; if that
                                // fails, the commit returns before anything is uploaded.
                                resInfo = Web.CreateUserForNewProject(out cacheUser, project, licenseIdForNewProject, convert425bucket);
                                Start(cacheUser, "checkin", project.Name);
                                if (!resInfo.IsOk)
                                {
                                    return resInfo;
                                }
                                string currStoragePath = project.Params.GetLocalStoragePath();
                                // When a local storage path is set, a folder named after the
                                // bucket is created under it; if that fails, the commit ends with
                                // NoCreateFile.
                                if (!string.IsNullOrEmpty(currStoragePath))
                                {
                                    try
                                    {
                                        string path = Path.Combine(project.Params.GetLocalStoragePath(), project.Params.bucketName);
                                        Directory.CreateDirectory(path);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write(e.ToString());
                                        return new ResultInfo(Result.NoCreateFile, null, e);
                                    }
                                }

                                resInfo = ClientFactory.Process(cacheUser, project,  () => { return PutNewProject4(project, progress, convert425bucket, notArchive425); }, ClientFactory.ProcessFlags.ConnectS3, "PutNewProject4");
                                bPutNewProject = true;
                            }
                            else
                            {
                                // An existing project can only be committed to the cloud storage
                                // it came from.
                                if (!Web.CheckSameCloudStorage(project.Params.cloudStorage))
                                {
                                    return new ResultInfo(Result.ErrorWrongCloud);
                                }
                                ClouderProjectInfo cpi;
                                resInfo = ClouderProject.GetHeader(project.GetProjectReference(), out cpi);
                                if (!resInfo.IsOk)
                                {
                                    // NotExist is tolerated: cpi stays null and the project is
                                    // uploaded as new below.
                                    if (resInfo.res != Result.NotExist)
                                        return resInfo;
                                }
                                // Existing projects need at least EDIT access.
                                if (resInfo.IsOk && cpi.accessLevel < ProjectAccess.EDIT)
                                {
                                    Log.Write("Commit : You have no rigth to commit changes");
                                    return new ResultInfo(Result.NoWriteAccess, "You have no rigth to commit changes");
                                }

                                resInfo = User.GetUser(out cacheUser, project.Params.bucketName);
                                if (!resInfo.IsSucceeded)
                                {
                                    Log.Write("IdentificationFailed failed");
                                    return resInfo;
                                }

                                Start(cacheUser, "commit", project.Name);

                                //check current storage path
                                var resCheckLoc = CheckLocalStoragePath(project);
                                if(!resCheckLoc.IsOk)
                                {
                                    return resCheckLoc;
                                }

                                // A project the server knows goes through ProcessExisting. One
                                // missing on the server is uploaded as new and flagged, so its
                                // header is fetched afterwards.
                                if (cpi != null)
                                {
                                    resInfo = ClientFactory.ProcessExisting(cacheUser, project, () => { return PutProject4(project, progress, checkPermissions); }, ClientFactory.ProcessFlags.ConnectS3, false, null, "PutProject");
                                }
                                else
                                {
                                    resInfo = ClientFactory.Process(cacheUser, project, () => { return PutProject4(project, progress, checkPermissions); }, ClientFactory.ProcessFlags.ConnectS3, "PutNewProject");
                                    bPutNewProject = true;
                                }
                                // A failure that carries an exception is rethrown, so the catch
                                // blocks below map it the same way as a direct throw.
                                if (!resInfo.IsOk && resInfo.ex != null)
                                    throw resInfo.ex;
                            }
                            // New uploads have no local permission data yet, so the header is read
                            // back and its permissions, license, marker tags and external links
                            // are copied into Params.
                            if (bPutNewProject && resInfo.IsOk)
                            {
                                // для новых проектов, перед возвратом надо забрать инфу о доступе и каптионсы                            
                                ClouderProjectInfo cpi;
                                resInfo = ClouderProject.GetHeader(project.GetProjectReference(), out cpi);
                                if (resInfo.IsOk)
                                {
                                    project.Params.Permissions = cpi.Permisions;
                                    project.Params.license_id = cpi.license_id;
                                    project.Params.license_role = cpi.license_role;
                                    project.updateProjectParamPermisions();
                                    project.Params.markerTags = cpi.markerTags;
                                    project.Params.ExternalLinks = cpi.ExternalLinks;
                                    project.updateProjectExternalLinks();
                                }
                            }
                        }
                        catch (WebRequestWrapException en)
                        {
                            Log.Write("Error : [{0}]", en.Wrap.ErrorMessage);
                            // Protocol errors go through the status-code mapping. A 5xx makes that
                            // mapping return false, and the exception is rethrown to the outer
                            // catch, where it is reported and mapped.
                            if (en.Wrap.Error == WebRequestWrapErrorEnum.WebException &&
                                en.Wrap.webExceptionStatus == WebExceptionStatus.ProtocolError)
                            {
                                ResultInfo resInfo2;
                                if (processWebRequestWrapExceptionProtocolError(en, out resInfo2))
                                    return resInfo2;
                                else
                                    throw;
                            }
                            // For a new project whose params are not empty, the params are saved
                            // before NoConnection is returned.
                            if (bNew && !project.Params.Empty)
                                project.ParamsSave();

                            ErrorMessage = en.Message;
                            Web.CheckConnectForceUpdate();
                            resInfo = new ResultInfo(Result.NoConnection, en.Message, en);
                            return resInfo;
                        }
                        catch (WebStorageException en)
                        {
                            Log.Write("Error : [{0}], info: {1}", en.Message, en.Info);
                            resInfo = new ResultInfo(ProcessException(en, project, bNeedDispose, Result.S3OperationFail), en.Message);
                            return resInfo;
                        }
                        if (resInfo.IsOk && SendStatistics)
                        {
                            amazon.lib.v2.RevisionControl.StatsSyncProject(SyncOperation.Commit, project.Params.bucketName, localAdvStart);
                        }
                        // When the server says the project does not exist, the bucket link is
                        // cleared and saved, so the project is no longer tied to that bucket.
                        if (resInfo.res == Result.NotExist)
                        {
                            project.Params.bucketName = null;
                            project.ParamsSave();
                        }
                    }
                }
            }
            catch (UserCancelException e)
            {
                Log.Write("Commit : User cancel");

                // Cancelling a first upload asks the server to remove the partly created project,
                // wrapped in Try and TryWithHandle500.
                if (bNew)
                {
                    Try(() => { return Web.TryWithHandle500(() => { ResultInfo r; Web.Request(Web.Methods.projectRemove, out r, Web.PROJECT_ID_TAG, project.Params.bucketName); return r; }, "projectRemoveOnCancelCheckin"); });
                }

                resInfo.res = Result.Cancel;
            }
            catch (IOException e)
            {
                return new ResultInfo(ProcessException(e, project, bNeedDispose, Result.IOError));
            }
            catch (Exception e)
            {
                // When the failure happened before a user was resolved, Start is still called with
                // a placeholder user so the report has context.
                if (cacheUser == null)
                {
                    string projectName = null;
                    if (project != null)
                        projectName = project.Name;
                    RevisionControl.Start("Not logged in", "preCommit", projectName);                    
                }
                resInfo = processUnknownExceptionInfo(e);
            }
            finally
            {
                // This runs on every exit, including the early returns, so a project opened by
                // this method is disposed.
                if (bNeedDispose)
                    project.Dispose();
            }
            if (resInfo.res == Result.NoWriteAccess)
                resInfo.res = Result.Ok;
            return resInfo;
        }

        /// <summary>
        /// When set, a successful commit sends sync statistics through StatsSyncProject.
        /// </summary>
        static internal bool SendStatistics { get; set; }

        #region Internal variables and methods

        static bool isSPCoreAvalable;
        static bool isSPCoreAvalableChecked;

        public static string StackTrace
        {
            get
            {
                return "";
            }

            internal set
            {
                stackTrace = value;
            }
        }
        
        public static Func<string, bool> ExternalCheckLocalStorageFolder;
        public static Action<Project> OnProjectPropsChanged;
        #endregion
    }
}

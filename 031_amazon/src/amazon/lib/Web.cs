/*
 * Sends the program's API calls, uploads and downloads over HTTP and keeps a shared view of
 * whether the server can be reached. Methods and key/value pairs become a URL and a form
 * (MakeRequestString, MakeContentString). WebRequestWrap sends them synchronously (Request,
 * Upload) or asynchronously with retries (RequestTry via sendTry). ParseServerRespond turns the
 * reply envelope into a ResultInfo and its data. Successful calls, the periodic check, proxy
 * changes and the Share app's messages all feed setConnected, which raises the connection events.
 * The domain, regions, proxy and background counter are static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorviLin;
using LitJson;
using ralveto;
using vim;

namespace amazon.lib
{
    /// <summary>
    /// HTTP client for the product's API. A method is called as
    /// {EvvirelDomain}api/{API_Ver}/{method}; its key/value pairs go as a form (POST) and the
    /// signed-in user's token as the "ticket" field. Every reply is the envelope
    /// {"code": int, "message": string, "data": ...}; code 0 is success and "data" is handed to the
    /// caller. The server address is the setting BELDELIN_API_URL (environment), then the
    /// region's api node once one is chosen.
    /// </summary>
    public static class Web
    {
        /// <summary>
        /// The member's name, not its number, goes into the path, so v2 appears as "api/v2/".
        /// </summary>
        public enum ApiVer
        {
            v1 = 1,
            v2 = 2,
        }

        /// <summary>
        /// Each member's name is used verbatim as the last path segment, so renaming a member
        /// changes the URL that is called.
        /// </summary>
        public enum Methods
        {
            userAuthCheck, userLogin, userLogin2fa, userLogin2faOneTime, userLogin2faResend, userLogout, userGet, userEdit, userLicenses, userSessions, userSessionDelete, userAvatarUpload,
            userSsoInit, userSsoCheck, userSsoLicenseInit, userSsoLicenseCheck, userRegionSetDefault, regionServices,
            projectGetList, projectGet, projectGetAccess, projectPermissions, projectCreate, projectEdit, projectRemove, projectArchive,
            projectGetDocuments, projectGetDocumentParts, projectGetDocumentContents, projectGetDocumentPartContents, projectGetContents,
            projectGetRevisions, projectAddDocuments, projectAddDocumentParts, projectAddDocumentContents, projectAddDocumentPartContents,
            projectAddContents, projectAddRevision, projectCommitRevision, projectCommitAndTransfer, projectStatistic, projectChangeOwner,
            projectTeam, projectFullTeam, projectTeamRoleDelete, projectTeamRoleEdit, projectTeamRoleInvite,
            projectReportHistorySend, projectReportMembersDelete, projectReportMembersEdit, projectReportMembersGet, projectReportSend,
            projectTransferSettingsNewProject, projectTransferSettingsRequest, projectTransferSettingsShow,
            projectAddMarkerTags, projectDelMarkerTags, projectEditMarkerTags, projectListMarkerTags,
            projectAttachBox, projectDetachBox, projectChangeShortcutsBox, projectAttachForge, projectDetachForge,
            projectAttachProcore, projectDetachProcore, projectChangeProcore,
            licenseGet, licenseRole, licenseRoleCreate, licenseRoleDelete, licenseRoleEdit, licenseRoleList,
            markerAdd, markerGet, markerList, markerSync, markerDelete, markerRead, markerReadComments, markerCommentAdd, markerCommentList,
            markerAttachProcore, markerCreateProcore, markerDetachProcore,
            markerFilterPresetAdd, markerFilterPresetDelete, markerFilterPresetEdit, markerFilterPresetGetAll, markerFilterPresetReorder, markerFilterPresetVisibility,
            markerPresetAdd, markerPresetDelete, markerPresetEdit, markerPresetGetAll,
            markerSearchSetAdd, markerSearchSetDelete, markerSearchSetEdit, markerSearchSetGetAll,
            appearSetAdd, appearSetDelete, appearSetEdit, appearSetGetAll, appearSetHome, appearSetReorder, appearSetVisibility,
            favoriteAttribsAdd, favoriteAttribsDelete, favoriteAttribsEdit, favoriteAttribsGetAll, favoriteAttribsReorder, favoriteAttribsVisibility,
            linkPresetsAdd, linkPresetsDelete, linkPresetsEdit, linkPresetsGetAll, linkPresetsReorder,
            boxLoggedIn, boxTokenInformation, forgeLoggedIn, forgeTokenInformation, procoreLoggedIn, procoreTokenInformation,
            procoreCompanies, procoreProjects, rfiListProcore, rfiManagersProcore, getRfiPrmissionsProcore,
            externalServiceConnections, externalServiceConnectionDelete,
            screenShotUploadPreview, errorReport, statisticsCrashFeedbackBatch, statisticsSyncProject, statisticsSend,
            // the clash-test service's requests (the viewer's ClashesAPI: tests, revisions, customizations, results, locks, history)
            CLASHES_TEST_GET, CLASHES_TEST_LOCK, CLASHES_TEST_UNLOCK, CLASHES_REVISION_GET, CLASHES_RESULT_GET, CLASHES_CUSTOMIZATION_GET,
            GET, GET_HISTORY, POST, PUT, HEADENTITY,
        }

        public const string PROJECT_ID_TAG = "project_id";
        public const string PROJECT_UUID_TAG = "project_uuid";
        public const string MARKER_ID_TAG = "id";
        public const string LICENSE_ID_TAG = "license_id";
        public const string TICKET_TAG = "ticket";
        /// <summary>
        /// 100 × 1024 × 1024 = 104,857,600 bytes.
        /// </summary>
        public const int MAX_UPLOAD_SIZE = 100 * 1024 * 1024;

        /// <summary>
        /// Changing this value changes every request string built afterwards.
        /// </summary>
        public static ApiVer API_Ver = ApiVer.v2;

        public const string DEFAULT_DOMAIN = "http://127.0.0.1:8765/";
        /// <summary>
        /// A null here means the domain is not resolved yet; the getter fills it on first read and
        /// keeps it.
        /// </summary>
        static string evvirelDomain;
        public static string EvvirelDomain
        {
            get
            {
                if (evvirelDomain == null)
                {
                    var setting = Environment.GetEnvironmentVariable("BELDELIN_API_URL");
                    evvirelDomain = NormalizeDomain(string.IsNullOrEmpty(setting) ? DEFAULT_DOMAIN : setting);
                }
                return evvirelDomain;
            }
            // Setting null makes the next read consult the environment variable again.
            set { evvirelDomain = value == null ? null : NormalizeDomain(value); }
        }

        static string NormalizeDomain(string url)
        {
            return url.EndsWith("/") ? url : url + "/";
        }

        #region request strings
        public static string MakeMethodString(Methods method, bool withTicket = false)
        {
            // Example: v2 and userGet give "api/v2/userGet".
            var s = "api/" + API_Ver + "/" + method;
            if (withTicket)
                s += "?" + TICKET_TAG + "=" + Uri.EscapeDataString(GetToken() ?? "");
            return s;
        }

        public static string MakeRequestString(Methods method, bool withTicket = false)
        {
            return EvvirelDomain + MakeMethodString(method, withTicket);
        }

        /// <summary>
        /// Pages of a project in the web app.
        /// </summary>
        public enum ProjectPage
        {
            Reports,
        }

        /// <summary>
        /// A project's page in the web app, on the configured server: {EvvirelDomain}projects/{id}/{page}.
        /// </summary>
        public static string GetProjectPageUrl(string projectId, ProjectPage page)
        {
            // Example: id "a b" and Reports give "{domain}projects/a%20b/reports".
            return EvvirelDomain + "projects/" + Uri.EscapeDataString(projectId ?? "") + "/" + page.ToString().ToLowerInvariant();
        }

        static string GetToken()
        {
            // Returns null both when there is no ticket and when ExtractUserNameAndToken fails;
            // only the token is kept.
            var ticket = UserInfo.CurrentTicket;
            if (ticket == null)
                return null;
            string userName, token, avatar, userId, expires, expiration, uuid, err;
            if (UserInfo.ExtractUserNameAndToken(ticket.Value, out userName, out token, out avatar, out userId, out expires, out expiration, out uuid, out err))
                return token;
            return null;
        }

        /// <summary>
        /// Key/value pairs at even/odd positions, url-encoded; the token is added when signed in.
        /// </summary>
        public static string MakeContentString(IList<string> kv)
        {
            var sb = new StringBuilder();
            var token = GetToken();
            // The ticket goes first, so a signed-in user's form reads "ticket=T&a=1".
            if (token != null)
                sb.Append(TICKET_TAG).Append('=').Append(Uri.EscapeDataString(token));
            if (kv != null)
            {
                // Pairs are read two at a time and an odd trailing key is dropped: ["a","1","b"]
                // gives "a=1". A null value becomes empty, while a null key makes
                // Uri.EscapeDataString throw.
                for (int i = 0; i + 1 < kv.Count; i += 2)
                {
                    if (sb.Length > 0)
                        sb.Append('&');
                    sb.Append(Uri.EscapeDataString(kv[i])).Append('=').Append(Uri.EscapeDataString(kv[i + 1] ?? ""));
                }
            }
            return sb.ToString();
        }

        public class RequestParams : List<string>
        {
            /// <summary>
            /// Adds the key and then the value, so the list keeps keys at even positions as
            /// MakeContentString expects.
            /// </summary>
            public void Add(string key, string value)
            {
                Add(key);
                Add(value);
            }

            public string[] Get()
            {
                return ToArray();
            }
        }

        /// <summary>
        /// Hides the query string (pre-signed signatures, tickets) of a URL before it is logged.
        /// </summary>
        public static string trimSignature(string url)
        {
            if (url == null)
                return null;
            int q = url.IndexOf('?');
            return q < 0 ? url : url.Substring(0, q);
        }

        public static string clampForShowRequest(string s, int max = 256)
        {
            if (s == null || s.Length <= max)
                return s;
            // A 300-character string becomes its first 256 characters plus "...".
            return s.Substring(0, max) + "...";
        }
        #endregion

        #region reply envelope
        /// <summary>
        /// Server codes are HTTP-like: 0 success, 4xx the caller's fault, 5xx the server's.
        /// </summary>
        public static Result convertResult(int code)
        {
            // Any code not listed, including other 4xx codes, maps to Error.
            switch (code)
            {
                case 0: return Result.Ok;
                case 400: return Result.InvalidParams;
                case 401: return Result.TokenInvalid;
                case 403: return Result.PermissionDenied;
                case 404: return Result.NotFound;
                case 409: return Result.Http409;
                case 413: return Result.BigProject;
                case 500: return Result.InternalError;
                case 501: return Result.CLOUD_RESPONSE_501;
                case 502: return Result.CLOUD_RESPONSE_502;
                default: return Result.Error;
            }
        }

        public static JsonData ParseServerRespond(string url, string responseType, string response, out ResultInfo resInfo, bool isError = false)
        {
            // An empty body counts as Ok, unless isError is set, in which case it is a Fail
            // carrying the URL without its query.
            if (string.IsNullOrEmpty(response))
            {
                resInfo = isError ? new ResultInfo(Result.Fail, trimSignature(url)) : ResultInfo.Ok;
                return null;
            }
            JsonData json;
            try
            {
                // Unparseable text becomes RESPOSE_FORMAT_ERROR with the body clipped for the log.
                json = JsonMapper.ToObject(response);
            }
            catch (Exception e)
            {
                resInfo = new ResultInfo(Result.RESPOSE_FORMAT_ERROR, clampForShowRequest(response), e);
                return null;
            }
            if (!json.IsObject || !json.ContainsKey("code"))
            {
                resInfo = new ResultInfo(Result.RESPOSE_FORMAT_ERROR, clampForShowRequest(response));
                return null;
            }
            int code = (int)json["code"];
            string message = json.ContainsKey("message") && json["message"] != null ? json["message"].ToString() : null;
            resInfo = new ResultInfo(convertResult(code), message);
            // The data is returned even when the code is not 0, so callers must check resInfo
            // first.
            return json.ContainsKey("data") ? json["data"] : null;
        }
        #endregion

        #region connection state
        /// <summary>
        /// This stays null until the first check, then holds true or false.
        /// </summary>
        static bool? isConnected;
        public static bool? IsConnected { get { return isConnected; } }
        public static bool LastConnected { get { return isConnected ?? false; } }

        public static event Action OnConnectionEstablished;
        public static event Action OnConnectionLost;
        public static event Action<bool> OnConnectionChanged;
        public static event Action<bool?, bool?> OnIsConnectedChanged;
        public static event Action OnClockOffsetChanged;

        public delegate bool CheckConnectUpdateDelegate();
        /// <summary>
        /// Asked before each periodic connection check; the check is skipped while it answers false.
        /// </summary>
        public static CheckConnectUpdateDelegate checkConnectUpdateDelegate;
        public const double CheckConnectPeriodSec = 30;
        static bool checkConnectUpdating, checkConnectUpdateStopped;
        public static event Action OnNotifierRoomEstablished;
        public static event Action OnNotifierRoomLost;

        static void setConnected(bool connected)
        {
            var prev = isConnected;
            isConnected = connected;
            // Events fire only on a change. The first result also counts, because null differs
            // from false, so an initial failure raises OnConnectionLost. They run on the calling
            // thread, often a pool thread.
            if (prev == connected)
                return;
            OnIsConnectedChanged?.Invoke(prev, connected);
            OnConnectionChanged?.Invoke(connected);
            if (connected)
                OnConnectionEstablished?.Invoke();
            else
                OnConnectionLost?.Invoke();
        }

        public static void OpNotifierRoomEstablished()
        {
            OnNotifierRoomEstablished?.Invoke();
        }

        public static void OpNotifierRoomLost()
        {
            OnNotifierRoomLost?.Invoke();
        }

        /// <summary>
        /// Asks the server (userAuthCheck) once and sets IsConnected from the answer.
        /// </summary>
        public static void CheckConnectForceUpdate()
        {
            // In mirror mode the Share app is asked to report again instead of the server being
            // contacted.
            if (ShareOnlineMirror == true)
            {
                sharedOnlineForceUpdateDelegate?.Invoke();
                return;
            }
            // Runs on the thread pool so the caller never waits on the 10-second request.
            ThreadPool.QueueUserWorkItem(_ => CheckConnectSync());
        }

        /// <summary>
        /// shareOnlineMirror true: the program takes its connection state from the share app
        /// instead of asking the server itself.
        /// </summary>
        public static void CheckConnectStart(bool? shareOnlineMirror = null)
        {
            // A null argument leaves the current mirror setting unchanged.
            if (shareOnlineMirror.HasValue)
                ShareOnlineMirror = shareOnlineMirror;
            CheckConnectForceUpdate();
            // This flag is set only here and never cleared, so repeated calls start one 30-second
            // chain.
            if (!checkConnectUpdating)
            {
                checkConnectUpdating = true;
                MainThreadActions.Add(CheckConnectPeriodSec, checkConnectUpdate);
            }
        }

        /// <summary>
        /// The periodic check that CheckConnectStart begins, on the main thread queue.
        /// </summary>
        static void checkConnectUpdate()
        {
            // The check is skipped while stopped, while mirroring, or while the delegate answers
            // false. It is rescheduled regardless, so the chain never ends.
            if (!checkConnectUpdateStopped && ShareOnlineMirror != true && (checkConnectUpdateDelegate == null || checkConnectUpdateDelegate()))
                ThreadPool.QueueUserWorkItem(_ => CheckConnectSync());
            MainThreadActions.Add(CheckConnectPeriodSec, checkConnectUpdate);
        }

        /// <summary>
        /// Pauses the periodic check until the proxy is applied (ApplyChangesAndCheck, TurnProxyOff).
        /// </summary>
        public static void CheckConnectUpdateStop()
        {
            // Only ApplyChangesAndCheck clears this flag.
            checkConnectUpdateStopped = true;
        }

        /// <summary>
        /// Sends the requests through ProxySettings from now on, checks the connection through it
        /// and answers Ok when the server is reached; the periodic check goes on.
        /// </summary>
        public static void ApplyChangesAndCheck(Action<Result> answer)
        {
            var p = ProxySettings;
            if (p.IsOn)
            {
                var proxy = new WebProxy(p.host, p.port) { BypassProxyOnLocal = p.BypassOnLocal };
                if (!string.IsNullOrEmpty(p.UserName))
                    proxy.Credentials = new NetworkCredential(p.UserName, p.Password);
                // DefaultWebProxy applies to every later WebRequest in the process, not only to
                // the API.
                WebRequest.DefaultWebProxy = proxy;
            }
            else
                WebRequest.DefaultWebProxy = null;
            // Runs on the calling thread and may block for up to the 10-second timeout before the
            // answer is given.
            bool connected = CheckConnectSync();
            checkConnectUpdateStopped = false;
            answer(connected ? Result.Ok : Result.NoConnections);
        }

        /// <summary>
        /// Direct connection: the proxy is switched off and the connection checked (ApplyChangesAndCheck).
        /// </summary>
        public static void TurnProxyOff(Action<Result> answer)
        {
            var p = ProxySettings;
            // The ProxySettings setter also persists the value through WriteProxySettingFunc.
            p.IsOn = false;
            ProxySettings = p;
            ApplyChangesAndCheck(answer);
        }

        /// <summary>
        /// Folder where files downloaded by URL are cached.
        /// </summary>
        public static string CachedDownloadFolder { get; private set; }

        public static void SetCachedDownloadFolder(string folder)
        {
            CachedDownloadFolder = folder;
        }

        /// <summary>
        /// The cloud's regions (entry 0 auto-detect); unless a region list is set, the one region
        /// is the configured server (EvvirelDomain).
        /// </summary>
        public static ServerNodes ServersList
        {
            // The first read builds a single-region list from EvvirelDomain; setting null makes
            // the next read rebuild it.
            get { return serversList ?? (serversList = ConfiguredRegions()); }
            set { serversList = value; }
        }
        static ServerNodes serversList;

        static ServerNodes ConfiguredRegions()
        {
            var uri = new Uri(EvvirelDomain);
            var api = new UserInfo.ServerInfo { id = "api", host = uri.Host, port = uri.Port, protocol = uri.Scheme };
            return new ServerNodes { all_nodes = new List<ServerNode> { new ServerNode { id = "auto", name = uri.Host, services = new Urls { api = api } } } };
        }

        public static void GetServersList(ref ServerNodes nodes)
        {
            nodes = ServersList;
        }

        /// <summary>The region list as the viewer awaits it, with NotExists while it is not known.</summary>
        public static Task<(ResultInfo, ServerNodes)> GetServersListAsync(CancellationToken cancel)
        {
            var nodes = ServersList;
            // The task is already complete when returned; the token is not consulted.
            var res = nodes != null ? ResultInfo.Ok : new ResultInfo(Result.NotExists, "no regions");
            return Task.FromResult((res, nodes));
        }

        /// <summary>The region to use when the user picks none: the auto-detect entry's.</summary>
        public static void RequestNearestRegionId(Action<ResultInfo, string> answer)
        {
            var auto = ServersList?.auto;
            answer(auto != null ? ResultInfo.Ok : new ResultInfo(Result.NotExists, "no regions"), auto?.id);
        }

        /// <summary>The viewer's awaited form; a cancel answers UserCancel.</summary>
        public static Task<(ResultInfo info, string regionId)> GetNearestRegionIdAsync(CancellationToken cancel)
        {
            var tcs = new TaskCompletionSource<(ResultInfo, string)>();
            // Whichever result comes first wins, because TrySetResult ignores later calls. A token
            // cancelled before the call registers a callback that runs at once, so the canceled
            // result arrives ahead of the region.
            cancel.Register(() => tcs.TrySetResult((ResultInfo.CreateCanceled(), null)));
            RequestNearestRegionId((resInfo, id) => tcs.TrySetResult((resInfo, id)));
            return tcs.Task;
        }

        /// <summary>
        /// Downloads url once into CachedDownloadFolder/cache (the file is named after the url's
        /// hash) and answers the local path on the main thread; a file already there is answered
        /// at once unless reload.
        /// </summary>
        public static void RequestCachedDowloadUrl(string url, Action<Result, string> answer, bool reload = false, object downloader = null)
        {
            string folder = Path.Combine(CachedDownloadFolder ?? Path.GetTempPath(), "cache");
            // The name is the URL's hash as 16 hex digits plus the extension of the URL's path; a
            // query string never enters the extension.
            string path = Path.Combine(folder, Hash.Long(url).ToString("x16") + Path.GetExtension(new Uri(url).AbsolutePath));
            // A cached file is answered at once on the caller's thread, whereas a download answers
            // later on the main thread.
            if (!reload && File.Exists(path))
            {
                answer(Result.Ok, path);
                return;
            }
            Task.Run(() =>
            {
                Result res = Result.Ok;
                try
                {
                    Directory.CreateDirectory(folder);
                    using (var client = new WebClient())
                        client.DownloadFile(url, path + ".part");
                    // File.Move fails when the target exists, which is the reload case, so the old
                    // file is deleted first.
                    if (File.Exists(path))
                        File.Delete(path);
                    File.Move(path + ".part", path);
                }
                catch (Exception e)
                {
                    Log.Write("RequestCachedDowloadUrl {0}: {1}", url, e.Message);
                    // Every failure, whether network or disk, is reported as ConnectionError with
                    // a null path.
                    res = Result.ConnectionError;
                }
                MainThreadActions.Add(() => answer(res, res == Result.Ok ? path : null));
            });
        }

        public static bool CheckConnectSync()
        {
            try
            {
                // The reply body is ignored; only reaching the server matters here.
                WebRequestWrap.Sync(MakeRequestString(Methods.userAuthCheck), timeout: 10000);
                setConnected(true);
            }
            catch (WebRequestWrapException e)
            {
                // Any HTTP answer means the server is reachable.
                setConnected(e.Wrap.Error == WebRequestWrapErrorEnum.WebException && e.Wrap.webExceptionStatus == WebExceptionStatus.ProtocolError);
            }
            catch (Exception)
            {
                // Anything else, such as a name lookup or timeout, counts as disconnected.
                setConnected(false);
            }
            return LastConnected;
        }

        /// <summary>
        /// Returns Ok when the server accepts the ticket.
        /// </summary>
        public static Result CheckTicket(string ticket)
        {
            try
            {
                // MakeContentString(null) sends only the current token as "ticket=..."; the
                // parameter is not read.
                var wrap = WebRequestWrap.Sync(MakeRequestString(Methods.userAuthCheck), MakeContentString(null), timeout: 10000);
                ResultInfo resInfo;
                ParseServerRespond(wrap.Url, wrap.ResponseType, wrap.Response, out resInfo);
                return resInfo.res;
            }
            catch (WebRequestWrapException e)
            {
                // Transport errors are mapped to a Result by RevisionControl.
                return RevisionControl.processWebRequestWrapException(e);
            }
        }

        public static ResultInfo ChangeRegion(ServerNode region)
        {
            // A missing or unready region leaves the domain unchanged and still answers Ok.
            if (region != null && region.apiUrl != null && region.apiUrl.Ready)
            {
                var api = region.apiUrl;
                var protocol = string.IsNullOrEmpty(api.protocol) ? "https" : api.protocol;
                // Every later request goes to this domain; a ServersList that was already built is
                // not rebuilt.
                EvvirelDomain = api.port > 0 ? string.Format("{0}://{1}:{2}/", protocol, api.host, api.port) : string.Format("{0}://{1}/", protocol, api.host);
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// The local clock's offset in seconds: from the user's NTP server when there is one,
        /// else from the Date header of userAuthCheck.
        /// </summary>
        public static void TryUpdateClockOffset()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var ntp = UserInfo.CurrentUser?.ServerNtp;
                    if (ntp != null && ntp.Ready)
                    {
                        // SNTP is tried first; a failure is logged and the HTTP Date header is
                        // used instead.
                        var answer = new SNTP.SNTPClient(ntp.host, ntp.port).QueryServer();
                        if (answer.Succeeded)
                        {
                            // In seconds, positive when the server is ahead of the local clock.
                            ralveto.Utils.LocalClockOffset = answer.Data.LocalClockOffset.TotalSeconds;
                            OnClockOffsetChanged?.Invoke();
                            return;
                        }
                        Log.Write("TryUpdateClockOffset: sntp {0}", answer.ErrorData.ErrorText);
                    }
                    var meta = new NameValueCollection();
                    // t0 is taken before the request, so the round-trip delay and the header's
                    // one-second resolution enter the offset. Example: a Date of 12:00:05 with t0
                    // 12:00:03.4 gives +1.6 s.
                    var t0 = DateTime.UtcNow;
                    WebRequestWrap.Sync(MakeRequestString(Methods.userAuthCheck), timeout: 10000, response_metadata: meta, options: WebRequestWrapOptionsEnum.FullResponseMetadata);
                    DateTime server;
                    var date = meta["Date"];
                    // The styles yield a UTC time to compare with UtcNow. Without a usable Date
                    // header the offset stays unchanged and no event fires.
                    if (date != null && DateTime.TryParse(date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out server))
                    {
                        ralveto.Utils.LocalClockOffset = (server - t0).TotalSeconds;
                        OnClockOffsetChanged?.Invoke();
                    }
                }
                catch (Exception e)
                {
                    Log.Write("TryUpdateClockOffset: {0}", e.Message);
                }
            });
        }

        /// <summary>
        /// Set by the program that keeps the proxy settings between runs: they are read once when
        /// first asked for, and written whenever they are set.
        /// </summary>
        public static Action<ralveto.Utils.ProxySetting> WriteProxySettingFunc;
        public static Func<ralveto.Utils.ProxySetting> ReadProxySettingFunc;
        static bool proxySettingsRead;

        public static ralveto.Utils.ProxySetting ProxySettings
        {
            get
            {
                // The stored settings are read once, lazily. The setter also sets the flag, so a
                // value set before the first read is not overwritten by the stored one.
                if (!proxySettingsRead && ReadProxySettingFunc != null)
                {
                    proxySettingsRead = true;
                    ralveto.Utils.GlobalConfig.SetProxySettings(ReadProxySettingFunc());
                }
                return ralveto.Utils.GlobalConfig.GetProxySettings();
            }
            set
            {
                proxySettingsRead = true;
                ralveto.Utils.GlobalConfig.SetProxySettings(value);
                // Requests keep using the old proxy until ApplyChangesAndCheck sets
                // DefaultWebProxy.
                WriteProxySettingFunc?.Invoke(value);
            }
        }
        #endregion

        #region shared online (the Share app holds the session)
        /// <summary>
        /// null while unknown; true when the session is the Share app's and this process mirrors it.
        /// </summary>
        public static bool? ShareOnlineMirror;
        public static Action<Action<Result>> sharedOnlineProxyDelegate;
        public static Action sharedOnlineForceUpdateDelegate;
        public static Action sharedOnlineForceCheckTicketDelegate;
        /// <summary>
        /// Set once the Share app has reported its connection state.
        /// </summary>
        public static bool SharedOnlineStateUpdated { get; private set; }

        /// <summary>
        /// The online state that the Share app sends to the apps that mirror it, with its session
        /// (ticket, e-mail, region), so that they follow its log-in.
        /// </summary>
        public static MsgOnline ShareOnlineGetMsg(bool doesErrorHappenLogout)
        {
            var msg = new MsgOnline();
            msg.doesErrorHappenLogout = doesErrorHappenLogout;
            // Tri-state: 1 connected, 0 not connected, -1 unknown; OnSharedOnlineState reads it
            // back the same way.
            msg.connected = isConnected.HasValue ? (isConnected.Value ? 1 : 0) : -1;
            var p = ProxySettings;
            msg.proxy_setting = new MsgProxySetting { IsOn = p.IsOn, host = p.host, port = p.port, UserName = p.UserName, Password = p.Password, BypassOnLocal = p.BypassOnLocal };
            if (UserInfo.CurrentTicket != null)
            {
                msg.ticket = UserInfo.CurrentTicket.Value;
                msg.ticket_temporary = UserInfo.CurrentTicket.Temporary;
                msg.email = UserInfo.CurrentUser?.EMail;
                if (UserInfo.CurrentUser?.ServerRegion != null)
                    msg.region = JsonMapper.ToJson(UserInfo.CurrentUser.ServerRegion);
            }
            return msg;
        }

        /// <summary>
        /// The Share app reports its connection and session; this process follows it: the Share
        /// app's ticket logs it in, none logs it out.
        /// </summary>
        public static void OnSharedOnlineState(MsgOnline msg)
        {
            // Any message turns on mirror mode, after which checkConnectUpdate no longer asks the
            // server itself.
            ShareOnlineMirror = true;
            if (msg.connected >= 0)
                setConnected(msg.connected != 0);
            if (!string.IsNullOrEmpty(msg.ticket))
                RevisionControl.CreateTicket(msg.ticket, msg.ticket_temporary, msg.email, msg.region != null ? JsonMapper.ToObject<ServerNode>(msg.region) : null, out _, false);
            else if (UserInfo.CurrentUser != null)
            {
                // The logout runs only while a user is signed in, so repeated messages without a
                // ticket log out once.
                UserInfo.CurrentUser = null;
                RevisionControl.InvokeOnCurrentUserLogout(msg.doesErrorHappenLogout);
            }
            SharedOnlineStateUpdated = true;
        }
        #endregion

        #region background guard
        static readonly List<Func<bool>> backgroundListeners = new List<Func<bool>>();
        static int backgroundCount;

        public static void AddBackgroundListener(Func<bool> listener)
        {
            lock (backgroundListeners)
                backgroundListeners.Add(listener);
        }

        /// <summary>
        /// Marks a request in flight; listeners are called when the first starts and when the last ends.
        /// </summary>
        public class BackgoundGuard : IDisposable
        {
            bool disposed;
            public BackgoundGuard()
            {
                // The Interlocked counter fires listeners only on the 0→1 step. With two guards,
                // the first constructor and the last Dispose notify.
                if (Interlocked.Increment(ref backgroundCount) == 1)
                    notify();
            }

            public void Dispose()
            {
                // The flag keeps a repeated Dispose from decrementing twice.
                if (disposed)
                    return;
                disposed = true;
                if (Interlocked.Decrement(ref backgroundCount) == 0)
                    notify();
            }

            static void notify()
            {
                Func<bool>[] list;
                lock (backgroundListeners)
                    list = backgroundListeners.ToArray();
                foreach (var l in list)
                {
                    try { l(); } catch { }
                }
            }
        }
        #endregion

        #region multipart
        public class MultipartFormDataItem
        {
            public string name;
            public string filename;
            public string content_type;
            public byte[] content;
            public string content_file_path;
        }

        /// <summary>
        /// Writes the form fields (from the url-encoded contentString) and the items as
        /// multipart/form-data and returns the content type with its boundary.
        /// </summary>
        public static string FillUploadStream(List<MultipartFormDataItem> items, string contentString, Stream stream, ProgressAsyncInterface progress)
        {
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            var enc = Encoding.UTF8;
            // All text, including field values, is written as UTF-8.
            Action<string> write = s => { var b = enc.GetBytes(s); stream.Write(b, 0, b.Length); };
            if (!string.IsNullOrEmpty(contentString))
            {
                // Each url-encoded pair, including the ticket from MakeContentString, becomes a
                // form field. Uri.UnescapeDataString reverses EscapeDataString exactly, spaces
                // included, and a pair without '=' gets an empty value.
                foreach (var pair in contentString.Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    string key = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                    string value = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
                    write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + key + "\"\r\n\r\n" + value + "\r\n");
                }
            }
            if (items != null)
            {
                foreach (var item in items)
                {
                    // The filename falls back to the field name, and the content type to
                    // application/octet-stream.
                    write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + item.name + "\"; filename=\"" + (item.filename ?? item.name) + "\"\r\n");
                    write("Content-Type: " + (item.content_type ?? "application/octet-stream") + "\r\n\r\n");
                    // Bytes take precedence over a file path; with neither, the part is sent
                    // empty.
                    if (item.content != null)
                        stream.Write(item.content, 0, item.content.Length);
                    else if (!string.IsNullOrEmpty(item.content_file_path))
                        using (var f = File.OpenRead(item.content_file_path))
                            f.CopyTo(stream);
                    write("\r\n");
                }
            }
            write("--" + boundary + "--\r\n");
            // The caller must send this header value, since the body is only valid with this
            // boundary.
            return "multipart/form-data; boundary=" + boundary;
        }
        #endregion

        #region requests
        public class SendRequestAsyncArgs
        {
            public enum CrcEnum
            {
                None,
                Md5,
                Sha1,
            }

            public string requestString;
            public string contentString;
            public List<MultipartFormDataItem> contentData;
            public string contentFilePath;
            public Stream outStream;
            public string outFilePath;
            public int timeout;
            public NameValueCollection metadata;
            public NameValueCollection response_metadata;
            public ProgressAsyncInterface progress;
            public WebRequestWrapOptionsEnum options;
            /// <summary>
            /// -1 means use the configured WebStorage client setting (attemptsOf).
            /// </summary>
            public int numAttemps = -1;
            public int priority;
            public CrcEnum crcMethod;
            public string crc;
            public string method;
            public string accept;
            public byte[] requestData;
            /// <summary>
            /// The answer is parsed as the API's reply envelope.
            /// </summary>
            public bool apiRequest;

            public SendRequestAsyncArgs()
            {
            }

            public SendRequestAsyncArgs(bool apiRequest)
            {
                this.apiRequest = apiRequest;
            }
        }

        public static SendRequestAsyncArgs DownloadFileTryArgs()
        {
            // Presetting response_metadata makes the reply headers get collected.
            return new SendRequestAsyncArgs(false) { response_metadata = new NameValueCollection() };
        }

        /// <summary>
        /// Runs the request on a worker; answer gets the wrap, or the exception on any error.
        /// </summary>
        public static void SendRequestInvoke(SendRequestAsyncArgs args, Action<Exception, IWebRequestWrap, bool> answer)
        {
            // The third answer argument is always false.
            WebRequestWrap.Async(args, (wrap, e) => answer(e, wrap, false));
        }

        static ResultInfo resultOf(Exception e)
        {
            if (e == null)
                return ResultInfo.Ok;
            // Wrap exceptions are mapped by RevisionControl; any other exception becomes
            // Result.Exception carrying its message.
            var we = e as WebRequestWrapException;
            if (we != null)
                return RevisionControl.processWebRequestWrapExceptionInfo(we);
            return new ResultInfo(Result.Exception, e.Message, e);
        }

        static int attemptsOf(int numAttemps)
        {
            // A negative value means the configured count; 0 or 1 both mean a single send.
            return numAttemps < 0 ? WebStorage.Client.settings.numAttemps : numAttemps;
        }

        /// <summary>
        /// Sends args and retries while the answer is NoConnection, doubling the pause (1 s, 2 s, ...).
        /// </summary>
        static void sendTry(SendRequestAsyncArgs args, int attempt, Action<ResultInfo, IWebRequestWrap> answer)
        {
            int numAttemps = attemptsOf(args.numAttemps);
            WebRequestWrap.Async(args, (wrap, e) =>
            {
                var resInfo = resultOf(e);
                // Only NoConnection is retried. With 3 attempts, a failure at attempt 0 waits 1 s
                // and one at attempt 1 waits 2 s; attempt 2 is answered whatever happens.
                if (resInfo.res == Result.NoConnection && attempt + 1 < numAttemps)
                {
                    int pause = (1 << attempt) * 1000;
                    // The pause sleeps a pool thread, not the thread WebRequestWrap called back
                    // on.
                    ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(pause); sendTry(args, attempt + 1, answer); });
                    return;
                }
                // Success marks the server reachable; a failure here does not mark it lost.
                if (e == null)
                    setConnected(true);
                answer(resInfo, wrap);
            });
        }

        public static void RequestTry(Methods method, SendRequestAsyncArgs args, Action<ResultInfo, JsonData, bool> answer, params string[] kv)
        {
            // Any requestString and contentString already in args are overwritten.
            args.requestString = MakeRequestString(method);
            args.contentString = MakeContentString(kv);
            sendTry(args, 0, (resInfo, wrap) =>
            {
                JsonData data = null;
                // The envelope is parsed only after the transport succeeds, and the server's code
                // then replaces resInfo.
                if (resInfo.IsOk)
                    data = ParseServerRespond(wrap.Url, wrap.ResponseType, wrap.Response, out resInfo);
                answer(resInfo, data, false);
            });
        }

        public static void RequestTry(Methods method, Action<ResultInfo, JsonData, bool> answer, params string[] kv)
        {
            RequestTry(method, new SendRequestAsyncArgs(true), answer, kv);
        }

        public static void RequestTry(Methods method, List<MultipartFormDataItem> contentData, Action<ResultInfo, JsonData, bool> answer, params string[] kv)
        {
            RequestTry(method, new SendRequestAsyncArgs(true) { contentData = contentData }, answer, kv);
        }

        /// <summary>
        /// One attempt, no retry.
        /// </summary>
        public static void RequestAsync(Methods method, Action<ResultInfo, JsonData, bool> answer, params string[] kv)
        {
            RequestTry(method, new SendRequestAsyncArgs(true) { numAttemps = 1 }, answer, kv);
        }

        /// <summary>
        /// Synchronous call; transport errors throw WebRequestWrapException (RevisionControl.Try handles them).
        /// </summary>
        public static JsonData Request(Methods method, out ResultInfo resInfo, params string[] kv)
        {
            return Request(method, 0, out resInfo, kv);
        }

        public static JsonData Request(Methods method, int timeout, out ResultInfo resInfo, params string[] kv)
        {
            // Transport failures throw before setConnected runs, so only a completed exchange
            // marks the server reachable.
            var wrap = WebRequestWrap.Sync(MakeRequestString(method), MakeContentString(kv), timeout: timeout);
            setConnected(true);
            return ParseServerRespond(wrap.Url, wrap.ResponseType, wrap.Response, out resInfo);
        }

        public static JsonData Request(Methods method, out Result res, params string[] kv)
        {
            return Request(method, 0, out res, kv);
        }

        public static JsonData Request(Methods method, int timeout, out Result res, params string[] kv)
        {
            ResultInfo resInfo;
            var data = Request(method, timeout, out resInfo, kv);
            res = resInfo.res;
            return data;
        }

        public static JsonData Upload(Methods method, List<MultipartFormDataItem> contentData, out Result res, params string[] kv)
        {
            // Unlike Request, this neither passes a timeout nor updates the connection state.
            var wrap = WebRequestWrap.Sync(MakeRequestString(method), MakeContentString(kv), contentData);
            ResultInfo resInfo;
            var data = ParseServerRespond(wrap.Url, wrap.ResponseType, wrap.Response, out resInfo);
            res = resInfo.res;
            return data;
        }

        /// <summary>
        /// A 500 answer is retried once after a second.
        /// </summary>
        public static ResultInfo TryWithHandle500(Func<ResultInfo> func, string name = null)
        {
            // Any other wrap exception, or a failure on the second call, is rethrown; other
            // exception types pass straight through. The log names func's method unless name is
            // given.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return func();
                }
                catch (WebRequestWrapException e)
                {
                    if (attempt == 0 && e.Wrap.ResponseStatusCode == HttpStatusCode.InternalServerError)
                    {
                        Log.Write("{0}: server error 500, retry", name ?? func.Method.Name);
                        Thread.Sleep(1000);
                        continue;
                    }
                    throw;
                }
            }
        }

        public static void DownloadFileTry(SendRequestAsyncArgs args, string path, Action<ResultInfo, NameValueCollection, bool> answer)
        {
            // The body goes to path. The collected headers are answered even when the request
            // fails.
            args.outFilePath = path;
            if (args.response_metadata == null)
                args.response_metadata = new NameValueCollection();
            sendTry(args, 0, (resInfo, wrap) => answer(resInfo, args.response_metadata, false));
        }

        public static void DownloadFileTry(string url, string path, int timeout, Action<ResultInfo, NameValueCollection, bool> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            var args = DownloadFileTryArgs();
            args.requestString = url;
            args.timeout = timeout;
            args.progress = progress;
            args.numAttemps = numAttemps;
            args.priority = priority;
            DownloadFileTry(args, path, answer);
        }

        public static void DownloadFileTry(string url, string path, Action<ResultInfo, NameValueCollection, bool> answer, ProgressAsyncInterface progress = null)
        {
            DownloadFileTry(url, path, 0, answer, progress);
        }

        public static void UploadFileTry(string url, string path, int timeout, Action<ResultInfo, NameValueCollection, bool> answer)
        {
            // The file at path is the request body, and the reply is not parsed as an API
            // envelope.
            var args = new SendRequestAsyncArgs(false) { requestString = url, contentFilePath = path, timeout = timeout, response_metadata = new NameValueCollection() };
            sendTry(args, 0, (resInfo, wrap) => answer(resInfo, args.response_metadata, false));
        }
        #endregion
        #region account and project helpers
        /// <summary>
        /// userLogin: a reply with "key" and "method" asks for the second factor (Wait2Fa);
        /// otherwise it holds the ticket.
        /// </summary>
        public static ITicket GetAuth2faTicket(string userName, char[] password, ref ServerNode region, out ResultInfo resInfo, out string key, out string method)
        {
            key = null;
            method = null;
            // Switching region first sends the login to that region's server.
            ChangeRegion(region);
            var data = Request(Methods.userLogin, out resInfo, "email", userName, "password", new string(password));
            // The server refuses a wrong e-mail and password pair; the sign-in screen tells it as ERR_WRONG_PASSW.
            if (resInfo.res == Result.PermissionDenied)
                resInfo = new ResultInfo(Result.ERR_WRONG_PASSW, resInfo.info);
            if (!resInfo.IsOk || data == null)
                return null;
            // Both fields must be present. If only "key" is there, key keeps its value and the
            // reply is still treated as holding the ticket.
            if (data.TryGetValue("key", out key) && data.TryGetValue("method", out method))
            {
                resInfo = new ResultInfo(Result.Wait2Fa);
                return null;
            }
            ITicket ticket;
            string email;
            resInfo = Utils.CreateTicket(data, false, out ticket, out email);
            // The caller (RequestLogin2fa) only checks the ticket: the signed-in user is set here.
            if (resInfo.IsOk)
                UserInfo.CurrentUser = new UserInfo(ticket, email, region);
            return ticket;
        }

        public static ResultInfo GetAvatar(out string avatar, out string user_uid, string userId)
        {
            avatar = null;
            user_uid = null;
            ResultInfo resInfo;
            var data = Request(Methods.userGet, out resInfo, "id", userId);
            if (resInfo.IsOk && data != null)
            {
                data.TryGetValue("avatar", out avatar);
                data.TryGetValue("uuid", out user_uid);
            }
            return resInfo;
        }

        /// <summary>
        /// projectCreate gives the new project's bucket; the storage user is then made for it.
        /// </summary>
        internal static ResultInfo CreateUserForNewProject(out User user, ClouderProject project, string licenseId, string convert425bucket)
        {
            user = null;
            ResultInfo resInfo;
            // RequestParams keeps the pairs aligned; optional fields are left out when empty.
            var kv = new RequestParams();
            kv.Add("title", project.Name);
            if (!string.IsNullOrEmpty(licenseId))
                kv.Add(LICENSE_ID_TAG, licenseId);
            if (!string.IsNullOrEmpty(convert425bucket))
                kv.Add("convert425", convert425bucket);
            var data = Request(Methods.projectCreate, out resInfo, kv.Get());
            if (!resInfo.IsOk)
                return resInfo;
            string bucket;
            // The reply's "id" becomes the project's bucket name.
            if (data == null || !data.TryGetValue("id", out bucket))
                return new ResultInfo(Result.RESPOSE_FORMAT_ERROR, "projectCreate: no id");
            project.Params.bucketName = bucket;
            // A project kept in a local storage folder needs no storage credentials.
            bool isLocal;
            string localPath;
            // cloudStorage changes only when isLocal is present and true and localPath is present.
            if (data.TryGetValue("isLocal", out isLocal) && isLocal && data.TryGetValue("localPath", out localPath))
                project.Params.cloudStorage = new ralveto.ProjectParams.CloudStorage { localDir = localPath };
            return User.GetUser(out user, bucket);
        }

        /// <summary>
        /// The cluster a project was synced with must match the current user's storage.
        /// </summary>
        public static bool CheckSameCloudStorage(ralveto.ProjectParams.CloudStorage cloudStorage)
        {
            var current = currentCloudStorage();
            if (cloudStorage == null || string.IsNullOrEmpty(cloudStorage.api) || current == null)
                return true;
            // An unknown value on either side counts as the same. The comparison ignores case, so
            // "H:9000" matches "h:9000".
            return string.Equals(cloudStorage.api, current, StringComparison.InvariantCultureIgnoreCase);
        }

        public static void UpdateCloudStorageParam(ref ralveto.ProjectParams.CloudStorage cloudStorage)
        {
            if (cloudStorage == null)
                cloudStorage = new ralveto.ProjectParams.CloudStorage();
            // An existing api is kept; an empty one is filled from the current user and stays null
            // when there is no ready storage.
            if (string.IsNullOrEmpty(cloudStorage.api))
                cloudStorage.api = currentCloudStorage();
        }

        static string currentCloudStorage()
        {
            var storage = UserInfo.CurrentUser?.ServerStorage;
            if (storage == null || !storage.Ready)
                return null;
            // Example: host h with port 9000 gives "h:9000"; port 0 gives "h".
            return storage.port > 0 ? storage.host + ":" + storage.port : storage.host;
        }

        /// <summary>
        /// A project storage file lives beside the project's blobs, under cloud_path.
        /// </summary>
        public static Task<ResultInfo> UploadProjectStorageAsync(CancellationToken cancellationToken, Project project, string file_name, string cloud_path, bool withoutBackground = false)
        {
            // The token only stops the work from starting; once running, the transfer is not
            // cancelled.
            return Task.Run(() => transferProjectStorage(project, cloud_path, file_name, true), cancellationToken);
        }

        public static Task<ResultInfo> DownloadProjectStorageAsync(CancellationToken cancellationToken, Project project, string cloud_path, string file_name, bool withoutBackground = false)
        {
            return Task.Run(() => transferProjectStorage(project, cloud_path, file_name, false), cancellationToken);
        }

        static ResultInfo transferProjectStorage(Project project, string cloud_path, string file_name, bool upload)
        {
            var clouderProject = project as ClouderProject;
            if (clouderProject == null)
                return new ResultInfo(Result.InvalidParams, "not a cloud project");
            return RevisionControl.Try(() =>
            {
                User user;
                var resInfo = User.GetUser(out user, clouderProject.Params.bucketName);
                if (!resInfo.IsOk)
                    return resInfo;
                using (var client = WebStorage.ClientFactory.New(user, clouderProject))
                {
                    if (upload)
                    {
                        // The Begin/End pair is used synchronously, blocking this worker until the
                        // upload ends.
                        var ar = client.BeginUploadFile(cloud_path, file_name, null, null);
                        var res = client.EndUploadFile(ar);
                        return new ResultInfo(res);
                    }
                    // The object is fetched through a pre-signed URL and written straight to
                    // file_name.
                    WebRequestWrap.Sync(client.GetPreSignedUrl(cloud_path, 60), outFilePath: file_name);
                    return ResultInfo.Ok;
                }
            }, upload ? "UploadProjectStorage" : "DownloadProjectStorage");
        }
        #endregion

        /// <summary>
        /// Product analytics: events go to Url when one is set, as {"events": [...]}.
        /// </summary>
        public static class Stats
        {
            /// <summary>
            /// Read once when the type is first used; assigning Url overrides it.
            /// </summary>
            public static string Url = Environment.GetEnvironmentVariable("BELDELIN_STATS_URL");

            public static ResultInfo TrackEvent(JsonData events)
            {
                if (string.IsNullOrEmpty(Url))
                    return new ResultInfo(Result.NotAvailable, "no stats url");
                var body = new JsonData();
                body["events"] = events;
                // The JSON body is sent url-encoded as the single form field "events".
                var wrap = WebRequestWrap.Sync(Url, "events=" + Uri.EscapeDataString(body.ToJson()));
                // Only HTTP 200 counts as success; any other status that does not throw becomes
                // Fail with the reply body.
                return wrap.ResponseStatusCode == HttpStatusCode.OK ? ResultInfo.Ok : new ResultInfo(Result.Fail, wrap.Response);
            }
        }
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using LitJson;
using ralveto;
using vim;

namespace amazon.lib
{
    /// <summary>
    /// Log-in steps after the first (second factor, single sign-on, finish), log-out, sessions,
    /// user data, project info and shutdown. In shared-online mode the Share app holds the session
    /// and these calls go to it through the sharedOnline* delegates.
    /// </summary>
    public static partial class RevisionControl
    {
        static string buildNumber;

        /// <summary>
        /// The build of the program using the client: what the program sets, else the product
        /// version.
        /// </summary>
        public static string BuildNumber { get => buildNumber ?? ralveto.Utils.ProductVer; set => buildNumber = value; }

        /// <summary>
        /// The source revision hash of that build, as the program sets it.
        /// </summary>
        public static string BuildHash { get; set; }

        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public static long ConvertToUnixTimestamp(DateTime date)
        {
            var origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (long)Math.Floor((date.ToUniversalTime() - origin).TotalSeconds);
        }

        /// <summary>
        /// Installs the ticket of a log-in reply as the current user.
        /// </summary>
        static ResultInfo installTicket(JsonData data, ServerNode region)
        {
            if (data == null)
                return new ResultInfo(Result.BAD_AUTH_DATA);
            bool temporary = data.ContainsKey("authTicket");
            ITicket ticket;
            string email;
            var resInfo = Utils.CreateTicket(data, temporary, out ticket, out email);
            if (!resInfo.IsOk)
                return resInfo;
            var resRegion = Web.ChangeRegion(region);
            if (!resRegion.IsOk)
                return resRegion;
            UserInfo.CurrentUser = new UserInfo(ticket, email, region);
            return temporary ? new ResultInfo(Result.LoginTemporary) : ResultInfo.Ok;
        }

        /// <summary>
        /// On the main thread: a temporary login only raises the temporary event; a normal login
        /// also starts the caps request. Then answer gets the result.
        /// </summary>
        static void answerLogin(ResultInfo resInfo, Action<ResultInfo> answer)
        {
            MainThreadActions.Add(() => {
                if (resInfo.res == Result.LoginTemporary) {
                    InvokeOnCurrentUserLoginTemporary();
                } else if (resInfo.IsOk) {
                    InvokeOnCurrentUserLogin();
                    RequestUpdateUserCapsInfo();
                }
                if (answer != null)
                    answer(resInfo);
            });
        }

        /// <summary>
        /// The second log-in step: the code the user got (key and method come from the first step).
        /// </summary>
        public static void Request2fa(string userName, ServerNode region, bool rememberMy, string key, string code, string method, Action<ResultInfo> answer)
        {
            if (Web.ShareOnlineMirror == true && sharedOnline2faDelegate != null) {
                sharedOnline2faDelegate(userName, region, rememberMy, key, code, method, answer);
                return;
            }
            ThreadPool.QueueUserWorkItem(_ => {
                ResultInfo resInfo = Try(() => {
                    ResultInfo resInfo2;
                    var data = Web.Request(Web.Methods.userLogin2fa, out resInfo2, "email", userName?.ToLowerInvariant(), "key", key, "code", code, "method", method);
                    if (!resInfo2.IsOk)
                        return resInfo2;
                    return installTicket(data, region);
                }, "Login2fa", 1);
                answerLogin(resInfo, answer);
            });
        }

        /// <summary>
        /// Asks for a one-time code by another method (e.g. "email"); the answer has the new key.
        /// </summary>
        public static void Request2faOneTime(string userName, char[] password, string method, Action<string, ResultInfo> answer)
        {
            ThreadPool.QueueUserWorkItem(_ => {
                string key = null;
                ResultInfo resInfo = Try(() => {
                    ResultInfo resInfo2;
                    var data = Web.Request(Web.Methods.userLogin2faOneTime, out resInfo2, "email", userName?.ToLowerInvariant(), "password", new string(password), "method", method);
                    if (resInfo2.IsOk && data != null)
                        data.TryGetValue("key", out key);
                    return resInfo2;
                }, "Login2faOneTime", 1);
                MainThreadActions.Add(() => answer(key, resInfo));
            });
        }

        public static void Request2faResend(string key, Action<ResultInfo> answer)
        {
            ThreadPool.QueueUserWorkItem(_ => {
                ResultInfo resInfo = Try(() => {
                    ResultInfo resInfo2;
                    Web.Request(Web.Methods.userLogin2faResend, out resInfo2, "key", key);
                    return resInfo2;
                }, "Login2faResend", 1);
                MainThreadActions.Add(() => answer(resInfo));
            });
        }

        /// <summary>
        /// After log-in: the session is ready once the user's caps are loaded.
        /// </summary>
        public static void RequestLoginFinish(Action<ResultInfo> answer)
        {
            if (Web.ShareOnlineMirror == true && sharedOnlineLoginFinishDelegate != null) {
                sharedOnlineLoginFinishDelegate(answer);
                return;
            }
            if (!UserInfo.IsLogin) {
                answer(new ResultInfo(Result.NotLoggedIn));
                return;
            }
            MainThreadActions.Add(() => {
                InvokeOnCurrentUserReady();
                answer(ResultInfo.Ok);
            });
        }

        public static Task<ResultInfo> RequestLoginFinishAsync(CancellationToken cancel)
        {
            var tcs = new TaskCompletionSource<ResultInfo>();
            cancel.Register(() => tcs.TrySetResult(ResultInfo.CreateCanceled()));
            RequestLoginFinish(resInfo => tcs.TrySetResult(resInfo));
            return tcs.Task;
        }

        public static Task<ResultInfo> RequestLoginFinishAsync()
        {
            var tcs = new TaskCompletionSource<ResultInfo>();
            RequestLoginFinish(resInfo => tcs.TrySetResult(resInfo));
            return tcs.Task;
        }

        /// <summary>
        /// Ends the session on the server (when connected) and here.
        /// </summary>
        public static void RequestLogout(Action<ResultInfo> answer)
        {
            if (Web.ShareOnlineMirror == true && sharedOnlineLogoutDelegate != null) {
                sharedOnlineLogoutDelegate(answer);
                return;
            }
            ThreadPool.QueueUserWorkItem(_ => {
                ResultInfo resInfo = ResultInfo.Ok;
                if (UserInfo.IsLogin && Web.LastConnected) {
                    resInfo = Try(() => {
                        ResultInfo resInfo2;
                        Web.Request(Web.Methods.userLogout, out resInfo2);
                        return resInfo2;
                    }, "Logout", 1);
                }
                MainThreadActions.Add(() => {
                    if (UserInfo.CurrentUser != null) {
                        UserInfo.CurrentUser = null;
                        InvokeOnCurrentUserLogout(false);
                    }
                    if (answer != null)
                        answer(resInfo);
                });
            });
        }

        /// <summary>
        /// Single sign-on finished elsewhere (the Share app or the browser): take its ticket.
        /// </summary>
        public static void SsoLogedin(ServerNode region, string email, ITicket ticket, Action<ResultInfo> answer)
        {
            if (Web.ShareOnlineMirror == true && sharedOnlineSSODelegate != null) {
                sharedOnlineSSODelegate(region, email, ticket, answer);
                return;
            }
            ResultInfo resInfo;
            CreateTicket(ticket?.Value, ticket?.Temporary ?? false, email, region, out resInfo);
            if (answer != null)
                answer(resInfo);
        }

        static string ssoKey;
        static ServerNode ssoRegion;

        /// <summary>
        /// Starts single sign-on: the answer has the page to open in the browser; RequestSsoCheck
        /// then asks whether the user has signed in there.
        /// </summary>
        public static void RequestSsoInit(ServerNode region, Action<ResultInfo, string> answer)
        {
            ssoInit(Web.Methods.userSsoInit, region, answer);
        }

        public static void RequestSsoCheck(Action<ResultInfo> answer)
        {
            ssoCheck(Web.Methods.userSsoCheck, answer);
        }

        /// <summary>
        /// The same for a licence's own identity provider.
        /// </summary>
        public static void RequestSsoLicenseInit(ServerNode region, Action<ResultInfo, string> answer)
        {
            ssoInit(Web.Methods.userSsoLicenseInit, region ?? UserInfo.CurrentUser?.ServerRegion, answer);
        }

        public static void RequestSsoLicenseCheck(Action<ResultInfo> answer)
        {
            ssoCheck(Web.Methods.userSsoLicenseCheck, answer);
        }

        /// <summary>
        /// The viewer's awaited forms of the four calls above; a cancel answers UserCancel at once
        /// (the request itself runs to its end).
        /// </summary>
        public static Task<(ResultInfo info, string weburl)> SsoInitAsync(ServerNode region, CancellationToken cancel)
        {
            var tcs = new TaskCompletionSource<(ResultInfo, string)>();
            cancel.Register(() => tcs.TrySetResult((ResultInfo.CreateCanceled(), null)));
            RequestSsoInit(region, (resInfo, url) => tcs.TrySetResult((resInfo, url)));
            return tcs.Task;
        }

        /// <summary>
        /// Single sign-on of a licence's identity provider, in the licence's region (the user's
        /// when the licence names none).
        /// </summary>
        public static Task<(ResultInfo info, string weburl)> SsoLicenseInitAsync(UserInfo.License? license, CancellationToken cancel)
        {
            var tcs = new TaskCompletionSource<(ResultInfo, string)>();
            cancel.Register(() => tcs.TrySetResult((ResultInfo.CreateCanceled(), null)));
            var region = license.HasValue ? Web.ServersList?.GetServerInfoById(license.Value.region) : null;
            RequestSsoLicenseInit(region, (resInfo, url) => tcs.TrySetResult((resInfo, url)));
            return tcs.Task;
        }

        public static Task<ResultInfo> SsoCheckAsync(CancellationToken cancel)
        {
            var tcs = new TaskCompletionSource<ResultInfo>();
            cancel.Register(() => tcs.TrySetResult(ResultInfo.CreateCanceled()));
            RequestSsoCheck(resInfo => tcs.TrySetResult(resInfo));
            return tcs.Task;
        }

        public static Task<ResultInfo> SsoLicenseCheckAsync(CancellationToken cancel)
        {
            var tcs = new TaskCompletionSource<ResultInfo>();
            cancel.Register(() => tcs.TrySetResult(ResultInfo.CreateCanceled()));
            RequestSsoLicenseCheck(resInfo => tcs.TrySetResult(resInfo));
            return tcs.Task;
        }

        static void ssoInit(Web.Methods method, ServerNode region, Action<ResultInfo, string> answer)
        {
            ThreadPool.QueueUserWorkItem(_ => {
                string url = null;
                ResultInfo resInfo = Try(() => {
                    Web.ChangeRegion(region);
                    ResultInfo resInfo2;
                    var data = Web.Request(method, out resInfo2);
                    if (resInfo2.IsOk && data != null) {
                        string key;
                        data.TryGetValue("key", out key);
                        data.TryGetValue("url", out url);
                        ssoKey = key;
                        ssoRegion = region;
                    }
                    return resInfo2;
                }, "SsoInit", 1);
                MainThreadActions.Add(() => answer(resInfo, url));
            });
        }

        static void ssoCheck(Web.Methods method, Action<ResultInfo> answer)
        {
            if (string.IsNullOrEmpty(ssoKey)) {
                answer(new ResultInfo(Result.InvalidParams, "sso was not started"));
                return;
            }
            ThreadPool.QueueUserWorkItem(_ => {
                ResultInfo resInfo = Try(() => {
                    ResultInfo resInfo2;
                    var data = Web.Request(method, out resInfo2, "key", ssoKey);
                    if (!resInfo2.IsOk)
                        return resInfo2;
                    return installTicket(data, ssoRegion);
                }, "SsoCheck", 1);
                if (resInfo.IsOk || resInfo.res == Result.LoginTemporary)
                    ssoKey = null;
                answerLogin(resInfo, answer);
            });
        }

        /// <summary>
        /// The user's open sessions (devices signed in), as the server lists them.
        /// </summary>
        public static Task<(ResultInfo resInfo, JsonData sessions)> RequestSessionsAsync()
        {
            return Task.Run(() => {
                JsonData data = null;
                var resInfo = Try(() => {
                    ResultInfo resInfo2;
                    data = Web.Request(Web.Methods.userSessions, out resInfo2);
                    return resInfo2;
                }, "Sessions");
                return (resInfo, data);
            });
        }

        /// <summary>
        /// The viewer's device list: the sessions read into Sessions (the answer is the list, or an
        /// object with the list under "sessions" and the limit of app sessions under "appLimit"). A
        /// cancel answers UserCancel at once.
        /// </summary>
        public static async Task<(ResultInfo info, Sessions result)> RequestSessionsAsync(CancellationToken cancel)
        {
            var canceled = new TaskCompletionSource<bool>();
            using (cancel.Register(() => canceled.TrySetResult(true))) {
                var request = RequestSessionsAsync();
                if (await Task.WhenAny(request, canceled.Task) != request)
                    return (ResultInfo.CreateCanceled(), new Sessions());
                var (resInfo, data) = request.Result;
                var result = new Sessions();
                if (resInfo.IsOk && data != null) {
                    JsonData list = data;
                    if (data.IsObject) {
                        data.TryGetValue("appLimit", out result.AppLimit);
                        if (!data.TryGetValue("sessions", out list))
                            list = null;
                    }
                    if (list != null && list.IsArray)
                        foreach (JsonData session in list)
                            result.Lst.Add(new Session(session));
                }
                return (resInfo, result);
            }
        }

        public static async Task<ResultInfo> RequestSessionDeleteAsync(CancellationToken cancel, string sessionId)
        {
            var canceled = new TaskCompletionSource<bool>();
            using (cancel.Register(() => canceled.TrySetResult(true))) {
                var request = RequestSessionDeleteAsync(sessionId);
                return await Task.WhenAny(request, canceled.Task) == request ? request.Result : ResultInfo.CreateCanceled();
            }
        }

        public static Task<ResultInfo> RequestSessionDeleteAsync(string sessionId)
        {
            return Task.Run(() => Try(() => {
                ResultInfo resInfo2;
                Web.Request(Web.Methods.userSessionDelete, out resInfo2, "id", sessionId);
                return resInfo2;
            }, "SessionDelete"));
        }

        /// <summary>
        /// Changes the user's own data; fields left null are not sent.
        /// </summary>
        public static ResultInfo UserEdit(string firstname, string lastname, string password = null, string newPassword = null, bool? receiveEmails = null)
        {
            var kv = new Web.RequestParams();
            if (firstname != null) kv.Add("firstname", firstname);
            if (lastname != null) kv.Add("lastname", lastname);
            if (password != null) kv.Add("password", password);
            if (newPassword != null) kv.Add("new_password", newPassword);
            if (receiveEmails != null) kv.Add("receiveemails", receiveEmails.Value ? "1" : "0");
            return Try(() => {
                ResultInfo resInfo2;
                Web.Request(Web.Methods.userEdit, out resInfo2, kv.Get());
                return resInfo2;
            }, "UserEdit");
        }

        /// <summary>
        /// The viewer's profile form: the e-mail too, and on a refusal the server's message for each
        /// field it names (userEditFields) in serverMessages; fields left null are not sent.
        /// </summary>
        public static ResultInfo UserEdit(string password, string newPassword, string firstname, string lastname, string email, bool? receiveEmails, out System.Collections.Generic.Dictionary<string, string> serverMessages)
        {
            var kv = new Web.RequestParams();
            if (firstname != null) kv.Add("firstname", firstname);
            if (lastname != null) kv.Add("lastname", lastname);
            if (email != null) kv.Add("email", email);
            if (password != null) kv.Add("password", password);
            if (newPassword != null) kv.Add("new_password", newPassword);
            if (receiveEmails != null) kv.Add("receiveemails", receiveEmails.Value ? "1" : "0");
            JsonData data = null;
            var resInfo = Try(() => {
                ResultInfo resInfo2;
                data = Web.Request(Web.Methods.userEdit, out resInfo2, kv.Get());
                return resInfo2;
            }, "UserEdit");
            serverMessages = new System.Collections.Generic.Dictionary<string, string>();
            if (!resInfo.IsOk && data != null && data.IsObject) {
                foreach (var field in userEditFields) {
                    string message;
                    if (data.TryGetValue(field, out message) && !string.IsNullOrEmpty(message))
                        serverMessages[field] = message;
                }
            }
            return resInfo;
        }

        /// <summary>
        /// The viewer's form of the user's data: the values the server gives replace those passed
        /// in, the others are left as they are.
        /// </summary>
        public static Result UserData(ref string email, ref string firstname, ref string lastname, ref string avatar, ref bool receiveEmails, ref bool isFTT, ref bool isSlave, ref string websiteUrl)
        {
            JsonData data;
            var res = UserData(out data);
            if (res == Result.Ok && data != null) {
                data.TryGetValue("email", ref email);
                data.TryGetValue("firstname", ref firstname);
                data.TryGetValue("lastname", ref lastname);
                data.TryGetValue("avatar", ref avatar);
                data.TryGetValue("receiveemails", ref receiveEmails);
                data.TryGetValue("isFTT", ref isFTT);
                data.TryGetValue("isSlave", ref isSlave);
                data.TryGetValue("websiteUrl", ref websiteUrl);
            }
            return res;
        }

        /// <summary>
        /// Uploads the image file at path as the user's avatar; GetAvatar then gives its address.
        /// </summary>
        public static Result UserAvatarUpload(string path)
        {
            var item = new Web.MultipartFormDataItem {
                content_file_path = path,
                content_type = ralveto.Utils.MimeTypeFromExtension(System.IO.Path.GetExtension(path)),
                name = "avatar",
                filename = System.IO.Path.GetFileName(path)
            };
            return Try(() => {
                Result res;
                Web.Upload(Web.Methods.userAvatarUpload, new System.Collections.Generic.List<Web.MultipartFormDataItem> { item }, out res);
                return new ResultInfo(res);
            }, "UserAvatarUpload").res;
        }

        public static Result UserData(out JsonData data)
        {
            JsonData result = null;
            var res = Try(() => {
                ResultInfo resInfo2;
                result = Web.Request(Web.Methods.userGet, out resInfo2);
                return resInfo2;
            }, "UserData");
            data = result;
            return res.res;
        }

        public static void RequestUserData(Action<ResultInfo, UserDataInfo> answer)
        {
            ThreadPool.QueueUserWorkItem(_ => {
                JsonData data;
                var res = UserData(out data);
                UserDataInfo info = null;
                if (res == Result.Ok && data != null) {
                    info = new UserDataInfo();
                    info.set(data);
                }
                MainThreadActions.Add(() => answer(new ResultInfo(res), info));
            });
        }

        /// <summary>
        /// The project's header (title, owner, revision, access) from the server.
        /// </summary>
        public static ResultInfo GetProjectInfo(ProjectReference reference, out ClouderProjectInfo info)
        {
            ClouderProjectInfo header = null;
            var resInfo = Try(() => ClouderProject.GetHeader(reference, out header), "GetProjectInfo");
            info = header;
            return resInfo;
        }

        public static void RequestGetProjectInfo(ProjectReference reference, bool answerToMainThread, Action<ResultInfo, ClouderProjectInfo> answer)
        {
            ThreadPool.QueueUserWorkItem(_ => {
                ClouderProjectInfo info;
                var resInfo = GetProjectInfo(reference, out info);
                if (answerToMainThread)
                    MainThreadActions.Add(() => answer(resInfo, info));
                else
                    answer(resInfo, info);
            });
        }

        public static Project OpenProject(ProjectReference reference, bool readOnly = false, bool asV4 = false)
        {
            return ClouderProject.Open(reference.FilePath, reference.BucketName, readOnly, asV4);
        }

        public static Project TryOpenProject(ProjectReference reference, bool readOnly = false)
        {
            return ClouderProject.TryOpen(reference.FilePath, reference.BucketName, readOnly);
        }

        /// <summary>
        /// Usage statistics of a session or project, as JSON text.
        /// </summary>
        public static ResultInfo SendStats(string projectId, string stats, int type)
        {
            return Try(() => {
                ResultInfo resInfo2;
                Web.Request(Web.Methods.statisticsSend, out resInfo2, Web.PROJECT_ID_TAG, projectId ?? "", "stats", stats ?? "", "type", type.ToString());
                return resInfo2;
            }, "SendStats");
        }

        /// <summary>
        /// At program exit: running work is cancelled and no more is started.
        /// </summary>
        public static void Terminate()
        {
            WorkersQueue.CancelAll();
            ClouderProgressArgs.Canceled = true;
        }
    }
}

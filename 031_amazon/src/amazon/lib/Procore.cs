/*
 * Wraps the Procore REST API for the application. It tracks login state, lists companies and
 * projects, and links the open cloud project to one of them. It also reads folder, file and
 * version info, keeping their JSON in the project's cdesCache tables and downloaded bytes in a
 * service subfolder of the cache folder. Folder and file reads go through requestApi, which
 * resolves the company and project ids from the project's link, obtains a bearer token and retries
 * on 401. Answers arrive through callbacks, often queued onto vim.MainThreadActions. Items can
 * carry a mao flag: TaskDownloadFilesMAO vets flagged items and downloads their latest versions,
 * and GC prunes stale cache rows and files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading.Tasks;
using LitJson;
using Newtonsoft.Json;
using SQLite;
using vim;
using ralveto;

namespace amazon.lib
{
    /// <summary>
    /// All members are static and share the login state, the cached Token and the lazily read URL
    /// and ApiVersion. The nested Task* classes turn the callback methods into awaitable results
    /// for the download job.
    /// </summary>
    public class Procore
    {
        /// <summary>
        /// Company entry from the entities array of the companies request; only its id and name are
        /// read.
        /// </summary>
        public struct Company
        {
            public long Id { get; private set; }
            public string Name { get; private set; }

            public Company(long id, string name)
            {
                Id = id;
                Name = name;
            }

            /// <summary>
            /// A null json, or a missing key, leaves Id at 0 and Name null. Both properties are
            /// assigned first, so each has a value whichever keys are present.
            /// </summary>
            public Company(JsonData json)
            {
                Id = 0;
                Name = null;

                if (null != json)
                {
                    long id;
                    string name = null;
                    if (json.TryGetValue("id", out id)) Id = id;
                    if (json.TryGetValue("name", out name)) Name = name;
                }
            }
        }

        /// <summary>
        /// Project entry from the entities array of the projects request, read the same way as
        /// Company.
        /// </summary>
        public struct Project
        {
            public long Id { get; private set; }
            public string Name { get; private set; }

            public Project(long id, string name)
            {
                Id = id;
                Name = name;
            }

            /// <summary>
            /// A null json or a missing key gives Id 0 and a null Name, as in Company.
            /// </summary>
            public Project(JsonData json)
            {
                Id = 0;
                Name = null;

                if (null != json)
                {
                    long id;
                    string name = null;
                    if (json.TryGetValue("id", out id)) Id = id;
                    if (json.TryGetValue("name", out name)) Name = name;
                }
            }
        }

        /// <summary>
        /// Provider name. It is compared with CDE link Provider values, passed as the service name
        /// when the connection is deleted, and used as the subfolder of the cache folder that holds
        /// downloaded files.
        /// </summary>
        public const string ExternalServiceName = "procore";

        public static readonly long? ProjectRootFolderId = null;

        /// <summary>
        /// Raised by setLogged only when the login state actually flips. Exceptions thrown by
        /// handlers are caught and logged there.
        /// </summary>
        public static event System.Action OnLoggedIn;
        public static event System.Action OnLoggedOut;

        /// <summary>
        /// Changed only through setLogged. checkLogin reads it before every company, project,
        /// folder or file call.
        /// </summary>
        public static bool IsLoggedIn { get; private set; }

        private static string _URL = null;
        /// <summary>
        /// Base address resolved once and kept in _URL; if the variable is unset, the settings mode
        /// picks the sandbox host for STAGIN_PROCORE and the production host otherwise. Request
        /// URLs are built as URL + ApiVersion + "/resource" with nothing in between. An override
        /// therefore has to end with a slash, as both defaults do.
        /// </summary>
        public static string URL 
        {
            get 
            {
                // the setting BELDELIN_PROCORE_URL (environment) first
                if (_URL == null)
                    _URL = System.Environment.GetEnvironmentVariable("BELDELIN_PROCORE_URL");
                // Reached only while no value is stored. Once a value is kept, later reads skip
                // both lookups, so a settings-mode change after the first read has no effect.
                if (_URL == null)
                {
                    switch (ralveto.Utils.GlobalConfig.GetSettingsMode())
                    {
                        default:
                            _URL = "https://api.procore.com/";
                            break;
                        case ralveto.Utils.GlobalConfig.Mode.STAGIN_PROCORE :
                            _URL = "https://sandbox.procore.com/";
                            break;
                   }
                }

                return _URL;
            }
        }

        static string _apiVer = null;
        /// <summary>
        /// Path segment placed between URL and the resource path. It is read once from the settings
        /// and falls back to rest/v1.0 when empty. Because of the formats below, it should neither
        /// start nor end with a slash.
        /// </summary>
        static string ApiVersion
        {
            get
            {
                if (_apiVer == null)
                {
                    _apiVer = ralveto.Utils.GlobalConfig.SettingsInstance.ProcoreApiVer;
                    if(string.IsNullOrEmpty(_apiVer)) _apiVer = "rest/v1.0";
                }
                return _apiVer;
            }
        }

        public static string UserName { get; set; }
        public static string UserLogin { get; set; }

        /// <summary>
        /// Bearer token filled by requestToken. It is cleared on every login-state change and after
        /// every attach, change or detach request, so the next API call fetches a fresh one.
        /// </summary>
        static string Token;

        /// <summary>
        /// Applies a reported login-state change. A call carrying the current state returns at
        /// once, so name and login are not updated then. Handlers run before Token is cleared, and
        /// their exceptions are logged rather than thrown, so the token reset always happens.
        /// </summary>
        internal static void setLogged(bool In, string name, string login)
        {
            if (IsLoggedIn == In) return;

            IsLoggedIn = In;
            UserName = name;
            UserLogin = login;

            try 
            { 
                if (IsLoggedIn)
                {
                    if (OnLoggedIn != null)
                        OnLoggedIn();
                }
                else
                {
                    if (OnLoggedOut != null)
                        OnLoggedOut();
                }
            }
            catch (System.Exception ex) 
            { 
                Log.Write(ex.ToString());
            }

            // Dropping the token here makes requestToken ask the server again after any login or
            // logout.
            Token = null;
        }

        /// <summary>
        /// Builds the logged-in method address on the application's own web domain. The true flag
        /// is passed through to Web.MakeMethodString.
        /// </summary>
        public static string LoggedInUrl()
        {
            string url = Web.EvvirelDomain + Web.MakeMethodString(Web.Methods.procoreLoggedIn, true);

            return url;
        }

        /// <summary>
        /// Deletes the stored connection for ExternalServiceName through AccountManager, started on
        /// the main thread. answer is handed directly to that call.
        /// </summary>
        public static void RequestLoggedOut(System.Action<ResultInfo> answer)
        {
            vim.MainThreadActions.Add(() =>
            {
                AccountManager.RequestExternalServiceConnectionDelete(ExternalServiceName, answer);
            });
        }

        /// <summary>
        /// Ok when logged in, otherwise ExtServiceLoggedOut. useCache treats ExtServiceLoggedOut as
        /// a reason to serve cached data.
        /// </summary>
        static ResultInfo checkLogin()
        {
            if (IsLoggedIn) return ResultInfo.Ok;

            return new ResultInfo(Result.ExtServiceLoggedOut, "LoggedOut Procore", null);
        }

        /// <summary>
        /// Lists the companies visible to the logged-in user. Work starts on the main thread; when
        /// logged out, it answers at once with an empty list. Otherwise the web reply is parsed
        /// back on the main thread. answer always receives a non-null list, empty on failure or
        /// when the reply has no entities array, so callers must read the ResultInfo to tell a
        /// failure from an account with no companies.
        /// </summary>
        public static void RequestCompanies(System.Action<ResultInfo, List<Company>> answer)
        {
            vim.MainThreadActions.Add(() =>
            {
                var resInfo = checkLogin();
                if (!resInfo.IsOk)
                {
                    if (answer != null) answer(resInfo, new List<Company>());
                    return;
                }

                // The web callback may run on another thread, so parsing and answering are queued
                // back to the main thread. When answer is null the request is still sent, but its
                // result is dropped.
                Web.RequestTry(Web.Methods.procoreCompanies, new System.Action<ResultInfo, JsonData, bool>((ResultInfo _resInfo, JsonData response, bool CompletedSynchronously) =>
                    {
                        if (answer != null) vim.MainThreadActions.Add(() => 
                        {
                            var list = new List<Company>();

                            JsonData entitiesJ;
                            if (_resInfo.IsOk)
                            {
                                if (response.TryGetValue("entities", out entitiesJ) && entitiesJ.IsArray)
                                {
                                    // Each array element becomes a Company. Elements lacking id or
                                    // name give 0 or null in those fields rather than being left
                                    // out.
                                    foreach (var itemJ in entitiesJ) list.Add(new Company(itemJ as JsonData));
                                }
                            }

                            answer(_resInfo, list);
                        });
                    }));
            });
        }

        /// <summary>
        /// Same flow as RequestCompanies, for the projects of one company. The company id goes in
        /// as the PROJECT_ID_TAG argument, so a default Company sends the string 0.
        /// </summary>
        public static void RequestProjects(Company company, System.Action<ResultInfo, List<Project>> answer)
        {
            vim.MainThreadActions.Add(() =>
            {
                var resInfo = checkLogin();
                if (!resInfo.IsOk)
                {
                    if (answer != null) answer(resInfo, new List<Project>());
                    return;
                }

                Web.RequestTry(Web.Methods.procoreProjects, new System.Action<ResultInfo, JsonData, bool>((ResultInfo _resInfo, JsonData response, bool CompletedSynchronously) =>
                    {
                        if (answer != null) vim.MainThreadActions.Add(() =>
                        {
                            var list = new List<Project>();

                            JsonData entitiesJ;
                            if (_resInfo.IsOk)
                            {
                                if (response.TryGetValue("entities", out entitiesJ) && entitiesJ.IsArray)
                                {
                                    foreach (var itemJ in entitiesJ) list.Add(new Project(itemJ as JsonData));
                                }
                            }

                            answer(_resInfo, list);
                        });
                    }),            
                    Web.PROJECT_ID_TAG, company.Id.ToString());
            });
        }

        /// <summary>
        /// Selects which parts of the link are enabled. It is turned into two 0/1 flags:
        /// CoordinationIssues gives issues 1 and documents 0, Documents gives 0 and 1, and
        /// CoordinationIssuesAndDocuments gives 1 and 1.
        /// </summary>
        public enum EnableConnectionsEnum
        {
            CoordinationIssues,
            Documents,
            CoordinationIssuesAndDocuments,
        }

        /// <summary>
        /// Links the open cloud project to a company project. The permission check runs on the main
        /// thread. No project, a local project, or a missing AttachProjectToProcore right answers
        /// AccessDenied without any request. On success, the project's links are cloned, given a
        /// new procore entry that mirrors the sent parameters, and handed to
        /// onExternalLinksChanged, so local state matches what the server was told.
        /// </summary>
        public static void RequestAttachCurrentProjectToProcore(Procore.Company company, Procore.Project project, 
                                                                EnableConnectionsEnum enableConnectionsEnum,
                                                                System.Action<ResultInfo> answer)
        {
            // Each flag is on unless the other part was chosen alone; that is how the combined
            // value turns on both.
            var enableCoordinationIssues = enableConnectionsEnum != EnableConnectionsEnum.Documents;
            var enableDocuments      = enableConnectionsEnum != EnableConnectionsEnum.CoordinationIssues;

            // Wraps the optional callback so every exit path can answer without its own null
            // check.
            System.Action<ResultInfo> doAnswer = (_resInfo) => 
            { 
                if (answer != null) answer(_resInfo); 
            };

            vim.MainThreadActions.Add(() =>
            {
                ralveto.Project prj = vim.UserInfo.Project;
                if (null == prj ||
                    prj.IsLocal ||
                    !prj.IsEnable(vim.Marker.OP.AttachProjectToProcore, true))
                {
                    doAnswer(new ResultInfo(Result.AccessDenied));
                    return;
                }

                Web.RequestTry(Web.Methods.projectAttachProcore, new System.Action<ResultInfo, JsonData, bool>((ResultInfo _resInfo, JsonData response, bool CompletedSynchronously) =>
                    {
                        vim.MainThreadActions.Add(() =>
                            {
                                if (_resInfo.IsOk)
                                {
                                    // The clone is edited, not the live object. A project with no
                                    // links yet gets a new set carrying the current user's e-mail.
                                    vim.ProjectExternalLinks externalLinks = vim.ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
                                    if (null == externalLinks) externalLinks = new ProjectExternalLinks() { email = vim.UserInfo.CurrentUserEMail };

                                    ProjectExternalLinks.Procore procore = new ProjectExternalLinks.Procore() 
                                    {
                                        relatedId = project.Id,
                                        externalCompanyName = company.Name,
                                        externalCompanyId = company.Id,
                                        externalProjectName = project.Name,
                                        externalConnectionSettings = new ProjectExternalLinks.Procore.ConnectionSettings()
                                        {
                                            procore_coordination_issues = enableCoordinationIssues ? 1 : 0,
                                            procore_documents = enableDocuments ? 1 : 0
                                        }
                                    };
                                    externalLinks.procore = procore;

                                    prj.onExternalLinksChanged(externalLinks);
                                }

                                // The token is dropped whether or not the request succeeded, so
                                // the next API call gets one that fits the new link.
                                Token = null;

                                doAnswer(_resInfo);
                            });
                    }),
                    Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName,
                    "relatedId", project.Id.ToString(),
                    "externalCompanyId", company.Id.ToString(),
                    "externalCompanyName", company.Name,
                    "externalProjectName", project.Name,
                    "externalConnectionSettings[procore_coordination_issues]", enableCoordinationIssues ? "1" : "0",
                    "externalConnectionSettings[procore_documents]", enableDocuments ? "1" : "0"
                );
            });
        }

        /// <summary>
        /// Changes only the two connection flags of an existing link, under the
        /// ChangeProjectConnectionToProcore right. The local copy is updated only when the project
        /// already has a procore entry; otherwise the server result still reaches answer, but
        /// nothing local changes.
        /// </summary>
        public static void RequestChangeCurrentProjectToProcore(EnableConnectionsEnum enableConnectionsEnum, System.Action<ResultInfo> answer)
        {
            var enableCoordinationIssues = enableConnectionsEnum != EnableConnectionsEnum.Documents;
            var enableDocuments          = enableConnectionsEnum != EnableConnectionsEnum.CoordinationIssues;

            System.Action<ResultInfo> doAnswer = (_resInfo) => 
            { 
                if (answer != null) answer(_resInfo); 
            };

            vim.MainThreadActions.Add(() =>
            {
                ralveto.Project prj = vim.UserInfo.Project;
                if (null == prj ||
                    prj.IsLocal ||
                    !prj.IsEnable(vim.Marker.OP.ChangeProjectConnectionToProcore, true))
                {
                    doAnswer(new ResultInfo(Result.AccessDenied));
                    return;
                }

                Web.RequestTry(Web.Methods.projectChangeProcore, new System.Action<ResultInfo, JsonData, bool>((ResultInfo _resInfo, JsonData response, bool CompletedSynchronously) =>
                    {
                        vim.MainThreadActions.Add(() =>
                            {
                                if (_resInfo.IsOk)
                                {
                                    vim.ProjectExternalLinks externalLinks = vim.ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
                                    if (null != externalLinks && null != externalLinks.procore)
                                    {
                                        externalLinks.procore.externalConnectionSettings = new ProjectExternalLinks.Procore.ConnectionSettings()
                                        {
                                            procore_coordination_issues = enableCoordinationIssues ? 1 : 0,
                                            procore_documents = enableDocuments ? 1 : 0
                                        };

                                        prj.onExternalLinksChanged(externalLinks);
                                    }
                                }

                                Token = null;

                                doAnswer(_resInfo);
                            });
                    }),
                    Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName,
                    "externalConnectionSettings[procore_coordination_issues]", enableCoordinationIssues ? "1" : "0",
                    "externalConnectionSettings[procore_documents]", enableDocuments ? "1" : "0"
                );
            });
        }

        /// <summary>
        /// Removes the link, under the DetachProjectFromProcore right. On success the cloned links
        /// lose their procore entry. The result goes to onExternalLinksChanged, and it is null when
        /// the project had no links.
        /// </summary>
        public static void RequestDetachCurrentProjectToProcore(System.Action<ResultInfo> answer)
        {
            System.Action<ResultInfo> doAnswer = (_resInfo) => 
            { 
                if (answer != null) answer(_resInfo); 
            };

            vim.MainThreadActions.Add(() =>
            {
                ralveto.Project prj = vim.UserInfo.Project;
                if (null == prj ||
                    prj.IsLocal ||
                    !prj.IsEnable(vim.Marker.OP.DetachProjectFromProcore, true))
                {
                    doAnswer(new ResultInfo(Result.AccessDenied));
                    return;
                }

                Web.RequestTry(Web.Methods.projectDetachProcore, new System.Action<ResultInfo, JsonData, bool>((ResultInfo _resInfo, JsonData response, bool CompletedSynchronously) =>
                    {
                        vim.MainThreadActions.Add(() =>
                            {
                                if (_resInfo.IsOk)
                                {
                                    vim.ProjectExternalLinks externalLinks = vim.ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
                                    if (null != externalLinks)
                                    {
                                        externalLinks.procore = null;
                                    }

                                    prj.onExternalLinksChanged(externalLinks);
                                }

                                Token = null;

                                doAnswer(_resInfo);
                            });
                    }),
                    Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName
                );
            });
        }

        /// <summary>
        /// Combined precondition for document calls: logged in, a cloud project, a link with a
        /// non-zero related project id, and a token already cached. A missing token yields a plain
        /// Fail instead of starting a fetch.
        /// </summary>
        static ResultInfo checkDocuments()
        {
            var res = checkLogin();
            if(!res.IsOk) return res;

            ralveto.Project prj = vim.UserInfo.Project;
            if (null == prj ||
                prj.IsLocal)
            {
                return new ResultInfo(Result.AccessDenied);
            }

            ProjectExternalLinks externalLinks = prj.Params.ExternalLinks;
            if( null == externalLinks ||
                null == externalLinks.procore ||
                0 == externalLinks.procore.relatedId )
            {
                return new ResultInfo(Result.AccessDenied);
            }

            // check token
            if (string.IsNullOrEmpty(Token))
                return new ResultInfo(Result.Fail);

            return ResultInfo.Ok;     
        }

        /// <summary>
        /// Hands a bearer token to answer. Without prev_token, a cached token is returned
        /// synchronously on the caller's thread. Passing the token the server just rejected forces
        /// a fetch. If the server returns that same rejected token, the cache is cleared and
        /// ExtServiceTokenFail ends the caller's retry loop rather than repeating a request bound
        /// to fail.
        /// </summary>
        static void requestToken(string prev_token, System.Action<ResultInfo, string> answer)
        {
            var token = Token;
            if(!string.IsNullOrEmpty(prev_token)) token = null;
            if(null != token)
            {
                answer(ResultInfo.Ok, token);
                return;
            }

            // The reply's token field becomes the new cached token. Any failure clears the cache,
            // so the next call asks again.
            Web.RequestTry(Web.Methods.procoreTokenInformation, new System.Action<ResultInfo, JsonData, bool>((ResultInfo resInfo, JsonData response, bool CompletedSynchronously) =>
                {
                    if (resInfo.IsOk)
                    {
                        response.TryGetValue("token", out token);
                        if(string.Equals(token, prev_token))
                        {
                            Token = null;
                            answer(new ResultInfo(Result.ExtServiceTokenFail, "token invalid"), null);
                            return;
                        }
                        Token = token;
                    } 
                    else
                    {
                        Token = null;
                    }

                    // Reaching this point means no cached token was used, so on failure token is
                    // still null and answer gets only the error.
                    answer(resInfo, token);
                }),
                new string[0]);
        }

        /// <summary>
        /// Fills company_id and project_id from the project's procore link unless both are already
        /// set and non-zero. One missing or zero value replaces both: (null, 42) becomes the link's
        /// pair, not (link company, 42). AccessDenied leaves the values untouched when the link,
        /// its related id or its company id is missing or 0. Several callers ignore the result and
        /// fall back to 0 via ??, which then keys cache rows under company 0 and project 0.
        /// </summary>
        static ResultInfo checkCompanyAndProject(ralveto.Project project, ref long? company_id, ref long? project_id)
        {
            if (!company_id.HasValue ||
                !project_id.HasValue ||
                0 == company_id ||
                0 == project_id)
            {
                var prj = project as ralveto.Project;
                ProjectExternalLinks externalLinks = prj.Params.ExternalLinks;

                if( null == externalLinks ||
                    null == externalLinks.procore ||
                    0 == externalLinks.procore.relatedId ||
                    0 == externalLinks.procore.externalCompanyId )
                {
                    return new ResultInfo(Result.AccessDenied, "Not exist procore link");
                }

                company_id = externalLinks.procore.externalCompanyId;
                project_id = externalLinks.procore.relatedId;
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// Shared GET path for folder and file info. It checks, in order, project validity, the
        /// link ids, Web.LastConnected and login, and answers with the first failure without
        /// calling the server. Because ids are resolved before the offline check, callers whose ids
        /// arrive through ref already hold the real keys when NetFail is reported, and can read the
        /// cache under them. makeUrl receives the resolved project id.
        /// </summary>
        static void requestApi(ralveto.Project project, ref long? company_id, ref long? project_id, System.Func<long?, string> makeUrl, System.Action<ResultInfo, string> answer)
        {
            if (null == project ||
                project.IsLocal)
            {
                answer(new ResultInfo(Result.InvalidArgument, "Not cloud project"), null);
                return;
            }

            if (project.IsDisposed)
            {
                answer(new ResultInfo(Result.InvalidArgument, "Project disposed"), null);
                return;
            }

            var resInfo = checkCompanyAndProject(project, ref company_id, ref project_id);
            if (!resInfo.IsOk)
            {
                answer(resInfo, null);
                return;
            }

            if (!Web.LastConnected)
            {
                answer(new ResultInfo(Result.NetFail), null);
                return;
            }

            // check login
            resInfo = checkLogin();
            if (!resInfo.IsOk)
            {
                answer(resInfo, null);
                return;
            }

            string url = makeUrl(project_id);

            // A ref parameter cannot be captured by a lambda, so the resolved company id is copied
            // into a local for the header below.
            long? _company_id = company_id; // capture

            // Shared by every run of the closure, so the limit of five counts all retries of this
            // one call together.
            int retryCounter = 0;
            Action<string> request = null;
            // Declared before assignment so the closure can call itself when retrying. prev_token
            // is null on the first attempt and the rejected token on each retry.
            request = (string prev_token) =>
            {
                requestToken(prev_token, (ResultInfo resInfo1, string token1) =>
                {
                    if (!resInfo1.IsOk)
                    {
                        answer(resInfo1, null);
                        return;
                    }

                    // Checked again after the token fetch and again after the response, because
                    // the project may be disposed while either is pending.
                    if (project.IsDisposed)
                    {
                        answer(new ResultInfo(Result.Fail, "Project disposed"), null);
                        return;
                    }

                    var args = new Web.SendRequestAsyncArgs() { requestString = url, metadata = new NameValueCollection() };

                    // The token is sent as a Bearer credential in the Authorization header.
                    args.metadata.Add("Authorization", $"Bearer {token1}");

                    // Procore-Company-Id is optional. 
                    if(0 != _company_id) args.metadata.Add("Procore-Company-Id", _company_id.ToString());

                    // The elapsed time feeds only the retry and error log lines.
                    var sw = Stopwatch.StartNew();
                    Web.SendRequestInvoke(args, (ex, wrap, asSync) =>
                    {
                        long ms = sw.ElapsedMilliseconds;

                        if (project.IsDisposed)
                        {
                            answer(new ResultInfo(Result.Fail, "Project disposed"), null);
                            return;
                        }

                        if (null != ex)
                        {
                            // Only a 401 triggers a retry, and it reuses this same closure with
                            // the rejected token. The loop stops after 5 retries, or earlier when
                            // requestToken fails with ExtServiceTokenFail because the server
                            // hands back the same token again.
                            if (wrap.Error == WebRequestWrapErrorEnum.WebException
                                    && wrap.ResponseStatusCode == HttpStatusCode.Unauthorized
                                    && ++retryCounter <= 5)
                            {
                                Log.Write($"Procore.ReTry : {url} {ms}ms");
                                request(token1);
                            }
                            else
                            {
                                // Это для убийства токена стандартной обработкой
                                var resInfo2 = RevisionControl.ProcessAsyncExceptionInfo(ex);
                                Log.Write($"Procore.Error : {url} {(string.IsNullOrEmpty(resInfo2.info) ? resInfo2.res.ToString() : resInfo2.info)} {ms}ms");

                                // ProcessAsyncExceptionInfo maps the exception to a ResultInfo.
                                // The log shows its info text when present, else its result code,
                                // followed by the elapsed milliseconds.
                                answer(resInfo2, null);
                            }

                            return;
                        }

                        // Success hands the raw response body to answer; parsing is left to the
                        // caller.
                        answer(ResultInfo.Ok, wrap.Response);
                    });
                });
            };

            // First attempt with no rejected token, so a cached token is reused when one exists.
            request(null);
        }

        /// <summary>
        /// True only for a live cloud project. Cache reads and writes are skipped when it is false.
        /// </summary>
        static bool isProjectOk(ralveto.Project project)
        {
            return (null != project && 
                    !project.IsDisposed &&
                    !project.IsLocal);
        }

        /// <summary>
        /// Failure codes for which cached data stands in for the server reply: no network, no
        /// token, no access, or logged out. Other failures, such as Fail from a parse error, get
        /// nothing from the cache.
        /// </summary>
        static bool useCache(ResultInfo resInfo)
        {
            return resInfo.res == Result.NetFail ||
                   resInfo.res == Result.ExtServiceTokenNotExist ||
                   resInfo.res == Result.AccessDenied ||
                   resInfo.res == Result.ExtServiceLoggedOut;
        }

        /// <summary>
        /// Folder info with the company and project taken from the project's link.
        /// </summary>
        public static void RequestFolderInfo( ralveto.Project project, 
                                              long? folder_id, 
                                              System.Action<ralveto.Project, ResultInfo, Folder> answer, 
                                              bool answerToMainThread = true)
        {
            RequestFolderInfo(project, null, null, folder_id, answer, answerToMainThread);
        }

        /// <summary>
        /// Fetches one folder, or the project's top folder when folder_id is null, and keeps the
        /// cache in step. A successful reply is upserted into the procoreFolderInfo row keyed by
        /// company, project and folder id. A failure that useCache accepts is answered from the
        /// cached row instead. answer gets a null folder when nothing was fetched or cached.
        /// Nothing happens at all when answer is null.
        /// </summary>
        public static void RequestFolderInfo( ralveto.Project project, 
                                              long? company_id, long? project_id, long? folder_id, 
                                              System.Action<ralveto.Project, ResultInfo, Folder> answer, 
                                              bool answerToMainThread = true)
        {
            if(null == answer) return;

            // Runs after requestApi has written the resolved ids back through the ref arguments,
            // so c_id and p_id are the link's ids. Only when resolution failed are they 0.
            System.Action<ResultInfo, Folder> doAnswer = (_resInfo, _folder) =>
            {
                if(isProjectOk(project))
                {
                    long c_id = company_id ?? 0, 
                         p_id = project_id ?? 0;

                    var cdesCache = project.cdesCache;

                    if(_resInfo.IsOk)
                    {
                        // Success path: the folder is serialized as received, including its files
                        // and subfolder lists, and stored as the row body.
                        cdesCache.try_transaction_commit((dbc) =>
                        {
                            string jsonBody = JsonConvert.SerializeObject(_folder);

                            ralveto.Project.CDEsCache.procoreFolderInfo row;

                            // write current folder
                            {
                                // The row key is the folder's own id. The top folder, asked for
                                // with no id, is therefore stored under its real id here and again
                                // under 0 below.
                                long id = _folder.id ?? 0;
                                row = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id && 
                                                                                              row.project_id == p_id && 
                                                                                              row.folder_id == id).FirstOrDefault();
                                if (null != row)
                                {
                                    row.body = jsonBody;
                                    row.updated_at = DateTime.UtcNow;
                                    dbc.Update(row);
                                }
                                else
                                {
                                    row = new ralveto.Project.CDEsCache.procoreFolderInfo()
                                    {
                                        company_id = c_id,
                                        project_id = p_id,
                                        folder_id = id,
                                        body = jsonBody,
                                        updated_at = DateTime.UtcNow
                                    };
                                    // A new row for the top folder inherits the mao flag already
                                    // on the 0 row, because SetMAO may have flagged the top folder
                                    // under 0 before its real id had a row.
                                    if (!folder_id.HasValue && _folder.id.HasValue)
                                    {
                                        // get last state of root folder
                                        var root_row = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id &&
                                                                                                       row.project_id == p_id &&
                                                                                                       row.folder_id == 0).FirstOrDefault();
                                        if (null != root_row)
                                        {
                                            row.mao = root_row.mao;
                                        }
                                    }
                                    dbc.Insert(row);
                                }
                            }

                            // The 0 row mirrors the newest top-folder body, so a later null-id
                            // lookup finds it offline.
                            if (!folder_id.HasValue && _folder.id.HasValue)
                            {
                                // write root folder
                                var root_row = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id &&
                                                                                               row.project_id == p_id &&
                                                                                               row.folder_id == 0).FirstOrDefault();
                                if (null != root_row)
                                {
                                    root_row.body = jsonBody;
                                    root_row.updated_at = DateTime.UtcNow;
                                    dbc.Update(root_row);
                                }
                                else
                                {
                                    root_row = new ralveto.Project.CDEsCache.procoreFolderInfo()
                                    {
                                        company_id = c_id,
                                        project_id = p_id,
                                        folder_id = 0,
                                        body = jsonBody,
                                        updated_at = DateTime.UtcNow
                                    };
                                    dbc.Insert(root_row);
                                }
                            }

                            return ResultInfo.Ok;
                        });
                    }
                    else if(useCache(_resInfo))
                    {
                        // read cache
                        cdesCache.try_transaction_rollback((dbc) =>
                        {
                            // folder

                            long id = folder_id ?? 0;
                            // Looks up the requested id, or 0 for the top folder. The received
                            // _folder, normally null on failure, is replaced only when a cached
                            // body exists.
                            ralveto.Project.CDEsCache.procoreFolderInfo row = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id &&
                                                                                                            row.project_id == p_id &&
                                                                                                            row.folder_id == id).FirstOrDefault();
                            if (null != row && !string.IsNullOrEmpty(row.body))
                            {
                                _folder = JsonConvert.DeserializeObject<Folder>(row.body);

                                // For the top folder the row under its real id is preferred. A
                                // direct request for that id refreshes the row, while the 0 row is
                                // refreshed only by null-id requests.
                                if (!folder_id.HasValue && _folder.id.HasValue)
                                {
                                    // root folder
                                    id = _folder.id ?? 0;
                                    row = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id &&
                                                            row.project_id == p_id &&
                                                            row.folder_id == id).FirstOrDefault();
                                    if (null != row && !string.IsNullOrEmpty(row.body))
                                    {
                                        _folder = JsonConvert.DeserializeObject<Folder>(row.body);
                                    }
                                }
                            }

                            return ResultInfo.Ok;
                        });
                    }
                }

                // Cache work above runs on the callback's thread; only the answer itself moves to
                // the main thread when requested.
                if (answerToMainThread)
                {
                    vim.MainThreadActions.Add(() =>
                    {
                        answer(project, _resInfo, _folder);
                    });
                }
                else answer(project, _resInfo, _folder);
            };

            requestApi(project, ref company_id, ref project_id,
                prj_id =>
            {
                // With folder 7 in project 42 the path ends in /folders/7?project_id=42. With no
                // folder id it ends in /folders?project_id=42, whose reply is handled as the top
                // folder.
                string url = folder_id.HasValue ? string.Format("{0}{1}/folders/{2}?project_id={3}",URL, ApiVersion, folder_id, prj_id)
                                                : string.Format("{0}{1}/folders?project_id={2}",URL, ApiVersion, prj_id);
                return url;
            }, 
            (resInfo, response) =>
            {
                if (resInfo.IsOk)
                {
                    try
                    {
                        // A body that fails to deserialize is logged and reported as Fail.
                        // useCache rejects Fail, so the cache is neither written nor read in that
                        // case.
                        var folder = JsonConvert.DeserializeObject<Folder>(response);
                        doAnswer(resInfo, folder);
                    }
                    catch (System.Exception ex)
                    {
                        Log.Write($"Procore.RequestFolderInfo.Error: {ex.Message} parse response: {response}");
                        doAnswer(new ResultInfo(Result.Fail, "Procore.RequestFolderInfo.Error parse response", ex), null);
                    }
                }
                else
                    doAnswer(resInfo, null);
            });
        }

        /// <summary>
        /// Top folder of the linked project, requested with a null folder id.
        /// </summary>
        public static void RequestFolderRootInfo( ralveto.Project project, 
                                                  System.Action<ralveto.Project, ResultInfo, Folder> answer, 
                                                  bool answerToMainThread = true)
        {
            RequestFolderInfo(project, null, answer, answerToMainThread);
        }

        /// <summary>
        /// File info with the company and project taken from the project's link.
        /// </summary>
        public static void RequestFileInfo( ralveto.Project project, 
                                            long? file_id, 
                                            System.Action<ralveto.Project, ResultInfo, File> answer, 
                                            bool answerToMainThread = true)
        {
            RequestFileInfo(project, null, null, file_id, answer, answerToMainThread);
        }

        /// <summary>
        /// Same cache pattern as RequestFolderInfo for one file: a successful reply is upserted
        /// into procoreFileInfo, and a failure accepted by useCache is answered from the cached
        /// body when one exists. There is no top-file case, so a null file_id is keyed as 0 and
        /// leaves an empty segment in the URL.
        /// </summary>
        public static void RequestFileInfo( ralveto.Project project,
                                            long? company_id, long? project_id, long? file_id, 
                                            System.Action<ralveto.Project, ResultInfo, File> answer, 
                                            bool answerToMainThread = true)
        {
            if(null == answer) return;
            
            System.Action<ResultInfo, File> doAnswer = (_resInfo, _file) =>
            {
                if(isProjectOk(project))
                {
                    long c_id = company_id ?? 0, 
                         p_id = project_id ?? 0;
                    var cdesCache = project.cdesCache;

                    if(_resInfo.IsOk)
                    {
                        // write cache
                        cdesCache.try_transaction_commit((dbc) =>
                        {
                            string jsonBody = JsonConvert.SerializeObject(_file);

                            // Keyed by the id in the reply, matching the rows that
                            // RequestFileDownload, SetMAO and GC look up.
                            long id = _file.id ?? 0;
                            var row = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where(row => row.company_id == c_id && 
                                                                                        row.project_id == p_id && 
                                                                                        row.file_id == id).FirstOrDefault();
                            if (null != row)
                            {
                                row.body = jsonBody;
                                row.updated_at = DateTime.UtcNow;
                                dbc.Update(row);
                            }
                            else
                            {
                                row = new ralveto.Project.CDEsCache.procoreFileInfo()
                                {
                                    company_id = c_id,
                                    project_id = p_id,
                                    file_id = id,
                                    body = jsonBody,
                                    updated_at = DateTime.UtcNow
                                };

                                dbc.Insert(row);
                            }

                            return ResultInfo.Ok;
                        });
                    }
                    else if(useCache(_resInfo))
                    {
                        // read cache
                        cdesCache.try_transaction_rollback((dbc) =>
                        {
                            // The read key comes from the requested id, since a failed call has no
                            // reply to take it from.
                            long id = file_id ?? 0;
                            var row = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where(row => row.company_id == c_id && 
                                                                                            row.project_id == p_id && 
                                                                                            row.file_id == id).FirstOrDefault();
                            if (null != row && !string.IsNullOrEmpty(row.body))
                            {
                                _file = JsonConvert.DeserializeObject<File>(row.body);
                            }

                            return ResultInfo.Ok;
                        });
                    }
                }

                if (answerToMainThread)
                {
                    vim.MainThreadActions.Add(() =>
                    {
                        answer(project, _resInfo, _file);
                    });
                }
                else answer(project, _resInfo, _file);
            };

            requestApi(project, ref company_id, ref project_id,
                prj_id =>
            {
                // For file 9 in project 42 the path ends in /files/9?project_id=42.
                string url = string.Format("{0}{1}/files/{2}?project_id={3}",URL, ApiVersion, file_id, prj_id);

                return url;
            }, 
            (resInfo, response) =>
            {
                if (resInfo.IsOk)
                {
                    try
                    {
                        var file = JsonConvert.DeserializeObject<File>(response);
                        doAnswer(resInfo, file);
                    }
                    catch (System.Exception ex)
                    {
                        Log.Write($"Procore.RequestFileInfo.Error: {ex.Message} parse response: {response}");
                        doAnswer(new ResultInfo(Result.Fail, "Procore.RequestFileInfo.Error parse response", ex), null);
                    }
                }
                else
                    doAnswer(resInfo, null);
            });
        }

        /// <summary>
        /// Download of a known version, with the company and project taken from the project's link.
        /// </summary>
        public static void RequestFileDownload( ralveto.Project project, 
                                                FileVersion version, System.Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer, 
                                                ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Regular,
                                                bool answerToMainThread = true,
                                                int timeout = 0,
                                                ralveto.ProgressAsyncInterface progress = null,
                                                int numAttemps = -1,
                                                int priority = 1)
        {
            RequestFileDownload(project, null, null, version, answer, src, answerToMainThread, timeout, progress, numAttemps, priority);
        }

        /// <summary>
        /// Makes sure the bytes of one version are on disk and returns their path. Files sit in a
        /// service subfolder of the cache folder, named company_project_file_version; an existing
        /// file is returned without network access. Otherwise the version url is downloaded to that
        /// path. After success the cached file row gets its open or sync time, and answer receives
        /// a FileExt built from the row.
        /// </summary>
        public static void RequestFileDownload( ralveto.Project project, 
                                                long? company_id, long? project_id, 
                                                FileVersion version, System.Action<ralveto.Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer, 
                                                ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Regular,
                                                bool answerToMainThread = true,
                                                int timeout = 0,
                                                ralveto.ProgressAsyncInterface progress = null,
                                                int numAttemps = -1,
                                                int priority = 1)
        {
            // Derives the ids used in the file name and the cache key. A failed resolution leaves
            // both at 0, so names then start with 0_0_.
            checkCompanyAndProject(project, ref company_id, ref project_id);
            long c_id = company_id ?? 0,
                 p_id = project_id ?? 0;

            // Every exit, validation failures included, goes through here, so answer is called at
            // most once per request.
            System.Action<ResultInfo, string, bool> doAnswer = (_resInfo, _path, fromCache) =>
            {
                ralveto.Project.CDEsCache.FileExt ret_fileExt = null;

                if (isProjectOk(project))
                {
                    // update cache
                    if (_resInfo.IsOk)
                    {
                        var cdesCache = project.cdesCache;
                        cdesCache.try_transaction_commit((dbc) =>
                        {
                            long id = version.file_id ?? 0;
                            var row = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where(row => row.company_id == c_id && 
                                                                                        row.project_id == p_id && 
                                                                                        row.file_id == id).FirstOrDefault();
                            if (null != row && !string.IsNullOrEmpty(row.body))
                            {
                                var buf_file = JsonConvert.DeserializeObject<File>(row.body);
                                var buf_version = buf_file.LastVersion;
                                // Times are recorded only when the cached info's latest version
                                // has the same number as the downloaded one. An older version
                                // leaves the row unchanged and ret_fileExt null.
                                if (buf_version.number == version.number)
                                {
                                    // Regular opens set opened_at and Sync downloads set
                                    // synced_at; GC later compares these times against its age
                                    // limit.
                                    switch (src)
                                    {
                                        case ralveto.Project.CDELink.FileDownloadSrc.Regular :
                                            row.opened_at = DateTime.UtcNow;
                                            break;
                                        case ralveto.Project.CDELink.FileDownloadSrc.Sync :
                                            row.synced_at = DateTime.UtcNow;
                                            break;
                                    }
                                    dbc.Update(row);

                                    // The stored times are rewrapped with DateTimeKind.Utc,
                                    // matching how they were written from DateTime.UtcNow.
                                    ret_fileExt = new ralveto.Project.CDEsCache.FileExt()
                                    {
                                        mao          = row.mao,
                                        updated_at   = new DateTime(row.updated_at.Ticks, System.DateTimeKind.Utc),
                                        synced_at    = new DateTime(row.synced_at.Ticks, System.DateTimeKind.Utc),
                                        opened_at    = new DateTime(row.opened_at.Ticks, System.DateTimeKind.Utc)
                                    };
                                }
                            }

                            return ResultInfo.Ok;
                        });
                    }
                }

                if(null != answer)
                {
                    if (answerToMainThread)
                    {
                        vim.MainThreadActions.Add(() =>
                        {
                            answer(project, _resInfo, _path, ret_fileExt);
                        });
                    }
                    else answer(project, _resInfo, _path, ret_fileExt);
                }
            };

            // check
            if (null == project || project.IsLocal)
            {
                doAnswer(new ResultInfo(Result.InvalidArgument, "Not cloud project"), null, false);
                return;
            }

            if (project.IsDisposed)
            {
                doAnswer(new ResultInfo(Result.InvalidArgument, "Project disposed"), null, false);
                return;
            }

            if (null == version)
            {
                doAnswer(new ResultInfo(Result.InvalidArgument, "Procore.RequestFileDownload.version == null"), null, false);
                return;
            }

            // check files cache
            var cache = project.cdesCache;
            // GC parses this name back by splitting on '_' into exactly four numbers. For example,
            // 12_34_56_78 is company 12, project 34, file 56, version 78.
            string download_path = $"{c_id}_{p_id}_{version.file_id}_{version.id}";

            string dir_path = Path.Combine(cache.Folder, ExternalServiceName);
            string path = Path.Combine(dir_path, download_path);

            try
            {
                // A directory created just now cannot hold the file, so the existence check runs
                // only when the directory already existed.
                if (!Directory.Exists(dir_path))
                {
                    Directory.CreateDirectory(dir_path);
                }
                else if (System.IO.File.Exists(path))
                {
                    doAnswer(ResultInfo.Ok, path, true);
                    return;
                }
            }
            catch (System.Exception ex)
            {
                // Directory failures are turned into a ResultInfo by the same helper used for web
                // errors.
                var resInfo = RevisionControl.ProcessAsyncExceptionInfo(ex);
                doAnswer(resInfo, null, false);
                return;
            }

            // check connection
            if (!Web.LastConnected)
            {
                // Offline with no file on disk ends here with NetFail; a file already present was
                // returned above.
                doAnswer(new ResultInfo(Result.NetFail), null, true);
                return;
            }

            // request
            Web.DownloadFileTry(version.url, path, timeout, (resInfo, metadata, sync) =>
            {
                // Downloads straight into the final path. The path is passed back only when the
                // download reports success.
                doAnswer(resInfo, resInfo.IsOk ? path : null, false);
            }, progress:progress, numAttemps:numAttemps, priority:priority);
        }

        /// <summary>
        /// Resolves a file id and an optional version id to a download. File info comes from the
        /// server or, when useCache allows, from the cache, without a main-thread hop. version_id
        /// picks that version; otherwise the highest-numbered one is used. A max_size of 0 or more
        /// skips larger versions: max_size 1,000,000 against a size of 2,500,000 answers Ok with no
        /// path and no file data.
        /// </summary>
        public static void RequestFileDownload( ralveto.Project project, 
                                                long? company_id, long? project_id,
                                                long? file_id, long? version_id, System.Action<ralveto.Project, ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> answer, 
                                                ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Regular,
                                                bool answerToMainThread = true,
                                                int timeout = 0,
                                                ralveto.ProgressAsyncInterface progress = null,
                                                int numAttemps = -1,
                                                int priority = 1,
                                                long max_size = -1)
        {
            System.Action<ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> doAnswer = (resInfo, path, file, file_version, fileExt) =>
            {
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        vim.MainThreadActions.Add(() =>
                        {
                            answer(project, resInfo, path, file, file_version, fileExt);
                        });
                    }
                    else answer(project, resInfo, path, file, file_version, fileExt);
                }
            };

            RequestFileInfo(project, company_id, project_id, file_id, (prj, resInfo, file) =>
            {
                if (!resInfo.IsOk)
                {
                    // A failed info lookup is tolerated only when cached info stood in for it. Any
                    // other failure is passed on as is.
                    if (null == file || !useCache(resInfo))
                    {
                        doAnswer(resInfo, null, null, null, null);
                        return;
                    }
                }
                
                FileVersion file_version = null;
                if (version_id.HasValue)
                {
                    file_version = file.FindVersion(version_id.Value);
                }
                else
                {
                    file_version = file.LastVersion;
                }
                
                // No version matching version_id, or a file listing no versions, is reported as
                // Fail naming the file id.
                if(null == file_version)
                {
                    string msg = string.Format("File '{0}': description not contain versions info", file.id ?? 0);
                    doAnswer(new ResultInfo(Result.Fail, msg), null, null, null, null);
                    return;
                }

                // A null size never triggers the skip, and a negative max_size turns the limit
                // off.
                if(max_size >= 0 && file_version.size.HasValue && file_version.size.Value > max_size)
                {
                    doAnswer(ResultInfo.Ok, null, null, null, null);
                    return;
                }

                RequestFileDownload( project, company_id, project_id, 
                                     file_version, (_prj, _resInfo, path, fileExt) =>
                {
                    // If the info came from the cache because of an error such as NetFail, that
                    // error replaces a successful download result, so callers learn the info may
                    // be stale even though a path is set. For example, offline with the file
                    // already on disk, the download answers Ok with the path, and answer receives
                    // NetFail plus that path.
                    if(_resInfo.IsOk && !resInfo.IsOk) _resInfo = resInfo;
                    doAnswer(_resInfo, path, file, file_version, fileExt);
                },  src:src, answerToMainThread:false, timeout:timeout, progress:progress, numAttemps:numAttemps, priority:priority);
            }, false);
        }

        /// <summary>
        /// Download by file id and optional version id, with the company and project taken from the
        /// link. No max_size is passed, so no size limit applies.
        /// </summary>
        public static void RequestFileDownload( ralveto.Project project, 
                                                long? file_id, long? version_id, System.Action<ralveto.Project, ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> answer, 
                                                ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Regular,
                                                bool answerToMainThread = true,
                                                int timeout = 0,
                                                ralveto.ProgressAsyncInterface progress = null,
                                                int numAttemps = -1,
                                                int priority = 1)
        {
            Procore.RequestFileDownload(project, null, null, file_id, version_id, answer, src, answerToMainThread, timeout, progress, numAttemps, priority);
        }

        /// <summary>
        /// Downloads the file a CDE link points to. The link must belong to ExternalServiceName and
        /// carry a numeric file id, otherwise the answer is InvalidArgument. Its company and
        /// project ids are used only when both parse; otherwise the project's own link supplies
        /// them. A version id that does not parse is logged and treated as absent, so the latest
        /// version is fetched.
        /// </summary>
        public static void RequestLinkDownload( ralveto.Project project,
                                                vim.Marker.CDELink link, System.Action<ralveto.Project, ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> answer, 
                                                ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Regular,
                                                bool answerToMainThread = true,
                                                int timeout = 0,
                                                ralveto.ProgressAsyncInterface progress = null,
                                                int numAttemps = -1,
                                                int priority = 1,
                                                long max_size = -1)
        {
            // Reports the captured project rather than the one passed back by the inner call. The
            // inner call runs with answerToMainThread false, so the hop to the main thread happens
            // only here.
            System.Action<ralveto.Project, ResultInfo, string, File, FileVersion, ralveto.Project.CDEsCache.FileExt> doAnswer = (_Project, resInfo, path, file, file_version, fileExt) =>
            {
                if (answer != null)
                {
                    if (answerToMainThread)
                    {
                        vim.MainThreadActions.Add(() =>
                        {
                            answer(project, resInfo, path, file, file_version, fileExt);
                        });
                    }
                    else answer(project, resInfo, path, file, file_version, fileExt);
                }
            };

            // Ordinal comparison, so only an exact match of ExternalServiceName passes.
            if (!string.Equals(link.Provider, ExternalServiceName))
            {
                string msg = string.Format("Link provider '{0}' != '{1}'", link.Provider, ExternalServiceName);
                doAnswer(project, new ResultInfo(Result.InvalidArgument, msg), null, null, null, null);
                return;
            }

            long? file_id = null;
            long _file_id;
            if (string.IsNullOrEmpty(link.FileId) || !long.TryParse(link.FileId, out _file_id))
            {
                string msg = string.Format("Bad format file id: '{0}'", link.FileId);
                doAnswer(project, new ResultInfo(Result.InvalidArgument, msg), null, null, null, null);
                return;
            }
            file_id = _file_id;

            long? company_id = null;
            long? project_id = null;
            // Если cde_link был взят из документа лежащего в Trunk'e так будет лучше
            if (null != link && null != link.CompanyId && long.TryParse(link.CompanyId, out var c_id) &&
                null != link.ProjectId && long.TryParse(link.ProjectId, out var p_id))
            {
                company_id = c_id;
                project_id = p_id;
            }

            long? version_id = null;
            // An empty version id means the latest version; it is not an error.
            if (!string.IsNullOrEmpty(link.VersionId))
            {
                long _version_id = 0;
                if (long.TryParse(link.VersionId, out _version_id)) version_id = _version_id;
                else Log.Write($"Procore.RequestLinkDownload : error parsing version_id : ({link.VersionId})");
            }

            Procore.RequestFileDownload(project, company_id, project_id, file_id, version_id, doAnswer, src, false,
                                        timeout, progress, numAttemps, priority, max_size);
        }

        /// <summary>
        /// Sets or clears the mao flag on cached folder and file rows, inserting rows that hold
        /// only the flag when none exist. A null id addresses the 0 row of the top folder. When
        /// that row has a body, the row under the real top-folder id is set too, so both keys
        /// agree. All changes run in one committing transaction.
        /// </summary>
        public static void SetMAO(ralveto.Project project, List<long?> folders, List<long?> files, bool value)
        {
            if (!isProjectOk(project)) return;

            var cdesCache = project.cdesCache;

            long? company_id = null, project_id = null;
            // Result ignored: without a link the ids become 0, and rows are keyed under company 0
            // and project 0.
            checkCompanyAndProject(project, ref company_id, ref project_id);
            long c_id = company_id ?? 0,
                 p_id = project_id ?? 0;

            cdesCache.try_transaction_commit((dbc) =>
            {
                if (null != folders)
                {
                    foreach (var folder_id in folders)
                    {
                        long id = folder_id ?? 0;
                        var info = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id &&
                                                                                                     row.project_id == p_id &&
                                                                                                     row.folder_id == id).FirstOrDefault();
                        if (null != info)
                        {
                            info.mao = value;
                            dbc.Update(info);

                            if (!folder_id.HasValue && null != info.body)
                            {
                                // root folder is stored under its own id too
                                string root_body = info.body;
                                var folder = JsonConvert.DeserializeObject<Folder>(root_body);
                                if (folder.id.HasValue)
                                {
                                    id = folder.id.Value;
                                    info = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id &&
                                                                                                         row.project_id == p_id &&
                                                                                                         row.folder_id == id).FirstOrDefault();
                                    if (null != info)
                                    {
                                        info.mao = value;
                                        dbc.Update(info);
                                    }
                                    else
                                    {
                                        // A missing real-id row is created with the 0 row's body,
                                        // so that folder can be walked from the cache.
                                        info = new ralveto.Project.CDEsCache.procoreFolderInfo()
                                        {
                                            company_id = c_id,
                                            project_id = p_id,
                                            folder_id = id,
                                            mao = value,
                                            body = root_body
                                        };
                                        dbc.Insert(info);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A folder never fetched gets a row holding only the flag. GC deletes
                            // only rows that have a body, and the download task fetches the info
                            // itself when it vets flagged folders.
                            info = new ralveto.Project.CDEsCache.procoreFolderInfo()
                            {
                                company_id = c_id,
                                project_id = p_id,
                                folder_id = id,
                                mao = value
                            };
                            dbc.Insert(info);
                        }
                    }
                }

                if (null != files)
                {
                    foreach (var file_id in files)
                    {
                        long id = file_id ?? 0;
                        var info = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where(row => row.company_id == c_id &&
                                                                                                   row.project_id == p_id &&
                                                                                                   row.file_id == id).FirstOrDefault();
                        if (null != info)
                        {
                            info.mao = value;
                            dbc.Update(info);
                        }
                        else
                        {
                            info = new ralveto.Project.CDEsCache.procoreFileInfo()
                            {
                                company_id = c_id,
                                project_id = p_id,
                                file_id = id,
                                mao = value
                            };
                            dbc.Insert(info);
                        }
                    }
                }

                return ResultInfo.Ok;
            });
        }

        /// <summary>
        /// Reads the cached mao flag. It is false when the project is not usable or no row exists.
        /// For a null id the 0 row is read first, then the row under the real top-folder id if it
        /// exists.
        /// </summary>
        public static bool IsFolderMAO(ralveto.Project project, long? folder_id)
        {
            bool mao = false;

            if (isProjectOk(project))
            {
                var cdesCache = project.cdesCache;

                long? company_id = null, project_id = null;
                checkCompanyAndProject(project, ref company_id, ref project_id);
                long c_id = company_id ?? 0,
                     p_id = project_id ?? 0;

                cdesCache.try_transaction_rollback((dbc) =>
                {
                    long id = folder_id ?? 0;
                    var info = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id &&
                                                                                                 row.project_id == p_id &&
                                                                                                 row.folder_id == id).FirstOrDefault();
                    if (null != info)
                    {
                        mao = info.mao;

                        if (!folder_id.HasValue && null != info.body)
                        {
                            // root folder: the state under its own id wins
                            var folder = JsonConvert.DeserializeObject<Folder>(info.body);
                            if (folder.id.HasValue)
                            {
                                id = folder.id.Value;
                                info = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id &&
                                                                                                     row.project_id == p_id &&
                                                                                                     row.folder_id == id).FirstOrDefault();
                                if (null != info)
                                {
                                    mao = info.mao;
                                }
                            }
                        }
                    }

                    return ResultInfo.Ok;
                });
            }

            return mao;
        }

        /// <summary>
        /// Cached mao flag of one file; false when no row exists or the project is not usable.
        /// </summary>
        public static bool IsFileMAO(ralveto.Project project, long? file_id)
        {
            bool mao = false;

            if (isProjectOk(project))
            {
                var cdesCache = project.cdesCache;

                long? company_id = null, project_id = null;
                checkCompanyAndProject(project, ref company_id, ref project_id);
                long c_id = company_id ?? 0,
                     p_id = project_id ?? 0;

                cdesCache.try_transaction_rollback((dbc) =>
                {
                    long id = file_id ?? 0;
                    var info = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where(row => row.company_id == c_id &&
                                                                                               row.project_id == p_id &&
                                                                                               row.file_id == id).FirstOrDefault();
                    if (null != info)
                    {
                        mao = info.mao;
                    }

                    return ResultInfo.Ok;
                });
            }

            return mao;
        }

        /// <summary>
        /// Runs TaskDownloadFilesMAO on the thread pool and reports its result. answer is called
        /// from the continuation's thread, not the main thread. A faulted task is answered with
        /// Fail carrying the exception; if answer itself throws, the error is only logged. Nothing
        /// starts when answer is null.
        /// </summary>
        public static void RequestDownloadFilesMAO(ralveto.Project project, System.Action<ralveto.Project, ResultInfo> answer,
                                                   System.Action<ralveto.Project, long?, long?, File, FileVersion, ResultInfo, System.Action<bool?>> requestSkip = null,
                                                   ralveto.ProgressAsyncInterface progress = null)
        {
            if (null == answer) return;

            Task.Run(() =>
            {
                // A new instance per call, because the task's sets and result fields hold the
                // state of a single run.
                var task = new TaskDownloadFilesMAO().DoAsync(project, requestSkip, progress);
                task.ContinueWith((t) =>
                {
                    try
                    {
                        var res = t.Result;
                        answer(res.project, res.resInfo);
                    }
                    catch (System.Exception ex)
                    {
                        Log.Write(ex.ToString());
                        if (t.IsFaulted) answer(project, new ResultInfo(Result.Fail, ex.Message, ex));
                    }
                });
            });
        }

        /// <summary>
        /// Task wrapper over folder info. With from_cache true it only reads the cached row, which
        /// the download task does for folders already fetched in the same run. Otherwise it calls
        /// RequestFolderInfo off the main thread and completes when that answers.
        /// </summary>
        public class TaskFolderInfo
        {
            public struct Res { public ralveto.Project project; public ResultInfo resInfo; public Folder folder; }

            public Task<Res> DoAsync(ralveto.Project project, long? folder_id, bool from_cache = false)
            {
                TaskCompletionSource<Res> tcs = new TaskCompletionSource<Res>();

                if(from_cache)
                {
                    Folder folder = null;

                    ResultInfo resInfo = ResultInfo.Ok;
                    if (null == project || project.IsLocal)
                    {
                        resInfo = new ResultInfo(Result.InvalidArgument, "Not cloud project");
                    }
                    else if (project.IsDisposed)
                    {
                        resInfo = new ResultInfo(Result.InvalidArgument, "Project disposed");
                    }
                    else
                    { 
                        long? company_id = null,
                                project_id = null;

                        var cache = project.cdesCache;

                        // Ids are resolved inside the read transaction; a failed resolution leaves
                        // both at 0.
                        resInfo = cache.try_transaction_rollback((dbc) =>
                        {
                            checkCompanyAndProject(project, ref company_id, ref project_id);
                            long c_id = company_id ?? 0,
                                 p_id = project_id ?? 0;

                            long id = folder_id ?? 0;
                            var row = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id && 
                                                                                            row.project_id == p_id && 
                                                                                            row.folder_id == id).FirstOrDefault();
                            if (null != row && !string.IsNullOrEmpty(row.body))
                                folder = JsonConvert.DeserializeObject<Folder>(row.body);

                            return ResultInfo.Ok;
                        });
                    }

                    // A missing cached row is not an error. resInfo stays Ok and folder null,
                    // which checkAndRegister turns into Skip.
                    tcs.SetResult(new Res { project = project, resInfo = resInfo, folder = folder });
                }
                else
                {
                    Procore.RequestFolderInfo( project, folder_id,
                        (prj, resInfo, folder) =>
                        {
                            tcs.SetResult(new Res { project = prj, resInfo = resInfo, folder = folder });
                        },
                        false);
                }

                return tcs.Task;
            }
        }

        /// <summary>
        /// Same as TaskFolderInfo for files, with optional explicit company and project ids.
        /// </summary>
        public class TaskFileInfo
        {
            public struct Res { public ralveto.Project project; public ResultInfo resInfo; public File file; }

            public Task<Res> DoAsync(ralveto.Project project, long? company_id, long? project_id, long? file_id, bool from_cache = false)
            {
                TaskCompletionSource<Res> tcs = new TaskCompletionSource<Res>();

                if(from_cache)
                {
                    File file = null;

                    ResultInfo resInfo = ResultInfo.Ok;
                    if (null == project || project.IsLocal)
                    {
                        resInfo = new ResultInfo(Result.InvalidArgument, "Not cloud project");
                    }
                    else if (project.IsDisposed)
                    {
                        resInfo = new ResultInfo(Result.InvalidArgument, "Project disposed");
                    }
                    else
                    { 
                        var cache = project.cdesCache;

                        resInfo = cache.try_transaction_rollback((dbc) =>
                        {
                            checkCompanyAndProject(project, ref company_id, ref project_id);
                            long c_id = company_id ?? 0,
                                 p_id = project_id ?? 0;

                            long id = file_id ?? 0;
                            var row = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where(row => row.company_id == c_id && 
                                                                                            row.project_id == p_id && 
                                                                                            row.file_id == id).FirstOrDefault();
                            if (null != row && !string.IsNullOrEmpty(row.body))
                                file = JsonConvert.DeserializeObject<File>(row.body);

                            return ResultInfo.Ok;
                        });
                    }

                    tcs.SetResult(new Res { project = project, resInfo = resInfo, file = file });
                }
                else
                {
                    Procore.RequestFileInfo( project, company_id, project_id, file_id,
                        (prj, resInfo, file) =>
                        {
                            tcs.SetResult(new Res { project = prj, resInfo = resInfo, file = file });
                        },
                        false);
                }

                return tcs.Task;
            }
        }

        /// <summary>
        /// Task wrapper over RequestFileDownload for one version. The result echoes the ids it was
        /// given, not the ones resolved from the link.
        /// </summary>
        public class TaskFileDowload
        {
            public struct Res { public ralveto.Project project; public long? company_id; public long? project_id; public ResultInfo resInfo; public string path; public ralveto.Project.CDEsCache.FileExt fileExt; }

            public Task<Res> DoAsync(ralveto.Project project, long? company_id, long? project_id, 
                                     FileVersion version, 
                                     ralveto.Project.CDELink.FileDownloadSrc src = ralveto.Project.CDELink.FileDownloadSrc.Regular,
                                     int timeout = 0, ralveto.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
            {
                TaskCompletionSource<Res> tcs = new TaskCompletionSource<Res>();

                Procore.RequestFileDownload( project, company_id, project_id, version,
                    (prj, resInfo, path, fileExt) =>
                    {
                        tcs.SetResult(new Res { project = prj, company_id = company_id, project_id = project_id, resInfo = resInfo, path = path, fileExt = fileExt });
                    }, src:src, answerToMainThread:false, timeout:timeout, progress:progress, numAttemps:numAttemps, priority:priority);

                return tcs.Task;
            }
        }

        /// <summary>
        /// Downloads the latest version of every file covered by a mao flag, whether flagged
        /// directly or through a flagged folder. Flags on items found deleted, cut off from the top
        /// folder, or gone are cleared with SetMAO. The optional requestSkip callback lets the
        /// caller decide, per failure, whether to skip, retry or stop. Each instance serves one
        /// run, since its fields hold that run's state.
        /// </summary>
        public class TaskDownloadFilesMAO
        {
            public struct Res { public ralveto.Project project; public ResultInfo resInfo; }
            /// <summary>
            /// Outcome of checking one lookup: Ok to go on, Exit to stop the run, Skip to ignore
            /// the item, Retry to repeat the lookup.
            /// </summary>
            private enum ResCheck
            {
                Ok, Exit, Skip, Retry
            }

            /// <summary>
            /// Event posted to the download loop: a progress change, a user cancel, or the end of
            /// one download with its result. indx points into the ListItem list.
            /// </summary>
            private class QueueItem
            {
                public enum Op
                {
                    Progress, UserCancel, End
                }

                public Op op;
                public ResultInfo resInfo;
                public int indx = -1;
            }

            /// <summary>
            /// Per-file download state: the file, its own progress object, and whether its download
            /// has finished.
            /// </summary>
            private class ListItem
            {
                public File file;
                public ralveto.ProgressAsync progress;
                public bool ended;
            }

            /// <summary>
            /// Milliseconds after which processMAOFolderAsync starts showing GettingInfoMsg with
            /// the number of files found.
            /// </summary>
            public static int TimeoutForMessage { get; set; } = 15000;

            /// <summary>
            /// Guards cancel_request and tcs_current, which are touched by the cancel listener and
            /// by requestSkip callbacks on other threads.
            /// </summary>
            object tcs_access = new object();
            /// <summary>
            /// Files to download, keyed by file id. It also stops the same file's info from being
            /// fetched twice.
            /// </summary>
            Dictionary<long?, File> mao_files = new Dictionary<long?, File>();
            /// <summary>
            /// Folders fetched successfully in this run. Later lookups of them read the cache row
            /// that fetch wrote instead of calling the server again.
            /// </summary>
            HashSet<long?> processed_folders = new HashSet<long?>();
            /// <summary>
            /// Folders already expanded by processMAOFolderAsync, so a folder reached twice is
            /// walked once.
            /// </summary>
            HashSet<long?> processed_mao_folder_ids = new HashSet<long?>();

            private ralveto.Project project;

            /// <summary>
            /// Result returned by DoAsync, written by doAnswer and by the download loop.
            /// </summary>
            private Res task_res;

            Action<ralveto.Project, long?, long?, File, FileVersion, ResultInfo, Action<bool?>> requestSkip;
            ralveto.ProgressAsyncInterface progress;

            /// <summary>
            /// Set once the user cancels; later skip prompts then answer false without asking.
            /// </summary>
            bool cancel_request;
            /// <summary>
            /// Pending skip prompt. It is completed with false on cancel so an await in the loop
            /// does not hang.
            /// </summary>
            TaskCompletionSource<bool?> tcs_current;
            /// <summary>
            /// Real id of the top folder, where the upward folder and file walks stop.
            /// </summary>
            long? root_folder_id;

            /// <summary>
            /// Records the run's result. With a progress object, a failure after a cancel request
            /// is reported as ExtRequestCancel, and progress is marked ended at 1 whatever the
            /// outcome.
            /// </summary>
            void doAnswer(ResultInfo resInfo)
            {
                if (null != progress)
                {
                    if (progress.isCancelRequest() && !resInfo.IsOk) resInfo = new ResultInfo(Result.ExtRequestCancel);

                    progress.TaskEnded = true;
                    progress.set(1);
                }

                task_res = new Res() { project = project, resInfo = resInfo };
            }

            /// <summary>
            /// Records a failure as the final result and returns false so the caller can exit.
            /// </summary>
            bool check(ResultInfo resInfo)
            {
                if (resInfo.IsOk) return true;

                doAnswer(resInfo);
                return false;
            }

            /// <summary>
            /// Classifies a folder lookup. A cancel request forces Exit. A failure asks requestSkip
            /// when present: null means Retry, true means Skip, and false falls through to Exit.
            /// Without requestSkip, every failure is Exit. A successful lookup with no folder is
            /// Skip, and a found folder is added to processed_folders.
            /// </summary>
            async Task<ResCheck> checkAndRegister(long? folder_id, Procore.TaskFolderInfo.Res res)
            {
                if (progress?.isCancelRequest() == true) res.resInfo.res = Result.ExtRequestCancel;
                if(res.resInfo.res == Result.ExtRequestCancel)
                {
                    check(res.resInfo);
                    return ResCheck.Exit;
                }

                if (!res.resInfo.IsOk)
                {
                    if (null != requestSkip)
                    {
                        var skip = await requestSkipAsync(folder_id, null, null, null, res.resInfo);
                        if (null == skip) return ResCheck.Retry;
                        if (skip == true) return ResCheck.Skip;
                    }
                }

                if (!check(res.resInfo)) return ResCheck.Exit;
                if (null == res.folder) return ResCheck.Skip;

                if (!processed_folders.Contains(res.folder.id)) processed_folders.Add(res.folder.id);

                return ResCheck.Ok;
            }

            /// <summary>
            /// File counterpart of checkAndRegister. It registers nothing, and a successful lookup
            /// with no file still gives Ok.
            /// </summary>
            async Task<ResCheck> check(long? file_id, Procore.TaskFileInfo.Res res)
            {
                if (progress?.isCancelRequest() == true) res.resInfo.res = Result.ExtRequestCancel;
                if(res.resInfo.res == Result.ExtRequestCancel)
                {
                    check(res.resInfo);
                    return ResCheck.Exit;
                }

                if (!res.resInfo.IsOk)
                {
                    if (null != requestSkip)
                    {
                        var skip = await requestSkipAsync(null, file_id, null, null, res.resInfo);
                        if (null == skip) return ResCheck.Retry;
                        if (skip == true) return ResCheck.Skip;
                    }
                }

                if (!check(res.resInfo)) return ResCheck.Exit;

                return ResCheck.Ok;
            }

            /// <summary>
            /// Advances progress by inc, or records ExtRequestCancel and returns false if the user
            /// cancelled; it always returns true without a progress object. DoAsync calls it with
            /// 0, 0.05 and 0.05, leaving progress at 0.1 before downloads start.
            /// </summary>
            bool checkProgress(float inc)
            {
                if (null == progress) return true;

                if (progress.isCancelRequest())
                {
                    doAnswer(new ResultInfo(Result.ExtRequestCancel));
                    return false;
                }

                if(0 != inc) progress.inc(inc);


                return true;
            }

            public static string GettingInfoMsg { get; set; }

            /// <summary>
            /// Walks one flagged folder and all its subfolders depth-first, adding each listed file
            /// to mao_files after its info passes the check. Returns false only when the whole run
            /// must stop; a skipped folder returns true so siblings continue. The File stored is
            /// the one from the folder listing, not the separately fetched info.
            /// </summary>
            async Task<bool> processMAOFolderAsync(long? mao_folder_id, Stopwatch sw)
            {
                if (processed_mao_folder_ids.Contains(mao_folder_id)) return true;

                Procore.TaskFolderInfo.Res resFolder = new Procore.TaskFolderInfo.Res();
                ResCheck resCheck = ResCheck.Retry;
                while(resCheck == ResCheck.Retry)
                {
                    // Reads from the cache when this folder was already fetched during this run.
                    resFolder = await (new TaskFolderInfo()).DoAsync(project, mao_folder_id, processed_folders.Contains(mao_folder_id));
                    resCheck = await checkAndRegister(mao_folder_id, resFolder);
                    switch(resCheck)
                    {
                        case ResCheck.Skip : return true;
                        case ResCheck.Exit : return false;
                    }
                }
                // Marked only after a successful lookup, so a skipped folder is tried again if
                // reached by another path.
                processed_mao_folder_ids.Add(mao_folder_id);

                // files
                var files = resFolder.folder.files;
                if (null != files)
                { 
                    foreach (var file in files)
                    {
                        if (!mao_files.ContainsKey(file.id))
                        {
                            Procore.TaskFileInfo.Res resFile = new Procore.TaskFileInfo.Res();
                            resCheck = ResCheck.Retry;
                            while(resCheck == ResCheck.Retry)
                            {
                                // Fetched to check access. With requestSkip a failure can be
                                // skipped; without it the run stops.
                                resFile = await (new TaskFileInfo()).DoAsync(project, null, null, file.id);
                                resCheck = await check(file.id, resFile);
                                switch(resCheck)
                                {
                                    case ResCheck.Exit : return false;
                                }
                            }

                            if(resCheck != ResCheck.Skip)
                            {
                                // Once the walk has run longer than TimeoutForMessage, the
                                // progress text shows the number of files found so far, formatted
                                // into GettingInfoMsg as {0}.
                                if(sw.ElapsedMilliseconds > TimeoutForMessage && null != progress) progress.set(progress.Get(), string.Format(GettingInfoMsg, mao_files.Count));

                                mao_files.Add(file.id, file);
                            }
                        }
                    }
                }

                // recursive
                var folders = resFolder.folder.folders;
                if (null != folders)
                {
                    foreach (var folder in folders)
                    {
                        bool res = await processMAOFolderAsync(folder.id, sw);
                        if (!res) return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Turns the requestSkip callback into an awaitable answer: true to skip, false to
            /// stop, null to retry. After a cancel it answers false without asking. Only the prompt
            /// still stored in tcs_current can be completed by its callback, so a reply arriving
            /// after the cancel listener answered false is ignored.
            /// </summary>
            Task<bool?> requestSkipAsync(long? folder_id, long? file_id, File file, FileVersion file_version, ResultInfo resInfo)
            {
                TaskCompletionSource<bool?> tcs = new TaskCompletionSource<bool?>();

                lock (tcs_access)
                {
                    if (cancel_request)
                    {
                        tcs.SetResult(false);
                        return tcs.Task;
                    }

                    tcs_current = tcs;
                }

                requestSkip(project, folder_id, file_id, file, file_version, resInfo, (skip) => 
                {
                    lock (tcs_access)
                    {
                        if (tcs_current == tcs)
                        {
                            tcs_current = null;
                            tcs.TrySetResult(skip);
                        }
                    }    
                });

                return tcs.Task;
            }

            /// <summary>
            /// Errors meaning the item is gone or not accessible. When such an item is skipped, its
            /// mao flag is cleared so later runs stop asking about it.
            /// </summary>
            bool IsSkipCleanMAO(ResultInfo resInfo)
            {
                return (resInfo.res == Result.AccessDenied ||
                        resInfo.res == Result.FileNotFound ||
                        resInfo.res == Result.WebStatusErrNotFound);
            }

            /// <summary>
            /// Runs the job in order. It validates the project and fetches the top folder, then
            /// vets each flagged folder by walking up to the top folder and expands the accepted
            /// ones into files. Flagged files are vetted the same way. Finally all collected files
            /// download in parallel while a queue feeds progress, cancel and completion events to
            /// this loop. A link with documents disabled ends Ok with nothing done.
            /// </summary>
            public async Task<Res> DoAsync(ralveto.Project project, Action<ralveto.Project, long?, long?, File, FileVersion, ResultInfo, Action<bool?>> _requestSkip = null, ralveto.ProgressAsyncInterface _progress = null)
            {
                this.project = project;
                requestSkip = _requestSkip;
                progress = _progress;

                // check
                if(null == project || project.IsLocal)
                {
                    doAnswer(new ResultInfo(Result.InvalidArgument, "Not cloud project"));
                    return task_res;
                }

                if(project.IsDisposed)
                {
                    doAnswer(new ResultInfo(Result.InvalidArgument, "Project disposed"));
                    return task_res;
                }

                var ext_links = project.Params.ExternalLinks;
                if(null == ext_links || null == ext_links.procore || !ext_links.procore.EnableDocuments)
                {
                    doAnswer(new ResultInfo(Result.OK));
                    return task_res;
                }

                // top folder id
                long? company_id = null;
                long? project_id = null;
                Procore.checkCompanyAndProject(project, ref company_id, ref project_id);
                long c_id = company_id ?? 0,
                     p_id = project_id ?? 0;

                TaskFolderInfo.Res res_root = new TaskFolderInfo.Res();
                ResCheck ResCheck = ResCheck.Retry;
                while(ResCheck == ResCheck.Retry)
                {
                    // A null id fetches the top folder. Skip here ends the run as Ok with nothing
                    // to download.
                    res_root = await (new TaskFolderInfo()).DoAsync(project, null);
                    ResCheck = await checkAndRegister(null, res_root);
                    switch(ResCheck)
                    {
                        case ResCheck.Skip :
                            doAnswer(ResultInfo.Ok);
                            return task_res;
                        case ResCheck.Exit :
                            return task_res;
                    }
                }
                root_folder_id = res_root.folder.id;
                if (!checkProgress(0)) return task_res;

                if(project.IsDisposed)
                {
                    doAnswer(new ResultInfo(Result.Fail, "Project disposed"));
                    return task_res;
                }

                // check MAO folders in cache
                var cdesCache = project.cdesCache;
                List<ralveto.Project.CDEsCache.procoreFolderInfo> mao_folder_ids = null;

                // Only folder_id is selected, so the other fields of each returned row keep their
                // defaults.
                ResultInfo resInfo = cdesCache.try_transaction_rollback((dbc) =>
                {
                    mao_folder_ids = dbc.Query<ralveto.Project.CDEsCache.procoreFolderInfo>("SELECT folder_info.folder_id AS folder_id " +
                                                                                        "FROM procoreFolderInfo folder_info " +
                                                                                        "WHERE folder_info.mao == ? AND folder_info.company_id == ? AND folder_info.project_id == ?", 
                                                                                        true, c_id, p_id);

                    return ResultInfo.Ok;
                });

                if(!resInfo.IsOk)
                {
                    doAnswer(resInfo);
                    return task_res;
                }

                // Flagged folders whose ancestor chain reaches the top folder are gathered into
                // processsed_folder_ids and expanded after all of them are vetted.
                if (null != mao_folder_ids && mao_folder_ids.Count > 0)
                {
                    HashSet<long?> processsed_folder_ids = new HashSet<long?>(); // кеширование соответствия - Папка есть или нет, затем есть ли МАО файлы внутри

                    foreach (var mao_folder_item in mao_folder_ids)
                    {
                        Folder folder = null;
                        ResCheck = ResCheck.Retry;
                        while(ResCheck == ResCheck.Retry)
                        {
                            // Vets each flagged folder. On Skip its flag is cleared when the error
                            // means the folder is gone or inaccessible.
                            var res = await (new TaskFolderInfo()).DoAsync(project, mao_folder_item.folder_id, processed_folders.Contains(mao_folder_item.folder_id));
                            ResCheck = await checkAndRegister(mao_folder_item.folder_id, res);
                            switch(ResCheck)
                            {
                                case ResCheck.Exit : 
                                    return task_res;
                                case ResCheck.Skip : 
                                    if(IsSkipCleanMAO(res.resInfo)) Procore.SetMAO(project, new List<long?>() { mao_folder_item.folder_id },null, false);
                                    break;
                                case ResCheck.Retry :
                                    break;
                                default: 
                                    folder = res.folder;
                                    // A deleted folder loses its flag and is not walked.
                                    if(null != folder.is_deleted && folder.is_deleted == true)
                                    {
                                        Procore.SetMAO(project, new List<long?>() { mao_folder_item.folder_id }, null, false);
                                    }
                                    else
                                    {
                                        // Верхние папки вложенные в МАО тоже на Облако
                                        while (null != folder)
                                        {
                                            // Stops without adding when the walk meets a folder
                                            // already accepted. That folder is an ancestor here,
                                            // and its expansion covers this subtree too.
                                            if (processsed_folder_ids.Contains(folder.id))
                                                break;

                                            if ( folder.id == root_folder_id) // Выше не выйти. МАО выше - это домыслы самого Ревита
                                            {
                                                // Reaching the top folder accepts the flagged folder
                                                // this walk started from.
                                                processsed_folder_ids.Add(mao_folder_item.folder_id);
                                                break;
                                            }

                                            if ( !folder.id.HasValue) // Выше не выйти. МАО выше - это домыслы самого Ревита
                                            {
                                                // The starting folder's flag is cleared, not the
                                                // current folder's.
                                                Procore.SetMAO(project, new List<long?>() { mao_folder_item.folder_id }, null, false);
                                                break;
                                            }
 
                                            long? parent_id = folder.parent_id;

                                            var res_parent = new TaskFolderInfo.Res();
                                            ResCheck = ResCheck.Retry;
                                            while(ResCheck == ResCheck.Retry)
                                            {
                                                // Parents already fetched in this run are read from
                                                // the cache, so walks from sibling folders share
                                                // lookups.
                                                res_parent = await (new TaskFolderInfo()).DoAsync(project, parent_id, processed_folders.Contains(parent_id));
                                                ResCheck = await checkAndRegister(parent_id, res_parent);
                                                switch(ResCheck)
                                                {
                                                    case ResCheck.Exit : 
                                                        return task_res;
                                                }
                                            }

                                            // A parent that cannot be read ends the walk; the
                                            // flagged folder is neither accepted nor cleared.
                                            if (ResCheck == ResCheck.Skip)
                                                break;

                                            folder = res_parent.folder;
                                            if(null != folder.is_deleted && folder.is_deleted == true)
                                            {
                                                // A deleted ancestor clears the starting folder's
                                                // flag.
                                                Procore.SetMAO(project, new List<long?>() { mao_folder_item.folder_id }, null, false);
                                                break;
                                            }
                                        }

                                        folder = null;
                                    }
                                    break;
                            }
                        }
                    }

                    // чистка обнаруженных папок
                    if (processsed_folder_ids.Count > 0)
                    {
                        // One stopwatch for all expansions, so the found-files message appears
                        // once their total time passes TimeoutForMessage.
                        var sw = Stopwatch.StartNew();

                        foreach (var folder_id in processsed_folder_ids)
                        {
                            bool res = await processMAOFolderAsync(folder_id, sw);
                            if (!res) return task_res;
                        }
                    }
                }
                // Progress moves to 0.05 after folder vetting.
                if (!checkProgress(0.05f)) return task_res;

                // check files MAO in cache
                List<ralveto.Project.CDEsCache.procoreFileInfo> mao_file_ids = null;

                if(project.IsDisposed)
                {
                    doAnswer(new ResultInfo(Result.Fail, "Project disposed"));
                    return task_res;
                }

                resInfo = cdesCache.try_transaction_rollback((dbc) =>
                {
                    mao_file_ids = dbc.Query<ralveto.Project.CDEsCache.procoreFileInfo>("SELECT file_info.file_id AS file_id " +
                                                                               "FROM procoreFileInfo file_info " +
                                                                               "WHERE file_info.mao == ? AND file_info.company_id == ? AND file_info.project_id == ?", 
                                                                               true, c_id, p_id);

                    return ResultInfo.Ok;
                });

                if(!resInfo.IsOk)
                {
                    doAnswer(resInfo);
                    return task_res;
                }

                if (null != mao_file_ids)
                {
                    foreach (var mao_file_item in mao_file_ids)
                    {
                        // Files already collected through a flagged folder are not checked again.
                        if(mao_files.ContainsKey(mao_file_item.file_id)) continue;

                        // get actual info, check cached file tree
                        Procore.TaskFileInfo.Res res_file = new TaskFileInfo.Res();
                        ResCheck = ResCheck.Retry;
                        while(ResCheck == ResCheck.Retry)
                        {
                            // Explicit ids are passed. This lookup always asks the server, falling
                            // back to the cache only as useCache allows.
                            res_file = await (new TaskFileInfo()).DoAsync(project, c_id, p_id, mao_file_item.file_id);
                            ResCheck = await check(mao_file_item.file_id, res_file);
                            switch(ResCheck)
                            {
                                case ResCheck.Exit : 
                                    return task_res;
                            }
                        }
                        if(ResCheck == ResCheck.Skip)
                        {
                            if(IsSkipCleanMAO(res_file.resInfo)) Procore.SetMAO(project, null, new List<long?>() { mao_file_item.file_id }, false);
                            continue;
                        }

                        // is_deleted == true is false for null, so a file without that field is
                        // kept.
                        if(res_file.file.is_deleted == true)
                        {
                            Procore.SetMAO(project, null, new List<long?>() { mao_file_item.file_id }, false);
                            continue;
                        }

                        // Walks up the parent folders to the top folder. Only a file whose whole
                        // chain is live and readable gets collected.
                        long? parent_id = res_file.file.parent_id;
                        while (true)
                        {
                            if ( !parent_id.HasValue) // Выше не выйти. МАО выше - это домыслы самого Ревита
                            {
                                Procore.SetMAO(project, null, new List<long?>() { mao_file_item.file_id }, false);
                                break;
                            }

                            if (parent_id == root_folder_id) // файл оказался прямо на верхнем уровне + т.к. верхние папки брались только 1 уровень, то этот файл один из самых актуальных
                            {
                                // The stored File here is the freshly fetched info, keyed by the
                                // flagged row's id.
                                mao_files.Add(mao_file_item.file_id, res_file.file);
                                break;
                            }

                            var res_parent = new TaskFolderInfo.Res();
                            ResCheck = ResCheck.Retry;
                            while (ResCheck == ResCheck.Retry)
                            {
                                res_parent = await (new TaskFolderInfo()).DoAsync(project, parent_id, processed_folders.Contains(parent_id));
                                ResCheck = await checkAndRegister(parent_id, res_parent);
                                switch (ResCheck)
                                {
                                    case ResCheck.Exit:
                                        return task_res;
                                }
                            }

                            // An unreadable parent neither collects the file nor clears its flag.
                            if (ResCheck == ResCheck.Skip)
                                break;

                            if (res_parent.folder.is_deleted == true)
                            {
                                Procore.SetMAO(project, null, new List<long?>() { mao_file_item.file_id }, false);
                                break;
                            }

                            parent_id = res_parent.folder.parent_id;
                        }
                    }
                }
                if (!checkProgress(0.05f)) return task_res;

                // Download results start from Ok, and the first failure recorded below becomes the
                // run's result. The project field is filled by the final doAnswer.
                task_res = new Res() { resInfo = ResultInfo.Ok };

                if (mao_files.Count > 0)
                {
                    int count = mao_files.Count;
                    // Downloads fill progress from 0.1 to 1.0, each file contributing inc times
                    // its own fraction. With 4 files inc is 0.225, and fractions 1, 0.5, 0 and 0
                    // give 0.1 + 1.5 × 0.225 = 0.4375.
                    float inc = (0.9f / count);
                    List<ListItem> list = new List<ListItem>(count);

                    bool thread_working = false;
                    // Callbacks from any thread only post to this queue. The loop below is its
                    // only reader and handles one event at a time, so ended flags and task_res
                    // change in order.
                    using (var queue = new BlockingCollection<QueueItem>())
                    {
                        // On cancel, further skip prompts are blocked and any pending one is
                        // answered false, so an await in the loop returns. Then UserCancel is
                        // posted.
                        if (null != this.progress) this.progress.AddCancelRequestListener(() =>
                            {
                                lock(tcs_access)
                                {
                                    cancel_request = true;
                                    if (tcs_current != null)
                                    {
                                        tcs_current.TrySetResult(false);
                                        tcs_current = null;
                                    }
                                }

                                try
                                {
                                    queue.Add(new QueueItem() { op = QueueItem.Op.UserCancel });
                                }
                                catch {} // если очередь уже закрыта будет ошибка
                            });

                        int indx = 0;
                        foreach (var mao_file in mao_files)
                        {
                            int _indx = indx;
                            // Each file gets its own progress object, and its changes post a
                            // Progress event with the file's index. _indx copies the counter so
                            // each lambda keeps its own value.
                            list.Add(new ListItem() { file = mao_file.Value, progress = new ralveto.ProgressAsync( (pr) => 
                            {
                                queue.Add(new QueueItem(){ op = QueueItem.Op.Progress, indx = _indx });
                            }, false)});
                            indx++;
                        }

                        for (int i = 0; i < list.Count; ++i)
                        {
                            int indx_0 = i;
                            var item = list[indx_0];

                            // A file with no versions counts as finished successfully without a
                            // download.
                            if(null != item.file.LastVersion)
                                Procore.RequestFileDownload(project, item.file.LastVersion, (_project, _resInfo, path, fileExt) =>
                                {
                                    queue.Add(new QueueItem() { op = QueueItem.Op.End, indx = indx_0, resInfo = _resInfo });
                                }, src:ralveto.Project.CDELink.FileDownloadSrc.Sync, answerToMainThread:false, progress:item.progress);
                            else
                            {
                                queue.Add(new QueueItem() { op = QueueItem.Op.End, indx = indx_0, resInfo = ResultInfo.Ok });
                            }
                        }

                        // The loop keeps reading until every list item has ended, which clears
                        // this flag.
                        thread_working = true;
        
                        // The enumeration blocks while waiting for events. Adding is never marked
                        // complete, so the loop ends only through the break once all downloads
                        // have ended.
                        foreach (var item in queue.GetConsumingEnumerable())
                        {
                            switch(item.op)
                            {
                                case QueueItem.Op.Progress : 
                                    {
                                        // Overall progress is not updated after a failure or
                                        // cancel has been recorded, or when there is no progress
                                        // object.
                                        if(!task_res.resInfo.IsOk || null == this.progress) break;

                                        float sum_progress = (float)0;
                                        long buf_counter = 0;
                                        long buf_total = 0;
                                        long counter = 0;
                                        long total = 0;
                                        int op = 0;
                                        foreach (var i in list)
                                        {
                                            sum_progress += i.progress.Get();
                                            // Byte counters are summed over all files, while op
                                            // keeps the operation of the last list item.
                                            op = i.progress.GetOperation(out buf_counter, out buf_total);

                                            counter += buf_counter;
                                            total += buf_total;
                                        }

                                        sum_progress *= inc;
                                        sum_progress += 0.1f;
                                        // Only changes larger than 0.01 are pushed to the overall
                                        // progress.
                                        if(Math.Abs(this.progress.Get() - sum_progress) > 0.01f)
                                        {
                                            this.progress.setOperation(op, counter, total);
                                            this.progress.set(sum_progress);
                                        }
                                    }
                                    break;
                                case QueueItem.Op.UserCancel : 
                                    {
                                        // A cancel after a failure keeps the earlier failure.
                                        // Otherwise the result becomes ExtRequestCancel and every
                                        // download is asked to cancel.
                                        if(!task_res.resInfo.IsOk) break;
                                        task_res.resInfo = new ResultInfo(Result.ExtRequestCancel);

                                        foreach (var i in list)
                                        {
                                            i.progress.CancelRequest();
                                        }
                                    }
                                    break;
                                case QueueItem.Op.End:
                                    {
                                        list[item.indx].ended = true;

                                        if(item.resInfo.IsOk)
                                        {
                                            list[item.indx].progress.set(1);
                                        }
                                        else
                                        {
                                            // skip
                                            if(item.resInfo.res != Result.ExtRequestCancel && null != requestSkip)
                                            {
                                                // The loop waits here for the caller's decision, and
                                                // other events pile up in the queue meanwhile.
                                                var skip = await requestSkipAsync(null, null, list[item.indx].file, list[item.indx].file.LastVersion, item.resInfo);
                                                if(skip == true)
                                                {
                                                    // A skipped file counts as done. Its flag is cleared
                                                    // only when the error means the file is gone or
                                                    // inaccessible.
                                                    if (IsSkipCleanMAO(item.resInfo)) Procore.SetMAO(project, null, new List<long?>() { list[item.indx].file.id }, false);

                                                    // skip
                                                    item.resInfo = ResultInfo.Ok;
                                                    list[item.indx].progress.set(1);
                                                }
                                                else if(null == skip)
                                                {
                                                    // try again
                                                    var progress = list[item.indx].progress;
                                                    int indx_1 = item.indx;

                                                    // Retry restarts the same download with its progress
                                                    // reset. ended goes back to false, so the result
                                                    // check below is skipped and the loop keeps running.
                                                    list[indx_1].ended = false;
                                                    progress.set(0);
                                                    progress.TaskEnded = false;
                                                    Procore.RequestFileDownload(project, list[indx_1].file.LastVersion, (_project, _resInfo, path, fileExt) =>
                                                    {
                                                        queue.Add(new QueueItem() { op = QueueItem.Op.End, indx = indx_1, resInfo = _resInfo });
                                                    }, src:ralveto.Project.CDELink.FileDownloadSrc.Sync, answerToMainThread:false, progress:progress);
                                                }
                                            }

                                            if(list[item.indx].ended && task_res.resInfo.IsOk) // first error define result
                                            {
                                                // A false skip answer, or no requestSkip, leaves the
                                                // error in item.resInfo, so it becomes the run's
                                                // result and the remaining downloads are cancelled.
                                                task_res.resInfo = item.resInfo;
                                                if(!task_res.resInfo.IsOk)
                                                {
                                                    // others cancel
                                                    foreach(var i in list) i.progress.CancelRequest();
                                                }
                                            }
                                        }

                                        // end
                                        int ended_count = 0;
                                        foreach(var i in list)
                                        {
                                            if(i.ended) ended_count++;
                                        }
                                        // The loop stops only when every file has ended, including
                                        // those cancelled after a failure.
                                        if(ended_count == list.Count) thread_working = false;
                                    }
                                    break;
                            }
                        
                            if(!thread_working) break;
                        }
                    }
                }

                // Final report; it also sets the project in the result and turns a failure after a
                // cancel request into ExtRequestCancel.
                doAnswer(task_res.resInfo);
                return task_res;
            }
        }

        // Garbage Collection
        private class GCItem
        {
            /// <summary>
            /// Parts parsed from a downloaded file's name, company_project_file_version, plus the
            /// FileInfo used to delete it.
            /// </summary>
            public System.IO.FileInfo file;
            public long company_id;
            public long project_id;
            public long file_id;
            public long version_id;
        }

        /// <summary>
        /// Prunes the cache and returns downloaded files that were kept. Folder rows go first: for
        /// this project a row stays only if its parent chain in the cached bodies reaches the top
        /// folder. Rows of other company and project pairs are dropped by age when that setting is
        /// on. Then files in the download folder are mapped by name, files still needed leave the
        /// map, and the rest are deleted when outdated, too large or idle too long. Exceptions are
        /// logged and the list built so far is returned.
        /// </summary>
        public static List<ralveto.Project.GCLastOpenFile> GC( ralveto.Project project, vim.MarkerAPI marker_api, LoadFullCahceAndGCSettings settings, List<ralveto.Project.IContent> all_content)
        {
            List<ralveto.Project.GCLastOpenFile> res = new List<ralveto.Project.GCLastOpenFile>();

            try
            {
                var cdesCache = project.cdesCache;

                long? company_id = null, project_id = null;
                checkCompanyAndProject(project, ref company_id, ref project_id);
                long c_id = company_id ?? 0,
                    p_id = project_id ?? 0;

                // чистка кеша
                cdesCache.try_transaction_commit((dbc) =>
                {
                    // root folder
                    Procore.Folder root_folder = null;
                    // The 0 row gives the top folder's real id. With no cached top folder nothing
                    // is pruned and Cancel is returned.
                    var row = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id && 
                                                                                        row.project_id == p_id && 
                                                                                        row.folder_id == 0).FirstOrDefault();
                    if (null != row && !string.IsNullOrEmpty(row.body))
                    {
                        root_folder = JsonConvert.DeserializeObject<Folder>(row.body);
                    }
                    if(null == root_folder) return new ResultInfo(Result.Cancel);

                    // folders
                    var folders = dbc.Query<ralveto.Project.CDEsCache.procoreFolderInfo>("SELECT f.company_id AS company_id, f.project_id AS project_id, f.folder_id AS folder_id FROM procoreFolderInfo f");

                    // Only the key columns are selected, across every company and project in the
                    // cache.
                    if (null == folders ||
                        folders.Count == 0)
                    {
                        return new ResultInfo(Result.Cancel);
                    }

                    // Seeded with 0 and the top folder's real id, both accepted as ends of a valid
                    // chain.
                    var valid_folder_ids = new HashSet<long>();
                    valid_folder_ids.Add(0);
                    valid_folder_ids.Add(root_folder.id ?? 0);

                    bool removed = false;
                    Func<long, long, long, bool> checkFolder = null;
                    // Returns whether a folder row counts as valid. For another company or project
                    // the answer is always true, but the row is deleted once its updated_at is
                    // older than RemoveBySyncOpenDateDays, when that setting is on. For this
                    // project a folder is valid when its parent is, checked recursively: 5 with
                    // parent 3 with parent the top folder marks 3 and then 5 valid. A row with a
                    // body whose chain fails is deleted; a row with no body stays but counts as
                    // invalid, so its children are deleted.
                    checkFolder = (company_id_, project_id_, folder_id_) =>
                    {
                        if (company_id_ != c_id || project_id_ != p_id)
                        {
                            // set last mod date
                            if (settings.cde.EnableRemoveBySyncOpenDate)
                            {
                                var buf = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == company_id_ &&
                                                                                                            row.project_id == project_id_ &&
                                                                                                            row.folder_id == folder_id_).FirstOrDefault();
                                if (null != buf)
                                {
                                    var last_open = buf.updated_at;
                                    var last_open_time_span = (DateTime.UtcNow - last_open);
                                    if (last_open_time_span.TotalDays > settings.cde.RemoveBySyncOpenDateDays)
                                    {
                                        removed = true;
                                        dbc.Delete(buf);
                                    }
                                }
                            }

                            return true;
                        }
                        else
                        {
                            // Remembers valid folders so shared ancestors are checked once.
                            if (valid_folder_ids.Contains(folder_id_)) return true;

                            var row = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == company_id_ &&
                                                                                                        row.project_id == project_id_ &&
                                                                                                        row.folder_id == folder_id_).FirstOrDefault();
                            if (null != row && !string.IsNullOrEmpty(row.body))
                            {
                                var folder = JsonConvert.DeserializeObject<Folder>(row.body);

                                // A body without parent_id ends the chain without reaching a valid
                                // id, so the row is deleted.
                                if (null != folder.parent_id)
                                {
                                    if (checkFolder(company_id_, project_id_, folder.parent_id.Value))
                                    {
                                        valid_folder_ids.Add(folder_id_);
                                        return true;
                                    }
                                }

                                removed = true;
                                dbc.Delete(row);
                                return false;
                            }

                            return false;
                        }
                    };

                    foreach (var itemJ in folders)
                    {
                        checkFolder(itemJ.company_id, itemJ.project_id, itemJ.folder_id);
                    }

                    // Cancel when nothing was deleted; Ok only when at least one row was removed.
                    if(!removed) return new ResultInfo(Result.Cancel);
                    return ResultInfo.Ok;
                });

                string dir_path = Path.Combine(cdesCache.Folder, ExternalServiceName);
                if (!Directory.Exists(dir_path)) return res; // новый пользователь еще не качал ничего

                DirectoryInfo di = new DirectoryInfo(dir_path);
                System.IO.FileInfo[] files = di.GetFiles();
                if (null == files) return res;

                // get cached file list
                Dictionary<string, GCItem> fileMap = new Dictionary<string, GCItem>();

                foreach (var file in files)
                {
                    string name = file.Name;

                    if (".".Equals(name) || "..".Equals(name)) continue;

                    bool addToMap = false;
                    // Names that are not four '_'-separated numbers cannot be matched to a cache
                    // row and are deleted.
                    string[] parts = name.Split('_');
                    {
                        long c_id_ = 0,
                             p_id_ = 0,
                             file_id_ = 0,
                             version_id = 0;

                        if(null != parts &&
                           4 == parts.Length &&
                           long.TryParse(parts[0], out c_id_) &&
                           long.TryParse(parts[1], out p_id_) &&
                           long.TryParse(parts[2], out file_id_) &&
                           long.TryParse(parts[3], out version_id))
                        {
                            // Keyed by the full name; 12_34_56_78 gives company 12, project 34,
                            // file 56, version 78.
                            fileMap.Add(name, new GCItem(){ file = file, company_id = c_id_, project_id = p_id_, file_id = file_id_, version_id = version_id });
                            addToMap = true;
                        }
                    }

                    if(!addToMap)
                    {
                        try { file.Delete(); }
                        catch (System.Exception ex) { Log.Write(ex.ToString()); }
                    }
                }

                // remove used in content
                if (null != all_content)
                {
                    // Files referenced by project content leave the map when they hold the file's
                    // latest cached version. The key is rebuilt from the link's id strings plus
                    // that version id.
                    cdesCache.try_transaction_rollback((dbc) =>
                    {
                        foreach (var content in all_content)
                        {
                            int len = content.Pathes();

                            for (int i = 0; i < len; ++i)
                            {
                                if(content.IsEmpty(i)) continue;
                                var link = content.GetCDELinkByIndex(i);
                                if (null == link || link.Provider != Procore.ExternalServiceName ||
                                    null == link.CompanyId || null == link.ProjectId || null == link.FileId ||
                                    !long.TryParse(link.CompanyId, out var c_id) ||
                                    !long.TryParse(link.ProjectId, out var p_id) ||
                                    !long.TryParse(link.FileId, out var file_id)) continue;

                                var row = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where(row => row.company_id == c_id &&
                                                                                               row.project_id == p_id &&
                                                                                               row.file_id == file_id).FirstOrDefault();
                                if (null != row && !string.IsNullOrEmpty(row.body))
                                {
                                    var buf = JsonConvert.DeserializeObject<File>(row.body);
                                    // Only the latest version counts: a link to file 56 whose
                                    // cached latest version is 79 protects 12_34_56_79, not
                                    // 12_34_56_78.
                                    string fileMapId = string.Format("{0}_{1}_{2}_{3}", link.CompanyId, link.ProjectId, link.FileId, buf.LastVersion.id.ToString());

                                    if (fileMap.ContainsKey(fileMapId))
                                        fileMap.Remove(fileMapId);
                                }
                            }
                        }

                        return ResultInfo.Ok;
                    });
                }

                // remove used in markers
                if ((null != marker_api && marker_api.IsOpen()))
                {
                    // Marker links are handled the same way, covering every loaded marker while
                    // the marker API is open.
                    marker_api.GetAllLoaded(out List<vim.Marker> markers);

                    cdesCache.try_transaction_rollback((dbc) =>
                    {
                        foreach (var marker in markers)
                        {
                            var cdeLinks = marker.cde_links;
                            if (null != cdeLinks && null != cdeLinks.items)
                            {
                                foreach (var link in cdeLinks.items)
                                {
                                    if (null == link || link.Provider != Procore.ExternalServiceName ||
                                        null == link.CompanyId || null == link.ProjectId || null == link.FileId ||
                                        !long.TryParse(link.CompanyId, out var c_id) ||
                                        !long.TryParse(link.ProjectId, out var p_id) ||
                                        !long.TryParse(link.FileId, out var file_id)) continue;

                                    var row = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where(row => row.company_id == c_id &&
                                                                                                   row.project_id == p_id &&
                                                                                                   row.file_id == file_id).FirstOrDefault();
                                    if (null != row && !string.IsNullOrEmpty(row.body))
                                    {
                                        var buf = JsonConvert.DeserializeObject<File>(row.body);
                                        string fileMapId = string.Format("{0}_{1}_{2}_{3}", link.CompanyId, link.ProjectId, link.FileId, buf.LastVersion.id.ToString());

                                        if (fileMap.ContainsKey(fileMapId))
                                        {
                                            // With UnloadClosedIssuesContent on, a closed marker's
                                            // file is deleted here. Either way it leaves the map,
                                            // so the final pass does not touch it again.
                                            if (settings.UnloadClosedIssuesContent && marker.Status == vim.Marker.StatusEnum.Closed)
                                            {
                                                // remove content for closed markers
                                                var gcItem = fileMap[fileMapId];

                                                try
                                                {
                                                    gcItem.file.Delete();
                                                }
                                                catch (System.Exception ex)
                                                {
                                                    Log.Write(ex.ToString());
                                                }
                                            }

                                            fileMap.Remove(fileMapId);
                                        }
                                    }
                                }
                            }
                        }

                        return ResultInfo.Ok;
                    });
                }

                // remove file with mao links
                cdesCache.try_transaction_rollback((dbc) =>
                {
                    // files
                    var mao_folder_ids = dbc.Query<ralveto.Project.CDEsCache.procoreFolderInfo>("SELECT folder_info.folder_id AS folder_id " +
                                                                                             "FROM procoreFolderInfo folder_info " +
                                                                                             "WHERE folder_info.mao == ? AND folder_info.company_id == ? AND folder_info.project_id == ?", 
                                                                                             true, c_id, p_id);
                    // Files listed in flagged folders and all their subfolders, at their latest
                    // version, leave the map. checked_folder_ids prevents repeats when a folder is
                    // reached through more than one flagged ancestor.
                    if (null != mao_folder_ids && mao_folder_ids.Count > 0)
                    {
                        var checked_folder_ids = new HashSet<long>();

                        Action<long> checkFolder = null;
                        checkFolder = (folder_id) =>
                        {
                            if (checked_folder_ids.Contains(folder_id)) return;
                            checked_folder_ids.Add(folder_id);

                            var row = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id && 
                                                                                            row.project_id == p_id && 
                                                                                            row.folder_id == folder_id).FirstOrDefault();
                            if(null != row && !string.IsNullOrEmpty(row.body))
                            {
                                var folder = JsonConvert.DeserializeObject<Folder>(row.body);

                                if (null != folder.files)
                                {
                                    foreach (var file in folder.files)
                                    {
                                        // Missing ids are written as 0 in the key, so such entries
                                        // match no well-formed file name.
                                        string fileMapId = string.Format("{0}_{1}_{2}_{3}", c_id, p_id, file.id ?? 0, file.LastVersion.id ?? 0);

                                        if (fileMap.ContainsKey(fileMapId))
                                            fileMap.Remove(fileMapId);
                                    }
                                }

                                if(null != folder.folders)
                                {
                                    foreach(var subfolder in folder.folders)
                                        checkFolder(subfolder.id ?? 0);
                                } 
                            }
                        };

                        foreach (var row in mao_folder_ids)
                        {
                            checkFolder(row.folder_id);
                        }
                    }

                    return ResultInfo.Ok;
                });

                cdesCache.try_transaction_rollback((dbc) =>
                {
                    // files
                    var mao_file_ids = dbc.Query<ralveto.Project.CDEsCache.procoreFileInfo>("SELECT file_info.file_id AS file_id " +
                                                                                        "FROM procoreFileInfo file_info " +
                                                                                        "WHERE file_info.mao == ? AND file_info.company_id == ? AND file_info.project_id == ?", 
                                                                                        true, c_id, p_id);
                    // Flagged files leave the map when they appear, at their latest version, in
                    // the cached listing of a folder whose row is not flagged. Files inside
                    // flagged folders were handled above.
                    if (null != mao_file_ids && mao_file_ids.Count > 0)
                    {
                        var mao_files = new HashSet<long>();
                        foreach (var file in mao_file_ids)
                        {
                            mao_files.Add(file.file_id);
                        }

                        // get mao folders
                        var mao_folder_ids = dbc.Query<ralveto.Project.CDEsCache.procoreFolderInfo>("SELECT folder_info.folder_id AS folder_id " +
                                                                                              "FROM procoreFolderInfo folder_info " +
                                                                                              "WHERE folder_info.mao == ? AND folder_info.company_id == ? AND folder_info.project_id == ?", 
                                                                                              false, c_id, p_id);
                        if (null != mao_folder_ids && mao_folder_ids.Count > 0)
                        {
                            Action<long> checkFolder = (folder_id) =>
                            {
                                var row = dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Where(row => row.company_id == c_id && 
                                                                                                row.project_id == p_id && 
                                                                                                row.folder_id == folder_id).FirstOrDefault();
                                if(null != row && !string.IsNullOrEmpty(row.body))
                                {
                                    var folder = JsonConvert.DeserializeObject<Folder>(row.body);

                                    if(null != folder.files)
                                    {
                                        foreach (var file in folder.files)
                                        {
                                            if(mao_files.Contains(file.id ?? 0))
                                            {         
                                                string fileMapId = string.Format("{0}_{1}_{2}_{3}", c_id, p_id, file.id ?? 0, file.LastVersion.id ?? 0);

                                                if (fileMap.ContainsKey(fileMapId))
                                                    fileMap.Remove(fileMapId);
                                            }
                                        }
                                    }
                                }
                            };

                            foreach (var row in mao_folder_ids)
                            {
                                checkFolder(row.folder_id);
                            }
                        }
                    }

                    return ResultInfo.Ok;
                });

                cdesCache.try_transaction_rollback((dbc) =>
                {
                    // What is left in the map is referenced by nothing above, so each file is
                    // checked against its cache row.
                    foreach (var file in fileMap)
                    {
                        var gc_item = file.Value;
                        bool file_is_old = false;

                        // check cache
                        var row = dbc.Table<ralveto.Project.CDEsCache.procoreFileInfo>().Where(row => row.company_id == gc_item.company_id && 
                                                                                        row.project_id == gc_item.project_id && 
                                                                                        row.file_id == gc_item.file_id).FirstOrDefault();
                        if (null != row && null != row.body)
                        {
                            var buf = JsonConvert.DeserializeObject<File>(row.body);
                            // A file holding a version other than the cached latest is outdated;
                            // for example, 12_34_56_78 goes once the info lists version 79.
                            if (buf.LastVersion.id != gc_item.version_id)
                            {
                                file_is_old = true;
                            }
                            else if (settings.cde.EnableMaxFileSize && gc_item.file.Length > settings.cde.MaxFileSizeMB * 1024 * 1024)
                            {
                                // Limit in bytes; MaxFileSizeMB of 50 allows files up to
                                // 52,428,800 bytes.
                                file_is_old = true;
                            }
                            else if (settings.cde.EnableRemoveBySyncOpenDate)
                            {
                                DateTime last_open;
                                // Mode 1 counts only opens. Any other mode uses the later of open
                                // and sync time, so a file that keeps syncing stays.
                                if (settings.cde.RemoveBySyncOpenDate == 1)
                                {
                                    last_open = row.opened_at;
                                }
                                else
                                {
                                    last_open = row.opened_at > row.synced_at ? row.opened_at : row.synced_at;
                                }
                                var last_open_time_span = (DateTime.UtcNow - last_open);
                                if (last_open_time_span.TotalDays > settings.cde.RemoveBySyncOpenDateDays)
                                    file_is_old = true;
                            }
                        }
                        else
                        {
                            // Without a cached info body the file cannot be checked and is
                            // deleted.
                            file_is_old = true;
                        }

                        if(file_is_old)
                        {
                            try
                            {
                                gc_item.file.Delete();
                            }
                            catch (System.Exception ex)
                            {
                                Log.Write(ex.ToString());
                            }
                            continue;
                        }

                        // Add to sort by size and dates
                        if(settings.cde.EnableMaxTempSize)
                        {
                            // Kept files are returned with their last open time, and only when
                            // EnableMaxTempSize is on.
                            res.Add(new ralveto.Project.GCLastOpenFile()
                            {
                                last_open = row.opened_at,
                                file = gc_item.file
                            });
                        }
                    }

                    return ResultInfo.Ok;
                });
            }
            catch(System.Exception ex)
            {
                Log.Write(ex.ToString());
            }

            // Partial after an exception, since the catch covers the whole method.
            return res;
        }
    

        /// <summary>
        /// Cached folder that lists a file, with the company and project taken from the project's
        /// link.
        /// </summary>
        public static Folder GetCachedFolderByFileId(ralveto.Project project, long? file_id)
        {
            return GetCachedFolderByFileId(project, null, null, file_id);
        }

        /// <summary>
        /// Scans every cached folder row of the company and project, deserializing each body, and
        /// returns the first folder whose files list holds file_id. It returns null when no id is
        /// given or no cached folder lists the file. The scan reads only the cache, so it costs one
        /// deserialization per cached folder.
        /// </summary>
        public static Folder GetCachedFolderByFileId(ralveto.Project project, long? company_id, long? project_id, long? file_id)
        {
            if(!file_id.HasValue) return null;

            checkCompanyAndProject(project, ref company_id, ref project_id);
            long c_id = company_id ?? 0, 
                 p_id = project_id ?? 0;
            
            Folder folder = null;

            project.cdesCache.try_transaction_rollback((dbc) =>
            {
                // Deferred reads rows lazily, and returning from the lambda ends the scan at the
                // first match.
                foreach (var row in dbc.Table<ralveto.Project.CDEsCache.procoreFolderInfo>().Deferred())
                {
                    if (row.company_id == c_id && row.project_id == p_id && row.body != null)
                    {
                        var folder_ = JsonConvert.DeserializeObject<Folder>(row.body);
                        foreach (var file_ in folder_.files)
                        {
                            if (file_.id == file_id)
                            {
                                folder = folder_;
                                return ResultInfo.Ok;
                            }
                        }
                    }
                }

                return ResultInfo.Ok;
            });

            return folder;
        }

        /// <summary>
        /// Информация по юзеру, прям из JSON, имя поля НЕ трогать
        /// </summary>
        public class Usr
        {
            public long? id;
            /// <summary>
            /// Логин собстсно
            /// </summary>
            public string login;
            /// <summary>
            /// ФИО 
            /// </summary>
            public string name;
        } //class Usr

        /// <summary>
        /// Этот файл ссылается на облако а не на Procore
        /// </summary>
        public class ProstoreFile
        {
            public long? id;
            public string name;

            public string url;
            /// <summary>
            /// Имя файла, НЕ путь. Прямо тупо имя.
            /// </summary>
            public string filename;
        } //class ProstoreFile

        /// <summary>
        /// One version of a file as sent by the API. url is what RequestFileDownload fetches, and
        /// id together with file_id names the file on disk.
        /// </summary>
        public class FileVersion
        {

            public long? file_id { get; set; }
            public long? id { get; set; }
            /// <summary>
            ///  Произвольные заметки которые могут сопровождать файл .
            /// </summary>
            public string notes { get; set; }

            /// <summary>
            /// S3 URL of the file we are attaching 
            /// </summary>
            public string url { get; set; }

            /// <summary>
            /// Длина в байтах, тип может меняться
            /// </summary>
            public long? size { get; set; }

            /// <summary>
            /// Номер версии (автоинкремент).
            /// </summary>
            public long? number { get; set; }
            /// <summary>
            /// Когда Создалась, UTC/GMT формат в виде строки
            /// </summary>
            public string created_at;

            /// <summary>
            /// Parsed created_at, or DateTime.MinValue when missing or not parsable. With
            /// DateTimeStyles.None, a UTC string ending in Z comes back converted to local time.
            /// </summary>
            public DateTime CreatedAt
            {
                get
                {
                    DateTime dt = DateTime.MinValue;
                    DateTime.TryParse(created_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt);
                    return dt;
                }
            }

            /// <summary>
            /// Кто Создел, номер и логин.
            /// </summary>
            public Usr created_by;

            public ProstoreFile prostore_file;
        } //class FileVersion

        /// <summary>
        /// Информация, прям из JSON, имя поля НЕ трогать
        /// </summary>
        public class File
        {

            public long? id { get; set;  }
            public string name { get; set; }
            public long? parent_id { get; set; }
            public long? size { get; set; }
            public string description { get; set;  }
            public string name_with_path { get; set; }

            public bool? is_tracked { get; set;  }

            public long? legacy_id { get; set;  }

            public bool? is_deleted { get; set;  }

            public string updated_at;   //  шаблон 2016-07-19T18:46:57Z
            /// <summary>
            /// null rather than MinValue when updated_at is missing or not parsable.
            /// </summary>
            public DateTime? UpdatedAt
            {
                get
                {
                    DateTime dt = DateTime.MinValue;
                    if(DateTime.TryParse(updated_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                        return dt;
                    return null;
                }
            }

            public string created_at;   //  шаблон 2016-07-19T18:46:57Z
            public DateTime? CreatedAt
            {
                get
                {
                    DateTime dt = DateTime.MinValue;
                    if(DateTime.TryParse(created_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                        return dt;
                    return null;
                }
            }

            public string checked_out_until;
            /// <summary>
            /// null when the file is not checked out or the value cannot be parsed.
            /// </summary>
            public DateTime? CheckedOutUntil
            {
                get
                {
                    DateTime dt = DateTime.MinValue;
                    if(DateTime.TryParse(checked_out_until, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                        return dt;
                    return null;
                }
            }

            public Usr checked_out_by;

            /// <summary>
            /// Versions as listed by the API. LastVersion and FindVersion search this list, and it
            /// is kept inside the serialized body in the cache.
            /// </summary>
            public List<FileVersion> file_versions;

            /// <summary>
            /// Version with the highest number; a null number counts as 0, and on ties the earliest
            /// in the list wins. Numbers 1, 3, 2 return the version numbered 3. A null or empty
            /// list gives null.
            /// </summary>
            public FileVersion LastVersion 
            {
                get
                {
                    FileVersion ret = null;

                    if (null != file_versions)
                    {
                        foreach (var i in file_versions)
                        {
                            if (ret != null && 
                                (i.number ?? 0) <= (ret.number ?? 0)) continue;

                            ret = i;
                        }
                    }

                    return ret;
                }
            }

            /// <summary>
            /// Matches by version id, not by number; null when no version has that id.
            /// </summary>
            public FileVersion FindVersion(long versionId)
            {
                if (null == file_versions) return null;

                return file_versions.Find(ver => ver.id == versionId);
            }
        } //class File

        /// <summary>
        /// Информация, прям из JSON, имя поля НЕ трогать.
        /// Папка - контейнер файлов
        /// </summary>
        public class Folder
        {
            public long? id { get; set; }
            public string name { get; set; }
            public long? parent_id { get; set; }
            public bool? is_tracked { get; set; }
            public string name_with_path { get; set; }
            public bool? read_only { get; set; }

            /// <summary>
            /// Время последних манипуляций.
            /// 2016-07-19T18:41:02.432Z
            /// </summary>
            public string updated_at;
            public DateTime? UpdatedAt
            {
                get
                {
                    DateTime dt = DateTime.MinValue;
                    if(DateTime.TryParse(updated_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                        return dt;
                    return null;
                }
            }

            /// <summary>
            /// The download task clears the mao flag of a folder marked deleted, and of flagged
            /// folders below it.
            /// </summary>
            public bool? is_deleted { get; set; }
            public bool? is_recycle_bin {  get; set; }
            public bool? has_children {  get; set; }

            // Возможные файлы по признаку указателя на Procore 
            public List<Folder> folders;
            /// <summary>
            /// Listing used by the download task to collect files and by GC to keep their latest
            /// versions. It is stored within the folder's cached body.
            /// </summary>
            public List<File> files;
        } //class Folder
    }// class Procore

} //namespace amazon.lib

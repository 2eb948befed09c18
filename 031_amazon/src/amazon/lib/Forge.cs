/*
 * Wraps the Forge REST API: it tracks login state, obtains and caches a bearer token, and sends
 * authenticated HTTP calls through requestApi, which retries some failures. The public Request*
 * methods check the project and ids, call requestApi (or Web.RequestTry for server-side calls),
 * parse the JSON into Answer types and deliver results through callbacks, mostly queued on
 * vim.MainThreadActions. Folder requests also store successful answers in the project's SQLite
 * cache and read it back for connection, link, rights and login errors, or read it alone when
 * from_cache is set. The static Token is shared by all requests and is cleared on each change of
 * login state and after attaching or detaching a project.
 */
using System;
using System.Threading;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using LitJson;
using SQLite;
namespace amazon.lib {
public partial class Forge
	{
		/// <summary>
		/// Service name passed to AccountManager when the stored connection is deleted in
		/// RequestLoggedOut.
		/// </summary>
		public const string ExternalServiceName = "forge";

		//=========

		// the setting BELDELIN_FORGE_URL (environment), else Autodesk's own address
		public static string URL { get { return Environment.GetEnvironmentVariable("BELDELIN_FORGE_URL") ?? "https://developer.api.autodesk.com/"; } }

		//=========
		public static bool IsLoggedIn { get; private set; }

		/// <summary>
		/// Raised from setLogged only when the state actually flips; exceptions from handlers are
		/// logged and not passed on.
		/// </summary>
		public static event Action OnLoggedIn;
		public static event Action OnLoggedOut;

		public static string UserName { get; set; }
		public static string UserLogin { get; set; }

		/// <summary>
		/// Does nothing when the flag is unchanged, so a repeated call neither updates the names
		/// nor raises an event. The event fires before Token is cleared, so a request started
		/// synchronously from a handler still reads the token cached under the previous state.
		/// </summary>
		internal static void setLogged(bool In, string name, string login) {
			if (IsLoggedIn==In) {
				return;
			}
			IsLoggedIn = In;
			UserName = name;
			UserLogin = login;

			try {
				if (IsLoggedIn) {
					if (OnLoggedIn!=null) {
						OnLoggedIn();
					}
				} else {
					if (OnLoggedOut!=null) {
						OnLoggedOut();
					}
				}
			} catch (Exception ex) {
				Log.Write(ex.ToString());
			}

			// Cleared after every state change, so the next API call fetches a token for the new
			// session.
			Token = null;
		}

		/// <summary>
		/// Asks the server to set the user's default region, then gives the caller, on the main
		/// thread, the forgeLoggedIn method address on EvvirelDomain, or null when that call
		/// failed. Nothing is queued when answer is null.
		/// </summary>
		public static void RequestLoggedInUrl(Action<ResultInfo, string> answer) {
			Web.RequestTry(Web.Methods.userRegionSetDefault, (resInfo, data, CompletedSynchronously) => { 
				if (answer != null) {
					vim.MainThreadActions.Add(() => {
						answer(resInfo, resInfo.IsOk ? Web.EvvirelDomain + Web.MakeMethodString(Web.Methods.forgeLoggedIn) : null);
					});
				}
			});
		}

		/// <summary>
		/// Deletes the stored forge connection through AccountManager from the main thread; this
		/// method does not call setLogged itself.
		/// </summary>
		public static void RequestLoggedOut(Action<ResultInfo> answer) {
			vim.MainThreadActions.Add(() => {
				AccountManager.RequestExternalServiceConnectionDelete(ExternalServiceName, answer);
			});
		}

		//========================
		static ResultInfo checkLogin() {
			// Only the IsLoggedIn flag is checked; no request is made.
			return IsLoggedIn ? ResultInfo.Ok : new ResultInfo(Result.InvalidLogin_Forge, "LoggedOut Forge");
		}

		//========================		
		static string Token = null;
		/// <summary>
		/// Returns the cached token at once unless prev_token is set; a non-empty prev_token is the
		/// token that just failed, so a new one is fetched. If the server returns that same token
		/// it counts as invalid and the cache is cleared, which ends the retry loops in requestApi.
		/// On a first request prev_token is null, so a response without a token value also compares
		/// equal and answers InvalidToken.
		/// </summary>
		static void requestToken(string prev_token, Action<ResultInfo, string> answer) {

			string token = Token;
			if (!string.IsNullOrEmpty(prev_token)) {
				token = null;
			}

			if (token != null) {
				answer(ResultInfo.Ok, token);
				return;
			}

			Web.RequestTry(Web.Methods.forgeTokenInformation, (resInfo, response, CompletedSynchronously) => {
				if (resInfo.IsOk) {
					response.TryGetValue("token", out token);
					if (string.Equals(token, prev_token)) {
						Token = null;
						answer(new ResultInfo(Result.InvalidToken, "token invalid"), null);
					} else {
						Token = token;
						answer(resInfo, token);
					}					
				} else {
					Token = null;
					// token is still null here, because a request is only made when no cached
					// token was used.
					answer(resInfo, token);
				}
			});
		}

		//========================
		const int RetryLimit = 5;
		/// <summary>
		/// Backoff for retry n: 2^(n-1) × 2 × a random factor in [0.5, 1.5), rounded up. For retry
		/// 3 that is 8 times the factor, so 4 to 12; the caller passes it to Thread.Sleep, which
		/// reads it as milliseconds.
		/// </summary>
		static float GetRetryTimeout (int numRetries) {
			float SecondSeed = 2f;
			double lowRandomness = 0.5; 
			double highRandomness = 1.5;
			var pseudoRandom = new System.Random();
			var randomFactor = pseudoRandom.NextDouble()*(highRandomness-lowRandomness)+lowRandomness;
			
			var expRetrysTimeoutSecs = Math.Pow(2, numRetries-1);
			var timeoutInMillis = Math.Ceiling(expRetrysTimeoutSecs * SecondSeed * randomFactor);
			return (float)timeoutInMillis;
		}

		/// <summary>
		/// Runs one authenticated HTTP call synchronously on the calling thread and answers through
		/// answer, possibly several frames deep in the retry recursion. Checks run in order:
		/// project (null passes), last known connectivity, login; each failure answers at once
		/// without a request. makeArgs fills in the URL and any method, accept type and body on
		/// args built from the project and current token.
		/// </summary>
		static void requestApi(ralveto.Project project, Func<Web.SendRequestAsyncArgs, Web.SendRequestAsyncArgs> makeArgs, Action<ResultInfo, string> answer) {

			ResultInfo checkInfo = checkProject(project);
			if (!checkInfo.IsOk) {
				answer(checkInfo, null);
				return;
			}

			if (!Web.LastConnected) {
				answer(new ResultInfo(Result.NoConnectionError_Forge), null);
				return;
			}

			checkInfo = checkLogin();
			if (!checkInfo.IsOk) {
				answer(checkInfo, null);
				return;
			}

			// Shared by every retry of this one call, so UnknownError and 401 retries draw on the
			// same budget of RetryLimit.
			int retryCounter = 0;
			Action<string>request = null;

			// Each retry passes the token that just failed as prev_token, which makes requestToken
			// fetch a new one instead of reusing the cache; the first attempt passes null and may
			// use the cached token.
			request = (prev_token) => {
				requestToken(prev_token, (resInfo, token) => {
					if (!resInfo.IsOk) {
						answer(resInfo, null);
						return;
					}

					// Built anew on each attempt so makeArgs sees the current token.
					var targs = makeArgs(new Forge.RequestArgs(project, token));

					try {
						var webRequest = (HttpWebRequest)WebRequest.Create(targs.requestString);
						webRequest.Headers.Add("Authorization", "Bearer " + token);

						webRequest.Method = targs.method;
						webRequest.Accept = targs.accept;
						// 5000 ms per attempt; a timeout raises a WebException with status
						// Timeout, which is not retried below and is answered as UnknowError_Web.
						webRequest.Timeout = 5000;
						// ContentLength must match the bytes written to the request stream next;
						// without a body it is set to 0.
						if (targs.requestData != null) {
							webRequest.ContentType = "application/json";
							((HttpWebRequest)webRequest).ContentLength = targs.requestData.Length;
						} else {
							webRequest.ContentLength = 0;
						}

						if (targs.requestData != null) {
							var requestStream = webRequest.GetRequestStream();
							requestStream.Write(targs.requestData, 0, targs.requestData.Length);
							requestStream.Close();
						}

						using (var responseWeb = webRequest.GetResponse())
						using (var responseStream = responseWeb.GetResponseStream())
						using (var responseStreamReader = new StreamReader(responseStream)) {
						var responseText = responseStreamReader.ReadToEnd();

						var response = (HttpWebResponse)responseWeb;

						// GetResponse throws for error statuses, so only non-error codes reach
						// here; any of them other than 200, such as 201 or 204, is answered as
						// UnknowError_Web with the body text.
						if (response.StatusCode == HttpStatusCode.OK) {
							answer(ResultInfo.Ok, responseText);
						} else {
							answer(new ResultInfo(Result.UnknowError_Web, response.StatusDescription + ", " + responseText), null);
						}
						}
					} catch (Exception ex) {
						if (ex is WebException) {
							var webex = (WebException)ex;
							// UnknownError and 401 count toward RetryLimit. After the 5th retry the
							// error falls through to the log and the UnknowError_Web answer below.
							if (webex.Status == WebExceptionStatus.UnknownError) {
								retryCounter++;
								if (retryCounter <= RetryLimit) {
									// Blocks the thread running this callback for the backoff;
									// retry n waits GetRetryTimeout(n).
									Thread.Sleep((int)GetRetryTimeout(retryCounter));
									// Passing token forces requestToken to fetch a new one; if the
									// server returns the same token the retry ends with
									// InvalidToken and no second HTTP attempt.
									request(token);
									return;
								}							
							}

							if (webex.Status == WebExceptionStatus.ProtocolError) {
								var httpResponse = (HttpWebResponse)webex.Response;
								var httpStatus = httpResponse.StatusCode;
								// The error response is closed once its status is read, before any
								// retry opens a new one.
								httpResponse.Close();
								// A 401 retries with a freshly fetched token and counts toward
								// retryCounter. The loop ends once requestToken returns the same
								// token again and answers InvalidToken, or after RetryLimit retries.
								if (httpStatus == HttpStatusCode.Unauthorized) {
									retryCounter++;
									if (retryCounter <= RetryLimit) {
										request(token);
										return;
									}
								}
							}
						}
						// Other WebException statuses, such as Timeout or NameResolutionFailure,
						// and exceptions that are not WebExceptions arrive here without any retry.
						Log.Write("requestApi: {0}, {1}", ex.Message, targs.requestString);
						answer(new ResultInfo(Result.UnknowError_Web, "", ex), null);
					}
				});
			};

			request(null);
		}

		//+ request hubs

		//========================
		public static void RequestHubs(Action<ResultInfo, AnswerHubs> answer) {
			// Delivers on the main thread and drops the result when answer is null.
			Action<ResultInfo, AnswerHubs> doAnswer = (resInfo, answerHubs) => {
				if (answer != null) { 
					vim.MainThreadActions.Add(() => {
						answer(resInfo, answerHubs);
					});
				}
			};

			// Answers before any request is built; requestApi repeats the same check.
			ResultInfo checkInfo = checkLogin();
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}

			// A null project passes checkProject, so only connectivity and login are checked for
			// this call.
			requestApi(null, (args) => { 
				args.requestString = URL+"project/v1/hubs"; 
				return args; 
			}, (resInfo2, response2) => { 
				if (resInfo2.IsOk) {
					try {
						// Any exception while parsing the response becomes InvalidResponse with
						// the exception attached.
						doAnswer(resInfo2, new AnswerHubs(response2));
					} catch (Exception ex) {
						Log.Write("Forge.RequestHubs.Error: {0} parse response: {1}", ex.Message, response2);
						doAnswer(new ResultInfo(Result.InvalidResponse, "Forge.RequestHubs.Error parse response", ex), null);
					}
				} else {
					doAnswer(resInfo2, null);
				}
			});
		}

		//======================== 
		public static void RequestProjects(string hub_id, Action<ResultInfo, AnswerProjects> answer) { 
			// Always queues the callback on the main thread.
			Action<ResultInfo, AnswerProjects> doAnswer = (resInfo, projects) => {
				vim.MainThreadActions.Add(() => { answer(resInfo, projects); });
			};

			ResultInfo checkInfo = checkLogin();
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo,  null);
				return;
			}

			requestApi(null, (args) => { 
				args.requestString = URL+string.Format ("project/v1/hubs/{0}/projects", hub_id); 
				return args; 
			}, (resInfo2, response2) => { 
				if (resInfo2.IsOk) {
					try {
						doAnswer(resInfo2, new AnswerProjects(response2));
					} catch (Exception ex) {
						Log.Write("Forge.RequestProjects.Error: {0} parse response: {1}", ex.Message, response2);
						doAnswer(new ResultInfo(Result.InvalidResponse, "Forge.RequestProjects.Error parse response", ex), null);
					}
				} else {
					doAnswer(resInfo2, null);
				}
			});
		}

		/// <summary>
		/// Links the currently open cloud project (vim.UserInfo.Project, not a parameter) to a
		/// Forge project in the given hub. The checks and the server call start on the main thread,
		/// and the answer is also given there.
		/// </summary>
		public static void RequestAttachCurrentProjectToForge(Hub hub, Project project, Action<ResultInfo> answer) {
			Action<ResultInfo> doAnswer = (_resInfo) => {
				if (answer != null) {
					answer(_resInfo);
				}
			};

			vim.MainThreadActions.Add(() => {
				ResultInfo resInfo = checkLogin();
				if (!resInfo.IsOk) {
					doAnswer(resInfo);
					return;
				}

				ralveto.Project prj = vim.UserInfo.Project;
				// A missing project, a local project and a user without the AttachProjectToForge
				// right all answer BadUserRights_Forge.
				if (prj==null || prj.IsLocal || !prj.IsEnable(vim.Marker.OP.AttachProjectToForge, true)) {
					doAnswer(new ResultInfo(Result.BadUserRights_Forge));
					return;
				}

				// Parameters follow as name/value pairs: the project's bucket name under
				// PROJECT_ID_TAG, then the Forge project id, hub id, hub name and project name.
				Web.RequestTry(Web.Methods.projectAttachForge,
				               (resInfo2, response2, CompletedSynchronously) => {
							vim.MainThreadActions.Add(() => {
						if (resInfo2.IsOk) {
							vim.ProjectExternalLinks links = vim.ProjectExternalLinks.Clone (prj.Params.ExternalLinks);
							// A project without links gets a new set tied to the current user's
							// email.
							if (links==null) {
								links = new vim.ProjectExternalLinks() { email=vim.UserInfo.CurrentUserEMail };
							}
							// relatedIdString is what checkProjectId later reads as project_id,
							// and externalCompanyIdString what checkHubId reads as hub_id.
							vim.ProjectExternalLinks.Forge forge_link = new vim.ProjectExternalLinks.Forge() {
								relatedIdString = project.id,
								externalCompanyName = hub.name,
								externalCompanyIdString = hub.id,
								externalProjectName = project.name
							};
							links.forge = forge_link;
							prj.onExternalLinksChanged( links );
						}
						// Cleared on success and failure alike, so the next API call fetches a
						// fresh token after the link change.
						Token = null;
						doAnswer(resInfo2);
							});
					},
                    Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName,
				               "relatedId", project.id,
				               "externalCompanyId", hub.id,
				               "externalCompanyName", hub.name,                     
				               "externalProjectName", project.name );
			});
		}

		/// <summary>
		/// Removes the Forge link from the currently open cloud project, after the same login and
		/// rights checks as attaching but with the DetachProjectFromForge right.
		/// </summary>
		public static void RequestDetachCurrentProjectToForge(Action<ResultInfo> answer) {
			Action<ResultInfo> doAnswer = (_resInfo) => {
				if (answer != null) {
					answer(_resInfo);
				}
			};

			vim.MainThreadActions.Add(() => {
				ResultInfo resInfo = checkLogin();
				if (!resInfo.IsOk) {
					doAnswer(resInfo);
					return;
				}

				ralveto.Project prj = vim.UserInfo.Project;
				if (prj==null || prj.IsLocal || !prj.IsEnable(vim.Marker.OP.DetachProjectFromForge, true)) {
					doAnswer(new ResultInfo(Result.BadUserRights_Forge));
					return;
				}

				Web.RequestTry(Web.Methods.projectDetachForge,
				               (resInfo2, response2, CompletedSynchronously) => {
							vim.MainThreadActions.Add(() => {
						if (resInfo2.IsOk) {
							vim.ProjectExternalLinks links = vim.ProjectExternalLinks.Clone (prj.Params.ExternalLinks);
							// When links existed, only the forge entry is removed, so other
							// external links are kept. When there were none, null is passed on.
							if (links!=null) {
								links.forge = null;
							}
							prj.onExternalLinksChanged( links );
						}
						Token = null;
						doAnswer(resInfo2);
							});
					},
					               Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName );
			});
		}

		//========================
        static bool isProjectOk(ralveto.Project project) {
            // Only loaded cloud projects take part in cache reads and writes; null, disposed and
            // local ones skip the cache.
            return (project == null || project.IsDisposed || project.IsLocal) ? false : true;
        }

        /// <summary>
        /// These four results fall back to cached data. Other failures, such as UnknowError_Web,
        /// InvalidToken or InvalidResponse, give no data.
        /// </summary>
        static bool useCache(ResultInfo resInfo) {
            return (resInfo.res == Result.NoConnectionError_Forge ||
                    resInfo.res == Result.InvalidLinkError_Forge ||
                    resInfo.res == Result.BadUserRights_Forge ||
                    resInfo.res == Result.InvalidLogin_Forge) ? true : false;
        }

		/// <summary>
		/// A null project passes, so calls without a project are not blocked; only disposed or
		/// local projects fail.
		/// </summary>
		static ResultInfo checkProject(ralveto.Project project) {			
			if (project!=null) {
				if (project.IsDisposed) {
					return new ResultInfo(Result.BadInputData, "Project disposed");
				}
				if (project.IsLocal) {
					return new ResultInfo(Result.BadInputData, "Not cloud project");
				}
			}
			return ResultInfo.Ok;
		}

		/// <summary>
		/// An explicit hub_id wins; only an empty one is filled from the project's forge link and
		/// written back through ref. With no project and no id it passes and hub_id stays empty.
		/// </summary>
		static ResultInfo checkHubId(ralveto.Project project, ref string hub_id) {
            if (string.IsNullOrEmpty(hub_id) && project!=null) {
                var links = project.Params.ExternalLinks;
                if (links==null || 
					links.forge==null || 
					links.forge.externalCompanyIdString == null) {
					return new ResultInfo(Result.BadUserRights_Forge, "Not exist forge link");
                }
                hub_id = links.forge.externalCompanyIdString;
            }
			return ResultInfo.Ok;
        }

		/// <summary>
		/// Like checkHubId, but it also rejects disposed or local projects before reading their
		/// links; the id comes from the relatedIdString stored when the project was attached.
		/// </summary>
		static ResultInfo checkProjectId(ralveto.Project project, ref string project_id) {
			if (string.IsNullOrEmpty(project_id) && project != null) {
				var resInfo = checkProject(project);
				if (!resInfo.IsOk) {
					return resInfo;
				}	

				var links = project.Params.ExternalLinks;
				if (links==null || 
					links.forge==null || 
					links.forge.relatedIdString == null) {
						return new ResultInfo(Result.BadUserRights_Forge, "Not exist forge link");
				}
				project_id = links.forge.relatedIdString;
			}
			return ResultInfo.Ok;
		}

		//======================== 
		public static void RequestTopFolders(ralveto.Project project, Action<ralveto.Project, ResultInfo, AnswerTopFolders> answer, bool answerToMainThread = true, bool from_cache=false, bool printRequestOutputToConsole = false) {		
			// Passes null for both ids so they are taken from the project's forge link.
			RequestTopFolders(project, null, null, printRequestOutputToConsole ? printed("RequestTopFolders", answer) : answer, answerToMainThread, from_cache);
		}

		/// <summary>
		/// The answer, after it has been written to the log (for the requests a caller asks to print).
		/// </summary>
		static Action<ralveto.Project, ResultInfo, A> printed<A>(string request, Action<ralveto.Project, ResultInfo, A> answer) where A : Answer {
			// Logs the result and the answer as JSON, or nothing for a null answer, before calling
			// the caller's callback.
			return (project, resInfo, a) => {
				Log.Write("Forge.{0}: {1} {2}", request, resInfo, a?.ToJson());
				answer?.Invoke(project, resInfo, a);
			};
		}

		/// <summary>
		/// Order: project check, hub id, project id, then either a cache read (from_cache) or a
		/// network request. Every outcome, early failures included, goes through doAnswer, which
		/// writes or reads the cache and chooses the thread for the callback.
		/// </summary>
		public static void RequestTopFolders(ralveto.Project project, string hub_id, string project_id, Action<ralveto.Project, ResultInfo, AnswerTopFolders> answer, bool answerToMainThread = true, bool from_cache=false) { 
			// Captures hub_id and project_id, so the ids filled in by checkHubId and
			// checkProjectId below are the ones used as cache keys.
			Action<ResultInfo, AnswerTopFolders> doAnswer = (resInfo, topFolders) => {
				if (isProjectOk(project) && !from_cache) {
					if (resInfo.IsOk) {
						// Upsert keyed by hub_id and project_id: an existing row gets the new body
						// and time, otherwise a row is inserted.
						project.cdesCache.try_transaction_commit((dbc) => { // save to cache
							string body = topFolders.ToJson();
							var row = dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>().Where(row_ => row_.hub_id == hub_id && row_.project_id == project_id).FirstOrDefault();
							if (row!=null) {
								row.body = body;
								row.updated_at = DateTime.UtcNow;
								dbc.Update(row);
							} else {
								row = new ralveto.Project.CDEsCache.forgeTopFolders() {hub_id = hub_id, project_id = project_id, body = body, updated_at = DateTime.UtcNow};
								dbc.Insert(row);
							}
							return ResultInfo.Ok;
						});
					} else if (useCache(resInfo)) { // get from cache
						project.cdesCache.try_transaction_rollback((dbc) => {
							var row = dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>().Where(row_ => row_.hub_id == hub_id && row_.project_id == project_id).FirstOrDefault();
							if (row!=null && !string.IsNullOrEmpty(row.body)) {
								topFolders = new AnswerTopFolders(row.body);
							}
							return ResultInfo.Ok;
						});
					}
				}

				if (answer!=null) {
					if (answerToMainThread) {
						vim.MainThreadActions.Add(() => { answer(project, resInfo, topFolders); });
					} else {
						answer(project, resInfo, topFolders);
					}
				}
			};

			ResultInfo checkInfo = checkProject(project);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}

			checkInfo = checkHubId(project, ref hub_id);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}

			checkInfo = checkProjectId(project, ref project_id);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}

			// Skips the network. A missing or empty row gives a null answer with the transaction's
			// own result, and doAnswer writes nothing back because from_cache is set.
			if (from_cache) { // get from cache
				// checkProject lets a null project through, but a cache read needs one.
				if (project==null) {
					doAnswer(new ResultInfo(Result.BadInputData, "Not cloud project"), null);
					return;
				}

				Forge.AnswerTopFolders topFolders = null;						
				var resInfo2 = project.cdesCache.try_transaction_rollback((dbc) => {
					var row = dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>().Where(row_ => row_.hub_id == hub_id && row_.project_id == project_id).FirstOrDefault();
					if (row!=null && !string.IsNullOrEmpty(row.body)) {
						topFolders = new AnswerTopFolders(row.body);
					}
					return ResultInfo.Ok;
				});
				doAnswer(resInfo2, topFolders);
				return;
			}

			requestApi(project, (args) => 
			{ 
				args.requestString = URL+string.Format ("project/v1/hubs/{0}/projects/{1}/topFolders", hub_id, project_id); 
				return args;
			}, 
				(resInfo2, response2) => { 
					if (resInfo2.IsOk) {
						try {
							var result = new AnswerTopFolders(response2);
							doAnswer(resInfo2, result);
						} catch (Exception ex) {
							Log.Write("Forge.RequestTopFolders.Error: {0} parse response: {1}", ex.Message, response2);
							doAnswer(new ResultInfo(Result.InvalidResponse, "Forge.RequestTopFolders.Error parse response", ex), null);
						}
					} else {
						doAnswer(resInfo2, null);
					}
				});
		}

		//=======================
		public static void RequestFolderInfo(ralveto.Project project, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderInfo> answer, bool answerToMainThread = true, bool from_cache=false, bool printRequestOutputToConsole = false) {
			RequestFolderInfo(project, null, folder_id, printRequestOutputToConsole ? printed("RequestFolderInfo", answer) : answer, answerToMainThread, from_cache);
		}

		/// <summary>
		/// Same flow as RequestTopFolders without a hub id; the cache is keyed by project_id and
		/// folder_id.
		/// </summary>
		public static void RequestFolderInfo(ralveto.Project project, string project_id, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderInfo> answer, bool answerToMainThread = true, bool from_cache=false) {
			Action<ResultInfo, AnswerFolderInfo> doAnswer = (resInfo, folder) => {
				if (isProjectOk(project) && !from_cache) {
					if (resInfo.IsOk) {
						project.cdesCache.try_transaction_commit((dbc) => { // save to cache
							string body = folder.ToJson();
							var row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row_ => row_.project_id == project_id && row_.folder_id == folder_id).FirstOrDefault();
							if (row!=null) {
								row.body = body;
								row.updated_at = DateTime.UtcNow;
								dbc.Update(row);
							} else {
								row = new ralveto.Project.CDEsCache.forgeFolderInfo() {project_id = project_id, folder_id = folder_id, body = body, updated_at = DateTime.UtcNow};
								dbc.Insert(row);
							}
							return ResultInfo.Ok;
						});
					} else if (useCache(resInfo)) { // get from cache
						project.cdesCache.try_transaction_rollback((dbc) => {
							var row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row_ => row_.project_id == project_id && row_.folder_id == folder_id).FirstOrDefault();
							if (row!=null && !string.IsNullOrEmpty(row.body)) {
								folder = new AnswerFolderInfo(row.body);
							}
							return ResultInfo.Ok;
						});
					}
				}

				if (answer!=null) {
					if (answerToMainThread) {
						vim.MainThreadActions.Add(() => { answer(project, resInfo, folder); });
					} else {
						answer(project, resInfo, folder);
					}
				}
			};

			ResultInfo checkInfo = checkProject(project);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}

			checkInfo = checkProjectId(project, ref project_id);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}

			if (from_cache) { // get from cache
				if (project==null) {
					doAnswer(new ResultInfo(Result.BadInputData, "Not cloud project"), null);
					return;
				}

				Forge.AnswerFolderInfo folder = null;						
				var resInfo2 = project.cdesCache.try_transaction_rollback((dbc) => {
					var row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row_ => row_.project_id == project_id && row_.folder_id == folder_id).FirstOrDefault();
					if (row!=null && !string.IsNullOrEmpty(row.body)) {
						folder = new AnswerFolderInfo(row.body);
					}
					return ResultInfo.Ok;
				});
				doAnswer(resInfo2, folder);
				return;
			}

			requestApi(project, (args) => 
			{ 
				args.requestString = URL+string.Format ("data/v1/projects/{0}/folders/{1}", project_id, folder_id); 
				return args;
			}, 
				(resInfo2, response2) => { 
					if (resInfo2.IsOk) {
						try {
							var result = new AnswerFolderInfo(response2);
							doAnswer(resInfo2, result);
						} catch (Exception ex) {
							Log.Write("Forge.RequestFolderInfo.Error: {0} parse response: {1}", ex.Message, response2);
							doAnswer(new ResultInfo(Result.InvalidResponse, "Forge.RequestFolderInfo.Error parse response", ex), null);
						}
					} else {
						doAnswer(resInfo2, null);
					}
				});
		}

		//=======================
		//https://developer.autodesk.com/api/hub/data/?URL=https://developer.autodesk.com/api/hub/data/&category=data#operation/GetFolders
		// https://developer.autodesk.com/api/hub/reference/#hub-rest-api

		//=======================
		public static void RequestFolderContents(ralveto.Project project, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderContents> answer, bool answerToMainThread = true, bool from_cache=false) {			
			RequestFolderContents(project, null, folder_id, answer, answerToMainThread, from_cache);
		}

		/// <summary>
		/// Same checks and cache handling as RequestFolderInfo, but fetches every page of the
		/// folder's contents and caches and answers them as one collection.
		/// </summary>
		public static void RequestFolderContents(ralveto.Project project, string project_id, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderContents> answer, bool answerToMainThread = true, bool from_cache=false) {
			
			Action<ResultInfo, AnswerFolderContents> doAnswer = (resInfo, folder) => {
				if (isProjectOk(project) && !from_cache) {
					if (resInfo.IsOk) {
						project.cdesCache.try_transaction_commit((dbc) => { // save to cache
							string body = folder.ToJson();
							var row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row_ => row_.project_id == project_id && row_.folder_id == folder_id).FirstOrDefault();
							if (row!=null) {
								row.body = body;
								row.updated_at = DateTime.UtcNow;
								dbc.Update(row);
							} else {
								row = new ralveto.Project.CDEsCache.forgeFolderContents() {project_id = project_id, folder_id = folder_id, body = body, updated_at = DateTime.UtcNow};
								dbc.Insert(row);
							}
							return ResultInfo.Ok;
						});
					} else if (useCache(resInfo)) { // get from cache
						project.cdesCache.try_transaction_rollback((dbc) => {
							var row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row_ => row_.project_id == project_id && row_.folder_id == folder_id).FirstOrDefault();
							if (row!=null && !string.IsNullOrEmpty(row.body)) {
								folder = new AnswerFolderContents(row.body, false);
							}
							return ResultInfo.Ok;
						});
					}
				}

				if (answer!=null) {
					if (answerToMainThread) {
						vim.MainThreadActions.Add(() => { answer(project, resInfo, folder); });
					} else {
						answer(project, resInfo, folder);
					}
				}
			};

			ResultInfo checkInfo = checkProject(project);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}

			checkInfo = checkProjectId(project, ref project_id);
			if (!checkInfo.IsOk) {
				doAnswer(checkInfo, null);
				return;
			}

			if (from_cache) { // get from cache
				if (project==null) {
					doAnswer(new ResultInfo(Result.BadInputData, "Not cloud project"), null);
					return;
				}

				Forge.AnswerFolderContents folder = null;						
				var resInfo2 = project.cdesCache.try_transaction_rollback((dbc) => {
					var row = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row_ => row_.project_id == project_id && row_.folder_id == folder_id).FirstOrDefault();
					if (row!=null && !string.IsNullOrEmpty(row.body)) {
						folder = new AnswerFolderContents(row.body, false);
					}
					return ResultInfo.Ok;
				});
				doAnswer(resInfo2, folder);
				return;
			}

			// Fetches one page and calls itself from that page's callback until the last page, so
			// pages are requested one after another.
			Action<AnswerFolderContents, long> step = null;
			step = (AnswerFolderContents collection, long page_number) => {
				requestApi(project, 
				(args) => {
					// Pages are numbered from 0 with at most 100 entries each; a folder whose
					// server sends next links after pages 0 and 1 is fetched as pages 0, 1 and 2
					// and joined.
					args.requestString = URL + string.Format("data/v1/projects/{0}/folders/{1}/contents?page[number]={2}&page[limit]={3}", project_id, folder_id, page_number, 100);
					return args;
				}, 
				(resInfo2, response2) => {
					if (resInfo2.IsOk) {
						try {
							var new_part = new AnswerFolderContents(response2, false);
							if (collection == null) {
								collection = new_part;
							} else {
								collection.Append(new_part);
							}

							// A missing next link marks the last page; only then is the joined
							// collection answered and cached.
							if (new_part.json["links"]["next"] == null) {
								//complete
								doAnswer(resInfo2, collection);
							} else {
								//try query next page
								step(collection, page_number + 1);
							}
						} catch (Exception ex) {
							Log.Write("Forge.RequestFolderContents.Error: {0} parse response: {1}", ex.Message, response2);
							doAnswer(new ResultInfo(Result.InvalidResponse, "Forge.RequestFolderContents.Error parse response", ex), null);
						}
					} else {
						// A failure on any page answers null and drops the pages already joined;
						// doAnswer may still fill it from the cache.
						doAnswer(resInfo2, null);
					}
				});
			};

			// No collection yet, so the first page becomes the collection itself.
			step(null, 0);
		}

		//=======================
		public static void RequestFolderInfoAndContents(ralveto.Project project, string folder_id, Action<ralveto.Project, ResultInfo, AnswerFolderInfo, AnswerFolderContents> answer, bool answerToMainThread = true, bool from_cache=false, bool printRequestOutputToConsole = false) {
			if (printRequestOutputToConsole) {
				// Kept in its own variable so the new lambda calls the caller's callback and not
				// itself.
				var answer0 = answer;
				answer = (p, resInfo, info, contents) => {
					Log.Write("Forge.RequestFolderInfoAndContents: {0} {1} {2}", resInfo, info?.ToJson(), contents?.ToJson());
					answer0?.Invoke(p, resInfo, info, contents);
				};
			}
			RequestFolderInfoAndContents(project, null, folder_id, answer, answerToMainThread, from_cache);
		}

		/// <summary>
		/// The items whose display name contains the text (case aside) in a folder and all the
		/// folders below it; the folders' contents are read one after another.
		/// </summary>
		public static void RequestFolderSearchNameContains(ralveto.Project project, string folder_id, string value, Action<ralveto.Project, ResultInfo, AnswerFolderContents> answer, bool answerToMainThread = true) {
			// Collects the matches. It starts from an empty data array, so a search that finds
			// nothing answers Ok with no items instead of null.
			var found = new AnswerFolderContents("{\"data\":[]}", false);
			// Folders still to read, in breadth-first order; at first only the starting folder.
			var pending = new System.Collections.Generic.Queue<string>();
			pending.Enqueue(folder_id);
			Action<ResultInfo, AnswerFolderContents> doAnswer = (resInfo, result) => {
				if (answer == null)
					return;
				if (answerToMainThread)
					vim.MainThreadActions.Add(() => { answer(project, resInfo, result); });
				else
					answer(project, resInfo, result);
			};
			Action next = null;
			next = () => {
				if (pending.Count == 0) {
					doAnswer(ResultInfo.Ok, found);
					return;
				}
				// Each folder is read through RequestFolderContents, which also caches it, with
				// its callback kept off the main thread, so the next folder is requested from that
				// callback.
				RequestFolderContents(project, null, pending.Dequeue(), (p, resInfo, contents) => {
					// Any failed folder ends the whole search with that result and null, dropping
					// matches found so far.
					if (!resInfo.IsOk || contents == null) {
						doAnswer(resInfo, null);
						return;
					}
					foreach (var folder in contents.folders)
						pending.Enqueue(folder.id);
					// Only items are matched, not folders. A null value searches for the empty
					// string, which every non-null display name contains; items without a name
					// never match.
					foreach (var item in contents.items)
						if (item.displayName != null && item.displayName.IndexOf(value ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0)
							found.items.Add(item);
					next();
				}, false);
			};
			next();
		}
	}
}

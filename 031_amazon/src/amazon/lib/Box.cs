/*
 * Connects a project to Box storage. It keeps the login state and a cached access token, and it
 * sends authorized REST calls that retry on 401 and 429 replies. Folder, file and version metadata
 * are copied into the project's SQLite cache, so that reads can fall back to it when the service
 * can't be reached. Downloads go to a per-project cache folder, named from file id and version id,
 * and are checked against the version's SHA-1. TaskDownloadFilesMAO collects every file under
 * mao-flagged folders and files and downloads them in parallel. GC then deletes cached downloads
 * that nothing still references or that break the size and age settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using LitJson;

using Newtonsoft.Json;

using SQLite;

using ralveto;

using vim;

using SystemTasks = System.Threading.Tasks;

namespace amazon.lib
{
  public static class Box
  {
    /// <summary>
    /// Provider key for this service. It names the cache subfolder, is compared with sheet, link
    /// and marker providers, and is sent when the stored connection is deleted.
    /// </summary>
    public const string ExternalServiceName = "box";
    public const string UsrRootFolderId = "0";

    /// <summary>
    /// The Box API's address: the setting BELDELIN_BOX_URL (environment), else Box's own.
    /// </summary>
    public static string URL => Environment.GetEnvironmentVariable("BELDELIN_BOX_URL") ?? "https://api.box.com/";

    /// <summary>
    /// Joins the ids with an underscore, e.g. file 12 and version 34 give "12_34". GC splits cached
    /// names at the first underscore to recover both ids, so the order of the two parts must stay
    /// as it is.
    /// </summary>
    public static string GetCachedFileName(string file_id, string file_version_id)
    {
      return file_id + "_" + file_version_id;
    }

    /// <summary>
    /// Path of one downloaded file version: the cache folder, then the service subfolder, then the
    /// name from GetCachedFileName. RequestFileDownloadInt treats any existing file at this path as
    /// a finished download.
    /// </summary>
    public static string GetCachedFilePath(ralveto.Project.CDEsCache cache, string file_id, string file_version_id)
    {
      string file_name = GetCachedFileName(file_id, file_version_id);
      string folder = System.IO.Path.Combine(cache.Folder, ExternalServiceName);
      string file_path = Path.Combine(folder, file_name);
      return file_path;
    }

    /// <summary>
    /// Uses the same folder as GetCachedFilePath with "_thumb" appended, e.g. "12_34_thumb". GC
    /// splits that name into file 12 and version "34_thumb", so the name never equals a kept cache
    /// name and is judged by its version, which doesn't match the stored one.
    /// </summary>
    public static string GetCachedFileThumbPath(ralveto.Project.CDEsCache cache, string file_id, string file_version_id)
    {
      string file_name = GetCachedFileName(file_id, file_version_id) + "_thumb";
      string folder = System.IO.Path.Combine(cache.Folder, ExternalServiceName);
      string file_path = Path.Combine(folder, file_name);
      return file_path;
    }

    #region Server Logged

    /// <summary>
    /// Changed only through setLogged. requestApi refuses every call while it is false.
    /// </summary>
    public static bool IsLoggedIn { get; private set; } = false;

    /// <summary>
    /// Raised by setLogged only on a real change of state. An exception from a handler is logged,
    /// and the token reset after it still runs.
    /// </summary>
    public static event System.Action OnLoggedIn;
    public static event System.Action OnLoggedOut;

    /// <summary>
    /// Written by setLogged together with the state. Because the change test looks only at the
    /// state, a repeated call with the same state keeps the old name and login.
    /// </summary>
    public static string UserName { get; set; }
    public static string UserLogin { get; set; }

    /// <summary>
    /// Records the new state and identity, raises the matching event, and then drops the cached
    /// token so the next request fetches one for the new session.
    /// </summary>
    internal static void setLogged(bool In, string name, string login)
    {
      // A repeated call with the current state returns here without touching anything, so the
      // events fire only on a transition.
      if (IsLoggedIn == In)
        return;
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
      catch (Exception e)
      {
        Log.Write(e.ToString());
      }

      // Cleared on every transition, in or out, so requestToken never hands out a token from the
      // previous session.
      Token = null;
    }

    public static string LoggedInUrl()
    {
      string url = Web.EvvirelDomain + Web.MakeMethodString(Web.Methods.boxLoggedIn, true);
      return url;
    }

    /// <summary>
    /// Deletes the stored connection through AccountManager on the main thread, and answer gets
    /// that call's result. Nothing here changes IsLoggedIn, which only moves through setLogged.
    /// </summary>
    public static void RequestLoggedOut(System.Action<ResultInfo> answer)
    {
      MainThreadActions.Add(() =>
      {
        AccountManager.RequestExternalServiceConnectionDelete(ExternalServiceName, answer);
      });
    }

    /// <summary>
    /// Gate used by requestApi. It gives Ok while logged in and otherwise ErrorCdeLoggedOut, which
    /// useCache counts as a reason to serve cached metadata.
    /// </summary>
    private static ResultInfo checkLogin()
    {
      if (IsLoggedIn)
        return ResultInfo.Ok;

      return new ResultInfo(Result.ErrorCdeLoggedOut, "LoggedOut BOX");
    }

    #endregion

    #region links

    /// <summary>
    /// Builds a new links object from a clone of the project's current one and hands it to
    /// prj.onExternalLinksChanged. A null response removes the whole box entry, as detach needs.
    /// Otherwise the shortcut list is replaced wholesale by the one in the reply, or set to null
    /// when the reply has none. Other fields of the clone are kept.
    /// </summary>
    private static void updateExternalLinks(Project prj, JsonData response)
    {
      ProjectExternalLinks external_links = ProjectExternalLinks.Clone(prj.Params.ExternalLinks);
      // A project with no links yet gets a fresh object tied to the current user's e-mail.
      if (external_links == null)
      {
        external_links = new ProjectExternalLinks() { email = UserInfo.CurrentUserEMail };
      }

      ProjectExternalLinks.Box box;
      if (response != null)
      {
        box = external_links.box;
        if (box == null)
        {
          box = new ProjectExternalLinks.Box();
        }

        JsonData shortcuts;
        if (response.TryGetValue("shortcuts", out shortcuts) && shortcuts != null)
        {
          // The LitJson node is turned back into JSON text so that JsonMapper can map it onto the
          // typed shortcut list.
          box.shortcuts = JsonMapper.ToObject<List<ProjectExternalLinks.Shortcut>>(shortcuts.ToJson());
        }
        else
        {
          box.shortcuts = null;
        }
      }
      else
      {
        box = null;
      }

      external_links.box = box;

      prj.onExternalLinksChanged(external_links);

      // Drops the cached token, so the next Box call after a link change asks the server for a
      // token again.
      Token = null;
    }

    /// <summary>
    /// Attaches the current project to a Box folder given by one shortcut. All checks and the final
    /// answer run on the main thread. On success, the project's links are rebuilt from the server's
    /// reply.
    /// </summary>
    public static void RequestAttachCurrentProjectToBox(ProjectExternalLinks.Shortcut shortcut, System.Action<ResultInfo> answer)
    {
      // Wraps answer so that a null callback is allowed. The same wrapper appears in the other
      // link requests.
      System.Action<ResultInfo> doAnswer = (_resInfo) =>
      {
        if (answer != null)
          answer(_resInfo);
      };

      MainThreadActions.Add(() =>
      {
        Project prj = UserInfo.Project;
        // A missing project, a local project or a user without the attach permission is refused
        // with AccessDenied before any request is sent.
        if (prj == null || prj.IsLocal || prj.IsEnable(Marker.OP.AttachProjectToBox, true) == false)
        {
          doAnswer(new ResultInfo(Result.AccessDenied, null));
          return;
        }

        if (shortcut == null)
        {
          doAnswer(new ResultInfo(Result.ErrorParameter_2));
          return;
        }

        // Sends the project's bucket name and the shortcut as the first array entry in form
        // fields. The reply is moved back to the main thread before the project is touched.
        Web.RequestTry(Web.Methods.projectAttachBox, (resInfo, response, CompletedSynchronously) =>
        {
          MainThreadActions.Add(() =>
          {
            if (resInfo.IsOk)
            {
              updateExternalLinks(prj, response);
            }

            doAnswer(resInfo);
          });
        },
        Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName,
        "shortcuts[0][name]", shortcut.name,
        "shortcuts[0][path_id]", shortcut.path_id);
      });
    }

    /// <summary>
    /// Same flow as the attach request but without a shortcut. On success, updateExternalLinks gets
    /// null, which drops the box entry entirely.
    /// </summary>
    public static void RequestDetachCurrentProjectToBox(System.Action<ResultInfo> answer)
    {
      System.Action<ResultInfo> doAnswer = (_resInfo) =>
      {
        if (answer != null)
          answer(_resInfo);
      };

      MainThreadActions.Add(() =>
      {
        Project prj = UserInfo.Project;
        if (prj == null || prj.IsLocal || prj.IsEnable(Marker.OP.DetachProjectFromBox, true) == false)
        {
          doAnswer(new ResultInfo(Result.AccessDenied, null));
          return;
        }

        Web.RequestTry(Web.Methods.projectDetachBox, (resInfo, response, CompletedSynchronously) =>
        {
          MainThreadActions.Add(() =>
          {
            if (resInfo.IsOk)
            {
              updateExternalLinks(prj, null);
            }

            doAnswer(resInfo);
          });
        },
        Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName);
      });
    }

    /// <summary>
    /// Shared body of the add and remove requests. op is sent as the "action" field, and on success
    /// the links are rebuilt from the shortcut list in the server's reply rather than edited
    /// locally.
    /// </summary>
    private static void requestChangeShortcutCurrentProjectToBox(ProjectExternalLinks.Shortcut shortcut, string op, System.Action<ResultInfo> answer)
    {
      System.Action<ResultInfo> doAnswer = (_resInfo) =>
      {
        if (answer != null)
          answer(_resInfo);
      };

      MainThreadActions.Add(() =>
      {
        Project prj = UserInfo.Project;
        if (prj == null || prj.IsLocal || prj.IsEnable(Marker.OP.ChangeConnectedShortcutsToExternalService, true) == false)
        {
          doAnswer(new ResultInfo(Result.AccessDenied, null));
          return;
        }

        if (shortcut == null)
        {
          doAnswer(new ResultInfo(Result.ErrorParameter_2));
          return;
        }

        Web.RequestTry(Web.Methods.projectChangeShortcutsBox, (resInfo, response, CompletedSynchronously) =>
        {
          MainThreadActions.Add(() =>
          {
            if (resInfo.IsOk)
            {
              updateExternalLinks(prj, response);
            }

            doAnswer(resInfo);
          });
        },
        Web.PROJECT_ID_TAG, prj.GetProjectReference().BucketName,
        "shortcuts[0][name]", shortcut.name,
        "shortcuts[0][path_id]", shortcut.path_id,
        "action", op);
      });
    }

    /// <summary>
    /// Thin wrappers that pass op "add" or "remove" to the shared request.
    /// </summary>
    public static void RequestAddShortcutCurrentProjectToBox(ProjectExternalLinks.Shortcut shortcut, System.Action<ResultInfo> answer)
    {
      requestChangeShortcutCurrentProjectToBox(shortcut, "add", answer);
    }

    public static void RequestRemoveShortcutCurrentProjectToBox(ProjectExternalLinks.Shortcut shortcut, System.Action<ResultInfo> answer)
    {
      requestChangeShortcutCurrentProjectToBox(shortcut, "remove", answer);
    }

    #endregion

    #region Token

    /// <summary>
    /// Access token shared by all requests. Null means requestToken must ask the server. It is
    /// cleared on login changes, on link changes and when a refresh returns the same token again.
    /// </summary>
    private static string Token;

    /// <summary>
    /// Hands out the cached token, or fetches one when none is cached or when prev_token is given.
    /// prev_token is the token that just got a 401, so passing it forces a fetch. If the server
    /// returns that same value, the call fails with TokenInvalid instead of repeating the same 401.
    /// A failed fetch clears the cache and passes the error on with a null token.
    /// </summary>
    private static void requestToken(string prev_token, System.Action<ResultInfo, string> answer)
    {
      string token = Token;
      if (string.IsNullOrEmpty(prev_token) == false)
        token = null;

      if (token != null)
      {
        answer(ResultInfo.Ok, token);
        return;
      }

      Web.RequestTry(Web.Methods.boxTokenInformation, (resInfo, response, CompletedSynchronously) =>
      {
        if (resInfo.IsOk)
        {
          response.TryGetValue("token", out token);
          // Example: a 401 with token A retries with prev_token A. A reply of A again ends the
          // retry chain here, and requestApi reports TokenInvalid.
          if (string.Equals(token, prev_token))
          {
            Token = null;
            answer(new ResultInfo(Result.TokenInvalid, "token invalid"), null);
            return;
          }

          Token = token;
        }
        else
        {
          Token = null;
        }
        answer(resInfo, token);
      });
    }

    #endregion

    #region DATA

    /// <summary>
    /// Shapes of Box JSON replies, read with Newtonsoft.Json, whose property names match the JSON
    /// keys. Dates stay strings and are parsed on demand by the nullable properties.
    /// </summary>
    public class Usr
    {
      public string type { get; set; }
      public string id { get; set; }
      public string name { get; set; }
      public string login { get; set; }
    };

    public class FileVersionShort
    {
      public string type { get; set; }
      public string id { get; set; }
      public string sha1 { get; set; }
    };

    /// <summary>
    /// Minimal entry used in folder listings and search results. type is compared with "file" and
    /// "folder" elsewhere in this class, and file_version carries the id and SHA-1 used to name and
    /// verify downloads.
    /// </summary>
    public class ItemShort
    {
      public string type { get; set; }
      public string id { get; set; }
      public string name { get; set; }
      public string sha1 { get; set; }
      public FileVersionShort file_version { get; set; }
      public long size { get; set; }
      public string content_modified_at { get; set; }
      /// <summary>
      /// Parses with the invariant culture. A missing or unreadable string gives null rather than
      /// DateTime.MinValue. The other date properties below follow the same rule.
      /// </summary>
      public DateTime? ContentModifiedAt
      {
        get
        {
          DateTime res = DateTime.MinValue;
          if (DateTime.TryParse(content_modified_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out res))
            return res;
          return null;
        }
      }
    };

    public class Order
    {
      public string by { get; set; }
      public string direction { get; set; }
    }

    /// <summary>
    /// One page of entries. Marker paging fills next_marker and leaves it empty on the last page,
    /// while offset paging relies on offset, limit and total_count.
    /// </summary>
    public class ItemCollection
    {
      public long total_count { get; set; }
      public List<ItemShort> entries { get; set; }
      public long offset { get; set; }
      public long limit { get; set; }
      public string next_marker { get; set; }
    }

    /// <summary>
    /// Full metadata. path_collection lists the ancestor folders, which checkFolder, checkFile and
    /// GC use to test whether an item lies under a linked root.
    /// </summary>
    public class Item : ItemShort
    {
      public string description { get; set; }
      public string created_at { get; set; }
      public string content_created_at { get; set; }
      public string modified_at { get; set; }
      public Usr created_by { get; set; }
      public Usr modified_by { get; set; }
      public Usr owned_by { get; set; }
      public ItemCollection path_collection { get; set; }
      public ItemShort parent { get; set; }
      public DateTime? CreatedAt
      {
        get
        {
          DateTime res = DateTime.MinValue;
          if (DateTime.TryParse(created_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out res))
            return res;
          return null;
        }
      }
      public DateTime? ContentCreatedAt
      {
        get
        {
          DateTime res = DateTime.MinValue;
          if (DateTime.TryParse(content_created_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out res))
            return res;
          return null;
        }
      }
      public DateTime? ModifiedAt
      {
        get
        {
          DateTime res = DateTime.MinValue;
          if (DateTime.TryParse(modified_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out res))
            return res;
          return null;
        }
      }
    };

    // https://developer.box.com/reference/get-folders-id/
    public class Folder : Item
    {
      /// <summary>
      /// The child list. RequestFolderInfo may throw away its first page and refill it with every
      /// entry fetched by marker.
      /// </summary>
      public ItemCollection item_collection { get; set; }
    };

    // https://developer.box.com/reference/get-files-id/
    public class File : Item
    {
    };

    // https://developer.box.com/reference/get-files-id-versions/
    public class FileVersion : FileVersionShort
    {
      public string name { get; set; }
      public long size { get; set; }
      public string created_at { get; set; }
      public string modified_at { get; set; }
      public Usr modified_by { get; set; }
      public DateTime? CreatedAt
      {
        get
        {
          DateTime res = DateTime.MinValue;
          if (DateTime.TryParse(created_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out res))
            return res;
          return null;
        }
      }

      public DateTime? ModifiedAt
      {
        get
        {
          DateTime res = DateTime.MinValue;
          if (DateTime.TryParse(modified_at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out res))
            return res;
          return null;
        }
      }
    };

    /// <summary>
    /// Offset-paged version list. RequestFileVersions appends every later page to the object parsed
    /// from the first page.
    /// </summary>
    public class VersionCollection
    {
      public long total_count { get; set; }
      public List<FileVersion> entries { get; set; }
      public long offset { get; set; }
      public long limit { get; set; }
    }

    #endregion

    #region Request

    /// <summary>
    /// Exponential backoff with jitter, in seconds: 2^(n-1) × 2 × a random factor in [0.5, 1.5),
    /// rounded up. For n = 1 the result is 1, 2 or 3 s, for n = 3 it is between 4 and 12 s, and for
    /// n = 5 between 16 and 48 s.
    /// </summary>
    private static float GetRetryTimeout(int numRetries)
    {
      float delay_multiplier = 2.0f; // s
      double randomization_multiplier_min = 0.5;
      double randomization_multiplier_max = 1.5;
      var randomDouble = new Random();
      var randMultiply = (randomDouble.NextDouble() * (randomization_multiplier_max - randomization_multiplier_min)
        + randomization_multiplier_min);
      var expDelay = Math.Pow(2, numRetries -1);
      var delayAmount = Math.Ceiling(expDelay * delay_multiplier * randMultiply);
      return (float)delayAmount;
    }

    private const int RetryLimit = 5;

    /// <summary>
    /// Common path for JSON API calls. It checks the project, the connection and the login, puts a
    /// bearer token into fresh args, lets makeArgs set the request string, and sends. answer gets
    /// Ok with the raw body, NotModified for a 304, or a mapped error. The project can be disposed
    /// while a token or a response is awaited, so disposal is checked again at each step.
    /// </summary>
    private static void requestApi(Project project, Func<Web.SendRequestAsyncArgs, Web.SendRequestAsyncArgs> makeArgs, System.Action<ResultInfo, string> answer)
    {
      // A null project skips these checks. The later disposal checks also test for null, so calls
      // without a project are allowed.
      if (project != null)
      {
        if (project.IsDisposed)
        {
          answer(new ResultInfo(Result.ErrorParameter_2, "Project disposed"), null);
          return;
        }

        if (project.IsLocal)
        {
          answer(new ResultInfo(Result.ErrorParameter_2, "Not cloud project"), null);
          return;
        }
      }

      if (Web.LastConnected == false)
      {
        answer(new ResultInfo(Result.NoConnected), null);
        return;
      }

      ResultInfo logInfo = checkLogin();
      if (logInfo.IsOk == false)
      {
        answer(logInfo, null);
        return;
      }

      // The retry counter is shared by all attempts of this call, 401 token refreshes and 429
      // waits alike, so their total is bounded by RetryLimit.
      int retryCounter = 0;
      // Declared before it is assigned so that the lambda can call itself for retries.
      System.Action<string> request = null;
      request = (prev_token) =>
      {
        requestToken(prev_token, (resInfo, token) =>
        {
          if (resInfo.IsOk == false)
          {
            answer(resInfo, null);
            return;
          }

          if (project != null && project.IsDisposed)
          {
            answer(new ResultInfo(Result.Error, "Project disposed"), null);
            return;
          }

          Web.SendRequestAsyncArgs args = new Web.SendRequestAsyncArgs();
          args.metadata = new NameValueCollection();
          // The Authorization header is added before makeArgs, so callers only have to set the
          // request string.
          args.metadata.Add("Authorization", string.Format("Bearer {0}", token));

          args = makeArgs(args);

          Stopwatch sw = Stopwatch.StartNew();
          Web.SendRequestInvoke(args, (ex, wrap, asSync) =>
          {
            long time_ms = sw.ElapsedMilliseconds;
            if (project != null && project.IsDisposed)
            {
              answer(new ResultInfo(Result.Error, "Project disposed"), null);
              return;
            }

            if (ex != null)
            {
              // A 401 retries with the token that just failed, which forces requestToken to fetch
              // a new one. The retries stop at RetryLimit, or earlier when requestToken gets the
              // same token back twice.
              if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == System.Net.HttpStatusCode.Unauthorized && retryCounter++ < RetryLimit)
              {
                Log.Write("Box.ReTry : {0} {1}ms", args.requestString, time_ms);
                request(token);
                return;
              }
              else if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == (System.Net.HttpStatusCode)429) // Too many requests
              {
                if (retryCounter < RetryLimit)
                {
                  retryCounter++;
                  float retryTimeout = GetRetryTimeout(retryCounter);
                  Log.Write("Box.ReTry (429) : {0} after {1}s", args.requestString, retryTimeout);
                  vim.MainThreadActions.Add(retryTimeout, () => {
                    request(null);
                  });
                  return;
                }
              }
              else if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == System.Net.HttpStatusCode.NotModified)
              {
                Log.Write("Box.NotModified : {0} {1}ms", args.requestString, time_ms);
                answer(new ResultInfo(Result.NotModified), null);
                return;
              }

              // Every other failure, including a 401 after the retry limit, is mapped by
              // RevisionControl and logged with the request and the elapsed time.
              ResultInfo res = RevisionControl.ProcessAsyncExceptionInfo(ex);
              Log.Write("Box.Error : {0} {1} {2}ms", args.requestString, string.IsNullOrEmpty(res.info) ? res.res.ToString() : res.info, time_ms);
              answer(res, null);
              return;
            }

            // Success passes the raw response text, and parsing is left to each caller.
            answer(ResultInfo.Ok, wrap.Response);
          });
        });
      };

      request(null);
    }

    /// <summary>
    /// Failures for which callers fall back to cached metadata: no connection, refused access, lost
    /// authorization or logged out. Other errors, such as NotFound or parse failures, reach the
    /// caller without the cache.
    /// </summary>
    private static bool useCache(ResultInfo resInfo)
    {
      return resInfo.res == Result.NoConnected
        || resInfo.res == Result.NotAuthorized
        || resInfo.res == Result.AccessDenied
        || resInfo.res == Result.ErrorCdeLoggedOut;
    }

    /// <summary>
    /// Reads one folder with the listed fields and the first page of up to 1000 children, then
    /// parses it into a Folder. It neither writes nor reads the cache, because RequestFolderInfo
    /// does both.
    /// </summary>
    private static void requestFolderInfo(Project project, string folder_id, System.Action<ResultInfo, Folder> answer)
    {
      requestApi(project, (args) =>
      {
        args.requestString = string.Format(URL + "2.0/folders/{0}?limit=1000", folder_id);
        args.requestString += "&fields=description,size,created_at,modified_at,content_created_at,content_modified_at,created_by,modified_by,owned_by,path_collection,parent,item_collection,type,id,name,sha1,file_version";
        return args;
      }, (resInfo, response) =>
      {
        if (resInfo.IsOk)
        {
          try
          {
            // A parse failure becomes Result.Error with the exception attached, and the body is
            // logged. The other parsing requests below handle it the same way.
            Folder folder = JsonConvert.DeserializeObject<Folder>(response);
            answer(resInfo, folder);
          }
          catch (Exception ex)
          {
            Log.Write("Box.RequestFolderInfo.Error: {0} parse response: {1}", ex.Message, response);
            answer(new ResultInfo(Result.Error, "Box.RequestFolderInfo.Error parse response", ex), null);
          }
        }
        else
        {
          answer(resInfo, null);
        }
      });
    }

    /// <summary>
    /// Works from the cache only, with no network call. It collects the file ids of this project's
    /// sheets that have a body and this provider. It then returns the cached metadata of those ids
    /// whose name ends in ".pdf" or ".dwfx". Cache rows without a body are skipped.
    /// </summary>
    public static IReadOnlyCollection<File> GetCachedMaoFilesSuitableForFts(Project project)
    {
      var file_ids = new HashSet<string>();
      List<Project.Sheet> list = project.GetListSheets();
      foreach (var sheet in list)
      {
        if (sheet.Body != null && sheet.CdeProvider == ExternalServiceName)
        {
          file_ids.Add(sheet.CdeFileId);
        }
      }

      Project.CDEsCache cdes_cache = project.cdesCache;
      var res = new List<File>();

      List<Project.CDEsCache.boxFileInfo> boxFileInfos = null;
      cdes_cache.try_transaction_rollback(dbc =>
      {
        boxFileInfos = dbc.Table<Project.CDEsCache.boxFileInfo>().ToList();
        return ResultInfo.Ok;
      });

      // EndsWith(string) here is case-sensitive, so "A.PDF" does not match.
      bool IsSuitableCdeFile(File file)
      {
        return file.name.EndsWith(".pdf") || file.name.EndsWith(".dwfx");
      }

      // If the read failed before the list was assigned, the result is empty rather than null.
      if (boxFileInfos == null)
        return Array.Empty<File>();

      foreach (var item in boxFileInfos)
      {
        if (!string.IsNullOrEmpty(item.body))
        {
          if (!file_ids.Contains(item.file_id))
            continue;

          var file = JsonConvert.DeserializeObject<File>(item.body);

          if (!IsSuitableCdeFile(file))
            continue;

          res.Add(file);
        }
      }

      return res;
    }

    /// <summary>
    /// Fetches a folder with all its children and writes the result into the cache. On a failure
    /// that useCache accepts, it answers with the cached copy instead. The answer keeps the
    /// original error code even when a cached folder comes with it, so callers must check both the
    /// result and the folder.
    /// </summary>
    public static void RequestFolderInfo(Project project, string folder_id, System.Action<Project, ResultInfo, Folder> answer, bool answerToMainThread = true)
    {
      if (answer == null)
        return;

      // Every exit after the id check goes through here. Success upserts the serialized folder
      // with a UTC timestamp. A useCache error loads the last stored body, if there is one, into
      // _folder. Nothing is stored or read for a null or disposed project.
      System.Action<ResultInfo, Folder> doAnswer = (_resInfo, _folder) =>
      {
        if (project != null && project.IsDisposed == false)
        {
          if (_resInfo.IsOk)
          {
            Project.CDEsCache cdes_cache = project.cdesCache;
            cdes_cache.try_transaction_commit(dbc =>
            {
              string folder_info_body = JsonConvert.SerializeObject(_folder);

              // The row is keyed by the id from the reply, not by the id that was asked for.
              string _folder_id = _folder.id;
              Project.CDEsCache.boxFolderInfo folder_item = dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row => row.folder_id == _folder_id).FirstOrDefault();
              if (folder_item != null)
              {
                folder_item.body = folder_info_body;
                folder_item.updated_at = DateTime.UtcNow;
                dbc.Update(folder_item);
              }
              else
              {
                folder_item = new Project.CDEsCache.boxFolderInfo()
                {
                  folder_id = _folder_id,
                  body = folder_info_body,
                  updated_at = DateTime.UtcNow
                };
                dbc.Insert(folder_item);
              }
              return ResultInfo.Ok;
            });
          }
          else if (useCache(_resInfo))
          {
            if (!string.IsNullOrEmpty(folder_id))
            {
              Project.CDEsCache cdes_cache = project.cdesCache;
              cdes_cache.try_transaction_rollback(dbc =>
              {
                string _folder_id = folder_id;
                Project.CDEsCache.boxFolderInfo folder_item = dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row => row.folder_id == _folder_id).FirstOrDefault();
                if (folder_item != null && !string.IsNullOrEmpty(folder_item.body))
                {
                  _folder = JsonConvert.DeserializeObject<Folder>(folder_item.body);
                }
                return ResultInfo.Ok;
              });
            }
          }
        }

        // By default the callback is posted to the main thread. With false, it runs on whichever
        // thread completed the request.
        if (answerToMainThread)
        {
          MainThreadActions.Add(() =>
          {
            answer(project, _resInfo, _folder);
          });
        }
        else
        {
          answer(project, _resInfo, _folder);
        }
      };

      // An empty id is answered directly, bypassing doAnswer, so this answer is not posted to the
      // main thread even when answerToMainThread is true.
      if (string.IsNullOrEmpty(folder_id))
      {
        answer(project, new ResultInfo(Result.ErrorParameter_2, "Box.RequestFolderInfo.folder_id == null"), null);
        return;
      }

      Action<Folder, string> getFolderItems = null;
      // Fetches child pages of 1000 by marker and appends them to folder.item_collection.entries
      // until next_marker comes back empty. Example: 2500 children take three pages, and only the
      // first is sent without a marker.
      getFolderItems = (Folder folder, string marker) =>
      {
        requestApi(project, (args) =>
        {
          if (string.IsNullOrEmpty(marker))
          {
            args.requestString = string.Format(URL + "2.0/folders/{0}/items?usemarker=true&limit=1000", folder_id);
          }
          else
          {
            args.requestString = string.Format(URL + "2.0/folders/{0}/items?usemarker=true&marker={1}&limit=1000", folder_id, marker);
          }
          args.requestString += "&fields=type,id,name,sha1,file_version,content_modified_at,size";
          return args;
        }, (resInfo, response) =>
        {
          if (resInfo.IsOk)
          {
            try
            {
              ItemCollection itemCollection = JsonConvert.DeserializeObject<ItemCollection>(response);
              foreach (ItemShort item in itemCollection.entries)
              {
                folder.item_collection.entries.Add(item);
              }

              if (string.IsNullOrEmpty(itemCollection.next_marker))
              {
                doAnswer(resInfo, folder);
              }
              else
              {
                getFolderItems(folder, itemCollection.next_marker);
              }
            }
            catch (Exception ex)
            {
              Log.Write("Box.RequestFolderInfo.Error: {0} parse response: {1}", ex.Message, response);
              doAnswer(new ResultInfo(Result.Error, "Box.RequestFolderInfo.Error parse response", ex), null);
            }
          }
          else
          {
            doAnswer(resInfo, null);
          }
        });
      };

      requestFolderInfo(project, folder_id, (resInfo, _folder) =>
      {
        if (resInfo.IsOk)
        {
          // Example: total_count 2500 with 1000 entries returned clears the list and relists
          // everything, so no entry is counted twice. total_count 40 with 40 entries answers at
          // once.
          if (_folder.item_collection.total_count > _folder.item_collection.entries.Count)
          {
            _folder.item_collection.entries.Clear();
            getFolderItems(_folder, null);
          }
          else
          {
            doAnswer(resInfo, _folder);
          }
        }
        else 
        {
          // A failure passes the folder on as it came, and doAnswer may then swap in a cached one.
          doAnswer(resInfo, _folder);
        }
      });
    }

    /// <summary>
    /// Same pattern as RequestFolderInfo for one file, without paging. Success upserts the row
    /// under the requested id, and a useCache error answers with the cached body while keeping the
    /// error. The row also holds the mao flag and the timestamps used by downloads and GC. Only
    /// body and updated_at change here, and a new row starts with those fields at their defaults.
    /// </summary>
    public static void RequestFileInfo(Project project, string file_id, System.Action<Project, ResultInfo, File> answer, bool answerToMainThread = true)
    {
      if (answer == null)
        return;

      System.Action<ResultInfo, File> doAnswer = (_resInfo, file) =>
      {
        if (project != null && project.IsDisposed == false)
        {
          if (_resInfo.IsOk)
          {
            Project.CDEsCache cdes_cache = project.cdesCache;
            cdes_cache.try_transaction_commit(dbc =>
            {
              string file_info_body = JsonConvert.SerializeObject(file);

              string _file_id = file_id;
              Project.CDEsCache.boxFileInfo file_item = dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row => row.file_id == _file_id).FirstOrDefault();
              if (file_item != null)
              {
                file_item.body = file_info_body;
                file_item.updated_at = DateTime.UtcNow;
                dbc.Update(file_item);
              }
              else
              {
                file_item = new Project.CDEsCache.boxFileInfo()
                {
                  file_id = _file_id,
                  body = file_info_body,
                  updated_at = DateTime.UtcNow
                };
                dbc.Insert(file_item);
              }
              return ResultInfo.Ok;
            });
          }
          else if (useCache(_resInfo))
          {
            Project.CDEsCache cdes_cache = project.cdesCache;
            cdes_cache.try_transaction_rollback(dbc =>
            {

              string _file_id = file_id;
              Project.CDEsCache.boxFileInfo file_item = dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row => row.file_id == _file_id).FirstOrDefault();
              if (file_item != null && !string.IsNullOrEmpty(file_item.body))
              {
                file = JsonConvert.DeserializeObject<File>(file_item.body);
              }
              return ResultInfo.Ok;
            });
          }
        }

        if (answerToMainThread)
        {
          MainThreadActions.Add(() =>
          {
            answer(project, _resInfo, file);
          });
        }
        else
        {
          answer(project, _resInfo, file);
        }
      };

      // As in RequestFolderInfo, this early answer is not posted to the main thread.
      if (string.IsNullOrEmpty(file_id))
      {
        answer(project, new ResultInfo(Result.ErrorParameter_2, "Box.RequestFileInfo.file_id == null"), null);
        return;
      }

      requestApi(project, (args) =>
      {
        args.requestString = string.Format(URL + "2.0/files/{0}", file_id);
        return args;
      }, (resInfo, response) =>
      {
        if (resInfo.IsOk)
        {
          try
          {
            File file = JsonConvert.DeserializeObject<File>(response);
            doAnswer(resInfo, file);
          }
          catch (Exception ex)
          {
            Log.Write("Box.RequestFileInfo.Error: {0} parse response: {1}", ex.Message, response);
            doAnswer(new ResultInfo(Result.Error, "Box.RequestFileInfo.Error parse response", ex), null);
          }
        }
        else
        {
          doAnswer(resInfo, null);
        }
      });
    }

    /// <summary>
    /// Fetches every version by offset paging, 1000 per page, and stores the combined list in the
    /// cache under file_id. Unlike the info requests, it never reads that cache back on failure, so
    /// each error reaches the caller with null versions.
    /// </summary>
    public static void RequestFileVersions(Project project, string file_id, System.Action<Project, ResultInfo, VersionCollection> answer, bool answerToMainThread = true)
    {
      if (answer == null)
        return;

      System.Action<ResultInfo, VersionCollection> doAnswer = (_resInfo, _versions) =>
      {
        if (_resInfo.IsOk && project != null && project.IsDisposed == false)
        {
          Project.CDEsCache cdes_cache = project.cdesCache;
          cdes_cache.try_transaction_commit(dbc =>
          {
            string versions_body = JsonConvert.SerializeObject(_versions);

            Project.CDEsCache.boxFileVersions versions_item = dbc.Table<Project.CDEsCache.boxFileVersions>().Where(row => row.file_id == file_id).FirstOrDefault();
            if (versions_item != null)
            {
              versions_item.body = versions_body;
              versions_item.updated_at = DateTime.UtcNow;
              dbc.Update(versions_item);
            }
            else
            {
              versions_item = new Project.CDEsCache.boxFileVersions()
              {
                file_id = file_id,
                body = versions_body,
                updated_at = DateTime.UtcNow
              };
              dbc.Insert(versions_item);
            }
            return ResultInfo.Ok;
          });
        }

        if (answerToMainThread)
        {
          MainThreadActions.Add(() =>
          {
            answer(project, _resInfo, _versions);
          });
        }
        else
        {
          answer(project, _resInfo, _versions);
        }
      };

      if (string.IsNullOrEmpty(file_id))
      {
        answer(project, new ResultInfo(Result.ErrorParameter_2, "Box.RequestFileVersions.file_id == null"), null);
        return;
      }

      Action<VersionCollection, long> getFileVersions = null;
      // The first page's object becomes the accumulator, and later pages append to it. Paging
      // stops when offset + limit reaches total_count, e.g. a total of 2300 takes offsets 0, 1000
      // and 2000.
      getFileVersions = (VersionCollection collection, long offset) =>
      {
        requestApi(project, (args) =>
        {
          args.requestString = string.Format(URL + "2.0/files/{0}/versions?offset={1}&limit=1000", file_id, offset);
          return args;
        }, (resInfo, response) =>
        {
          if (resInfo.IsOk)
          {
            try
            {
              VersionCollection coll = JsonConvert.DeserializeObject<VersionCollection>(response);
              if (collection == null)
              {
                collection = coll;
              }
              else
              {
                foreach (var item in coll.entries)
                {
                  collection.entries.Add(item);
                }
              }

              if ((coll.offset + coll.limit) >= coll.total_count)
              {
                doAnswer(resInfo, collection);
              }
              else
              {
                getFileVersions(collection, coll.offset + coll.limit);
              }
            }
            catch (Exception ex)
            {
              Log.Write("Box.RequestFileVersions.Error: {0} parse response: {1}", ex.Message, response);
              doAnswer(new ResultInfo(Result.Error, "Box.RequestFileVersions.Error parse response", ex), null);
            }
          }
          else
          {
            doAnswer(resInfo, null);
          }
        });
      };

      getFileVersions(null, 0);
    }

    /// <summary>
    /// Escapes the query for the URL, with null sent as an empty query. The result and the body are
    /// written to the log.
    /// </summary>
    public static void RequestSearch(Project project, string query, System.Action<Project, ResultInfo> answer, bool answerToMainThread = true)
    {
      requestApi(project, (args) =>
      {
        args.requestString = string.Format(URL + "2.0/search?query={0}", Uri.EscapeDataString(query ?? string.Empty));
        return args;
      }, (resInfo, response) =>
      {
        Log.Write("Box.RequestSearch res: {0}, response: {1}", resInfo.ToString(), response);
      });
    }

    /// <summary>
    /// Searches the contents of PDF files, asking only for id and file_version. A
    /// TaskCompletionSource turns the callback chain into a Task. Pages of 1000 are requested by
    /// offset and appended to the first page's collection until offset + limit reaches total_count.
    /// A failure on any page completes the task with a null collection, and pages already read are
    /// dropped.
    /// </summary>
    public static async SystemTasks.Task<(ralveto.Project, ResultInfo, ItemCollection)> RequestSearchPdfContentAsync(Project project, string query, CancellationToken ct = default)
    {
      var taskCs = new TaskCompletionSource<(ralveto.Project, ResultInfo, ItemCollection)>();
      ItemCollection itemCollection = null;

      void requestPage(long offset)
      {
        requestApi(project, (args) =>
        {
          args.requestString = URL + $"2.0/search?content_types=file_content&fields=id,file_version&file_extensions=pdf&limit=1000&offset={offset}&query={Uri.EscapeDataString(query)}";
          return args;
        }, (resInfo, response) =>
        {
          if (resInfo.IsOk)
          {
            try
            {
              var itemCollectionRes = JsonConvert.DeserializeObject<ItemCollection>(response);
              if (itemCollection != null)
              {
                itemCollection?.entries.AddRange(itemCollectionRes.entries);
              }
              else
              {
                itemCollection = itemCollectionRes;
              }

              var nextOffset = itemCollectionRes.offset + itemCollectionRes.limit;
              if (nextOffset >= itemCollectionRes.total_count)
              {
                // Each branch completes the task and requests nothing more, so SetResult runs once
                // per chain.
                taskCs.SetResult((project, resInfo, itemCollection));
              }
              else
              {
                requestPage(itemCollectionRes.offset + itemCollectionRes.limit);
              }
            }
            catch (Exception ex)
            {
              Log.Write("Box.RequestSearchPdfContent.Error: {0} parse response: {1}", ex.Message, response);
              taskCs.SetResult((project, new ResultInfo(Result.Error, "Box.RequestSearchPdfContent.Error parse response", ex), null));
            }
          }
          else
          {
            taskCs.SetResult((project, resInfo, null));
          }
        });
      }

      requestPage(0);
      return await taskCs.Task;
    }

    /// <summary>
    /// Downloads one file version into its cache path, or answers at once when that file already
    /// exists. Because the download is checked against version_short.sha1, an empty sha1 is refused
    /// before any I/O. After success, the cached file row is stamped by src, but only when the
    /// row's current version is the one just fetched. The returned FileExt then carries that row's
    /// mao flag and timestamps; otherwise it is null.
    /// </summary>
    public static void RequestFileDownloadInt(Project project, string file_short_id, Box.FileVersionShort version_short, System.Action<Project, ResultInfo, string, ralveto.Project.CDEsCache.FileExt> answer, Project.CDELink.FileDownloadSrc src = Project.CDELink.FileDownloadSrc.Regular, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
    {
      // Runs for every outcome. The stamping transaction happens only for an Ok result on a live
      // project. answer may be null here, in which case only the stamping is done.
      System.Action<ResultInfo, string, bool> doAnswer = (_resInfo, _path, fromCache) =>
      {
        ralveto.Project.CDEsCache.FileExt fileExt = null;
        if (project != null && project.IsDisposed == false && _resInfo.IsOk)
        {
          Project.CDEsCache cdes_cache = project.cdesCache;
          cdes_cache.try_transaction_commit(dbc =>
          {
            string _file_id = file_short_id;
            Project.CDEsCache.boxFileInfo file_item = dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row => row.file_id == _file_id).FirstOrDefault();
            if (file_item != null && !string.IsNullOrEmpty(file_item.body))
            {
              Box.File file = JsonConvert.DeserializeObject<Box.File>(file_item.body);
              Box.FileVersionShort fileVer = file.file_version;

              // A cached row that already shows a different current version is left untouched, and
              // fileExt stays null.
              if (string.Equals(fileVer.id, version_short.id))
              {
                switch (src)
                {
                  // Regular and Link downloads stamp opened_at, and Sync downloads stamp
                  // synced_at. GC reads these dates when it removes files by age.
                  case Project.CDELink.FileDownloadSrc.Regular:
                  case Project.CDELink.FileDownloadSrc.Link:
                  {
                    file_item.opened_at = DateTime.UtcNow;
                    break;
                  }
                  case Project.CDELink.FileDownloadSrc.Sync:
                  {
                    file_item.synced_at = DateTime.UtcNow;
                    break;
                  }
                }
                dbc.Update(file_item);

                // The dates are rebuilt from their ticks with DateTimeKind.Utc, matching the
                // DateTime.UtcNow values written into the row.
                fileExt = new ralveto.Project.CDEsCache.FileExt()
                {
                  mao = file_item.mao,
                  updated_at = new DateTime(file_item.updated_at.Ticks, DateTimeKind.Utc),
                  synced_at = new DateTime(file_item.synced_at.Ticks, DateTimeKind.Utc),
                  opened_at = new DateTime(file_item.opened_at.Ticks, DateTimeKind.Utc),
                };
              }
            }
            return ResultInfo.Ok;
          });
        }

        if (answer == null)
          return;

        if (answerToMainThread)
        {
          MainThreadActions.Add(() =>
          {
            answer(project, _resInfo, _path, fileExt);
          });
        }
        else
        {
          answer(project, _resInfo, _path, fileExt);
        }
      };

      if (project == null)
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Project == null"), null, false);
        return;
      }

      if (project.IsDisposed)
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Project disposed"), null, false);
        return;
      }

      if (project.IsLocal)
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Not cloud project"), null, false);
        return;
      }

      if (file_short_id == null)
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Box.RequestFileDownload.file == null"), null, false);
        return;
      }

      if (string.IsNullOrEmpty(file_short_id))
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Box.RequestFileDownload.file.id == null"), null, false);
        return;
      }

      if (version_short == null)
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Box.RequestFileDownload.version == null"), null, false);
        return;
      }

      if (string.IsNullOrEmpty(version_short.id))
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Box.RequestFileDownload.version.id == null"), null, false);
        return;
      }

      if (string.IsNullOrEmpty(version_short.sha1))
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Box.RequestFileDownload.version.sha1 == null"), null, false);
        return;
      }

      string download_path = Box.GetCachedFilePath(project.cdesCache, file_short_id, version_short.id);
      string dir = System.IO.Path.GetDirectoryName(download_path);
      // A missing folder is created and the download goes ahead. In an existing folder, a file
      // already at the path counts as finished whatever its size. File system errors are mapped
      // and answered.
      try
      {
        if (!System.IO.Directory.Exists(dir))
        {
          System.IO.Directory.CreateDirectory(dir);
        }
        else
        {
          if (System.IO.File.Exists(download_path))
          {
            doAnswer(ResultInfo.Ok, download_path, true);
            return;
          }
        }
      }
      catch (Exception ex)
      {
        ResultInfo resInfo = RevisionControl.ProcessAsyncExceptionInfo(ex);
        doAnswer(resInfo, null, false);
        return;
      }

      // The connection is checked only after the cache test, so cached files are still served
      // offline.
      if (Web.LastConnected == false)
      {
        doAnswer(new ResultInfo(Result.NoConnected), null, true);
        return;
      }

      Web.SendRequestAsyncArgs args = Web.DownloadFileTryArgs();
      args.requestString = string.Format(URL + "2.0/files/{0}/content?version={1}", file_short_id, version_short.id);
      args.metadata = new NameValueCollection();
      // This path bypasses requestApi, so there is no login check and no 401 or 429 retry here.
      // numAttemps, priority and progress are handed to the download helper instead.
      requestToken(null, (resInfo, token) =>
      {
        if (resInfo.IsOk)
        {
          args.metadata.Add("Authorization", string.Format("Bearer {0}", token));
          args.crcMethod = Web.SendRequestAsyncArgs.CrcEnum.Sha1;
          args.crc = version_short.sha1;
          args.timeout = 0;
          args.progress = progress;
          args.numAttemps = numAttemps;
          args.priority = priority;
          Web.DownloadFileTry(args, download_path, (dresInfo, metadata, sync) =>
          {
            doAnswer(dresInfo, dresInfo.IsOk ? download_path : null, false);
          });
        }
        else
        {
          doAnswer(resInfo, null, false);
        }
      });
    }

    /// <summary>
    /// Downloads a PNG or JPEG thumbnail of the file's listed version into the "_thumb" cache path.
    /// A cached thumbnail is reused only when it is non-empty; an empty one is deleted and fetched
    /// again.
    /// </summary>
    public static void RequestThumbnailDownload(Project project, ItemShort file_short, System.Action<Project, ResultInfo, string> answer, bool pngTrue_jpgFalse, int min_width = 0, int max_width = 0, int min_height = 0, int max_height = 0, Project.CDELink.FileDownloadSrc src = Project.CDELink.FileDownloadSrc.Regular, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
    {
      System.Action<ResultInfo, string> doAnswer = (_resInfo, _path) =>
      {
        if (answer == null)
          return;

        if (answerToMainThread)
        {
          MainThreadActions.Add(() =>
          {
            answer(project, _resInfo, _path);
          });
        }
        else
        {
          answer(project, _resInfo, _path);
        }
      };

      if (project == null)
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Project == null"), null);
        return;
      }

      if (project.IsDisposed)
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Project disposed"), null);
        return;
      }

      if (project.IsLocal)
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Not cloud project"), null);
        return;
      }

      if (file_short == null)
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Box.RequestFileDownload.file == null"), null);
        return;
      }

      if (string.IsNullOrEmpty(file_short.id))
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Box.RequestFileDownload.file.id == null"), null);
        return;
      }

      if (file_short.file_version == null)
      {
        doAnswer(new ResultInfo(Result.ErrorParameter_2, "Box.RequestFileDownload.file.version == null"), null);
        return;
      }

      string download_path = Box.GetCachedFileThumbPath(project.cdesCache, file_short.id, file_short.file_version.id);
      string dir = System.IO.Path.GetDirectoryName(download_path);
      try
      {
        if (!System.IO.Directory.Exists(dir))
        {
          System.IO.Directory.CreateDirectory(dir);
        }
        else
        {
          if (System.IO.File.Exists(download_path))
          {
            // Only a non-empty file counts as cached, unlike full downloads, which accept any
            // existing file.
            long size = new System.IO.FileInfo(download_path).Length;
            if (size > 0)
            {
              doAnswer(ResultInfo.Ok, download_path);
              return;
            }
            else
            {
              // A failed delete is ignored, and the download below still goes ahead.
              try { System.IO.File.Delete(download_path); } catch { }
            }
          }
        }
      }
      catch(Exception ex)
      {
        ResultInfo resInfo = RevisionControl.ProcessAsyncExceptionInfo(ex);
        doAnswer(resInfo, null);
        return;
      }

      if (Web.LastConnected == false)
      {
        doAnswer(new ResultInfo(Result.NoConnected), null);
        return;
      }

      Web.SendRequestAsyncArgs args = Web.DownloadFileTryArgs();
      StringBuilder sb = new StringBuilder();
      sb.Append(string.Format(URL + "2.0/files/{0}/thumbnail.", file_short.id));
      if (pngTrue_jpgFalse)
      {
        sb.Append("png");
      }
      else
      {
        sb.Append("jpg");
      }

      // Only the non-zero limits go into the query, joined by '&'. E.g. min_width 32 and
      // max_height 64 give "?min_width=32&max_height=64", and all zeros give no query at all.
      if (min_width != 0 || max_width != 0 || min_height != 0 || max_height != 0)
      {
        sb.Append("?");
        bool first_param = true;

        if (min_width != 0)
        {
          if (!first_param)
            sb.Append("&");
          sb.Append("min_width=");
          sb.Append(min_width.ToString());
          first_param = false;
        }

        if (max_width != 0)
        {
          if (!first_param)
            sb.Append("&");
          sb.Append("max_width=");
          sb.Append(max_width.ToString());
          first_param = false;
        }

        if (min_height != 0)
        {
          if (!first_param)
            sb.Append("&");
          sb.Append("min_height=");
          sb.Append(min_height.ToString());
          first_param = false;
        }

        if (max_height != 0)
        {
          if (!first_param)
            sb.Append("&");
          sb.Append("max_height=");
          sb.Append(max_height.ToString());
          first_param = false;
        }
      }

      args.requestString = sb.ToString();
      args.metadata = new NameValueCollection();
      requestToken(null, (resInfo, token) =>
      {
        if (resInfo.IsOk)
        {
          args.metadata.Add("Authorization", string.Format("Bearer {0}", token));
          Action<int> download = null;
          // An Ok download that left an empty file is retried after (retry + 1) × 3 seconds, that
          // is 3, 6 and 9 s, for up to three retries. The fourth result is answered as it is, even
          // if the file is still empty. A size that can't be read counts as 1, so that case is not
          // retried.
          download = (retry) =>
          {
            Web.DownloadFileTry(args, download_path, (dresInfo, metadata, sync) =>
            {
              if (dresInfo.IsOk && retry < 3)
              {
                long size = 1;
                try { size = new System.IO.FileInfo(download_path).Length; } catch { }
                if (size == 0)
                {
                  vim.MainThreadActions.Add((retry + 1) * 3, () =>
                  {
                    Log.Write("Box.RequestThumbnailDownload retry:{0}", retry + 1);
                    download(retry + 1);
                  });
                  return;
                }
              }
              doAnswer(dresInfo, dresInfo.IsOk ? download_path : null);
            });
          };
          download(0);
        }
        else
        {
          doAnswer(resInfo, null);
        }
      });
    }

    /// <summary>
    /// Picks the version to download and then calls RequestFileDownloadInt, whose callback runs off
    /// the main thread, and posts the final answer as requested. With no version_id, it takes the
    /// current version from RequestFileInfo. With a version_id, it looks that id up in the version
    /// list. If the id isn't listed, or the list returns NotFound, it falls back to the file info
    /// and goes on only when the current version has that id.
    /// </summary>
    public static void RequestFileDownload(Project project, string file_id, string version_id, System.Action<Project, ResultInfo, string, string, Box.FileVersionShort, ralveto.Project.CDEsCache.FileExt> answer, Project.CDELink.FileDownloadSrc src = Project.CDELink.FileDownloadSrc.Regular, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
    {
      System.Action<ResultInfo, string, string, Box.FileVersionShort, ralveto.Project.CDEsCache.FileExt> doAnswer = (resInfo, path, file, file_version, fileExt) =>
      {
        if (answer != null)
        {
          if (answerToMainThread)
          {
            MainThreadActions.Add(() =>
            {
              answer(project, resInfo, path, file, file_version, fileExt);
            });
            return;
          }

          answer(project, resInfo, path, file, file_version, fileExt);
        }
      };

      // A file larger than max_size is answered Ok with every value null, so callers must read a
      // null path on Ok as skipped. E.g. max_size 10000000 with a 12 MB file downloads nothing,
      // while -1 turns the guard off.
      System.Action<Box.FileVersionShort, long, string, ResultInfo> doDownload = (file_version, file_size, download_file_id, parentResInfo) =>
      {
        if (max_size >= 0 && file_size > max_size)
        {
          doAnswer(ResultInfo.Ok, null, null, null, null);
          return;
        }

        RequestFileDownloadInt(project, download_file_id, file_version, (prj, _resInfo, path, fileExt) =>
        {
          // When the metadata came from the cache after an error, a successful download still
          // reports that earlier error, so the caller learns that the metadata step failed.
          if (_resInfo.IsOk && parentResInfo.IsOk == false)
          {
            _resInfo = parentResInfo;
          }

          doAnswer(_resInfo, path, download_file_id, file_version, fileExt);
        }, src, false, timeout, progress, numAttemps, priority);
      };

      // A null checked_version_id accepts whatever version is current. callerResInfo, when given,
      // is the error reported on a mismatch; otherwise ErrorParameter_1 is used.
      System.Action<string, ResultInfo?> doInfoAndDownload = (checked_version_id, callerResInfo) =>
      {
        RequestFileInfo(project, file_id, (prj, resInfo, file) =>
        {
          if (resInfo.IsOk == false)
          {
            // A useCache error that came with a cached file goes on with the cached metadata. Any
            // other error ends here.
            if (file == null || useCache(resInfo) == false)
            {
              doAnswer(resInfo, null, null, null, null);
              return;
            }
          }

          Box.FileVersionShort file_version = file.file_version;
          if (file_version == null)
          {
            string infoMessage = string.Format("File '{0}': description not contain versions info", file_id);
            doAnswer(new ResultInfo(Result.Error, infoMessage), null, null, null, null);
            return;
          }

          if (checked_version_id != null && string.Equals(checked_version_id, file_version.id) == false)
          {
            Log.Write("RequestFileDownload : version_id != file_version.id");
            ResultInfo localResInfo;
            if (callerResInfo != null)
            {
              localResInfo = callerResInfo.Value;
            }
            else
            {
              localResInfo = new ResultInfo(Result.ErrorParameter_1, "unknown version_id");
            }

            doAnswer(localResInfo, null, null, null, null);
            return;
          }

          doDownload(file_version, file.size, file.id, resInfo);
        }, false);
      };

      if (string.IsNullOrEmpty(version_id))
      {
        doInfoAndDownload(null, null);
        return;
      }

      RequestFileVersions(project, file_id, (prj, resInfo, versions) =>
      {
        // A NotFound from the version list is not final, because the file info may still show the
        // requested version as current.
        if (resInfo.IsOk == false)
        {
          // RequestFileVersions passes null versions with every error, so each failure ends up in
          // this branch.
          if (versions == null || useCache(resInfo) == false)
          {
            if (resInfo.res == Result.NotFound)
            {
              doInfoAndDownload(version_id, resInfo);
              return;
            }
            else
            {
              doAnswer(resInfo, null, null, null, null);
              return;
            }
          }
        }

        if (versions == null || versions.entries == null)
        {
          doAnswer(new ResultInfo(Result.Error, "No versions"), null, null, null, null);
          return;
        }

        // Ids are compared with ==, which is exact and case-sensitive.
        Box.FileVersion version = versions.entries.Find(ver => ver.id == version_id);
        if (version == null)
        {
          doInfoAndDownload(version_id, null);
          return;
        }

        doDownload(version, version.size, file_id, resInfo);
      }, false);
    }

    /// <summary>
    /// Checks that the link belongs to this provider and has a file id, then downloads its version
    /// through RequestFileDownload. The inner call answers off the main thread and this wrapper
    /// does the posting, so answer runs once on the thread chosen by answerToMainThread. The prj
    /// handed in by the inner call is replaced by the captured project.
    /// </summary>
    public static void RequestLinkDownload(Project project, Marker.CDELink link, System.Action<Project, ResultInfo, string, string, Box.FileVersionShort, ralveto.Project.CDEsCache.FileExt> answer, Project.CDELink.FileDownloadSrc src = Project.CDELink.FileDownloadSrc.Regular, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
    {
      System.Action<ralveto.Project, ResultInfo, string, string, Box.FileVersionShort, ralveto.Project.CDEsCache.FileExt> doAnswer = (prj, resInfo, path, file, file_version, fileExt) =>
      {
        if (answer != null)
        {
          if (answerToMainThread)
          {
            MainThreadActions.Add(() =>
            {
              answer(project, resInfo, path, file, file_version, fileExt);
            });
            return;
          }

          answer(project, resInfo, path, file, file_version, fileExt);
        }
      };

      if (string.Equals(link.Provider, Box.ExternalServiceName) == false)
      {
        string message = string.Format("Link provider '{0}' != '{1}'", link.Provider, Box.ExternalServiceName);
        doAnswer(project, new ResultInfo(Result.ErrorParameter_2, message), null, null, null, null);
        return;
      }

      if (string.IsNullOrEmpty(link.FileId))
      {
        string message = string.Format("File id is empty");
        doAnswer(project, new ResultInfo(Result.ErrorParameter_2, message), null, null, null, null);
        return;
      }

      RequestFileDownload(project, link.FileId, link.VersionId, doAnswer, src, false, timeout, progress, numAttemps, priority, max_size);
    }

    #endregion

    #region MAO

    /// <summary>
    /// False for a null, disposed or local project. The mao helpers then silently do nothing or
    /// report false.
    /// </summary>
    private static bool isProjectOk(Project project)
    {
      if (project == null)
        return false;

      if (project.IsDisposed)
        return false;

      if (project.IsLocal)
        return false;

      return true;
    }

    /// <summary>
    /// Sets the mao flag on every listed folder and file row in one committed transaction. An id
    /// with no cached row gets a bare row without a body. A null list is skipped, and a duplicate
    /// id is simply written twice.
    /// </summary>
    public static void SetMAO(Project project, List<string> folders, List<string> files, bool value)
    {
      if (isProjectOk(project) == false)
        return;

      Project.CDEsCache cdes_cache = project.cdesCache;
      cdes_cache.try_transaction_commit(dbc =>
      {
        if (folders != null)
        {
          foreach (var folder_id in folders)
          {
            var folder_item = dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row => row.folder_id == folder_id).FirstOrDefault();
            if (folder_item != null)
            {
              folder_item.mao = value;
              dbc.Update(folder_item);
            }
            else
            {
              folder_item = new Project.CDEsCache.boxFolderInfo()
              {
                folder_id = folder_id,
                mao = value
              };
              dbc.Insert(folder_item);
            }
          }
        }

        if (files != null)
        {
          foreach (var file_id in files)
          {
            var file_item = dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row => row.file_id == file_id).FirstOrDefault();
            if (file_item != null)
            {
              file_item.mao = value;
              dbc.Update(file_item);
            }
            else
            {
              file_item = new Project.CDEsCache.boxFileInfo()
              {
                file_id = file_id,
                mao = value
              };
              dbc.Insert(file_item);
            }
          }
        }

        return ResultInfo.Ok;
      });
    }

    /// <summary>
    /// Read-only lookup. A missing row or an unusable project gives false, as does a transaction
    /// that fails before the flag is read.
    /// </summary>
    public static bool IsFolderMAO(Project project, string folder_id)
    {
      bool mao = false;

      if (isProjectOk(project))
      {
        Project.CDEsCache cdes_cache = project.cdesCache;
        cdes_cache.try_transaction_rollback(dbc =>
        {
          string _folder_id = folder_id;
          Project.CDEsCache.boxFolderInfo folder_item = dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row => row.folder_id == _folder_id).FirstOrDefault();
          if (folder_item != null)
          {
            mao = folder_item.mao;
          }
          return ResultInfo.Ok;
        });
      }
      return mao;
    }

    public static bool IsFileMAO(Project project, string file_id)
    {
      bool mao = false;

      if (isProjectOk(project))
      {
        Project.CDEsCache cdes_cache = project.cdesCache;
        cdes_cache.try_transaction_rollback(dbc =>
        {
          string _file_id = file_id;
          Project.CDEsCache.boxFileInfo file_item = dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row => row.file_id == _file_id).FirstOrDefault();
          if (file_item != null)
          {
            mao = file_item.mao;
          }
          return ResultInfo.Ok;
        });
      }

      return mao;
    }

    /// <summary>
    /// Runs the offline sync on the thread pool and reports only the final result. answer may run
    /// on any thread. A failed task is answered with Fail; an exception from answer is only logged.
    /// </summary>
    public static void RequestDownloadFilesMAO(Project project, System.Action<Project, ResultInfo> answer, System.Action<Project, ItemShort, FileVersionShort, ResultInfo, System.Action<bool?>> requestSkip = null, ProgressAsyncInterface progress = null)
    {
      if (answer == null)
        return;

      SystemTasks.Task.Run(() =>
      {
        SystemTasks.Task<TaskDownloadFilesMAO.Res> task = new TaskDownloadFilesMAO().DoAsync(project, requestSkip, progress);
        task.ContinueWith(t =>
        {
          try
          {
            // On a faulted task, t.Result throws an AggregateException, which the catch turns into
            // Fail with that exception's message.
            TaskDownloadFilesMAO.Res res = t.Result;
            answer(res.project, res.resInfo);
          }
          catch (Exception ex)
          {
            Log.Write("{0}", ex.ToString());
            if (t.IsFaulted) answer(project, new ResultInfo(Result.Fail, ex.Message, ex));
          }
        });
      });
    }

    /// <summary>
    /// Wraps either RequestFolderInfo or a plain cache read in a Task whose result bundles the
    /// project, the result and the folder. from_cache reads the stored body without a network call,
    /// and a missing row gives a null folder with the transaction's result.
    /// </summary>
    public class TaskFolderInfo
    {
      public struct Res
      {
        public Project project;
        public ResultInfo resInfo;
        public Folder folder;
      }

      public SystemTasks.Task<Res> DoAsync(Project project, string folder_id, bool from_cache = false)
      {
        TaskCompletionSource<Res> tcs = new TaskCompletionSource<Res>();

        if (from_cache)
        {
          Folder folder = null;
          ResultInfo localResInfo = ResultInfo.Ok;

          if (project == null)
          {
            localResInfo = new ResultInfo(Result.ErrorParameter_2, "Project == null");
          }
          else if (project.IsLocal)
          {
            localResInfo = new ResultInfo(Result.ErrorParameter_2, "Not cloud project");
          }
          else if (project.IsDisposed)
          {
            localResInfo = new ResultInfo(Result.ErrorParameter_2, "Project disposed");
          }
          else
          {
            Project.CDEsCache cdes_cache = project.cdesCache;
            localResInfo = cdes_cache.try_transaction_rollback(dbc =>
            {
              string _folder_id = folder_id;
              Project.CDEsCache.boxFolderInfo folder_item = dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row => row.folder_id == _folder_id).FirstOrDefault();
              if (folder_item != null && !string.IsNullOrEmpty(folder_item.body))
              {
                folder = JsonConvert.DeserializeObject<Folder>(folder_item.body);
              }
              return ResultInfo.Ok;
            });
          }

          tcs.SetResult(new Res()
          {
            project = project,
            resInfo = localResInfo,
            folder = folder
          });
        }
        else
        {
          // answerToMainThread is false, so the task completes on the request's own thread and
          // doesn't depend on the main thread.
          Box.RequestFolderInfo(project, folder_id, (prj, resInfo, folder) =>
          {
            tcs.SetResult(new Res()
            {
              project = prj,
              resInfo = resInfo,
              folder = folder
            });
          }, false);
        }

        return tcs.Task;
      }
    }

    /// <summary>
    /// Same wrapper for one file, over RequestFileInfo or the cached body.
    /// </summary>
    public class TaskFileInfo
    {
      public struct Res
      {
        public Project project;
        public ResultInfo resInfo;
        public File file;
      }

      public SystemTasks.Task<Res> DoAsync(Project project, string file_id, bool from_cache = false)
      {
        TaskCompletionSource<Res> tcs = new TaskCompletionSource<Res>();

        if (from_cache)
        {
          File file = null;
          ResultInfo localResInfo = ResultInfo.Ok;

          if (project == null)
          {
            localResInfo = new ResultInfo(Result.ErrorParameter_2, "Project == null");
          }
          else if (project.IsLocal)
          {
            localResInfo = new ResultInfo(Result.ErrorParameter_2, "Not cloud project");
          }
          else if (project.IsDisposed)
          {
            localResInfo = new ResultInfo(Result.ErrorParameter_2, "Project disposed");
          }
          else
          {
            Project.CDEsCache cdes_cache = project.cdesCache;
            localResInfo = cdes_cache.try_transaction_rollback(dbc =>
            {
              string _file_id = file_id;
              Project.CDEsCache.boxFileInfo file_item = dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row => row.file_id == _file_id).FirstOrDefault();
              if (file_item != null && !string.IsNullOrEmpty(file_item.body))
              {
                file = JsonConvert.DeserializeObject<Box.File>(file_item.body);
              }
              return ResultInfo.Ok;
            });
          }

          tcs.SetResult(new Res()
          {
            project = project,
            resInfo = localResInfo,
            file = file
          });
        }
        else
        {
          Box.RequestFileInfo(project, file_id, (prj, resInfo, file) =>
          {
            tcs.SetResult(new Res()
            {
              project = prj,
              resInfo = resInfo,
              file = file
            });
          }, false);
        }

        return tcs.Task;
      }
    }

    /// <summary>
    /// Task form of RequestFileDownloadInt for one file version. Only file_short.id is read, and
    /// the task completes when that method's callback fires.
    /// </summary>
    public class TaskFileDowload
    {
      public struct Res
      {
        public Project project;
        public ResultInfo resInfo;
        public string path;
        public ralveto.Project.CDEsCache.FileExt fileExt;
      }

      public SystemTasks.Task<Res> DoAsync(Project project, ItemShort file_short, Box.FileVersionShort version_short, Project.CDELink.FileDownloadSrc src = Project.CDELink.FileDownloadSrc.Regular, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
      {
        TaskCompletionSource<Res> tcs = new TaskCompletionSource<Res>();
          Box.RequestFileDownloadInt(project, file_short.id, version_short, (Project prj, ResultInfo resInfo, string path, ralveto.Project.CDEsCache.FileExt fileExt) =>
          {
            tcs.SetResult(new Res()
            {
              project = prj,
              resInfo = resInfo,
              path = path,
              fileExt = fileExt
            });
          }, src, false, timeout, progress, numAttemps, priority);
        

        return tcs.Task;
      }
    }

    /// <summary>
    /// Single-use worker whose fields hold the state of one DoAsync run. It resolves the shortcut
    /// roots, checks every flagged folder and file against the server, collects the files to fetch
    /// in mao_files, and then downloads them all at once. Progress and results come back through a
    /// BlockingCollection fed by the download and cancel callbacks. requestSkip decides about a
    /// failed item: true skips it, null retries it, and false stops the run.
    /// </summary>
    public class TaskDownloadFilesMAO
    {
      public struct Res
      {
        public Project project;
        public ResultInfo resInfo;
      }

      /// <summary>
      /// Messages from callbacks to the loop in DoAsync. Progress names a list index, End also
      /// carries the download result, and UserCancel comes from the cancel listener.
      /// </summary>
      private class QueueItem
      {
        public enum Op
        {
          Progress,
          UserCancel,
          End
        }

        public Op op;
        public int indx = -1;
        public ResultInfo resInfo;
      }

      /// <summary>
      /// Per-file state of the download phase. ended is set when an End arrives and cleared again
      /// when the file is retried.
      /// </summary>
      private class ListItem
      {
        public ItemShort file;
        public ProgressAsync progress;
        public bool ended;
      }
      /// <summary>
      /// task_res is the value that DoAsync returns. Both doAnswer and the download loop write it.
      /// </summary>
      private Project project;
      private Res task_res;

      /// <summary>
      /// Verdict on one fetched item: Ok uses it, Skip drops it, Retry fetches it again, and Exit
      /// ends the run with task_res already set.
      /// </summary>
      private enum ResCheck
      {
        Ok,
        Exit,
        Skip,
        Retry
      }

      private System.Action<Project, ItemShort, FileVersionShort, ResultInfo, System.Action<bool?>> requestSkip;
      private ProgressAsyncInterface progress;
      
      /// <summary>
      /// The skip question currently waiting for the user. It is guarded by tcs_access together
      /// with cancel_request, so a cancel and a user reply can't both complete it.
      /// </summary>
      private System.Threading.Tasks.TaskCompletionSource<bool?> tcs_current;
      private object tcs_access = new object();
      private bool cancel_request = false;

      /// <summary>
      /// Records the final result. With a progress object, a failure after a cancel request is
      /// reported as Cancel, and the progress is marked ended and set to 1. task_res.project is
      /// filled only here.
      /// </summary>
      private void doAnswer(ResultInfo resInfo)
      {
        if (progress != null)
        {
          if (progress.isCancelRequest() && !resInfo.IsOk)
            resInfo = new ResultInfo(Result.Cancel);

          progress.TaskEnded = true;
          progress.set(1);
        }

        task_res = new Res()
        {
          project = project,
          resInfo = resInfo
        };
      }

      /// <summary>
      /// Returns true on Ok. Otherwise it records the error as the final result and returns false.
      /// </summary>
      private bool check(ResultInfo resInfo)
      {
        if (resInfo.IsOk)
          return true;
        doAnswer(resInfo);
        return false;
      }

      /// <summary>
      /// Judges a folder fetch. A cancel request turns any result into Cancel and exits. A failure
      /// asks requestSkip if it is set; without it, or after a false answer, the run exits with the
      /// error. A success without a folder is a Skip. Each accepted folder id goes into
      /// processed_folders, so later fetches of it in this run come from the cache.
      /// </summary>
      private async SystemTasks.Task<ResCheck> checkAndRegister(ItemShort item_short, TaskFolderInfo.Res res)
      {
        if (progress?.isCancelRequest() ?? false)
          res.resInfo.res = Result.Cancel;
        if (res.resInfo.res == Result.Cancel)
        {
          check(res.resInfo);
          return ResCheck.Exit;
        }

        if (res.resInfo.IsOk == false) 
        {
          if (requestSkip != null)
          {
            bool? skip;
            skip = await requestSkipAsync(item_short, null, res.resInfo);
            if (skip == null)
              return ResCheck.Retry;
            if (skip == true)
              return ResCheck.Skip;
          }
        }

        if (check(res.resInfo) == false)
          return ResCheck.Exit;

        if (res.folder == null)
          return ResCheck.Skip;

        if (processed_folders.Contains(res.folder.id) == false)
        {
          processed_folders.Add(res.folder.id);
        }

        return ResCheck.Ok;
      }

      /// <summary>
      /// Same decision for a file fetch, without registering anything.
      /// </summary>
      private async SystemTasks.Task<ResCheck> check(ItemShort item_short, TaskFileInfo.Res res)
      {
        if (progress?.isCancelRequest() ?? false)
          res.resInfo.res = Result.Cancel;
        if (res.resInfo.res == Result.Cancel)
        {
          check(res.resInfo);
          return ResCheck.Exit;
        }

        if (res.resInfo.IsOk == false)
        {
          if (requestSkip != null)
          {
            bool? skip;
            skip = await requestSkipAsync(item_short, null, res.resInfo);
            if (skip == null)
              return ResCheck.Retry;
            if (skip == true)
              return ResCheck.Skip;
          }
        }

        if (check(res.resInfo) == false)
          return ResCheck.Exit;

        return ResCheck.Ok;
      }

      /// <summary>
      /// Adds inc to the progress unless a cancel was requested; in that case it answers the run
      /// with Cancel and returns false. Without a progress object it always returns true. The two
      /// discovery stages each add 0.05, so downloads start at 0.1.
      /// </summary>
      private bool checkProgress(float inc)
      {
        if (progress == null)
          return true;
        if (progress.isCancelRequest())
        {
          doAnswer(new ResultInfo(Result.Cancel));
          return false;
        }
        if (inc != 0)
          progress.inc(inc);
        return true;
      }

      /// <summary>
      /// A folder counts as linked when it is a root itself or has a root among the ancestors in
      /// its path_collection.
      /// </summary>
      private bool checkFolder(Folder folder)
      {
        if (root_folder_ids.ContainsKey(folder.id))
          return true;

        var item_collection = folder.path_collection;
        if (item_collection != null && item_collection.entries != null)
        {
          foreach (var coll_item in item_collection.entries)
          {
            if (root_folder_ids.ContainsKey(coll_item.id))
              return true;
          }
        }
        return false;
      }

      /// <summary>
      /// A file counts as linked only when a root is among its ancestors.
      /// </summary>
      private bool checkFile(Item file)
      {
        var item_collection = file.path_collection;
        if (item_collection != null && item_collection.entries != null)
        {
          foreach (var coll_item in item_collection.entries)
          {
            if (root_folder_ids.ContainsKey(coll_item.id))
              return true;
          }
        }
        return false;
      }

      /// <summary>
      /// Shortcut folders resolved in this run, keyed by id.
      /// </summary>
      private Dictionary<string, ItemShort> root_folder_ids = new Dictionary<string, ItemShort>();
      /// <summary>
      /// Files to download, keyed by id. It is filled first from walked flagged folders and then
      /// from flagged file rows.
      /// </summary>
      private Dictionary<string, ItemShort> mao_files = new Dictionary<string, ItemShort>();
      /// <summary>
      /// processed_folders holds folders already fetched from the server in this run.
      /// processed_mao_folder_ids keeps processMAOFolderAsync from walking a folder twice, e.g. a
      /// flagged folder nested inside another flagged folder.
      /// </summary>
      private HashSet<string> processed_folders = new HashSet<string>();
      private HashSet<string> processed_mao_folder_ids = new HashSet<string>();

      /// <summary>
      /// Walks a folder tree depth-first. It fetches the folder, fetches info for each child file
      /// not yet collected and adds it to mao_files unless skipped, and recurses into child
      /// folders. It returns false only when the whole run must exit.
      /// </summary>
      private async SystemTasks.Task<bool> processMAOFolderAsync(ItemShort mao_folder)
      {
        if (processed_mao_folder_ids.Contains(mao_folder.id))
          return true;

        TaskFolderInfo.Res resFolder = default(TaskFolderInfo.Res);
        ResCheck res_check = ResCheck.Retry;
        while (res_check == ResCheck.Retry)
        {
          // A folder already fetched in this run, such as a shortcut root, is read from the cache
          // instead of the server.
          resFolder = await new TaskFolderInfo().DoAsync(project, mao_folder.id, processed_folders.Contains(mao_folder.id));
          var res2 = await checkAndRegister(mao_folder, resFolder);
          res_check = res2;
          switch (res_check)
          {
            case ResCheck.Exit: return false;
            case ResCheck.Skip: return true;
            default: break;
          }
        }
        // Marked only after a usable fetch, so a skipped folder can still be tried again if it is
        // reached another way.
        processed_mao_folder_ids.Add(mao_folder.id);

        var folder = resFolder.folder;
        // checkAndRegister has already turned a null folder into Skip, so folder is set here.
        if (folder.item_collection != null && folder.item_collection.entries != null)
          foreach (ItemShort item in folder.item_collection.entries)
          {
            if (item.type == "file")
            {
              if (mao_files.ContainsKey(item.id) == false)
              {
                TaskFileInfo.Res resFile = default(TaskFileInfo.Res);
                res_check = ResCheck.Retry;
                while (res_check == ResCheck.Retry)
                {
                  var res1 = await new TaskFileInfo().DoAsync(project, item.id);
                  resFile = res1;
                  var res2 = await check(item, resFile);
                  res_check = res2;
                  switch (res_check)
                  {
                    case ResCheck.Exit: return false;
                    default: break;
                  }
                }

                if (res_check != ResCheck.Skip)
                {
                  // Stores the listing entry rather than the fetched file, so the download uses
                  // the version shown in the folder listing.
                  mao_files.Add(item.id, item);
                }
              }
            }
            else if (item.type == "folder")
            {
              bool res1 = await processMAOFolderAsync(item);
              if (res1 == false)
              {
                return false;
              }
            }
          }
        return true;
      }

      /// <summary>
      /// Errors after which a skipped item loses its mao flag: access denied, unknown version or
      /// not found. A skip after any other error, such as a lost connection, keeps the flag for the
      /// next run.
      /// </summary>
      private bool IsSkipCleanMAO(ResultInfo resInfo)
      {
        return resInfo.res == Result.AccessDenied
          || resInfo.res == Result.ErrorParameter_1
          || resInfo.res == Result.NotFound;
      }
      /// <summary>
      /// Turns the requestSkip callback into a Task. Once a cancel was requested, it answers false
      /// without asking. The callback completes only the question still registered in tcs_current,
      /// so a late reply to a question that a cancel already answered is ignored.
      /// </summary>
      private System.Threading.Tasks.Task<bool?> requestSkipAsync(ItemShort item_short, FileVersionShort file_version, ResultInfo resInfo)
      {
        System.Threading.Tasks.TaskCompletionSource<bool?> tcs = new System.Threading.Tasks.TaskCompletionSource<bool?>();

        lock (tcs_access)
        {
          if (cancel_request)
          {
            tcs.SetResult(false);
            return tcs.Task;
          }
          tcs_current = tcs;
        }

        requestSkip(project, item_short, file_version, resInfo, skip =>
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
      /// Runs the stages in order and returns task_res. Every early return has already recorded its
      /// result through doAnswer or check.
      /// </summary>
      public async SystemTasks.Task<Res> DoAsync(Project project, System.Action<Project, ItemShort, FileVersionShort, ResultInfo, System.Action<bool?>> _requestSkip = null, ProgressAsyncInterface _progress = null)
      {
        this.project = project;
        this.requestSkip = _requestSkip;
        this.progress = _progress;

        // The fields above are set first because doAnswer reads progress and project.
        if (project == null || project.IsLocal) 
        {
          doAnswer(new ResultInfo(Result.ErrorParameter_2, "Not cloud project"));
          return task_res;
        }

        if (project.IsDisposed) 
        {
          doAnswer(new ResultInfo(Result.ErrorParameter_2, "Project disposed"));
          return task_res;
        }

        // A project without links has no box entry either, so it takes the check below.
        var external_links = project.Params.ExternalLinks;
        var box = external_links?.box;
        // With nothing linked, the run ends at once with a default result and downloads nothing.
        if (box == null || box.shortcuts == null || box.shortcuts.Count == 0)
        {
          doAnswer(new ResultInfo());
          return task_res;
        }

        TaskFolderInfo.Res resFolder = default(TaskFolderInfo.Res);
        ResCheck res_check = ResCheck.Retry;
        // Each shortcut's folder is fetched with the skip rules. A skipped shortcut simply adds no
        // root.
        foreach (ProjectExternalLinks.Shortcut shortcut in box.shortcuts)
        {
          ItemShort item_short = new ItemShort()
          {
            type = "folder",
            name = shortcut.name,
            id = shortcut.path_id
          };

          res_check = ResCheck.Retry;
          while (res_check == ResCheck.Retry)
          {
            // Shortcut folders are always fetched from the server here, because from_cache is left
            // false.
            resFolder = await new TaskFolderInfo().DoAsync(project, shortcut.path_id);
            var res1 = await checkAndRegister(item_short, resFolder);
            res_check = res1;
            switch (res_check)
            {
              case ResCheck.Exit: return task_res;
              default: break;
            }
          }

          if (res_check != ResCheck.Skip)
          {
            if (root_folder_ids.ContainsKey(resFolder.folder.id) == false)
            {
              root_folder_ids.Add(resFolder.folder.id, resFolder.folder);
            }
          }
        }

        // If every shortcut was skipped, there is no root to check flagged items against, so the
        // run ends without downloads.
        if (root_folder_ids.Count == 0)
        {
          doAnswer(new ResultInfo());
          return task_res;
        }

        if (checkProgress(0) == false)
          return task_res;

        if (project.IsDisposed)
        {
          doAnswer(new ResultInfo(Result.Error, "Project disposed"));
          return task_res;
        }

        Project.CDEsCache cdes_cache = project.cdesCache;
        List<Project.CDEsCache.boxFolderInfo> mao_folders = null;
        // Only id and body are selected, and every returned row has the flag set.
        ResultInfo resInfo = cdes_cache.try_transaction_rollback(dbc =>
        {
          mao_folders = dbc.Query<Project.CDEsCache.boxFolderInfo>("SELECT folder_info.folder_id AS folder_id, folder_info.body AS body FROM boxFolderInfo folder_info WHERE folder_info.mao == ?", true);
          return ResultInfo.Ok;
        });
        if (resInfo.IsOk == false)
        {
          doAnswer(resInfo);
          return task_res;
        }

        if (mao_folders != null && mao_folders.Count > 0)
        {
          // Flagged folders still under a root, keyed by id. They are walked after this loop, so
          // the checks finish before any download list is built.
          Dictionary<string, ItemShort> verified_folders = new Dictionary<string, ItemShort>();

          foreach (var item in mao_folders)
          {
            ItemShort item_short = new ItemShort() { type = "folder", id = item.folder_id };
            // The cached name only labels the skip question. An unreadable body leaves the name
            // empty.
            if (!string.IsNullOrEmpty(item.body))
            {
              try
              {
                Folder folder = JsonConvert.DeserializeObject<Folder>(item.body);
                item_short.name = folder.name;
              }
              catch { }
            }

            res_check = ResCheck.Retry;
            while (res_check == ResCheck.Retry)
            {
              // Reads from the cache when this folder was already fetched in the run, e.g. a
              // flagged folder that is also a shortcut.
              resFolder = await new TaskFolderInfo().DoAsync(project, item.folder_id, processed_folders.Contains(item.folder_id));
              var res2 = await checkAndRegister(item_short, resFolder);
              res_check = res2;
              switch (res_check)
              {
                case ResCheck.Exit: return task_res;
                default: break;
              }
            }

            // A skipped folder loses its flag only for IsSkipCleanMAO errors.
            if (res_check == ResCheck.Skip)
            {
              if (IsSkipCleanMAO(resFolder.resInfo))
                Box.SetMAO(project, new List<string>() { item.folder_id }, null, false);
              continue;
            }

            Folder folder1 = resFolder.folder;
            if (verified_folders.ContainsKey(folder1.id) == false)
            {
              // A flagged folder that is no longer under any shortcut root has its flag cleared.
              if (checkFolder(resFolder.folder))
                verified_folders.Add(folder1.id, folder1);
              else
                Box.SetMAO(project, new List<string>() { item.folder_id }, null, false);
            }
          }
          if (verified_folders.Count > 0)
          {
            foreach (var item in verified_folders)
            {
              var res1 = await processMAOFolderAsync(item.Value);
              bool res = res1;
              if (res == false)
              {
                return task_res;
              }
            }
          }
        }

        if (checkProgress(0.05f) == false)
          return task_res;

        if (project.IsDisposed)
        {
          doAnswer(new ResultInfo(Result.Error, "Project disposed"));
          return task_res;
        }

        List<Project.CDEsCache.boxFileInfo> mao_files_db = null;
        resInfo = cdes_cache.try_transaction_rollback(dbc =>
        {
          mao_files_db = dbc.Query<Project.CDEsCache.boxFileInfo>("SELECT file_info.file_id AS file_id, file_info.body AS body FROM boxFileInfo file_info WHERE file_info.mao == ?", true);
          return ResultInfo.Ok;
        });
        if (resInfo.IsOk == false)
        {
          doAnswer(resInfo);
          return task_res;
        }

        // Flagged file rows not already collected through a folder are fetched one by one. A
        // skipped file loses its flag for IsSkipCleanMAO errors, and a file outside every root
        // loses it in any case.
        if (mao_files_db != null)
        {
          foreach (var item in mao_files_db)
          {
            if (mao_files.ContainsKey(item.file_id))
              continue;

            ItemShort item_short = new ItemShort() { type = "file", id = item.file_id };
            if (!string.IsNullOrEmpty(item.body))
            {
              try
              {
                File file = JsonConvert.DeserializeObject<File>(item.body);
                item_short.name = file.name;
              }
              catch { }
            }

            TaskFileInfo.Res resFile = default(TaskFileInfo.Res);
            res_check = ResCheck.Retry;
            while (res_check == ResCheck.Retry)
            {
              var res1 = await new TaskFileInfo().DoAsync(project, item.file_id);
              resFile = res1;
              var res2 = await check(item_short, resFile);
              res_check = res2;
              switch (res_check)
              {
                case ResCheck.Exit: return task_res;
                default: break;
              }
            }

            if (res_check == ResCheck.Skip)
            {
              if (IsSkipCleanMAO(resFile.resInfo))
                Box.SetMAO(project, null, new List<string>() { item.file_id }, false);
              continue;
            }

            if (checkFile(resFile.file) == false)
            {
              Box.SetMAO(project, null, new List<string>() { item.file_id }, false);
              continue;
            }

            // Here the fetched File is stored, while the folder walk stores the listing entry.
            // Both carry the file_version used for the download.
            mao_files.Add(item.file_id, resFile.file);
          }
        }

        if (checkProgress(0.05f) == false)
          return task_res;

        // From here on, task_res holds the running result. The first failure or cancel wins, and
        // later ones don't overwrite it.
        task_res = new Res() { resInfo = ResultInfo.Ok };

        if (mao_files.Count > 0)
        {
          int count = mao_files.Count;
          // The downloads share the 0.9 of progress left after the first 0.1. E.g. 4 files give a
          // delta of 0.225, and two files half done plus two finished show 0.1 + 3 × 0.225 =
          // 0.775.
          float delta = 0.9f / count;
          List<ListItem> list = new List<ListItem>(count);

          // The queue moves every callback onto this loop. It is disposed after the loop, and the
          // catch around Add in the cancel listener absorbs a cancel that arrives after that.
          using (BlockingCollection<QueueItem> queue = new BlockingCollection<QueueItem>())
          {
            if (this.progress != null)
              this.progress.AddCancelRequestListener(() =>
              {
                // A pending skip question is first released with false, so a loop awaiting it can
                // go on, and then UserCancel is queued.
                lock (tcs_access)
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
                catch { }
              });

            int i = 0;
            foreach (var item in mao_files)
            {
              int indx = i;
              list.Add(
                new ListItem()
                {
                  file = item.Value,
                  progress = new ProgressAsync(pr =>
                  {
                    // A change in one file's progress only queues a message. The totals are
                    // recomputed in the loop.
                    queue.Add(new QueueItem() { op = QueueItem.Op.Progress, indx = indx });
                  }, false)
                }
              );
              i++;
            }

            // All downloads start at once. Their callbacks run off the main thread, so End
            // messages don't depend on the main thread while this loop waits in Take.
            for (int _i = 0; _i < list.Count; _i++)
            {
              int indx = _i;
              ListItem item = list[indx];
              Box.RequestFileDownloadInt(project, item.file.id, item.file.file_version, (prj, _resInfo, path, fileExt) =>
              {
                queue.Add(new QueueItem() { op = QueueItem.Op.End, indx = indx, resInfo = _resInfo });
              }, Project.CDELink.FileDownloadSrc.Sync, false, 0, item.progress);
            }

            // Loops until every item has ended. A retried item counts as not ended again, so the
            // loop waits for its new End.
            bool met_end = true;
            while (met_end)
            {
              // Take blocks the current thread until a message arrives.
              var queueitem = queue.Take();
              switch (queueitem.op)
              {
                case QueueItem.Op.Progress:
                {
                  // Progress is pushed only while the run is still Ok, and only when it moved by
                  // more than 0.01. Sizes are summed over all files, while the operation reported
                  // is that of the last item in the list.
                  if (task_res.resInfo.IsOk)
                  if (this.progress != null)
                  {
                    float size = 0;
                    long all_size = 0;
                    long ch_size = 0;
                    long item_all_size = 0;
                    long item_ch_size = 0;
                    int operation = 0;
                    foreach (ListItem pr in list)
                    {
                      size += pr.progress.Get();
                      operation = pr.progress.GetOperation(out item_all_size, out item_ch_size);
                      all_size += item_all_size;
                      ch_size += item_ch_size;
                    }
                    size *= delta;
                    size += 0.1f;
                    if (Math.Abs(this.progress.Get() - size) > 0.01f )
                    {
                      this.progress.setOperation(operation, all_size, ch_size);
                      this.progress.set(size);
                    }
                  }
                  break;
                }
                case QueueItem.Op.End: 
                {
                  list[queueitem.indx].ended = true;
                  // A failed download asks requestSkip, unless the failure was a cancel. true
                  // counts the failure as Ok, sets that file's progress to 1 and may clear its
                  // flag. null restarts the download. false, or no requestSkip at all, leaves the
                  // error in place.
                  if (queueitem.resInfo.IsOk == false) 
                  {
                    if (queueitem.resInfo.res != Result.Cancel && requestSkip != null)
                    {
                      var res1 = await requestSkipAsync(list[queueitem.indx].file, list[queueitem.indx].file.file_version, queueitem.resInfo);
                      var skip = res1;
                      if (skip == true)
                      {
                        if (IsSkipCleanMAO(queueitem.resInfo))
                          Box.SetMAO(project, null, new List<string>() { list[queueitem.indx].file.id }, false);
                        queueitem.resInfo = ResultInfo.Ok;
                        list[queueitem.indx].progress.set(1);
                      }
                      else if (skip == null)
                      {
                        int indx = queueitem.indx;
                        ListItem item = list[indx];
                        // The item is reset before the restart, so its progress counts from zero
                        // again and the loop waits for another End.
                        item.ended = false;
                        item.progress.set(0);
                        item.progress.TaskEnded = false;
                        Box.RequestFileDownloadInt(project, item.file.id, item.file.file_version, (prj, _resInfo, path, fileExt) =>
                        {
                          queue.Add(new QueueItem() { op = QueueItem.Op.End, indx = indx, resInfo = _resInfo });
                        }, Project.CDELink.FileDownloadSrc.Sync, false, 0, item.progress);
                      }
                    }
                  }
                  else
                  {
                    list[queueitem.indx].progress.set(1);
                  }
                  // An ended item's result becomes the run's result if nothing has failed yet. The
                  // first failure asks every other download to stop.
                  if (list[queueitem.indx].ended)
                  {  
                    if (task_res.resInfo.IsOk)
                    {
                      task_res.resInfo = queueitem.resInfo;
                      if (task_res.resInfo.IsOk == false)
                        foreach (ListItem item in list)
                        {
                          item.progress.CancelRequest();
                        }
                    }
                  }
                }
                break;

                case QueueItem.Op.UserCancel: 
                {
                  // A cancel after a failure keeps the failure. Otherwise the run becomes Cancel
                  // and every download is asked to stop, while the loop still waits for their End
                  // messages.
                  if (task_res.resInfo.IsOk == false)
                    break;
                  task_res.resInfo = new ResultInfo(Result.Cancel);
                  foreach (ListItem item in list)
                  {
                    item.progress.CancelRequest();
                  }
                }
                break;
              }
              queueitem = null;

              // Counted after every message, so the loop ends right after the last End.
              int count_ended = 0;
              foreach (ListItem item in list)
              {
                if (item.ended)
                  count_ended++;
              }
              if (count_ended == list.Count)
                met_end = false;
            }
          }
        }

        // The final doAnswer fills task_res.project and, with a progress object, turns an error
        // after a cancel into Cancel.
        doAnswer(task_res.resInfo);
        return task_res;
      }
    }

    #endregion

    #region GC

    /// <summary>
    /// One cached download file, with the ids parsed from its name.
    /// </summary>
    private class GCItem
    {
      public FileInfo file;
      public string file_id;
      public string version_id;

    }

    /// <summary>
    /// Deletes cached folder rows outside every shortcut root, then maps cached downloads by name.
    /// Files still referenced leave the map: by content links, by markers, under flagged folders,
    /// or as flagged files in cached folders. Remaining files are deleted when metadata is gone,
    /// the version is stale, or they break the size or age setting. The rest are returned with
    /// their last open date when the total-size limit is on. An exception is logged and ends the
    /// pass.
    /// </summary>
    public static List<Project.GCLastOpenFile> GC(Project project, MarkerAPI marker_api, LoadFullCahceAndGCSettings settings, List<Project.IContent> all_content)
    {
      List<Project.GCLastOpenFile> res = new List<Project.GCLastOpenFile>();

      try
      {
        Project.CDEsCache cdes_cache = project.cdesCache;
        cdes_cache.try_transaction_commit(dbc =>
        {
          HashSet<string> pathIds = new HashSet<string>();
          // With no shortcuts, pathIds stays empty, so every cached folder row that has a body is
          // deleted.
          if (project.Params.ExternalLinks != null
            && project.Params.ExternalLinks.box != null
            && project.Params.ExternalLinks.box.shortcuts != null
            && project.Params.ExternalLinks.box.shortcuts.Count > 0) 
          {
            foreach (var shortcut in project.Params.ExternalLinks.box.shortcuts)
            {
              if (!pathIds.Contains(shortcut.path_id))
                pathIds.Add(shortcut.path_id);
            }
          }

          List<string> clearIds = new List<string>();
          // Ids are gathered first and deleted after the scan, so the deferred query isn't changed
          // while it is being read.
          foreach (var item in dbc.Table<Project.CDEsCache.boxFolderInfo>().Deferred())
          {
            if (item.body != null) 
            {
              Folder folder = JsonConvert.DeserializeObject<Folder>(item.body);
              if (!pathIds.Contains(folder.id)) 
              {
                bool found = false;
                if (folder.path_collection != null && folder.path_collection.entries != null)
                {
                  foreach (var folder_short in folder.path_collection.entries) 
                  {
                    if (pathIds.Contains(folder_short.id)) 
                    {
                      found = true;
                      break;
                    }
                  }
                }

                if (!found)
                {
                  clearIds.Add(item.folder_id);
                }
              }
            }
          }

          foreach (string id in clearIds)
          {
            dbc.Delete<Project.CDEsCache.boxFolderInfo>(id);
          }

          if (clearIds.Count <= 0)
            return new ResultInfo(Result.NotModified, null);

          return ResultInfo.Ok;
        });

        DirectoryInfo fileDir = new DirectoryInfo(Path.Combine(cdes_cache.Folder, Box.ExternalServiceName));
        if (!fileDir.Exists)
          return res;
        FileInfo[] files = fileDir.GetFiles();
        if (files == null)
          return res;
        

        Dictionary<string, GCItem> fileMap = new Dictionary<string, GCItem>();

        foreach (FileInfo fileInfo in files)
        {
          string fileName = fileInfo.Name;
          if (".".Equals(fileName) || "..".Equals(fileName))
            continue;

          // Names are split at the first underscore. A name without one, or ending in one, isn't a
          // cached download and is deleted at once. E.g. "12_34" gives file 12 and version 34,
          // while "12_" is deleted.
          int indx = fileName.IndexOf('_');
          if (indx < 0 || indx == fileName.Length - 1)
          {
            try { fileInfo.Delete(); }
            catch(Exception ex) { Log.Write(ex.ToString()); }
            continue;
          }

          string file_id = fileName.Substring(0, indx);
          string version_id = fileName.Substring(indx + 1, fileName.Length - indx - 1);

          fileMap.Add(fileName, new GCItem() { file = fileInfo, file_id = file_id, version_id = version_id });
        }

        // Each non-empty content line with a link of this provider keeps the cached file of the
        // version currently stored for that file, not the link's own version.
        if (all_content != null) 
        {
          cdes_cache.try_transaction_rollback(dbc =>
          {
            foreach (Project.IContent content in all_content)
            {
              int lineCount = content.Pathes();
              for (int i = 0; i < lineCount; i++)
              {
                if (content.IsEmpty(i))
                  continue;
                Project.CDELink link = content.GetCDELinkByIndex(i);
                if (link == null || link.Provider != ExternalServiceName)
                  continue;
                string file_id = link.FileId;

                var file_item = dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row => row.file_id == file_id).FirstOrDefault();
                if (file_item != null && !string.IsNullOrEmpty(file_item.body))
                {
                  File file = JsonConvert.DeserializeObject<File>(file_item.body);
                  string cache_name = Box.GetCachedFileName(file.id, file.file_version.id);
                  if (fileMap.ContainsKey(cache_name))
                    fileMap.Remove(cache_name);
                }
              }
            }

            return ResultInfo.Ok;
          });
        }

        // Marker links keep files the same way. With UnloadClosedIssuesContent, a file linked from
        // a closed marker is deleted instead, unless an earlier content or marker already took it
        // out of the map.
        if (marker_api != null && marker_api.IsOpen())
        {
          List<Marker> markers;
          marker_api.GetAllLoaded(out markers);
          cdes_cache.try_transaction_rollback(dbc =>
          {
            foreach (Marker marker in markers)
            {
              Marker.CDELinks marker_cdes = marker.cde_links;
              if (marker_cdes == null || marker_cdes.items == null)
                continue;
              foreach (Marker.CDELink link in marker_cdes.items)
              {
                if (link == null || link.Provider != ExternalServiceName)
                  continue;
                string file_id = link.FileId;

                var file_item = dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row => row.file_id == file_id).FirstOrDefault();

                if (file_item != null && !string.IsNullOrEmpty(file_item.body))
                {
                  File file = JsonConvert.DeserializeObject<File>(file_item.body);
                  string cache_name = Box.GetCachedFileName(file.id, file.file_version.id);
                  if (fileMap.ContainsKey(cache_name))
                  {
                    if (settings.UnloadClosedIssuesContent && marker.Status == Marker.StatusEnum.Closed)
                    {
                      GCItem item = fileMap[cache_name];
                      try { item.file.Delete(); }
                      catch(Exception ex) { Log.Write(ex.ToString()); }
                    }
                    fileMap.Remove(cache_name);
                  }
                }
              }
            }

            return ResultInfo.Ok;
          });
        }

        cdes_cache.try_transaction_rollback(dbc =>
        {
          // Flagged folders keep every listed file version of themselves and of all cached
          // subfolders with a body. checked_folder_ids stops repeats and cycles.
          var mao_folder_infos = dbc.Query<Project.CDEsCache.boxFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM boxFolderInfo folder_info WHERE folder_info.mao == ?", true);
          if (mao_folder_infos != null && mao_folder_infos.Count > 0)
          {
            HashSet<string> checked_folder_ids = new HashSet<string>();
            Action<string> checkFolder = null;
            checkFolder = (string folder_id) => 
            {
              if (checked_folder_ids.Contains(folder_id))
                return;
              checked_folder_ids.Add(folder_id);
              var folder_item = dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row => row.folder_id == folder_id).FirstOrDefault();
              if (folder_item != null && !string.IsNullOrEmpty(folder_item.body))
              {
                Box.Folder folder = JsonConvert.DeserializeObject<Box.Folder>(folder_item.body);
                if (folder.item_collection != null && folder.item_collection.entries != null) 
                {
                  foreach (Box.ItemShort item in folder.item_collection.entries) 
                  {
                    if (item.type == "file") 
                    {
                      string cache_name = Box.GetCachedFileName(item.id, item.file_version.id);
                      if (fileMap.ContainsKey(cache_name))
                      {
                        fileMap.Remove(cache_name);
                      }
                    }
                    else if (item.type == "folder") 
                    {
                      checkFolder(item.id);
                    }
                  }
                }
              }
            };
            foreach (var mao_folder in mao_folder_infos) 
            {
              checkFolder(mao_folder.folder_id);
            }
          }
          return ResultInfo.Ok;
        });

        cdes_cache.try_transaction_rollback(dbc =>
        {
          // Flagged files keep their cached download only when they appear in the listing of a
          // cached folder row whose flag is false, and only for the version that listing shows.
          var mao_file_infos = dbc.Query<Project.CDEsCache.boxFileInfo>("SELECT file_info.file_id AS file_id FROM boxFileInfo file_info WHERE file_info.mao == ?", true);
          if (mao_file_infos != null && mao_file_infos.Count > 0)
          {
            var mao_folder_infos = dbc.Query<Project.CDEsCache.boxFolderInfo>("SELECT folder_info.folder_id AS folder_id FROM boxFolderInfo folder_info WHERE folder_info.mao == ?", false);
            if (mao_folder_infos != null && mao_folder_infos.Count > 0)
            {
              HashSet<string> mao_files = new HashSet<string>();
              foreach (var file_item in mao_file_infos)
              {
                mao_files.Add(file_item.file_id);
              }
              Action<string> api = (string folder_id) => 
              {
                var folder_item = dbc.Table<Project.CDEsCache.boxFolderInfo>().Where(row => row.folder_id == folder_id).FirstOrDefault();
                if (folder_item != null && !string.IsNullOrEmpty(folder_item.body))
                {
                  Box.Folder folder = JsonConvert.DeserializeObject<Box.Folder>(folder_item.body);
                  if (folder.item_collection != null && folder.item_collection.entries != null) 
                  {
                    foreach (Box.ItemShort item in folder.item_collection.entries) 
                    {
                      if (item.type == "file" && mao_files.Contains(item.id)) 
                      {
                        string cache_name = Box.GetCachedFileName(item.id, item.file_version.id);
                        if (fileMap.ContainsKey(cache_name))
                        {
                          fileMap.Remove(cache_name);
                        }
                      }
                    }
                  }
                }
              };
              foreach (var mao_folder in mao_folder_infos) 
              {
                api(mao_folder.folder_id);
              }
            }
          }
          return ResultInfo.Ok;
        });

        cdes_cache.try_transaction_rollback(dbc =>
        {
          // Each remaining file is judged against its metadata row. It is deleted when there is no
          // row or body, when the current version differs, when it is over MaxFileSizeMB, or when
          // its last use is older than RemoveBySyncOpenDateDays. E.g. MaxFileSizeMB 50 removes
          // files over 52428800 bytes.
          foreach (KeyValuePair<string, GCItem> pair in fileMap)
          {
            GCItem gc_item = pair.Value;
            bool remove = false;

            var file_item = dbc.Table<Project.CDEsCache.boxFileInfo>().Where(row => row.file_id == gc_item.file_id).FirstOrDefault();
            if (file_item == null || file_item.body == null)
            {
              remove = true;
            }
            else
            {
              File file = JsonConvert.DeserializeObject<File>(file_item.body);
              if (file.file_version.id != gc_item.version_id)
              {
                remove = true;
              }
              else if (settings.cde.EnableMaxFileSize && gc_item.file.Length > settings.cde.MaxFileSizeMB * 1024 * 1024)
              {
                remove = true;
              }
              else if (settings.cde.EnableRemoveBySyncOpenDate)
              {
                DateTime lastOpenDate;
                if (settings.cde.RemoveBySyncOpenDate == 1)
                {
                  //2.RemoveBySyncOpenDate == 1 - manual view.See the last view option
                  lastOpenDate = file_item.opened_at;
                }
                else
                {
                  //3.RemoveBySyncOpenDate == 2, who later - either synchronization or view.
                  lastOpenDate = file_item.opened_at > file_item.synced_at ? file_item.opened_at : file_item.synced_at;
                }

                // E.g. with 30 days, a file last opened 31 days ago is deleted. In mode 2, a sync
                // 5 days ago keeps that same file.
                if ((DateTime.UtcNow - lastOpenDate).TotalDays > settings.cde.RemoveBySyncOpenDateDays)
                {
                  remove = true;
                }
              }
            }

            if (remove)
            {
              try { gc_item.file.Delete(); }
              catch(Exception ex) { Log.Write(ex.ToString()); }
              continue;
            }

            // Kept files are returned only when the total-size limit is on, each with its
            // opened_at for the caller's size trimming.
            if (settings.cde.EnableMaxTempSize)
            {
              res.Add(new Project.GCLastOpenFile() { last_open = file_item.opened_at, file = gc_item.file });
            }
          }
          return ResultInfo.Ok;
        });
      }
      catch (Exception ex)
      {
        Log.Write(ex.ToString());
      }

      return res;
    }

#endregion

    /// <summary>
    /// Scans every cached folder row and returns the first whose child list contains a file with
    /// this id, so the row order decides when several match. A null or empty id returns null
    /// without touching the cache.
    /// </summary>
    public static Folder GetCachedFolderByFileId(Project project, string file_id)
    {
      if (string.IsNullOrEmpty(file_id))
        return null;

      Folder folder = null;

      Project.CDEsCache cdes_cache = project.cdesCache;
      cdes_cache.try_transaction_rollback(dbc =>
      {
        foreach (var item in dbc.Table<Project.CDEsCache.boxFolderInfo>().Deferred())
        {
          if (item.body != null) 
          {
            Folder _folder = JsonConvert.DeserializeObject<Folder>(item.body);
            if (_folder.item_collection != null && _folder.item_collection.entries != null) 
            {
              foreach (var item_coll in _folder.item_collection.entries) 
              {
                if (item_coll.type == "file" && item_coll.id == file_id)
                {
                  folder = _folder;
                  break;
                }
              }
            }
          }

          if (folder != null)
            break;
        }

        return ResultInfo.Ok;
      });

      return folder;
    }
  }
}

/*
 * Tracks crash reports that were sent, returns the server's feedback on them, and keeps a few
 * shared lookups and data holders used by the rest of the static partial class. ErrorReport sends
 * a report in the background, and the reply's id is appended to a JSON id list in a file under the
 * common application data folder. CheckCrashreportAnswer later sends that id list to the server,
 * collects any feedback text, and rewrites or deletes the file. RequestScene gathers a project's
 * content items and passes them to Prj4_requestContent. RequestLinkPresets merges concurrent
 * requests for the same project uuid into one server call. ProjectItem merges cached and cloud
 * snapshots of a project, and Session parses server session JSON, filling in defaults for missing
 * keys.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Text;
using System.Collections.Generic;
using vim;
using ralveto;
using LitJson;
using System.Linq;
using amazon.lib.v2;
using ICSharpCode.SharpZipLib.Zip;
using Amazon.Util;
using Microsoft.Win32;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Holds per-run crash-report sending state in instance fields. Its static members manage
        /// the pending-request file and send error reports.
        /// </summary>
        public class CrashInfo
        {
            public DateTime? lastReportSendTime;             // время отправки последнего отчета о крашДампе
            public int lastSendedEditorPos;                  // позиция, с которой был отправлен лог из файла редактора
            public int lastSendedJournalLine;                // номер записи в журнале, с котором был отправлен лог
            public bool SendEditorLog { get; set; }          // флаг того, что лог из файла редактора был успешно прочитан
            /// <summary>
            /// Builds &lt;CommonApplicationData&gt;/&lt;HostApp.AppName&gt;/crash_req.txt. The
            /// reader (CheckCrashreportAnswer) and the writer (AddCrashreportRequest) both use this
            /// path, so they always agree on the same file. The directory is not created here.
            /// </summary>
            public static string GetCrashReportReqFileName()
            {
                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string filename = Path.Combine(
                                            Path.Combine(
                                                commonAppData,
                                                HostApp.AppName
                                            ),
                                            "crash_req.txt"
                                        );
                return filename;
            }
            /// <summary>
            /// Returns null when there is nothing to report: no file, a parse error, no "ids" key,
            /// or a failed request. It returns an empty string when the file is empty. Otherwise it
            /// returns the non-empty feedback texts, one per line. The result is written from
            /// inside the lambda through the captured answer variable.
            /// </summary>
            public static string CheckCrashreportAnswer()
            {
                string answer = null;
                Try(() =>
                {
                    string filename = GetCrashReportReqFileName();
                    // A missing file means no report is waiting for feedback, so answer stays
                    // null.
                    if (!File.Exists(filename))
                        return Result.OK;
                    JsonData ids;
                    JsonData jData = null;
                    using (StreamReader file = new StreamReader(filename))
                    {
                        string sData = file.ReadToEnd();
                        // An empty file gives "" rather than null, so callers can tell "file
                        // present but empty" apart from "no file".
                        if (sData.Length == 0)
                        {
                            answer = "";
                            return Result.OK;
                        }
                        JsonData jDataOrigin;
                        // A malformed file is logged and left as it is, so the same parse failure
                        // repeats on every later call until something rewrites the file.
                        try
                        {
                            jDataOrigin = JsonMapper.ToObject(sData);
                        }
                        catch (Exception e)
                        {
                            Log.Write("CheckCrashreportAnswer : " + e.Message);
                            return Result.OK;
                        }
                        // The whole "ids" node goes to the server as JSON text under the "ids"
                        // parameter. On a non-OK result the method returns before the file is
                        // touched, so every id stays pending for the next call.
                        if (jDataOrigin.TryGetValue("ids", out ids))
                        {
                            Result res;
                            jData = Web.Request(Web.Methods.statisticsCrashFeedbackBatch, out res, "ids", ids.ToJson());
                            if (res != Result.OK)
                                return res;
                        }
                        else
                            return Result.OK;
                    }

                    JsonData mustKeepIDs = new JsonData(); // если был отправлен ответ или запись по данному отчету устарела, то её можно удалять из списка необработанных
                    // Forcing the array type makes IsArray true and Count zero for an empty list,
                    // which the rewrite check below relies on.
                    mustKeepIDs.SetJsonType(JsonType.Array);
                    StringBuilder sb = new StringBuilder();
                    // Each reply entry either has non-empty feedback, which is appended to the
                    // answer and whose id is dropped, or it stays pending. A pending entry is
                    // dropped anyway if it is older than 14 days. For example, an entry created 20
                    // days ago with no feedback is dropped, and one created 3 days ago keeps its
                    // id.
                    foreach (JsonData data in jData)
                    {
                        string feedback;
                        if (!data.TryGetValue("feedback", out feedback) || string.IsNullOrEmpty(feedback))
                        {
                            string created;
                            DateTime date;
                            // If "created" is missing or does not parse, the age test is skipped
                            // and the entry is kept whenever it has an id. The parsed date is
                            // compared against UtcNow.
                            if (data.TryGetValue("created", out created) && DateTime.TryParse(created, out date))
                            {
                                const int kRemainDays = 14;
                                if ((DateTime.UtcNow - date).TotalDays > kRemainDays)
                                    continue; // если запись устарела, не оставляем её
                            }
                            JsonData jID;
                            // An entry without an "id" cannot be kept, so it is dropped from the
                            // pending list even without feedback.
                            if (data.TryGetValue("id", out jID))
                                mustKeepIDs.Add((int)jID);
                        }
                        else
                            sb.AppendLine(feedback);
                    }

                    // The file is rewritten when ids is not an array, when the kept count differs
                    // from the sent count, or when nothing is kept. Example: 3 ids sent, 1
                    // answered, 2 kept, so 2 != 3 and the file is rewritten with 2 ids. If all 3
                    // are still pending, the counts match and the file is left untouched.
                    if (!ids.IsArray || ids.Count != mustKeepIDs.Count || mustKeepIDs.Count == 0)
                    {
                        // если записей уже нет или все записи успешно обработаны, перезаписываем JSON или удаляем файл
                        try
                        {
                            JsonData updatedData = new JsonData();
                            // When no id is kept, updatedData gets no "ids" key. The delete branch
                            // below runs only if its ToJson text is empty.
                            if (mustKeepIDs.IsArray && mustKeepIDs.Count > 0)
                                updatedData["ids"] = mustKeepIDs;
                            string sData = updatedData.ToJson();
                            if (sData.Length != 0)
                            {
                                using (StreamWriter file = new StreamWriter(filename))
                                {
                                    file.Write(sData);
                                    file.Close();
                                }
                            }
                            else
                            {
                                if (File.Exists(filename))
                                    File.Delete(filename);
                            }
                        }
                        catch { }
                    }

                    // AppendLine puts a newline after every feedback text, including the last one.
                    answer = sb.ToString();
                    return Result.OK;
                });

                return answer;
            }
            /// <summary>
            /// Serialises the read-modify-write in AddCrashreportRequest, so two completed
            /// ErrorReport replies cannot overwrite each other's appended id.
            /// </summary>
            static object crashreportRequestLock = new object();
            /// <summary>
            /// Loads the current id list, appends sID parsed as an int, and writes the whole JSON
            /// back. Example: file {"ids":[5]} and sID "42" give {"ids":[5,42]}. A non-numeric sID
            /// leaves the list unchanged but the file is still rewritten. Duplicate ids are not
            /// checked.
            /// </summary>
            private static void AddCrashreportRequest(string sID)
            {
                lock (crashreportRequestLock)
                {
                    JsonData json;
                    JsonData ids = null;
                    string filename = GetCrashReportReqFileName();
                    if (File.Exists(filename))
                    {
                        using (StreamReader file = new StreamReader(filename))
                        {
                            string sData = file.ReadToEnd();
                            // JsonMapper.ToObject is not wrapped in try here, so a parse exception
                            // leaves this method. The lock is released on the way out.
                            json = JsonMapper.ToObject(sData);
                            json.TryGetValue("ids", out ids);
                        }
                    }
                    else
                        json = new JsonData();

                    // Covers both a new file and a file without an "ids" key. LitJson's Add turns
                    // a fresh JsonData into an array.
                    if (ids == null)
                        ids = new JsonData();

                    int id;
                    if (int.TryParse(sID, out id))
                        ids.Add(id);

                    try
                    {
                        using (StreamWriter file = new StreamWriter(filename))
                        {
                            // StreamWriter truncates the file, so the full JSON, including any
                            // other top-level keys read above, is written each time.
                            json["ids"] = ids;
                            file.Write(json.ToJson());
                            file.Close();
                        }
                    }
                    catch { }
                }
            }
            /// <summary>
            /// Sends the report through Web.RequestAsync and returns Ok as soon as the request is
            /// queued, so Ok does not mean the server accepted it. Result.Unknown comes back only
            /// when building or queuing throws. The server's id is recorded later, from the
            /// callback.
            /// </summary>
            public static ResultInfo ErrorReport(string subject, string body)
            {
                // The shared ErrorMessage is saved and restored after the try/catch, so sending a
                // report on either path never replaces the error text that callers see.
                string prevMessage = ErrorMessage;
                ResultInfo result;
                try
                {
                    // names is a flat list of alternating key and value. Each key must be followed
                    // by its value, or every later pair shifts.
                    List<string> names = new List<string>();

                    names.Add("subject");
                    names.Add(subject);

                    // session_id is added only when the v2 session id is non-empty, so the request
                    // has no empty session parameter.
                    if (!string.IsNullOrEmpty(amazon.lib.v2.RevisionControl.SessionId))
                    {
                        names.Add("session_id");
                        names.Add(amazon.lib.v2.RevisionControl.SessionId);
                    }

                    names.Add("dump");
                    names.Add(body);

                    // The "log" key is paired with the literal value on the following line.
                    names.Add("log");

                    names.Add("empty string");

                    // If the reply has no data or no "id", nothing is recorded, and
                    // CheckCrashreportAnswer will never ask about this report.
                    Web.RequestAsync(Web.Methods.errorReport, (resInfo, jData, CompletedSynchronously) =>
					{
                        // добавляем ID только что отправленной записи в список крашдампов, по которым нужно получить обратную связь
                        string sID;
                        if (jData != null && jData.TryGetValue("id", out sID))
                            AddCrashreportRequest(sID);
                    }, names.ToArray());
                    result = ResultInfo.Ok;
                }
                catch (Exception e)
                {
                    result = new ResultInfo(Result.Unknown, e.Message);
                }
                ErrorMessage = prevMessage;
                return result;
            }

        }

        /// <summary>
        /// One shared instance holds the instance-level send state. The static members of CrashInfo
        /// do not touch it.
        /// </summary>
        public static CrashInfo crashInfo = new CrashInfo();

        /// <summary>
        /// Carries no message or extra data, so only its type tells it apart from other exceptions.
        /// </summary>
        public class UserCancelException : Exception
        {
            public UserCancelException() : base() { }
        }

        /// <summary>
        /// Lets a using block reset ScoreCounter when the scope ends, including when it ends
        /// through an exception.
        /// </summary>
        private class ResetScoreCounter : IDisposable
        {
            public void Dispose()
            {
                ScoreCounter.Reset();
            }
        }

        /// <summary>
        /// Holds a single user id field.
        /// </summary>
        private class RequestCheckState
        {
            public string userId;
        }

        /// <summary>
        /// Collects every content item the scene needs into one list and hands it, with progress,
        /// attempt count and priority, to Prj4_requestContent. A null answer returns at once
        /// because there is nowhere to report to. A project without a v5 scene is reported through
        /// answer synchronously.
        /// </summary>
        public static void RequestScene(
            ralveto.Project prj,
            List<ralveto.Project.CadPart> cadParts, // кадаы, которые нужно загрузить (это те, которые явно выбраны в пайплайне - остальные грузяться через плагин)
            bool textures_hires,
            Action<ResultInfo> answer,
            ProgressAsyncInterface progress = null,
            int numAttemps = -1,
            int priority = 1)
        {
            if (answer == null)
                return;

            //запрос данных для сцены 5-й версии
            if (!prj.IsExistScene())
            {
                answer(new ResultInfo(Result.Unknown, "scene v5 not exist"));
                return;
            }
            // WIN_STD receives both DXT and PVRTC texture sets. Any other runtime receives only
            // the set matching its native format. Example: a non-WIN_STD runtime with PVRTC native
            // gives bDTX false and bPVRTC true.
            bool bDTX = UnityHelper.Runtime == vim.HostApp.Runtime.WIN_STD
                        || UnityHelper.nativeTextureFormat == NativeTextureFormat.DXT;
            bool bPVRTC = UnityHelper.Runtime == vim.HostApp.Runtime.WIN_STD
                          || UnityHelper.nativeTextureFormat == NativeTextureFormat.PVRTC;

            List<ralveto.Project.IContent> content = new List<ralveto.Project.IContent>();

            // Adds one part's files to content. Props, items and base textures are added without
            // null checks, and user props only when present. Hi-res mode adds the hi-res set plus
            // the DXT hi-res set but no PVRTC hi-res set.
            Action<Project.CadPart> addCadPart = cadPart =>
            {
                if (cadPart == null)
                    return;

                content.Add(cadPart.scene_props); // *.dat
                if (cadPart.scene_user_props != null)
                    content.Add(cadPart.scene_user_props);
                content.Add(cadPart.scene_items); // *.ocd2
                content.Add(cadPart.scene_texs);
                if (bDTX) content.Add(cadPart.scene_texs_dxt);
                if (bPVRTC) content.Add(cadPart.scene_texs_pvrtc);
                if (textures_hires)
                {
                    content.Add(cadPart.scene_texs_hires);
                    if (bDTX) content.Add(cadPart.scene_texs_dxt_hires);
                }
            };

            { // загрузка данных пользователя с сервера
                // The user's server-side properties, when present, go first in the list.
                ralveto.Project.Content userContent = prj.UserProps.GetContent(prj, null);
                if (userContent != null)
                    content.Add(userContent);
            }

            { // загружаем свойства проекта
                // For every cad this adds property, user property and body when non-null, then
                // each part's scene_definition. Full part content is added here only when no
                // explicit cadParts list was passed, which is how a null list means "load all
                // parts".
                var cads = prj.Prj4_GetCads();
                foreach (var cad in cads)
                {
                    if (cad.property != null)
                        content.Add(cad.property);

                    if (cad.user_property != null)
                        content.Add(cad.user_property);

                    if (cad.body != null)
                        content.Add(cad.body);
                    
                    var cadparts = prj.Prj5_GetCadParts(cad.id);
                    foreach (var cadpart in cadparts)
                    {
                        content.Add(cadpart.scene_definition);
                        if (cadParts == null)
                            addCadPart(cadpart);
                    }
                }
            }

            // With an explicit list, only those parts get full content, added after all cads in
            // list order. Null entries are skipped by addCadPart.
            if (cadParts != null)
            {
                foreach (var cadPart in cadParts)
                    addCadPart(cadPart);
            }

            { // загружаем вьюпойнты
                // A viewpoint body is included only when it has at least one path, so empty bodies
                // are not requested.
                var vpts = prj.GetViewPoints();
                foreach (ralveto.Project.ViewPoint vpt in vpts)
                {
                    ralveto.Project.IContent body = vpt.Body;
                    if (body != null && body.Pathes() > 0)
                    {
                        content.Add(body);
                    }
                }
            }

            //собираем инфу о ссылках ограничивающих объем сцены:
            var cont = prj.GetContent(ralveto.db.ContentType.mws, null);
            // The mws content, which describes links that bound the scene volume, is appended last
            // when the project has it.
            if (cont != null)
                content.Add(cont);

            // Items are passed in exactly the order they were added above.
            Prj4_requestContent(prj, content, answer, progress, numAttemps, priority);

            return;
        }

        // "{
        //  "count": 0,
        //  "entities": [
        //    {
        //      "id": 0,
        //      "createdAt": "",
        //      "updatedAt": "",
        //      "createdBy": 0,
        //      "updatedBy": 0,
        //      "projectId": "",
        //      "linkType": "",
        //      "linkId": "",
        //      "createdByName": "",
        //      "updatedByName": ""
        //    }
        //  ],
        //  "code": 200
        //}"
        public static void RequestLinkPresets(string prj_uuid, Action<ResultInfo, List<LinkPreset>> answer)
        {
            // A null callback returns without sending any request.
            if (answer == null)
                return;

            // The error is posted through MainThreadActions rather than called directly, so the
            // callback never runs on the caller's stack, the same as on success.
            if (string.IsNullOrEmpty(prj_uuid))
            {
                MainThreadActions.Add(() => answer(new ResultInfo(Result.Unknown, "RequestLinkPresets: Project UUID is empty"), null));
                return;
            }

            // Merges concurrent requests per project uuid. The first caller registers a list and
            // sends the request, and later callers only append their callback. Example: three
            // calls for the same uuid before the reply cause one linkPresetsGetAll call, and all
            // three callbacks receive the same result.
            lock (linkPresetsAnswers)
            {
                if (linkPresetsAnswers.TryGetValue(prj_uuid, out var answers))
                {
                    answers.Add(answer);
                    return;
                }
                linkPresetsAnswers.Add(prj_uuid, new List<Action<ResultInfo, List<LinkPreset>>>() { answer });
            }

            Web.RequestTry(Web.Methods.linkPresetsGetAll, (resInfo, data, _) =>
            {
                List<LinkPreset> presets = null;

                // presets stays null unless the result is OK and the reply has "entities", so
                // callbacks receive null both on failure and on a reply without that key.
                if (resInfo.res == Result.OK && data != null && data.TryGetValue("entities", out var answerData))
                {
                    presets = LinkPreset.ListFromJson(answerData);
                }

                // The waiting list is taken out of the dictionary only when this main-thread
                // action runs. Callers that register between the reply and this moment still get
                // this result.
                MainThreadActions.Add(() =>
                {
                    List<Action<ResultInfo, List<LinkPreset>>> answers = null;

                    lock (linkPresetsAnswers)
                    {
                        if (linkPresetsAnswers.TryGetValue(prj_uuid, out answers))
                        {
                            // Removing the key ends the in-flight state, so the next
                            // RequestLinkPresets for this uuid sends a new request.
                            linkPresetsAnswers.Remove(prj_uuid);
                        }
                    }

                    if (answers != null)
                    {
                        // Callbacks run outside the lock, so a callback may call
                        // RequestLinkPresets again without deadlock. All of them receive the same
                        // presets list instance.
                        foreach (Action<ResultInfo, List<LinkPreset>> a in answers)
                        {
                            a(resInfo, presets);
                        }
                    }
                });
            }, Web.PROJECT_UUID_TAG, prj_uuid);
        }

        /// <summary>
        /// The registry lookup runs once, on WIN_STD or WIN_MATE, the first time this is called.
        /// Later calls return the cached isSPCoreAvalable. On other runtimes the cached value is
        /// returned without any lookup. The value is true when a non-empty "Location" is found
        /// under HKEY_CURRENT_USER, or else under HKEY_LOCAL_MACHINE.
        /// </summary>
        public static bool IsSPCoreAvalable()
        {
            if((HostApp.runtime == HostApp.Runtime.WIN_STD
                || HostApp.runtime == HostApp.Runtime.WIN_MATE)
                && !isSPCoreAvalableChecked)
            {
                // The flag is set before the lookup, so a throwing lookup is also never retried
                // and leaves the result false.
                isSPCoreAvalableChecked = true;
                try
                {
                    string SPLocation = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, @"Software\Daltalia LLC\Beldelin\Editor", "Location");
                    if (string.IsNullOrEmpty(SPLocation))
                    {
                        // второй шанс - проверка в HKEY_LOCAL_MACHINE
                        SPLocation = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Beldelin\Editor", "Location");
                    }
                    isSPCoreAvalable = !string.IsNullOrEmpty(SPLocation);
                }
                catch
                {
                    isSPCoreAvalable = false;
                }
            }
            return isSPCoreAvalable;
        }

        /// <summary>
        /// Shared error text. ErrorReport saves it and restores it around its own work.
        /// </summary>
        public static string ErrorMessage = String.Empty;
        private static string stackTrace = String.Empty;

        /// <summary>
        /// Holds the region node and the path used for an SSO check.
        /// </summary>
        private class SsoState
        {
            public enum Status { INIT, SUCCESS, ERROR };

            public ServerNode region;
            public string path_to_check;
        };
        
        /// <summary>
        /// Holds the check key with a nullable license, so "no license" can be represented apart
        /// from a default license value.
        /// </summary>
        private class SsoLicenseState
        {
            public enum Status { INIT, SUCCESS, ERROR };

            public string check_key;
            public UserInfo.License? license;
        };

        /// <summary>
        /// A HashSet keeps each message string only once, no matter how often it is added.
        /// </summary>
        static HashSet<string> sendedMessages = new HashSet<string>();

        /// <summary>
        /// Holds user profile fields read from server JSON by set.
        /// </summary>
        public class UserDataInfo
        {
            public String email;
            public String firstname;
            public String lastname;
            public String avatar;
            public Boolean receiveemails;
            public Boolean is_employee = false;
            public Boolean pending = false;
            public String twoFactorMethod;

            /// <summary>
            /// Every field except pending is an out argument and is assigned on each call with
            /// whatever TryGetValue returns. pending is only ever set to true, so once a "pending"
            /// role is seen it stays true across later set calls on the same instance.
            /// </summary>
            public void set(JsonData data)
            {
                data.TryGetValue("email", out email);
                data.TryGetValue("firstname", out firstname);
                data.TryGetValue("lastname", out lastname);
                data.TryGetValue("avatar", out avatar);
                data.TryGetValue("receiveemails", out receiveemails);
                data.TryGetValue("is_employee", out is_employee);

                string role;
                data.TryGetValue("role", out role);
                // Calling Equals on the literal avoids a null dereference when "role" is missing,
                // and the match is case-sensitive.
                if ("pending".Equals(role))
                    pending = true;

                data.TryGetValue("twoFactorMethod", out twoFactorMethod);
            }
        }

        /// <summary>
        /// Lists the five user field names, in order, that can be edited.
        /// </summary>
        private static string[] userEditFields = new string[] { "firstname", "lastname", "email", "password", "receiveemails" };

        // выбранные параметры, выбранные при очистке кэша
        public struct ClearCacheOptions
        {
            public Boolean Delete;
            public Boolean ClearDB;
            public Boolean KeepExportSettings;
            public Boolean ClearContent;
            public Boolean ClearCDEsDB;
            public Boolean ClearCDEsContent;
            public Boolean ClearMarkerssDB;
            public Boolean ClearMarkesContent;

            /// <summary>
            /// Appends each set flag's name followed by a space. Example: Delete and ClearDB set
            /// give "Delete ClearDB ". No flags gives "".
            /// </summary>
            public override string ToString()
            {
                StringBuilder str = new StringBuilder();
                if (Delete)
                    str.Append("Delete ");
                if (ClearDB)
                    str.Append("ClearDB ");
                if (KeepExportSettings)
                    str.Append("KeepExportSettings ");
                if (ClearContent)
                    str.Append("ClearContent ");
                if (ClearCDEsDB)
                    str.Append("ClearCDEsDB ");
                if (ClearCDEsContent)
                    str.Append("ClearCDEsContent ");
                if (ClearMarkerssDB)
                    str.Append("ClearMarkerssDB ");
                if (ClearMarkesContent)
                    str.Append("ClearMarkesContent ");
                return str.ToString();
            }
        };
        ///////////////////////////////////////////////////////////////////////////////////////////////
        // журнал записей
        internal static List<LogJournalEntry> logJournal = new List<LogJournalEntry>();
        /// <summary>
        /// Lock object paired with logJournal.
        /// </summary>
        internal static object logJournalLock = new object();
        ///////////////////////////////////////////////////////////////////////////////////////////////

        private static List<ProjectItem> projectsList = new List<ProjectItem>();
        
        /// <summary>
        /// Stays null until a worker is assigned.
        /// </summary>
        private static WorkersQueue.Worker projectsList_worker = null;



        /// <summary>
        /// Maps project uuid to the callbacks waiting for its link presets. A present key means a
        /// request is in flight. The dictionary also serves as the lock for that state.
        /// </summary>
        static Dictionary<string, List<Action<ResultInfo, List<LinkPreset>>>> linkPresetsAnswers = new Dictionary<string, List<Action<ResultInfo, List<LinkPreset>>>>();

        /// <summary>
        /// Readonly lock objects, so every caller always locks the same instance.
        /// </summary>
        private static readonly object requestUpdateUserCapsInfoLock = new object();

        private static readonly object requestCheckTicketLock = new object();

        private static readonly List<Action<ResultInfo>> updateLicensesListeners = new List<Action<ResultInfo>>();


        public partial class ProjectItem
        {
            /// <summary>
            /// Every wrapper property below dereferences Reference, so it must be set before they
            /// are read.
            /// </summary>
            public ralveto.ProjectReference Reference { get; protected internal set; }
            //обертки
            public bool IsCloud { get { return Reference.IsCloudProject(); } }
            public string BucketName { get { return Reference.BucketName; } }
            public string Uri { get { return (!Web.LastConnected || !IsCloud) ? ("file://" + Reference.FilePath) : Reference.BucketName; } }
            /// <summary>
            /// A cloud project is identified by bucket name, a local one by its cache file path.
            /// </summary>
            public string Id { get { return IsCloud ? Reference.BucketName : Reference.FilePath; } }
            public bool HasCache { get { return !string.IsNullOrEmpty(Reference.FilePath); } }

            //и собственные параметры
            public bool IsValidCloud { get { return !string.IsNullOrEmpty(CloudRevizion) && Web.LastConnected; } }
            /// <summary>
            /// A cache counts as valid whenever a cache revision string is present.
            /// </summary>
            public bool IsValidCache { get { return !string.IsNullOrEmpty(CacheRevizion); } }

            public string Title { get; protected internal set; }

            protected internal string cloud_title { get; set; }
            protected internal string cache_title { get; set; }
            protected internal bool cache_title_changed { get; set; }

            public string CloudUUID { get; protected internal set; }
            public string CloudVersion { get; protected internal set; }
            public string CloudRevizion { get; protected internal set; }
            public DateTime CloudCreated { get; protected internal set; }
            public DateTime CloudModified { get; protected internal set; }
            public string SmallPreviewLink { get; protected internal set; }
            protected internal string cloud_trumb { get; set; }
            protected internal string cache_trumb { get; set; }
            protected internal bool cache_trumb_changed { get; set; }
            public ProjectAccess CloudAccess { get; protected internal set; }
            public int CloudLicenseId { get; protected internal set; }
            public UserInfo.UserRole CloudLicenseRole { get; protected internal set; }
            public string CloudOwnerFullName { get; protected internal set; }
            public bool CloudSuspended { get; protected internal set; }
            public bool CloudArchived { get; protected internal set; }
            public bool CloudEnableDelete { get; protected internal set; }
            public bool CloudEnableArchive { get; protected internal set; }
            public bool CloudEnableShare { get; protected internal set; }
            public bool CloudUpdated { get; protected internal set; }
            /// <summary>
            /// Has three states. Offline it is false. Online but not yet updated from the cloud it
            /// is null. Otherwise it is true only for a cloud project that has no valid cloud
            /// revision.
            /// </summary>
            public bool? CloudRemoved { get { return Web.LastConnected ? (!CloudUpdated ? (bool?)null : (IsCloud && !IsValidCloud)) : false; } }

            public string CacheVersion { get; protected internal set; }
            public string CacheRevizion { get; protected internal set; }
            public DateTime CacheCreated { get; protected internal set; }
            public DateTime CacheModified { get; protected internal set; }
            public DateTime CacheLastLoadFull { get; protected internal set; }
            public DateTime CacheLastUpdateDB { get; protected internal set; }
            public ralveto.ProjectParams Parameters { get; private set; }
            /// <summary>
            /// Both Detaching properties read the saved bucket and revision from Parameters, and
            /// only for non-cloud items.
            /// </summary>
            public bool HadBeenDetached { get { return !IsCloud && Parameters != null && !string.IsNullOrEmpty(Parameters.bucketNameBeforeDetaching); } }
            public string IdBeforeDetaching { get { return IsCloud || Parameters == null ? string.Empty : Parameters.bucketNameBeforeDetaching; } }
            public string RevisionBeforeDetaching { get { return IsCloud || Parameters == null ? string.Empty : Parameters.revisionBeforeDetaching; } }
            public int CacheLicenseId { get; protected internal set; }
            public string CacheOwnerFullName { get; protected internal set; }

            protected internal object stamp = null;
            protected internal object cloud_stamp = null;

            // copies only editable fields from other   
            protected internal bool changeFromCache(ProjectItem other)
            {
                // Takes cache-side fields from other and returns whether anything visible changed,
                // so callers can tell whether to refresh.
                bool changed = false;

                // Reference is compared with object.Equals, so a null on either side is handled.
                if (!object.Equals(Reference, other.Reference)) {
                    Reference = other.Reference;
                    changed = true;
                }

                // Title is taken from other only when this item already has a cloud revision.
                if (CloudRevizion != null && !Equals(Title, other.Title))
                {
                    Title = other.Title;
                    changed = true;
                }
                
                // When other has no valid cache, only CacheRevizion is cleared, and the other
                // cache fields keep their old values. changed becomes true only if a revision was
                // actually removed.
                if (!other.IsValidCache)
                {
                    changed |= CacheRevizion != null;
                    CacheRevizion = null;
                    return changed;
                }
                /////////////////////////////
                if (!string.Equals(CacheVersion, other.CacheVersion))
                {
                    CacheVersion = other.CacheVersion;
                    changed = true;
                }
                if (!string.Equals(CacheRevizion, other.CacheRevizion))
                {
                    CacheRevizion = other.CacheRevizion;
                    changed = true;
                }
                if (CacheCreated != other.CacheCreated)
                {
                    CacheCreated = other.CacheCreated;
                    changed = true;
                }
                if (CacheModified != other.CacheModified)
                {
                    CacheModified = other.CacheModified;
                    changed = true;
                }
                if (CacheLastLoadFull != other.CacheLastLoadFull)
                {
                    CacheLastLoadFull = other.CacheLastLoadFull;
                    changed = true;
                }
                if (CacheLastUpdateDB != other.CacheLastUpdateDB)
                {
                    CacheLastUpdateDB = other.CacheLastUpdateDB;
                    changed = true;
                }
                if (Parameters != other.Parameters)
                {
                    Parameters = other.Parameters;
                    changed = true;
                }

                // The displayed title is cache_title when it was changed locally, otherwise
                // cloud_title. Example: cache_title_changed true with cache_title "A" and
                // cloud_title "B" gives Title "A".
                if (!string.Equals(cache_title, other.cache_title) || cache_title_changed != other.cache_title_changed)
                {
                    cache_title = other.cache_title;
                    cache_title_changed = other.cache_title_changed;

                    string title = cloud_title;
                    if (cache_title_changed)
                        title = cache_title;

                    if (!string.Equals(Title, title)) { Title = title; changed = true; }
                }

                // The preview link follows the same rule as the title: the local thumbnail wins
                // only when cache_trumb_changed is set.
                if (!string.Equals(cache_trumb, other.cache_trumb) || cache_trumb_changed != other.cache_trumb_changed)
                {
                    cache_trumb = other.cache_trumb;
                    cache_trumb_changed = other.cache_trumb_changed;

                    string trimb = cloud_trumb;
                    if (cache_trumb_changed)
                        trimb = cache_trumb;

                    if (!string.Equals(SmallPreviewLink, trimb)) { SmallPreviewLink = trimb; changed = true; }
                }

                if (CacheLicenseId != other.CacheLicenseId)
                {
                    CacheLicenseId = other.CacheLicenseId;
                    changed = true;
                }

                if (CacheOwnerFullName != other.CacheOwnerFullName) 
                { 
                    CacheOwnerFullName = other.CacheOwnerFullName; 
                    changed = true; 
                }

                return changed;
            }
            // copies only internal fields from other
            protected internal bool changeFromCloud(ProjectItem other)
            {
                // Takes cloud-side fields from other, updates Title and SmallPreviewLink where no
                // local override exists, and writes changed title, thumbnail, license or owner
                // back into the cached project file.
                bool changed = false;

                if (!string.Equals(CloudUUID, other.CloudUUID))
                {
                    CloudUUID = other.CloudUUID;
                    changed = true;
                }

                if (!string.Equals(CloudVersion, other.CloudVersion))
                {
                    CloudVersion = other.CloudVersion;
                    changed = true;
                }
                if (!string.Equals(CloudRevizion, other.CloudRevizion))
                {
                    CloudRevizion = other.CloudRevizion;
                    changed = true;
                }
                if (CloudCreated != other.CloudCreated)
                {
                    CloudCreated = other.CloudCreated;
                    changed = true;
                }
                if (CloudModified != other.CloudModified)
                {
                    CloudModified = other.CloudModified;
                    changed = true;
                }
                if (CloudAccess != other.CloudAccess)
                {
                    CloudAccess = other.CloudAccess;
                    changed = true;
                }
                if (CloudLicenseId != other.CloudLicenseId)
                {
                    CloudLicenseId = other.CloudLicenseId;
                    changed = true;
                }
                if (CloudLicenseRole != other.CloudLicenseRole)
                {
                    CloudLicenseRole = other.CloudLicenseRole;
                    changed = true;
                }
                if (CloudOwnerFullName != other.CloudOwnerFullName)
                {
                    CloudOwnerFullName = other.CloudOwnerFullName;
                    changed = true;
                }
                if (CloudArchived != other.CloudArchived)
                {
                    CloudArchived = other.CloudArchived;
                    changed = true;
                }
                if (CloudSuspended != other.CloudSuspended)
                {
                    CloudSuspended = other.CloudSuspended;
                    changed = true;
                }
                if (CloudEnableDelete != other.CloudEnableDelete)
                {
                    CloudEnableDelete = other.CloudEnableDelete;
                    changed = true;
                }
                if (CloudEnableArchive != other.CloudEnableArchive)
                {
                    CloudEnableArchive = other.CloudEnableArchive;
                    changed = true;
                }
                if (CloudEnableShare != other.CloudEnableShare)
                {
                    CloudEnableShare = other.CloudEnableShare;
                    changed = true;
                }

                // titleChanged is set only when the new cloud title differs from the cached title,
                // because only then does the cache file need rewriting.
                bool titleChanged = false;
                if (!string.Equals(cloud_title, other.cloud_title))
                {
                    cloud_title = other.cloud_title;
                    if (!this.cache_title_changed)
                    {
                        if (!string.Equals(Title, cloud_title))
                        {
                            Title = cloud_title;
                            // Comparing against cache_title avoids writing a title the cache
                            // already holds.
                            titleChanged = !string.Equals(cloud_title, this.cache_title);
                            changed = true;
                        }
                    }
                }

                bool trumbChanged = false;
                if (!string.Equals(cloud_trumb, other.cloud_trumb))
                {
                    cloud_trumb = other.cloud_trumb;
                    if (!cache_trumb_changed)
                    {
                        if (!string.Equals(SmallPreviewLink, cloud_trumb))
                        {
                            SmallPreviewLink = cloud_trumb;
                            trumbChanged = !string.Equals(cloud_trumb, cache_trumb);
                            changed = true;
                        }
                    }
                }

                // These comparisons use the cloud values just copied above. They also apply when
                // only the cache is out of date and nothing else changed.
                bool changeLicensce = IsValidCache && CacheLicenseId != CloudLicenseId;
                bool changeOwner = IsValidCache && CacheOwnerFullName != CloudOwnerFullName;

                // Write-back needs a local file path. Reference must be non-null here because
                // FilePath is read directly.
                if ((titleChanged || trumbChanged || changeLicensce || changeOwner) && !string.IsNullOrEmpty(Reference.FilePath))
                {
                    // если изменилось название проекта, то пишем это в кэш
                    try
                    {
                        // TryOpen can return null, and then nothing is written. The using block
                        // disposes the project after the updates.
                        ralveto.Project prj = ralveto.Project.TryOpen(Reference.FilePath);
                        if (prj != null)
                        {
                            using (prj)
                            {
                                if (!prj.IsCleared)
                                {
                                    if (titleChanged || trumbChanged)
                                    {
                                        // Runs before the title and thumbnail updates.
                                        prj.Prj4_selectViewerRevision();
                                        if (titleChanged)
                                        {
                                            prj.Prj4_UpdateTitle(cloud_title);
                                        }
                                        if (trumbChanged)
                                        {
                                            prj.Prj4_UpdateTrumbUrl(cloud_trumb);
                                        }
                                    }
                                    if (changeLicensce)
                                    {
                                        // The in-memory cache values are updated only after the
                                        // project call succeeds. This sync does not set changed.
                                        prj.tryUpdateOldCacheLicenceId(CloudLicenseId);
                                        CacheLicenseId = CloudLicenseId;
                                    }
                                    if (changeOwner)
                                    {
                                        prj.tryUpdateOldCacheOwnerFullName(CloudOwnerFullName);
                                        CacheOwnerFullName = CloudOwnerFullName;
                                    }
                                }
                            }
                        }
                    }
                    catch(Exception exc)
                    {
                        // Exceptions are logged and swallowed. The cloud fields already copied
                        // stay in place, and changed is still returned.
                        Log.Write("Work_GetProjectsList.changeFromCloud exception: {0}", exc.ToString());
                    }

                }

                return changed;
            }
        }

        /// <summary>
        /// Parses one login session from server JSON, using defaults for any missing keys.
        /// </summary>
        public struct Session
        {
            public struct Place
            {
                public string Country;
                public string City;

                public Place(JsonData json)
                {
                    // Both fields start as empty strings, so a missing key leaves "" rather than
                    // null.
                    Country = City = string.Empty;

                    string s;
                    if (json.TryGetValue("country", out s))
                    {
                        Country = s;
                    }
                    if (json.TryGetValue("city", out s))
                    {
                        City = s;
                    }
                }
            }
            public struct Other
            {
                public string Os;
                public string User;
                public string Device;

                public Other(JsonData json)
                {
                    // Missing keys leave "" in the matching fields.
                    Os = User = Device = string.Empty;

                    string s;
                    if (json.TryGetValue("os", out s))
                    {
                        Os = s;
                    }
                    if (json.TryGetValue("user", out s))
                    {
                        User = s;
                    }
                    if (json.TryGetValue("device", out s))
                    {
                        Device = s;
                    }
                }
            }

            public string DeviceID;
            public string UUID;
            public DateTime CreatedAt;
            public DateTime UpdatedAt;
            public string Source;
            public string LoginIp;
            public string LastIp;
            public Other other;
            public Place LoginPlace;
            public Place LastPlace;

            /// <summary>
            /// Defaults for missing keys: DeviceID is "Unknown", strings are empty, and dates are
            /// DateTime.MaxValue. The nested structs built with new Other() or new Place() hold
            /// null strings, not "", unless their JSON key exists and the parsing constructor runs.
            /// </summary>
            public Session(JsonData json)
            {
                UUID = string.Empty;
                CreatedAt = UpdatedAt = DateTime.MaxValue;
                Source = LoginIp = LastIp = string.Empty;
                other = new Other();
                LoginPlace = new Place();
                LastPlace = new Place();

                string s;
                if (json.TryGetValue("deviceId", out s))
                {
                    DeviceID = s;
                }
                else
                {
                    DeviceID = "Unknown";
                }
                if (json.TryGetValue("uuid", out s))
                {
                    UUID = s;
                }
                if (json.TryGetValue("createdAt", out s))
                {
                    DateTime d;
                    // A present key with a null or unparseable value keeps the DateTime.MaxValue
                    // default.
                    if ((s != null) && DateTime.TryParse(s, out d))
                    {
                        CreatedAt = d;
                    }
                }
                if (json.TryGetValue("updatedAt", out s))
                {
                    DateTime d;
                    if ((s != null) && DateTime.TryParse(s, out d))
                    {
                        UpdatedAt = d;
                    }
                }
                if (json.TryGetValue("source", out s))
                {
                    Source = s;
                }
                if (json.TryGetValue("loginIp", out s))
                {
                    LoginIp = s;
                }
                if (json.TryGetValue("lastIp", out s))
                {
                    LastIp = s;
                }
                JsonData data;
                if (json.TryGetValue("other", out data))
                {
                    other = new Other(data);
                }
                if (json.TryGetValue("loginPlace", out data))
                {
                    LoginPlace = new Place(data);
                }
                if (json.TryGetValue("lastPlace", out data))
                {
                    LastPlace = new Place(data);
                }
            }
        };

        /// <summary>
        /// Holds the session list together with an app limit value.
        /// </summary>
        public class Sessions
        {
            public List<Session> Lst = new List<Session>();
            public int AppLimit;
        }
    }
}

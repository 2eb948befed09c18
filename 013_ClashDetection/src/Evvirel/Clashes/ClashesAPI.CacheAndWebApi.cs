/*
 * Two nested parts of ClashesAPI are defined here. Cache keeps clash tests, their revisions,
 * customizations and results in a per-project SQLite database, and reconciles a test's local
 * revision with its cloud revision. WebApi talks to the server: it fetches tests page by page,
 * then fetches revisions, customizations and results in batches of up to 32 entries. These batched
 * fetches run concurrently, with at most five requests in flight per call. Lock and unlock
 * requests are sent one batch at a time. Cache needs OpenProject to succeed before any method that
 * uses its project or database connection, and WebApi reads the project uuid from
 * ClashesAPI.Instance.project on every request.
 */
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using amazon.lib;
using LitJson;
using System.Threading.Tasks;
using System;
using System.IO;
using System.Threading;
using System.Text;
using System.Linq;
using SQLite;
using System.Security.Authentication;
using Web = amazon.lib.Web;

namespace Evvirel.Clashes {
    public partial class ClashesAPI {
        private partial class Cache {

            /// <summary>
            /// Add a changes to the existing Customization
            /// </summary>
            /// <param name="origin"></param>
            /// <param name="rev_custom"></param>
            /// <returns></returns>
            public ClashesTestRevision ChangeEditCustomization(ClashesTestRevision origin, ClashesTestRevision rev_custom) {
                // The new revision starts from origin's body, so it keeps origin's identity and
                // other fields; only the customization link and the three customization state
                // GUIDs are replaced below.
                ClashesTestRevision rv = new ClashesTestRevision(origin.body);
                // The customization currently linked to the revision is deleted before a
                // replacement is attached, so the old one does not stay in the database
                // unreferenced.
                Delete(rv.customization);

                var body_cst = rev_custom.customization.body;
                // db_id is reset and a fresh GUID is drawn so the stored customization gets its
                // own identity rather than the one rev_custom's customization already has.
                body_cst.db_id = default(long);
                body_cst.GUID = System.Guid.NewGuid();
                Insert(ref body_cst);

                var cst = new ClashesTestCustomization(body_cst);
                rv.setCustomization(cst);

                // Both links are read after Insert(ref …), so they carry whatever identifiers
                // Insert left in body_cst.
                rv.internal_body.Customization_GUID = body_cst.GUID;
                rv.internal_body.custom_db_id = body_cst.db_id;

                // The three state GUIDs come from rev_custom, so the revision reports the same
                // customization state as the edited revision it was built from.
                rv.internal_body.CustomizationRuleState_GUID = rev_custom.internal_body.CustomizationRuleState_GUID;
                rv.internal_body.CustomizationSelectionState_GUID = rev_custom.internal_body.CustomizationSelectionState_GUID;
                rv.internal_body.CustomizationState_GUID = rev_custom.internal_body.CustomizationState_GUID;
                // Persists the new links and states on the revision row; the revision is passed by
                // ref like the customization body above.
                Update(ref rv.internal_body);
                return rv;
            }
            /// <summary>
            /// Returns the fields of the cloud revision, except for the fields for which changes have already been made.
            /// </summary>
            /// <param name="origin"> The object to clear</param>
            /// <param name="changes"> Fields that had changes</param>
            /// <returns></returns>
            public ClashesTestRevision ClearLocalChanges(ClashesTest origin, out ChangedField changes) {
                // The result is built from the cloud body, but the local revision's own db_id,
                // GUID and customization and result links are written into it. An Update then
                // overwrites the existing local row in place and keeps pointing at the local
                // customization and result rows, instead of creating new ones.
                var body_nw = origin.cloud_revision.body;
                body_nw.db_id = origin.local_revision.internal_body.db_id;
                body_nw.GUID = origin.local_revision.internal_body.GUID;
                body_nw.custom_db_id = origin.local_revision.internal_body.custom_db_id;
                body_nw.Customization_GUID = origin.local_revision.internal_body.Customization_GUID;
                body_nw.result_db_id = origin.local_revision.internal_body.result_db_id;
                body_nw.Result_GUID = origin.local_revision.internal_body.Result_GUID;
                var rv = new ClashesTestRevision(body_nw);
                // changes collects a flag for each field whose state differs between local and
                // cloud, and the caller receives it through the out parameter.
                changes = ChangedField.None;


                // When the states differ, the cloud customization's content is written into the
                // local customization row by giving it the local db_id and GUID. When they match,
                // the local customization object is reused as is.
                if (origin.local_revision.CustomizationState != origin.cloud_revision.CustomizationState) {
                    var body_cst = origin.cloud_revision.customization.body;
                    body_cst.db_id = origin.local_revision.customization.internal_body.db_id;
                    body_cst.GUID = origin.local_revision.customization.internal_body.GUID;
                    Update(ref body_cst);
                    // IsRO is cleared after Update has run, on the body handed to the new
                    // customization object.
                    body_cst.IsRO = false;
                    var cst = new ClashesTestCustomization(body_cst);
                    rv.setCustomization(cst);
                    changes |= ChangedField.Customization;
                } else {
                    rv.setCustomization(origin.local_revision.customization);
                }

                // The result body is not copied here. Instead, the cloud result file is copied
                // over the local result file, and the revision keeps the local result body. If the
                // cloud file is missing, the local file is still deleted and nothing replaces it.
                if (origin.local_revision.ResultState != origin.cloud_revision.ResultState) {
                    var body_local = origin.cloud_revision.result.body;
                    var cloudlink = body_local.FileLocation.FullLocalPath(project);
                    body_local = origin.local_revision.result.body;
                    var locallink = body_local.FileLocation.FullLocalPath(project);
                    if (File.Exists(locallink))
                        File.Delete(locallink);
                    if (File.Exists(cloudlink))
                        File.Copy(cloudlink, locallink, true);
                    var res = new ClashesTestResult(origin.local_revision.result.body);
                    rv.setResult(res);
                    changes |= ChangedField.Result;
                } else {
                    rv.setResult(origin.local_revision.result);
                }

                // Statistics need no copying because body_nw already holds the cloud revision's
                // fields; the state difference is only recorded in the flags.
                if (origin.local_revision.Stat != origin.cloud_revision.Stat) {
                    changes |= ChangedField.Stats;
                }

                // The revision row is written only when at least one field differed. With no
                // differences, rv still carries the cloud body, but the database is left
                // untouched.
                if (changes != ChangedField.None) {
                    Update(ref rv.internal_body);
                }

                return rv;
            }

            /// <summary>
            /// Opening a project and loading the cache from the file
            /// </summary>
            /// <param name="project"></param>
            /// <returns></returns>
            public ResultInfo OpenProject(ralveto.Project project) {
                // Any previously open project and connection are closed first. If OpenDB then
                // fails, project stays null and the error is returned.
                CloseProject();
                // IsRO is taken from the globally loaded project, not from the project argument.
                IsRO = global::LoadedProject.AllChangeOperationsDisabled();
                var res = OpenDB(project.GetProjectReference(), out sqlc);
                if (res.IsOk == false) {
                    return res;
                }
                // project is assigned only after the database opened, so a non-null project
                // implies an open connection.
                this.project = project;
                return ResultInfo.Ok;
            }

            /// <summary>
            /// Close project, close DB connection
            /// </summary>
            public void CloseProject() {
                // project is cleared before the connection is closed.
                this.project = null;
                CloseDB();
            }

            /// <summary>
            /// ParamAsInt, ParamAsString and ParamAsBlob all map the same Param table and differ
            /// only in the type of the value column. A row has to be read back through the class
            /// matching the type it was written with. id is the primary key, so each id holds at
            /// most one row.
            /// </summary>
            [Table("Param")]
            public class ParamAsInt {
                [PrimaryKey]
                public int id { get; set; }
                public int value { get; set; }
            }

            [Table("Param")]
            public class ParamAsString {
                [PrimaryKey]
                public int id { get; set; }
                public string value { get; set; }
            }


            [Table("Param")]
            public class ParamAsBlob {
                [PrimaryKey]
                public int id { get; set; }
                public byte[] value { get; set; }
            }

            /// <summary>
            /// The four row classes below map one table each. The entity content is kept in a byte
            /// array column, and the long ids are auto-incremented by SQLite on insert. The link
            /// columns on tests and revisions hold ids of other rows.
            /// </summary>
            [Table("ClashesTest")]
            public class dbClashesTest {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; }
                public long cloud_rev_id { get; set; }
                public long local_rev_id { get; set; }
                public byte[] body { get; set; }
            }

            [Table("ClashesTestRevision")]
            public class dbClashesTestRevision {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; }
                public long custom_id { get; set; }
                public long result_id { get; set; }
                public byte[] body { get; set; }
            }

            [Table("ClashesTestCustomization")]
            public class dbClashesTestCustomization {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; }
                public byte[] body { get; set; }
            }
            [Table("ClashesTestResult")]
            public class dbClashesTestResult {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; }
                public byte[] body { get; set; }
            }

            public enum ParamType : int {
                ClashesFormat = 1,
                StampSync = 2,
                UserEmailSync = 3,

                SIZE = 32,
            }

        }

        private partial class WebApi {

            /// <summary>
            /// Turns the callback-based Web.RequestTry into an awaitable task through a
            /// TaskCompletionSource. The task completes only when the callback runs; the callback's
            /// third argument is ignored. Cancelling the token calls CancelRequest on the progress
            /// object passed in the request arguments, so cancellation is left to Web to report
            /// through the callback.
            /// </summary>
            private async Task<(ResultInfo, JsonData)> RequestTryAsync(CancellationToken cancellationToken, Web.Methods method, params string[] prms) {
                var tcs = new TaskCompletionSource<(ResultInfo, JsonData)>();
                var progressCancel = new ralveto.ProgressAsync(default(Action<ProgressAsyncInterface>), true);
                cancellationToken.Register(() => { progressCancel.CancelRequest(); });
                var args = new Web.SendRequestAsyncArgs(true) {
                    progress = progressCancel
                };
                Web.RequestTry(method, args, (resInfo, data, sync) => {
                    tcs.SetResult((resInfo, data));
                }, prms);
                return await tcs.Task;
            }

            /// <summary>
            /// Fetches one page of tests changed since prevStampSync. The semaphore is held only
            /// around the network request, so parsing of other pages does not count against the
            /// limit.
            /// </summary>
            private async Task<UpdateTestsResult> UpdatePageTestsAsync(CancellationToken cancellationToken, SemaphoreSlim semaphoreLimit, string prevStampSync, int page) {
                // The result starts as Failed_no_reason and is replaced by the request's outcome.
                var result = new UpdateTestsResult {
                    resInfo = new ResultInfo(Result.Failed_no_reason),
                    Items = new List<UpdateTestItemResult>()
                };
                await semaphoreLimit.WaitAsync();
                var (resInfo, data) = await RequestTryAsync(cancellationToken, Web.Methods.CLASHES_TEST_GET, Web.PROJECT_UUID_TAG,
                            ClashesAPI.Instance.project.Params.uuid, "synchronized", prevStampSync ?? "", "page", page.ToString());
                semaphoreLimit.Release();
                result.resInfo = resInfo;
                if (resInfo.IsOk) {
                    // Each entity yields a test parsed from the whole JSON object, plus its latest
                    // revision GUID and removal flag (any non-zero isRemoved counts as removed).
                    // If parsing throws, the result becomes Failed_to_read, but the items parsed
                    // before the failure stay in Items.
                    try {
                        result.limit = data["limit"].GetInt();
                        result.total = data["total"].GetInt();
                        result.page = data["page"].GetInt();
                        result.LastStampSync = data["synchronized"].GetString();
                        var jarr_items = data["entities"];
                        if (jarr_items != null) {
                            var cnt_items = jarr_items.Count;
                            for (int ics = 0; ics < cnt_items; ics++) {
                                var jobj = jarr_items[ics];
                                var iRes = new UpdateTestItemResult();
                                iRes.RevisionGUID = Utils.fromJson(jobj["latestRevisionUuid"]);
                                iRes.IsRemoved = jobj["isRemoved"].GetInt() != 0;
                                iRes.Test = new SClashesTest();
                                iRes.Test.FromJson(jobj);
                                result.Items.Add(iRes);
                            }
                        }
                        return result;
                    } catch (Exception ex) {
                        Log.Write(ex.ToString());
                        result.resInfo = new ResultInfo(Result.Failed_to_read, ex.Message, ex); ;
                    }
                }
                return result;
            }

            /// <summary>
            /// The semaphore is created per call, so the limit of five concurrent requests applies
            /// within one call and not across calls.
            /// </summary>
            public async Task<UpdateTestsResult> UpdateTestsAsync(CancellationToken cancellationToken, string prevStampSync) {
                var semaphoreLimit = new SemaphoreSlim(5, 5);
                var result = new UpdateTestsResult {
                    resInfo = ResultInfo.Ok,
                    Items = new List<UpdateTestItemResult>()
                };
                {
                    // Page 0 is fetched alone first because its limit and total decide how many
                    // more pages exist. Its result, including LastStampSync, page and total,
                    // becomes the overall result.
                    var get_res = await UpdatePageTestsAsync(cancellationToken, semaphoreLimit, prevStampSync, 0);
                    if (get_res.resInfo.IsOk == false) {
                        result.resInfo = get_res.resInfo;
                        return result;
                    }
                    result = get_res;
                }
                // For example, total 250 and limit 100 give 250/100+1 = 3 pages, and pages 1 and 2
                // are requested. Total 200 also gives 3, so one more page is requested than the
                // exact count.
                var totalpages = result.total / result.limit + 1;
                if (totalpages > 1) {
                    var tasks = new List<Task<UpdateTestsResult>>();
                    for (int ip = 1; ip < totalpages; ip++) {
                        tasks.Add(UpdatePageTestsAsync(cancellationToken, semaphoreLimit, prevStampSync, ip));
                    }
                    // WhenAll returns results in request order, so items are appended in page
                    // order. Items from successful pages are kept even when another page failed,
                    // and only the first failure's ResultInfo is reported.
                    var lasts = await Task.WhenAll(tasks);
                    foreach (var last_res in lasts) {
                        var resInfo = last_res.resInfo;
                        if (resInfo.IsOk) {
                            result.Items.AddRange(last_res.Items);
                        } else if (result.resInfo.IsOk) {
                            result.resInfo = last_res.resInfo;
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Sends one batch as a JSON array of {clashTestUuid, revisionUuid} objects. The
            /// response's "ok" object is keyed by test GUID in Guid.ToString's default format.
            /// </summary>
            private async Task<RequestRevisionsResult> RequestPageRevisionsAsync(CancellationToken cancellationToken, SemaphoreSlim semaphoreLimit,
                List<RequestRevisionItemArg> items) {
                var rev_result = new RequestRevisionsResult {
                    resInfo = new ResultInfo(Result.Failed_no_reason),
                    Items = new List<RequestRevisionItemResult>(),
                };
                var jwriter = new JsonWriter();
                jwriter.WriteArrayStart();
                foreach (var item in items) {
                    jwriter.WriteObjectStart();
                    jwriter.WritePropertyName("clashTestUuid");
                    jwriter.Write(item.TestGUID.ToString());
                    jwriter.WritePropertyName("revisionUuid");
                    jwriter.Write(item.RevisionGUID.ToString());
                    jwriter.WriteObjectEnd();
                }
                jwriter.WriteArrayEnd();
                var entities = jwriter.ToString();
                await semaphoreLimit.WaitAsync();
                var (resInfo, data) = await RequestTryAsync(cancellationToken, Web.Methods.CLASHES_REVISION_GET,
                    Web.PROJECT_UUID_TAG, ClashesAPI.Instance.project.Params.uuid,
                    "entities", entities);
                semaphoreLimit.Release();
                rev_result.resInfo = resInfo;
                if (resInfo.IsOk) {
                    try {
                        // Tests absent from "ok" are dropped without error. A returned revision
                        // whose GUID differs from the requested revision GUID is also dropped, so
                        // Items holds only exact matches.
                        var jarr_entities = data["ok"];
                        if (jarr_entities != null) {
                            foreach (var arg_item in items) {
                                if (jarr_entities.TryGetValue(arg_item.TestGUID.ToString(), out JsonData jarr_item)) {
                                    var item = new RequestRevisionItemResult {
                                        TestGUID = arg_item.TestGUID,
                                        Revision = new SClashesTestRevision()
                                    };
                                    item.Revision.FromJson(jarr_item);
                                    // Test_GUID is set from the request argument after FromJson.
                                    item.Revision.Test_GUID = arg_item.TestGUID;
                                    if (item.Revision.GUID == arg_item.RevisionGUID) {
                                        rev_result.Items.Add(item);
                                    }
                                }
                            }
                        }
                        return rev_result;
                    } catch (Exception ex) {
                        Log.Write(ex.ToString());
                        rev_result.resInfo = new ResultInfo(Result.Failed_to_read, ex.Message, ex); ;
                    }
                }
                return rev_result;
            }

            /// <summary>
            /// Splits the items into batches of 32. For example, 70 items give 70/32 = 2 pages plus
            /// one for the remainder of 6, so batches of 32, 32 and 6. An empty list starts no
            /// request and returns Ok with no items.
            /// </summary>
            public async Task<RequestRevisionsResult> RequestRevisionsAsync(CancellationToken cancellationToken, List<RequestRevisionItemArg> items) {
                var semaphoreLimit = new SemaphoreSlim(5, 5);
                var rev_result = new RequestRevisionsResult {
                    resInfo = ResultInfo.Ok,
                    Items = new List<RequestRevisionItemResult>(),
                };
                {
                    var all_count = items.Count;
                    var pages = all_count / 32;
                    if (all_count % 32 > 0) pages++;

                    var tasks = new List<Task<RequestRevisionsResult>>();
                    int counter = 0;
                    for (int ip = 0; ip < pages; ip++) {
                        var arg_items = new List<RequestRevisionItemArg>();
                        for (int i = 0; i < 32 && counter < all_count; i++, counter++) {
                            arg_items.Add(items[counter]);
                        }
                        tasks.Add(RequestPageRevisionsAsync(cancellationToken, semaphoreLimit, arg_items));
                    }
                    // Merging follows the same rule as UpdateTestsAsync: items from successful
                    // batches are kept and the first failing batch's ResultInfo is reported.
                    var lasts = await Task.WhenAll(tasks);
                    foreach (var last_res in lasts) {
                        var resInfo = last_res.resInfo;
                        if (resInfo.IsOk) {
                            rev_result.Items.AddRange(last_res.Items);
                        } else if (rev_result.resInfo.IsOk) {
                            rev_result.resInfo = last_res.resInfo;
                        }
                    }
                }
                return rev_result;
            }


            /// <summary>
            /// Works like RequestPageRevisionsAsync, with each entry also carrying
            /// customizationUuid. The initial Ok status is overwritten by the request's outcome.
            /// </summary>
            private async Task<RequestCustomizationResult> RequestPageCustomizationAsync(CancellationToken cancellationToken, SemaphoreSlim semaphoreLimit,
                List<RequestCustomizationItemArg> items) {
                var result = new RequestCustomizationResult {
                    resInfo = ResultInfo.Ok,
                    Items = new List<RequestCustomizationItemResult>(),
                };
                var jwriter = new JsonWriter();
                jwriter.WriteArrayStart();
                foreach (var item in items) {
                    jwriter.WriteObjectStart();
                    jwriter.WritePropertyName("clashTestUuid");
                    jwriter.Write(item.TestGUID.ToString());
                    jwriter.WritePropertyName("revisionUuid");
                    jwriter.Write(item.RevisionGUID.ToString());
                    jwriter.WritePropertyName("customizationUuid");
                    jwriter.Write(item.CustomizationGUID.ToString());
                    jwriter.WriteObjectEnd();
                }
                jwriter.WriteArrayEnd();
                var entities = jwriter.ToString();
                await semaphoreLimit.WaitAsync();
                var (resInfo, data) = await RequestTryAsync(cancellationToken, Web.Methods.CLASHES_CUSTOMIZATION_GET,
                    Web.PROJECT_UUID_TAG, ClashesAPI.Instance.project.Params.uuid,
                    "entities", entities);
                semaphoreLimit.Release();
                result.resInfo = resInfo;
                if (resInfo.IsOk) {
                    try {
                        // There is no null check on "ok" here; any exception while reading falls
                        // into the catch below and yields Failed_to_read.
                        var jarr_ok = data["ok"];
                        foreach (var arg_item in items) {
                            if (jarr_ok.TryGetValue(arg_item.TestGUID.ToString(), out JsonData jarr_item)) {
                                var item = new RequestCustomizationItemResult {
                                    TestGUID = arg_item.TestGUID,
                                    RevisionGUID = arg_item.RevisionGUID
                                };
                                // The customization arrives as a Base64 string in "content", which
                                // is decoded to bytes and deserialized. It is kept only if its
                                // GUID matches the requested one.
                                item.Customization = SClashesTestCustomization.Deserialize(Convert.FromBase64String(jarr_item["content"].GetString()));
                                if (item.Customization.GUID == arg_item.CustomizationGUID) {
                                    result.Items.Add(item);
                                }
                            }
                        }
                        return result;
                    } catch (Exception ex) {
                        Log.Write(ex.ToString());
                        result.resInfo = new ResultInfo(Result.Failed_to_read, ex.Message, ex); ;
                    }
                }
                return result;
            }


            /// <summary>
            /// Uses the same batching into groups of 32 and the same merge rule as
            /// RequestRevisionsAsync, here for customizations.
            /// </summary>
            public async Task<RequestCustomizationResult> RequestCustomizationAsync(CancellationToken cancellationToken, List<RequestCustomizationItemArg> items) {
                var semaphoreLimit = new SemaphoreSlim(5, 5);
                var result = new RequestCustomizationResult {
                    resInfo = ResultInfo.Ok,
                    Items = new List<RequestCustomizationItemResult>(),
                };
                {
                    var all_count = items.Count;
                    var pages = all_count / 32;
                    if (all_count % 32 > 0) pages++;

                    var tasks = new List<Task<RequestCustomizationResult>>();
                    int counter = 0;
                    for (int ip = 0; ip < pages; ip++) {
                        var arg_items = new List<RequestCustomizationItemArg>();
                        for (int i = 0; i < 32 && counter < all_count; i++, counter++) {
                            arg_items.Add(items[counter]);
                        }
                        tasks.Add(RequestPageCustomizationAsync(cancellationToken, semaphoreLimit, arg_items));
                    }
                    var lasts = await Task.WhenAll(tasks);
                    foreach (var last_res in lasts) {
                        var resInfo = last_res.resInfo;
                        if (resInfo.IsOk) {
                            result.Items.AddRange(last_res.Items);
                        } else if (result.resInfo.IsOk) {
                            result.resInfo = last_res.resInfo;
                        }
                    }
                }
                return result;
            }


            /// <summary>
            /// Works like RequestPageCustomizationAsync, with each entry also carrying resultUuid.
            /// Each result is deserialized from the Base64 "content" field.
            /// </summary>
            private async Task<RequestResultResult> RequestPageResultAsync(CancellationToken cancellationToken, SemaphoreSlim semaphoreLimit,
                List<RequestResultItemArg> items) {
                var result = new RequestResultResult {
                    resInfo = ResultInfo.Ok,
                    Items = new List<RequestResultItemResult>(),
                };
                var jwriter = new JsonWriter();
                jwriter.WriteArrayStart();
                foreach (var item in items) {
                    jwriter.WriteObjectStart();
                    jwriter.WritePropertyName("clashTestUuid");
                    jwriter.Write(item.TestGUID.ToString());
                    jwriter.WritePropertyName("revisionUuid");
                    jwriter.Write(item.RevisionGUID.ToString());
                    jwriter.WritePropertyName("resultUuid");
                    jwriter.Write(item.ResultGUID.ToString());
                    jwriter.WriteObjectEnd();
                }
                jwriter.WriteArrayEnd();
                var entities = jwriter.ToString();
                await semaphoreLimit.WaitAsync();
                var (resInfo, data) = await RequestTryAsync(cancellationToken, Web.Methods.CLASHES_RESULT_GET,
                    Web.PROJECT_UUID_TAG, ClashesAPI.Instance.project.Params.uuid,
                    "entities", entities);
                semaphoreLimit.Release();
                result.resInfo = resInfo;
                if (resInfo.IsOk) {
                    try {
                        var jarr_ok = data["ok"];
                        foreach (var arg_item in items) {
                            if (jarr_ok.TryGetValue(arg_item.TestGUID.ToString(), out JsonData jarr_item)) {
                                var item = new RequestResultItemResult {
                                    TestGUID = arg_item.TestGUID,
                                    RevisionGUID = arg_item.RevisionGUID
                                };
                                item.Result = SClashesTestResult.Deserialize(Convert.FromBase64String(jarr_item["content"].GetString()));
                                // A result whose GUID differs from the requested result GUID is
                                // dropped without error.
                                if (item.Result.GUID == arg_item.ResultGUID) {
                                    result.Items.Add(item);
                                }
                            }
                        }
                        return result;
                    } catch (Exception ex) {
                        Log.Write(ex.ToString());
                        result.resInfo = new ResultInfo(Result.Failed_to_read, ex.Message, ex); ;
                    }
                }
                return result;
            }


            /// <summary>
            /// Uses the same batching into groups of 32 and the same merge rule as
            /// RequestRevisionsAsync, here for results.
            /// </summary>
            public async Task<RequestResultResult> RequestResultAsync(CancellationToken cancellationToken, List<RequestResultItemArg> items) {
                var semaphoreLimit = new SemaphoreSlim(5, 5);
                var result = new RequestResultResult {
                    resInfo = ResultInfo.Ok,
                    Items = new List<RequestResultItemResult>(),
                };
                {
                    var all_count = items.Count;
                    var pages = all_count / 32;
                    if (all_count % 32 > 0) pages++;

                    var tasks = new List<Task<RequestResultResult>>();
                    int counter = 0;
                    for (int ip = 0; ip < pages; ip++) {
                        var arg_items = new List<RequestResultItemArg>();
                        for (int i = 0; i < 32 && counter < all_count; i++, counter++) {
                            arg_items.Add(items[counter]);
                        }
                        tasks.Add(RequestPageResultAsync(cancellationToken, semaphoreLimit, arg_items));
                    }
                    var lasts = await Task.WhenAll(tasks);
                    foreach (var last_res in lasts) {
                        var resInfo = last_res.resInfo;
                        if (resInfo.IsOk) {
                            result.Items.AddRange(last_res.Items);
                        } else if (result.resInfo.IsOk) {
                            result.resInfo = last_res.resInfo;
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Sends the GUIDs as JSON string arrays of up to 32 each, one request at a time, and
            /// stops at the first failure. Batches sent before a failure are not rolled back, and
            /// the failing ResultInfo is returned.
            /// </summary>
            public async Task<ResultInfo> RequestLockAsync(CancellationToken cancellationToken, List<Guid> testGUIDs) {
                var cnt_all = testGUIDs.Count;
                // This can count one page too many. For example, 64 GUIDs give 3, but the counter
                // < cnt_all condition ends the loop after two full batches, so no empty request is
                // sent. An empty list sends nothing and returns Ok.
                var pages = cnt_all / 32 + 1;
                int counter = 0;
                var resInfo = ResultInfo.Ok;
                for (int ip = 0; ip < pages && resInfo.IsOk && counter < cnt_all; ip++) {
                    var jwriter = new JsonWriter();
                    jwriter.WriteArrayStart();
                    for (int i = 0; i < 32 && counter < cnt_all; i++, counter++) {
                        jwriter.Write(testGUIDs[counter].ToString());
                    }
                    jwriter.WriteArrayEnd();
                    var entities = jwriter.ToString();

                    var (_resInfo, _) = await RequestTryAsync(cancellationToken, Web.Methods.CLASHES_TEST_LOCK,
                        Web.PROJECT_UUID_TAG, ClashesAPI.Instance.project.Params.uuid,
                        "entities", entities);
                    resInfo = _resInfo;
                }
                return resInfo;
            }

            /// <summary>
            /// Follows the same sequential batching and early stop as RequestLockAsync, and sends
            /// force as "1" or "0" with every batch.
            /// </summary>
            public async Task<ResultInfo> RequestUnLockAsync(CancellationToken cancellationToken, bool force, List<Guid> testGUIDs) {
                var cnt_all = testGUIDs.Count;
                var pages = cnt_all / 32 + 1;
                int counter = 0;
                var resInfo = ResultInfo.Ok;
                for (int ip = 0; ip < pages && resInfo.IsOk && counter < cnt_all; ip++) {
                    var jwriter = new JsonWriter();
                    jwriter.WriteArrayStart();
                    for (int i = 0; i < 32 && counter < cnt_all; i++, counter++) {
                        jwriter.Write(testGUIDs[counter].ToString());
                    }
                    jwriter.WriteArrayEnd();
                    var entities = jwriter.ToString();

                    var (_resInfo, _) = await RequestTryAsync(cancellationToken, Web.Methods.CLASHES_TEST_UNLOCK,
                        Web.PROJECT_UUID_TAG, ClashesAPI.Instance.project.Params.uuid, "force", force ? "1" : "0",
                        "entities", entities);
                    resInfo = _resInfo;
                }
                return resInfo;
            }

        }
    }
}

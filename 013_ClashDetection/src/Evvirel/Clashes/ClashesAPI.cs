/*
 * Keeps an in-memory set of clash tests (mapClashesTests) in step with a web service and a local
 * cache database, and sends edits for single tests back to the server. doUpdateAsync reads the
 * sync stamp from the cache and asks the server for tests changed since that stamp. It then
 * downloads revisions, customizations and results only where their GUIDs differ from what is
 * already in memory, and applies the staged copies to the live objects with add, remove and change
 * notifications. Commit, archive, lock and the head-field setters each send one request and then,
 * by default, reuse doUpdateAsync to pull the outcome. opUpdate serializes updates: the web
 * semaphore is held from the start of an update until endUpdate runs on the main thread, and
 * requests that arrive meanwhile are merged into one extra round.
 */
using amazon.lib;
using LitJson;
using SQLite;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI {

        static private ClashesAPI instance = new ClashesAPI();

		private const float WAIT_FOR_SCREENSHOT_IN_SEC = 2.0f;
		private static EventedProperty<RectOffsetStruct> cameraConnection;

		private const int screenshotWidth = 1536;
		private const int screenshotHeight = 1152;

		private bool currentTestChanged;
        System.Action doTestsAction;
        int actionsSleepCounter;

        /// <summary>
        /// Created in opUpdate and disposed and set to null in endUpdate, so a non-null value means
        /// an update cycle is in flight; opUpdate uses it as that busy flag.
        /// </summary>
        CancellationTokenSource UpdateCancellation;
        /// <summary>
        /// Lives for one whole update cycle, including any extra rounds started by endUpdate, and
        /// is disposed only when the cycle ends.
        /// </summary>
        CollectActions UpdateCollectActions;
        /// <summary>
        /// Set when an update is requested while one is running; endUpdate then starts one more
        /// round instead of finishing, so several requests arriving during a round collapse into a
        /// single rerun.
        /// </summary>
        bool updateRequered;
        /// <summary>
        /// Holds the server stamp passed with the request that was deferred by updateRequered.
        /// </summary>
        string updateRequeredServerStamp;

        bool inited;
        public const string FileIdend = "RClashTests";
        public const int FileVersionMajor = 1;
        public const int FileVersionMinor = 0;

        /// <summary>
        /// Acts only when the given test is the one currently open. When asked to flush, pending
        /// edits of a writable current result are written before CloseTest, and listeners are
        /// notified after closing. doRestoreAsync calls this without flushing, so edits of the open
        /// result are not written before the restore replaces that test's local revision.
        /// </summary>
        void tryCloseCurrentTest(ClashesTest existTest, bool isFlushChanges = false) {
            if (existTest != null && currentTest == existTest) {
                if (isFlushChanges && currentResult != null && !currentResult.IsRO) {
                    currentResult.FlushChanges();
                }
                CloseTest();
                postCurrentTestChanged();
            }
        }

        /// <summary>
        /// Uses no cancellation token. The commit-style operations below call this overload for
        /// their follow-up refresh, so that refresh cannot be cancelled through the operation's own
        /// token.
        /// </summary>
        Task<ResultInfo> doUpdateAsync() { return doUpdateAsync(CancellationToken.None); }
        /// <summary>
        /// Builds staged ClashesTest copies in updateTests and downloads into them only what
        /// changed; live objects in mapClashesTests are touched only after the cache transaction
        /// succeeds. A failure at any network step returns that step's ResultInfo and leaves memory
        /// unchanged.
        /// </summary>
        async Task<ResultInfo> doUpdateAsync(CancellationToken cancellationToken) {
            // read saved cache

            var updateTests = new Dictionary<Guid, ClashesTest>();
            string stampSync = null;
            string userEmailSync = null;
            // The stamp is read inside a transaction that is rolled back, because this step only
            // reads from the cache.
            ResultInfo res = cache.try_transaction_rollback(dbc => {
                ClashesAPICache.cacheTest.getStamp(dbc, out stampSync, out userEmailSync);
                return ResultInfo.Ok;
            }, false);
            // A cache read failure stops the update before any network request is made.
            if (!res.IsOk) return res;

            var Token = cancellationToken;

            // update from web by stamp

            WebApi.UpdateTestsResult updateTestsResult = await web.UpdateTestsAsync(Token, stampSync);
            if (!updateTestsResult.resInfo.IsOk) return updateTestsResult.resInfo;

            // next by revisions for need update, sample result revisions and customization

            var revisionsArg = new List<WebApi.RequestRevisionItemArg>();
            var customsArg = new List<WebApi.RequestCustomizationItemArg>();
            var resultsArg = new List<WebApi.RequestResultItemArg>();

            // Removed items are skipped here and handled after the cache transaction. If a GUID
            // appears more than once, the first non-removed occurrence wins because of the
            // ContainsKey check.
            foreach (var it in updateTestsResult.Items) {
                if (!it.IsRemoved && !updateTests.ContainsKey(it.Test.GUID)) {

                    // test no exist

                    var t = new ClashesTest(it.Test);
                    updateTests.Add(it.Test.GUID, t);
                    mapClashesTests.TryGetValue(it.Test.GUID, out var eTest);
                    // A revision is requested only when the in-memory copy does not already hold
                    // it. For a test not yet in memory, eTest is null, so null is compared with
                    // the server GUID, the test is unequal, and it is queued.
                    if (eTest?.cloud_revision?.GUID != it.RevisionGUID) {
                        revisionsArg.Add(new WebApi.RequestRevisionItemArg() { TestGUID = it.Test.GUID, RevisionGUID = it.RevisionGUID });
                    }
                }
            }

            if (revisionsArg.Count > 0) {
                WebApi.RequestRevisionsResult requestRevisionsResult = await web.RequestRevisionsAsync(Token, revisionsArg);
                if (!requestRevisionsResult.resInfo.IsOk) return requestRevisionsResult.resInfo;

                // Response items are matched back to staged tests by TestGUID; any item whose GUID
                // is not staged is ignored.
                foreach (var it in requestRevisionsResult.Items) {
                    // update need info

                    if (updateTests.TryGetValue(it.TestGUID, out var t)) {
                        t.setCloudRevision(new ClashesTestRevision(it.Revision));

                        // The in-memory test's current customization and result are the baseline,
                        // so payloads whose GUID is unchanged are not downloaded again.
                        ClashesTestCustomization cCust = null;
                        ClashesTestResult cRes = null;
                        ClashesTest eTest;
                        if (this.mapClashesTests.TryGetValue(t.GUID, out eTest)) {
                            cCust = eTest.cloud_revision?.customization;
                            cRes = eTest.cloud_revision?.result;
                        }

                        // Guid.Empty means the revision has no customization, so nothing is
                        // requested. A test new to memory has cCust null and is queued whenever
                        // the revision names a customization.
                        if (cCust?.GUID != it.Revision.Customization_GUID && it.Revision.Customization_GUID != Guid.Empty) {
                            customsArg.Add(new WebApi.RequestCustomizationItemArg() { TestGUID = t.GUID, RevisionGUID = it.Revision.GUID, CustomizationGUID = it.Revision.Customization_GUID });
                        }
                        // Same rule for the result: Guid.Empty is skipped, and a differing or
                        // missing in-memory result is queued.
                        if (cRes?.GUID != it.Revision.Result_GUID && it.Revision.Result_GUID != Guid.Empty) {
                            resultsArg.Add(new WebApi.RequestResultItemArg() { TestGUID = t.GUID, RevisionGUID = it.Revision.GUID, ResultGUID = it.Revision.Result_GUID });
                        }
                    }
                }
            }

            if (customsArg.Count > 0) {
                WebApi.RequestCustomizationResult requestCustomizationResult = await web.RequestCustomizationAsync(Token, customsArg);
                if (!requestCustomizationResult.resInfo.IsOk) return requestCustomizationResult.resInfo;

                foreach (var it in requestCustomizationResult.Items) {
                    // update rev custom

                    if (updateTests.TryGetValue(it.TestGUID, out var t)) {
                        // cloud_revision is set here because a customization request is queued
                        // only for a test whose revision was assigned just before it.
                        t.cloud_revision.setCustomization(new ClashesTestCustomization(it.Customization));
                    }
                }
            }

            if (resultsArg.Count > 0) {
                WebApi.RequestResultResult requestResultResult = await web.RequestResultAsync(Token, resultsArg);
                if (!requestResultResult.resInfo.IsOk) return requestResultResult.resInfo;

                foreach (var it in requestResultResult.Items) {
                    // update rev result

                    if (updateTests.TryGetValue(it.TestGUID, out var t)) {
                        t.cloud_revision.setResult(new ClashesTestResult(it.Result));
                    }
                }
            }

            // write to cache

            var changed = new Dictionary<ClashesTest, ChangedField>();
            // Live objects are changed only when this commit transaction reports success;
            // otherwise its failure is returned and memory is left as it was.
            res = cache.try_transaction_commit(dbc => {
                return ResultInfo.Ok; }, false);
            if (res.IsOk) {
                foreach (var it in updateTestsResult.Items) {
                    // A test is dropped only when the server marks it removed, the same batch has
                    // no live entry for it, and it exists in memory.
                    if(it.IsRemoved && !updateTests.ContainsKey(it.Test.GUID) && mapClashesTests.TryGetValue(it.Test.GUID, out var rm)) {
                        removeClashTest(rm.GUID);
                        postRemovedTest(rm);
                    }
                }

                foreach (var it in updateTests) {
                    var t = it.Value;
                    if (mapClashesTests.TryGetValue(t.GUID, out var eTest)) {
                        // An existing test is updated in place rather than replaced, so the object
                        // kept in mapClashesTests stays the same instance.
                        eTest.setBody(t.body);
                        eTest.setCloudRevision(t.cloud_revision);
                        // When the local revision changes, its customization and result are
                        // re-baselined to the new revision so later edits are measured from that
                        // starting state.
                        if (eTest.local_revision != t.local_revision) {
                            eTest.setLocalRevision(t.local_revision);

                            // here initialize to start state if was changed
                            if(eTest.local_revision != null) {
                                eTest.local_revision.customization.setRevisionStartState(eTest.local_revision);
                                eTest.local_revision.result.setRevisionStartState(eTest.local_revision);
                            }
                        } else if( eTest.local_revision != null && eTest.local_revision.customization.revision == null && !eTest.local_revision.customization.IsRO) {
                            // this is initialize state if is not initialized by some reason - saved to cache before
                            eTest.local_revision.customization.setRevisionStartState(eTest.local_revision);
                            eTest.local_revision.result.setRevisionStartState(eTest.local_revision);
                        }

                    } else if(t.cloud_revision?.customization != null) {
                        // not saved yet - but check it has custom & result
                        if (t.cloud_revision?.result != null) {
                            if (t.local_revision != null) {
                                t.local_revision.customization.setRevisionStartState(t.local_revision);
                                t.local_revision.result.setRevisionStartState(t.local_revision);
                            }
                            addClashTest(t);
                            postAddedTest(t);
                        }
                    }
                }

                foreach (var it in changed) {
                    postChangedTest(it.Key, it.Value);
                }
                // Runs once after all adds, removes and changes have been applied.
                checkVisible();
            }
            return res;
        }

        /// <summary>
        /// Replaces each listed test's local revision with a fresh editable clone of the cloud
        /// revision given in the list, and fetches only the payloads whose GUIDs differ from
        /// memory. It takes the CancellationTokenSource itself, rather than a token, so a failed
        /// download can cancel the other downloads. It assumes every restored test is in memory
        /// with a cloud revision that has both customization and result.
        /// </summary>
        async Task<ResultInfo> doRestoreAsync(CancellationTokenSource cancellation, List<ClashesTest> tests) {
            var Token = cancellation.Token;
            var map = new Dictionary<Guid, ClashesTest>(tests.Count);

            var customsArg = new List<WebApi.RequestCustomizationItemArg>();
            var resultsArg = new List<WebApi.RequestResultItemArg>();

            // build test map & check test custom & result GUIDs match

            foreach (var it in tests) {
                // Duplicate entries and tests not present in mapClashesTests are skipped.
                if (!map.ContainsKey(it.GUID) && mapClashesTests.TryGetValue(it.GUID, out var eTest)) {
                    var t = new ClashesTest(eTest.body);
                    // The test body comes from the in-memory test, but the revision comes from the
                    // caller's test, so the caller chooses which cloud revision to restore.
                    var cRev = new ClashesTestRevision(it.cloud_revision.body);
                    t.setCloudRevision(cRev);

                    var cCust = eTest.cloud_revision.customization;
                    var cRes = eTest.cloud_revision.result;
                    if (cCust.GUID != cRev.internal_body.Customization_GUID) {
                        customsArg.Add(new WebApi.RequestCustomizationItemArg() { TestGUID = t.GUID, RevisionGUID = cRev.GUID, CustomizationGUID = cRev.internal_body.Customization_GUID });
                    }
                    if (cRes.GUID != cRev.internal_body.Result_GUID) {
                        resultsArg.Add(new WebApi.RequestResultItemArg() { TestGUID = t.GUID, RevisionGUID = cRev.GUID, ResultGUID = cRev.internal_body.Result_GUID });
                    }

                    map.Add(t.GUID, t);
                }
            }

            // in case cache GUIDs not match - request server

            if (customsArg.Count > 0) {
                WebApi.RequestCustomizationResult requestCustomizationResult = await web.RequestCustomizationAsync(Token, customsArg);
                if (!requestCustomizationResult.resInfo.IsOk) return requestCustomizationResult.resInfo;

                foreach (var it in requestCustomizationResult.Items) {
                    // update rev custom

                    if (map.TryGetValue(it.TestGUID, out var t)) {
                        t.cloud_revision.setCustomization(new ClashesTestCustomization(it.Customization));
                    }
                }
            }

            if (resultsArg.Count > 0) {
                WebApi.RequestResultResult requestResultResult = await web.RequestResultAsync(Token, resultsArg);
                if (!requestResultResult.resInfo.IsOk) return requestResultResult.resInfo;

                foreach (var it in requestResultResult.Items) {
                    // update rev result

                    if (map.TryGetValue(it.TestGUID, out var t)) {
                        t.cloud_revision.setResult(new ClashesTestResult(it.Result));
                    }
                }
            }

            // next download result iTask if need

            var downloadTasks = new List<Task<ResultInfo>>();

            // Downloads start together, one for each staged revision that now carries a result,
            // and run concurrently.
            foreach (var it in map) {
                var t = it.Value;
                if (t.cloud_revision.result != null && mapClashesTests.TryGetValue(t.GUID, out var eTest)) {
                    downloadTasks.Add(web.DownloadTaskResultAsync(Token, project, t.cloud_revision.result.body));
                }
            }

            // Completions are handled in the order they finish. The first failure cancels the
            // shared source, waits for the remaining downloads and returns that failure. Because
            // of ConfigureAwait(false), the code after this loop may run on a thread-pool thread.
            while (downloadTasks.Count > 0) {
                var task = await Task.WhenAny(downloadTasks).ConfigureAwait(false);
                downloadTasks.Remove(task);
                var resTask = task.Result;
                if (!resTask.IsOk) {
                    if (downloadTasks.Count > 0) {
                        if (!cancellation.IsCancellationRequested) cancellation.Cancel();
                        await Task.WhenAll(downloadTasks).ConfigureAwait(false);
                    }
                    return resTask;
                }
            }

            // append changed to DB

            var changed = new Dictionary<ClashesTest, ChangedField>();

            // For each staged test, inside one transaction, the method closes it if it is open,
            // deletes its current local revision and clones the staged cloud revision as the new
            // editable local revision.
            ResultInfo res = cache.try_transaction_commit(dbc => {
                foreach (var it in map) {
                    var t = it.Value;
                    if (mapClashesTests.TryGetValue(t.GUID, out var eTest)) {

                        // The open test is closed without flushing, so pending edits to its result
                        // are dropped together with the old local revision.
                        tryCloseCurrentTest(eTest);

                        var changedField = ChangedField.None;

                        // drop current revision
                        cache.Delete(eTest.local_revision, false, false);

                        // take missing customization/result from the current cloud revision, otherwise mark as changed
                        var tcr = t.cloud_revision;
                        var ecr = eTest.cloud_revision;

                        // A payload that was not downloaded is taken from the existing cloud
                        // revision. A downloaded one is flagged as changed. For example, if only a
                        // new result arrived, customization is copied, result is set and
                        // changedField becomes Result.
                        if(tcr.customization == null) tcr.setCustomization(ecr.customization);
                        else changedField |= ChangedField.Customization;

                        if (tcr.result == null) tcr.setResult(ecr.result);
                        else changedField |= ChangedField.Result;

                        if (tcr.Stat != ecr.Stat) changedField |= ChangedField.Stats;

                        var local_revision = cache.CloneForEdit(tcr);

                        t.setLocalRevision(local_revision);
                        // The test row is linked to the new local revision by its database id, and
                        // the row is written in the same transaction.
                        t.internal_body.local_rev_id = t.local_revision.internal_body.db_id;
                        cache.Update(ref t.internal_body);

                        if (changedField != ChangedField.None) changed.Add(eTest, changedField);
                    }
                }

                return ResultInfo.Ok; 
            }, false);

            // In-memory objects are switched to the restored revisions only after the transaction
            // succeeds, and each is baselined so that edits start from the restored state.
            if (res.IsOk) {
                // well clash test data restored append changes to RAM test objects

                foreach (var it in map) {
                    var rt = it.Value;
                    if (mapClashesTests.TryGetValue(rt.GUID, out var eTest)) {
                        eTest.setBody(rt.body);

                        var lr = rt.local_revision;
                        eTest.setLocalRevision(lr);
                        eTest.local_revision.customization.setRevisionStartState(eTest.local_revision);
                        eTest.local_revision.result.setRevisionStartState(eTest.local_revision);
                    }
                }

                // Change notifications are posted only after every restored test has been applied.
                foreach (var it in changed) {
                    postChangedTest(it.Key, it.Value);
                }
            }

            return res;
        }

        /// <summary>
        /// Uploads the test's local revision as a new cloud revision. Customization and result are
        /// sent only when their state differs from the cloud revision; otherwise the cloud GUIDs
        /// are reused. OverRevisionGUID names the revision this commit builds on, and it is
        /// Guid.Empty for a test that was never committed.
        /// </summary>
        async Task<ResultInfo> doCommitAsync(CancellationToken cancellationToken, ClashesTest test, bool doUpdate = true) {

            var arg = new WebApi.RequestCommitTestArg();
            arg.Test = test;
            arg.OverRevisionGUID = test.cloud_revision?.GUID ?? Guid.Empty;
            arg.Revision = test.local_revision.body;

            if (test.cloud_revision?.CustomizationState == test.local_revision.CustomizationState) {
                // allow use cloud CustomizationState GUID
                arg.Revision.Customization_GUID = test.cloud_revision.customization.GUID;

            } else {
                // use local CustomizationState GUID
                arg.Revision.Customization_GUID = test.local_revision.customization.GUID;
                arg.Customization = new ClashesTestCustomization(test.local_revision.customization.body);
            }

            // When the result state differs, the result is uploaded first and the commit refers to
            // it by GUID; an upload failure returns before any commit request is sent.
            if (test.cloud_revision?.ResultState == test.local_revision.ResultState) {
                arg.Revision.Result_GUID = test.cloud_revision.result.GUID;
            } else {
                arg.Revision.Result_GUID = test.local_revision.result.GUID;

                // upload new task result

                var tr = new ClashesTestResult(test.local_revision.result.body);
                var resultUpload = await web.UploadTaskResultAsync(cancellationToken, project, tr);
                if (!resultUpload.IsOk) return resultUpload;

                arg.Result = tr;
            }

            // well data uploaded send COMMIT request

            var resCommit = await web.RequestCommitTestAsync(cancellationToken, arg);
            if (!resCommit.IsOk) {
                // When the commit returns code -11 for a test that already had a cloud revision, a
                // refresh runs before the failure is returned. That refresh's own outcome is
                // discarded.
                if ((int)resCommit.res == -11 && arg.OverRevisionGUID != Guid.Empty) {
                    // update by cancel
                    await doUpdateAsync();
                }
                return resCommit;
            }

            // If the commit is successful and there is no conflict, we run update to apply changes

            if (doUpdate) return await doUpdateAsync(); // Standard update
            return ResultInfo.Ok; // Let the update happens later
        }

        /// <summary>
        /// Archives by committing a copy of the current cloud revision under a new GUID with
        /// IsRemoved set. The test must already have a cloud revision, since it is dereferenced
        /// without a check.
        /// </summary>
        async Task<ResultInfo> doArchiveAsync(CancellationToken cancellationToken, ClashesTest test, bool doUpdate = true) {
            var arg = new WebApi.RequestCommitTestArg();
            arg.Test = test;
            arg.OverRevisionGUID = test.cloud_revision.GUID;
            arg.Revision = test.cloud_revision.body;

            arg.Revision.GUID = Guid.NewGuid();
            arg.Revision.IsRemoved = true;

            var resCommit = await web.RequestCommitTestAsync(cancellationToken, arg);
            if (!resCommit.IsOk) {
                return resCommit;
            }

            // If the commit is successful and there is no conflict, we run update to apply changes

            if (doUpdate) return await doUpdateAsync(); // Standard update
            return ResultInfo.Ok; // Let the update happens later
        }

        /// <summary>
        /// Mirror of doArchiveAsync: it commits the current cloud revision under a new GUID with
        /// IsRemoved cleared, and it has the same need for an existing cloud revision.
        /// </summary>
        async Task<ResultInfo> doUnArchiveAsync(CancellationToken cancellationToken, ClashesTest test, bool doUpdate = true) {
            var arg = new WebApi.RequestCommitTestArg();
            arg.Test = test;
            arg.OverRevisionGUID = test.cloud_revision.GUID;
            arg.Revision = test.cloud_revision.body;

            arg.Revision.GUID = Guid.NewGuid();
            arg.Revision.IsRemoved = false;

            var resCommit = await web.RequestCommitTestAsync(cancellationToken, arg);
            if (!resCommit.IsOk) {
                return resCommit;
            }

            // If the commit is successful and there is no conflict, we run update to apply changes

            if (doUpdate) return await doUpdateAsync(); // Standard update
            return ResultInfo.Ok; // Let the update happens later
        }

        /// <summary>
        /// Locks all listed tests in one request; on success the follow-up refresh picks up the new
        /// lock state.
        /// </summary>
        async Task<ResultInfo> doLockAsync(CancellationToken cancellationToken, List<Guid> testGUIDs, bool doUpdate = true) {
            var resLock = await web.RequestLockAsync(cancellationToken, testGUIDs);
            if (!resLock.IsOk) {
                return resLock;
            }

            // If the commit is successful and there is no conflict, we run update to apply changes

            if (doUpdate) return await doUpdateAsync(); // Standard update
            return ResultInfo.Ok; // Let the update happens later
        }

        /// <summary>
        /// force is passed to the server request unchanged; the refresh follows only when the
        /// unlock succeeds.
        /// </summary>
        async Task<ResultInfo> doUnLockAsync(CancellationToken cancellationToken, List<Guid> testGUIDs, bool force, bool doUpdate = true) {
            var resLock = await web.RequestUnLockAsync(cancellationToken, force, testGUIDs);
            if (!resLock.IsOk) {
                return resLock;
            }

            // If the commit is successful and there is no conflict, we run update to apply changes

            if (doUpdate) return await doUpdateAsync(); // Standard update
            return ResultInfo.Ok; // Let the update happens later
        }

        /// <summary>
        /// The returned tests are detached copies: each holds the server body and revision and is
        /// never added to mapClashesTests. On failure an empty list comes back with the error, so
        /// callers always get a list that is not null.
        /// </summary>
        async Task<(ResultInfo,List<ClashesTest> )> doGetRemovedAsync(CancellationToken cancellationToken) {
            // In any case we should return something

            var list = new List<ClashesTest>();
            // Request data from server

            var resRequest = await web.RequestRemovedTestsAsync(cancellationToken);
            if (!resRequest.resInfo.IsOk) return (resRequest.resInfo, list);

            // Converting from web API to native structure, filling the resulting set
            foreach (var it in resRequest.Items) {
                var t = new ClashesTest(it.Test);
                t.setCloudRevision(new ClashesTestRevision(it.Revision));

                list.Add(t);
            }

            return (ResultInfo.Ok, list);
        }

        /// <summary>
        /// A null iTests sends an empty GUID list. The paging fields are copied from the response,
        /// and each item pairs a detached test snapshot with the stamp it was recorded under.
        /// </summary>
        async Task<(ResultInfo, HistoryTestItemPage)> doGetHistoryAsync(CancellationToken cancellationToken, List<IClashesTest> iTests, string StampSync) {
            // In any case we should return something
            var list = new List<Guid>();
            if(iTests != null) {
                foreach (var it in iTests) list.Add(it.GUID);
            }

            var responsePage = new HistoryTestItemPage();
            responsePage.list = new List<HistoryTestItem>();
            {
                // Request data from server

                var resRequest = await web.RequestHistoryTestsAsync(cancellationToken, list, StampSync);
                if (!resRequest.resInfo.IsOk) return (resRequest.resInfo, responsePage);

                responsePage.limit = resRequest.limit;
                responsePage.page = resRequest.page;
                responsePage.total = resRequest.total;

                // Converting from web API to native structure, filling the resulting set
                foreach (var it in resRequest.Items) {
                    var t = new ClashesTest(it.Test);
                    t.setCloudRevision(new ClashesTestRevision(it.Revision));

                    responsePage.list.Add(new HistoryTestItem() { Test = t, StampSync = it.StampSync });
                }
            }
            return (ResultInfo.Ok, responsePage);
        }

        /// <summary>
        /// Head commits send Prms as two strings: the literal "entity" and a JSON object holding
        /// only the changed field. For example, name "A" yields {"title":"A"}.
        /// </summary>
        async Task<ResultInfo> doSetNameAsync(CancellationToken cancellationToken, ClashesTest test, string name, bool doUpdate = true) {
            var arg = new WebApi.RequestHeadCommitTestArg();
            arg.Test = test;
            arg.Prms = new List<string>(2);
            arg.Prms.Add("entity");
            {
                var jw = new JsonWriter();
                jw.WriteObjectStart();
                jw.WritePropertyName("title");
                jw.Write(name);
                jw.WriteObjectEnd();
                arg.Prms.Add(jw.ToString());
            }
            var resCommit = await web.RequestHeadCommitTestAsync(cancellationToken, arg);
            if (!resCommit.IsOk) {
                return resCommit;
            }

            // If the commit is successful and there is no conflict, we run update to apply changes

            if (doUpdate) return await doUpdateAsync(); // Standard update
            return ResultInfo.Ok; // Let the update happens later
        }

        /// <summary>
        /// The tags array is written under "tags" by TagsToJson; the two-string Prms layout is the
        /// same as for the title.
        /// </summary>
        async Task<ResultInfo> doSetTagsAsync(CancellationToken cancellationToken, ClashesTest test, List<string> tags, bool doUpdate = true) {
            var arg = new WebApi.RequestHeadCommitTestArg();
            arg.Test = test;
            arg.Prms = new List<string>(2);
            arg.Prms.Add("entity");
            {
                var jw = new JsonWriter();
                jw.WriteObjectStart();
                jw.WritePropertyName("tags");
                SClashesTestExtensions.TagsToJson(tags, jw);
                jw.WriteObjectEnd();
                arg.Prms.Add(jw.ToString());
            }
            var resCommit = await web.RequestHeadCommitTestAsync(cancellationToken, arg);
            if (!resCommit.IsOk) {
                return resCommit;
            }

            // If the commit is successful and there is no conflict, we run update to apply changes

            if (doUpdate) return await doUpdateAsync(); // Standard update
            return ResultInfo.Ok; // Let the update happens later
        }

        /// <summary>
        /// Editors are serialized under the "members" key by EditorsToJson.
        /// </summary>
        async Task<ResultInfo> doSetEditorsAsync(CancellationToken cancellationToken, ClashesTest test, List<SClashesTestEditor> editors, bool doUpdate = true) {
            var arg = new WebApi.RequestHeadCommitTestArg();
            arg.Test = test;
            arg.Prms = new List<string>(2);
            arg.Prms.Add("entity");
            {
                var jw = new JsonWriter();
                jw.WriteObjectStart();
                jw.WritePropertyName("members");
                SClashesTestExtensions.EditorsToJson(editors, jw);
                jw.WriteObjectEnd();
                arg.Prms.Add(jw.ToString());
            }
            var resCommit = await web.RequestHeadCommitTestAsync(cancellationToken, arg);
            if (!resCommit.IsOk) {
                return resCommit;
            }

            // If the commit is successful and there is no conflict, we run update to apply changes

            if (doUpdate) return await doUpdateAsync(); // Standard update
            return ResultInfo.Ok; // Let the update happens later
        }

        /// <summary>
        /// Visibility is sent as a number: true yields {"visibility":1} and false yields
        /// {"visibility":0}.
        /// </summary>
        async Task<ResultInfo> doSetPublicAsync(CancellationToken cancellationToken, ClashesTest test, bool isPublic, bool doUpdate = true) {
            var arg = new WebApi.RequestHeadCommitTestArg();
            arg.Test = test;
            arg.Prms = new List<string>(2);
            arg.Prms.Add("entity");
            {
                var jw = new JsonWriter();
                jw.WriteObjectStart();
                jw.WritePropertyName("visibility");
                jw.Write(isPublic?1:0);
                jw.WriteObjectEnd();
                arg.Prms.Add(jw.ToString());
            }
            var resCommit = await web.RequestHeadCommitTestAsync(cancellationToken, arg);
            if (!resCommit.IsOk) {
                return resCommit;
            }

            // If the commit is successful and there is no conflict, we run update to apply changes

            if (doUpdate) return await doUpdateAsync(); // Standard update
            return ResultInfo.Ok; // Let the update happens later
        }

        /// <summary>
        /// The uuid is written as a JSON string under "lastItSynced".
        /// </summary>
        async Task<ResultInfo> doSetLastItSyncedAsync(CancellationToken cancellationToken, ClashesTest test, string uuid, bool doUpdate = true) {
            var arg = new WebApi.RequestHeadCommitTestArg();
            arg.Test = test;
            arg.Prms = new List<string>(2);
            arg.Prms.Add("entity");
            {
                var jw = new JsonWriter();
                jw.WriteObjectStart();
                jw.WritePropertyName("lastItSynced");
                jw.Write(uuid);
                jw.WriteObjectEnd();
                arg.Prms.Add(jw.ToString());
            }
            var resCommit = await web.RequestHeadCommitTestAsync(cancellationToken, arg);
            if (!resCommit.IsOk) {
                return resCommit;
            }

            // If the commit is successful and there is no conflict, we run update to apply changes

            if (doUpdate) return await doUpdateAsync(); // Standard update
            return ResultInfo.Ok; // Let the update happens later
        }

        /// <summary>
        /// Opening a project and coming online both start an update with no server stamp, while a
        /// notifier passes the stamp it received.
        /// </summary>
        private void opProjectOpen() {
            opUpdate(null);
        }
        private void opOnlineOn() {
            opUpdate(null);
        }
        private void opNotifier(string serverSamp) {
            opUpdate(serverSamp);
        }

        /// <summary>
        /// Local projects, read-only mode and the no-project state never update. UpdateCancellation
        /// is created on the calling thread before the task starts, so a second call that arrives
        /// right after is deferred instead of starting a parallel cycle.
        /// </summary>
        private void opUpdate(string serverSamp) {
            if(project == null || project.IsLocal || IsRO) return;

            if (UpdateCancellation != null) {
                updateRequered = true;
                updateRequeredServerStamp = serverSamp;
            } else {
                // Update is waiting because operations are currently underway
                UpdateCancellation = new CancellationTokenSource();
                Task.Run(async () => {
                    try {
                        // The wait uses the update's own token; if it throws, this task returns
                        // without calling beginUpdate.
                        await semaphoreWeb.WaitAsync(UpdateCancellation.Token); 
                    } catch {
                        return;
                    }
                    UpdateCollectActions = new CollectActions();
                    beginUpdate();
                });
            }
            // end update will be executed in end Task in main thread
        }

        /// <summary>
        /// Fire-and-forget: it is started from opUpdate and endUpdate, and its result is handed to
        /// endUpdate on the main thread through MainThreadActions.
        /// </summary>
        async void beginUpdate() {
            var resUpdate = await doUpdateAsync(UpdateCancellation.Token);

            vim.MainThreadActions.Add(() => { endUpdate(resUpdate); });
        }

        /// <summary>
        /// Always runs on the main thread. A successful round with a pending request starts another
        /// round and keeps the semaphore, the token source and the collector. Otherwise a failure
        /// is logged, and the cycle state is disposed and cleared.
        /// </summary>
        void endUpdate(ResultInfo resUpdate) {
            if (resUpdate.IsOk) {
                if (updateRequered) {
                    updateRequered = false;
                    Task.Run(beginUpdate);
                    return;
                }
            } else {
                Log.Write("ClashesAPI Update result: " + resUpdate.ToString());
            }
            
            // The cycle state is cleared before the semaphore is released, so any later opUpdate
            // starts a fresh cycle instead of only setting the rerun flag.
            UpdateCollectActions?.Dispose();
            UpdateCollectActions = null;
            UpdateCancellation?.Dispose();
            UpdateCancellation = null;

            semaphoreWeb.Release();
        }
    }
}

/*
 * Manages the lifecycle of clash tests for an open ClashesAPI. It loads one test at a time into
 * memory, downloading the cloud result file when needed, and runs or regroups the clashes of that
 * loaded test. It creates new tests in the local database and handles online operations: lock,
 * unlock, commit, archive and unarchive, restore, history, editors and tags. The state they share
 * is currentTest, which LoadTestAsync sets and CloseTest clears, plus the cache database and the
 * semaphoreWeb gate. Most online calls wait on semaphoreWeb, run inside a CollectActions scope and
 * release the gate in a finally block.
 */
using amazon.lib;
using FTS.Core;
using JsonFx.Json;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        //
        // Load a test into memory
        // if it's a cloud test, download the cloud result
        // open the result as local or RO
        // load saved results complitelly
        public async Task<ResultInfo> LoadTestAsync(CancellationToken cancellationToken, IClashesTest iTest)
        {
            // Only one test can be loaded at a time, so the caller must call CloseTest before
            // loading another.
            if (!IsOpen()) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");
            if (currentTest != null) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)}.{nameof(CurrentTest)} is opened");

            // The caller must pass a ClashesTest instance, because revision, cloud_revision and
            // local_revision are only read through that type.
            var test = iTest as ClashesTest;
            var result = test.revision.result;

            ResultInfo rinfo;

            // The cloud result is only downloaded for a cloud test in a non-local project opened
            // for writing. Local tests, local projects and read-only mode open the result file as
            // it already is on disk.
            if (!test.IsLocal && !project.IsLocal && !IsRO)
            {
                var result_body = test.cloud_revision.result.body;

                var cloud_path = result_body.FileLocation.FullLocalPath(project);

                // If the cloud result file already exists, no download is made and no local copy
                // is created.
                if (!File.Exists(cloud_path))
                {
                    rinfo = await web.DownloadTaskResultAsync(cancellationToken, project, test.cloud_revision.result.body);
                    if (!rinfo.IsOk) return rinfo;

                    // When the revision being loaded uses the same result object as the local
                    // revision, the downloaded file is copied to the local result's own path. That
                    // lets the local result open without a second download. The copy is skipped if
                    // a local file already exists, so existing local progress is not overwritten.
                    if (result == test.local_revision?.result)
                    {
                        result_body = test.local_revision.result.body;
                        var local_path = result_body.FileLocation.FullLocalPath(project);
                        if (!File.Exists(local_path))
                        {
                            try
                            {
                                File.Copy(cloud_path, local_path);
                            }
                            catch (Exception excp)
                            {
                                // On a failed copy the exception is logged and returned as an
                                // Error. The downloaded cloud file stays on disk, so a retry skips
                                // the download.
                                Log.Write(excp.ToString());
                                return new ResultInfo(Result.Error, excp.Message, excp);
                            }
                        }
                    }
                }
            }

            rinfo = result.Open(project, IsRO);
            if (!rinfo.IsOk) return rinfo;

            // If LoadAll fails, the result is closed again so it is not left open while
            // currentTest stays null.
            rinfo = result.LoadAll();
            if (!rinfo.IsOk)
            {
                result.Close();
                return rinfo;
            }

            // currentTest is set only after both Open and LoadAll succeed, so a failed load leaves
            // the API with no loaded test.
            currentTest = test;
            return rinfo;
        }

        //
        // precess currently loaded test
        // calculate clashes and save them
        public async Task<(ResultInfo, RunTestStat)> RunTestAsync(CancellationToken cancellationToken, bool isRunAndSyncOperation, ProgressData progress = null)
        {
            // Running needs a loaded test, a built scene and write access. A cloud test must also
            // be locked by this user. Each early exit returns null stats.
            if (!IsOpen()) return (new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open"), null);
            if (currentTest == null) return (new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)}.{nameof(CurrentTest)} not open"), null);

            if (SceneBuilder.Instance == null)
            {
                return (new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)}: Scene not loaded"), null);
            }

            if (IsRO) return (new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode"), null);

            if (!currentTest.IsLocal && !currentTest.IsLockedByMe) return (new ResultInfo(Result.AccessDenied), null);

            // progress must be non-null from here on, because the finally block below reads
            // progress.stats.
            if (progress == null) progress = new ProgressData(currentTest.Name);

            try
            {
                // Cancellation, or any other exception while waiting, is reported as Aborted. The
                // semaphore was not acquired in that case, so nothing is released.
                await semaphoreWeb.WaitAsync(cancellationToken);
            }
            catch
            {
                return (new ResultInfo(Result.Aborted), null);
            }

            // The screenshot context is captured before the run and handed back to
            // RestoreFromScreenshots in the finally block, so the restore happens even if Run
            // throws.
            var context = PrepareForScreenshot(currentTest);

            // rinfo starts as Canceled so the finally log has a status to print if Run throws
            // before assigning it.
            var rinfo = new ResultInfo(Result.Canceled);
            try
            {
                using (new LogStopwatch(nameof(ClashesAPI) + "." + nameof(RunTestAsync)))
                {
                    // The stopwatch is disposed when the return leaves the using block. The
                    // finally block then logs, restores the screenshot state and releases the
                    // semaphore, in that order.
                    rinfo = await currentResult.Run(cancellationToken, progress, isRunAndSyncOperation);
                    return (rinfo, progress.stats);
                }
            }
            finally
            {
                // The ?? fallback only covers a null log string. progress.stats itself is
                // dereferenced directly.
                Debug.LogWarning($"{currentTest?.Name ?? "null test"} \nCD run: {rinfo.res}" + (progress.stats.GetLogString() ?? "null stats"));
                RestoreFromScreenshots(context);
                semaphoreWeb.Release();
            }

        }

        /// <summary>
        /// Same flow as RunTestAsync, with two differences: there is no lock-by-me check and no
        /// screenshot preparation or restore around the call.
        /// </summary>
        public async Task<(ResultInfo, RunTestStat)> RegroupAsync(CancellationToken cancellationToken, ProgressData progress = null)
        {
            if (!IsOpen()) return (new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open"), null);
            if (currentTest == null) return (new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)}.{nameof(CurrentTest)} not open"), null);

            if (SceneBuilder.Instance == null)
            {
                return (new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)}: Scene not loaded"), null);
            }

            if (IsRO) return (new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode"), null);

            try
            {
                await semaphoreWeb.WaitAsync(cancellationToken);
            }
            catch
            {
                return (new ResultInfo(Result.Aborted), null);
            }

            // Here progress is created after the semaphore is taken. It must exist before the
            // finally block reads progress.stats.
            if (progress == null) progress = new ProgressData(currentTest.Name);

            var rinfo = new ResultInfo(Result.Canceled);
            try
            {
                using (new LogStopwatch(nameof(ClashesAPI) + "." + nameof(RegroupAsync)))
                {
                    rinfo = await currentResult.Regroup(cancellationToken, progress);
                    return (rinfo, progress.stats);
                }
            }
            finally
            {
                Debug.LogWarning($"{currentTest?.Name ?? "null test"} \nCD regroup: {rinfo.res}" + (progress.stats.GetLogString() ?? "null stats"));
                semaphoreWeb.Release();
            }
        }

        //
        // Close current test
        // dont wait for server to confirm
        public void CloseTest()
        {
            // Does nothing when no test is loaded. Otherwise it closes the open result and clears
            // currentTest, so LoadTestAsync can be called again.
            if (currentTest != null)
            {
                currentResult.Close();
                currentTest = null;
            }
        }

        //
        // crete new test in local data base
        public ResultInfo CreateTest(string Name, out IClashesTest itest)
        {
            // itest stays null on every failure path, including a failed Create inside the
            // transaction, because test is only assigned at the end of the lambda.
            itest = null;

            if (!IsOpen()) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");

            if (!IsEnableCreateTest()) return new ResultInfo(Result.AccessDenied);

            ClashesTest test = null;

            // All rows for a new test are written inside one cache transaction, and its outcome is
            // what this method returns.
            var res = cache.try_transaction_commit(dbc =>
            {
                //create a new result
                ClashesTestResult result;
                // The result and customization records are inserted first. Their db_id values,
                // read after Insert, are stored in the revision record.
                var sresult = new SClashesTestResult { GUID = Guid.NewGuid() };
                sresult.FileLocation.MakeNew(sresult.GUID);
                cache.Insert(ref sresult);

                //create a new customization
                ClashesTestCustomization customization;
                var scustomization = new SClashesTestCustomization { GUID = Guid.NewGuid() };
                cache.Insert(ref scustomization);

                //prepare revision
                var TestGUID = Guid.NewGuid();
                var srev = new SClashesTestRevision { GUID = Guid.NewGuid(), Test_GUID = TestGUID, Customization_GUID = scustomization.GUID, Result_GUID = sresult.GUID, custom_db_id = scustomization.db_id, result_db_id = sresult.db_id };
                srev.FillLocalCreated();
                // The revision is inserted before the test so that stest.local_rev_id can take
                // srev.db_id.
                cache.Insert(ref srev);

                //create test
                var stest = new SClashesTest { GUID = TestGUID, Name = Name, local_rev_id = srev.db_id };
                cache.Insert(ref stest);

                result = new ClashesTestResult(sresult);

                //create result
                var rinfo = result.Create(project);
                if (!rinfo.IsOk) { 
                    return rinfo;
                }

                // set linking objects
                customization = new ClashesTestCustomization(scustomization);
                var revision = new ClashesTestRevision(srev);
                revision.setResult(result);
                revision.setCustomization(customization);
                customization.setRevisionStartState(revision);
                result.setRevisionStartState(revision); //need to be before Close for merging

                test = new ClashesTest(stest);
                test.setLocalRevision(revision);
                // The new test is added to the in-memory test list before the transaction returns
                // Ok.
                addClashTest(test);

                // The fresh result is closed again, so the new test is not loaded. LoadTestAsync
                // must be called to open it.
                result.Close();

                //commit chages in data base
                return ResultInfo.Ok;
            }, false);

            itest = test;

            return res;
        }

        //
        // Lock tests online
        // create local revisions with correct starting states
        public async Task<ResultInfo> LockTestsAsync(CancellationToken cancellationToken, List<IClashesTest> iTests)
        {
            if (!IsOpen()) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");

            if (IsRO) return new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode");

            foreach (var iTest in iTests)
            {
                // Rights are checked for every test before any network call. A single test with no
                // rights rejects the whole batch.
                if (GetRights(iTest.GUID) == RightsEnum.None) return new ResultInfo(Result.AccessDenied);
            }

            try
            {
                await semaphoreWeb.WaitAsync(cancellationToken);
            }
            catch
            {
                return new ResultInfo(Result.Aborted);
            }

            try { 
                using (new CollectActions())
                {
                    var tests_guids = new List<System.Guid>();
                    // Only the GUIDs are passed to the lock call.
                    foreach (var iTest in iTests) { tests_guids.Add(iTest.GUID); }

                    // After a successful lock, doUpdateAsync runs and its result replaces the lock
                    // result. A lock that succeeds followed by an update that fails therefore
                    // returns the update failure.
                    var rinfo = await doLockAsync(cancellationToken, tests_guids, false);
                    if (rinfo.IsOk)
                    {
                        rinfo = await doUpdateAsync();
                        return rinfo;
                    }
                    return rinfo;
                }
            }
            finally
            {
                semaphoreWeb.Release();
            }
            
        }

        //
        // Unlock tests online
        // discart local revisions and all local progress
        public async Task<ResultInfo> UnLockTestsAsync(CancellationToken cancellationToken, List<IClashesTest> iTests)
        {
            // Unlike LockTestsAsync, no per-test rights check is made before unlocking.
            if (!IsOpen()) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");

            if (IsRO) return new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode");

            try
            {
                await semaphoreWeb.WaitAsync(cancellationToken);
            }
            catch
            {
                return new ResultInfo(Result.Aborted);
            }

            try
            {
                using (new CollectActions())
                {
                    var tests_guids = new List<System.Guid>();
                    foreach (var iTest in iTests) { tests_guids.Add(iTest.GUID); }

                    // The third argument is false here. ForceUnLockTestsAsync passes true, and
                    // that is the only difference between the two methods.
                    var rinfo = await doUnLockAsync(cancellationToken, tests_guids, false, false);
                    if (rinfo.IsOk)
                    {
                        rinfo = await doUpdateAsync();
                    }
                    return rinfo;
                }
            }
            finally
            {
                semaphoreWeb.Release();
            }
        }

        /// <summary>
        /// Identical to UnLockTestsAsync except that doUnLockAsync gets true as its third argument.
        /// </summary>
        public async Task<ResultInfo> ForceUnLockTestsAsync(CancellationToken cancellationToken, List<IClashesTest> iTests)
        {
            if (!IsOpen()) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");

            if (IsRO) return new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode");

            try
            {
                await semaphoreWeb.WaitAsync(cancellationToken);
            }
            catch
            {
                return new ResultInfo(Result.Aborted);
            }

            try
            {
                using (new CollectActions())
                {
                    var tests_guids = new List<System.Guid>();
                    foreach (var iTest in iTests) { tests_guids.Add(iTest.GUID); }

                    var rinfo = await doUnLockAsync(cancellationToken, tests_guids, true, false);
                    if (rinfo.IsOk)
                    {
                        rinfo = await doUpdateAsync();
                    }
                    return rinfo;
                }
            }
            finally
            {
                semaphoreWeb.Release();
            }
        }

        //
        // Saved current test progress online
        // Need to be locked by my
        // Increment revision 
        public async Task<ResultInfo> CommitTestAsync(CancellationToken cancellationToken, IClashesTest iTest)
        {
            if (!IsOpen()) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");

            if (IsRO) return new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode");

            var test = iTest as ClashesTest;

            // The loaded test must be closed with CloseTest before it can be committed.
            if (currentTest == test) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)}.{nameof(CurrentTest)} is opened, not commited");

            if (test.IsLocal)
            {
                if (GetRights(test) != RightsEnum.Admin) return new ResultInfo(Result.AccessDenied); // to save local we need ADMIN even we are not member
            } 
            else { 
            
                // Committing a cloud test requires this user to hold its lock.
                if (!test.IsLockedByMe) return new ResultInfo(Result.AccessDenied);

                // When nothing changed, the commit becomes a plain unlock. This delegation happens
                // before the semaphore is taken below, because UnLockTestsAsync waits on
                // semaphoreWeb itself.
                if (!test.IsChanged && !test.local_revision.IsRemoved) //just UnLock
                {
                    var list = new List<IClashesTest>(1);
                    list.Add(iTest);
                    return await UnLockTestsAsync(cancellationToken, list);
                }

                // Non-admins may commit only when customization states match. Null-conditional
                // access means two missing revisions also count as matching.
                if (GetRights(test) != RightsEnum.Admin)
                {
                    //Editors should be able to upload result but not change customization
                    if (test.cloud_revision?.CustomizationState != test.local_revision?.CustomizationState) return new ResultInfo(Result.AccessDenied);
                }
            }

            try
            {
                await semaphoreWeb.WaitAsync(cancellationToken);
            }
            catch
            {
                return new ResultInfo(Result.Aborted);
            }

            try
            {
                using (new CollectActions())
                {
                    return await doCommitAsync(cancellationToken, test, true);
                }
            }
            finally
            {
                semaphoreWeb.Release();
            }
        }

        //
        // Remove clash test online
        public async Task<ResultInfo> RemoveTestAsync(CancellationToken cancellationToken, IClashesTest iTest)
        {
            if (!IsOpen()) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");

            if (IsRO) return new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode");

            var test = iTest as ClashesTest;

            if (currentTest == test) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)}.{nameof(CurrentTest)} is opened, not removed");

            // A local test is removed from memory first and then deleted from the cache, without
            // the semaphore or any server call. The in-memory removal is not undone if the delete
            // fails.
            if (test.IsLocal)
            {
                removeClashTest(test.GUID);

                return cache.try_transaction_commit(dbc =>
                {
                    cache.Delete(test);

                    //commit chages in data base
                    return ResultInfo.Ok;
                }, false);
            }

            // A cloud test needs both the lock and Admin rights. It is then archived online, which
            // is what GetRemovedTestsAsync and UnRemoveTestAsync work with.
            if (!test.IsLockedByMe) return new ResultInfo(Result.AccessDenied);

            if (GetRights(test.GUID) != RightsEnum.Admin) return new ResultInfo(Result.AccessDenied);

            try
            {
                await semaphoreWeb.WaitAsync(cancellationToken);
            }
            catch
            {
                return new ResultInfo(Result.Aborted);
            }

            try
            {
                using (new CollectActions())
                { 
                    return await doArchiveAsync(cancellationToken, test, true);
                }
            }
            finally
            {
                semaphoreWeb.Release();
            }
        }

        //
        // Clear lolcal client progress without server communication
        public ResultInfo ClearTestLocalChanges(IClashesTest iTest)
        {
            if (!IsOpen()) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");

            if (IsRO) return new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode");

            var test = iTest as ClashesTest;

            if (currentTest == test) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)}.{nameof(CurrentTest)} is opened, not removed");

            // Only cloud tests locked by this user can be cleared. Local tests are rejected with
            // Canceled.
            if (test.IsLocal) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)}.ClearLocalChanges local test");

            if (!test.IsLockedByMe) return new ResultInfo(Result.AccessDenied);

            var changes = ChangedField.None;
            ClashesTestRevision rev = null;

            // The database work happens inside a transaction. rev receives the revision that
            // cache.ClearLocalChanges returns.
            var res = cache.try_transaction_commit(dbc =>
            {
                //never create new guids in this function
                rev = cache.ClearLocalChanges(test, out changes);
                return ResultInfo.Ok;
            }, false);

            // On success, the bodies are copied into the existing local revision, customization
            // and result objects, so test.local_revision keeps the same instances. Their start
            // states are then reset from that revision, as CreateTest does for a new one. rev is
            // only read on this path.
            if (res.IsOk)
            {
                var rev_to_change = test.local_revision;
                rev_to_change.setBody(rev.body);
                rev_to_change.customization.setBody(rev.customization.body);
                rev_to_change.result.setBody(rev.result.body);

                rev_to_change.customization.setRevisionStartState(rev_to_change);
                rev_to_change.result.setRevisionStartState(rev_to_change);
            }

            return res;
        }

        //
        // Get list of remove tests online
        public async Task<RemovedTestsResult> GetRemovedTestsAsync(CancellationToken cancellationToken)
        {
            // Items is created before any check, so callers always get a non-null list, empty on
            // failure. No semaphore is taken here.
            var res = new RemovedTestsResult();
            res.Items = new List<IClashesTest>();

            if (!IsOpen())
            {
                res.resInfo = new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");
                return res;
            }

            if (IsRO)
            {
                res.resInfo = new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode");
                return res;
            }

            var (rinfo, tests) = await doGetRemovedAsync(cancellationToken);
            res.resInfo = rinfo;
            // Tests are added only when the fetch succeeded.
            if (res.resInfo.IsOk)
            {
                foreach (var test in tests)
                {
                    res.Items.Add(test);
                }
            }

            return res;
        }

        //
        // UnRemove removed test online
        public async Task<ResultInfo> UnRemoveTestAsync(CancellationToken cancellationToken, IClashesTest iTest)
        {
            if (!IsOpen()) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");

            if (IsRO) return new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode");

            var test = iTest as ClashesTest;

            if (currentTest == test) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)}.{nameof(CurrentTest)} is opened, not removed");

            // Unarchiving requires Admin rights but, unlike RemoveTestAsync, no lock.
            if (GetRights(test) != RightsEnum.Admin) return new ResultInfo(Result.AccessDenied);

            try
            {
                await semaphoreWeb.WaitAsync(cancellationToken);
            }
            catch
            {
                return new ResultInfo(Result.Aborted);
            }

            try
            {
                using (new CollectActions())
                {
                    return await doUnArchiveAsync(cancellationToken, test, true);
                }
            }
            finally
            {
                semaphoreWeb.Release();
            }
        }

        //
        // Get oist of testc committed to local storage of specific stamp
        public async Task<HistoryTestsResult> GetHistoryTestsAsync(CancellationToken cancellationToken, List<IClashesTest> iTests, string StampSync)
        {
            var res = new HistoryTestsResult();
            res.Items = new List<HistoryTestItemResult>();

            // Only an open API is required: this works in read-only mode and does not wait on
            // semaphoreWeb.
            if (!IsOpen())
            {
                res.resInfo = new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");
                return res;
            }

            var (rinfo, list) = await doGetHistoryAsync(cancellationToken, iTests, StampSync);
            res.resInfo = rinfo;
            if (res.resInfo.IsOk)
            {
                // Each history entry is copied into a HistoryTestItemResult. Paging fields are
                // filled only on success, so they keep their defaults after a failure.
                foreach (var test in list.list)
                {
                    res.Items.Add(new HistoryTestItemResult() { Test = test.Test, StampSync = test.StampSync });
                }
                res.limit = list.limit;
                res.total = list.total;
                res.page = list.page;
            }

            return res;
        }

        //
        // Restore locked tests online
        public async Task<ResultInfo> RestoreTestsAsync(CancellationToken cancellationToken, List<IClashesTest> iTests)
        {
            if (!IsOpen()) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");

            if (IsRO) return new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode");

            //check local
            var tests = new List<ClashesTest>(iTests.Count);
            // Every test is validated before the semaphore is taken. Any unknown, local, unlocked
            // or non-admin test rejects the whole batch.
            foreach (var iTest in iTests)
            {
                var test = iTest as ClashesTest;
                if (mapClashesTests.TryGetValue(test.GUID, out ClashesTest local_test))
                {
                    // The cloud revision is read from the passed object, while the lock is checked
                    // on the in-memory copy found by GUID.
                    if (test.cloud_revision == null) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} restore test local");

                    if (!local_test.IsLockedByMe) return new ResultInfo(Result.AccessDenied);

                    if (GetRights(test.GUID) != RightsEnum.Admin) return new ResultInfo(Result.AccessDenied);
                    tests.Add(test);
                }
                else
                {
                    return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} restore unknown test");
                }
            }

            try
            {
                await semaphoreWeb.WaitAsync(cancellationToken);
            }
            catch
            {
                return new ResultInfo(Result.Aborted);
            }

            // doRestoreAsync takes a CancellationTokenSource rather than a token. The registered
            // callback cancels this source when the caller's token is cancelled.
            var Cancellation = new CancellationTokenSource();
            cancellationToken.Register(() => Cancellation.Cancel());
            try
            {
                using (new CollectActions())
                {
                    var rinfo = await doRestoreAsync(Cancellation, tests);
                    return rinfo;
                }
            }
            finally
            {
                semaphoreWeb.Release();
            }


        }
        //
        // Set test editors, locally or online
        public async Task<ResultInfo> SetTestEditorsAsync(CancellationToken cancellationToken, IClashesTest iTest, List<SClashesTestEditor> Editors)
        {
            if (!IsOpen()) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");

            if (IsRO) return new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode");

            // For a local test, the editors are written into the in-memory body and saved with
            // cache.Update in a transaction. No semaphore or server call is involved.
            if (iTest.IsLocal)
            {
                return cache.try_transaction_commit(dbc =>
                {
                    var test = iTest as ClashesTest;
                    test.internal_body.Editors = Editors;
                    cache.Update(ref test.internal_body);
                    return ResultInfo.Ok;
                }, false);
            }

            try
            {
                await semaphoreWeb.WaitAsync(cancellationToken);
            }
            catch
            {
                return new ResultInfo(Result.Aborted);
            }

            try
            {
                using (new CollectActions())
                {
                    // Cloud tests are updated online through doSetEditorsAsync, under the
                    // semaphore and a CollectActions scope.
                    var rinfo = await doSetEditorsAsync(cancellationToken, iTest as ClashesTest, Editors, true);
                    return rinfo;
                }
            }
            finally
            {
                semaphoreWeb.Release();
            }
        }
        //
        // Set test tags, locally or online
        public async Task<ResultInfo> SetTestTagsAsync(CancellationToken cancellationToken, IClashesTest iTest, List<string> Tags)
        {
            if (!IsOpen()) return new ResultInfo(Result.Canceled, $"{nameof(ClashesAPI)} not open");

            if (IsRO) return new ResultInfo(Result.AccessDenied, $"{nameof(ClashesAPI)} open in R/O mode");

            // Mirrors SetTestEditorsAsync: local tests update internal_body.Tags in the cache, and
            // cloud tests go through doSetTagsAsync.
            if (iTest.IsLocal)
            {
                return cache.try_transaction_commit(dbc =>
                {
                    var test = iTest as ClashesTest;
                    test.internal_body.Tags = Tags;
                    cache.Update(ref test.internal_body);
                    return ResultInfo.Ok;
                }, false);
            }

            try
            {
                await semaphoreWeb.WaitAsync(cancellationToken);
            }
            catch
            {
                return new ResultInfo(Result.Aborted);
            }

            try
            {
                using (new CollectActions())
                {
                    var rinfo = await doSetTagsAsync(cancellationToken, iTest as ClashesTest, Tags, true);
                    return rinfo;
                }
            }
            finally
            {
                semaphoreWeb.Release();
            }
        }
    }
}

/*
 * Holds the part of ClashesAPI that handles test rights, visibility and edits to single
 * properties, plus exporting tests to a file and importing them back. Every public entry checks
 * IsOpen first, and each editing entry also checks read-only mode. Local tests are changed inside
 * a cache transaction. Shared tests go through the web service behind semaphoreWeb, inside a
 * CollectActions scope. Visibility and rights are derived from project rights, the test's public
 * flag and its editor list. checkVisible compares them with each test's PrevVisible and posts a
 * change only when the value actually differs. Import gives every record new GUIDs and registers
 * the tests only after the cache commit succeeds.
 */
using amazon.lib;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Evvirel.Clashes
{
	public partial class ClashesAPI
    {
        private object actionsLock = new object();
        private List<ClashesTest> addedTests = new List<ClashesTest>();
        private List<ClashesTest> removedTests = new List<ClashesTest>();
        /// <summary>
        /// Pending change lists guarded by actionsLock.
        /// </summary>
        private Dictionary<ClashesTest, ChangedField> changedTest = new Dictionary<ClashesTest, ChangedField>();

        private Cache cache = new Cache();
        private WebApi web = new WebApi();
        /// <summary>
        /// Tests keyed by GUID. IsVisible, GetRights(Guid), checkVisible and
        /// saveCustomizationsChanges all look tests up or enumerate them here, and being a
        /// ConcurrentDictionary it can be enumerated while other threads change it.
        /// </summary>
        private ConcurrentDictionary<Guid, ClashesTest> mapClashesTests = new ConcurrentDictionary<Guid, ClashesTest>();

        /// <summary>
        /// Allows only one web-service operation at a time; a cancelled wait is reported as an
        /// operation in progress.
        /// </summary>
        private SemaphoreSlim semaphoreWeb = new SemaphoreSlim(initialCount: 1, maxCount: 1);

		#region SetTestName/SetTestLastITSyncedResultState/SetTestPublic
		public async Task<ResultInfo> SetTestNameAsync(System.Threading.CancellationToken cancellationToken, IClashesTest iTest, string Name)
        {
            // The checks run in a fixed order: a closed API gives Unknown_Error, and read-only
            // mode gives InvalidOperation.
            if (!IsOpen())
                return new ResultInfo(Result.Unknown_Error, "ClashesAPI not open");
            if (IsRO)
                return new ResultInfo(Result.InvalidOperation, "ClashesAPI open in R/O mode");

            // Local tests change only the cache. Shared tests go through the web service, one call
            // at a time.
            if (iTest.IsLocal)
			{
				// For a local test, the name is set on the in-memory body and the row is updated
				// in one transaction. The lambda's result becomes the method's result.
				return cache.try_transaction_commit((dbc) =>
				{
                    var clsTest = iTest as ClashesTest;
					clsTest.internal_body.Name = Name;
					cache.Update(ref clsTest.internal_body);
					return ResultInfo.Ok;
				});
			}
			else
            {
                try
                {
                    // If the wait is cancelled, WaitAsync throws. The catch returns before the
                    // semaphore is acquired, so Release is never called for a slot this call did
                    // not take.
                    await semaphoreWeb.WaitAsync(cancellationToken);
                }
                catch { return new ResultInfo(Result.OperatipnInProgress); }

                try
                {
                    // CollectActions wraps the web call while the semaphore is held.
                    using (new CollectActions())
                        return await this.doSetNameAsync(cancellationToken, iTest as ClashesTest, Name, true);
                }
                finally
                {
                    // Release is in a finally block, so an exception from the web call still frees
                    // the single slot; otherwise every later shared-test edit would wait forever.
                    semaphoreWeb.Release();
                }
            }
        }

        /// <summary>
        /// Follows the same local/shared split as SetTestNameAsync. For a shared test, the GUID is
        /// sent to the web call as a string.
        /// </summary>
        public async Task<ResultInfo> SetTestLastITSyncedResultStateAsync(CancellationToken cancellationToken, IClashesTest iTest, Guid lastITSyncedResultStateGuid)
        {

			if (!IsOpen())
				return new ResultInfo(Result.Unknown_Error, "ClashesAPI not open");
			if (IsRO)
				return new ResultInfo(Result.InvalidOperation, "ClashesAPI open in R/O mode");

			if (iTest.IsLocal)
			{
				return cache.try_transaction_commit((dbc) =>
				{
					var clsTest = iTest as ClashesTest;
					clsTest.internal_body.LastITSyncedResultState_GUID = lastITSyncedResultStateGuid;
					cache.Update(ref clsTest.internal_body);
					return ResultInfo.Ok;
				});
			}
			else
			{
				try
				{
					await semaphoreWeb.WaitAsync(cancellationToken);
				}
				catch { return new ResultInfo(Result.OperatipnInProgress); }

				try
				{
					using (new CollectActions())
						return await this.doSetLastItSyncedAsync(cancellationToken, iTest as ClashesTest, lastITSyncedResultStateGuid.ToString(), true);
				}
				finally
				{
					semaphoreWeb.Release();
				}
			}

		}

		/// <summary>
		/// A local test is always visible. A shared test is visible with the ClashTests or editor
		/// right, as a public test with the view-public right, or when the current user's email
		/// matches an editor, ignoring case. An unknown GUID is never visible.
		/// </summary>
		public bool IsVisible(Guid testGuid)
        {
            if (!IsOpen())
                return false;

            ClashesTest clsTest;
            if (mapClashesTests.TryGetValue(testGuid, out clsTest))
            {
                if (clsTest.IsLocal)
                    return true;

                // Project-wide rights are checked before the public flag and the editor list, so
                // either right shows every shared test.
                if (project.IsEnable(vim.Marker.OP.ClashTests))
                    return true;

                if (project.IsEnable(vim.Marker.OP.ClashTestsEditror))
                    return true;

                if (clsTest.IsPublic)
                {
                    if (project.IsEnable(vim.Marker.OP.ViewPublicClashTests))
                        return true;
                }

                if (clsTest.Editors != null)
                {
                    var curUserEMail = vim.UserInfo.CurrentUserEMail;
                    // The first editor whose email matches the current user's, ignoring case,
                    // makes the test visible; a null Editors list is skipped.
                    foreach (var item in clsTest.Editors)
                    {
                        if (String.Equals(item.Email, curUserEMail, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Posts IsVisible only for tests whose visibility differs from PrevVisible, so a
        /// permission change that changes nothing raises no events.
        /// </summary>
        private void checkVisible()
        {
            foreach (var item in mapClashesTests)
            {
                var clsTest = item.Value;
                var newVisible = this.IsVisible(clsTest.GUID);
                // PrevVisible is updated before the event is posted, so a repeated check with
                // unchanged rights posts nothing.
                if (clsTest.PrevVisible != newVisible)
                {
                    clsTest.PrevVisible = newVisible;
                    this.postChangedTest(clsTest, ChangedField.IsVisible);
                }
            }
        }

        private void onPermissionsChanged()
        {
            // Permission changes that arrive while the API is closed are ignored.
            if (!IsOpen())
                return;

            checkVisible();
        }


        public bool IsEnableCreateTest()
        {
            if (!IsOpen())
                return false;
            if (IsRO)
                return false;

            // In a local project, creating tests is always allowed outside read-only mode;
            // otherwise the CreateAndEditClashTests right decides.
            if (this.project.IsLocal)
                return true;

            return this.project.IsEnable(vim.Marker.OP.CreateAndEditClashTests, true);
        }

        /// <summary>
        /// Read-only mode gives no rights even on local tests. An editor entry with Permission 0
        /// gives Admin; any other value gives only EditResult.
        /// </summary>
        public RightsEnum GetRights(IClashesTest test)
        {
            if (!IsOpen())
                return RightsEnum.None;
            if (IsRO)
                return RightsEnum.None;

            // Local tests give Admin before any project right is consulted.
            if(test.IsLocal)
                return RightsEnum.Admin;

            if (project.IsEnable(vim.Marker.OP.ClashTests))
                return RightsEnum.Admin;

            if (project.IsEnable(vim.Marker.OP.ClashTestsEditror))
                return RightsEnum.Admin;

            if (test.Editors != null)
            { 
                var curUserEMail = vim.UserInfo.CurrentUserEMail;
                foreach (var item in test.Editors)
                {
                    // Only the first matching editor entry counts, so a later entry for the same
                    // email never changes the result.
                    if (String.Equals(item.Email, curUserEMail, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (item.Permission == 0)
                            return RightsEnum.Admin;
                        return RightsEnum.EditResult;
                    }
                }
            }

            return RightsEnum.None;
        }

        public RightsEnum GetRights(Guid testGuid)
        {
            if (!IsOpen())
                return RightsEnum.None;

            ClashesTest clsTest;
            // An unknown GUID gives None.
            if (mapClashesTests.TryGetValue(testGuid, out clsTest))
            {
                return this.GetRights(clsTest);
            }

            return RightsEnum.None;
        }



		/// <summary>
		/// Follows the same local/shared split as SetTestNameAsync, applied to the public flag.
		/// </summary>
		public async Task<ResultInfo> SetTestPublicAsync(CancellationToken cancellationToken, IClashesTest iTest, bool IsPublic)
		{
			if (!IsOpen())
				return new ResultInfo(Result.Unknown_Error, "ClashesAPI not open");
			if (IsRO)
				return new ResultInfo(Result.InvalidOperation, "ClashesAPI open in R/O mode");

			if (iTest.IsLocal)
			{
				return cache.try_transaction_commit((dbc) =>
				{
					var clsTest = iTest as ClashesTest;
					clsTest.internal_body.IsPublic = IsPublic;
					cache.Update(ref clsTest.internal_body);
					return ResultInfo.Ok;
				});
			}
			else
			{
				try
				{
					await semaphoreWeb.WaitAsync(cancellationToken);
				}
				catch { return new ResultInfo(Result.OperatipnInProgress); }

				try
				{
					using (new CollectActions())
						return await this.doSetPublicAsync(cancellationToken, iTest as ClashesTest, IsPublic, true);
				}
				finally
				{
					semaphoreWeb.Release();
				}
			}
		}
		#endregion

		#region Export/Import 
		public ResultInfo Export(string filePath, List<IClashesTest> tests)
        {
            if (!IsOpen())
                return new ResultInfo(Result.Unknown_Error, "ClashesAPI not open");

            try
            {
                using (var sw = File.Create(filePath))
                {
                    // Writes version 1.0, the only version Import accepts. The three lists are
                    // sized to the number of tests, and each test adds one entry to each list.
                    var sFile = new SClashesTestsFile
                    {
                        Ident = FileIdend,
                        VersionMajor = 1,
                        VersionMinor = 0,

                        Tests = new List<SClashesTest>(tests.Count),
                        Revisions = new List<SClashesTestRevision>(tests.Count),
                        Customizations = new List<SClashesTestCustomization>(tests.Count)
                    };

                    foreach (var itest in tests)
                    {
                        // Each test is expected to be a ClashesTest, with a revision and a
                        // customization.
                        var clTest = itest as ClashesTest;

                        // Author, creation time, lock state and last synced result state are
                        // cleared, so the exported file carries only the test definition and
                        // customization. Results are not exported.
                        SClashesTest sTest = clTest.body;
                        sTest.Autor = null;
                        sTest.Created = DateTime.MinValue;
                        sTest.IsLock = false;
                        sTest.IsMyLock = false;
                        sTest.LockAuthor = null;
                        sTest.LockDateTime = DateTime.MinValue;
                        sTest.LastITSyncedResultState_GUID = Guid.Empty;
                        sFile.Tests.Add(sTest);

                        SClashesTestRevision sRevision;
                        {
                            sRevision = new SClashesTestRevision();

                            var internal_body = clTest.revision.body;

                            // The exported revision links the test and its customization by GUID
                            // only; Result_GUID is left unset, since results are not part of the
                            // file.
                            sRevision.Test_GUID = sTest.GUID;
                            sRevision.GUID = internal_body.GUID;
                            sRevision.Customization_GUID = internal_body.Customization_GUID;

                            sFile.Revisions.Add(sRevision);
                        }

                        var customization = clTest.revision.customization.body;

                        // The customization body is added as it stands, with no fields cleared.
                        sFile.Customizations.Add(customization);
                    }

                    SClashesTestsFile.Serialize(sw, sFile);
                }
            }
            catch (IOException ex)
            {
                return new ResultInfo(Result.FileSystem_Error, ex.Message, ex);
            }
            catch (Exception ex)
            {
                return new ResultInfo(Result.Unknown_Error, ex.Message, ex);
            }

            return ResultInfo.Ok;
        }
        public ResultInfo Import(string filePath, out List<IClashesTest> tests)
        {
            // The out list is created before any check, so callers always get a list, which stays
            // empty on every early return.
            tests = new List<IClashesTest>();

            if (!this.IsOpen())
                return new ResultInfo(Result.Unknown_Error, "ClashesAPI not open");

            // Import requires the same right as creating a test.
            if (!IsEnableCreateTest())
                return new ResultInfo(Result.InvalidOperation);

            try
            {
                SClashesTestsFile testsFile = null;
                using (var sw = File.OpenRead(filePath))
                {
                    testsFile = SClashesTestsFile.Deserialize(sw);
                    // A wrong identifier throws, and the general catch turns that into
                    // Unknown_Error.
                    if (testsFile.Ident != FileIdend)
                        throw new Exception($"Unknown File Ident: { testsFile.Ident }");
                    // Accepts only version 1.0 files; any other major version, or a higher minor
                    // version, is rejected.
                    if (testsFile.VersionMajor != 1 || testsFile.VersionMinor > 0)
                        throw new Exception($"Unknown File Version: { testsFile.VersionMajor }.{ testsFile.VersionMinor }");
                }

                // A lambda cannot capture an out parameter, so the transaction body fills this
                // alias of tests instead.
                var new_tests = tests;
                var ret = cache.try_transaction_commit((dbc) =>
                {
                    foreach (var stest in testsFile.Tests)
                    {
                        {
                            SClashesTest sTest = stest;

                            // ищем ревизию
                            var sRev = testsFile.Revisions.Find(item => item.Test_GUID == stest.GUID);

                            var sCustom = testsFile.Customizations.Find(item => item.GUID == sRev.Customization_GUID);

                            // Every GUID is replaced, so importing the same file twice makes
                            // separate tests that never collide with existing ones.
                            sCustom.GUID = Guid.NewGuid();
                            sRev.Customization_GUID = sCustom.GUID;

                            sRev.GUID = Guid.NewGuid();

                            sTest.GUID = Guid.NewGuid();
                            sRev.Test_GUID = sTest.GUID;

                            // Each imported test gets a new, empty result whose file location is
                            // made from the result's own GUID.
                            var sResult = new SClashesTestResult
                            {
                                GUID = Guid.NewGuid()
                            };
                            sResult.FileLocation.MakeNew(sResult.GUID);

                            // Result and customization are inserted first, because the revision
                            // row stores their db ids and the test stores the revision's id.
                            cache.Insert(ref sResult);
                            cache.Insert(ref sCustom);

                            sRev.Result_GUID = sResult.GUID;
                            sRev.custom_db_id = sCustom.db_id;
                            sRev.result_db_id = sResult.db_id;

                            cache.Insert(ref sRev);

                            // The test row points at its local revision by db id, which is known
                            // only after the revision insert.
                            sTest.local_rev_id = sRev.db_id;
                            cache.Insert(ref sTest);


                            var clsResult = new ClashesTestResult(sResult);
                            // The result is created against the project and then closed before the
                            // in-memory objects are linked.
                            var retCreate = clsResult.Create(this.project);
                            // A failed result creation returns a non-Ok result, which makes
                            // try_transaction_commit roll back every test imported so far.
                            if (!retCreate.IsOk)
                                return retCreate;
                            clsResult.Close();

                            var clsCustom = new ClashesTestCustomization(sCustom);

                            // The revision is linked to its result and customization in both
                            // directions before the test is wrapped around it.
                            var clsRevision = new ClashesTestRevision(sRev);
                            clsRevision.setResult(clsResult);
                            clsRevision.setCustomization(clsCustom);
                            clsCustom.setRevisionStartState(clsRevision);
                            clsResult.setRevisionStartState(clsRevision);

                            var clsTest = new ClashesTest(sTest);
                            clsTest.setLocalRevision(clsRevision);
                            new_tests.Add(clsTest);
                        }
                    }

                    // Reaching this point commits every inserted row in one transaction.
                    return ResultInfo.Ok;
                });

                // Tests are registered only after the commit succeeds. On failure the output list
                // is emptied, so callers never see rows that were rolled back.
                if (ret.IsOk)
                { 
                    foreach (var item in new_tests)
                        addClashTest(item as ClashesTest);
                }
                else
                {
                    new_tests.Clear();
                }

                // The transaction result is returned as is, whether the import succeeded or
                // failed.
                return ret;
            }
            catch (IOException ex)
            {
                return new ResultInfo(Result.FileSystem_Error, ex.Message, ex);
            }
            catch (Exception ex)
            {
                return new ResultInfo(Result.Unknown_Error, ex.Message, ex);
            }
        }
		#endregion

        /// <summary>
        /// Saves pending customization changes of each local revision. SkipOperation means nothing
        /// was written.
        /// </summary>
        private ResultInfo saveCustomizationsChanges(SQLiteConnection dbc)
        {
            bool isFlush = false;
            foreach (var item in mapClashesTests)
            {
                // Tests with no local revision or no customization are skipped, and == true turns
                // the nullable result into a plain bool. Every customization is saved, even after
                // the first one reports a change.
                if (item.Value.local_revision?.customization?.saveChanges(dbc) == true)
                    isFlush = true;
            }

            if (!isFlush)
                return new ResultInfo(Result.SkipOperation);

            return ResultInfo.Ok;
        }
    }
}

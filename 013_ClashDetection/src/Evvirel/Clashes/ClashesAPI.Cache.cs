/*
 * Keeps one SQLite connection to a per-project clash database and stores tests, revisions,
 * customizations and results in it as serialized blobs, plus a few id columns. OpenDB finds or
 * creates the file and checks a format number, and rebuilds a writable file whose format does not
 * match. The two try_transaction methods run a callback on the connection under a lock and inside
 * a transaction, and turn exceptions into ResultInfo values unless isThrow is set. The CRUD
 * methods call sqlc directly, with no lock or transaction of their own, and copy the ids that
 * SQLite generates back into the caller's variables.
 */
using amazon.lib;
using SQLite;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Evvirel.Clashes
{
	// SQlite DB
	public partial class ClashesAPI
	{
		private partial class Cache
		{
			/// <summary>
			/// Null means closed; each transaction helper and CloseDB checks it before use.
			/// </summary>
			private SQLiteConnection sqlc = null;

			public ralveto.Project project { get; private set; } = null;
			/// <summary>
			/// Defaults to true; while read-only, OpenDB never creates, deletes or rebuilds the
			/// file and returns an error instead.
			/// </summary>
			public bool IsRO { get; private set; } = true;

			public const string DB_NAME = "clashes.db";
			/// <summary>
			/// Stored as the value of parameter row 1; any other stored value makes validateDB
			/// fail.
			/// </summary>
			public const int CLASHES_FORMAT = 17;

			/// <summary>
			/// Runs func and then always rolls back any transaction this call began, so nothing
			/// func writes is kept. SQLite Interrupt maps to OperatipnInProgress, other SQLite
			/// errors to DB_Error, IOException to FileSystem_Error and anything else to
			/// Unknown_Error; with isThrow the exception is logged and rethrown instead.
			/// </summary>
			public ResultInfo try_transaction_rollback(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false)
			{
				var dbc = sqlc;
				if (dbc == null)
				{
					Log.Write($"{ nameof(ClashesAPI) }.{ nameof(Cache) }.{ nameof(try_transaction_rollback) }: closed");
					Log.Write("{0}", Environment.StackTrace);

					if (!isThrow)
						return new ResultInfo(Result.Unknown_Error, "ClashesCache is closed");
				}

				// The lock makes the IsInTransaction check, BeginTransaction and func one unit for
				// every caller sharing this connection.
				lock (dbc)
				{
					// Read before beginning, so a nested call joins the outer transaction and only
					// the outermost call ends it.
					bool isInTransaction = dbc.IsInTransaction;
					try
					{
						if(!isInTransaction)
							dbc.BeginTransaction();

						return func(dbc);
					}
					catch (SQLiteException ex)
					{
						Log.Write($"{ex}");
						if (isThrow)
							throw;
						if (ex.Result == SQLite3.Result.Interrupt)
							return new ResultInfo(Result.OperatipnInProgress, $"{ex.Result}", ex);
						return new ResultInfo(Result.DB_Error, $"{ex.Result}", ex);
					}
					catch (IOException ex)
					{
						Log.Write($"{ex}");
						if (isThrow)
							throw;
						return new ResultInfo(Result.FileSystem_Error, null, ex);
					}
					catch (Exception ex)
					{
						Log.Write($"{ex}");
						if (isThrow)
							throw;
						return new ResultInfo(Result.Unknown_Error, null, ex);
					}
					finally
					{
						if (!isInTransaction)
						{
							try
							{
								// Rollback errors are swallowed so they cannot replace the
								// returned result or the exception in flight.
								dbc.Rollback();
							}
							catch { }
						}
					}
				}
			}

			/// <summary>
			/// Commits only when this call began the transaction and func returned Result.Ok; any
			/// other result, or any exception, rolls it back.
			/// </summary>
			public ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false)
			{
				var dbc = sqlc;
				if (dbc == null)
				{
					Log.Write($"{ nameof(ClashesAPI) }.{ nameof(Cache) }.{ nameof(try_transaction_commit) }: closed");
					Log.Write("{0}", Environment.StackTrace);

					if (!isThrow)
						return new ResultInfo(Result.Unknown_Error, "ClashesCache is closed");
				}

				lock (dbc)
				{
					bool isInTransaction = dbc.IsInTransaction;
					try
					{
						if (!isInTransaction)
							dbc.BeginTransaction();

						var res = func(dbc);

						// In a nested call the result is only passed up; for example, if an inner
						// call returns DB_Error, its writes stay pending until the outermost call
						// commits or rolls back according to its own func's result.
						if (!isInTransaction)
						{
							if (res.res == Result.Ok)
								dbc.Commit();
							else
								dbc.Rollback();
						}

						return res;
					}
					catch (SQLiteException ex)
					{
						Log.Write($"{ex}");
						if (!isInTransaction)
						{
							try
							{
								dbc.Rollback();
							}
							catch { }
						}
						if (isThrow)
							throw;
						if (ex.Result == SQLite3.Result.Interrupt)
							return new ResultInfo(Result.OperatipnInProgress, $"{ex.Result}", ex);
						// A disk-full error is built with ResultInfo.FromException instead of the
						// generic DB_Error result.
						if (ex.Result == SQLite3.Result.Full)
						{
							return ResultInfo.FromException(ex, "");
						}

						return new ResultInfo(Result.DB_Error, $"{ex.Result}", ex);
					}
					catch (IOException ex)
					{
						Log.Write($"{ex}");
						if (!isInTransaction)
						{
							try
							{
								dbc.Rollback();
							}
							catch { }
						}
						if (isThrow)
							throw;
						return new ResultInfo(Result.FileSystem_Error, null, ex);
					}
					catch (Exception ex)
					{
						Log.Write($"{ex}");
						if (!isInTransaction)
						{
							try
							{
								dbc.Rollback();
							}
							catch { }
						}
						if (isThrow)
							throw;
						return new ResultInfo(Result.Unknown_Error, ex.Message, ex);
					}
				}
			}

			/// <summary>
			/// Reads parameter row 1 and accepts the file only when it holds CLASHES_FORMAT; for
			/// example, a file holding 16 is rejected.
			/// </summary>
			private bool validateDB(SQLiteConnection dbc)
			{
				var fmt = dbc.Find<ParamAsInt>(1);
				if (fmt.value != CLASHES_FORMAT)
					return false;

				return true;
			}

			private void initDB(SQLiteConnection dbc)
			{
				dbc.CreateTable<ParamAsBlob>();
				ParamAsBlob asBlob = new ParamAsBlob();
				// Creates rows 1 to 31, so row 1 already exists when the Update below writes the
				// format number into it.
				for (int i = 1; i < 32; ++i)
				{
					asBlob.id = i;
					dbc.Insert(asBlob);
				}

				ParamAsInt asInt = new ParamAsInt() {
					id = 1,
					value = CLASHES_FORMAT
				};
				dbc.Update(asInt);


				dbc.CreateTable<dbClashesTest>();
				dbc.CreateTable<dbClashesTestRevision>();
				dbc.CreateTable<dbClashesTestCustomization>();
				dbc.CreateTable<dbClashesTestResult>();
			}

			#region OpenDB/CloseDB
			/// <summary>
			/// Opens the database under the project's marker folder; the out parameter shadows the
			/// sqlc field inside this method.
			/// </summary>
			private ResultInfo OpenDB(ralveto.ProjectReference projectReference, out SQLiteConnection sqlc)
			{
				sqlc = null;
				try
				{
					string FileName = ralveto.ProjectReference.MakeProjectDir(vim.MarkerAPI.Cache.folderName(projectReference));
					FileName = Path.Combine(FileName, DB_NAME);

					bool createTable = false;
					if (File.Exists(FileName))
					{
						try
						{
							// FullMutex makes SQLite serialize use of the connection across
							// threads.
							SQLiteOpenFlags flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex;
							if (IsRO)
								flags = SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex;
							sqlc = new SQLiteConnection(FileName, flags);
							// A wrong format is handled like a damaged file: the connection is
							// disposed and, when writable, the file is deleted so the code below
							// recreates it.
							if (!validateDB(sqlc))
							{
								try
								{
									sqlc.Dispose();
								}
								catch(Exception ex) { Log.Write($"{ex}"); }
								sqlc = null;

								if (IsRO)
									return new ResultInfo(Result.Unknown_Error, "Unknown db format");
								else
									File.Delete(FileName);
							}
						}
						catch (Exception ex)
						{
							// Any failure to open or validate an existing file is treated the same
							// way: read-only returns FileSystem_Error, writable deletes the file.
							if (sqlc != null)
							{
								try
								{
									sqlc.Dispose();
								}
								catch(Exception ex2) { Log.Write($"{ex2}"); }
								sqlc = null;
							}

							Log.Write($"{ex}");
							if (IsRO)
								return new ResultInfo(Result.FileSystem_Error, ex.Message, ex);

							File.Delete(FileName);
						}
					}
					else if (IsRO)
					{
						return new ResultInfo(Result.Unknown_Error, $"Database file '{FileName}' not found");
					}

					// Still null only when the file did not exist or was just deleted, so a new
					// file and schema are created.
					if (sqlc == null)
					{
						createTable = true;

						sqlc = new SQLiteConnection(FileName, 
							SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);
					}

					// While another connection holds a lock, SQLite retries for up to 10 seconds
					// before it reports busy.
					sqlc.BusyTimeout = TimeSpan.FromSeconds(10);
					if (createTable)
					{
						// isThrow is true, so a failure in initDB reaches the outer catch, which
						// disposes the connection and returns FileSystem_Error.
						try_transaction_commit(dbc =>
						{
							initDB(dbc);
							return ResultInfo.Ok;
						}, true);
					}
				}
				catch (Exception ex)
				{
					if (sqlc != null)
					{
						try
						{
							sqlc.Dispose();
						}
						catch(Exception ex2) { Log.Write($"{ex2}"); }
						sqlc = null;
					}

					Log.Write($"{ex}");

					return new ResultInfo(Result.FileSystem_Error, ex.Message, ex);
				}

				return ResultInfo.Ok;
			}

			private void CloseDB()
			{
				if (sqlc != null)
				{
					try
					{
						sqlc.Dispose();
					}
					catch(Exception ex) { Log.Write($"{ex}"); }
					sqlc = null;
				}
			}
			#endregion

			#region Crud
			/// <summary>
			/// Each Insert serializes the object into body; sqlite-net writes the new
			/// auto-increment id into the row object, and ref lets the caller's variable receive it
			/// as db_id.
			/// </summary>
			public void Insert(ref SClashesTestResult sResult)
			{
				var dbResult = new dbClashesTestResult
				{
					body = SClashesTestResult.SerializeToBytes(sResult)
				};

				sqlc.Insert(dbResult);
				sResult.db_id = dbResult.id;
			}
			public void Insert(ref SClashesTestCustomization sCustom)
			{
				var dbCustom = new dbClashesTestCustomization
				{
					body = SClashesTestCustomization.SerializeToBytes(sCustom)
				};

				sqlc.Insert(dbCustom);
				sCustom.db_id = dbCustom.id;
			}
			public void Insert(ref SClashesTestRevision sRev)
			{
				var dbRev = new dbClashesTestRevision
				{
					body = SClashesTestRevision.SerializeToBytes(sRev),
					custom_id = sRev.custom_db_id,
					result_id = sRev.result_db_id
				};

				sqlc.Insert(dbRev);
				sRev.db_id = dbRev.id;
			}
			public void Insert(ref SClashesTest sTest)
			{
				var dbTest = new dbClashesTest
				{
					body = SClashesTest.SerializeToBytes(sTest),
					cloud_rev_id = sTest.cloud_rev_id,
					local_rev_id = sTest.local_rev_id,
				};

				sqlc.Insert(dbTest);
				sTest.db_id = dbTest.id;
			}

			/// <summary>
			/// Each Update loads the row by db_id, replaces body and, where present, the link
			/// columns, then writes the row back.
			/// </summary>
			public void Update(ref SClashesTestResult s)
			{
				var dbo = sqlc.Find<dbClashesTestResult>(s.db_id);
				dbo.body = SClashesTestResult.SerializeToBytes(s);
				sqlc.Update(dbo);
			}
			public void Update(ref SClashesTestCustomization s)
			{
				var dbo = sqlc.Find<dbClashesTestCustomization>(s.db_id);
				dbo.body = SClashesTestCustomization.SerializeToBytes(s);
				sqlc.Update(dbo);
			}
			public void Update(ref SClashesTestRevision s)
			{
				var dbo = sqlc.Find<dbClashesTestRevision>(s.db_id);
				dbo.custom_id = s.custom_db_id;
				dbo.result_id = s.result_db_id;
				dbo.body = SClashesTestRevision.SerializeToBytes(s);
				sqlc.Update(dbo);
			}
			public void Update(ref SClashesTest s)
			{
				var dbo = sqlc.Find<dbClashesTest>(s.db_id);
				dbo.local_rev_id = s.local_rev_id;
				dbo.cloud_rev_id = s.cloud_rev_id;
				dbo.body = SClashesTest.SerializeToBytes(s);
				sqlc.Update(dbo);
			}

			/// <summary>
			/// result.Delete(project) runs before the row is removed.
			/// </summary>
			public void Delete(ClashesTestResult result)
			{
				if (result == null)
					return;
				result.Delete(project);
				sqlc.Delete<dbClashesTestResult>(result.internal_body.db_id);
			}
			public void Delete(ClashesTestCustomization custom)
			{
				if (custom == null)
					return;
				sqlc.Delete<dbClashesTestCustomization>(custom.internal_body.db_id);
				// The id is reset to 0 so the object no longer points at a deleted row.
				custom.internal_body.db_id = 0;
			}
			/// <summary>
			/// Removes the revision's result and customization first unless a keep flag is set; a
			/// null child returns early in its own Delete.
			/// </summary>
			public void Delete(ClashesTestRevision revision, bool keepCostomization = false, bool keepResult = false)
			{
				if (revision == null)
					return;

				if(!keepResult)
					Delete(revision.result);
				if(!keepCostomization)
					Delete(revision.customization);

				sqlc.Delete<dbClashesTestRevision>(revision.internal_body.db_id);
			}
			/// <summary>
			/// Removes both revisions with their results and customizations, then the test row.
			/// </summary>
			public void Delete(ClashesTest test)
			{
				this.Delete(test.cloud_revision, keepCostomization: false, keepResult: false);
				this.Delete(test.local_revision, keepCostomization: false, keepResult: false);

				sqlc.Delete<dbClashesTest>(test.internal_body.db_id);
			}

			/// <summary>
			/// Makes a writable copy of a revision with new GUIDs and new rows. Of the result, only
			/// its file is copied, not its body; the customization and revision bodies are copied
			/// and then relinked.
			/// </summary>
			public ClashesTestRevision CloneForEdit(ClashesTestRevision origin)
			{
				// создать копию Result
				var sNewResult = new SClashesTestResult
				{
					GUID = Guid.NewGuid()
				};
				sNewResult.FileLocation.MakeNew(sNewResult.GUID);
				this.Insert(ref sNewResult);

				var clsNewResult = new ClashesTestResult(sNewResult);

				var internal_body = origin.result.body;
				string old_file = internal_body.FileLocation.FullLocalPath(project);
				string new_file = sNewResult.FileLocation.FullLocalPath(project);
				// A missing result file is skipped; an existing target file is overwritten.
				if (File.Exists(old_file))
					File.Copy(old_file, new_file, true);

				// создать копию Customization
				var sNewCustom = origin.customization.body;
				sNewCustom.GUID = Guid.NewGuid();
				sNewCustom.IsRO = false;
				this.Insert(ref sNewCustom);
				var clsNewCustom = new ClashesTestCustomization(sNewCustom);

				// с новыми ссылками на Customization/Result создать копию Revision
				var sNewRevision = origin.body;
				// db_id is cleared so the copy is stored as a new row, not confused with the
				// origin's row.
				sNewRevision.db_id = 0;
				sNewRevision.GUID = Guid.NewGuid();
				sNewRevision.Customization_GUID = sNewCustom.GUID;
				sNewRevision.Result_GUID = sNewResult.GUID;
				sNewRevision.custom_db_id = sNewCustom.db_id;
				sNewRevision.result_db_id = sNewResult.db_id;
				sNewRevision.FillLocalCreated();
				// Runs after both child inserts, because custom_db_id and result_db_id come from
				// those inserts.
				this.Insert(ref sNewRevision);

				var clsNewRevision = new ClashesTestRevision(sNewRevision);

				// Links the new objects to each other so the revision, customization and result
				// refer to one another.
				clsNewRevision.setResult(clsNewResult);
				clsNewRevision.setCustomization(clsNewCustom);
				clsNewCustom.setRevisionStartState(clsNewRevision);
				clsNewResult.setRevisionStartState(clsNewRevision);

				return clsNewRevision;
			}
			#endregion
		}
	}
}

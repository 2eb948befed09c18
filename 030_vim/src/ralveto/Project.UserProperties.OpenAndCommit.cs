/*
 * Keeps a project's user-defined attributes in a local SQLite file and moves them to and from
 * revision content databases. In a viewer branch, Open creates or validates a writable
 * .user/props.db that holds UserAttrib, a Log of pending edits and StorageProp markers. In other
 * branches, Open reads the current revision's content read-only. Committing has two phases:
 * CommitBeginImpl writes a new content file and records its uuid, then CommitEndImpl either
 * accepts or drops it. CloudToLocal, LocalToCloud and RestoreRevision first rewrite the local
 * markers and tables, then repeat the operation on each cad document's and part's own property
 * database.
 */
using System;
using System.Collections.Generic;
using System.IO;

using SQLite;
using amazon.lib;
using ralveto.db;

namespace ralveto {
public partial class Project : IDisposable {
	public partial class UserProperties {
		/// <summary>
		/// One row per pending change to a UserAttrib. op holds a DbLog.Op value as an int and
		/// attrib_id names the changed attribute. Rows are cleared once a commit is accepted or the
		/// local state is rewritten.
		/// </summary>
		[Table("Log")]
		public class DbLog : ralveto.db.AttribBase {
			/// <summary>
			/// These numbers are stored in the op column, so existing values must keep their
			/// numbers.
			/// </summary>
			public enum Op {
				Add			= 0,
				Update		= 1,
				Delete		= 2
			};

			[PrimaryKey, AutoIncrement]
			public long id { get; set; }
			public int op  { get; set; }
			[Indexed]
			public long attrib_id { get; set; }
		}

		/// <summary>
		/// Key/value markers. Row 1 holds the uuid of a content file that CommitBeginImpl wrote and
		/// CommitEndImpl has not yet settled. Row 2 holds the uuid of the committed content that
		/// the local UserAttrib table already matches. Rows are reset by writing them with a null
		/// prop, not by deleting them.
		/// </summary>
		[Table("StorageProp")]
		public class DbStorageProp {
			[PrimaryKey]
			public long id { get; set; }
			public string prop { get; set; }
		}

		/// <summary>
		/// Writes a new user-properties content file for the current revision and registers it in
		/// the project database. The file is named after a fresh uuid and is filled either from the
		/// local UserAttrib table or from the last committed content with the log replayed onto it.
		/// Its uuid stays in StorageProp row 1 until CommitEndImpl settles it.
		/// </summary>
		internal ResultInfo CommitBeginImpl(ralveto.db.ProjectRev lastUpdateRev) {
			if (!IsOpen) {
				return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
			}

			int log_count = 0;
			var cur_row_ok = try_transaction_rollback((dbc) => {
				log_count = dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM Log");
				return ResultInfo.Ok;
			}, false);
			if (!cur_row_ok.IsOk) return cur_row_ok;
			// With no log rows nothing has changed since the last commit, so no content is
			// created.
			if (log_count == 0) return ResultInfo.Ok;

			UserPropsContent lastUpdateContent = null;
			string lastUpdateContentUUID = null;
			// A null revision, or one with no user-props content, leaves both values null.
			if (lastUpdateRev != null) {
				lastUpdateContent = getContent(project, lastUpdateRev);
				if (lastUpdateContent != null) {
					project.try_transaction_rollback((dbc) => {
						lastUpdateContentUUID = dbc.Find<ralveto.db.ContentUUID>(lastUpdateContent.content_id).uuid;
						return ResultInfo.Ok;
					});
				}
			}

			// The location has one item named after the new uuid. The UserPropsContent built from
			// it is used here only to resolve that file's local path.
			var content = new ralveto.db.Content() { project_revision_id = project.currentProjectRev.id, content_type = ContentType.user_props };
			var content_uuid = Guid.NewGuid().ToString("N");
			var file_name_for_content_location = $"{content_uuid}.db";
			var content_location = vim.ItemsLocation.CreateEmpty(1);
			content_location.items[0].file_name = file_name_for_content_location;
			content_location.items[0].cloud_flags = 1;
			var content_location_b = vim.ItemsLocation.SerializeToBytes(content_location);
			var response = new Responce() { location = content_location_b, branch_folder = project.currentProjectRev.branch_folder };
			UserPropsContent new_content = new UserPropsContent(project, response);
			var NEW_content_full_local_path = new_content.FullLocalPathByIndex(0);
			try {
				Utils.EnsureDirectory(NEW_content_full_local_path);
				using (SQLite.SQLiteConnection NEW_sqlc = new SQLite.SQLiteConnection(NEW_content_full_local_path, true)) {
					InitDB(NEW_sqlc);
					NEW_sqlc.CreateTable<ralveto.db.UserAttrib>();
				}
			}
			catch(Exception e) {
				Log.Write(e.ToString());
				return new ResultInfo(Result.IOError, e.Message, e);
			}

			string cacheUpdateUUID = null;
			cur_row_ok = try_transaction_rollback((dbc) => {
				cacheUpdateUUID = dbc.Find<DbStorageProp>(2)?.prop;
				return ResultInfo.Ok;
			}, false);
			if (!cur_row_ok.IsOk) return cur_row_ok;
			// When row 2 equals the last committed uuid, the local table is taken as that content
			// with the logged edits already applied, so it is copied as is. Ordinal equality also
			// holds when both values are null.
			var useCache = String.Equals(cacheUpdateUUID, lastUpdateContentUUID, StringComparison.Ordinal);

			// Both files are attached to the local connection so one transaction can copy between
			// them. The old content is needed only when the cache cannot be used.
			try {
				if (!useCache)
					_sqlc.Execute("ATTACH DATABASE ? AS content", lastUpdateContent.FullLocalPathByIndex(0));
				_sqlc.Execute("ATTACH DATABASE ? AS new_content", NEW_content_full_local_path);
			} catch (Exception e) {
				Log.Write(e.ToString());
				return new ResultInfo(Result.UnexpectedError, e.Message, e);
			}

			var dup_row_ok = try_transaction_commit((dbc) => {
				if (useCache) {
					dbc.Execute($@"INSERT INTO new_content.UserAttrib SELECT * FROM UserAttrib");
				}
				else {
					dbc.Execute($@"INSERT INTO new_content.UserAttrib SELECT * FROM content.UserAttrib");
					applayLog(dbc, "new_content.UserAttrib");
				}
				// Row 1 marks this file as written but not yet confirmed; CommitEndImpl reads it
				// back.
				dbc.InsertOrReplace(new DbStorageProp() { id = 1, prop = content_uuid });
				return ResultInfo.Ok;
			}, false);

			// Detaching runs whether or not the copy succeeded, and its errors are only logged, so
			// the copy result is what gets returned.
			try {
				if (!useCache)
					_sqlc.Execute("DETACH DATABASE content");
				_sqlc.Execute("DETACH DATABASE new_content");
			} catch (Exception e) {
				Log.Write(e.ToString());
			}

			if (dup_row_ok.IsOk) {
				// The current revision keeps a single user-props content. Earlier records are
				// deleted before the new one is inserted, in the same project transaction.
				dup_row_ok = project.try_transaction_commit((dbc) => {
					var old_contents = project.queryContent(ContentType.user_props, project.currentProjectRev.id);
					if (old_contents != null) {
						foreach (var c in old_contents) {
							var old_content = new ralveto.db.Content() { id = c.content_id, loc_id = c.loc_id };
							Project.Delete(dbc, old_content);
						}
					}
					Project.Insert(dbc, content, content_uuid, content_location_b);
					return ResultInfo.Ok;
				});
			}
			return dup_row_ok;
		}

		/// <summary>
		/// Settles the content written by CommitBeginImpl. With ok, row 2 takes the pending uuid,
		/// row 1 is cleared and the log is emptied, so the next commit can copy from the local
		/// table. Without ok, only row 1 is cleared and the current revision's user-props content
		/// records are deleted, so the log stays for a later commit. Both branches return NoChanges
		/// when row 1 is empty.
		/// </summary>
		internal ResultInfo CommitEndImpl(bool ok) {
			if (ok) {
				return try_transaction_commit((dbc) => {
					var prop = dbc.Find<DbStorageProp>(1);
					var content_uuid = prop?.prop;
					if (String.IsNullOrEmpty(content_uuid)) {
						return new ResultInfo(Result.NoChanges);
					}

					dbc.InsertOrReplace(new DbStorageProp() { id = 1 });
					dbc.InsertOrReplace(new DbStorageProp() { id = 2, prop = content_uuid });
					dbc.Execute("DELETE FROM Log");
					return ResultInfo.Ok;
				}, false);
			}
			else {
				var dup_row_ok = try_transaction_commit((dbc) => {
					var prop = dbc.Find<DbStorageProp>(1);
					var content_uuid = prop?.prop;
					if (String.IsNullOrEmpty(content_uuid)) {
						return new ResultInfo(Result.NoChanges);
					}

					dbc.InsertOrReplace(new DbStorageProp() { id = 1 });
					return ResultInfo.Ok;
				}, false);
				if (dup_row_ok.IsOk) {
					// This cleanup's result is not returned; the caller sees only the outcome of
					// clearing row 1.
					project.try_transaction_commit((dbc) => {
						var old_contents = project.queryContent(ContentType.user_props, project.currentProjectRev.id);
						if (old_contents != null) {
							foreach (var c in old_contents) {
								var old_content = new ralveto.db.Content() { id = c.content_id, loc_id = c.loc_id };
								Project.Delete(dbc, old_content);
							}
						}
						return ResultInfo.Ok;
					});
				}
				return dup_row_ok;
			}
		}

		private Dictionary<long, ralveto.db.UserAttrib> cacheMap = null;
		private Dictionary<long, ralveto.db.UserAttrib> cacheHashMap = null;
		private List<ralveto.db.UserAttrib> cacheList = null;

		public int ModifyCounter { get; private set; } = 0;

		/// <summary>
		/// Also false after openRO succeeds without a content file, because that path leaves _sqlc
		/// null.
		/// </summary>
		public bool IsOpen { get { return _sqlc != null; } }

		/// <summary>
		/// A failed read leaves the count at 0, so an error reads as unchanged.
		/// </summary>
		public bool IsChangedAttribs {
			get {
				if (!IsOpen) return false;
				int log_count = 0;
				try_transaction_rollback((dbc) => {
					log_count = dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM Log");
					return ResultInfo.Ok;
				}, false);
				return log_count > 0;
			}
		}

		public bool IsChangedValues {
			get {
				if (!IsOpen) return false;
				// Any cad document or part whose props.db under .user/<uuid> has log rows counts as a
				// change; the scan stops at the first one.
				var data = new ChangedPropCheckData() { userProperties = this };
				project.try_transaction_rollback(data.isProjectChanged_checkPropDeltaDependedDocs);
				return data.changed;
			}
		}

		/// <summary>
		/// Attribute changes are checked first; the document scan runs only when none are found.
		/// </summary>
		public bool IsChanged { get { return IsChangedAttribs || IsChangedValues; } }

		/// <summary>
		/// Drops both markers and all pending attribute edits but leaves the UserAttrib rows. It
		/// then runs CloudToLocal on every cad document's and part's property database, stopping at
		/// the first failure. A document whose open returns Ok with no database is skipped.
		/// </summary>
		public ResultInfo CloudToLocal() {
			if (!IsOpen) {
				return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
			}

			var cur_row_ok = try_transaction_commit((dbc) => {
				dbc.InsertOrReplace(new DbStorageProp() { id = 1 });
				dbc.InsertOrReplace(new DbStorageProp() { id = 2 });
				dbc.Execute("DELETE FROM Log");
				return ResultInfo.Ok;
			}, false);
			if (!cur_row_ok.IsOk) return cur_row_ok;

			var cads = project.Prj4_GetCads();
			foreach (var c in cads) {
				ResultInfo ri = Props5.DBConnection.OpenForCloudToLocal(c, out var propdb);
				if (ri.IsOk && propdb != null) {
					ri = propdb.CloudToLocal();
					propdb.Dispose();
				}
				if (!ri.IsOk)
					return ri;

				var cad_parts = project.Prj5_GetCadParts(c.id);
				foreach (var p in cad_parts) {
					ri = Props5.DBConnection.OpenForCloudToLocal(p, out var prop_db);
					if (ri.IsOk && prop_db != null) {
						ri = prop_db.CloudToLocal();
						prop_db.Dispose();
					}
					if (!ri.IsOk)
						return ri;
				}
			}
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Clears both markers and the log, then logs every local attribute as an Add, so the whole
		/// local table counts as pending changes. The per-document loop then works as in
		/// CloudToLocal.
		/// </summary>
		public ResultInfo LocalToCloud() {
			if (!IsOpen) {
				return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
			}

			var cur_row_ok = try_transaction_commit((dbc) => {
				dbc.InsertOrReplace(new DbStorageProp() { id = 1 });
				dbc.InsertOrReplace(new DbStorageProp() { id = 2 });
				dbc.Execute("DELETE FROM Log");
				foreach (var attrib in dbc.Table<UserAttrib>()) {
					// The built-in units-and-transform attribute is written whenever the file is
					// created or reset, so it is left out of the log.
					if (attrib.id != EntityAttributes.EvvirelUnitsAndTrasformAttrib.id) {
						addLog(dbc, attrib, (int)DbLog.Op.Add);
					}
				}
				return ResultInfo.Ok;
			}, false);
			if (!cur_row_ok.IsOk) return cur_row_ok;

			var cads = project.Prj4_GetCads();
			foreach (var c in cads) {
				ResultInfo ri = Props5.DBConnection.OpenForLocalToCloud(c, out var propdb);
				if (ri.IsOk && propdb != null) {
					ri = propdb.LocalToCloud();
					propdb.Dispose();
				}
				if (!ri.IsOk)
					return ri;

				var cad_parts = project.Prj5_GetCadParts(c.id);
				foreach (var p in cad_parts) {
					ri = Props5.DBConnection.OpenForLocalToCloud(p, out var prop_db);
					if (ri.IsOk && prop_db != null) {
						ri = prop_db.LocalToCloud();
						prop_db.Dispose();
					}
					if (!ri.IsOk)
						return ri;
				}
			}
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Makes the local attribute table match a main-branch revision and logs how it differs
		/// from the base. The base is the main revision with the current viewer revision's number.
		/// Only viewer branches are accepted, and an unknown target returns WrongParameters. Row 2
		/// takes the target's content uuid, then every cad document and part is restored to the
		/// same revision, stopping at the first failure.
		/// </summary>
		public ResultInfo RestoreRevision(int revision) {
			if (!IsOpen) {
				return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
			}

			UserPropsContent content = null;
			var log_rev = project.currentProjectRev;
			if (log_rev.branch_type== ProjectBranchType.viewer) {
				var mainRev = project.GetRevision(ProjectBranchType.main, log_rev.number);
				if (mainRev != null)
					content = getContent(project, mainRev);
			}
			else {
				return new ResultInfo(Result.WrongParameters);
			}

			UserPropsContent to_content = null;
			string to_contentUUID = null;
			var to_rev = project.GetRevision(ProjectBranchType.main, revision);
			if (to_rev == null)
				return new ResultInfo(Result.WrongParameters, $"Revision: {revision} not found");

			to_content = getContent(project, to_rev);
			if (to_content != null) project.try_transaction_rollback((dbc) => {
				to_contentUUID = dbc.Find<ralveto.db.ContentUUID>(to_content.content_id).uuid;
				return ResultInfo.Ok;
			});

			try {
				if (to_content != null)
					_sqlc.Execute("ATTACH DATABASE ? AS to_content", to_content.FullLocalPathByIndex(0));
				if (content != null)
					_sqlc.Execute("ATTACH DATABASE ? AS content", content.FullLocalPathByIndex(0));
			} catch (Exception e) {
				Log.Write(e.ToString());
				return new ResultInfo(Result.IOError, e.Message, e);
			}

			var dup_row_ok = try_transaction_commit((dbc) => {
				dbc.InsertOrReplace(new DbStorageProp() { id = 1 });
				dbc.InsertOrReplace(new DbStorageProp() { id = 2, prop = to_contentUUID });
				dbc.Execute("DELETE FROM Log");
				dbc.Execute("DELETE FROM UserAttrib");
				// Both files at different paths give a diff, the same path gives a plain copy with
				// no log, target only gives all Adds, base only gives all Deletes, and neither
				// leaves the table empty. Example: base {1,2} and target {2,3}, with 2's hash
				// changed, logs Delete 1, Update 2 and Add 3 and keeps rows 2 and 3.
				if (to_content != null) {
					if (content != null) {
						if (!String.Equals(to_content.FullLocalPathByIndex(0), content.FullLocalPathByIndex(0), StringComparison.Ordinal)) {
							foreach (var userAttrib in dbc.Query<ralveto.db.UserAttrib>(@"SELECT * FROM content.UserAttrib")) {
								var to_userAttrib = dbc.Find<ralveto.db.UserAttrib>(userAttrib.id, "to_content.UserAttrib");
								if (to_userAttrib != null) {
									dbc.InsertOrReplace(to_userAttrib);
									if (userAttrib.Hash != to_userAttrib.Hash) {
										addLog(dbc, to_userAttrib, (int)DbLog.Op.Update);
									}
								}
								else {
									addLog(dbc, userAttrib, (int)DbLog.Op.Delete);
								}
							}
							foreach (var to_userAttrib in dbc.Query<ralveto.db.UserAttrib>(@"SELECT * FROM to_content.UserAttrib")) {
								var userAttrib = dbc.Find<ralveto.db.UserAttrib>(to_userAttrib.id, "content.UserAttrib");
								if (userAttrib == null) {
									dbc.InsertOrReplace(to_userAttrib);
									addLog(dbc, to_userAttrib, (int)DbLog.Op.Add);
								}
							}
						}
						else {
							dbc.Execute(@"INSERT INTO UserAttrib SELECT * FROM to_content.UserAttrib");
						}
					}
					else {
						foreach (var userAttrib in dbc.Query<ralveto.db.UserAttrib>(@"SELECT * FROM to_content.UserAttrib")) {
							dbc.InsertOrReplace(userAttrib);
							addLog(dbc, userAttrib, (int)DbLog.Op.Add);
						}
					}
				}
				else if (content != null) {
					foreach (var userAttrib in dbc.Query<ralveto.db.UserAttrib>(@"SELECT * FROM content.UserAttrib")) {
						addLog(dbc, userAttrib, (int)DbLog.Op.Delete);
					}
				}
				// The built-in attribute is written last in every case, replacing any copy taken
				// from the target.
				dbc.InsertOrReplace(EntityAttributes.EvvirelUnitsAndTrasformAttrib);
				return ResultInfo.Ok;
			}, false);

			// Detach errors are only logged, as in CommitBeginImpl.
			try {
				if (content != null)
					_sqlc.Execute("DETACH DATABASE content");
				if (to_content != null)
					_sqlc.Execute("DETACH DATABASE to_content");
			} catch (Exception e) {
				Log.Write(e.ToString());
			}

			// The per-document restore runs only if the local rewrite succeeded.
			if (dup_row_ok.IsOk) {
				var cads = project.Prj4_GetCads();
				foreach (var c in cads) {
					dup_row_ok = Props5.DBConnection.OpenForRestoreRevision(c, out var propdb);
					if (dup_row_ok.IsOk && propdb != null) {
						dup_row_ok = propdb.RestoreRevision(to_rev);
						propdb.Dispose();
					}
					if (!dup_row_ok.IsOk)
						return dup_row_ok;

					var cad_parts = project.Prj5_GetCadParts(c.id);
					foreach (var p in cad_parts) {
						dup_row_ok = Props5.DBConnection.OpenForRestoreRevision(p, out var prop_db);
						if (dup_row_ok.IsOk && prop_db != null) {
							dup_row_ok = prop_db.RestoreRevision(to_rev);
							prop_db.Dispose();
						}
						if (!dup_row_ok.IsOk)
							return dup_row_ok;
					}
				}
			}
			return dup_row_ok;
		}

		/// <summary>
		/// Empties the local table and log and clears both markers, leaving only the built-in
		/// attribute. Does nothing when closed, and the transaction result is ignored.
		/// </summary>
		public void ResetAttribs() {
			if (!IsOpen) {
				return;
			}
			try_transaction_commit((dbc) => {
				dbc.InsertOrReplace(new DbStorageProp() { id = 1 });
				dbc.InsertOrReplace(new DbStorageProp() { id = 2 });
				dbc.Execute("DELETE FROM Log");
				dbc.Execute("DELETE FROM UserAttrib");
				dbc.InsertOrReplace(EntityAttributes.EvvirelUnitsAndTrasformAttrib);
				return ResultInfo.Ok;
			}, false);
		}

		/// <summary>
		/// Resets each cad document's and part's property database, opened as for a restore. Open
		/// failures are ignored and the loop continues with the next document.
		/// </summary>
		public void ResetValues() {
			var cads = project.Prj4_GetCads();
			foreach (var c in cads) {
				ResultInfo ri = Props5.DBConnection.OpenForRestoreRevision(c, out var propdb);
				if (ri.IsOk && propdb != null) {
					propdb.Reset();
					propdb.Dispose();
				}

				var cad_parts = project.Prj5_GetCadParts(c.id);
				foreach (var p in cad_parts) {
					ri = Props5.DBConnection.OpenForRestoreRevision(p, out var prop_db);
					if (ri.IsOk && prop_db != null) {
						prop_db.Reset();
						prop_db.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Attributes are reset before values; a failure in one step does not stop the other.
		/// </summary>
		public void Reset() {
			ResetAttribs();
			ResetValues();
		}

		/// <summary>
		/// Opens the current main-branch revision's user-props content read-only. If that revision
		/// has no content or an empty local path, makeEmptyCache runs and Ok is returned with no
		/// connection, so IsOpen stays false. Any other branch type is an error here.
		/// </summary>
		private ResultInfo openRO(Action<SQLite.SQLiteConnection> icu_init)
		{
			var rev = project.currentProjectRev;
			if (rev.branch_type != ProjectBranchType.main) {
				return new ResultInfo(Result.UnexpectedError, "UserProps.openRO: branchType != main");
			}

			var userPropsContent = getContent(project, rev);
			if (userPropsContent == null) {
				makeEmptyCache();
				return ResultInfo.Ok;
			}
			string file = userPropsContent.FullLocalPathByIndex(0);
			if (String.IsNullOrEmpty(file)) {
				Log.Write("UserProps: cloud content is empty, ignore");
				makeEmptyCache();
				return ResultInfo.Ok;
			}
			try {
				_sqlc = new SQLite.SQLiteConnection(file, SQLite.SQLiteOpenFlags.ReadOnly | SQLite.SQLiteOpenFlags.FullMutex);
			}
			catch (Exception e) {
				Log.Write(e.ToString());
				return new ResultInfo(Result.UnexpectedError, e.Message, e);
			}
			// A 10-second busy timeout lets reads wait for a lock held by another connection
			// instead of failing at once.
			_sqlc.BusyTimeout = TimeSpan.FromSeconds(10);
			if (icu_init != null) icu_init(_sqlc);
			return ResultInfo.Ok;
		}

		/// <summary>
		/// Opens or creates the writable local file. Example: ProjectPath /p/a.prj gives
		/// /p/a/.user/props.db.
		/// </summary>
		private ResultInfo openRW(Action<SQLite.SQLiteConnection> icu_init, bool update)
		{
			try {
				var dir = Path.Combine(Path.GetDirectoryName(project.ProjectPath), Path.GetFileNameWithoutExtension(project.ProjectPath));
				var user_dir = Path.Combine(dir, ".user");
				var file = Path.Combine(user_dir, "props.db");
				bool isNeedCreate = false;
				if (File.Exists(file)) {
					try {
						_sqlc = new SQLite.SQLiteConnection(file, SQLite.SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.FullMutex);
						var res = _sqlc.Query<ValueString>("SELECT name AS value FROM sqlite_master WHERE type='table' AND name='Log'");
						// An existing file without a Log table or without the built-in attribute
						// row is deleted and rebuilt, which also discards any unsent log rows.
						if (!(res != null && res.Count > 0) || _sqlc.Find<UserAttrib>(EntityAttributes.EvvirelUnitsAndTrasformAttrib.id) == null) {
							_sqlc.Dispose();
							_sqlc = null;
							File.Delete(file);
						}
					}
					catch(Exception e) {
						// A file that cannot be opened or queried is deleted as well.
						Log.Write(e.ToString());
						_sqlc = null;
						File.Delete(file);
					}
				}
				if (_sqlc == null) {
					isNeedCreate = true;
					Utils.EnsureDirectory(file);
					_sqlc = new SQLite.SQLiteConnection(file, SQLite.SQLiteOpenFlags.Create | SQLite.SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.FullMutex);
				}
				// icu_init runs before the schema is created, so it applies to new and existing
				// files alike.
				if (icu_init != null) icu_init(_sqlc);
				if (isNeedCreate) {
					// The schema is created in one transaction; on failure its result is returned
					// with _sqlc still open.
					var ri = try_transaction_commit((dbc) => {
						InitDB(dbc);
						dbc.CreateTable<UserAttrib>();
						dbc.CreateTable<DbLog>();
						dbc.CreateTable<DbStorageProp>();
						dbc.InsertOrReplace(EntityAttributes.EvvirelUnitsAndTrasformAttrib);
						return ResultInfo.Ok;
					}, true);
					if (!ri.IsOk) {
						return ri;
					}
				}
				// With update set, the result of Update() is returned once the file is open.
				if (update) {
					return Update();
				}
				return ResultInfo.Ok;
			}
			catch(Exception e) {
				// Any failure outside the inner handlers closes the connection and clears project,
				// leaving the object closed.
				Log.Write(e.ToString());
				Close();
				return new ResultInfo(Result.UnexpectedError, e.Message);
			}
		}

		/// <summary>
		/// Close runs first and clears project, so the new project must be assigned after it.
		/// Viewer-branch revisions get the writable local file; all other branches read the
		/// revision's content directly.
		/// </summary>
		public ResultInfo Open(Project project, Action<SQLite.SQLiteConnection> icu_init, bool update = true) {
			Close();
			this.project = project;
			var rev = project.currentProjectRev;
			if (rev.branch_type == ProjectBranchType.viewer)
				return openRW(icu_init, update);
			else
				return openRO(icu_init);
		}

		/// <summary>
		/// Leaves the connection alone when none is open, and dispose errors are only logged.
		/// project is cleared either way.
		/// </summary>
		public void Close() {
			if (_sqlc != null) {
				try {
					_sqlc.Dispose();
				}
				catch(Exception e) {
					Log.Write(e.ToString());
				}
				_sqlc = null;
			}
			project = null;
		}

		/// <summary>
		/// Sets rollback-journal mode, 4 KB pages and UTF-16 text. SQLite applies page_size and
		/// encoding only to a database that has no tables yet, so both callers run this before
		/// CreateTable.
		/// </summary>
		internal static void InitDB(SQLite.SQLiteConnection sqlc) {
			sqlc.ExecuteScalar<string>("PRAGMA journal_mode = DELETE");
			sqlc.ExecuteScalar<string>("PRAGMA page_size = 4096");
			sqlc.ExecuteScalar<string>("PRAGMA encoding = utf16");
		}
	}
}
}

/*
 * Reads and writes typed project parameters and a keyed preferences blob in the project's SQLite
 * database, builds the ProjectParams snapshot from them, answers permission questions from that
 * snapshot, and runs the revision and content queries. Each ParamAs* getter reads one row by its
 * ProjectParamType key inside try_transaction_rollback. Each ParamSet overload writes one row
 * inside try_transaction_commit. The permission checks all read Params.Permissions, so they
 * reflect whatever getProjectParams last loaded or a caller last assigned. The query methods share
 * query_try, which locks sqliteConnection around each query and turns exceptions into a logged
 * null.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using SQLite;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;


namespace ralveto
{
	public partial class Project: IDisposable
	{
		/// <summary>
		/// Rebuilds localParams from the parameter table. The license id and role of the previous
		/// snapshot are kept across the reload, and the license id is read from the database only
		/// when that previous value was 0.
		/// </summary>
		protected ProjectParams getProjectParams(string bucketName = null) {
			int license_id  = 0;
			vim.UserInfo.UserRole license_role = vim.UserInfo.UserRole.NONE;
			
			// The license fields are captured before localParams is cleared, because the new
			// object built below starts without them.
			if (localParams != null) {
				license_id  = localParams.license_id;
				license_role = localParams.license_role;
			}
			
			localParams = null;
			
			try_transaction_rollback((dbc) => {
				// The bucketName argument survives only when project_created is false; otherwise
				// the stored bucket_name replaces it. Example: for getProjectParams("b1") on a
				// created project storing "b2", the result has bucketName "b2".
				localParams = new ProjectParams() {
					bucketName = bucketName
				};
				
				if (ParamAsBool(db.ProjectParamType.project_created)) {
					localParams.title       = ParamAsString(db.ProjectParamType.title);
					localParams.bucketName  = ParamAsString(db.ProjectParamType.bucket_name);
					localParams.uuid        = ParamAsString(db.ProjectParamType.uuid);
					
					if (license_id == 0) {
						license_id  = ParamAsInt   (db.ProjectParamType.license_id);
					}
					
					// Only the title, bucket name, uuid and license id are loaded for a cleared
					// project; cloud storage, revision, permissions and the flags below stay at
					// their ProjectParams defaults.
					if (!IsCleared) {
						string api = ParamAsString(db.ProjectParamType.cloud_storage_api);
						string localDir = ParamAsString(db.ProjectParamType.cloud_storage_local_dir);
						// A CloudStorage object is attached only when at least one of the two
						// stored strings is non-empty, so cloudStorage stays null when neither is
						// set.
						if (!string.IsNullOrEmpty(api) || !string.IsNullOrEmpty(localDir)) {
							localParams.cloudStorage = new ProjectParams.CloudStorage() {
								api       = api,
								localDir  = localDir
							};
						}
						localParams.revisionBeforeDetaching = ParamAsString(db.ProjectParamType.revisionBeforeDetaching);
						localParams.bucketNameBeforeDetaching = ParamAsString(db.ProjectParamType.bucketNameBeforeDetaching);
						
						// When Prj4_IsEmpty() is true, a revision is selected first, so that
						// _currentProjectRev is set before its version and number are copied.
						if (Prj4_IsEmpty()) SelectRevisonByNumber(-1, false);
						
						localParams.version     = _currentProjectRev.project_version;
						localParams.revision    = _currentProjectRev.number.ToString();
						
						// Permissions and external links are read only for projects with a bucket
						// name.
						if (!string.IsNullOrEmpty(localParams.bucketName)) {
							var b = ParamAsBlob(db.ProjectParamType.permissions);
							if (b != null) {
								var permissions = vim.SPermissions.Deserialize(b);
								// The stored permissions are accepted only when their ops list
								// holds at least 78 entries and they were saved for the current
								// user's email. Otherwise Permissions stays null, and the
								// IsEnable* checks then deny everything for non-local projects.
								if (
								(permissions.ops.Count >= 78)
								&& vim.UserInfo.IsUserEmailSameAsCurrent(permissions.email)
								)
									localParams.Permissions = permissions;
							}
							
							b = ParamAsBlob(db.ProjectParamType.external_links);
							if (b != null) {
								var external_links = vim.ProjectExternalLinks.Deserialize(b);
								// External links that were stored for another user's email are
								// ignored.
								if (vim.UserInfo.IsUserEmailSameAsCurrent(external_links.email))
									localParams.ExternalLinks = external_links;
							}
						}
						
						localParams.RegularIssuesCreationDisabled = ParamAsBool(db.ProjectParamType.regularIssuesCreationDisabled);
						localParams.ownerFullName = ParamAsString(db.ProjectParamType.ownerFullName);
						localParams.clashAutomation = ParamAsBool(db.ProjectParamType.clashAutomation);
						localParams.allowClashBCFExport = ParamAsBool(db.ProjectParamType.allowClashBCFExport);
					}
				}
				return ResultInfo.Ok;
			});
			
			// The preserved license values are written after the transaction, so they override
			// anything set inside it.
			localParams.license_id = license_id;
			localParams.license_role = license_role;
			return localParams;
		}

		/// <summary>
		/// Setting replaces the snapshot directly. The getter returns localParams itself; on the
		/// first read after a snapshot exists, it also stores a clone in localParamsCopy. If
		/// cloning throws, the error is logged and an empty ProjectParams is stored as the copy
		/// instead.
		/// </summary>
		public ProjectParams Params
		{
			set { localParams = value; }
			get {
				if (localParamsCopy == null && localParams != null) {
					try {
						localParamsCopy = localParams.Clone();
					} catch (Exception e) {
						localParamsCopy = new ProjectParams();
						Log.Write("Clone params : {0}", e);
					}
				}
				return localParams; 
			}
		}
		
		/// <summary>
		/// Reloads the snapshot from the database and stores it as the current Params.
		/// </summary>
		public ProjectParams GetRevisionParamsLocal(string bucketName = null) {
			localParams = getProjectParams(bucketName);
			return localParams;
		}
		
		/// <summary>
		/// res starts at 0, so 0 is returned whenever the callback does not complete its
		/// assignment. The other ParamAs* getters follow the same pattern with false,
		/// DateTime.MinValue or null as their fallback.
		/// </summary>
		public int ParamAsInt(db.ProjectParamType type) {
			int res = 0;
			try_transaction_rollback((dbc) => {
				res = dbc.Find<db.ProjectParamAsInt>((int)type).value;
				return ResultInfo.Ok;
			});
			return res;
		}

		public long ParamAsLong(db.ProjectParamType type) {
			long res = 0;
			try_transaction_rollback((dbc) => {
				res = dbc.Find<db.ProjectParamAsLong>((int)type).value;
				return ResultInfo.Ok;
			});
			return res;
		}

		public bool ParamAsBool(db.ProjectParamType type) {
			bool res = false;
			try_transaction_rollback((dbc) => {
				res = dbc.Find<db.ProjectParamAsBool>((int)type).value;
				return ResultInfo.Ok;
			});
			return res;
		}

		public string ParamAsString(db.ProjectParamType type) {
			string res = null;
			try_transaction_rollback((dbc) => {
				res = dbc.Find<db.ProjectParamAsString>((int)type).value;
				return ResultInfo.Ok;
			});
			return res;
		}
		
		public DateTime ParamAsDateTime(db.ProjectParamType type) {
			var res = DateTime.MinValue;
			try_transaction_rollback((dbc) => {
				res = dbc.Find<db.ProjectParamAsDateTime>((int)type).value;
				return ResultInfo.Ok;
			});
			return res;
		}

		public byte[] ParamAsBlob(db.ProjectParamType type) {
			byte[] res = null;
			try_transaction_rollback((dbc) => {
				res = dbc.Find<db.ProjectParamAsBlob>((int)type).value;
				return ResultInfo.Ok;
			});
			return res;
		}
		
		/// <summary>
		/// Builds a row keyed by the parameter type and writes it with sqlite-net's Update, which
		/// changes an existing row with that primary key and does not insert one. The returned
		/// ResultInfo is whatever try_transaction_commit reports.
		/// </summary>
		protected ResultInfo ParamSet(db.ProjectParamType type, int val) {
			ResultInfo res = try_transaction_commit((dbc) => {
				db.ProjectParamAsInt p = new db.ProjectParamAsInt {
					id = type,
					value = val
				};
				dbc.Update(p);
				return ResultInfo.Ok;
			});
			return res;
		}
		
		protected ResultInfo ParamSetLong(db.ProjectParamType type, long val) {
			ResultInfo res = try_transaction_commit((dbc) => {
				db.ProjectParamAsLong p = new db.ProjectParamAsLong {
					id = type,
					value = val
				};
				dbc.Update(p);
				return ResultInfo.Ok;
			});
			return res;
		}
		
		protected ResultInfo ParamSet(db.ProjectParamType type, bool val) {
			ResultInfo res = try_transaction_commit((dbc) => {
				db.ProjectParamAsBool p = new db.ProjectParamAsBool {
					id = type,
					value = val
				};
				dbc.Update(p);
				return ResultInfo.Ok;
			});
			return res;
		}

		protected ResultInfo ParamSet(db.ProjectParamType type, string val) {
			ResultInfo res = try_transaction_commit((dbc) => {
				db.ProjectParamAsString p = new db.ProjectParamAsString {
					id = type,
					value = val
				};
				dbc.Update(p);
				return ResultInfo.Ok;
			});
			return res;
		}

		protected ResultInfo ParamSet(db.ProjectParamType type, DateTime val) {
			ResultInfo res = try_transaction_commit((dbc) => {
				db.ProjectParamAsDateTime p = new db.ProjectParamAsDateTime {
					id = type,
					value = val
				};
				dbc.Update(p);
				return ResultInfo.Ok;
			});
			return res;
		}

		protected ResultInfo ParamSet(db.ProjectParamType type, byte[] val) {
			ResultInfo res = try_transaction_commit((dbc) => {
				db.ProjectParamAsBlob p = new db.ProjectParamAsBlob {
					id = type,
					value = val
				};
				dbc.Update(p);
				return ResultInfo.Ok;
			});
			return res;
		}
		
		/// <summary>
		/// Writes back the in-memory permissions as a serialized blob; with no permissions loaded,
		/// nothing is written and Ok is returned.
		/// </summary>
		public ResultInfo updateProjectParamPermisions() {
			if (Params.Permissions != null)
				return ParamSet(db.ProjectParamType.permissions, vim.SPermissions.SerializeToBytes(Params.Permissions));
			else
				return ResultInfo.Ok;
		}
		
		/// <summary>
		/// The checks run in order: local projects allow every operation; a missing permission set
		/// denies; read-only denies unless checkReadOnly is false; otherwise the User role decides.
		/// </summary>
		public bool IsEnable(vim.Marker.OP op, bool checkReadOnly = true) {
			if (IsLocal) return true;
			if (Params.Permissions == null) return false;
			if (checkReadOnly && IsReadOnly) return false;
			return Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, op);
		}
		
		/// <summary>
		/// True only when the user has neither Edit3d nor Append3d.
		/// </summary>
		public bool isDisableEdit3d() {
			return !IsEnable(vim.Marker.OP.Edit3d) && !IsEnable(vim.Marker.OP.Append3d);
		}
		
		public bool isDisableEdit2d() {
			return !IsEnable(vim.Marker.OP.Edit2d) && !IsEnable(vim.Marker.OP.Append2d);
		}
		
		public bool IsEnableCreate3d() {
			return IsEnable(vim.Marker.OP.Edit3d) || IsEnable(vim.Marker.OP.Append3d);
		}
		
		/// <summary>
		/// Edit3d allows editing any CAD. With only Append3d, a CAD can be edited only when its
		/// author is the current user, and then the Author role's Append3d setting decides.
		/// Example: a user with Append3d but not Edit3d, on a CAD authored by someone else, gets
		/// false.
		/// </summary>
		public bool IsEnableEdit(Cad cad) {
			if (cad == null) return false;
			if (IsLocal) return true;
			if (Params.Permissions == null) return false;
			if (IsReadOnly) return false;
			if (IsEnable(vim.Marker.OP.Edit3d)) return true;
			if (IsEnable(vim.Marker.OP.Append3d)) {
				if (vim.UserInfo.IsUserEmailSameAsCurrent(cad.author))
					return Params.Permissions.IsEnable(vim.Marker.PermissionRole.Author, vim.Marker.OP.Append3d);
			}
			return false;
		}
		
		/// <summary>
		/// Without a CAD this answers whether 2D content can be created at all. With a CAD it
		/// applies the same author rule as IsEnableEdit(Cad), but to Edit2d and Append2d.
		/// </summary>
		public bool IsEnableCreate2d(Cad cad = null) {
			if (cad == null) {
				return IsEnable(vim.Marker.OP.Edit2d) || IsEnable(vim.Marker.OP.Append2d);
			} else {
				if (IsLocal) return true;
				if (Params.Permissions == null) return false;
				if (IsReadOnly) return false;
				if (IsEnable(vim.Marker.OP.Edit2d)) return true;
				if (IsEnable(vim.Marker.OP.Append2d)) {
					if (vim.UserInfo.IsUserEmailSameAsCurrent(cad.author))
						return Params.Permissions.IsEnable(vim.Marker.PermissionRole.Author, vim.Marker.OP.Append2d);
				}
				return false;
			}
		}
		
		/// <summary>
		/// For sheets where IsPart is true, ownership is taken from doc_author; for other sheets it
		/// is taken from author. The Append2d rule is otherwise the same as for CADs.
		/// </summary>
		public bool IsEnableEdit(Project.Sheet sheet) {
			if (sheet == null) return false;
			if (IsLocal) return true;
			if (Params.Permissions == null) return false;
			if (IsReadOnly) return false;
			if (IsEnable(vim.Marker.OP.Edit2d)) return true;
			if (IsEnable(vim.Marker.OP.Append2d)) {
				if (sheet.IsPart) {
					if (vim.UserInfo.IsUserEmailSameAsCurrent(sheet.doc_author))
						return Params.Permissions.IsEnable(vim.Marker.PermissionRole.Author, vim.Marker.OP.Append2d);
				} else {
					if (vim.UserInfo.IsUserEmailSameAsCurrent(sheet.author))
						return Params.Permissions.IsEnable(vim.Marker.PermissionRole.Author, vim.Marker.OP.Append2d);
				}
			}
			return false;
		}
		
		/// <summary>
		/// Sync is allowed when the User role has any one of the six editing operations or
		/// ChangeMetadata. Permissions.IsEnable is called directly here, so the local and read-only
		/// checks run only once, above.
		/// </summary>
		public bool IsEnableSync() {
			if (IsLocal) return true;
			if (Params.Permissions == null) return false;
			if (IsReadOnly) return false;
			return
				(Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.Edit3d) ||
				 Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.Append3d) ||
				 Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.Edit2d) ||
				 Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.Append2d) ||
				 Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.EditVideotracks) ||
				 Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.EditViewpoints)
				) ||
				Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.ChangeMetadata);
		}

		public bool IsEnableRemove3d(Cad cad) {
			if (!IsEnableEdit(cad)) return false;
			return true;
		}
		
		public bool IsEnableImport3d() {
			if (!IsEnableCreate3d()) return false;
			return true;
		}
		
		/// <summary>
		/// Scans the slots in order and returns the item of the first slot whose key equals key.
		/// The comparison is ordinal and case-sensitive. The result is null when there is no blob,
		/// no slots or no matching key.
		/// </summary>
		private vim.ProjectPrefsBlob.Item getPrefs(string key) {
			vim.ProjectPrefsBlob.Item res = null;
			
			try_transaction_rollback((dbc) => {
				var b = ParamAsBlob(db.ProjectParamType.prefs);
				if (b != null) {
					var prefs = vim.ProjectPrefsBlob.Deserialize(b);
					if (prefs != null && prefs.slots != null) {
						foreach (var slot in prefs.slots) {
							if (string.Equals(key, slot.key)) {
								res = slot.item;
								break;
							}
						}
					}
				}
				return ResultInfo.Ok;
			});
			
			return res;
		}
		
		/// <summary>
		/// Read-modify-write of the whole prefs blob in one commit transaction. A blob that fails
		/// to deserialize is logged and replaced by a new blob holding only this key. The
		/// callback's result is the result of the final ParamSet.
		/// </summary>
		private void updatePrefs(string key, Action<vim.ProjectPrefsBlob.Item> update) {
			try_transaction_commit((dbc) => {
				
				var b = ParamAsBlob(db.ProjectParamType.prefs);
				vim.ProjectPrefsBlob prefs = null;
				if (b != null) {
					try {
						prefs = vim.ProjectPrefsBlob.Deserialize(b);
						if (prefs.slots == null) prefs.slots = new List<vim.ProjectPrefsBlob.Slot>();
					} catch (Exception e) {
						Log.Write("{0}", e.ToString());
						prefs = null;
					}
				}
				
				if (prefs == null) {
					prefs = new vim.ProjectPrefsBlob() {
						slots = new List<vim.ProjectPrefsBlob.Slot>()
					};
				}
				
				vim.ProjectPrefsBlob.Item item = null;
				
				foreach (var s in prefs.slots) {
					if (string.Equals(key, s.key)) {
						item = s.item;
						break;
					}
				}
				
				// A new item is passed to update before its slot is appended, so a fresh slot
				// never holds an unmodified item.
				var create = (item == null);
				if (create) item = new vim.ProjectPrefsBlob.Item();
				update(item);
				if (create) prefs.slots.Add(new vim.ProjectPrefsBlob.Slot { key=key, item=item });
				
				b = vim.ProjectPrefsBlob.SerializeToBytes(prefs);
				return ParamSet(db.ProjectParamType.prefs, b);
			});
		}
		
		/// <summary>
		/// A missing blob, an unreadable blob or a blob without slots leaves the database untouched
		/// and returns Ok. Only the first slot with the key is removed, so any later duplicates
		/// remain.
		/// </summary>
		public void DeletePrefsKey(string key) {
			try_transaction_commit((dbc) => {
				var b = ParamAsBlob(db.ProjectParamType.prefs);
				vim.ProjectPrefsBlob prefs = null;
				if (b != null) {
					try {
						prefs = vim.ProjectPrefsBlob.Deserialize(b);
						if (prefs.slots == null) prefs = null;
					} catch (Exception e) {
						Log.Write("{0}", e.ToString());
						prefs = null;
					}
				}
				if (prefs == null) return ResultInfo.Ok;
			
				vim.ProjectPrefsBlob.Slot slot = null;
				foreach (var s in prefs.slots) {
					if (string.Equals(key, s.key)) {
						slot = s;
						break;
					}
				}
				if (slot == null) return ResultInfo.Ok;
				prefs.slots.Remove(slot);
				
				b = vim.ProjectPrefsBlob.SerializeToBytes(prefs);
				return ParamSet(db.ProjectParamType.prefs, b);
			});
		}
		
		/// <summary>
		/// True for any stored item, whatever typed setter wrote it.
		/// </summary>
		public bool HasPrefsKey(string key) {
			var item = getPrefs(key);
			return (item != null);
		}
		
		/// <summary>
		/// A stored item wins over defaultValue even when it was written by a different typed
		/// setter. Example: after SetPrefsInt("k", 5), GetPrefsString("k", "x") returns the item's
		/// as_string, not "x". The other typed getters behave the same way.
		/// </summary>
		public string GetPrefsString(string key, string defaultValue) {
			vim.ProjectPrefsBlob.Item item = getPrefs(key);
			if (item != null) return item.as_string;
			return defaultValue;
		}
		
		public string GetPrefsString(string key) {
			return GetPrefsString(key, null);
		}
		
		/// <summary>
		/// Changes only as_string on an existing item; the item's other typed fields keep their
		/// values.
		/// </summary>
		public void SetPrefsString(string key, string value) {
			updatePrefs(key, (item) => {
				item.as_string = value;
			});
		}
		
		public int GetPrefsInt(string key, int defaultValue) {
			vim.ProjectPrefsBlob.Item item = getPrefs(key);
			if (item != null) return item.as_int;
			return defaultValue;
		}
		
		public int GetPrefsInt(string key) {
			return GetPrefsInt(key, 0);
		}
		
		public void SetPrefsInt(string key, int value) {
			updatePrefs(key, (item) => {
				item.as_int = value;
			});
		}
		
		public float GetPrefsFloat(string key, float defaultValue) {
			vim.ProjectPrefsBlob.Item item = getPrefs(key);
			if (item != null) return item.as_float;
			return defaultValue;
		}
		
		public float GetPrefsFloat(string key) {
			return GetPrefsFloat(key, 0.0f);
		}
		
		public void SetPrefsFloat(string key, float value) {
			updatePrefs(key, (item) => {
				item.as_float = value;
			});
		}
		
		public Int64 GetPrefsInt64(string key, Int64 defaultValue) {
			vim.ProjectPrefsBlob.Item item = getPrefs(key);
			if (item != null) return item.as_int64;
			return defaultValue;
		}
		
		public Int64 GetPrefsInt64(string key) {
			return GetPrefsInt64(key, 0);
		}
		
		public void SetPrefsInt64(string key, Int64 value) {
			updatePrefs(key, (item) => {
				item.as_int64 = value;
			});
		}
		
		public double GetPrefsDouble(string key, double defaultValue) {
			vim.ProjectPrefsBlob.Item item = getPrefs(key);
			if (item != null) return item.as_double;
			return defaultValue;
		}
		
		public double GetPrefsDouble(string key) {
			return GetPrefsDouble(key, 0.0);
		}
		
		public void SetPrefsDouble(string key, double value) {
			updatePrefs(key, (item) => {
				item.as_double = value;
			});
		}
		
		public byte[] GetPrefsBytes(string key, byte[] defaultValue) {
			vim.ProjectPrefsBlob.Item item = getPrefs(key);
			if (item != null) return item.as_bytes;
			return defaultValue;
		}
		
		public byte[] GetPrefsBytes(string key) {
			return GetPrefsBytes(key, null);
		}
		
		public void SetPrefsBytes(string key, byte[] value) {
			updatePrefs(key, (item) => {
				item.as_bytes = value;
			});
		}
		
		public List<string> GetPrefsListStrings(string key, List<string> defaultValue) {
			vim.ProjectPrefsBlob.Item item = getPrefs(key);
			if (item != null) return item.as_list_strings;
			return defaultValue;
		}
		
		public List<string> GetPrefsListStrings(string key) {
			return GetPrefsListStrings(key, null);
		}
		
		public void SetPrefsListStrings(string key, List<string> value) {
			updatePrefs(key, (item) => {
				item.as_list_strings = value;
			});
		}
		
		public List<int> GetPrefsListInts(string key, List<int> defaultValue) {
			vim.ProjectPrefsBlob.Item item = getPrefs(key);
			if (item != null) return item.as_list_ints;
			return defaultValue;
		}
		
		public List<int> GetPrefsListInts(string key) {
			return GetPrefsListInts(key, null);
		}
		
		public void SetPrefsListInts(string key, List<int> value) {
			updatePrefs(key, (item) => {
				item.as_list_ints = value;
			});
		}
		
		/// <summary>
		/// Takes the connection lock for the whole callback. Any exception is logged and turned
		/// into null, so callers cannot tell a failed query from one that found nothing.
		/// </summary>
		private db.Responce query_try(Func<SQLiteConnection, db.Responce> func) {
			try {
				lock(sqliteConnection) {
					return func(sqliteConnection);
				}
			} catch (Exception e) {
				Log.Write(e.ToString());
				return null;
			}
		}
		
		private List<db.Responce> query_try(Func<SQLiteConnection, List<db.Responce>> func) {
			try {
				lock(sqliteConnection) {
					return func(sqliteConnection);
				}
			} catch (Exception e) {
				Log.Write(e.ToString());
				return null;
			}
		}
		
		/// <summary>
		/// Picks the response with the latest created value. On a tie, a response with a non-zero
		/// loc_id replaces one whose loc_id is 0; otherwise the earlier one stays. Example: for
		/// [A(created 5, loc 0), B(created 5, loc 3), C(created 4)], B is returned. The method
		/// returns null for a null or empty list.
		/// </summary>
		private db.Responce selectLastCreated(List<db.Responce> responces) {
			if (responces != null && responces.Count > 0) {
				var n = responces.Count;
				var last = responces[0];
				for (int i = 1; i<n; i++) {
					var current = responces[i];
					if (current.created > last.created) last = current;
					else if ((current.created == last.created) && (current.loc_id != 0) && (last.loc_id == 0)) last = current;
				}
				return last;
			} else {
				return null;
			}
		}
		
		/// <summary>
		/// Finds the main-branch revision whose number plus branch_type equals the maximum of that
		/// sum on the main branch. Its number column is reported as that same sum. Only the first
		/// matching row is returned.
		/// </summary>
		protected db.Responce queryLastRevision() {
			return query_try(
				(dbc) => {
					var responces = dbc.Query<db.Responce>
					( "SELECT (pr.number + pr.branch_type) AS number, pr.id AS id, pr.author AS author, pr.created AS created "
					+ "FROM ProjectRev pr,"
					  + " (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tpr.branch_type as pr_branch_type FROM ProjectRev Tpr WHERE Tpr.branch_type == ? GROUP BY Tpr.branch_type) maxres"
					+ " WHERE pr.branch_type == ? AND (pr.number + pr.branch_type) = maxres.number AND pr.branch_type = pr_branch_type"
					, db.ProjectBranchType.main,
					db.ProjectBranchType.main
					);
					if (responces != null && responces.Count > 0) return responces[0];
					return null;
				}
			);
		}
		
		/// <summary>
		/// Returns main-branch revisions numbered above after, in ascending number order, or null
		/// if the query throws.
		/// </summary>
		protected List<db.Responce> queryRevisions(int after) {
			return query_try(
				(dbc) => {
					var responces = dbc.Query<db.Responce>
					( "SELECT pr.number AS number, pr.id AS id, pr.author AS author, pr.created AS created "
					+ "FROM ProjectRev pr WHERE pr.branch_type == ? AND pr.number > ?"
					+ "ORDER BY pr.number"
					,
					db.ProjectBranchType.main,
					after
					);
					return responces;
				}
			);
		}
		
		/// <summary>
		/// Calls ReadLocation on each non-null response and returns the same object or list, so
		/// null passes through unchanged.
		/// </summary>
		private db.Responce readLocation(SQLiteConnection dbc, db.Responce responce) {
			if (responce != null) ReadLocation(dbc, responce);
			return responce;
		}
		
		private List<db.Responce> readLocation(SQLiteConnection dbc, List<db.Responce> responces) {
			if (responces != null) {
				foreach(var responce in responces) ReadLocation(dbc, responce);
			}
			return responces;
		}
		
		/// <summary>
		/// Finds the content of the given type in the newest revision visible from projectRev,
		/// which defaults to currentProjectRev. A revision is visible when its number is at most
		/// projectRev.number and either its branch_type is at most query_branch_type(projectRev) or
		/// it is projectRev itself. Newest means the largest number plus branch_type. The filter
		/// arguments are passed twice because the subquery and the outer query each apply the same
		/// filter.
		/// </summary>
		protected db.Responce queryContent(db.ContentType type, db.ProjectRev projectRev = null) {
			return query_try(
				(dbc) => {
					if (projectRev == null) projectRev = currentProjectRev;
					var responces = dbc.Query<db.Responce>
					( "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, c.id AS content_id, c.loc_id as loc_id "
					+ "FROM Content c,"
					+ " (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tc.content_type as c_content_type FROM Content Tc INNER JOIN ProjectRev Tpr ON Tc.project_revision_id == Tpr.id WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tc.content_type == ? GROUP BY Tc.content_type) maxres"
					+ " INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id"
					+ " WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND c.content_type == ? AND "
					+ " (pr.number + pr.branch_type) = maxres.number AND c.content_type = maxres.c_content_type"
					, query_branch_type(projectRev), //<=
					projectRev.id,
					projectRev.number,
					type,
					query_branch_type(projectRev), //<=
					projectRev.id,
					projectRev.number,
					type
					);
					// Only the first matching row is used, and its location is read on the same
					// connection while the lock is still held.
					if (responces != null && responces.Count > 0) return readLocation(dbc, responces[0]);
					return null;
				}
			);
		}
		
		/// <summary>
		/// Returns every content row of the type that belongs to exactly that revision id, each
		/// with its location read. The list may be empty.
		/// </summary>
		protected List<db.Responce> queryContent(db.ContentType type, int rev_id) {
			return query_try(
				(dbc) => {
					var responces = dbc.Query<db.Responce>
					( "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, c.id AS content_id, c.loc_id as loc_id "
					+ "FROM Content c INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id"
					+ " WHERE pr.id == ? AND c.content_type == ?"
					, rev_id,
					type
					);
					if (responces != null) return readLocation(dbc, responces);
					return null;
				}
			);
		}
		
		/// <summary>
		/// Uses the same visibility filter as queryContent, always from currentProjectRev, but
		/// picks the smallest number plus branch_type, which gives the oldest visible revision that
		/// holds this content type.
		/// </summary>
		protected db.Responce queryContentOldestRevision(db.ContentType type) {
			return query_try(
				(dbc) => {
					var projectRev = currentProjectRev;
					var responces = dbc.Query<db.Responce>
					( "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, c.id AS content_id, c.loc_id as loc_id "
					+ "FROM Content c,"
					+ " (SELECT min(Tpr.number + Tpr.branch_type) AS number, Tc.content_type as c_content_type FROM Content Tc INNER JOIN ProjectRev Tpr ON Tc.project_revision_id == Tpr.id WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tc.content_type == ? GROUP BY Tc.content_type) maxres"
					+ " INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id"
					+ " WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND c.content_type == ? AND "
					+ "(pr.number + pr.branch_type) = maxres.number AND c.content_type = maxres.c_content_type"
					, query_branch_type(projectRev), //<=
					projectRev.id,
					projectRev.number,
					type,
					query_branch_type(projectRev), //<=
					projectRev.id,
					projectRev.number,
					type
					);
					if (responces != null && responces.Count > 0) return readLocation(dbc, responces[0]);
					return null;
				}
			);
		}
		
		/// <summary>
		/// Because both queries require pr.id to equal projectRev.id, only content stored in
		/// projectRev itself can match; older revisions on the same branch are not searched. The
		/// method returns null when that revision holds no content of the type.
		/// </summary>
		protected db.Responce queryContentBranch(db.ContentType type, db.ProjectRev projectRev = null) {
			return query_try(
				(dbc) => {
					if (projectRev == null) projectRev = currentProjectRev;
					var responces = dbc.Query<db.Responce>
					( "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, c.id AS content_id, c.loc_id as loc_id "
					+ "FROM Content c,"
					+ " (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tc.content_type as c_content_type FROM Content Tc INNER JOIN ProjectRev Tpr ON Tc.project_revision_id == Tpr.id WHERE (Tpr.branch_type == ? AND Tpr.id == ?) AND Tpr.number <= ? AND Tc.content_type == ? GROUP BY Tc.content_type) maxres"
					+ " INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id"
					+ " WHERE (pr.branch_type == ? AND pr.id == ?) AND pr.number <= ? AND c.content_type == ? AND "
					+ "(pr.number + pr.branch_type) = maxres.number AND c.content_type = c_content_type"
					, projectRev.branch_type,
					projectRev.id,
					projectRev.number,
					type,
					projectRev.branch_type,
					projectRev.id,
					projectRev.number,
					type
					);
					if (responces != null && responces.Count > 0) return readLocation(dbc, responces[0]);
					return null;
				}
			);
		}
		
		/// <summary>
		/// Main stays main. Any other branch maps to the branch type one below the passed-in
		/// revision's.
		/// </summary>
		private db.ProjectBranchType query_branch_type(db.ProjectRev projectRev) {
			// The result is used as an upper bound in queryContent. Example: a revision whose
			// branch type has integer value 2 gets the bound 1.
			if (projectRev.branch_type == db.ProjectBranchType.main) return db.ProjectBranchType.main;
			return (db.ProjectBranchType)((int)projectRev.branch_type - 1);
		}
	}
}

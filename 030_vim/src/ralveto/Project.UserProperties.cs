/*
 * Keeps a project's user-defined attributes in a SQLite store and offers cached lookups and logged
 * insert, update and delete. Reads go through makeCache, which loads all UserAttrib rows once into
 * an id map, a hash map and a list. Every try_transaction_commit clears those caches, so the next
 * read reloads them. For non-local projects each change also writes a DbLog row and resets
 * DbStorageProp row 1. Update() brings in the attribute table from a main-branch content database
 * for a viewer revision, either replacing local rows outright or replaying the pending log over
 * the downloaded rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using amazon.lib;
using ralveto.db;
using SQLite;

namespace ralveto
{
	using static ralveto.Project.Props5.Search;

	public partial class Project : IDisposable
	{
		private partial class UserPropsContent : Content
		{
			/// <summary>
			/// An index counts as empty when GetLocation gives null or the item has no file name.
			/// </summary>
			public override bool IsEmpty(int indx)
			{
				vim.ItemLocation loc = GetLocation(indx);
				if (loc == null)
					return true;
				return string.IsNullOrEmpty(loc.file_name);
			}

			/// <summary>
			/// Indexes outside 0..Pathes()-1 are rejected before anything changes. Otherwise the
			/// item is replaced in memory first, then the re-serialized location is written to the
			/// stored Content row inside a project-level commit transaction. A failed transaction
			/// returns false, but the in-memory item stays replaced.
			/// </summary>
			public override bool UpdateLocation(int indx, vim.ItemLocation location)
			{
				int count = Pathes();
				if (indx < 0 || indx >= count)
					return false;
				this.location.items[indx] = location;
				var res = project.try_transaction_commit(dbc =>
				{
					// The responce getter serializes this.location, so the location written here
					// already holds the item assigned above.
					var resp = this.responce;
					var content = dbc.Find<db.Content>(content_id);
					Update(dbc, content, resp.location);
					return ResultInfo.Ok;
				});
				return res.IsOk;
			}

			/// <summary>
			/// A null argument is compared as a null location. Bytes that fail to deserialize are
			/// logged and count as not equal.
			/// </summary>
			public override bool IsLocalEquals(byte[] otherLocation)
			{
				vim.ItemsLocation ol = null;
				if (otherLocation != null)
				{
					try
					{
						ol = vim.ItemsLocation.Deserialize(otherLocation);
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
						return false;
					}
				}

				return vim.ItemsLocation.IsLocalEquals(this.location, ol);
			}
			/// <summary>
			/// Reports zero when no location has been set.
			/// </summary>
			public override long FilesSize => this.location?.FilesSize ?? 0L;

			/// <summary>
			/// The getter adds the serialized location to the base response. The setter
			/// deserializes a location only when the response carries one, so a response without
			/// one keeps the previous location.
			/// </summary>
			public override db.Responce responce
			{
				get
				{
					var res = base.responce;
					if (this.location != null)
						res.location = vim.ItemsLocation.SerializeToBytes(this.location);
					return res;
				}
				set
				{
					base.responce = value;
					if (value.location != null)
						this.location = vim.ItemsLocation.Deserialize(value.location);
				}
			}

			/// <summary>
			/// Chains to the project-only constructor, then runs the responce setter so that
			/// location is filled from the response bytes.
			/// </summary>
			public UserPropsContent(Project project, db.Responce responce) : this(project) => this.responce = responce;
			public UserPropsContent(Project project) : base(project) { }
		}

		public partial class UserProperties
		{
			private Project project;

			/// <summary>
			/// A null connection means the store is closed; the transaction helpers also lock on
			/// this object.
			/// </summary>
			private SQLiteConnection _sqlc;

			/// <summary>
			/// Nulling cacheMap is what makes makeCache reload. It is called at the start of every
			/// commit transaction.
			/// </summary>
			private void clearCache()
			{
				cacheMap = null;
				cacheHashMap = null;
				cacheList = null;
			}

			private void makeEmptyCache()
			{
				cacheMap = new Dictionary<long, db.UserAttrib>();
				cacheHashMap = new Dictionary<long, db.UserAttrib>();
				cacheList = new List<db.UserAttrib>();
			}

			/// <summary>
			/// Returns at once when cacheMap is already set. Otherwise it reads UserAttrib inside a
			/// rolled-back transaction and builds into locals, assigning the three fields only
			/// after the loop, so a failure part-way leaves the caches null. The hash map keeps the
			/// first row read for each Hash; later rows with the same Hash appear only in the id
			/// map and the list.
			/// </summary>
			private ResultInfo makeCache()
			{
				if (cacheMap != null)
					return ResultInfo.Ok;
				else if (!IsOpen)
				{
					return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
				}

				return try_transaction_rollback((sqlc) =>
				{
					Dictionary<long, db.UserAttrib> map = new Dictionary<long, db.UserAttrib>();
					Dictionary<long, db.UserAttrib> hmap = new Dictionary<long, db.UserAttrib>();
					List<db.UserAttrib> list = new List<db.UserAttrib>();
					foreach (var a in sqlc.Table<db.UserAttrib>())
					{
						map.Add(a.id, a);
						list.Add(a);

						long hu = a.Hash;
						if (!hmap.ContainsKey(hu))
							hmap.Add(hu, a);
					}
					cacheMap = map;
					cacheHashMap = hmap;
					cacheList = list;
					return ResultInfo.Ok;
				}, false);

			}

			/// <summary>
			/// map can be null when the returned result is not Ok.
			/// </summary>
			public ResultInfo GetCacheMap(out Dictionary<long, db.UserAttrib> map)
			{
				var res = makeCache();
				map = cacheMap;
				return res;
			}

			public ResultInfo GetCacheList(out List<db.UserAttrib> list)
			{
				var res = makeCache();
				list = cacheList;
				return res;
			}

			/// <summary>
			/// Returns null when the cache cannot load or no attribute shares the Hash. When
			/// several rows share a hash, the first row read wins.
			/// </summary>
			public db.UserAttrib GetAttribByHash(AttribBase attrib)
			{
				if (!makeCache().IsOk)
					return null;
				db.UserAttrib uattr;
				cacheHashMap.TryGetValue(attrib.Hash, out uattr);
				return uattr;
			}

			/// <summary>
			/// Runs func under a lock on the connection. It opens a transaction only if none is
			/// open, and the finally block rolls back only that transaction, so func's writes are
			/// discarded. This makes the helper suitable for reads. An outer transaction is left
			/// untouched. Exceptions become results (Interrupt maps to UserCancel) unless isThrow
			/// is set.
			/// </summary>
			private ResultInfo try_transaction_rollback(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false)
			{
				var sqlc = _sqlc;
				if (sqlc == null)
				{
					Log.Write("Project.UserProps.try_transaction_rollback sqlc == null");
					return new ResultInfo(Result.UnexpectedError, "UserProps not open");
				}

				lock (sqlc)
				{
					bool tranBef = sqlc.IsInTransaction;
					try
					{
						if (!tranBef)
							sqlc.BeginTransaction();

						ResultInfo res = func(sqlc);

						return res;
					}
					catch (SQLiteException ex)
					{
						Log.Write(ex.ToString());

						if (isThrow)
							throw;

						if (ex.Result == SQLite3.Result.Interrupt)
							return new ResultInfo(Result.UserCancel, ex.Result.ToString(), ex);

						return new ResultInfo(Result.SQLError, ex.Result.ToString(), ex);
					}
					catch (IOException ex)
					{
						Log.Write(ex.ToString());

						if (isThrow)
							throw;

						return new ResultInfo(Result.IOError, ex: ex);
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());

						if (isThrow)
							throw;

						return new ResultInfo(Result.UnexpectedError, ex: ex);
					}
					finally
					{
						// Rollback errors are swallowed so they do not replace the result or the
						// exception already in flight.
						if (!tranBef)
						{
							try
							{
								sqlc.Rollback();
							}
							catch
							{
							}
						}
					}
				}
			}

			/// <summary>
			/// Uses the same locking and nesting as try_transaction_rollback, but commits when func
			/// returns Ok and rolls back otherwise. ModifyCounter rises only on a commit made here.
			/// A nested call inside an outer transaction leaves the commit and the counter to the
			/// outer caller.
			/// </summary>
			private ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false)
			{
				var sqlc = _sqlc;
				if (sqlc == null)
				{
					Log.Write("Project.UserProps.try_transaction_commit sqlc == null");
					return new ResultInfo(Result.UnexpectedError, "UserProps not open");
				}

				lock (sqlc)
				{
					// Cleared before any write, so the next read reloads even if func fails
					// part-way.
					clearCache();

					bool tranBef = sqlc.IsInTransaction;
					try
					{
						if (!tranBef)
							sqlc.BeginTransaction();

						ResultInfo res = func(sqlc);

						if (!tranBef)
						{
							if (res.res == amazon.lib.Result.Ok)
							{
								sqlc.Commit();
								ModifyCounter++;
							}
							else
							{
								sqlc.Rollback();
							}
						}

						return res;
					}
					catch (SQLiteException ex)
					{
						Log.Write(ex.ToString());

						if (!tranBef)
						{
							try
							{
								sqlc.Rollback();
							}
							catch
							{
							}
						}

						if (isThrow)
							throw;

						if (ex.Result == SQLite3.Result.Interrupt)
							return new ResultInfo(Result.UserCancel, ex.Result.ToString(), ex);

						// A full database is turned into a result by ResultInfo.FromException
						// instead of the generic SQLError.
						if (ex.Result == SQLite3.Result.Full)
							return ResultInfo.FromException(ex);

						return new ResultInfo(Result.SQLError, ex.Result.ToString(), ex);
					}
					catch (IOException ex)
					{
						Log.Write(ex.ToString());

						if (!tranBef)
						{
							try
							{
								sqlc.Rollback();
							}
							catch
							{
							}
						}

						if (isThrow)
							throw;

						return new ResultInfo(Result.IOError, ex: ex);
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());

						if (!tranBef)
						{
							try
							{
								sqlc.Rollback();
							}
							catch
							{
							}
						}

						if (isThrow)
							throw;

						return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
					}
				}
			}


			/// <summary>
			/// Scans the cached list linearly. Each flag bit drops one of the four name
			/// comparisons, and value_type 0 matches any type. Example:
			/// IgnoreCategoryUserName|IgnorePropertyUserName matches on category_name and name
			/// only. string.Equals treats two nulls as equal. Returns null, not an empty list, when
			/// closed, when the cache fails, or when nothing matches.
			/// </summary>
			public List<db.UserAttrib> getAttribs(db.AttribBase att, int iflags, bool isShort = false)
			{
				if (!IsOpen)
					return null;
				if (!makeCache().IsOk)
					return null;
				AttribBase.FlagsEnum flags = (AttribBase.FlagsEnum)iflags;
				List<db.UserAttrib> list = null;
				foreach (var att1 in cacheList)
				{
					if ((flags & AttribBase.FlagsEnum.IgnoreCategoryUserName) == 0)
						if (!string.Equals(att.category_display_name, att1.category_display_name))
							continue;

					if ((flags & AttribBase.FlagsEnum.IgnoreCategoryInternalName) == 0)
						if (!string.Equals(att.category_name, att1.category_name))
							continue;

					if ((flags & AttribBase.FlagsEnum.IgnorePropertyUserName) == 0)
						if (!string.Equals(att.display_name, att1.display_name))
							continue;

					if ((flags & AttribBase.FlagsEnum.IgnorePropertyInternalName) == 0)
						if (!string.Equals(att.name, att1.name))
							continue;

					if (att.value_type != 0)
						if (att.value_type != att1.value_type)
							continue;

					if (list == null)
						list = new List<db.UserAttrib>();
					list.Add(att1);
				}

				return list;
			}

			/// <summary>
			/// Same matching as the overload above, with the criteria given as separate arguments.
			/// </summary>
			public List<db.UserAttrib> getAttribs(string category_display_name, string category_name, string display_name, string name, int iflags, bool isShort = false, int value_type = 0)
			{
				if (!IsOpen)
					return null;
				if (!makeCache().IsOk)
					return null;
				AttribBase.FlagsEnum flags = (AttribBase.FlagsEnum)iflags;
				List<db.UserAttrib> list = null;
				foreach (var att1 in cacheList)
				{
					if ((flags & AttribBase.FlagsEnum.IgnoreCategoryUserName) == 0)
						if (!string.Equals(category_display_name, att1.category_display_name))
							continue;

					if ((flags & AttribBase.FlagsEnum.IgnoreCategoryInternalName) == 0)
						if (!string.Equals(category_name, att1.category_name))
							continue;

					if ((flags & AttribBase.FlagsEnum.IgnorePropertyUserName) == 0)
						if (!string.Equals(display_name, att1.display_name))
							continue;

					if ((flags & AttribBase.FlagsEnum.IgnorePropertyInternalName) == 0)
						if (!string.Equals(name, att1.name))
							continue;

					if (value_type != 0)
						if (value_type != att1.value_type)
							continue;

					if (list == null)
						list = new List<db.UserAttrib>();
					list.Add(att1);
				}

				return list;
			}

			/// <summary>
			/// Collects distinct (category_name, category_display_name) pairs in cache order and
			/// skips the category of EntityAttributes.EvvirelNameAttrib. Pairs are deduplicated by
			/// NameType.Hash. lst is empty, never null, when the cache fails.
			/// </summary>
			public ResultInfo GetCategories(out List<PropertyCondition.NameType> lst)
			{
				lst = new List<PropertyCondition.NameType>();
				var res = makeCache();
				if (res.IsOk)
				{
					Attrib attrRevitN = EntityAttributes.EvvirelNameAttrib;
					HashSet<long> hs = new HashSet<long>();
					foreach (var att in cacheList)
					{
						if (string.Equals(att.category_name, attrRevitN.category_name) && string.Equals(att.category_display_name, attrRevitN.category_display_name))
							continue;
						var nt = new PropertyCondition.NameType(att.category_name, att.category_display_name);
						long h = nt.Hash;
						if (hs.Contains(h)) continue;
						hs.Add(h);
						lst.Add(nt);
					}
				}

				return res;
			}

			/// <summary>
			/// Both the internal and the display category names must match exactly.
			/// </summary>
			public ResultInfo GetAttribs(PropertyCondition.NameType category, out List<db.UserAttrib> lst)
			{
				lst = new List<db.UserAttrib>();
				var res = makeCache();
				if (res.IsOk)
				{
					foreach (var att in cacheList)
					{
						if (string.Equals(category.Internal, att.category_name) && string.Equals(category.Value, att.category_display_name))
							lst.Add(att);
					}
				}

				return res;
			}

			/// <summary>
			/// Matching is case-insensitive under the invariant culture. Attributes with a null or
			/// empty display_name are skipped.
			/// </summary>
			public ResultInfo GetAttribsByNameContains(string substring, out List<db.UserAttrib> lst)
			{
				lst = new List<db.UserAttrib>();
				var res = makeCache();
				if (res.IsOk)
				{
					foreach (var att in cacheList)
					{
						if (string.IsNullOrEmpty(att.display_name))
							continue;
						if (att.display_name.IndexOf(substring, StringComparison.InvariantCultureIgnoreCase) < 0)
							continue;
						lst.Add(att);
					}
				}

				return res;
			}


			/// <summary>
			/// The output runs parallel to attribs: slot i holds the match for attribs[i], or null.
			/// Flags 0 uses the hash lookup; any other flags take the first getAttribs match.
			/// Example: with three attribs and only the second found, the output is [null, x,
			/// null]. If nothing matched at all, user_attribs becomes null.
			/// </summary>
			public ResultInfo GetQuickAttribs(List<AttribBase> attribs, AttribBase.FlagsEnum flags, out List<UserAttrib> user_attribs)
			{
				user_attribs = null;

				var rres = makeCache();
				if (rres.IsOk)
				{
					user_attribs = new List<UserAttrib>(attribs.Count);
					bool anyFinded = false;
					if (flags == 0)
					{
						foreach (var attrib in attribs)
						{
							UserAttrib uattr;
							if (cacheHashMap.TryGetValue(attrib.Hash, out uattr))
							{
								anyFinded = true;
								user_attribs.Add(uattr);
							}
							else
							{
								user_attribs.Add(null);
							}
						}
					}
					else
					{
						foreach (var attrib in attribs)
						{
							List<UserAttrib> lst = getAttribs(attrib, (int)flags, false);
							UserAttrib uattr = lst?[0];
							if (uattr != null)
							{
								anyFinded = true;
								user_attribs.Add(uattr);
							}
							else
							{
								user_attribs.Add(null);
							}
						}
					}
					if (!anyFinded)
						user_attribs = null;
				}

				return rres;
			}


			/// <summary>
			/// applayLog reads op 0 as insert, 1 as update and 2 as delete. The attribute's fields
			/// are copied into the log row so they can be replayed.
			/// </summary>
			private void addLog(SQLiteConnection sqlc, UserAttrib userAttrib, int op)
			{
				DbLog log = new DbLog
				{
					attrib_id = userAttrib.id,
					op = op
				};
				log.CopyFrom(userAttrib);
				sqlc.Insert(log);
			}

			/// <summary>
			/// For non-local projects the insert is logged and DbStorageProp row 1 is replaced by
			/// one with only its id set. Update() reads the prop of that row.
			/// </summary>
			private void insert(SQLiteConnection sqlc, UserAttrib userAttrib)
			{
				sqlc.Insert(userAttrib);

				if (!project.IsLocal)
				{
					addLog(sqlc, userAttrib, 0);
					sqlc.InsertOrReplace(new DbStorageProp() { id = 1L });
				}
			}

			/// <summary>
			/// Checks run in order: open state, then the permission check for non-local projects,
			/// then the transaction.
			/// </summary>
			public ResultInfo Insert(UserAttrib userAttrib)
			{
				if (!IsOpen)
				{
					return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
				}

				if (!project.IsLocal)
					if (!project.IsEnable(vim.Marker.OP.ManageObjectProperties, true))
						return new ResultInfo(Result.AccessDenied);

				var res = try_transaction_commit(sqlc =>
				{
					long id = 0;
					// Draws a random id from a GUID hash, makes it non-negative, and retries until
					// no existing row uses it.
					for (; ; )
					{
						id = (long)vim.Hash.Long(Guid.NewGuid().ToByteArray());
						if (id < 0)
							id = -id;
						var find = sqlc.Find<UserAttrib>(id);
						if (find == null)
							break;
					}

					userAttrib.id = id;

					insert(sqlc, userAttrib);

					return ResultInfo.Ok;
				});
				// The event fires only after a successful commit.
				if (res.IsOk)
					project.doUserPropsInserted();
				return res;
			}


			/// <summary>
			/// Keeps at most one update log per attribute: older op-1 rows are removed before the
			/// new one is added, so a replay applies only the latest values. The op-0 insert log
			/// stays.
			/// </summary>
			private void update(SQLiteConnection sqlc, UserAttrib userAttrib)
			{
				sqlc.Update(userAttrib);

				if (!project.IsLocal)
				{
					int opUpdate = 1;
					foreach (var row in sqlc.Table<DbLog>().Where(row => row.attrib_id == userAttrib.id && row.op == opUpdate))
					{
						sqlc.Delete<DbLog>(row.id);
					}

					addLog(sqlc, userAttrib, opUpdate);
					sqlc.InsertOrReplace(new DbStorageProp() { id = 1L });
				}
			}

			public ResultInfo Update(UserAttrib userAttrib)
			{
				if (!IsOpen)
				{
					return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
				}

				if (!project.IsLocal)
					if (!project.IsEnable(vim.Marker.OP.ManageObjectProperties, true))
						return new ResultInfo(Result.AccessDenied);

				// This attribute is protected here and is re-added by Update() after each import.
				if (userAttrib.id == EntityAttributes.EvvirelUnitsAndTrasformAttrib.id)
					return new ResultInfo(Result.AccessDenied);

				var res = try_transaction_commit(sqlc =>
				{
					var find = sqlc.Find<UserAttrib>(userAttrib.id);
					if (find == null)
						return new ResultInfo(Result.NoChanges, "Updating UserAttrib not found");
					// value_type is forced from the stored row, so an update cannot change an
					// attribute's type.
					userAttrib.value_type = find.value_type;
					update(sqlc, userAttrib);
					return ResultInfo.Ok;
				});
				if (res.IsOk)
					project.doUserPropsUpdated();
				return res;
			}

			public ResultInfo Delete(UserAttrib userAttrib)
			{
				if (!IsOpen)
				{
					return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
				}

				if (!project.IsLocal)
					if (!project.IsEnable(vim.Marker.OP.ManageObjectProperties, true))
						return new ResultInfo(Result.AccessDenied);

				if (userAttrib.id == EntityAttributes.EvvirelUnitsAndTrasformAttrib.id)
					return new ResultInfo(Result.AccessDenied);

				// All log rows for the attribute are removed, including its insert log. Non-local
				// projects then record a single op-2 log.
				var res = try_transaction_commit(sqlc =>
				{
					var rows = sqlc.Table<DbLog>().Where(row => row.attrib_id == userAttrib.id);
					foreach (var row in rows)
					{
						sqlc.Delete<DbLog>(row.id);
					}

					sqlc.Delete<UserAttrib>(userAttrib.id);

					if (!project.IsLocal)
					{
						addLog(sqlc, userAttrib, 2);
						sqlc.InsertOrReplace(new DbStorageProp() { id = 1L });
					}

					return ResultInfo.Ok;
				});
				if (res.IsOk)
					project.doUserPropsDeleted();
				return res;
			}

			/// <summary>
			/// Moves every attribute of category from to category to, one update() each, so every
			/// row gets its own log. When no row matches it returns NoChanges, which rolls back and
			/// skips the event.
			/// </summary>
			public ResultInfo UpdateCategory(PropertyCondition.NameType from, PropertyCondition.NameType to)
			{
				if (!IsOpen)
				{
					return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
				}

				if (!project.IsLocal)
					if (!project.IsEnable(vim.Marker.OP.ManageObjectProperties, true))
						return new ResultInfo(Result.AccessDenied);

				// The category of the protected attribute cannot be renamed.
				if (string.Equals(EntityAttributes.EvvirelUnitsAndTrasformAttrib.category_display_name, from.Value) && string.Equals(EntityAttributes.EvvirelUnitsAndTrasformAttrib.category_name, from.Internal))
					return new ResultInfo(Result.AccessDenied);

				var res = try_transaction_commit(sqlc =>
				{
					bool hasChanged = false;

					var rows = sqlc.Table<UserAttrib>().Where(row => row.category_name == from.Internal && row.category_display_name == from.Value);
					foreach (var row in rows)
					{
						hasChanged = true;
						row.category_name = to.Internal;
						row.category_display_name = to.Value;
						update(sqlc, row);
					}

					ResultInfo res1 = hasChanged ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);

					return res1;
				});
				if (res.IsOk)
					project.doUserPropsUpdated();
				return res;
			}

			public Content GetContent(Project prj, ProjectRev projectRev = null)
			{
				return getContent(prj, projectRev);
			}

			/// <summary>
			/// Returns null when the revision has no user_props content or that content has no
			/// location.
			/// </summary>
			private UserPropsContent getContent(Project prj, ProjectRev projectRev)
			{
				var resp = prj.queryContent(ContentType.user_props, projectRev);
				if (resp == null || resp.location == null)
					return null;
				return new UserPropsContent(prj, resp);
			}

			/// <summary>
			/// Checks, in a rolled-back project transaction, whether any content with this uuid
			/// belongs to a main-branch revision. exist stays false when the query fails.
			/// </summary>
			private ResultInfo isExistContent(string uuid, out bool exist)
			{
				bool isExist = exist = false;
				var res = project.try_transaction_rollback(dbc =>
				{
					const string query = "SELECT c.id AS content_id, c.loc_id as loc_id FROM Content c " + 
						"INNER JOIN ContentUUID cu ON cu.id == c.id INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " + 
						"WHERE cu.uuid == ? AND pr.branch_type == ?";
					var lst = dbc.Query<db.Responce>(query, uuid, db.ProjectBranchType.main);
					if (lst != null && lst.Count > 0)
						isExist = true;

					return ResultInfo.Ok;
				});
				exist = isExist;
				return res;
			}


			/// <summary>
			/// Acts only for viewer revisions. Any other branch, a missing main revision with the
			/// same number, or missing content returns Ok with no change. The content's first local
			/// file is attached as schema content and detached afterwards whatever the outcome;
			/// NoChanges maps to Ok.
			/// </summary>
			public ResultInfo Update()
			{
				if (!IsOpen)
				{
					return new ResultInfo(Result.UnexpectedError, "UserProps is closed");
				}

				ResultInfo result;
				var rev = project.currentProjectRev;
				if (rev.branch_type != ProjectBranchType.viewer)
					result = ResultInfo.Ok;
				else
				{
					var rev_wbranch = project.GetRevision(ProjectBranchType.main, rev.number);
					if (rev_wbranch == null)
						result = ResultInfo.Ok;
					else
					{
						var content = getContent(project, rev_wbranch);
						if (content == null)
							result = ResultInfo.Ok;
						else
						{
							string contentUUID = null;
							// Reads the content's UUID in a rolled-back project transaction.
							project.try_transaction_rollback(dbc =>
							{
								contentUUID = dbc.Find<ContentUUID>(content.content_id).uuid;
								return ResultInfo.Ok;
							});

							var path = content.FullLocalPathByIndex(0);
							if (string.IsNullOrEmpty(path))
							{
								Log.Write("UserProps: cloud content is empty, ignore");
								result = ResultInfo.Ok;
							}
							else
							{
								try
								{
									// The attach happens before the transaction opens, as SQLite
									// does not allow ATTACH inside a transaction.
									_sqlc.Execute("ATTACH DATABASE ? AS content", path);
								}
								catch (Exception ex)
								{
									Log.Write(ex.ToString());
									return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
								}

								var res = try_transaction_commit(sqlc =>
								{
									bool exist = false;
									var store = sqlc.Find<DbStorageProp>(1L);
									var propUpdated = store?.prop;
									// exist is set when row 1 names this content, or any
									// main-branch content, as its prop.
									if (!string.IsNullOrEmpty(propUpdated))
									{
										exist = string.Equals(propUpdated, contentUUID);
										if (!exist)
										{
											var resic = isExistContent(propUpdated, out exist);
											if (!resic.IsOk)
												return resic;
										}
									}

									// Here the content is taken to already hold the local edits.
									// The log is cleared, the rows are replaced wholesale, row 1
									// is reset, and row 2 records the imported UUID.
									if (exist)
									{
										sqlc.InsertOrReplace(new DbStorageProp() { id = 1L });
										sqlc.InsertOrReplace(new DbStorageProp() { id = 2L, prop = contentUUID });
										sqlc.Execute("DELETE FROM Log");
										sqlc.Execute("DELETE FROM UserAttrib");
										// Copies columns by position, so it relies on both tables
										// sharing the same layout.
										sqlc.Execute("INSERT INTO UserAttrib SELECT * FROM content.UserAttrib");
										// Re-adds the protected attribute after the bulk copy.
										sqlc.InsertOrReplace(EntityAttributes.EvvirelUnitsAndTrasformAttrib);
										return ResultInfo.Ok;
									}
									else
									{
										var propDownloaded = sqlc.Find<DbStorageProp>(2L)?.prop;
										// When row 2 already records this UUID there is nothing
										// new to import. NoChanges rolls back here and is then
										// reported as Ok.
										if (string.Equals(contentUUID, propDownloaded))
											return new ResultInfo(Result.NoChanges);

										sqlc.Execute("DELETE FROM UserAttrib");
										sqlc.Execute("INSERT INTO UserAttrib SELECT * FROM content.UserAttrib");

										// Replays the local log over the fresh rows so that
										// unpublished edits survive the import.
										applayLog(sqlc, "UserAttrib");

										sqlc.InsertOrReplace(EntityAttributes.EvvirelUnitsAndTrasformAttrib);
										sqlc.InsertOrReplace(new DbStorageProp() { id = 2L, prop = contentUUID });

										return ResultInfo.Ok;
									}
								});

								if (res.res == Result.NoChanges)
									res = ResultInfo.Ok;
								try
								{
									_sqlc.Execute("DETACH DATABASE content");
								}
								catch (Exception ex)
								{
									Log.Write(ex.ToString());
								}
								result = res;
							}
						}
					}
				}
				return result;
			}

			/// <summary>
			/// Replays Log rows in id order against the named table. Op 0 inserts or replaces a row
			/// built from the log under attrib_id. Op 1 copies the log onto an existing row and is
			/// skipped if the row is gone. Op 2 deletes the row if present. Other ops are ignored.
			/// Example: an insert log followed by an update log for one attribute creates the row,
			/// then overwrites it.
			/// </summary>
			private void applayLog(SQLiteConnection sqlc, string table_name)
			{
				const string sql = "SELECT * FROM Log ORDER BY id";
				// Log rows are read lazily while the loop writes to the other table.
				foreach (var log in sqlc.DeferredQuery<DbLog>(sql))
				{
					switch (log.op)
					{
						case 0:
							{
								var userAttrib = new UserAttrib();
								userAttrib.CopyFrom(log);
								userAttrib.id = log.attrib_id;
								sqlc.InsertOrReplace(userAttrib, table_name);
							}
							break;
						case 1:
							{
								var userAttrib = sqlc.Find<UserAttrib>(log.attrib_id, table_name);
								if (userAttrib != null)
								{
									userAttrib.CopyFrom(log);
									sqlc.Update(userAttrib, table_name);
								}
							}
							break;
						case 2:
							{
								var userAttrib = sqlc.Find<UserAttrib>(log.attrib_id, table_name);
								if (userAttrib != null)
									sqlc.Delete(userAttrib, table_name);
							}
							break;
					}
				}
			}
		}
	}
}

/*
 * Stores favorite attributes in a SQLite cache and keeps a pending-operation log beside them.
 * Favorites live as serialized blobs in FavoriteAttrib, their display order as one row in
 * FavoriteOrder, and logged changes go to FavoriteAttribLog grouped by request_id. Writers such as
 * Add insert the data row and its log row in one commit. getLogFirst hands out the oldest batch,
 * skipping the one whose id is in execute_request_id. The cache must be open, and initDB must have
 * created the three tables, before any call reaches the database.
 */
using amazon.lib;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace vim {
	public partial class MarkerAPI {
		public partial class Cache {
			public partial class FavoriteAttribs {
				// ** Public Functions
				public const int PAGE_SIZE = 200;

				/// <summary>
				/// Returns null when the cache is closed or no row has this guid; otherwise it
				/// deserializes the stored blob of the first match.
				/// </summary>
				public FavoriteAttrib Get(System.Guid GUID) {
					FavoriteAttrib set = null;
					if (IsOpen) {
						THIS.try_transaction_rollback(dbc => {
							var guid = GUID.ToString();
							var favorite = dbc.Table<dbFavoriteAttrib>().Where(row => row.guid == guid ).FirstOrDefault();
							if (favorite != null) set = FavoriteAttrib.Deserialize(favorite.favorite);
							return ResultInfo.Ok;
						}, false);
					}
					return set;
				}

				/// <summary>
				/// Streams every stored favorite through Deferred and deserializes each; a closed
				/// cache yields an empty list rather than null.
				/// </summary>
				public List<FavoriteAttrib> GetAll() {
					var lst = new List<FavoriteAttrib>();
					if (IsOpen) {
						THIS.try_transaction_rollback(dbc => {
							foreach (var favorite in dbc.Table<dbFavoriteAttrib>().Deferred()) {
								lst.Add(FavoriteAttrib.Deserialize(favorite.favorite));
							}
							return ResultInfo.Ok;
						}, false);
					}
					return lst;
				}

				/// <summary>
				/// The order is kept in the FavoriteOrder row with id 1; when the cache is closed
				/// or that row is absent, an empty order is returned, so callers never get null.
				/// </summary>
				public FavoriteAttribOrder GetOrder() {
					FavoriteAttribOrder order = null;
					if (IsOpen) {
						THIS.try_transaction_rollback(dbc => {
							var row = dbc.Find<dbFavoriteOrder>(1);
							if (row != null) order = FavoriteAttribOrder.Deserialize(row.order);
							return ResultInfo.Ok;
						}, false);
					}
					if (order == null) {
						order = new FavoriteAttribOrder() { Items = new List<FavoriteAttribOrder.Item>() };
					}
					return order;
				}

				/// <summary>
				/// Every favorite shared with Everyone is rewritten as Personal in place, then the
				/// whole log is emptied, so no pending operation survives the switch.
				/// </summary>
				public void ConvertCloudToLocal() {
					 THIS.try_transaction_commit(dbc => {
						 foreach (var favorite in dbc.Table<dbFavoriteAttrib>().Deferred()) {
							var fa = FavoriteAttrib.Deserialize(favorite.favorite);
							if (fa.share == FavoriteAttrib.ShareEnum.Everyone) {
								fa.share = FavoriteAttrib.ShareEnum.Personal;
								favorite.favorite = FavoriteAttrib.SerializeToBytes(fa);
								dbc.Update(favorite);
							}
						 }
						 dbc.ExecuteScalar<Int64>("DELETE FROM FavoriteAttribLog");
						 return ResultInfo.Ok;
					}, false, true);
				}

				/// <summary>
				/// Rebuilds the log from current data: after clearing it, each stored favorite gets
				/// an Add row and the saved order, if present, gets a Reorder row. Each row is
				/// inserted with request_id 0 and then set to its own id, so every entry forms a
				/// batch of one.
				/// </summary>
				public ResultInfo ConvertLocalToCloud() {
					return THIS.try_transaction_commit(dbc => {
						 dbc.ExecuteScalar<Int64>("DELETE FROM FavoriteAttribLog");
						 foreach (var favorite in dbc.Table<dbFavoriteAttrib>().Deferred()) {
							var favlog = new dbFavoriteAttribLog() {
								guid = favorite.guid, favorite = favorite.favorite, op = (int)FavoriteAttribOperation.Code.Add, request_id = 0
							};
							dbc.Insert(favlog);
							favlog.request_id = favlog.id;
							dbc.Update(favlog);
						 }
						var row = dbc.Find<dbFavoriteOrder>(1);
						if (row != null) {
							 var reorder = new dbFavoriteAttribLog() {
								 order = row.order, op = (int)FavoriteAttribOperation.Code.Reorder, request_id = 0
							 };
							dbc.Insert(reorder);
							reorder.request_id = reorder.id;
							dbc.Update(reorder);
					}
						return ResultInfo.Ok;
					}, false, true);
				}

				/// <summary>
				/// Stamps the file with the current ident and version before writing, overwriting
				/// whatever the caller set.
				/// </summary>
				protected internal static void Save(Stream stream, FavoriteAttribFile presetsFile) {
					presetsFile.Ident = FileIdend;
					presetsFile.VersionMajor = FileVersionMajor;
					presetsFile.VersionMinor = FileVersionMinor;
					FavoriteAttribFile.Serialize(stream, presetsFile);
				}

				/// <summary>
				/// Accepts only the same ident and major version, and a minor version no higher
				/// than the current one; for example 1.0 loads, while 1.1 or 2.0 throw.
				/// </summary>
				protected internal static FavoriteAttribFile Load(Stream stream) {
					FavoriteAttribFile presetsFile = FavoriteAttribFile.Deserialize(stream);
					if (presetsFile.Ident != FileIdend)
						throw new Exception(string.Format("Unknown File Ident: {0}", presetsFile.Ident));
					if (presetsFile.VersionMajor != FileVersionMajor || presetsFile.VersionMinor > FileVersionMinor)
						throw new Exception(string.Format("Unknown File Version: {0}.{1}", presetsFile.VersionMajor, presetsFile.VersionMinor));
					return presetsFile;
				}

				// **  Private Functions
				internal bool IsOpen {
					get { return THIS.IsOpen; }
				}
				public const string FileIdend = "FavoriteAttrib";
				public const int FileVersionMajor = 1;
				public const int FileVersionMinor = 0;

				MarkerAPI.Cache THIS;

				/// <summary>
				/// request_id of the batch currently executing; log queries filter it out so it is
				/// not handed out or cleared again. It is zero after CloseProject.
				/// </summary>
				public long execute_request_id;
				internal void initDB(SQLiteConnection dbc) {
					dbc.CreateTable<dbFavoriteAttrib>();
					dbc.CreateTable<dbFavoriteOrder>();
					dbc.CreateTable<dbFavoriteAttribLog>();
	}

				/// <summary>
				/// Opening resets the same state as closing, so a new project starts with no
				/// executing batch.
				/// </summary>
				protected internal void OpenProject() {
					CloseProject();
				}

				protected internal void CloseProject() {
					execute_request_id = 0;
	}


				// ** Logs **

				public FavoriteAttribOperation getLogFirst() {
					FavoriteAttribOperation res = null;
					if (IsOpen) {
						THIS.try_transaction_rollback(dbc => {
							// EXISTS yields 1 or 0, so this checks for any pending row outside the
							// executing batch before asking for MIN.
							var count = dbc.ExecuteScalar<Int64>(
								string.Format("SELECT EXISTS(SELECT 1 FROM FavoriteAttribLog WHERE request_id != {0} LIMIT 1)",
								execute_request_id)
							);
							if (count == 1) {
								// The smallest request_id is the oldest batch, because each batch
								// takes the id of its first inserted row.
								var request_id = dbc.ExecuteScalar<int>(
									string.Format("SELECT MIN(request_id) FROM FavoriteAttribLog WHERE request_id != {0}", execute_request_id)
								);

								res = new FavoriteAttribOperation();
								res.db_request_id = request_id;
								foreach (var slog in dbc.Table<dbFavoriteAttribLog>().Where(row => row.request_id == request_id).Deferred()) {
									// Every row in the batch overwrites code, so the result
									// carries the op of the last row read.
									res.code = (FavoriteAttribOperation.Code)slog.op;
									if (res.code == FavoriteAttribOperation.Code.Reorder) {
										if (slog.order != null) {
											var order = FavoriteAttribOrder.Deserialize(slog.order);
											res.in_orders = order.Items;
										} else res.in_orders = new List<FavoriteAttribOrder.Item>();
									} else {
										if (res.in_favorites == null) res.in_favorites = new List<FavoriteAttrib>();
										if (slog.favorite != null) {
											res.in_favorites.Add(FavoriteAttrib.Deserialize(slog.favorite));
										} else {
											// A row with no favorite blob becomes a stub holding
											// only the guid, after update_GUID is called on it.
											var set = new FavoriteAttrib { guid = slog.guid };
											set.update_GUID();
											res.in_favorites.Add(set);
						}	}	}	}
							return ResultInfo.Ok;
						}, false);
					}
					return res;
				}

				/// <summary>
				/// Reports whether an Add for this guid is still pending outside the executing
				/// batch, then deletes every pending row for that guid outside it. The caller can
				/// skip a Delete log when this is true, since the Add and the delete cancel out.
				/// </summary>
				bool clearLogDeleted(SQLiteConnection dbc, FavoriteAttrib set) {
					bool is_add = false;
					is_add = dbc.ExecuteScalar<Int64>(
						"SELECT EXISTS(SELECT 1 FROM FavoriteAttribLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)",
						set.guid, execute_request_id, (int)FavoriteAttribOperation.Code.Add
					) == 1;

					dbc.ExecuteScalar<Int64>(
						"DELETE FROM FavoriteAttribLog WHERE guid == ? AND request_id != ?",
						set.guid, execute_request_id);

					return is_add;
				}

				void clearLogChanged(SQLiteConnection dbc, FavoriteAttrib set, FavoriteAttribOperation.Code code) {
					dbc.ExecuteScalar<Int64>(
						"DELETE FROM FavoriteAttribLog WHERE guid == ? AND request_id != ? AND op == ?",
						set.guid, execute_request_id, (int)code);
				}

				void clearLogReorder(SQLiteConnection dbc) {
					dbc.ExecuteScalar<Int64>(
						string.Format("DELETE FROM FavoriteAttribLog WHERE request_id != {0} AND op == {1}",
						execute_request_id, (int)FavoriteAttribOperation.Code.Reorder));
				}

				/// <summary>
				/// With exlude_execute true, rows of the executing batch are ignored; with false,
				/// any row with this guid and op counts.
				/// </summary>
				public bool existLog(string guid, FavoriteAttribOperation.Code code, bool exlude_execute = true) {
					bool exist = false;
					THIS.try_transaction_rollback(dbc => {
						if (exlude_execute) {
							exist = dbc.ExecuteScalar<Int64>(
								"SELECT EXISTS(SELECT 1 FROM FavoriteAttribLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)",
								guid, execute_request_id, (int)code
							) == 1;
						} else {
							exist = dbc.ExecuteScalar<Int64>(
								"SELECT EXISTS(SELECT 1 FROM FavoriteAttribLog WHERE guid == ? AND op == ? LIMIT 1)",
								guid, (int)code
							) == 1;
						}
						return ResultInfo.Ok;
					}, false);
					return exist;
				}

				public bool existLogReorder() {
					bool exist = false;
					THIS.try_transaction_rollback(dbc => {
						exist = dbc.ExecuteScalar<Int64>(
							string.Format("SELECT EXISTS(SELECT 1 FROM FavoriteAttribLog WHERE request_id != {0} AND op == {1} LIMIT 1)",
							execute_request_id, (int)FavoriteAttribOperation.Code.Reorder)
						) == 1;
						return ResultInfo.Ok;
					}, false);
					return exist;
				}


				/// <summary>
				/// Inserts each favorite and, when UseLog is set, an Add log row. The first log row
				/// of a batch is inserted with request_id 0 and then given its own id, which the
				/// next rows reuse until PAGE_SIZE rows are written. For example, 450 favorites
				/// give batches of 200, 200 and 50.
				/// </summary>
				public ResultInfo Add(List<FavoriteAttrib> view_fas) {
					if (!IsOpen) return new ResultInfo(Result.UnexpectedError, "CacheFavoriteAttribs is closed");
					ResultInfo res = THIS.try_transaction_commit(dbc => {
						long request_id = 0;
						int count = 0;
						foreach (var fa in view_fas) {
							var row = new dbFavoriteAttrib {
								guid = fa.guid, favorite = FavoriteAttrib.SerializeToBytes(fa)
							};
							dbc.Insert(row);

							if (THIS.UseLog) {
								var log = new dbFavoriteAttribLog {
									guid = row.guid,
									favorite = row.favorite,
									op = (int)FavoriteAttribOperation.Code.Add,
									request_id = request_id
								};
								dbc.Insert(log);
								if (request_id == 0) {
									request_id = log.id;
									log.request_id = request_id;
									dbc.Update(log);
								}

								++count;
								if (count >= PAGE_SIZE) {
									count = 0;
									request_id = 0;
								}
							}
						}
						return ResultInfo.Ok;
					}, false, true);
					return res;
				}

				/// <summary>
				/// Stores the favorite passed in as a new row without writing any log entry.
				/// </summary>
				public void EndAdd(FavoriteAttrib out_fa) {
					if (!IsOpen) return;
					THIS.try_transaction_commit(dbc => {
						var row = new dbFavoriteAttrib { guid = out_fa.guid, favorite = FavoriteAttrib.SerializeToBytes(out_fa) };
						dbc.Insert(row);
						return ResultInfo.Ok;
					}, false, true);
	}	}	}	}	}

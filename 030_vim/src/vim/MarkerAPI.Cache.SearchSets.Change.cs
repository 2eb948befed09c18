/*
 * Applies edits, merges and deletions of search sets to the SQLite cache. Headers go to
 * dbSearchSet and bodies to dbSearchSetBody; when UseLog is set, matching rows also go to
 * dbSearchSetLog and dbSearchSetBodyLog. Change handles local edits and logs them, while Merge
 * applies incoming sets without logging. Delete and EndDelete remove rows, and RemoveOperation
 * drops a finished log batch. Body and log body rows share the id of their header or log row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using amazon;
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;

namespace vim {
	public partial class MarkerAPI {
		public partial class Cache {
			public partial class SearchSets {
				// ** Public Functions

				public List<MarkerSearchSet> Change(List<MarkerSearchSet> view_sets) {
					List<MarkerSearchSet> changedList = new List<MarkerSearchSet>(view_sets.Count);


					ResultInfo res;
					if (!IsOpen) return changedList;	// CacheSearchSets is closed
					res = THIS.try_transaction_commit(dbc => {
						foreach(MarkerSearchSet view_set in view_sets) {
							var row = dbc.Table<dbSearchSet>().Where(r => r.guid == view_set.guid).FirstOrDefault();
							dbSearchSet changedRow = null;

							var body_row = (dbSearchSetBody)null;
							var isStoragesDownloaded = false;

							if (row != null) {
								var new_set = MarkerSearchSet.FromDbSearchSet(row);
								var header_equals = MarkerSearchSet.headerIsEquals(view_set, new_set);

								if (new_set.node_role == MarkerSearchSet.NodeRole.Folder) {
									if (!header_equals) {				// Header was changed
										changedRow = row;
										view_set.CopyTo(row);
										dbc.Update(row);
									}

								} else if (new_set.node_role == MarkerSearchSet.NodeRole.Node) {
									if (view_set.proto_set != null) {	// Body was changed
										view_set.updateTime();
										changedRow = row;
										view_set.CopyTo(row);
										body_row = dbc.Find<dbSearchSetBody>(row.id);

										var storages = makeStorages(view_set);

										var body = SearchProto.Set.SerializeToBytes(view_set.proto_set);
										// hash_body lets Merge detect body changes by comparing
										// hashes instead of full bytes.
										row.hash_body = (long)Hash.Long(body, 0);
										body_row.body = body;

										if (storages != null) {
											var storages_body = SearchProto.SelectionStorages.SerializeToBytes(storages);
											// The storage name is built from a hash over the guid
											// and the serialized storages, so it follows their
											// content.
											var stateName = Hash.Reset(0);
											stateName.Update(view_set.guid);
											stateName.Update(storages_body);
											row.name_storages = CLOUD_STORAGE_PATH + stateName.Get().ToString();
											body_row.storages = storages_body;

										} else isStoragesDownloaded = true;

										dbc.Update(changedRow);
										dbc.Update(body_row);
									} else if (!header_equals) {		// No changes the body, then Header was changed
										changedRow = row;
										view_set.CopyTo(row);
										dbc.Update(row);
										body_row = dbc.Find<dbSearchSetBody>(row.id);
										isStoragesDownloaded = true;	// Without upload
									}
								}
								if (changedRow != null) {
									if (THIS.UseLog) {
										// clearLogChanged runs for Edit before one new Edit row is
										// inserted; that row takes its own id as request_id,
										// forming a batch of one.
										clearLogChanged(dbc, view_set, MarkerSearchSetOperation.Code.Edit);
										var log = new dbSearchSetLog();
										log.Set(changedRow);
										log.op = (int)MarkerSearchSetOperation.Code.Edit;
										log.request_id = 0;
										dbc.Insert(log);
										log.request_id = log.id;
										dbc.Update(log);
										if(body_row != null) {
											// The body log row reuses the log id;
											// storages_uploaded is true when no storages were made
											// or only the header changed.
											var log_body = new dbSearchSetBodyLog() {
												id = log.id, body = body_row.body,
												storages = body_row.storages, storages_uploaded = isStoragesDownloaded
											};
											dbc.Insert(log_body);
										}
									}
									changedList.Add(view_set);
	}	}	}

						return changedList.Count > 0 ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);

					});
					// On success or no change, proto_set is cleared on every input set. A later
					// call then treats a set as body-changed only if proto_set is set again.
					if(res.IsOkOrNoChanges)
						foreach (var view_set in view_sets)
							view_set.proto_set = null;

					return changedList;
				}

				/// <summary>
				/// Returns null in three cases: the local set is newer than the incoming one and
				/// existLog reports an Edit for it, no row has the guid, or nothing differs.
				/// Otherwise it returns the updated view_set.
				/// </summary>
				public MarkerSearchSet Merge(MarkerSearchSet new_set, MarkerSearchSet view_set) {
					if (view_set.updated > new_set.updated && existLog(view_set.guid, MarkerSearchSetOperation.Code.Edit))
						return null;	// ignore local duplicate

					THIS.try_transaction_commit(dbc => {
						var row = dbc.Table<dbSearchSet>().Where(r => r.guid == view_set.guid).FirstOrDefault();
						if (row != null) {
							var old_set = MarkerSearchSet.FromDbSearchSet(row);
							var header_equals = MarkerSearchSet.headerIsEquals(new_set, old_set);

							if (old_set.node_role == MarkerSearchSet.NodeRole.Folder) {
								if (header_equals) view_set = null;	// No changes
								else {
									view_set.headerSet(new_set);
									new_set.CopyTo(row);
									dbc.Update(row);
								}

							} else if (old_set.node_role == MarkerSearchSet.NodeRole.Node) {
								// A different storage name counts as a body change at once;
								// otherwise the serialized body is hashed and compared with
								// hash_body.
								var slice_changed = !string.Equals(new_set.name_storages, row.name_storages);
								var body_changed = slice_changed;
								if (!body_changed) {
									var new_body = SearchProto.Set.SerializeToBytes(new_set.proto_set);
									body_changed = row.hash_body != (long)Hash.Long(new_body, 0);
								}

								if (body_changed) {                // Body was changed
									view_set.headerSet(new_set);
									view_set.proto_set = null;
									new_set.CopyTo(row);

									var body_row = dbc.Find<dbSearchSetBody>(row.id);
									var body = SearchProto.Set.SerializeToBytes(new_set.proto_set);
									row.hash_body = (long)Hash.Long(body, 0);
									body_row.body = body;
									// New storages must be fetched again, so stored ones are
									// dropped; with an empty name there is nothing to fetch, and
									// they count as downloaded.
									if(slice_changed) {
										body_row.storages = null;
										body_row.storages_downloaded = string.IsNullOrEmpty(new_set.name_storages);
									}
									row.name_storages = new_set.name_storages;

									dbc.Update(row);
									dbc.Update(body_row);

								} else if (!header_equals) {        // No changes the body, then Header was changed
									view_set.headerSet(new_set);
									new_set.CopyTo(row);
									dbc.Update(row);

								} else view_set = null;           // No changes
							}
						} else view_set = null;					//  No Candidate to change

							return view_set != null ? ResultInfo.Ok : new ResultInfo(Result.NoChanges);
					});
					return view_set;
				}

				/// <summary>
				/// Deletes each found set with its body. When UseLog is set and clearLogDeleted
				/// returns false, a Delete log row is written, batched by request_id up to
				/// PAGE_SIZE in the same way as FavoriteAttribs.Add. Sets not found are skipped
				/// without a log.
				/// </summary>
				public ResultInfo Delete(List<MarkerSearchSet> view_sets) {
					if (!IsOpen) return new ResultInfo(Result.UnexpectedError, "CacheSearchSets is closed");
					return THIS.try_transaction_commit(dbc => {
						long request_id = 0;
						int count = 0;
						foreach (var view_set in view_sets) {
							var row = dbc.Table<dbSearchSet>().Where(r => r.guid == view_set.guid).FirstOrDefault();
							if (row != null) {
								dbc.Delete<dbSearchSet>(row.id);
								dbc.Delete<dbSearchSetBody>(row.id);

								if (THIS.UseLog && !clearLogDeleted(dbc, view_set)) {
									var log = new dbSearchSetLog();
									log.Set(row);
									log.op = (int)MarkerSearchSetOperation.Code.Delete;
									log.request_id = request_id;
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
						}

						return ResultInfo.Ok;
					});
				}

				/// <summary>
				/// Calls clearLogDeleted for the set first, then deletes the set and its body if
				/// they are still present.
				/// </summary>
				public void EndDelete(MarkerSearchSet view_set) {
					THIS.try_transaction_commit(dbc => {
						clearLogDeleted(dbc, view_set);
						var row = dbc.Table<dbSearchSet>().Where(r => r.guid == view_set.guid).FirstOrDefault();
						if (row != null) {
							dbc.Delete<dbSearchSet>(row.id);
							dbc.Delete<dbSearchSetBody>(row.id);
						}
						return ResultInfo.Ok;
					});
				}

				/// <summary>
				/// Deletes every log row of the batch op.db_request_id, together with the body log
				/// row sharing its id.
				/// </summary>
				public void RemoveOperation(ResultInfo res, MarkerSearchSetOperation op) {

					THIS.try_transaction_commit(dbc => {
						var rows = dbc.Table<dbSearchSetLog>().Where(row => row.request_id == op.db_request_id);
						foreach (var row in rows) {
							dbc.Delete<dbSearchSetLog>(row.id);
							dbc.Delete<dbSearchSetBodyLog>(row.id);
						}
						return ResultInfo.Ok;
					});
				}



				/// <summary>
				/// Keeps the cache whose connection and transactions all these methods use.
				/// </summary>
				public SearchSets(Cache cache) {
					THIS = cache;
				}

				// **  Private Functions
			}
		}
	}
}

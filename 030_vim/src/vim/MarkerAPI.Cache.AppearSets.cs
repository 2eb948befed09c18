/*
 * Keeps the local SQLite cache of appear sets in step with edits from the view and with sets
 * arriving from elsewhere. When THIS.UseLog is set, it also records each local edit, deletion,
 * reorder and home change as log rows grouped by request_id. Every operation passes its database
 * work as a lambda to THIS.try_transaction_commit. Change, Delete, Reorder and SetHome write the
 * cache and append log rows, and RemoveOperation drops the log rows of one request. EndDelete,
 * EndReorder and EndHome apply a change without writing a new log row, and Merge takes incoming
 * sets unless a newer local edit is still logged.
 */
using amazon;
using amazon.lib;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace vim {
	public partial class MarkerAPI {
		public partial class Cache {

			// Sets

			public partial class AppearSets {

				//	Change

				public List<AppearSet> Change( List<AppearSet> view_sets ) {
					// Sized to view_sets.Count, and returned empty when the cache is closed.
					List<AppearSet> changedList = new List<AppearSet>( view_sets.Count );
					if( !IsOpen ) return changedList;

					// The lambda reports Ok when at least one set changed and NoChanges otherwise.
					ResultInfo res = THIS.try_transaction_commit( dbc => {

						foreach( AppearSet view_set in view_sets ) {
							// A set whose guid is not in the cache is skipped and never returned.
							dbAppearSet dbSet = dbc.Table<Cache.dbAppearSet>().Where( row => row.guid == view_set.guid ).FirstOrDefault();
							if( dbSet == null ) continue;

							var current = AppearSet.FromDbAppearSet( dbSet );

							// The body row is looked up with the header row's id, so both rows
							// share one id.
							var dbBody = dbc.Find<dbAppearSetBody>( dbSet.id );
							// storage_uploaded turns false only when the storage is given a cloud
							// file name, and it ends up in the body log row.
							bool storage_uploaded = true;
							bool storage_changed = false;

							if( view_set.visual_operations != null ) {
								// The body is rewritten only when the incoming storage hash
								// differs from the stored one.
								if( (long)view_set.visual_operations.storage_hash != dbBody.storage_hash ) {
									storage_changed = true;
									// Long storage gets a cloud file name unless the runtime is
									// neither Simple nor Unity and the project is non-local with a
									// local storage path.
									if( view_set.visual_operations.storage?.Length > MAX_LENGHT_LOCAL_STORAGE ) {
										bool move_in_cloud = true;
										if( HostApp.runtime != HostApp.Runtime.Simple && HostApp.runtime != HostApp.Runtime.Unity ) {
											if( !THIS.project.IsLocal && THIS.project.Params.GetLocalStoragePath() != null )
												move_in_cloud = false;
										}
										if( move_in_cloud ) {
											// The name mixes the storage hash with the set's guid,
											// so equal content in two sets gives two names.
											var hs = Hash.Reset( view_set.visual_operations.storage_hash );
											hs.Update( view_set.guid );
											view_set.visual_operations.file_name = CLOUD_STORAGE_PATH + hs.Get();
											storage_uploaded = false;
										}
									}
									dbBody.set( view_set.visual_operations );
									dbc.Update( dbBody );
								}
							}
							// The header is compared with the state read before this update, and a
							// storage change alone is enough to save.
							if( storage_changed || !AppearSet.headerIsEquals( view_set, current, true ) ) {
								view_set.updateTime();
								view_set.CopyTo( dbSet );
								dbc.Update( dbSet );
								if( THIS.UseLog ) {
									// clearLogChanged runs before the new Edit row is added for
									// this set.
									clearLogChanged( dbc, view_set, AppearSetOperation.Code.Edit );
									dbAppearSetLog setLog = new dbAppearSetLog();
									setLog.Set( dbSet );
									setLog.op = (int)AppearSetOperation.Code.Edit;
									setLog.request_id = 0;
									dbc.Insert( setLog );
									// The id exists only after the insert, so request_id is set in
									// a second step, and each edit becomes its own request.
									setLog.request_id = setLog.id;
									dbc.Update( setLog );
									// The body log row takes the set log row's id, which lets
									// RemoveOperation delete both by one id.
									dbAppearSetBodyLog bodyLog = new dbAppearSetBodyLog( dbBody ) {
										id = setLog.id,
										storage_uploaded = storage_uploaded
									};
									dbc.Insert( bodyLog );
								}
								changedList.Add( view_set );
							}
						}

						return changedList.Count > 0 ? ResultInfo.Ok : new ResultInfo( Result.NoChanges );
					} );

					// After success or no changes, visual_operations is dropped from every input
					// set, changed or not.
					if( res.IsOkOrNoChanges ) {
						foreach( var view_set in view_sets )
							view_set.visual_operations = null;
					}
					return changedList;
				}

				//	Edit

				public AppearSet Merge( AppearSet new_set, AppearSet view_set ) {
					// A local copy that is newer and still has a pending Edit log wins; null tells
					// the caller nothing was applied.
					if( view_set.updated > new_set.updated && existLog( view_set.guid, AppearSetOperation.Code.Edit, true ) )
						return null;

					THIS.try_transaction_commit( dbc => {
						dbAppearSet dbSet = dbc.Table<Cache.dbAppearSet>().Where( row => row.guid == view_set.guid ).FirstOrDefault();
						if( dbSet == null ) {
							view_set = null;
						} else {
							var current = AppearSet.FromDbAppearSet( dbSet );
							bool header_equals = AppearSet.headerIsEquals( new_set, current, true );

							var dbBody = dbc.Find<dbAppearSetBody>( dbSet.id );
							var body = dbBody.get();
							// Both hashes null counts as equal; one null and one set counts as
							// different.
							if( body?.storage_hash != new_set.visual_operations?.storage_hash ) {
								view_set.set( new_set );
								view_set.visual_operations = null;
								new_set.CopyTo( dbSet );
								if( new_set.visual_operations != null ) {
									dbBody.set( new_set.visual_operations );
									// The body is marked downloaded only when the incoming
									// operations carry no file name to fetch.
									dbBody.storage_downloaded = string.IsNullOrEmpty( new_set.visual_operations.file_name );
								} else {
									dbBody.set( null );
									dbBody.storage_downloaded = true;
								}
								dbc.Update( dbSet );
								dbc.Update( dbBody );
							} else if( !header_equals ) {
								view_set.set( new_set );
								new_set.CopyTo( dbSet );
								dbc.Update( dbSet );
							} else {
								// Nothing differs, so null is returned and nothing is written.
								view_set = null;
							}
						}
						return view_set != null ? ResultInfo.Ok : new ResultInfo( Result.NoChanges );
					} );
					return view_set;
				}

				// Delete

				public ResultInfo Delete( List<AppearSet> view_sets ) {
					if( !IsOpen )
						return new ResultInfo( Result.UnexpectedError, "CacheAppearSets is closed" );

					return THIS.try_transaction_commit( dbc => {
						// Delete log rows are grouped into requests of PAGE_SIZE rows; with
						// PAGE_SIZE 2, three deletions get request ids a, a, c, where a and c are
						// the first row ids of each group.
						long request_id = 0;
						int page_counter = 0;

						foreach( var view_set in view_sets ) {
							dbAppearSet dbSet = dbc.Table<Cache.dbAppearSet>().Where( row => row.guid == view_set.guid ).FirstOrDefault();
							if( dbSet == null ) continue;

							dbc.Delete<dbAppearSet>( dbSet.id );
							dbc.Delete<dbAppearSetBody>( dbSet.id );

							if( THIS.UseLog ) {
								// A new Delete row is written only when clearLogDeleted returns
								// false.
								if( !clearLogDeleted( dbc, view_set ) ) {
									dbAppearSetLog log = new dbAppearSetLog();
									log.Set( dbSet );
									log.op = (int)AppearSetOperation.Code.Delete; ;
									log.request_id = request_id;
									dbc.Insert( log );

									if( request_id == 0 ) {
										request_id = log.id;
										log.request_id = request_id;
										dbc.Update( log );
									}

									if( ++page_counter >= PAGE_SIZE ) {
										page_counter = 0;
										request_id = 0;
									}
								}
							}
						}

						return ResultInfo.Ok;
					} );
				}

				public void EndDelete( AppearSet view_set ) {
					if( !IsOpen ) return;

					THIS.try_transaction_commit( dbc => {
						// The delete log is cleared first, then any leftover rows go, and no new
						// log row is written.
						clearLogDeleted( dbc, view_set );

						dbAppearSet dbSet = dbc.Table<Cache.dbAppearSet>().Where( row => row.guid == view_set.guid ).FirstOrDefault();
						if( dbSet != null ) {
							dbc.Delete<dbAppearSet>( dbSet.id );
							dbc.Delete<dbAppearSetBody>( dbSet.id );
						}

						return ResultInfo.Ok;
					} );
				}

				// Operation

				public void RemoveOperation( ResultInfo res, AppearSetOperation op ) {
					THIS.try_transaction_commit( dbc => {
						// Every log row of the request goes, along with the body log row of the
						// same id.
						var query = dbc.Table<Cache.dbAppearSetLog>().Where( row => row.request_id == op.db_request_id );
						foreach( var log in query ) {
							dbc.Delete<dbAppearSetLog>( log.id );
							dbc.Delete<dbAppearSetBodyLog>( log.id );
						}
						return ResultInfo.Ok;
					} );
				}

				//	Reorder

				public bool Reorder( Dictionary<Guid, int> viewMap ) {
					// The cache order is written first, and a log row is added only if it changed.
					if( !reorder( viewMap ) )
						return false;

					if( THIS.UseLog ) {
						THIS.try_transaction_commit( dbc => {
							clearLogReorder( dbc );
							if( THIS.UseLog ) {
								// The log row copies the serialized order just stored in row 1.
								var order = dbc.Find<dbAppearSetOrder>( 1 );
								var log = new dbAppearSetLog() {
									order = order.order,
									op = (int)AppearSetOperation.Code.Reorder,
									request_id = 0
								};
								dbc.Insert( log );
								log.request_id = log.id;
								dbc.Update( log );
							}
							return ResultInfo.Ok;
						} );
					}

					return true;
				}

				private bool reorder( Dictionary<Guid, int> map ) {
					return THIS.try_transaction_commit( dbc => {
						var order = dbc.Find<dbAppearSetOrder>( 1 );
						if( order != null ) {
							var set = AppearSetOrder.Deserialize( order.order );
							// The order counts as unchanged only with the same item count and each
							// stored guid mapped to its same order.
							if( set.Items != null && map.Count == set.Items.Count ) {
								bool equals = true;
								foreach( var this_item in set.Items ) {
									if( map.TryGetValue( this_item.GUID, out int new_order ) ) {
										if( this_item.Order != new_order ) {
											equals = false;
											break;
										}
									} else {
										equals = false;
										break;
									}
								}
								if( equals )
									return new ResultInfo( Result.NoChanges );
							}
						}

						// Otherwise the whole order is rebuilt from the map.
						var neworder = new AppearSetOrder() {
							Items = new List<AppearSetOrder.Item>()
						};

						foreach( var kvp in map ) {
							var item = new AppearSetOrder.Item() {
								GUID = kvp.Key,
								Order = kvp.Value
							};
							item.update_guid();
							neworder.Items.Add( item );
						}

						var dbOrder = new dbAppearSetOrder() {
							id = 1,
							order = AppearSetOrder.SerializeToBytes( neworder ),
						};

						// Row 1 is inserted the first time and updated after that.
						if( order == null ) dbc.Insert( dbOrder );
						else dbc.Update( dbOrder );

						return ResultInfo.Ok;

					} ).IsOk;
				}

				/// <summary>
				/// It applies the order without writing a log row.
				/// </summary>
				public bool EndReorder( Dictionary<Guid, int> map ) {
					return reorder( map );
				}

				//	Home

				public ResultInfo SetHome( Guid home ) {
					if( !IsOpen )
						return new ResultInfo( Result.UnexpectedError, "CacheAppearSets is closed" );
					return THIS.try_transaction_commit( dbc => {

						var param = home.ToString();
						// Guid.Empty is stored as null, meaning no home set.
						if( home == Guid.Empty )
							param = null;

						dbc.Update( new ParamAsString() {
							id = (int)ParamType.GuidHomeAppearSet,
							value = param
						} );

						if( THIS.UseLog ) {
							// Earlier home log rows are cleared, so the new row carries the latest
							// home.
							clearLogHome( dbc );
							var log = new dbAppearSetLog() {
								op = (int)AppearSetOperation.Code.Home,
								home = param,
								request_id = 0
							};
							dbc.Insert( log );
							log.request_id = log.id;
							dbc.Update( log );
						}

						return ResultInfo.Ok;

					} );
				}

				/// <summary>
				/// The given string is stored as is, with no log row.
				/// </summary>
				public void EndHome( string home_guid ) {
					if( !IsOpen ) return;
					THIS.try_transaction_commit( dbc => {
						dbc.Update( new ParamAsString() {
							id = (int)ParamType.GuidHomeAppearSet,
							value = home_guid
						} );
						return ResultInfo.Ok;
					} );
				}

				/// <summary>
				/// THIS is the owning cache, used for transactions, logging and project settings.
				/// </summary>
				public AppearSets( Cache cache ) {
					THIS = cache;
				}
			}
		}
	}
}

/*
 * Keeps an in-memory copy of a project's favorite attribute sets and their order, loaded from the
 * local cache, and keeps it aligned with the server. Local Add, Change, Delete and Reorder first
 * write through THIS.cache.favoriteattribs, then update the loaded list and map and raise events,
 * and then tryStartUpload sends logged operations one at a time through uploadStep. SyncList
 * fetches the server's full list and reconciles it with the loaded sets. Operations pushed by the
 * server arrive through RemoteFavoriteAttribOperation and are held back while a sync runs.
 * OpenProject must run before use, and CloseProject resets all loaded and in-flight state; web
 * callbacks drop their result when the project reference has changed since the request.
 */
using System;
using System.IO;
using System.Collections.Generic;
using amazon;
using amazon.lib;

namespace vim {
	public partial class MarkerAPI {
		public partial class FavoriteAttribsAPI {
			/// <summary>
			/// Loaded sets in load and insertion order. Every add and remove below updates both
			/// this list and map with the same objects.
			/// </summary>
			private List<FavoriteAttrib> list				= new List<FavoriteAttrib>() ;
			/// <summary>
			/// Loaded sets keyed by GUID, used for existence and duplicate checks. Dictionary.Add
			/// throws on a repeated GUID, so callers filter before adding.
			/// </summary>
			private Dictionary<Guid, FavoriteAttrib> map	= new Dictionary<Guid, FavoriteAttrib>() ;
			/// <summary>
			/// GUID to order position, as loaded from the cache or received from the server.
			/// GetOrderMap hands out this same instance rather than a copy.
			/// </summary>
			private Dictionary<Guid, int> orderMap			= new Dictionary<Guid, int>() ;

			protected internal FavoriteAttribsAPI(MarkerAPI api) { THIS = api ; }
			
			/// <summary>
			/// Returns a copy, so callers can iterate or modify it without touching the loaded
			/// list. The result is empty when no project is open.
			/// </summary>
			public void GetAllLoaded(out List<FavoriteAttrib> result)
			{
				if (THIS.projectReference == null) result = new List<FavoriteAttrib>() ;
				else result = new List<FavoriteAttrib>(list) ;
			}

			/// <summary>
			/// Reorder passes this live dictionary to the cache, so callers edit the returned map
			/// in place and then call Reorder to persist and upload the new order.
			/// </summary>
			public Dictionary<Guid, int> GetOrderMap()
			{
				return orderMap ;
			}
			
			/// <summary>
			/// Refused for an object that GetLoaded returns for its own GUID. map is keyed by GUID,
			/// so re-keying a stored instance would leave its entry under the old key.
			/// </summary>
			public void AssignNewGuid(FavoriteAttrib mss)
			{
				if (GetLoaded(mss.GUID) == mss) throw new ArgumentException("Unsupported operation") ;

				mss.AssignNewGuid() ;
			}
			
			/// <summary>
			/// Dereferences THIS.projectReference without a null check. Every caller here reaches
			/// it only after checking that a project is open.
			/// </summary>
			private bool isCloudProject()
			{
				return THIS.projectReference.IsCloudProject() ;
			}

			protected internal void OpenProject()
			{
				// Clearing first makes reopening work, because map.Add and orderMap.Add below
				// would throw on GUIDs left over from the previous project.
				CloseProject() ;

				MarkerAPI.Cache.FavoriteAttribs repo = THIS.cache.favoriteattribs ;

				List<FavoriteAttrib> all = repo.GetAll() ;

				foreach (FavoriteAttrib mss in all ) {
					list.Add(mss) ;
					map.Add(mss.GUID, mss) ;
				}

				FavoriteAttribOrder order = repo.GetOrder() ;

				// An order item whose GUID is already in orderMap throws here, the same as map.Add
				// above.
				foreach (FavoriteAttribOrder.Item item in order.Items) orderMap.Add(item.GUID, item.Order) ;
			}

			protected internal void CloseProject()
			{
				// Resetting the sync and upload state means nothing from the old project appears
				// in progress. Late web callbacks for that project also return early, because
				// their projectReference no longer matches.
				list.Clear() ;
				map.Clear() ;
				orderMap.Clear() ;
				
				syncList_execute	= false ;
				syncList_executed	= false ;
				cacheOpInExecSyncList = null ;

				upload_op	= null ;
			}

			public bool IsSyncingList()
			{
				return syncList_execute ;
			}

			public bool IsUploading()
			{
				return upload_op != null ;
			}
			
			
			/// <summary>
			/// Sends at most one logged operation at a time: upload_op stays set until its callback
			/// runs. Nothing is sent while SyncList is running.
			/// </summary>
			private void uploadStep()
			{
				if (! THIS.web.MarkerOperationEnabled()) return ;

				if (upload_op != null || syncList_execute) return ;

				// Takes the first pending operation from the cache log. A null result means
				// nothing is left to send and ends the chain.
				upload_op = THIS.cache.favoriteattribs.getLogFirst() ;
				
				if (upload_op == null) return ;

				FavoriteAttribOperation op = upload_op ;
				// The id of the request in flight is recorded on the cache and reset to 0 in the
				// callback.
				THIS.cache.favoriteattribs.execute_request_id = op.db_request_id ;
				
				op.projectReference	= THIS.projectReference ;
				op.projectUUID		= THIS.project.Params.uuid ;

				THIS.web.FavoriteAttribsOperationExec(op, (ResultInfo res, FavoriteAttribOperation op)=> {
					if (! object.Equals(THIS.projectReference, op.projectReference)) return ;
					
					THIS.cache.favoriteattribs.execute_request_id	= 0 ;
					upload_op = null ;

					// OK, WrongParameters and AccessDenied are final answers: the operation is
					// finished, removed from the log, and the next one is sent. Any other result
					// leaves it logged. Because upload_op is already cleared, a later
					// tryStartUpload or sync sends it again.
					if (res.res != Result.OK && res.res != Result.WrongParameters && res.res != Result.AccessDenied) {
						// (I) сбой синхронизации с сервером, операции не удалять
					} else {

						endOperation(res, op) ;
						uploadStep() ;
					}
				}) ;
			}

			/// <summary>
			/// Only cloud projects upload. For local projects the log is never sent.
			/// </summary>
			private void tryStartUpload()
			{
				if (isCloudProject()) uploadStep() ;
			}

			protected internal void OnConnectionEstablished()
			{
				// Re-syncs after reconnecting only when SyncList was called since the project
				// opened and none is in flight. SyncList sets syncList_executed even when it
				// answers Offline, so an offline first attempt is retried here.
				if (syncList_execute || ! syncList_executed) return ;
				SyncList(null, false) ;
			}



			//------------------------------------
			// synchronize list 
			//------------------------------------

			//отсылает действ. с избранным которые прислал сервер и получатель
			public void RemoteFavoriteAttribOperation(FavoriteAttribOperation.Code code, string sJsonAttribs, string sJsonOrders)
			{
				// Server-pushed changes are ignored when no project is open or the project is
				// read-only.
				if (THIS.projectReference == null || THIS.IsReadOnly()) return ;

				FavoriteAttribOperation op = new FavoriteAttribOperation() ;
				op.projectReference	= THIS.projectReference ;
				op.projectUUID= THIS.project.Params.uuid ;
				op.code			= code ;
				
				// A parse failure is only logged. The operation still proceeds with whatever
				// fields were parsed, for example out_favorites set and out_orders left unset.
				try { 
					if (!String.IsNullOrEmpty(sJsonAttribs)) op.out_favorites = FavoriteAttrib.ListFromJsonString(sJsonAttribs) ; 
					if (!String.IsNullOrEmpty(sJsonOrders)) 
					{
						FavoriteAttribOrder order = FavoriteAttribOrder.FromBase64String(sJsonOrders) ;
						if (order != null) op.out_orders = order.Items ;
					}
				}
				catch (Exception ex) {

					Log.Write(String.Format("RemoteFavoriteAttribOperation: {0}, attribs:{1}, order:{2}", code, sJsonAttribs, sJsonOrders)) ;
					Log.Write(ex.ToString()) ;
				}

				// During a sync the operation is queued and replayed after the server's full list
				// has been applied, so that snapshot does not override it. Otherwise it is applied
				// at once as a successful result.
				if (syncList_execute) {
					if (cacheOpInExecSyncList == null) cacheOpInExecSyncList = new List<FavoriteAttribOperation>() ;
					cacheOpInExecSyncList.Add(op) ;
				} else
					endOperation(ResultInfo.Ok, op) ;
			}
	

			/// <summary>
			/// Routes a finished operation's server data to its end handler. Edit and Visibility
			/// both merge through endChange; unlisted codes such as GetAll only clear the log
			/// entry. A result that is not OK changes nothing in memory.
			/// </summary>
			private void endOperation(ResultInfo res, FavoriteAttribOperation op)
			{
				if (! object.Equals(THIS.projectReference, op.projectReference)) return ; //projectReference проекта закрылся 

				// Any operation with a nonzero db_request_id is removed from the cache log,
				// whatever the result.
				if (op.db_request_id != 0) THIS.cache.favoriteattribs.RemoveOperation(res, op) ;	

				if (res.IsOk) {
					switch (op.code) {
					case FavoriteAttribOperation.Code.Add:			endAdd(op.out_favorites) ; break ;
					case FavoriteAttribOperation.Code.Edit:			endChange(op.out_favorites) ; break ;
					case FavoriteAttribOperation.Code.Visibility:	endChange(op.out_favorites) ; break ;
					case FavoriteAttribOperation.Code.Delete:		endDelete(op.out_favorites) ; break ;
					case FavoriteAttribOperation.Code.Reorder:		endReorder(op.out_orders) ; break ;
					}
				}
			}

			/// <summary>
			/// The answer callback receives WrongParameters with no open project, Conflict while a
			/// sync is running, Offline when operations are disabled, and Ok at once for local
			/// projects. Only a cloud project sends a GetAll request.
			/// </summary>
			public void SyncList(Action<ResultInfo> answer, bool detach=false)
			{
				if (THIS.projectReference == null) {
					doSyncListEvent(new ResultInfo(Result.WrongParameters), answer) ;

				} else
				if (syncList_execute) {
					doSyncListEvent(new ResultInfo(Result.Conflict), answer) ;
				} else {
					syncList_executed	= true ;

					// Parsed as (detach || do-not-disturb) ? web check : marker check, so either
					// condition selects MarkerWebOperationEnabled.
					bool isOpEnable = detach || ralveto.Utils.GlobalConfig.IsDoNotDisturbMode ? THIS.web.MarkerWebOperationEnabled() : THIS.web.MarkerOperationEnabled() ;

					if ( ! isOpEnable) {

						doSyncListEvent(new ResultInfo(Result.Offline), answer) ;

					} else 
					if ( ! isCloudProject()) {
						doSyncListEvent(ResultInfo.Ok, answer) ;
					} else {
						FavoriteAttribOperation op = new FavoriteAttribOperation() ;
						op.projectReference	= THIS.projectReference ;
						op.projectUUID= THIS.project.Params.uuid ;
						op.code			= FavoriteAttribOperation.Code.GetAll ;
							
						syncList_execute	= true ;

						// Built inside the callback from the list as it stands when the answer
						// arrives, not when the request was sent.
						Dictionary<Guid, FavoriteAttrib> existMap = null ;

						THIS.web.FavoriteAttribsOperationExec(op, (ResultInfo res, FavoriteAttribOperation op)=> {
							if (! object.Equals(THIS.projectReference, op.projectReference)) return ; //projectReference проекта закрылся 

							syncList_execute = false ;

							if (res.IsOk) {

								MarkerAPI.Cache.FavoriteAttribs repo = THIS.cache.favoriteattribs ;

								// Collects loaded sets that repo.existLog does not report as a
								// pending Add; any the server list lacks are then deleted locally.
								// Example: loaded A, B, C with C's Add still logged, and the
								// server returns A and D. existMap starts as A and B, and A is
								// removed. endAdd merges A and adds D, endDelete removes B, and C
								// stays.
								if (existMap == null) {
									existMap = new Dictionary<Guid, FavoriteAttrib>(list.Count) ;
									foreach (FavoriteAttrib mss in list) {
										if (! repo.existLog(mss.guid, FavoriteAttribOperation.Code.Add, true)) existMap.Add(mss.GUID, mss) ;
									}
								}

								if (op.out_favorites != null) {
									foreach (FavoriteAttrib mss in op.out_favorites) {
										if (existMap.ContainsKey(mss.GUID)) existMap.Remove(mss.GUID) ;
									}
									endAdd(op.out_favorites) ;
								}

								if (existMap.Count > 0) {
									List<FavoriteAttrib> conflictDeletes = new List<FavoriteAttrib>() ;
									foreach (KeyValuePair<Guid, FavoriteAttrib> item in existMap) {
										conflictDeletes.Add(item.Value) ;	
									}
									endDelete(conflictDeletes) ;
								}

								// A logged local reorder keeps precedence over the server's order.
								if ( ! repo.existLogReorder()) endReorder(op.out_orders) ;

								// Queued server pushes are replayed only after a successful sync.
								// On failure they are discarded when the queue is reset below.
								if (cacheOpInExecSyncList != null) {
									foreach (FavoriteAttribOperation v in cacheOpInExecSyncList) 
									{
										endOperation(ResultInfo.Ok, v) ;
									}
								}
							}
							cacheOpInExecSyncList = null ;
							
							// The synced event and the answer fire for any result. uploadStep then
							// sends local operations that were held back during the sync.
							sendSynced() ;

							doSyncListEvent(res, answer) ; 

							uploadStep() ;
						}) ;
					}
				}
			}

			private void doSyncListEvent(ResultInfo res, Action<ResultInfo> answer)
			{
				// Exceptions from the caller's callback are logged, not rethrown, so they cannot
				// break the sync callback.
				if (answer != null)
					try { answer(res) ; } catch (Exception ex) { Log.Write("{0}", ex.ToString()) ; }
			}




			//------------------------------------
			// CRUD
			//------------------------------------

			private ResultInfo checkPermision(FavoriteAttrib set)
			{
				// Local projects never allow sets shared with Everyone. In cloud projects, a user
				// without the ManageFavoriteAttribs right is refused when either the new share or
				// the stored copy's share is Everyone. Such a user can therefore neither publish a
				// shared set nor alter one.
				if ( ! isCloudProject()) {
					if (set.share == FavoriteAttrib.ShareEnum.Everyone) return new ResultInfo(Result.AccessDenied) ;
				}

				if ( isCloudProject() ) {
					if ( ! THIS.cache.IsEnable(null, Marker.OP.ManageFavoriteAttribs)) {
						if (set.share == FavoriteAttrib.ShareEnum.Everyone) return new ResultInfo(Result.AccessDenied) ;
						FavoriteAttrib existFA = THIS.cache.favoriteattribs.Get(set.GUID) ;
						if (existFA != null && existFA.share == FavoriteAttrib.ShareEnum.Everyone) return new ResultInfo(Result.AccessDenied) ;
					}
				}


				return ResultInfo.Ok ;
			}

			private ResultInfo checkPermision(List<FavoriteAttrib> sets)
			{
				// Stops at the first refused set and returns its result. An empty list passes.
				foreach (FavoriteAttrib f in sets) {
					ResultInfo res = checkPermision(f) ;
					if ( ! res.IsOk) return res ;
				}
				return ResultInfo.Ok ;
			}


			public ResultInfo Add(List<FavoriteAttrib> _sets)
			{
				// All of _sets is permission-checked, including entries that are skipped later.
				if (THIS.projectReference == null || _sets == null || _sets.Count == 0) return new ResultInfo(Result.WrongParameters) ;

				ResultInfo res = checkPermision(_sets) ;
				if (! res.IsOk) return res ;

				List<FavoriteAttrib> addList = new List<FavoriteAttrib>(_sets.Count) ;
				List<FavoriteAttrib> checkList = new List<FavoriteAttrib>() ;

				// Drops empty GUIDs, GUIDs that are already loaded, and repeats within this call.
				// Example: A, A, B with B already loaded gives an addList of just A.
				foreach (FavoriteAttrib set in _sets) {
					if (set.GUID == Guid.Empty) continue ;

					if (map.ContainsKey(set.GUID)) continue ;

					if (checkList.Find(pr=>pr.GUID == set.GUID) != null) continue ;

					checkList.Add(set) ;
					addList.Add(set) ;
				}

				if (addList.Count == 0) return new ResultInfo(Result.NoChanges) ;


				// Nothing is kept in memory unless the cache add succeeds.
				res = THIS.cache.favoriteattribs.Add(addList) ;
				if ( ! res.IsOk) return res ;

				foreach (FavoriteAttrib set in addList) {
					map.Add(set.GUID, set) ;
					list.Add(set) ;
				}

				sendEvent(FavoriteAttribOperation.Code.Add, addList) ;

				tryStartUpload() ;

				return ResultInfo.Ok ;
			}
			
			
			/// <summary>
			/// Applies sets confirmed or reported by the server. Unknown GUIDs are added unless a
			/// local Delete for them is still logged, which keeps a pending local deletion from
			/// being undone. Known GUIDs are merged as edits. Example: A loaded, D new and E with a
			/// logged Delete adds D, merges A and skips E.
			/// </summary>
			private void endAdd(List<FavoriteAttrib> out_sets)
			{
				if (out_sets == null || out_sets.Count == 0) return ;

				List<FavoriteAttrib> addList = null ;
				List<FavoriteAttrib> replaceList = null ;

				foreach (FavoriteAttrib set in out_sets) {
					if ( ! map.ContainsKey(set.GUID)) {
						if ( ! THIS.cache.favoriteattribs.existLog(set.guid, FavoriteAttribOperation.Code.Delete, false)) {
							if (addList == null) addList = new List<FavoriteAttrib>(out_sets.Count) ;
							addList.Add(set) ;
						}
					} else
					if (set.GUID != Guid.Empty) {
						if (replaceList == null) replaceList = new List<FavoriteAttrib>(out_sets.Count) ;
						replaceList.Add(set) ;
					}
				}
				
				if (addList != null) {
					foreach (FavoriteAttrib set in addList) {
						map.Add(set.GUID, set) ;
						list.Add(set) ;

						THIS.cache.favoriteattribs.EndAdd(set) ;
					}
					sendEvent(FavoriteAttribOperation.Code.Add, addList) ;
				}

				if (replaceList != null) {
					List<FavoriteAttrib> replaced = _endChanged(replaceList) ;
					if (replaced != null) sendEvent(FavoriteAttribOperation.Code.Edit, replaced) ;
				}
			}

			public ResultInfo Change(List<FavoriteAttrib> _sets)
			{
				// Uses the same filtering as Add, except that only loaded GUIDs pass.
				if (THIS.projectReference == null || _sets == null || _sets.Count == 0) return new ResultInfo(Result.WrongParameters) ;

				ResultInfo res = checkPermision(_sets) ;
				if (! res.IsOk) return res ;

				List<FavoriteAttrib> changeList	= new List<FavoriteAttrib>(_sets.Count) ;
				List<FavoriteAttrib> checkList	= new List<FavoriteAttrib>() ;

				foreach (FavoriteAttrib set in _sets) {
					if (set.GUID == Guid.Empty) continue ;
						
					if ( ! map.ContainsKey(set.GUID)) continue ; 

					if (checkList.Find(pr=>pr.GUID == set.GUID) != null) continue ;

					checkList.Add(set) ;
					changeList.Add(set) ;
				}
				
				if (changeList.Count == 0) return new ResultInfo(Result.NoChanges) ;

				List<FavoriteAttrib> changed = THIS.cache.favoriteattribs.Change(changeList) ;
				
				// The event carries only what the cache reports as changed. When that is nothing,
				// NoChanges is returned and no upload starts.
				if (changed.Count == 0) {
					return new ResultInfo(Result.NoChanges) ;
				}

				sendEvent(FavoriteAttribOperation.Code.Edit, changed) ;

				tryStartUpload() ;

				return ResultInfo.Ok ;
			}
			
			
			private void endChange(List<FavoriteAttrib> out_sets)
			{
				if (out_sets == null || out_sets.Count == 0) return ;

				List<FavoriteAttrib> error = new List<FavoriteAttrib>(out_sets.Count) ;

				foreach (FavoriteAttrib set in out_sets) {
					// Unknown GUIDs are dropped before merging, because _endChanged reads map by
					// GUID and that indexer throws for a missing key.
					if ( ! map.ContainsKey(set.GUID)) continue ;
					error.Add(set) ; 
				}
				
				List<FavoriteAttrib> changed = _endChanged(error) ;
				if (changed != null) sendEvent(FavoriteAttribOperation.Code.Edit, changed) ;
			}

			private List<FavoriteAttrib> _endChanged(List<FavoriteAttrib> new_list)
			{
				// Merges each incoming set with the loaded one through the cache and collects the
				// non-null results. Returns null rather than an empty list when nothing merged,
				// and callers check for that before raising Edit.
				List<FavoriteAttrib> r = null ;

				foreach (FavoriteAttrib new_set in new_list) {
					FavoriteAttrib merged = THIS.cache.favoriteattribs.Merge(new_set, map[new_set.GUID]) ;
					if (merged != null) {
						if (r == null) r = new List<FavoriteAttrib>(new_list.Count) ;
						r.Add(merged) ;
					}
				}
				
				return r ;
			}



			public ResultInfo Delete(List<FavoriteAttrib> _sets)
			{
				if (THIS.projectReference == null || _sets == null || _sets.Count == 0)  return new ResultInfo(Result.WrongParameters) ;

				ResultInfo res = checkPermision(_sets) ;
				if (! res.IsOk) return res ;

				List<FavoriteAttrib> deleteList	= new List<FavoriteAttrib>(_sets.Count) ;
				// Repeats are filtered with a HashSet. Sets leave memory only after the cache
				// delete succeeds.
				HashSet<Guid> checkList			 = new HashSet<Guid>() ;

				foreach (FavoriteAttrib set in _sets) {
					if (set.GUID == Guid.Empty) continue ;
						
					if ( ! map.ContainsKey(set.GUID)) continue ; 

					if (checkList.Contains(set.GUID)) continue ;

					checkList.Add(set.GUID) ;
					deleteList.Add(set) ;
				}
				
				if (deleteList.Count == 0) return new ResultInfo(Result.NoChanges) ;

				res = THIS.cache.favoriteattribs.Delete(deleteList) ;
				if ( ! res.IsOk) return res ;

				foreach (FavoriteAttrib set in deleteList) {
					// The instance held in map is the one removed from list. list holds the loaded
					// objects, and the caller's object with the same GUID may be a different
					// instance.
					FavoriteAttrib mapS = map[set.GUID] ;
					map.Remove(set.GUID) ;
					list.Remove(mapS) ;
				}

				sendEvent(FavoriteAttribOperation.Code.Delete, deleteList) ;

				tryStartUpload() ;

				return ResultInfo.Ok ;
			}

			private void endDelete(List<FavoriteAttrib> out_sets)
			{
				// Removes only sets that are loaded, using the loaded instances, and raises one
				// Delete event for them. No event fires when none match.
				if (out_sets == null || out_sets.Count == 0) return ;

				List<FavoriteAttrib> deleteList = null ;

				foreach (FavoriteAttrib set in out_sets) {
					if (map.ContainsKey(set.GUID)) {
						if (deleteList == null) deleteList = new List<FavoriteAttrib>(out_sets.Count) ;
						deleteList.Add(map[set.GUID]) ;
					}
				}

				if (deleteList == null) return ;

				foreach (FavoriteAttrib set in deleteList) {
					map.Remove(set.GUID) ;
					list.Remove(set) ;

					THIS.cache.favoriteattribs.EndDelete(set) ;
				}

				sendEvent(FavoriteAttribOperation.Code.Delete, deleteList) ;
			}



			//------------------------------------
			// order 
			//------------------------------------

			public bool Reorder()
			{
				// Returns false when no project is open or when the cache rejects the current
				// orderMap. Otherwise it raises the reorder event and starts an upload.
				if (THIS.projectReference == null) return false ;
				if ( ! THIS.cache.favoriteattribs.Reorder(orderMap)) return false ; 
				sendEventReorder() ;
				tryStartUpload() ;
				return true ;
			}

			private void endReorder(List<FavoriteAttribOrder.Item> out_orders)
			{
				if (out_orders == null || out_orders.Count == 0) return ;
				Dictionary<Guid, int> new_orders = new Dictionary<Guid,int>(out_orders.Count) ;
				// For a duplicate GUID the first order wins; for example, X:1 followed by X:5
				// keeps X:1.
				foreach (FavoriteAttribOrder.Item item in out_orders) if (! new_orders.ContainsKey(item.GUID)) new_orders.Add(item.GUID, item.Order) ;

				// orderMap is replaced only if the cache accepts the new order. It is cleared and
				// refilled rather than reassigned, so maps obtained from GetOrderMap stay current.
				if ( ! THIS.cache.favoriteattribs.EndReorder(new_orders)) return ; 
				orderMap.Clear() ;
				foreach (KeyValuePair<Guid, int> pair in new_orders) orderMap.Add(pair.Key, pair.Value) ;  
				sendEventReorder() ;
			}




			//-------------------------------------
			// import / export
			//-------------------------------------

			public ResultInfo Import(string filePath, out List<FavoriteAttrib> sets, out Dictionary<Guid, int> orderMap)
			{
				// The out parameter orderMap hides the field of the same name, so Import leaves
				// the loaded order and list untouched. Both outputs start null, and sets may
				// already be assigned when a later step fails.
				sets = null ;
				orderMap = null ;
			
				try {
					using (FileStream stream = File.OpenRead(filePath)) {
						FavoriteAttribFile file = MarkerAPI.Cache.FavoriteAttribs.Load(stream) ;
						sets = file.Favorites ;
						// orderMap stays null when the file has no order items.
						if (file.Order != null && file.Order.Items != null && file.Order.Items.Count > 0) {
							orderMap = new Dictionary<Guid, int>(file.Order.Items.Count) ;
							foreach (var item in file.Order.Items) {
								// Empty and repeated GUIDs are skipped, and the first order for a
								// GUID wins.
								if (item.GUID != Guid.Empty && ! orderMap.ContainsKey(item.GUID)) orderMap.Add(item.GUID, item.Order) ;
							} 
						}
					} 
				}  catch (IOException ex) {
					// IO failures map to IOError and anything else to UnexpectedError, with the
					// message and the exception attached.
					return new ResultInfo(Result.IOError, ex.Message, ex) ;
				} catch (Exception ex) {
					return new ResultInfo(Result.UnexpectedError, ex.Message, ex) ;
				}
				return ResultInfo.Ok ;
			}

			public ResultInfo Export(string filePath, List<FavoriteAttrib> _sets, Dictionary<Guid, int> orderMap)
			{
				try {
					// File.Create overwrites an existing file. _sets is written as given, without
					// checking it against the loaded list.
					using (FileStream stream = File.Create(filePath)) {
						FavoriteAttribOrder order = null ;

						// The order is written only when orderMap has entries; otherwise Order
						// stays null.
						if (orderMap != null && orderMap.Count > 0) {
							order = new FavoriteAttribOrder() {
								Items = new List<FavoriteAttribOrder.Item>(orderMap.Count)
							} ;
							foreach (var pair in orderMap) {
								order.Items.Add(new FavoriteAttribOrder.Item() {
										GUID = pair.Key, Order = pair.Value	
								}) ;
							}
						}

						FavoriteAttribFile fav = new FavoriteAttribFile() {
							Favorites = _sets,
							Order = order
						} ;
						MarkerAPI.Cache.FavoriteAttribs.Save(stream, fav) ;
					}
				} catch (IOException ex) {
					return new ResultInfo(Result.IOError, ex.Message, ex) ;
				} catch (Exception ex) {
					return new ResultInfo(Result.UnexpectedError, ex.Message, ex) ;
				}
				return ResultInfo.Ok ;
			}
		}
	}
	
}

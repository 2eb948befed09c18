/*
 * Holds the loaded link presets of a project with their order, and keeps them aligned with the
 * server in the same way as the favorite attributes API. OpenProject loads presets from
 * THIS.cache.linkpresets into list, map and orderMap, and CloseProject resets them together with
 * all sync and upload state. SyncList fetches the server's full list and reconciles it with the
 * loaded presets, while uploadStep sends logged local operations one at a time. Events fire only
 * when THIS.enable_events is set, and handler exceptions are logged rather than propagated.
 */
using System;
using System.Collections.Generic;
using amazon;
using amazon.lib;

namespace vim {
	public partial class MarkerAPI {
		public partial class LinkPresetsAPI  {
			MarkerAPI			THIS ;
			
			public LinkPreset GetLoaded(Guid GUID)
			{	
				// Returns null when no project is open. For an unknown GUID, TryGetValue leaves
				// set null.
				if (THIS.projectReference == null) return null ;
				
				LinkPreset set ;

				map.TryGetValue(GUID, out set) ;
				
				return set ;
			}			
			
			public void GetAllLoaded(out List<LinkPreset> result)
			{
				// Returns a copy so callers cannot change the loaded list. The result is empty
				// when no project is open.
				if (THIS.projectReference == null) result = new List<LinkPreset>() ;
				else result = new List<LinkPreset>(list) ;
			}
			
			public Dictionary<Guid, int> GetOrderMap()
			{
				// Returns the live dictionary rather than a copy.
				return orderMap ;
			}
			
			public void AssignNewGuid(LinkPreset mss)
			{
				// Refused for the object stored under its GUID. map is keyed by GUID, so changing
				// a stored instance's GUID would strand its entry.
				if (GetLoaded(mss.GUID) == mss) throw new ArgumentException("Unsupported operation") ;

				mss.AssignNewGuid() ;
			}
			
			private bool isCloudProject()
			{
				// Dereferences projectReference unchecked; every caller here checks first that a
				// project is open.
				return THIS.projectReference.IsCloudProject() ;
			}

			protected internal void OpenProject()
			{
				// Clearing first prevents duplicate-key exceptions from map.Add and orderMap.Add
				// when a project is reopened.
				CloseProject() ;

				MarkerAPI.Cache.LinkPresets repo = THIS.cache.linkpresets ;

				List<LinkPreset> all = repo.GetAll() ;

				foreach (LinkPreset mss in all ) {
					list.Add(mss) ;
					map.Add(mss.GUID, mss) ;
				}

				LinkPresetOrder order = repo.GetOrder() ;

				foreach (LinkPresetOrder.Item item in order.Items) orderMap.Add(item.GUID, item.Order) ;
			}

			protected internal void CloseProject()
			{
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
			/// The operation in flight. While it is non-null, further uploads are blocked until its
			/// callback clears it.
			/// </summary>
			LinkPresetOperation upload_op ;

			private void uploadStep()
			{
				if (! THIS.web.MarkerOperationEnabled()) return ;

				if (upload_op != null || syncList_execute) return ;

				upload_op = THIS.cache.linkpresets.getLogFirst() ;
				
				if (upload_op == null) return ;

				LinkPresetOperation op = upload_op ;
				THIS.cache.linkpresets.execute_request_id = op.db_request_id ;
				
				op.projectReference	= THIS.projectReference ;
				op.projectUUID		= THIS.project.Params.uuid ;

				THIS.web.LinkPresetsOperationExec(op, (ResultInfo res, LinkPresetOperation op)=> {
					if (! object.Equals(THIS.projectReference, op.projectReference)) return ;
					
					THIS.cache.linkpresets.execute_request_id	= 0 ;
					upload_op = null ;

					// OK, WrongParameters and AccessDenied finish the operation and continue with
					// the next one. Other results leave it in the log for a later attempt.
					if (res.res != Result.OK && res.res != Result.WrongParameters && res.res != Result.AccessDenied) {
						// (I) сбой синхронизации с сервером, операции не удалять
					} else {

						endOperation(res, op) ;
						uploadStep() ;
					}
				}) ;
			}

			private void tryStartUpload()
			{
				if (isCloudProject()) uploadStep() ;
			}

			protected internal void OnConnectionEstablished()
			{
				// Re-syncs only if SyncList was called since the project opened and no sync is
				// running.
				if (syncList_execute || ! syncList_executed) return ;
				SyncList(null, false) ;
			}


			//-------------------------------------
			// events
			//-------------------------------------
			
			public event Action OnSynced ;
			public event Action<List<LinkPreset>> OnAdded ;
			public event Action<List<LinkPreset>> OnDeleted ;
			public event Action<List<LinkPreset>> OnChanged ;
			public event Action OnReordered ;
			
			private void sendSynced()
			{
				if (! THIS.enable_events || OnSynced == null) return ;
				try { OnSynced() ; } catch (Exception ex) { Log.Write("{0}", ex.ToString()) ; }
			}
			
			private void sendEvent(LinkPresetOperation.Code code, List<LinkPreset> list)
			{
				// Edit maps to OnChanged and Delete to OnDeleted. Every other code, Add included,
				// goes to OnAdded.
				Action<List<LinkPreset>> handler = OnAdded ;
				if (code == LinkPresetOperation.Code.Edit) handler = OnChanged ; else
				if (code == LinkPresetOperation.Code.Delete) handler = OnDeleted ;

				if (! THIS.enable_events || handler == null) return ;

				try { handler(list) ; } catch (Exception ex) { Log.Write("{0}", ex.ToString()) ; }
			}
			
			private void sendEventReorder()
			{
				if (! THIS.enable_events || OnReordered == null) return ;
				try { OnReordered() ; } catch (Exception ex) { Log.Write("{0}", ex.ToString()) ; }
			}



			//------------------------------------
			// synchronize list 
			//------------------------------------

			private bool syncList_execute	= false ;
			/// <summary>
			/// Set by each SyncList call that passes the project and conflict checks, including
			/// offline ones, and cleared by CloseProject. OnConnectionEstablished uses it to decide
			/// on a retry.
			/// </summary>
			private bool syncList_executed	= false ; 

			/// <summary>
			/// Operations replayed after a successful sync. The list is reset after every sync
			/// result.
			/// </summary>
			List<LinkPresetOperation> cacheOpInExecSyncList ;

			public void SyncList(Action<ResultInfo> answer, bool detach=false)
			{
				if (THIS.projectReference == null) {
					doSyncListEvent(new ResultInfo(Result.WrongParameters), answer) ;

				} else
				if (syncList_execute) {
					doSyncListEvent(new ResultInfo(Result.Conflict), answer) ;
				} else {
					syncList_executed	= true ;

					// Parsed as (detach || do-not-disturb) ? web check : marker check.
					bool isOpEnable = detach || ralveto.Utils.GlobalConfig.IsDoNotDisturbMode ? THIS.web.MarkerWebOperationEnabled() : THIS.web.MarkerOperationEnabled() ;

					if ( ! isOpEnable) {
						doSyncListEvent(new ResultInfo(Result.Offline), answer) ;
					} else 
					if ( ! isCloudProject()) {
						doSyncListEvent(ResultInfo.Ok, answer) ;
					} else {
						LinkPresetOperation op = new LinkPresetOperation() ;
						op.projectReference	= THIS.projectReference ;
						op.projectUUID= THIS.project.Params.uuid ;
						op.code			= LinkPresetOperation.Code.GetAll ;
							
						syncList_execute	= true ;

						Dictionary<Guid, LinkPreset> existMap = null ;

						THIS.web.LinkPresetsOperationExec(op, (ResultInfo res, LinkPresetOperation op)=> {
							if (! object.Equals(THIS.projectReference, op.projectReference)) return ; //projectReference проекта закрылся 

							syncList_execute = false ;

							if (res.IsOk) {

								MarkerAPI.Cache.LinkPresets repo = THIS.cache.linkpresets ;

								// Loaded presets not reported as a pending Add are compared with
								// the server list. Any the server lacks are deleted locally, while
								// presets whose Add is still logged survive.
								if (existMap == null) {
									existMap = new Dictionary<Guid, LinkPreset>(list.Count) ;
									foreach (LinkPreset mss in list) {
										if (! repo.existLog(mss.guid, LinkPresetOperation.Code.Add, true)) existMap.Add(mss.GUID, mss) ;
									}
								}

								if (op.out_presets != null) {
									foreach (LinkPreset mss in op.out_presets) {
										if (existMap.ContainsKey(mss.GUID)) existMap.Remove(mss.GUID) ;
									}
									endAdd(op.out_presets) ;
								}

								if (existMap.Count > 0) {
									List<LinkPreset> conflictDeletes = new List<LinkPreset>() ;
									foreach (KeyValuePair<Guid, LinkPreset> item in existMap) {
										conflictDeletes.Add(item.Value) ;	
									}
									endDelete(conflictDeletes) ;
								}

								// A logged local reorder keeps its order over the server's.
								if ( ! repo.existLogReorder()) endReorder(op.out_orders) ;

								if (cacheOpInExecSyncList != null) {
									foreach (LinkPresetOperation v in cacheOpInExecSyncList) 
									{
										endOperation(ResultInfo.Ok, v) ;
									}
								}
							}
							cacheOpInExecSyncList = null ;
							
							sendSynced() ;

							doSyncListEvent(res, answer) ; 

							uploadStep() ;
						}) ;
					}
				}
			}

			private void doSyncListEvent(ResultInfo res, Action<ResultInfo> answer)
			{
				if (answer != null)
					try { answer(res) ; } catch (Exception ex) { Log.Write("{0}", ex.ToString()) ; }
			}


			//------------------------------------
			// CRUD
			//------------------------------------

			private ResultInfo checkPermision(LinkPreset set)
			{
				// In a cloud project, lacking ManageProjectRights refuses every preset regardless
				// of its content. Local projects allow all presets.
				if ( isCloudProject() 
					 && THIS.cache.IsEnable(null, Marker.OP.ManageProjectRights) == false) return new ResultInfo(Result.AccessDenied) ;

				return ResultInfo.Ok ;
			}

			private ResultInfo checkPermision(List<LinkPreset> sets)
			{
				// Stops at the first refusal. An empty list passes.
				foreach (LinkPreset f in sets) {
					ResultInfo res = checkPermision(f) ;
					if ( ! res.IsOk) return res ;
				}
				return ResultInfo.Ok ;
			}
		}
	}
	
}

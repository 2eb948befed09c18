using System;
using System.Collections.Generic;
using amazon.lib;
using ralveto;

namespace vim {
	public partial class MarkerAPI {

		public partial class FilterPresetsAPI {

			// MARK: External actions (set&get):
			
			public event Action OnSynced;
			/// <summary>
			/// Events are raised only while enable_events is set; exceptions thrown by handlers are
			/// logged and never passed back to the caller.
			/// </summary>
			public event Action<List<MarkerFilterPreset>> OnAdded;
			public event Action<List<MarkerFilterPreset>> OnDeleted;
			public event Action<List<MarkerFilterPresetChanges>> OnChanged;
			public event Action OnReordered;

			MarkerAPI THIS;

			private void sendSynced() {
				if(!THIS.enable_events || OnSynced==null) return;
				try {
					OnSynced();
				} catch(Exception ex) {
					Log.Write( "{0}", ex.ToString() );
				}
			}

			/// <summary>
			/// Any code other than Delete goes to OnAdded.
			/// </summary>
			private void sendEvent(MarkerFilterPresetOperation.Code code, List<MarkerFilterPreset> list) {
				Action<List<MarkerFilterPreset>> fun = OnAdded;
				if(code==MarkerFilterPresetOperation.Code.Delete ) fun = OnDeleted;

				if(!THIS.enable_events || fun==null) return;
				try {
					fun(list);
				} catch(Exception ex) {
					Log.Write( "{0}", ex.ToString() );
				}
			}

			private void sendEventChanged(List<MarkerFilterPresetChanges> list) {
				if(!THIS.enable_events || OnChanged==null) return;
				try {
					OnChanged(list);
				} catch(Exception ex) {
					Log.Write( "{0}", ex.ToString() );
				}
			}

			private void sendEventReorder() {
				if(!THIS.enable_events || OnReordered==null) return;
				try {
					OnReordered();
				} catch(Exception ex) {
					Log.Write( "{0}", ex.ToString() );
				}
			}

			// MARK: Project data:

			public MarkerFilterPreset GetLoaded(Guid GUID) {
				if(THIS.projectReference==null) return null;
				MarkerFilterPreset ret;
				map.TryGetValue(GUID, out ret);
				return ret;
			}

			public void GetAllLoaded(out List<MarkerFilterPreset> result) {
				if(THIS.projectReference==null) {
					result = new List<MarkerFilterPreset>();
					return;
				}
				result = new List<MarkerFilterPreset>(list);
			}

			/// <summary>
			/// This returns the live map rather than a copy.
			/// </summary>
			public Dictionary<Guid, int> GetOrderMap() {
				return orderMap;
			}

			/// <summary>
			/// Rebuilds the in-memory state from the cache, clearing it first so that opening twice
			/// does not cause duplicate-key failures.
			/// </summary>
			protected internal void OpenProject() {
				CloseProject();

				Cache.FilterPresets cache = THIS.cache.filterPresets;

				List<MarkerFilterPreset> cacheList = cache.GetAll();
				foreach(var m in cacheList) {
					MarkerFilterPreset m2 = new MarkerFilterPreset(m);
					list.Add(m2);
					map.Add(m2.GUID, m2);
				}

				List<MarkerFilterPresetsOrder.Item> cacheOrderList = cache.GetOrder().Items;
                foreach (var m in cacheOrderList) orderMap.Add(m.GUID, m.Order);

            }

			protected internal void CloseProject() {
				list.Clear();
				map.Clear();
				orderMap.Clear();

				syncList_execute = false;
				syncList_executed = false;
				cacheOpInExecSyncList = null;

				upload_op = null;
			}

			// MARK: Sync All:

			// true всегда если типа открытие проекта.
			// false всегда если пользователь не открывал проект аккаунта
			private bool syncList_execute = false;
			private bool syncList_executed = false;

			// Когда пользователь добавляет в лог пресет, то передача списка для инкремента синхронизации
			// осложняется, так как пресет завис на локальном диске: 
			// а) слетел интернет - надо попробывать синхронизородать ещё раз.
			// б) произошла ошибка, после сохранения операции в логе обнаружилось, что кеш ID'нам на пресет сбился,
			//    в результате коммант восстановить не возможно, так как мы его не можем загрузить по ID'шнику.
			// в) успешно синхронизаровался.
			List<MarkerFilterPresetOperation> cacheOpInExecSyncList = null;
			
			/// <summary>
			/// Does nothing when no project is open. If a sync is already running, the caller gets
			/// Conflict. Offline and non-cloud projects report their result without sending a
			/// request.
			/// </summary>
			public void SyncList(Action<ResultInfo> answer, bool detach = false) {
				
				// Проект может быть закрыт в любой момент
				if(THIS.projectReference==null) {
					return;
				}

				if(syncList_execute) {
					doSyncListEvent(new ResultInfo(Result.Conflict), answer);
					return;
				}

				// Set before the connectivity checks, so a later reconnect will retry a sync that
				// failed while offline.
				syncList_executed = true;
				// Detached calls and do-not-disturb mode use a different web-enabled check from
				// the normal one.
				bool webApiEnable = (detach || Utils.GlobalConfig.IsDoNotDisturbMode) ? THIS.web.MarkerWebOperationEnabled() : THIS.web.MarkerOperationEnabled();
				if(!webApiEnable) {
					doSyncListEvent(new ResultInfo(Result.Offline), answer);
					return;
				}
				if(!THIS.projectReference.IsCloudProject()) {
					doSyncListEvent(ResultInfo.Ok, answer);
					return;
				}

				MarkerFilterPresetOperation request_op = new MarkerFilterPresetOperation() { 
					projectReference = THIS.projectReference,
					code = MarkerFilterPresetOperation.Code.GetAll
				};

				syncList_execute = true;
				THIS.web.FilterPresetsOperationExec(request_op,
					(ResultInfo res, MarkerFilterPresetOperation op) => {
						// Событие не дождалось конца выполнения запроса, проект был закрыт! Здесь будет результат другого проекта. Отмена события.
						if(!Object.Equals(THIS.projectReference, op.projectReference)) return;

						syncList_execute = false;
						if(res.IsOk) {
							Cache.FilterPresets cache = THIS.cache.filterPresets;
							Dictionary<Guid, MarkerFilterPreset> deleted_map = new Dictionary<Guid, MarkerFilterPreset>(list.Count);

							// 1) в локальном кеше есть такие маркеры, которых нету на сервере, удаленные
							foreach(MarkerFilterPreset m in list) {
								// A preset still pending a local Add in the log is not treated as
								// deleted, even if the server lacks it.
								if(!cache.existLog(m.GUID, MarkerFilterPresetOperation.Code.Add, true)) deleted_map.Add(m.GUID, m);
							}
							foreach(MarkerFilterPreset m in op.out_presets) {
								if(deleted_map.ContainsKey( m.GUID )) deleted_map.Remove( m.GUID );
							}

							// В лог был сохранен REORDER значит приоритет у локального кеша
							if(cache.existLogReorder()==false) endReorder( op.out_orders );

							// уже упаковали список для дерективы GetAll
							endAdd( op.out_presets );

							List<MarkerFilterPreset> deleted_list = new List<MarkerFilterPreset>();
							foreach(var kv in deleted_map) {
								deleted_list.Add(kv.Value);
							}
							endDelete( deleted_list );

							if(cacheOpInExecSyncList != null) {
								foreach(MarkerFilterPresetOperation op2 in cacheOpInExecSyncList) {
									endOperation(ResultInfo.Ok, op2);
								}
							}
						}
						cacheOpInExecSyncList = null;
						sendSynced();
						doSyncListEvent(res, answer);

						// Uploading was held back while the sync ran, so it restarts here.
						uploadStep();
					});
			}

			// Если нет интернета, то singalr автоматически обрабатывает реконнекты
			protected internal void OnConnectionEstablished() {
				// Re-syncs only after at least one sync attempt has been made and none is running
				// now.
				if(syncList_execute || !syncList_executed) return;

				SyncList(null, false);
			}

			private void doSyncListEvent(ResultInfo res, Action<ResultInfo>answer) {
				if( answer != null ) {
					try {
						answer(res);
					} catch(Exception ex) {
						Log.Write( "{0}", ex.ToString() );
					}
				}
			}

			// MARK: Operations

			// Процесс загрузки
			private MarkerFilterPresetOperation upload_op = null;

			public bool IsSyncingList() {
				return syncList_execute;
			}

			public bool IsUploading() {
				return upload_op!=null;
			}

			private void uploadStep() {
				if(!THIS.web.MarkerOperationEnabled() ) return;
				
				// Only one log operation is in flight at a time, and none while a list sync runs.
				if(upload_op!=null || syncList_execute) return; //переход к следующегу происходит тут, после выполнения итерации всегда проверяется мог еще что нибудь остаться в логе

				upload_op = THIS.cache.filterPresets.getLogFirst();
				if(upload_op==null) return; // Следующего запроса нету

				MarkerFilterPresetOperation request_op = upload_op;
				THIS.cache.filterPresets.execute_request_id = request_op.db_request_id;
				request_op.projectReference = THIS.projectReference;
				THIS.web.FilterPresetsOperationExec(request_op,
					(ResultInfo res, MarkerFilterPresetOperation op) => {
						if(!Object.Equals(THIS.projectReference, op.projectReference)) return;

						THIS.cache.filterPresets.execute_request_id = 0;
						upload_op = null;

						// Other errors leave upload_op cleared and the operation kept in the log;
						// nothing retries it until uploadStep is called again.
						if(res.res!=Result.Ok && res.res!=Result.WrongParameters && res.res!=Result.AccessDenied) {
							// Операция остаётся в логе до следующей попытки
							return;
						}

						endOperation( res, op );
						uploadStep(); // ВАЖНО: Делаем следующий шаг в стек вызова где был выполнен last req ID, тем самым не будет возможность отправить конфликтующие запросы (дубликаты).
						
					});
			}

			// Инициал. метод. 1) случай открытия проекта, 2) Конект с сервером при связности (пересвязка)
			private void tryStartUpload() {
				// Assumes a project is open, because projectReference is dereferenced without a
				// null check.
				if(THIS.projectReference.IsCloudProject()) uploadStep();
			}

		}

	}
}

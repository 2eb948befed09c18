/*
 * Keeps appearance sets in a SQLite cache. Each set is a row in AppearSet, found by guid, and its
 * payload is an AppearSetBody row given the same id; the display order is one AppearSetOrder row
 * with id 1. Changes bound for the cloud are queued as AppearSetLog rows, with AppearSetBodyLog
 * rows keyed by the log row's id, and rows sharing a request_id form one operation. getLogFirst
 * hands out the lowest pending request, skipping execute_request_id, and the existLog queries and
 * clearLog helpers skip that request the same way. Reads run inside try_transaction_rollback and
 * writes inside try_transaction_commit on the owning Cache.
 */
using System;
using SQLite;
using System.Linq;
using amazon.lib;
using static vim.SMarker;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace vim
{
    public partial class MarkerAPI
    {
		public partial class Cache
		{
			/// <summary>
			/// Metadata of one appearance set. The payload sits in dbAppearSetBody under the same
			/// id, and dbAppearSetLog inherits these columns to snapshot a set.
			/// </summary>
			[Table("AppearSet")]
			public class dbAppearSet 
			{
				[PrimaryKey, AutoIncrement]
				public long id { get; set; }

				/// <summary>
				/// Lookups use the string form of a Guid, as Get builds it with GUID.ToString().
				/// </summary>
				[Indexed]
				public string guid { get; set; }

				public DateTime created { get; set; }
				public DateTime updated { get; set; }
				/// <summary>
				/// ConvertCloudToLocal and ConvertLocalToCloud both reset this to 0 on every set;
				/// ConvertLocalToCloud then sets 1 on the home set only.
				/// </summary>
				public int share { get; set; }
				public string name { get; set; }
				public byte[] refs { get; set; }

				/// <summary>
				/// Copies every column except id, so a new log row copied from a set still gets its
				/// own auto-increment id on Insert.
				/// </summary>
				public void Set(dbAppearSet other)
				{
					this.guid = other.guid;
					this.created = other.created;
					this.updated = other.updated;
					this.share = other.share;
					this.name = other.name;
					this.refs = other.refs;
				}
			}

			/// <summary>
			/// Payload row of a set whose id is not generated: callers assign the owning
			/// dbAppearSet id before inserting.
			/// </summary>
			[Table("AppearSetBody"), NoRowId]
			public class dbAppearSetBody
			{
				[PrimaryKey]
				public long id { get; set; }
				public int storage_format { get; set; }
				/// <summary>
				/// A hash of 0 means no payload: get() returns null and set(null) writes 0. The
				/// ulong hash is stored in a long column, and get and set cast it each way.
				/// </summary>
				public long storage_hash { get; set; }                
				public byte[] storage { get; set; }
				public string file_name { get; set; } // cloud только
				/// <summary>
				/// Add always sets this true, EndAdd only when the body has no file_name, and
				/// DownloadStorage sets it after storing the fetched payload.
				/// </summary>
				public bool storage_downloaded { get; set; }

				public dbAppearSetBody() { }

				/// <summary>
				/// Copies the payload columns but not id or storage_downloaded, so callers must
				/// assign id afterwards; dbAppearSetBodyLog snapshots a body through this
				/// constructor.
				/// </summary>
				public dbAppearSetBody(dbAppearSetBody other)
				{
					this.storage_format = other.storage_format;
					this.storage_hash = other.storage_hash;
					this.storage = other.storage;
					this.file_name = other.file_name;
				}

				public VisualOperations get()
				{
					// A zero hash yields null even if storage still holds bytes.
					if(storage_hash == 0)
						return null;

					VisualOperations vo = new VisualOperations();
					vo.storage_format = storage_format;
					vo.storage_hash = (ulong)storage_hash;							
					vo.storage = storage;
					vo.file_name = this.file_name;
					return vo;
				}

				public void set(VisualOperations vo)
				{
					// A null vo clears all four payload columns, which get() then reads back as
					// null because the hash is 0.
					if(vo != null)
					{
						this.storage_format = vo.storage_format;
						this.storage_hash = (long)vo.storage_hash;							
						this.storage = vo.storage;
						this.file_name = vo.file_name;
					}
					else
					{
						this.storage_format = 0;
						this.storage_hash = 0;							
						this.storage = null;
						this.file_name = null;
					}
				}
			}

			/// <summary>
			/// Holds the serialized AppearSetOrder; the code reads and writes only the row with id
			/// 1.
			/// </summary>
			[Table("AppearSetOrder")]
			public class dbAppearSetOrder
			{
				[PrimaryKey]
				public long id { get; set; }
				public byte[] order { get; set; }
			}

			/// <summary>
			/// Queue entry for cloud sync. op holds an AppearSetOperation.Code, rows with equal
			/// request_id form one operation, and order and home are filled only by Reorder and
			/// Home entries.
			/// </summary>
			[Table("AppearSetLog")]
			public class dbAppearSetLog : dbAppearSet
			{
				[Indexed] public long request_id { get; set; }
				public int op { get; set; }
				public byte[] order { get; set; }
				public string home { get; set; }
			}

			/// <summary>
			/// Body snapshot of a log entry, stored under the log row's id so getLogFirst can find
			/// it with Find.
			/// </summary>
			[Table("AppearSetBodyLog"), NoRowId]
			public class dbAppearSetBodyLog : dbAppearSetBody
			{
				public dbAppearSetBodyLog() { }
				public dbAppearSetBodyLog(dbAppearSetBody other) : base(other) { }
				/// <summary>
				/// Set true when the body has no file_name, so only cloud-named payloads are left
				/// pending.
				/// </summary>
				public bool storage_uploaded { get; set; }
			}

			public partial class AppearSets
			{
				/// <summary>
				/// Add considers payloads longer than this many bytes for cloud storage.
				/// </summary>
				public const int MAX_LENGHT_LOCAL_STORAGE = 1024;
				public const string CLOUD_STORAGE_PATH = "appearsets/";
				/// <summary>
				/// Add starts a new request_id after this many Edit rows, so one request carries at
				/// most PAGE_SIZE sets.
				/// </summary>
				public const int PAGE_SIZE = 200; // max лучше не делать, SMarkerApp.ACTIVE_APPEARANCE_SET_CLOUD_ARRAY_MAX

				private MarkerAPI.Cache THIS;

				/// <summary>
				/// getLogFirst, existLog, existLogReorder and all four clearLog helpers ignore rows
				/// of this request; CloseProject resets it to 0.
				/// </summary>
				public long execute_request_id = 0;  // используется для удаления действий уровнем выше


				/// <summary>
				/// Header values that Save stamps and Load checks.
				/// </summary>
				public const string FileIdend = "AppearSet";
				public const int FileVersionMajor = 1;
				public const int FileVersionMinor = 0;

				////////////////////////////////////////////////////////////////////////////////////////////////////////
				public AppearSet Get(Guid GUID)
				{
					// Stays null when the cache is closed or no row has this guid.
					AppearSet Set = null;
					if(IsOpen)
					{
						THIS.try_transaction_rollback((dbc) =>
						{
							string guid = GUID.ToString();

							dbAppearSet dbSet = dbc.Table<dbAppearSet>().Where(row => row.guid == guid).FirstOrDefault();
							if(dbSet != null)
							{
								Set = AppearSet.FromDbAppearSet(dbSet);
							}

							return ResultInfo.Ok;
						});
					}
					return Set;
				}

				public List<AppearSet> GetAll()
				{
					// An empty list, not null, comes back when the cache is closed.
					List<AppearSet> lst = new List<AppearSet>();
					if(IsOpen)
					{
						THIS.try_transaction_rollback((dbc) =>
						{
							foreach(dbAppearSet row in dbc.Table<dbAppearSet>())
							{
								lst.Add( AppearSet.FromDbAppearSet(row) );
							}

							return ResultInfo.Ok;
						});
					}
					return lst;
				}

				public AppearSetOrder GetOrder()
				{
					AppearSetOrder order = null;
					if(IsOpen)
					{
						THIS.try_transaction_rollback((dbc) =>
						{
							// The order lives only in the row with id 1.
							dbAppearSetOrder order_record = dbc.Find<dbAppearSetOrder>(1);
							if(order_record != null)
							{
								order = AppearSetOrder.Deserialize(order_record.order);
							}
		
							return ResultInfo.Ok;
						});
					}

					// With no stored order, or a closed cache, callers still get an order with an
					// empty Items list.
					if(order == null) {
						order = new AppearSetOrder();
						order.Items = new List<AppearSetOrder.Item>();
					}
					return order;
				}

				public Guid GetHomeGuid() 
				{
					Guid result = Guid.Empty;
					if(IsOpen)
					{
						THIS.try_transaction_rollback((dbc) => 
						{
							// The home guid is read as a string from the ParamAsString row with
							// key 12; an empty value leaves Guid.Empty.
							ParamAsString home_guid_storage = dbc.Find<ParamAsString>(12);
							string home_guid = home_guid_storage.value;

							if(!string.IsNullOrEmpty(home_guid))
							{
								result = new Guid(home_guid);
							}

							return ResultInfo.Ok;
						});
					}
					return result;
				}

				////////////////////////////////////////////////////////////////////////////////////////////////////////

				public async Task<ResultInfo> DownloadStorage(MarkerAPI api, AppearSet mss, CancellationToken cancellationToken)
				{
					ResultInfo result = ResultInfo.Ok;

					dbAppearSet dbSet = null;
					dbAppearSetBody dbSetBody = null;
					// The set and body are read in one transaction, the download runs outside any
					// transaction, and the result is written in a second one.
					ResultInfo res = THIS.try_transaction_rollback((dbc) => 
					{
						dbSet = dbc.Table<dbAppearSet>().Where(row => row.guid == mss.guid).FirstOrDefault();
						if(dbSet != null)
							dbSetBody = dbc.Find<dbAppearSetBody>(dbSet.id);
						return ResultInfo.Ok;
					});
					if(!res.IsOk)
						return res;
					if(dbSet == null || dbSetBody == null)
						return new ResultInfo(Result.UnexpectedError, "AppearSet not found in db");
					
					if(dbSetBody.storage_downloaded) // уже загружено
						return result; // ResultInfo.Ok;

					byte[] storage = dbSetBody.storage;
					// Without a file_name the bytes already in the body are kept and only the flag
					// changes.
					if(!string.IsNullOrEmpty( dbSetBody.file_name))
					{
						MarkerAPI.Web.DownloadProjectStorageResult resDownload = await api.web.DownloadProjectStorageAsync(api.project, dbSetBody.file_name, cancellationToken);
						// A failed download returns early with storage_downloaded still false, so
						// a later call tries again.
						if(!resDownload.result.IsOk)
							return resDownload.result;

						storage = resDownload.storage;
					}

					result = THIS.try_transaction_commit((dbc) =>
					{
						dbSetBody = dbc.Find<dbAppearSetBody>(dbSet.id); // получим в прошлый раз с завершением выполнения лога, повторно
						// The flag is checked again after the download so that a body marked as
						// downloaded in the meantime is not overwritten.
						if(!dbSetBody.storage_downloaded)
						{
							dbSetBody.storage_downloaded = true;
							dbSetBody.storage = storage;
							dbc.Update(dbSetBody);
						}

						return ResultInfo.Ok;
					});	
	
					return result;
				}

				public ResultInfo GetVO(AppearSet apps, out VisualOperations vo)
				{
					// vo stays null when the set, its body or a non-zero hash is missing; the
					// returned result reflects only the transaction.
					VisualOperations vo_res = null;
					ResultInfo res = THIS.try_transaction_rollback((dbc) => 
					{
						dbAppearSet dbSet = dbc.Table<dbAppearSet>().Where(row => row.guid == apps.guid).FirstOrDefault();
						if(dbSet != null)
						{
							dbAppearSetBody dbSetBody = dbc.Find<dbAppearSetBody>(dbSet.id);
							if(dbSetBody != null)
							{
								vo_res = dbSetBody.get();
							}
						}

						return ResultInfo.Ok;
					});	
					vo = vo_res;
					return res;
				}

				// закоомитился Client в облако, сделаем его локальным
				public void ConvertCloudToLocal()
				{
					THIS.try_transaction_commit((dbc) => 
					{
						// Every set drops its share flag and both log tables are emptied, so
						// nothing queued earlier remains for sync.
						foreach(dbAppearSet row in dbc.Table<dbAppearSet>())
						{
							if(row.share != 0) {
								row.share = 0;
								dbc.Update(row);
							}
						}

						dbc.ExecuteScalar<long>(@"DELETE FROM AppearSetLog");
						dbc.ExecuteScalar<long>(@"DELETE FROM AppearSetBodyLog");

						return ResultInfo.Ok;
					});
				}

				// закоомитился Client в облако, сделаем его облочным
				public ResultInfo ConvertLocalToCloud()
				{
					// The log is cleared first so the replay holds only the rows written here.
					// They are replayed in id order: one Edit per set, then Visibility, then Home for
					// the home set, then Reorder.
					return THIS.try_transaction_commit((dbc) => 
					{
						dbc.ExecuteScalar<long>(@"DELETE FROM AppearSetLog");
						dbc.ExecuteScalar<long>(@"DELETE FROM AppearSetBodyLog");

						foreach(dbAppearSet row in dbc.Table<dbAppearSet>())
						{

							// share is reset before the Edit entry copies the row, so every Edit
							// carries 0; only the home set is raised to 1 further down.
							if(row.share != 0) {
								row.share = 0;
								dbc.Update(row);
							}

							// запись в лог об изменении нового элемента
							dbAppearSetLog log = new dbAppearSetLog();
							log.Set(row);
							log.op = (int)AppearSetOperation.Code.Edit;
							dbc.Insert(log);
							// Each set gets its own request, so every Edit is a separate
							// operation.
							log.request_id = log.id;
							dbc.Update(log);

							// The body log reuses the new log row's id, which is how getLogFirst
							// pairs the two.
							dbAppearSetBody body = dbc.Find<dbAppearSetBody>(row.id);
							dbAppearSetBodyLog body_log = new dbAppearSetBodyLog(body);

							body_log.id = log.id;
							// Bodies without a file_name count as already uploaded.
							body_log.storage_uploaded = string.IsNullOrEmpty( body.file_name );
							dbc.Insert(body_log);
						}

						// доп лог для выставления в cloud ранее создавшегося home
						string homeGuid = dbc.Find<ParamAsString>(12)?.value; 
						if(!string.IsNullOrEmpty(homeGuid))
						{
							dbAppearSet homeDbSet = dbc.Table<dbAppearSet>().Where(row => row.guid == homeGuid).FirstOrDefault();
							if(homeDbSet != null)
							{
								// выставим флаги изменения базы интерфейсу
								homeDbSet.share = 1;
								dbc.Update(homeDbSet);

								// пометить как общий
								dbAppearSetLog logUpdDummy = new dbAppearSetLog();
								// The Visibility entry copies the home set after share has become
								// 1.
								logUpdDummy.Set(homeDbSet);
								logUpdDummy.op = (int)AppearSetOperation.Code.Visibility;
								logUpdDummy.request_id = 0;
								dbc.Insert(logUpdDummy);
								logUpdDummy.request_id = logUpdDummy.id;
								dbc.Update(logUpdDummy);

								// установим флаги синхронизации
								dbAppearSetBody homeDbSetBody = dbc.Find<dbAppearSetBody>(homeDbSet.id);
								dbAppearSetBodyLog homeDbSetBodyLogDummy = new dbAppearSetBodyLog(homeDbSetBody);
								homeDbSetBodyLogDummy.id = logUpdDummy.id;
								// Marked uploaded regardless of file_name, unlike the body
								// snapshot of the Edit entry.
								homeDbSetBodyLogDummy.storage_uploaded = true;
								dbc.Insert(homeDbSetBodyLogDummy);

								// пометка выставки как Home
								dbAppearSetLog logHomeDummy = new dbAppearSetLog();
								// The Home entry copies no set columns and has no body row;
								// getLogFirst reads only its home field.
								logHomeDummy.op = (int)AppearSetOperation.Code.Home;
								logHomeDummy.home = homeGuid;
								logHomeDummy.request_id = 0;
								dbc.Insert(logHomeDummy);
								logHomeDummy.request_id = logHomeDummy.id;
								dbc.Update(logHomeDummy);
							}
						}

						// A stored order, if present, is queued as a Reorder entry with its
						// serialized bytes copied unchanged.
						dbAppearSetOrder order = dbc.Find<dbAppearSetOrder>(1);
						if(order != null ) 
						{
							dbAppearSetLog logOrderDummy = new dbAppearSetLog();
							logOrderDummy.order = order.order;
							logOrderDummy.op = (int)AppearSetOperation.Code.Reorder;
							logOrderDummy.request_id = 0;
							dbc.Insert(logOrderDummy);
							logOrderDummy.request_id = logOrderDummy.id;
							dbc.Update(logOrderDummy);
						}
		
						return ResultInfo.Ok;
					});
				}

				protected internal static void Save(Stream stream, AppearSetFile presetsFile)
				{
					// The header constants overwrite whatever the caller put in these fields
					// before serializing.
					presetsFile.Ident = FileIdend;
					presetsFile.VersionMajor = FileVersionMajor;
					presetsFile.VersionMinor = FileVersionMinor;

					AppearSetFile.Serialize(stream, presetsFile);
				}

				protected internal static AppearSetFile Load(Stream stream)
				{
					AppearSetFile presetsFile = AppearSetFile.Deserialize(stream);

					if (presetsFile.Ident != FileIdend)
						throw new Exception(string.Format("Unknown File Ident: {0}", presetsFile.Ident));

					// The major version must match and the minor may not be newer: 1.0 loads,
					// while 1.1 or 2.0 throws.
					if (presetsFile.VersionMajor != FileVersionMajor || presetsFile.VersionMinor > FileVersionMinor)
						throw new Exception(string.Format("Unknown File Version: {0}.{1}", presetsFile.VersionMajor, presetsFile.VersionMinor));

					return presetsFile;
				}

				internal bool IsOpen { get { return THIS.IsOpen; } }
				internal void initDB(SQLiteConnection dbc)
				{
					// sqlite-net CreateTable creates a missing table and adds missing columns to
					// an existing one.
					dbc.CreateTable<dbAppearSet>();
					dbc.CreateTable<dbAppearSetBody>();
					dbc.CreateTable<dbAppearSetOrder>();

					dbc.CreateTable<dbAppearSetLog>();
					dbc.CreateTable<dbAppearSetBodyLog>();
				}

				protected internal void OpenProject()
				{
					 // Opening only resets per-project state, the same as closing.
					 CloseProject();
				}

				protected internal void CloseProject()
				{
					execute_request_id = 0;
				}
		
				public AppearSetOperation getLogFirst()
				{
					AppearSetOperation res = null;
					if(IsOpen)
					{
						THIS.try_transaction_rollback((dbc) => 
						{
							// EXISTS yields 1 or 0, so this tests for any pending row outside the
							// executing request.
							long log_count = dbc.ExecuteScalar<long>( 
								$"SELECT EXISTS(SELECT 1 FROM AppearSetLog WHERE request_id != {this.execute_request_id} LIMIT 1)");

							if(log_count == 1)
							{
								// The lowest request_id is taken; request ids are copied from log
								// row ids, so this is the earliest queued request.
								int request_id = dbc.ExecuteScalar<int>( $"SELECT MIN(request_id) FROM AppearSetLog WHERE request_id != {this.execute_request_id}");
								res = new AppearSetOperation();
								res.db_request_id = request_id;

								foreach(dbAppearSetLog log in dbc.Table<dbAppearSetLog>().Where( row => (row.request_id == request_id)))
								{
									// res.code ends up as the last row's op, while each row still
									// fills its own field of res.
									res.code = (AppearSetOperation.Code)log.op;

									if(res.code == AppearSetOperation.Code.Reorder)
									{
										if(log.order != null) {
											AppearSetOrder order = AppearSetOrder.Deserialize(log.order);
											res.in_orders = order.Items;
										}
										else
											res.in_orders = new List<AppearSetOrder.Item>(); // reset   
									}
									else if(res.code == AppearSetOperation.Code.Home)
									{
										res.in_home_guid = log.home;
									}
									else
									{
										// Edit, Visibility and any other code become AppearSets,
										// e.g. a request of three Edit rows written by Add yields
										// three entries with their body snapshots attached.
										if(res.in_sets == null)
											res.in_sets = new List<AppearSet>();

										AppearSet set = AppearSet.FromDbAppearSet(log);
										dbAppearSetBodyLog bodyLog = dbc.Find<dbAppearSetBodyLog>(log.id);
										if(bodyLog != null) 
										{
											set.visual_operations = bodyLog.get();
											set.dbBodyLog = bodyLog;
										}

										res.in_sets.Add(set);
									}

								}
							}
						
							return ResultInfo.Ok;
						});
					}

					return res;
				}

				/// <summary>
				/// Removes every pending log row and body row for the set, except the request being
				/// executed. Returns true if any removed row was an Edit.
				/// </summary>
				private bool clearLogDeleted(SQLiteConnection dbc, AppearSet set)
				{
					bool updated = false;
					foreach(dbAppearSetLog record in dbc.Table<dbAppearSetLog>().Where( row => (row.guid == set.guid && row.request_id != this.execute_request_id))) {
						if(record.op == (int)AppearSetOperation.Code.Edit)
							updated = true;

						dbc.Delete<dbAppearSetLog>(record.id);
						// The body log has the same key as the log row, so both are removed by
						// record.id.
						dbc.Delete<dbAppearSetBodyLog>(record.id);
					}

					return updated;
				}

				/// <summary>
				/// Like clearLogDeleted, but removes only rows with the given op and reports
				/// nothing.
				/// </summary>
				private void clearLogChanged(SQLiteConnection dbc, AppearSet set, AppearSetOperation.Code code)
				{
					foreach(dbAppearSetLog record in dbc.Table<dbAppearSetLog>().Where( row => (row.guid == set.guid && row.request_id != this.execute_request_id && row.op == (int)code))) {
						dbc.Delete<dbAppearSetLog>(record.id);
						dbc.Delete<dbAppearSetBodyLog>(record.id);
					}
				}

				private void clearLogReorder(SQLiteConnection dbc)
				{
					// Only AppearSetLog is touched; the Reorder and Home entries written in this
					// class have no body rows.
					dbc.ExecuteScalar<long>($"DELETE FROM AppearSetLog WHERE request_id != {this.execute_request_id} AND op == {(int)AppearSetOperation.Code.Reorder}");
				}

				private void clearLogHome(SQLiteConnection dbc)
				{
					dbc.ExecuteScalar<long>($"DELETE FROM AppearSetLog WHERE request_id != {this.execute_request_id} AND op == {(int)AppearSetOperation.Code.Home}");
				}

				public bool existLog(String guid, AppearSetOperation.Code code, bool exlude_execute = true)
				{
					bool exist = false;
					THIS.try_transaction_rollback((dbc) => 
					{
						// With exlude_execute false, rows of the request now being executed also
						// count.
						if(exlude_execute)
						{
							exist = dbc.ExecuteScalar<long>( 
								"SELECT EXISTS(SELECT 1 FROM AppearSetLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)", guid, this.execute_request_id, (int)code) == 1;
						}
						else
						{
							exist = dbc.ExecuteScalar<long>( 
								"SELECT EXISTS(SELECT 1 FROM AppearSetLog WHERE guid == ? AND op == ? LIMIT 1)", guid, (int)code) == 1;
						}
						return ResultInfo.Ok;
					});
					return exist;
				}
				
				public bool existLogReorder()
				{
					bool exist = false;
					THIS.try_transaction_rollback((dbc) => 
					{
						exist = dbc.ExecuteScalar<long>( 
							$"SELECT EXISTS(SELECT 1 FROM AppearSetLog WHERE request_id != {this.execute_request_id} AND op == {(int)AppearSetOperation.Code.Reorder} LIMIT 1)") == 1;
						return ResultInfo.Ok;
					});
					return exist;
				}

				public ResultInfo Add(List<AppearSet> view_sets)
				{
					if(!IsOpen)
						return new ResultInfo(Result.UnexpectedError, "CacheAppearSets is closed");

					// All sets are written in one transaction. With UseLog, consecutive sets share
					// a request_id until PAGE_SIZE Edit rows, e.g. 450 sets give requests of 200,
					// 200 and 50.
					ResultInfo res = THIS.try_transaction_commit((dbc) => 
					{
						// 0 means the next log row opens a new request and lends it its own id.
						long request_id = 0;
						int append_count = 0;
						foreach(AppearSet set in view_sets)
						{
							dbAppearSet db_set = new dbAppearSet();
							set.CopyTo(db_set);

							dbAppearSetBody db_body = new dbAppearSetBody(); 
							db_body.storage_downloaded = true;

							if(set.visual_operations != null) // set == null в случае reorder
							{
								// if storage cloud only, set directory to storage
								if(set.visual_operations.storage != null && set.visual_operations.storage.Length > MAX_LENGHT_LOCAL_STORAGE)
								{
									bool isCloudStorage = true;
									if(HostApp.runtime == HostApp.Runtime.Maya || HostApp.runtime == HostApp.Runtime.Houdini)
									{ // NOTE когда записываем в локальную виртуальную машину облочного проекта, храним в БД
										if(!THIS.project.IsLocal && THIS.project.Params.GetLocalStoragePath() != null)
											isCloudStorage = false;
									}

									if(isCloudStorage)
									{
										// The file name comes from the payload hash mixed with the
										// set guid, so equal payloads of different sets get
										// different names.
										Hash.State64 stateHasher = Hash.Reset(set.visual_operations.storage_hash);
										stateHasher.Update(set.guid);

										set.visual_operations.file_name = AppearSets.CLOUD_STORAGE_PATH + stateHasher.Get().ToString();
									}
								}

								db_body.set(set.visual_operations);
							}

							dbc.Insert(db_set);
							db_body.id = db_set.id;
							// The body takes the id that Insert has just assigned to the set row.
							dbc.Insert(db_body);

							if(THIS.UseLog)
							{
								dbAppearSetLog db_log = new dbAppearSetLog();
								db_log.Set(db_set);
							
								// логгирование команд обновления, создания
								db_log.op = (int)AppearSetOperation.Code.Edit;
								db_log.request_id = request_id;
								dbc.Insert(db_log);
								// The first row of a request is inserted with 0 and then updated
								// to carry its own id.
								if(request_id == 0)
								{
									request_id = db_log.id;
									db_log.request_id = request_id;
									dbc.Update(db_log);
								}

								// NOTE возможно глюк из-за пакетной записи, обновление записи в очереди, в будущем. приложение деатьбвий в сторону клиента, что синхронизировать и не надо
								++append_count;
								if(append_count >= AppearSets.PAGE_SIZE) {
									append_count = 0;
									request_id = 0;
								}

								// логгирование тела
								if(db_body != null) 
								{
									dbAppearSetBodyLog db_body_log = new dbAppearSetBodyLog(db_body);
									db_body_log.id = db_log.id;
									// Only bodies with a file_name wait for upload.
									db_body_log.storage_uploaded = string.IsNullOrEmpty(db_body.file_name);
									dbc.Insert(db_body_log);
								}
							}
						}

						return ResultInfo.Ok;
					});

					// On success the payloads are dropped from the caller's sets, since the
					// database now holds them.
					if(res.IsOk)
					{ 
						foreach(AppearSet set in view_sets)
							set.visual_operations = null; 
					}
					return res;
				}

				public void EndAdd(AppearSet out_set)
				{
					if(!IsOpen)
						return; // эмуляция того, что moveinto не получился и мы вернули обратно

					// Unlike Add, no log rows are written, and the body counts as downloaded only
					// without a file_name, so DownloadStorage fetches a cloud payload later.
					THIS.try_transaction_commit((dbc) => 
					{
						dbAppearSet db_set = new dbAppearSet(); 
						out_set.CopyTo(db_set);
						dbAppearSetBody db_body = new dbAppearSetBody(); 
						db_body.storage_downloaded = string.IsNullOrEmpty(out_set.visual_operations?.file_name);
						db_body.set(out_set.visual_operations); 

						dbc.Insert(db_set);
						db_body.id = db_set.id;
						dbc.Insert(db_body);
	
						return ResultInfo.Ok;
					});
				}
			}
		}


    }

}

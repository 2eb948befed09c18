/*
 * Stores the link preset order as the single dbLinkOrder row with id 1 and, when logging is on,
 * queues a Reorder entry in LinkPresetLog. reorder compares the incoming guid-to-position map with
 * the stored order and skips writing when every guid keeps its position. Reorder logs only after a
 * successful write, EndReorder writes without logging, and RemoveOperation deletes every log row
 * of a request.
 */
using System;
using SQLite;
using System.Linq;
using amazon.lib;
using static vim.SMarker;
using System.Collections.Generic;

namespace vim
{
    public partial class MarkerAPI
    {
		public partial class Cache
		{
			public partial class LinkPresets
			{
				// ordered guid list an write to log
				public bool Reorder(Dictionary<Guid, int> viewMap)
				{
					// When reorder does not succeed, no log entry is written and false is
					// returned.
					if(!reorder(viewMap))
						return false;

					if(THIS.UseLog)
					{
						THIS.try_transaction_commit( (dbc) => 
						{
							clearLogReorder(dbc);

							// пометка выставки как перетаскивание
							if(THIS.UseLog)
							{
								dbLinkOrder linkOrder = dbc.Find<dbLinkOrder>(1); // load previosly saved value (and update on sync)

								dbLinkPresetLog logLinkDummy = new dbLinkPresetLog();
								// The entry carries the bytes reorder has just stored, not the
								// caller's map.
								logLinkDummy.order = linkOrder.order;
								logLinkDummy.op = (int)LinkPresetOperation.Code.Reorder;
								logLinkDummy.request_id = 0;
								dbc.Insert(logLinkDummy);
								// Inserted with request_id 0, then updated so the entry becomes
								// its own request under its row id.
								logLinkDummy.request_id = logLinkDummy.id;
								dbc.Update(logLinkDummy);
							}
			
							return ResultInfo.Ok;
						});

					}

					return true;
				}
		
				private bool reorder(Dictionary<Guid, int> map)
				{
					return THIS.try_transaction_commit((dbc) => 
					{
						dbLinkOrder order_record = dbc.Find<dbLinkOrder>(1);
						if(order_record != null) 
						{
							// проверим надо ли записывать в БД
							LinkPresetOrder o = LinkPresetOrder.Deserialize(order_record.order);
							// Only a map of the same size is compared; e.g. stored {A:0, B:1}
							// against map {A:1, B:0} differs, so the order is rewritten.
							if(o.Items != null && map.Count == o.Items.Count)
							{
								bool noChanges = true;
								foreach(LinkPresetOrder.Item e in o.Items)
								{
									int newOrder;
									if(map.TryGetValue(e.GUID, out newOrder))
									{
										if(e.Order != newOrder)
										{
											noChanges = false;
											break;
										}
									}
									else
									{
										noChanges = false;
										break;
									}
								}

								if(noChanges)
									return new ResultInfo(Result.NoChanges, null);
							}
						}

						// A fresh order is built from the map, so any guid missing from the map
						// drops out of the stored order.
						LinkPresetOrder order = new LinkPresetOrder(); 
						order.Items = new List<LinkPresetOrder.Item>();

						foreach(KeyValuePair<Guid, int> pair in map) {
							LinkPresetOrder.Item item = new LinkPresetOrder.Item();
							item.GUID = pair.Key;
							item.Order = pair.Value;
							item.update_guid();

							order.Items.Add(item);
						}

						dbLinkOrder record = new dbLinkOrder();
						// The record always has id 1, so Insert or Update replaces the one stored
						// order.
						record.id = 1;
						record.order = LinkPresetOrder.SerializeToBytes(order);
						if(order_record == null)
							dbc.Insert(record);
						else
							dbc.Update(record);

						return ResultInfo.Ok;
					}).IsOk;	
				}

				// на основании сохраненного состояния воспроизводит то, что надо записать в БД ожидаю либо данные, либо их нет. заполняет параметры и вернет достаточно ли данных для записи в БД
				public bool EndReorder(Dictionary<Guid, int> map)
				{
					return reorder(map);
				}

				public void RemoveOperation(ResultInfo res, LinkPresetOperation op)
				{
					THIS.try_transaction_commit( (dbc) => 
					{
						// пустая операция
						dbc.ExecuteScalar<long>( $"DELETE FROM LinkPresetLog WHERE request_id == {op.db_request_id}");

						return ResultInfo.Ok;
					});

					return;
				}

				public LinkPresets(MarkerAPI.Cache cache)
				{
					THIS = cache;
				}
			}
		}
    }
}

/*
 * Stores and reads per-object user attribute values in SQLite, keeping edits in separate tables
 * under the edit scheme so the content tables are not written. Writes go through InsertOrReplace
 * or Delete, which check rights in a non-local project, create the edit scheme if needed, copy or
 * create the attribute's edit tables through makeEditTable, and in a non-local project append a
 * log row that applayLog can replay later in id order. Each object-to-value row holds a 64-bit
 * value_id: integers and dates in place, doubles as their bit pattern, strings and blobs as the id
 * of a deduplicated row in the attribute's value table. The readers decode that same encoding, and
 * the listing methods merge distinct values through a shared check_map and a locked res_map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;

namespace ralveto
{
	public partial class Project: IDisposable
	{
		public partial class Props5
		{
			public partial class DBConnection: IEntitiesFactory, IDisposable
			{
				/// <summary>
				/// Creates a value table of autoincrement ids and a value column; SQLite's blob
				/// affinity stores text as text, so this one layout serves both the string and the
				/// binary types in insertOrReplace.
				/// </summary>
				void createUserTableValue(SQLite.SQLiteConnection sqlc, string edit_value_table)
				{
					sqlc.ExecuteScalar<string>("CREATE TABLE " + edit_value_table + " ('id' integer primary key autoincrement not null, 'value' blob)");
				}

				/// <summary>
				/// Returns the names of the tables to write to for userAttrib and records
				/// editShemeName for the attribute in userAttribSheme. A table name starting with
				/// content is copied row by row into new edit tables. Any other existing name is
				/// returned unchanged. With no tables at all, empty edit tables are created.
				/// </summary>
				void makeEditTable(SQLite.SQLiteConnection sqlc, ralveto.db.UserAttrib userAttrib, out string rv_table, out string value_table)
				{
					if(getTableName(userAttrib, out rv_table, out value_table))
					{
						// Existing tables that are not content tables are written to directly,
						// without copying and without touching userAttribSheme.
						if(!rv_table.StartsWith("content"))
							return;
						// копируем таблицу
						string idAtStr = userAttrib.id.ToString();
						string edit_rv_table = editShemeName + "RV" + idAtStr;
						string edit_value_table = editShemeName + "Value" + idAtStr;
						createUserTableRV(sqlc, edit_rv_table);
						// The copy uses SELECT *, so it depends on the content table having the
						// same columns in the same order as the table the create helper makes.
						sqlc.Execute("INSERT INTO " + edit_rv_table + " SELECT * FROM " + rv_table);
						// Attributes without a value table get only the RV table, here and in the
						// else branch.
						if(userAttrib.IsNeddedValueTable)
						{
							createUserTableValue(sqlc, edit_value_table);
							sqlc.Execute("INSERT INTO " + edit_value_table + " SELECT * FROM " + value_table);
						}
						// Marks the attribute as now held in the edit scheme.
						userAttribSheme[userAttrib.id] = editShemeName;
						rv_table = edit_rv_table;
						value_table = edit_value_table;
					}
					else
					{
						// создаем новую таблицу
						string idAtStr = userAttrib.id.ToString();
						rv_table = editShemeName + "RV" + idAtStr;
						value_table = editShemeName + "Value" + idAtStr;
						createUserTableRV(sqlc, rv_table);
						if(userAttrib.IsNeddedValueTable)
							createUserTableValue(sqlc, value_table);
						userAttribSheme[userAttrib.id] = editShemeName;
					}
				}

				/// <summary>
				/// Appends one DbLog row for the attribute and op, which the callers pass as 0 for
				/// insert or replace and 1 for delete; the four value columns are filled only when
				/// value is given. The id list is packed as raw 8-byte longs in machine byte order,
				/// so three ids give a 24-byte blob, and applayLog unpacks it the same way.
				/// </summary>
				void addLog(SQLite.SQLiteConnection sqlc, ralveto.db.UserAttrib userAttrib, int op, List<long> evvirel_ids, Value value)
				{
					DbLog log = new DbLog() { attrib_id = userAttrib.id, op = op };
					if(value != null)
					{
						log.value_long = value.Long;
						log.value_double = value.Double;
						log.value_string = value.String;
						log.value_blob = value.Blob;
					}
					const int size = sizeof(long);
					// An empty list yields an empty array; fixed then gives a null pointer, but
					// the loop never runs so it is never dereferenced.
					log.evvirel_ids = new byte[evvirel_ids.Count * size];
					unsafe
					{
						fixed(byte* rv_ptr = log.evvirel_ids)
						{
							for(int i = 0; i < evvirel_ids.Count; i++)
							{
								((long*)rv_ptr)[i] = evvirel_ids[i];
							}
						}
					}
					sqlc.Insert(log);
				}

				/// <summary>
				/// Replays the edit log against the connection using the same insertOrReplace and
				/// delete helpers as the public methods, but without permission checks and without
				/// writing new log rows. Rows whose attribute is missing from the cache map, whose
				/// op is neither 0 nor 1, or whose attribute type has no case below are skipped,
				/// and the method still returns Ok.
				/// </summary>
				amazon.lib.ResultInfo applayLog(SQLite.SQLiteConnection sqlc)
				{
					amazon.lib.ResultInfo ri = project.UserProps.GetCacheMap(out var mapAttribs);
					if(!ri.IsOk)
						return ri;

					// ORDER BY id keeps the original order; replaying a delete before the insert
					// it followed would leave a different final state.
					foreach(var log in sqlc.DeferredQuery<DbLog>("SELECT * FROM " + editShemeName + "Log ORDER BY id"))
					{
						if(mapAttribs.TryGetValue(log.attrib_id, out var attrib))
						{
							const int size = sizeof(long);
							// Integer division drops trailing bytes that do not make a whole long;
							// a 20-byte blob gives two ids.
							int count = log.evvirel_ids.Length / size;
							List<long> evvirel_ids = new List<long>(count);
							unsafe
							{
								fixed(byte* rv_ptr = log.evvirel_ids)
								{
									for(int i = 0; i < count; i++)
									{
										evvirel_ids.Add(((long*)rv_ptr)[i]);
									}
								}
							}

							switch(log.op)
							{
								case 0:
									{
										// insert or replace
										Value value = null;
										// The value is rebuilt from the column matching the
										// attribute's current type in the cache map; a type with
										// no case leaves value null and the entry is skipped.
										switch(attrib.value_type)
										{
											case (int)db.AttribBase.ValueType.Bool:
											case (int)db.AttribBase.ValueType.Int64:
											case (int)db.AttribBase.ValueType.DateTime:
												value = new Value((db.AttribBase.ValueType)attrib.value_type, log.value_long);
												break;
											case (int)db.AttribBase.ValueType.Double:
											case (int)db.AttribBase.ValueType.DoubleArea:
											case (int)db.AttribBase.ValueType.DoubleLength:
											case (int)db.AttribBase.ValueType.DoubleVolume:
											case (int)db.AttribBase.ValueType.DoubleAngle:
												value = new Value((db.AttribBase.ValueType)attrib.value_type, log.value_double);
												break;
											case (int)db.AttribBase.ValueType.IdentifierString:
											case (int)db.AttribBase.ValueType.DisplayString:
												value = new Value((db.AttribBase.ValueType)attrib.value_type, log.value_string);
												break;
											case (int)db.AttribBase.ValueType.Binary:
											case (int)db.AttribBase.ValueType.Image:
												value = new Value((db.AttribBase.ValueType)attrib.value_type, log.value_blob);
												break;
										}
										if(value != null)
											insertOrReplace(sqlc, evvirel_ids, attrib, value);
										break;
									}
								case 1:
									// delete
									delete(sqlc, evvirel_ids, attrib);
									break;
							}
						}
					}

					return amazon.lib.ResultInfo.Ok;
				}

				/// <summary>
				/// Writes value for every id into the attribute's edit RV table, first moving the
				/// attribute to edit tables via makeEditTable. value_id is the value itself for
				/// Bool, DateTime and Int64, the bit pattern of the double for the double types,
				/// and for strings and blobs the id of a matching row in the value table, inserted
				/// if none matches, so equal values share one row. Any other type leaves value_id
				/// at 0.
				/// </summary>
				void insertOrReplace(SQLite.SQLiteConnection sqlc, List<long> evvirel_ids, ralveto.db.UserAttrib userAttrib, Value value)
				{
					// select value and table
					makeEditTable(sqlc, userAttrib, out var edit_rv_table, out var edit_value_table);
					long value_id = 0;
					switch(value.Type)
					{
						case db.AttribBase.ValueType.Bool:
						case db.AttribBase.ValueType.DateTime:
						case db.AttribBase.ValueType.Int64:
							value_id = value.Long;
							break;
						case db.AttribBase.ValueType.Double:
						case db.AttribBase.ValueType.DoubleLength:
						case db.AttribBase.ValueType.DoubleAngle:
						case db.AttribBase.ValueType.DoubleArea:
						case db.AttribBase.ValueType.DoubleVolume:
							// For example 1.0 is stored as 4607182418800017408, the long with the
							// same bits as the IEEE 754 encoding of 1.0; readers reverse this with
							// the same union.
							value_id = new db.DoubleLongUnion() { Double = value.Double }.Long;
							break;
						case db.AttribBase.ValueType.IdentifierString:
						case db.AttribBase.ValueType.DisplayString:
							{
								// An exact match on the stored text finds a row to reuse;
								// FirstOrDefault takes the first if several match.
								var q = sqlc.Query<db.ValueString>("SELECT v.id AS id FROM " + edit_value_table + " AS v WHERE v.value == ?", value.String);
								var vs = q.FirstOrDefault();
								if(vs != null)
								{
									value_id = vs.id;
								}
								else
								{
									vs = new db.ValueString() { value = value.String };
									// value_id is read from vs right after the insert, so the
									// insert must fill in the generated id.
									SQLiteConnectionExtensions.Insert(sqlc, vs, edit_value_table);
									value_id = vs.id;
								}
								break;
							}
						case db.AttribBase.ValueType.Binary:
						case db.AttribBase.ValueType.Image:
							{
								var q = sqlc.Query<db.ValueBlob>("SELECT v.id AS id FROM " + edit_value_table + " AS v WHERE v.value == ?", value.Blob);
								var vs = q.FirstOrDefault();
								if(vs != null)
								{
									value_id = vs.id;
								}
								else
								{
									vs = new db.ValueBlob() { value = value.Blob };
									SQLiteConnectionExtensions.Insert(sqlc, vs, edit_value_table);
									value_id = vs.id;
								}
								break;
							}
					}

					// Each id gets its own write, so a list of n ids makes n writes inside the
					// caller's transaction.
					foreach(var rid in evvirel_ids)
						sqlc.InsertOrReplace(new DBConnection.UserValue() { evvirel_id = rid, value_id = value_id }, edit_rv_table);
				}

				/// <summary>
				/// Removes each id's row from the attribute's edit RV table; makeEditTable runs
				/// first so a content table is copied before the delete and itself stays unchanged.
				/// Rows in the value table are left in place.
				/// </summary>
				void delete(SQLite.SQLiteConnection sqlc, List<long> evvirel_ids, ralveto.db.UserAttrib userAttrib)
				{
					// select table
					makeEditTable(sqlc, userAttrib, out var edit_rv_table, out var edit_value_table);
					foreach(var rid in evvirel_ids)
						sqlc.Delete<DBConnection.UserValue>(rid, edit_rv_table);
				}

				/// <summary>
				/// Sets value for the attribute on each listed entity. It rejects an empty list, a
				/// value whose type differs from the attribute's type and an attribute with id 0,
				/// maps entities to evvirel ids, and in a non-local project requires either
				/// ManageObjectProperties or AssignObjectProperties. The write, and in a non-local
				/// project the log row and the DbStorageProp row, run in one transaction.
				/// </summary>
				public amazon.lib.ResultInfo InsertOrReplace(List<int> entities, ralveto.db.UserAttrib userAttrib, Value value)
				{
					if(entities == null || entities.Count == 0)
						return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);
					if((int)value.Type != userAttrib.value_type)
						return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);
					if(userAttrib.id == 0)
						return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);

					// The id lookup runs before the permission check, so UnexpectedError can be
					// returned before rights are checked.
					var evvirel_ids = GetEvvirelIdsByEntities(entities);
					if(evvirel_ids == null || evvirel_ids.Count == 0)
						return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, "EvvirelId's not found");

					if(!project.IsLocal)
					{
						if(!project.IsEnable(vim.Marker.OP.ManageObjectProperties, true))
						{
							if(!project.IsEnable(vim.Marker.OP.AssignObjectProperties, true))
							{
								return new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied);
							}
						}
					}

					amazon.lib.ResultInfo ri = amazon.lib.ResultInfo.Ok;
					// The edit scheme is created once, before the first write; if that fails
					// nothing is written and the viewer is not notified.
					if(!isExistEdit)
					{
						ri = createEditProps();
						if(!ri.IsOk)
							return ri;
					}

					ri = try_transaction_commit((_sqlc) => {
						insertOrReplace(sqlc, evvirel_ids, userAttrib, value);
						if(!project.IsLocal)
						{
							addLog(sqlc, userAttrib, 0, evvirel_ids, value);
							// The fixed id 1 means the same DbStorageProp row is written on every
							// edit.
							sqlc.InsertOrReplace(new DbStorageProp() { id = 1 });
						}
						return amazon.lib.ResultInfo.Ok;
					});
					// Runs whatever the transaction returned.
					project.do_viewer_branch_changed(true);
					return ri;
				}

				/// <summary>
				/// Single-object form taking an evvirel id directly, so there is no entity lookup
				/// and no empty-list check; otherwise it follows the list overload step for step.
				/// </summary>
				public amazon.lib.ResultInfo InsertOrReplace(long evvirelId, ralveto.db.UserAttrib userAttrib, Value value)
				{
					if((int)value.Type != userAttrib.value_type)
						return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);
					if(userAttrib.id == 0)
						return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);

					if(!project.IsLocal)
					{
						if(!project.IsEnable(vim.Marker.OP.ManageObjectProperties, true))
						{
							if(!project.IsEnable(vim.Marker.OP.AssignObjectProperties, true))
							{
								return new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied);
							}
						}
					}

					amazon.lib.ResultInfo ri = amazon.lib.ResultInfo.Ok;
					if(!isExistEdit)
					{
						ri = createEditProps();
						if(!ri.IsOk)
							return ri;
					}

					ri = try_transaction_commit((_sqlc) => {
						var evvirel_ids = new List<long>() { evvirelId };
						insertOrReplace(sqlc, evvirel_ids, userAttrib, value);
						if(!project.IsLocal)
						{
							addLog(sqlc, userAttrib, 0, evvirel_ids, value);
							sqlc.InsertOrReplace(new DbStorageProp() { id = 1 });
						}
						return amazon.lib.ResultInfo.Ok;
					});
					project.do_viewer_branch_changed(true);
					return ri;
				}

				/// <summary>
				/// Removes the attribute's value from each listed entity with the same checks,
				/// edit-scheme setup and logging as InsertOrReplace; the log row carries op 1 and
				/// no value, and there is no value type to check.
				/// </summary>
				public amazon.lib.ResultInfo Delete(List<int> entities, ralveto.db.UserAttrib userAttrib)
				{
					if(entities == null || entities.Count == 0)
						return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);
					if(userAttrib.id == 0)
						return new amazon.lib.ResultInfo(amazon.lib.Result.WrongParameters);

					var evvirel_ids = GetEvvirelIdsByEntities(entities);
					if(evvirel_ids == null || evvirel_ids.Count == 0)
						return new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError, "EvvirelId's not found");

					if(!project.IsLocal)
					{
						if(!project.IsEnable(vim.Marker.OP.ManageObjectProperties, true))
						{
							if(!project.IsEnable(vim.Marker.OP.AssignObjectProperties, true))
							{
								return new amazon.lib.ResultInfo(amazon.lib.Result.AccessDenied);
							}
						}
					}

					amazon.lib.ResultInfo ri = amazon.lib.ResultInfo.Ok;
					if(!isExistEdit)
					{
						ri = createEditProps();
						if(!ri.IsOk)
							return ri;
					}

					ri = try_transaction_commit((_sqlc) => {
						delete(sqlc, evvirel_ids, userAttrib);
						if(!project.IsLocal)
						{
							addLog(sqlc, userAttrib, 1, evvirel_ids, null);
							sqlc.InsertOrReplace(new DbStorageProp() { id = 1 });
						}
						return amazon.lib.ResultInfo.Ok;
					});
					project.do_viewer_branch_changed(true);
					return ri;
				}

				/// <summary>
				/// Collects the distinct values of the given attributes into res_map, keyed by a
				/// long that is also added to check_map; a key already in check_map, from this call
				/// or an earlier one, is skipped. All attributes are read as the type of the first
				/// one. Keys are the raw value_id for integer and double types and a hash of the
				/// text for strings; Binary and Image add nothing. Returns Ok without reading when
				/// no user props exist.
				/// </summary>
				public amazon.lib.ResultInfo GetUserAttribValues(List<db.UserAttrib> attribs, ConcurrentDictionary<long, long> check_map, SortedList<Value, long> res_map)
				{
					if(!isExistUserProps)
						return amazon.lib.ResultInfo.Ok;
					// The lambda itself always returns Ok, so any other result comes from
					// try_transaction.
					return try_transaction((_sqlc) => {
						if(attribs != null && attribs.Count > 0)
						{
							int value_type = attribs[0].value_type;
							switch(value_type)
							{
								case (int)db.AttribBase.ValueType.Bool:
								case (int)db.AttribBase.ValueType.Int64:
								case (int)db.AttribBase.ValueType.DateTime:
								{
									foreach(var attrib in attribs)
									{
										// An attribute with no tables contributes nothing.
										if(!getTableName(attrib, out var rv_table, out var value_table)) continue;
										string query = "SELECT DISTINCT rv.value_id AS value_id FROM " + rv_table + " rv";
										foreach(var obj in sqlc.DeferredQuery<DBConnection.UserValue>(query))
										{
											// Interruption stops only the current attribute's
											// loop; while the flag stays set, each later
											// attribute's loop stops on its first row.
											if(IsRequestInterrupt)
											{
												break;
											}
											long key = obj.value_id;
											// TryAdd on the concurrent check_map decides which
											// call adds a key, and only that one writes to
											// res_map, which is locked because SortedList is not
											// thread-safe.
											if(check_map.TryAdd(key, key))
											{
												lock(res_map)
												{
													res_map.Add(new Value((db.AttribBase.ValueType)value_type, obj.value_id), key);
												}
											}
										}
									}
								}
								break;
								case (int)db.AttribBase.ValueType.Double:
								case (int)db.AttribBase.ValueType.DoubleLength:
								case (int)db.AttribBase.ValueType.DoubleAngle:
								case (int)db.AttribBase.ValueType.DoubleArea:
								case (int)db.AttribBase.ValueType.DoubleVolume:
								{
									foreach(var attrib in attribs)
									{
										if(!getTableName(attrib, out var rv_table, out var value_table)) continue;
										string query = "SELECT DISTINCT rv.value_id AS value_id FROM " + rv_table + " rv";
										foreach(var obj in sqlc.DeferredQuery<DBConnection.UserValue>(query))
										{
											if(IsRequestInterrupt)
											{
												break;
											}
											// For doubles the key is the bit pattern, so 0.0 and
											// -0.0 give different keys and both are listed.
											if(check_map.TryAdd(obj.value_id, obj.value_id))
											{
												lock(res_map)
												{
													res_map.Add(
														new Value(
															(db.AttribBase.ValueType)value_type,
															new db.DoubleLongUnion() { Long = obj.value_id }.Double), obj.value_id);
												}
											}
										}
									}
								}
								break;
								case (int)db.AttribBase.ValueType.DisplayString:
								case (int)db.AttribBase.ValueType.IdentifierString:
								{
									foreach(var attrib in attribs)
									{
										if(!getTableName(attrib, out var rv_table, out var value_table)) continue;
										// The inner join pulls the text from the value table; an
										// RV row whose value_id has no match there is dropped.
										string query = "SELECT DISTINCT rv.value_id AS id, v.value as value FROM " + rv_table + " rv"
																	+ " INNER JOIN " + value_table + " v ON v.id == rv.value_id";
										foreach(var obj in sqlc.DeferredQuery<db.ValueString>(query))
										{
											if(IsRequestInterrupt)
											{
												break;
											}
											// Keying strings by hash means two different strings
											// with the same hash keep only the first one seen.
											long key = (long)vim.Hash.Long(obj.value);
											if(check_map.TryAdd(key, key))
											{
												lock(res_map)
												{
													res_map.Add(new Value((db.AttribBase.ValueType)value_type, obj.value), key);
												}
											}
										}
									}
								}
								break;
							}
						}
						return amazon.lib.ResultInfo.Ok;
					});
				}

				/// <summary>
				/// Like GetUserAttribValues but keeps only values matching substring, with matching
				/// chosen by the first attribute's type. Bool compares the stored value with 0 or
				/// 1, Int64 and the string types filter in SQL through the Contains and ContainsC
				/// functions, and DateTime and the double types filter in memory on the text that
				/// format returns. Binary and Image add nothing.
				/// </summary>
				public amazon.lib.ResultInfo GetUserAttribValuesContains(List<db.UserAttrib> attribs, string substring, Func<db.AttribBase.ValueType, db.DoubleLongUnion, string> format, ConcurrentDictionary<long, long> check_map, SortedList<Value, long> res_map)
				{
					if(!isExistUserProps)
						return amazon.lib.ResultInfo.Ok;
					return try_transaction((_sqlc) => {
						if(attribs != null && attribs.Count > 0)
						{
							int value_type = attribs[0].value_type;
							switch(value_type)
							{
								case (int)db.AttribBase.ValueType.Bool:
									{
										// Only true and 1 select 1; false, 0 and any other text
										// all leave si at 0, so searching for abc lists false
										// values.
										int si = 0;
										if(string.Equals("true", substring, StringComparison.InvariantCultureIgnoreCase))
											si = 1;
										else
										if(string.Equals("false", substring, StringComparison.InvariantCultureIgnoreCase))
											si = 0;
										else
										if("0" == substring)
											si = 0;
										else
										if("1" == substring)
											si = 1;
										foreach(var attrib in attribs)
										{
											if(!getTableName(attrib, out var rv_table, out var value_table)) continue;
											// si is 0 or 1, so only those two digits are ever
											// formatted into the SQL text.
											string query = string.Format("SELECT DISTINCT rv.value_id AS value_id FROM {0} rv WHERE value_id == {1}",
												rv_table, si);
											foreach(var obj in sqlc.DeferredQuery<DBConnection.UserValue>(query))
											{
												if(IsRequestInterrupt)
												{
													break;
												}
												long key = obj.value_id;
												if(check_map.TryAdd(key, key))
												{
													lock(res_map)
													{
														res_map.Add(new Value((db.AttribBase.ValueType)value_type, obj.value_id), key);
													}
												}
											}
										}
									}
									break;
								case (int)db.AttribBase.ValueType.Int64:
								{
									foreach(var attrib in attribs)
									{
										if(!getTableName(attrib, out var rv_table, out var value_table)) continue;
										// Contains is not a built-in SQLite function and must be
										// registered on the connection; substring is bound as a
										// parameter.
										string query = "SELECT DISTINCT rv.value_id AS value_id FROM " + rv_table + " rv WHERE Contains(value_id, ?) == 1";
										foreach(var obj in sqlc.DeferredQuery<DBConnection.UserValue>(query, substring))
										{
											if(IsRequestInterrupt)
											{
												break;
											}
											long key = obj.value_id;
											if(check_map.TryAdd(key, key))
											{
												lock(res_map)
												{
													res_map.Add(new Value((db.AttribBase.ValueType)value_type, obj.value_id), key);
												}
											}
										}
									}
								}
								break;
								case (int)db.AttribBase.ValueType.DateTime:
								{
									foreach(var attrib in attribs)
									{
										if(!getTableName(attrib, out var rv_table, out var value_table)) continue;
										string query = "SELECT DISTINCT rv.value_id AS value_id FROM " + rv_table + " rv";
										foreach(var obj in sqlc.DeferredQuery<DBConnection.UserValue>(query))
										{
											if(IsRequestInterrupt)
											{
												break;
											}
											// The union lets format see the raw bits as both a
											// long and a double.
											var lu = new db.DoubleLongUnion() { Long = obj.value_id };
											long key = obj.value_id;
											// With no format there is no filtering and the key is
											// the raw value_id; with one, the key is a hash of the
											// formatted text, so two dates that format to the same
											// text are listed once, by whichever is read first.
											if(format != null)
											{
												string st = format((db.AttribBase.ValueType)value_type, lu);
												if(st.IndexOf(substring, StringComparison.InvariantCultureIgnoreCase) < 0)
													continue;
												key = (long)vim.Hash.Long(st);
											}
											if(check_map.TryAdd(key, key))
											{
												lock(res_map)
												{
													res_map.Add(new Value((db.AttribBase.ValueType)value_type, obj.value_id), key);
												}
											}
										}
									}
								}
								break;
								case (int)db.AttribBase.ValueType.Double:
								case (int)db.AttribBase.ValueType.DoubleLength:
								case (int)db.AttribBase.ValueType.DoubleAngle:
								case (int)db.AttribBase.ValueType.DoubleArea:
								case (int)db.AttribBase.ValueType.DoubleVolume:
								{
									foreach(var attrib in attribs)
									{
										if(!getTableName(attrib, out var rv_table, out var value_table)) continue;
										string query = "SELECT DISTINCT rv.value_id AS value_id FROM " + rv_table + " rv";
										foreach(var obj in sqlc.DeferredQuery<DBConnection.UserValue>(query))
										{
											if(IsRequestInterrupt)
											{
												break;
											}
											var lu = new db.DoubleLongUnion() { Long = obj.value_id };
											long key = obj.value_id;
											if(format != null)
											{
												string st = format((db.AttribBase.ValueType)value_type, lu);
												if(st.IndexOf(substring, StringComparison.InvariantCultureIgnoreCase) < 0)
													continue;
												key = (long)vim.Hash.Long(st);
											}
											if(check_map.TryAdd(key, key))
											{
												lock(res_map)
												{
													// res_map gets the decoded double while the key may
													// be the text hash; for example 1.001 and 1.002 both
													// formatted as 1.00 give one entry.
													res_map.Add(new Value((db.AttribBase.ValueType)value_type, lu.Double), key);
												}
											}
										}
									}
								}
								break;
								case (int)db.AttribBase.ValueType.DisplayString:
								case (int)db.AttribBase.ValueType.IdentifierString:
								{
									// The search text goes through the transliterator before being
									// bound to ContainsC.
									substring = Search.icuTransliterator.C(substring);
									foreach(var attrib in attribs)
									{
										if(!getTableName(attrib, out var rv_table, out var value_table)) continue;
										string query = "SELECT DISTINCT rv.value_id AS id, v.value as value FROM " + rv_table + " rv"
																	+ " INNER JOIN " + value_table + " v ON v.id == rv.value_id"
																	+ " WHERE ContainsC(v.value, ?) == 1";
										foreach(var obj in sqlc.DeferredQuery<db.ValueString>(query, substring))
										{
											if(IsRequestInterrupt)
											{
												break;
											}
											long key = (long)vim.Hash.Long(obj.value);
											if(check_map.TryAdd(key, key))
											{
												lock(res_map)
												{
													res_map.Add(new Value((db.AttribBase.ValueType)value_type, obj.value), key);
												}
											}
										}
									}
								}
								break;
							}
						}
						return amazon.lib.ResultInfo.Ok;
					});
				}

				/// <summary>
				/// Reads one attribute value for an evvirel id using the query built by
				/// makeRequestValueLong or makeRequestValueBlob, and decodes it by the attribute's
				/// type the same way insertOrReplace encoded it. value_id receives the stored code
				/// for integer and double types and the value-table row id for strings and blobs.
				/// Returns null with value_id 0 when there is no row or the type has no case; the
				/// callers here run it inside try_transaction.
				/// </summary>
				private Value GetValue(long evvirel_id, ralveto.db.UserAttrib attrib, out long value_id)
				{
					value_id = 0;
					switch(attrib.value_type)
					{
						case (int)db.AttribBase.ValueType.Bool:
						case (int)db.AttribBase.ValueType.Int64:
						case (int)db.AttribBase.ValueType.DateTime:
							{
								var q = sqlc.QueryWith<UserValue>(makeRequestValueLong(attrib));
								var obj = q.With(evvirel_id).FirstOrDefault();
								if(obj != null)
								{
									value_id = obj.value_id;
									return new Value((ralveto.db.AttribBase.ValueType)attrib.value_type, obj.value_id);
								}
							}
							break;
						case (int)db.AttribBase.ValueType.Double:
						case (int)db.AttribBase.ValueType.DoubleLength:
						case (int)db.AttribBase.ValueType.DoubleAngle:
						case (int)db.AttribBase.ValueType.DoubleArea:
						case (int)db.AttribBase.ValueType.DoubleVolume:
							{
								var q = sqlc.QueryWith<UserValue>(makeRequestValueLong(attrib));
								var obj = q.With(evvirel_id).FirstOrDefault();
								if(obj != null)
								{
									value_id = obj.value_id;
									return new Value((ralveto.db.AttribBase.ValueType)attrib.value_type, new db.DoubleLongUnion() { Long = obj.value_id }.Double);
								}
							}
							break;
						case (int)db.AttribBase.ValueType.DisplayString:
						case (int)db.AttribBase.ValueType.IdentifierString:
							{
								var q = sqlc.QueryWith<db.ValueString>(makeRequestValueBlob(attrib));
								var obj = q.With(evvirel_id).FirstOrDefault();
								if(obj != null)
								{
									value_id = obj.id;
									return new Value((ralveto.db.AttribBase.ValueType)attrib.value_type, obj.value);
								}
							}
							break;
						case (int)db.AttribBase.ValueType.Binary:
						case (int)db.AttribBase.ValueType.Image:
							{
								var q = sqlc.QueryWith<db.ValueBlob>(makeRequestValueBlob(attrib));
								var obj = q.With(evvirel_id).FirstOrDefault();
								if(obj != null)
								{
									value_id = obj.id;
									return new Value((ralveto.db.AttribBase.ValueType)attrib.value_type, obj.value);
								}
							}
							break;
					}
					return null;
				}

				/// <summary>
				/// Appends to lst one AttribValue per attribute listed in userAttribSheme that has
				/// tables and a value for the id. Attributes missing from the cache map are
				/// skipped, and missing user props or a failed cache load leave lst unchanged.
				/// </summary>
				private void getUserAttribValues(long evvirel_id, List<AttribValue> lst)
				{
					if(!isExistUserProps)
						return;
					var ri = project.UserProps.GetCacheMap(out var mapAttribs);
					if(!ri.IsOk)
						return;
					try_transaction((_sqlc) => {
						foreach(var key in userAttribSheme.Keys)
						{
							if(mapAttribs.TryGetValue(key, out var attrib))
							{
								if(!getTableName(attrib, out var rv_table, out var value_table)) continue;
								var value = GetValue(evvirel_id, attrib, out var val);
								if(value != null)
									lst.Add(new AttribValue(attrib, value));
							}
						}
						return amazon.lib.ResultInfo.Ok;
					});
				}

				/// <summary>
				/// Returns the value of user_attrib for an entity, or null when the connection is
				/// closed, the entity belongs to another factory, the attribute cannot be resolved
				/// or has no tables, or the entity has no evvirel id or no value. An attribute with
				/// id 0 is replaced by the first match from getAttribs.
				/// </summary>
				public Value GetValue(EntityID entity, ralveto.db.UserAttrib user_attrib)
				{
					if(!IsOpen)
						return null;
					if(entities_factory_id != entity.FactoryId)
						return null;
					if(user_attrib.id == 0)
					{
						var list = project.UserProps.getAttribs(user_attrib, 0, true);
						if(list == null || list.Count == 0)
							return null;
						user_attrib = list[0];
					}
					Value res = null;
					try_transaction((_sqlc) => {
						if(!getTableName(user_attrib, out var rv_table, out var value_table))
							return amazon.lib.ResultInfo.Ok;
						long evvirel_id = GetEvvirelIdByEntityId(entity);
						// An evvirel id of 0 means no object was found for the entity.
						if(evvirel_id != 0)
						{
							res = GetValue(evvirel_id, user_attrib, out var val);
						}
						return amazon.lib.ResultInfo.Ok;
					});
					return res;
				}

				/// <summary>
				/// Same as GetValue by entity, but takes the evvirel id directly and has no factory
				/// check.
				/// </summary>
				public Value GetValueByEvvirelId(long evvirel_id, ralveto.db.UserAttrib user_attrib)
				{
					if(!IsOpen)
						return null;
					if(user_attrib.id == 0)
					{
						var list = project.UserProps.getAttribs(user_attrib, 0, true);
						if(list == null || list.Count == 0)
							return null;
						user_attrib = list[0];
					}
					Value res = null;
					try_transaction((_sqlc) => {
						if(!getTableName(user_attrib, out var rv_table, out var value_table))
							return amazon.lib.ResultInfo.Ok;
						res = GetValue(evvirel_id, user_attrib, out var val);
						return amazon.lib.ResultInfo.Ok;
					});
					return res;
				}

				/// <summary>
				/// Drops the RV and value tables of every attribute id getRvTables reports for the
				/// edit scheme. IF EXISTS lets this run for attributes that never had a value table
				/// and for tables already gone.
				/// </summary>
				void dropEditTables(SQLite.SQLiteConnection sqlc)
				{
					var l = getRvTables(sqlc, editShemeName);
					if(l != null)
					{
						foreach(long id in l)
						{
							string idAtStr = id.ToString();
							sqlc.Execute("DROP TABLE IF EXISTS " + editShemeName + "RV" + idAtStr);
							sqlc.Execute("DROP TABLE IF EXISTS " + editShemeName + "Value" + idAtStr);
						}
					}
				}
			}
		}
	}
}

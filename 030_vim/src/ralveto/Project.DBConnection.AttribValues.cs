/*
 * Reads entity attribute values from the SQLite model database: the full value list of one entity,
 * a single value, the distinct categories, attributes and values used by search, values for a
 * batch of entities, and the values that a whole selection shares. Most work runs inside
 * try_transaction, with queries on the sqlc connection, and loops poll IsRequestInterrupt to stop
 * early while keeping partial results. User properties, reached through an evvirel id, take
 * precedence over model values of the same attribute. A stored value_id holds the value itself for
 * types 1, 3 and 6, the bits of a double for types 2 and 7 to 10, and a row id in a separate value
 * table for types 4, 5 and 15.
 */
using amazon.lib;
using SQLite;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

using static vim.User;

using db = ralveto.db;

namespace ralveto {
	public partial class Project : IDisposable {
		public partial class Props5 {
			public partial class DBConnection : IEntitiesFactory, IDisposable {
				#region Methods
				/// <summary>
				/// Builds every value of one entity: user property values first, then model values
				/// from tables 1 to max_table_num. A model value is dropped when a user value
				/// already exists for an attribute with the same hash.
				/// </summary>
				public List<AttribValue> GetAttribValues(int entity_id) {
					List<AttribValue> lst = new List<AttribValue>();
					// Holds the attribute hashes of user values only; model values are checked
					// against it but never added to it.
					HashSet<long> exist = new HashSet<long>();
					try_transaction(sqlc => {
						if(isExistUserProps) {
							// An evvirel id of 0 means the entity has no user property link, so
							// only model values are collected.
							long idrvz = GetEvvirelIdByEntityId(new EntityID(entities_factory_id, entity_id));
							if(idrvz != 0) {
								getUserAttribValues(idrvz, lst);
								foreach(var v in lst) {
									long h = v.Attrib.Hash;
									if(!exist.Contains(h))
										exist.Add(h);
								}
							}
						}
						// A failure in one table is logged and the loop moves on, so the result
						// may lack that table's values instead of failing as a whole.
						for(int table_num = 1; table_num <= max_table_num; table_num++) {
							try {
								foreach(var av in GetAttribValuesByTableNum(sqlc, entity_id, table_num)) {
									long h = av.Attrib.Hash;
									if(!exist.Contains(h))
										lst.Add(av);
								}
							} catch(Exception e) {
								Log.WriteException(nameof(GetAttribValues), e);
							}
						}
						return ResultInfo.Ok;
					});
					// lst is returned whatever try_transaction reports, so a caller may get a
					// partial or empty list.
					return lst;
				}
				
				/// <summary>
				/// Reads one attribute value of an entity from the sqlc connection and also returns
				/// the raw value_id; value_id stays 0 and null is returned when no row exists or
				/// the value type is not handled.
				/// </summary>
				Value GetValue(int entity_id, db.Attrib attrib, out long value_id) {
					value_id = 0;
					switch(attrib.value_type) {
						case 1:
						case 3:
						case 6: {
							// The first row returned by the attribute's query, narrowed by
							// With(entity_id), is the entity's value; value_id itself is the flag,
							// boolean or enum value.
							var entity_avs = sqlc.QueryWith<db.EntityAttribValue>(makeRequestValueLong(attrib));
							var av = entity_avs.With(entity_id).FirstOrDefault();
							if(av != null) {
								value_id = av.value_id;
								return new Value((db.AttribBase.ValueType)attrib.value_type, av.value_id);
							}
						}
						break;
						case 2:
						case 7:
						case 8:
						case 9:
						case 10: {
							var entity_avs = sqlc.QueryWith<db.EntityAttribValue>(makeRequestValueLong(attrib));
							var av = entity_avs.With(entity_id).FirstOrDefault();
							if(av != null) {
								value_id = av.value_id;
								// The stored long is reinterpreted bit for bit as a double through
								// DoubleLongUnion, not converted numerically.
								return new Value(
									(db.AttribBase.ValueType)attrib.value_type,
									new db.DoubleLongUnion { Long = av.value_id }.Double);
							}
						}
						break;
						case 4:
						case 5: {
							// String and blob text sit in a value table; value_id here is that
							// row's id, not the text.
							var entity_avs = sqlc.QueryWith<db.ValueString>(makeRequestValueBlob(attrib));
							var av = entity_avs.With(entity_id).FirstOrDefault();
							if(av != null) {
								value_id = av.id;
								return new Value((db.AttribBase.ValueType)attrib.value_type, av.value);
							}
						}
						break;
						case 15: {
							var entity_avs = sqlc.QueryWith<db.ValueBlob>(makeRequestValueBlob(attrib));
							var av = entity_avs.With(entity_id).FirstOrDefault();
							if(av != null) {
								value_id = av.id;
								return new Value((db.AttribBase.ValueType)attrib.value_type, av.value);
							}
						}
						break;
					}
					// Any other value_type, or a missing row, ends here with null.
					return null;
				}
				#endregion
				/// <summary>
				/// Returns null when the entity belongs to another factory. An attribute with id 0
				/// is first resolved by its category and property names, with flags and value_type,
				/// and the first match is used; no match gives null.
				/// </summary>
				public Value GetValue(EntityID entity, db.Attrib attrib, db.AttribBase.FlagsEnum flags) {
					if(entities_factory_id != entity.FactoryId)
						return null;
					Value res = null;
					try_transaction(_sqlc => {
						long value_id;
						if(attrib.id == 0) {
							var attribs = Search.getAttribs(this,
								attrib.category_display_name, attrib.category_name,
								attrib.display_name, attrib.name, (int)flags, true, attrib.value_type);
							if(attribs == null || attribs.Count == 0)
								return ResultInfo.Ok;
							attrib = attribs[0];
						}
						// The resolved attribute replaces the argument only inside the lambda; the
						// caller's object is not changed.
						res = GetValue(entity.IdInFactory, attrib, out value_id);
						return ResultInfo.Ok;
					});
					return res;
				}

				/// <summary>
				/// Same as the overload with flags, but resolves an attribute with id 0 through
				/// getAttribs with flags 0.
				/// </summary>
				public Value GetValue(EntityID entity, db.Attrib attrib) {
					if(entities_factory_id != entity.FactoryId)
						return null;
					Value res = null;
					try_transaction(_sqlc => {
						long value_id;
						if(attrib.id == 0) {
							var attribs = Search.getAttribs(this, attrib, 0, true);
							if(attribs == null || attribs.Count == 0)
								return ResultInfo.Ok;
							attrib = attribs[0];
						}
						res = GetValue(entity.IdInFactory, attrib, out value_id);
						return ResultInfo.Ok;
					});
					return res;
				}

				#region search
				/// <summary>
				/// Fills res_map with each distinct category pair from the Attrib table, keyed by a
				/// hash of the internal name followed by the display name.
				/// </summary>
				public ResultInfo GetCategories(ConcurrentDictionary<long, Search.PropertyCondition.NameType> res_map) {
					return try_transaction(_sqlc => {
						string sql = 
							"SELECT DISTINCT a.category_name AS category_name, a.category_display_name as category_display_name " +
							"FROM Attrib a";
						foreach(var row in sqlc.DeferredQuery<db.Attrib>(sql)) {
							if(IsRequestInterrupt) {
								break;
							}
							var state = vim.Hash.Reset();
							state.Update(row.category_name);
							state.Update(row.category_display_name);
							long h = (long)state.Get();
							// An existing key is left as it is, so when res_map is shared across
							// calls the first pair seen for a hash is kept.
							if(!res_map.ContainsKey(h)) {
								res_map.TryAdd(h, new Search.PropertyCondition.NameType(
									row.category_name, row.category_display_name));
							}
						}
						return ResultInfo.Ok;
					});
				}

				/// <summary>
				/// Lists the attributes of one category: the property names are passed as null and
				/// both property-name ignore flags are set, so only the category pair narrows the
				/// lookup. Results are keyed by attribute hash.
				/// </summary>
				public ResultInfo GetAttribs(Search.PropertyCondition.NameType name, ConcurrentDictionary<long, db.AttribBase> res_map) {
					return try_transaction(_sqlc => {
						var ignore_name_flags = ralveto.db.AttribBase.FlagsEnum.IgnorePropertyUserName | ralveto.db.AttribBase.FlagsEnum.IgnorePropertyInternalName;
						var attribs = Search.getAttribs(this, name.Value, name.Internal, null, null,
							(int)ignore_name_flags);
						if(attribs != null) {
							foreach(var attrib in attribs) {
								if(IsRequestInterrupt) {
									break;
								}
								long h = attrib.Hash;
								if(!res_map.ContainsKey(h)) {
									res_map.TryAdd(h, attrib);
								}
							}
						}
						return ResultInfo.Ok;
					});
				}

				public ResultInfo GetAttribsByNameContains(string substring, ConcurrentDictionary<long, db.AttribBase> res_map) {
					// The search text goes through the same transliterator C that ContainsC is
					// given, so both sides are compared in one form.
					substring = Search.icuTransliterator.C(substring);
					return try_transaction(_sqlc => {
						string sql =
							"SELECT a.id AS id, a.category_name AS category_name, a.category_display_name as category_display_name, " +
							"a.name AS name, a.display_name AS display_name, a.value_type AS value_type " +
							"FROM Attrib a WHERE ContainsC(a.display_name, ?) == 1";
						foreach(var row in sqlc.DeferredQuery<db.Attrib>(sql, substring)) {
							if(IsRequestInterrupt) {
								break;
							}
							// Only value types 1 to 10 are offered; types such as 15 and any value
							// of 0 or less are skipped.
							if(row.value_type <= 0 || row.value_type > 10)
								continue;
							long h = row.Hash;
							if(!res_map.ContainsKey(h)) {
								res_map.TryAdd(h, row);
							}
						}
						return ResultInfo.Ok;
					});
				}

				/// <summary>
				/// Collects the distinct values of an attribute across every matching attribute row
				/// for search lists. check_map rejects keys already seen, also from earlier calls,
				/// and res_map gets the new ones, sorted by Value.
				/// </summary>
				public ResultInfo GetAttribValues(db.AttribBase attrib,
					ConcurrentDictionary<long, long> check_map, SortedList<Value, long> res_map) {
					
					return try_transaction(_sqlc => {
						// The value type of the requested attribute is used for every match, not
						// each match's own value_type.
						int value_type = attrib.value_type;
						var attribs = Search.getAttribs(this, attrib, 0, true);
						if(attribs != null && attribs.Count > 0) {
							switch(value_type) {
								case 1: //Flags
								case 3: //Boolean
								case 6: { //Enum
									foreach(var a in attribs) {
										bool table_per_attrib;
										// When a table holds just one attribute, no attrib_id
										// filter is needed; a shared table is filtered by the
										// attribute id.
										string table_name = entityAttribValueTableName(a, out table_per_attrib);

										string sql = table_per_attrib
											? string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav",
												table_name)
											: string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE attrib_id == {1}",
												table_name, a.id);

										foreach(var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql)) {
											if(IsRequestInterrupt) {
												break;
											}
											long value_id = row.value_id;
											// TryAdd both tests and claims the key, so a value_id
											// found under two matching attributes is added once.
											if(check_map.TryAdd(value_id, value_id)) {
												// SortedList is not thread-safe and its Add throws
												// on a duplicate key, so additions are serialized on
												// res_map itself.
												lock(res_map) {
													res_map.Add(new Value(
														(db.AttribBase.ValueType)value_type, row.value_id),
														value_id);
												}
											}
										}
									}
								}
								break;
								case 2: //Double
								case 7: //Integer
								case 8: //DateTime
								case 9: //Point3d
								case 10: { //Vector3d
									foreach(var a in attribs) {
										bool table_per_attrib;
										string table_name = entityAttribValueTableName(a, out table_per_attrib);

										string sql = table_per_attrib
											? string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav",
												table_name)
											: string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE attrib_id == {1}",
												table_name, a.id);

										foreach(var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql)) {
											if(IsRequestInterrupt) {
												break;
											}
											long value_id = row.value_id;
											if(check_map.TryAdd(value_id, value_id)) {
												lock(res_map) {
													res_map.Add(new Value(
														(db.AttribBase.ValueType)value_type,
														new db.DoubleLongUnion { Long = row.value_id }.Double),
														value_id);
												}
											}
										}
									}
								}
								break;
								case 4: //String
								case 5: { //Blob
									foreach(var a in attribs) {
										bool table_per_attrib;
										string table_name0;
										// table_name1 links entities to value ids and table_name0
										// holds the text; they are joined on the value row id.
										string table_name1 = entityAttribValueTableName(a,
											out table_per_attrib, out table_name0);

										string sql = table_per_attrib
											? string.Format("SELECT DISTINCT eav.value_id AS id, v.value as value " +
												"FROM {0} eav INNER JOIN {1} v ON v.id == eav.value_id",
												table_name1, table_name0)
											: string.Format("SELECT DISTINCT eav.value_id AS id, v.value as value " +
												"FROM {0} eav INNER JOIN {1} v ON v.id == eav.value_id WHERE attrib_id == {2}",
												table_name1, table_name0, a.id);

										foreach(var row in sqlc.DeferredQuery<db.ValueString>(sql)) {
											if(IsRequestInterrupt) {
												break;
											}
											// Text values are keyed by a hash of the text, so the
											// same string stored in different value tables is
											// listed once.
											long value_id = (long)vim.Hash.Long(row.value);
											if(check_map.TryAdd(value_id, value_id)) {
												lock(res_map) {
													res_map.Add(new Value(
														(db.AttribBase.ValueType)value_type, row.value),
														value_id);
												}
											}
										}
									}
								}
								break;
							}
						}
						return ResultInfo.Ok;
					});
				}
				
				/// <summary>
				/// Like GetAttribValues, but keeps only values matching substring. How a match is
				/// tested depends on the value type: a literal boolean, an SQL Contains on flags,
				/// the format callback's text for enums and numbers, or ContainsC for strings.
				/// </summary>
				public ResultInfo GetAttribValuesContains(
					db.AttribBase attrib,
					string substring,
					Func<db.AttribBase.ValueType, db.DoubleLongUnion, string> format,
					ConcurrentDictionary<long, long> check_map, SortedList<Value, long> res_map) {

					return try_transaction(_sqlc => {
						int value_type = attrib.value_type;
						var attribs = Search.getAttribs(this, attrib, 0, true);
						if(attribs != null && attribs.Count > 0) {
							switch(value_type) {
								case 3: { //Boolean
									// Only "true" or "1" gives 1; "false", "0" and any other text,
									// for example "yes", leave 0, so such a search returns false
									// values.
									int vt_value = 0;
									if(string.Equals("true", substring, StringComparison.InvariantCultureIgnoreCase))
										vt_value = 1;
									else if(string.Equals("false", substring, StringComparison.InvariantCultureIgnoreCase))
										vt_value = 0;
									else if("0" == substring)
										vt_value = 0;
									else if("1" == substring)
										vt_value = 1;
									foreach(var a in attribs) {
										bool table_per_attrib;
										string table_name = entityAttribValueTableName(a, out table_per_attrib);

										string sql = table_per_attrib
											? string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE value_id == {1}",
												table_name, vt_value)
											: string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE attrib_id == {1} AND value_id == {2}",
												table_name, a.id, vt_value);

										foreach(var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql)) {
											if(IsRequestInterrupt) {
												break;
											}
											long value_id = row.value_id;
											if(check_map.TryAdd(value_id, value_id)) {
												lock(res_map) {
													res_map.Add(new Value(
														(db.AttribBase.ValueType)value_type, row.value_id),
														value_id);
												}
											}
											// With value_id fixed in the query at most one
											// distinct row can come back, so the loop stops after
											// the first.
											break;
										}
									}
								}
								break;
								case 1: { //Flags
									foreach(var a in attribs) {
										bool table_per_attrib;
										string table_name = entityAttribValueTableName(a, out table_per_attrib);

										string sql = table_per_attrib
											? string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE Contains(value_id, ?) == 1",
												table_name)
											: string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE attrib_id == {1} AND Contains(value_id, ?) == 1",
												table_name, a.id);

										foreach(var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql, substring)) {
											if(IsRequestInterrupt) {
												break;
											}
											long value_id = row.value_id;
											if(check_map.TryAdd(value_id, value_id)) {
												lock(res_map) {
													res_map.Add(new Value(
														(db.AttribBase.ValueType)value_type, row.value_id),
														value_id);
												}
											}
										}
									}
								}
								break;
								case 6: { //Enum
									foreach(var a in attribs) {
										bool table_per_attrib;
										string table_name = entityAttribValueTableName(a, out table_per_attrib);

										string sql = table_per_attrib
											? string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav",
												table_name)
											: string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE attrib_id == {1}",
												table_name, a.id);

										foreach(var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql)) {
											if(IsRequestInterrupt) {
												break;
											}
											// When format is null, no filtering is done and every
											// distinct value is added under its raw value_id.
											var dlu = new db.DoubleLongUnion { Long = row.value_id };
											long value_id = row.value_id;
											if(format != null) {
												string resultString = format((db.AttribBase.ValueType)value_type, dlu);
												if(resultString.IndexOf(substring, StringComparison.InvariantCultureIgnoreCase) < 0)
													continue;
												// Matches are keyed by a hash of their formatted
												// text, so values that print the same collapse into
												// one entry; for example, if value 3 prints as
												// "Open" and substring is "pe", it is kept under the
												// hash of "Open".
												value_id = (long)vim.Hash.Long(resultString);
											}
											if(check_map.TryAdd(value_id, value_id)) {
												lock(res_map) {
													res_map.Add(new Value(
														(db.AttribBase.ValueType)value_type, row.value_id),
														value_id);
												}
											}
										}
									}
								}
								break;
								case 2: //Double
								case 7: //Integer
								case 8: //DateTime
								case 9: //Point3d
								case 10: { //Vector3d
									foreach(var a in attribs) {
										bool table_per_attrib;
										string table_name = entityAttribValueTableName(a, out table_per_attrib);

										string sql = table_per_attrib
											? string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav",
												table_name)
											: string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE attrib_id == {1}",
												table_name, a.id);

										foreach(var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql)) {
											if(IsRequestInterrupt) {
												break;
											}
											var dlu = new db.DoubleLongUnion { Long = row.value_id };
											long value_id = row.value_id;
											if(format != null) {
												string resultString = format((db.AttribBase.ValueType)value_type, dlu);
												if(resultString.IndexOf(substring, StringComparison.InvariantCultureIgnoreCase) < 0)
													continue;
												value_id = (long)vim.Hash.Long(resultString);
											}
											if(check_map.TryAdd(value_id, value_id)) {
												lock(res_map) {
													res_map.Add(new Value(
														(db.AttribBase.ValueType)value_type,
														new db.DoubleLongUnion { Long = row.value_id }.Double),
														value_id);
												}
											}
										}
									}
								}
								break;
								case 4: //String
								case 5: { //Blob
									// The substring is changed only for string and blob types, to
									// the transliterated form ContainsC compares with.
									substring = Search.icuTransliterator.C(substring);

									foreach(var a in attribs) {
										bool table_per_attrib;
										string table_name0;
										string table_name1 = entityAttribValueTableName(a,
											out table_per_attrib, out table_name0);

										string sql = table_per_attrib
											? string.Format("SELECT DISTINCT eav.value_id AS id, v.value as value " +
												"FROM {0} eav INNER JOIN {1} v ON v.id == eav.value_id " +
												"WHERE ContainsC(v.value, ?) == 1",
												table_name1, table_name0)
											: string.Format("SELECT DISTINCT eav.value_id AS id, v.value as value " +
												"FROM {0} eav INNER JOIN {1} v ON v.id == eav.value_id WHERE attrib_id == {2} " +
												"AND ContainsC(v.value, ?) == 1",
												table_name1, table_name0, a.id);

										foreach(var row in sqlc.DeferredQuery<db.ValueString>(sql, substring)) {
											if(IsRequestInterrupt) {
												break;
											}
											long value_id = (long)vim.Hash.Long(row.value);
											if(check_map.TryAdd(value_id, value_id)) {
												lock(res_map) {
													res_map.Add(new Value(
														(db.AttribBase.ValueType)value_type, row.value),
														value_id);
												}
											}
										}
									}
								}
								break;
							}
						}
						return ResultInfo.Ok;
					});
				}
				#endregion
				/// <summary>
				/// Returns a value list for each entity id, built attribute by attribute.
				/// userAttribs is read at the same index as attribs, so it must be at least as long
				/// when present. For each attribute, user values are taken first, and an entity
				/// that got one is skipped for the model values of that attribute.
				/// </summary>
				public Dictionary<int, List<AttribValue>> GetQuickAttribValues(
					IReadOnlyList<int> entityIds, IReadOnlyList<db.AttribBase> attribs,
					IReadOnlyList<db.UserAttrib> userAttribs, bool cached, db.AttribBase.FlagsEnum flags
				) {
					// Every id is given an empty list in advance, so the model-value step can add
					// to dic[entity_id] without checks; a repeated id shares one list.
					var dic = new Dictionary<int, List<AttribValue>>(entityIds.Count);
					for(int i = 0; i < entityIds.Count; i++)
						dic[entityIds[i]] = new List<AttribValue>(attribs.Count);
					try_transaction(_sqlc => {
						//frvz_ids - связать с evvirel_ids
						List<long> frvz_ids = null;
						bool[] have_user_props = null;
						if(isExistUserProps && userAttribs != null) {
							// Evvirel ids are resolved once per entity, not per attribute. An id
							// of 0 means the entity has no link, so it gets only model values.
							frvz_ids = new List<long>(entityIds.Count);
							foreach(int entityId in entityIds) 
								frvz_ids.Add(GetEvvirelIdByEntityId(new EntityID(entities_factory_id, entityId)));
							have_user_props = new bool[entityIds.Count];
						}
						// Attributes are the outer loop, so a cached QuickAttrib is built once per
						// matching attribute and reused for all entities.
						for(int iAttrib = 0; iAttrib < attribs.Count; iAttrib++) {
							//вдруг кто-то уже выставил флаг - отмена
							if(IsRequestInterrupt) {
								break;
							}
							//сперва обработка пользовательских атрибутов - они не кешируются
							#region УД Evvirels User Props
							if(isExistUserProps && userAttribs != null && userAttribs[iAttrib] != null) {
								var userAttrib = userAttribs[iAttrib];
								string table_name, table_name_real;
								//получить имя таблицы VALUE_NAME
								if(getTableName(userAttrib, out table_name, out table_name_real)) {
									// Entities without an evvirel link (id 0) are skipped here and
									// fall through to model values.
									for(int j = 0; j < entityIds.Count; j++) {
										if(IsRequestInterrupt) {
											break;
										}
										var frvz_id = frvz_ids[j];
										if(frvz_id != 0) {
											//выполнить запрос
											Value value = GetValue(frvz_id, userAttrib, out long value_id);
											// The user value is stored under attribs[iAttrib], the
											// attribute the caller asked for, not userAttrib.
											if(value == null)
												continue;
											dic[entityIds[j]].Add(new AttribValue(attribs[iAttrib], value));
											have_user_props[j] = true;
										}
									}
								}
							}
							#endregion

							#region УД Unreal Entities 
							// One requested attribute may match several attribute rows; each is
							// read, so an entity can receive more than one value for it.
							var lattrib = Search.getAttribs(this, attribs[iAttrib], (int)flags);
							if(lattrib != null && lattrib.Count > 0) {
								for(int iLAttrib = 0; iLAttrib < lattrib.Count; iLAttrib++) {
									//вдруг кто-то уже выставил флаг - отмена
									if(IsRequestInterrupt) {
										break;
									}
									var attr = lattrib[iLAttrib];
									QuickAttrib quickAttrib = null;
									// With cached set, a QuickAttrib is fetched once before the
									// entity loop; otherwise it is fetched again for each entity.
									if(cached)
										quickAttrib = getQuickAttrib(attr, cached, flags);
									for(int j = 0; j < entityIds.Count; j++) {
										//вдруг кто-то уже выставил флаг - отмена
										if(IsRequestInterrupt) {
											break;
										}
										//если для этого неактора уже есть userProps атрибут - то далее не идти
										if(have_user_props != null ? have_user_props[j] : false)
											continue;
										int entity_id = entityIds[j];
										if(!cached)
											quickAttrib = getQuickAttrib(attr, cached, flags);
										var av = quickAttrib.Get(entity_id);
										if(av != null)
											dic[entity_id].Add(av);
									}
								}
							}
							// have_user_props is set only inside the user block, so it is cleared
							// only when that block could have set it, ready for the next
							// attribute.
							if(isExistUserProps && userAttribs != null && userAttribs[iAttrib] != null) {
								for(int i = 0; i < have_user_props.Length; i++) have_user_props[i] = false;
							}
							#endregion
						}
						return ResultInfo.Ok;
					});
					return dic;
				}
				
				/// <summary>
				/// Narrows common to the values that all this factory's entities in the list share.
				/// Scanning starts at index 1, so entities[0] is never counted; for [x, A, B, C, D]
				/// with A, C and D in this factory, A becomes the first entity and [C, D] the rest.
				/// </summary>
				public void AndCommonAttribValues(AttribValue[] common,
					List<EntityID> entities
				) {
					//количество выбранных неактпоров
					int nEntities = 0;
					int iFirstEntity = -1;
					int[] ientities = null;
					int nall = entities.Count;
					for(int i = 1; i < nall; i++) {
						if(entities[i].FactoryId == EntitiesFactoryId)
							nEntities++;
					}
					if(nEntities == 0)
						return;
					// One entity is the first one and is kept apart; ientities remains null when
					// there is no other.
					nEntities--;
					if(nEntities > 0)
						ientities = new int[nEntities];
					int j = 0;
					for(int i = 1; i < nall; i++) {
						EntityID e = entities[i];
						if(e.FactoryId == EntitiesFactoryId) {
							if(iFirstEntity == -1)
								iFirstEntity = e.IdInFactory;
							else
								ientities[j++] = e.IdInFactory;
						}
					}
					AndCommonAttribValues(common, iFirstEntity, ientities);
				}
				/// <summary>
				/// Narrows common in place: an entry keeps its Value only when every entity has the
				/// same value; otherwise Value becomes null. common is expected to hold the first
				/// entity's values, and entries already null are skipped, so repeated calls only
				/// narrow.
				/// </summary>
				internal void AndCommonAttribValues(AttribValue[] common,
					int iFirstEntity, int[] ientities
				) {
					#region УД EvvirelId перекрестить с EntityId (for RevitPlugin)
					int nEntities = ientities != null ? ientities.Length : 0;
					#endregion
					try_transaction(_sqlc => {
						int commonCount = common.Length;
						//Проверим наличие у выбранных неакторов хотя бы одного пользовательского атрибута
						bool have_user_props = false;
						// Evvirel lookups are made only when at least one non-null user value
						// exists.
						for(int i = 0; i < commonCount; i++) {
							if(common[i].Value != null && common[i].Attrib is db.UserAttrib) {
								have_user_props = true;
								break;
							}
						}
						//получить строку для сравнения данных в таблице свойств Evvirels выбранных неАкторов
						long rvzId = 0;
						long[] RvzIds = null;

						if(have_user_props) {
							#region avoid sqlc.Query in implicit transaction
							// Evvirel ids are resolved once, before the attribute loop, and only
							// when some user value is present. A first id of 0 means no link, and
							// every user value is then cleared.
							rvzId = GetEvvirelIdByEntityId(new EntityID(entities_factory_id, iFirstEntity));
							if(ientities != null) {
								RvzIds = new long[ientities.Length];
								for(int i = 0; i < ientities.Length; i++)
									RvzIds[i] = GetEvvirelIdByEntityId(new EntityID(entities_factory_id, ientities[i]));
							}
							#endregion
						}
						for(int iAttrib = 0; iAttrib < commonCount; iAttrib++) {
							//вдруг кто-то уже выставил флаг - отмена
							if(IsRequestInterrupt) {
								break;
							}
							#region посравнить common
							AttribValue attribValue = common[iAttrib];
							Value fstValue = attribValue.Value;
							// The first entity's stored value is read again and compared by Hash
							// before the remaining entities are counted.
							if(fstValue != null) {
								//вдруг кто-то уже выставил флаг - отмена
								if(IsRequestInterrupt) {
									break;
								}
								if(attribValue.Attrib is db.UserAttrib) {
									#region УД Evvirels User Props
									if(isExistUserProps && getTableName(attribValue.Attrib as db.UserAttrib, out string table_name, out string table_name_real) &&
										rvzId != 0) {
										//выполнить запрос

										//первое значение
										Value value = GetValue(rvzId, attribValue.Attrib as db.UserAttrib, out long value_id);
										// For user values, the count query is built from format
										// arguments 0 and 2 only: the table name and value_id.
										if(value == null || value.Hash != fstValue.Hash) {
											attribValue.Value = null;
										} else if(RvzIds != null) {
											//число акторов
											int nentities = RvzIds.Length;
											//остальные значения
											string sqls = string.Format(
												"SELECT COUNT(*) " +
												"FROM {0} AS rv " +
												"WHERE rv.evvirel_id IN (SELECT value FROM json_each(?)) " +
												"AND rv.value_id == {2}",
												table_name, nentities, value_id);
											//now do not check ALL entities, only entities in RvzIds
											sqlc.ExecuteCustom(null, (user_data, statementHandle) => {
												// The ids go to json_each as one JSON array text.
												int ret = SQLite3.BindText(statementHandle, 1, "[" + string.Join(",", RvzIds) + "]", -1, IntPtr.Zero);
												// COUNT must equal the number of other entities, for
												// example 2 for ids [11,12] bound as "[11,12]";
												// fewer matching rows clears the value. If the step
												// returns no row, the value is kept.
												if(SQLite3.Step(statementHandle) == SQLite3.Result.Row) {
													int n = SQLite3.ColumnInt(statementHandle, 0);
													if(n != nentities) {
														attribValue.Value = null;
													}
												}
											}, sqls);
										}
									} else {
										// Cleared when user properties are unavailable, the table
										// is not found, or the first entity has no evvirel link.
										attribValue.Value = null;
									}
									#endregion
								} else {
									#region УД Unreal Entities
									// The first matching attribute row is used for every entity.
									var attribs = Search.getAttribs(this, attribValue.Attrib, 0, true);
									if(attribs != null && attribs.Count > 0) {
										long value_id;
										db.Attrib atrb = attribs[0];
										Value value = GetValue(iFirstEntity, atrb, out value_id);
										if(value == null || value.Hash != fstValue.Hash) {
											attribValue.Value = null;
										} else if(ientities != null) {
											//hack - делаем запрос не по всем ентити к-ые в базе, а только по выбранным
											int nentities = ientities.Length;
											string sqls = null;
											bool table_per_attrib;
											string table_name0, table_name1;
											// The fourth output, table_name1, is used as the index
											// name in INDEXED BY, so the query fails if that index
											// does not exist.
											string table_name = entityAttribValueTableName(atrb, out table_per_attrib, out table_name0, out table_name1);
											// Per-attribute tables need no attrib_id filter;
											// shared tables add one with format argument 4.
											if(table_per_attrib) {
												//200430 - стоит индекс на entity_id
												sqls = string.Format(
													"SELECT COUNT(*) " +
													"FROM {0} AS eav INDEXED BY {1} " +
													"WHERE eav.entity_id IN (SELECT value FROM json_each(?)) " +
													"AND eav.value_id == {3}",
													table_name, table_name1, nentities, value_id);
											} else {
												sqls = string.Format(
													"SELECT COUNT(*) " +
													"FROM {0} AS eav INDEXED BY {1} " +
													"WHERE eav.entity_id IN (SELECT value FROM json_each(?)) " +
													"AND eav.value_id == {3} " +
													"AND eav.attrib_id == {4}",
													table_name, table_name1, nentities, value_id, atrb.id);
											}
											// The entity ids go to json_each as one bound JSON
											// array, so the SQL text does not grow with the
											// selection.
											sqlc.ExecuteCustom(null, (user_data, statementHandle) => {
												// The ids go to json_each as one JSON array text.
												int ret = SQLite3.BindText(statementHandle, 1, "[" + string.Join(",", ientities) + "]", -1, IntPtr.Zero);
												if(SQLite3.Step(statementHandle) == SQLite3.Result.Row) {
													int n = SQLite3.ColumnInt(statementHandle, 0);
													if(n != nentities) {
														attribValue.Value = null;
													}
												}
											}, sqls);
										}
									} else {
										// An attribute that no longer resolves to any row is
										// treated as not shared.
										attribValue.Value = null;
									}
									#endregion
								}
							}
							#endregion
						}
						return ResultInfo.Ok;
					});
				}

				/// <summary>
				/// Returns null when nothing is selected, else the first selected entity's values
				/// narrowed by all others; interruption or a single selection skips narrowing.
				/// </summary>
				public AttribValue[] GetCommonAttribValuesForSelected() {
					int nEntities = IsSelectedStates.CachedCountSetted;
					if(nEntities == 0)
						return null;
					// Selection bits are read from index 1, so bit 0 never names an entity.
					int iFirstEntity = IsSelectedStates.NextSetBit(1);
					AttribValue[] common = GetAttribValues(iFirstEntity).ToArray();
					if(!IsRequestInterrupt && nEntities > 1)
						AndCommonAttribValuesForSelected(common);
					return common;
				}
				/// <summary>
				/// Splits the selection into the first entity and the rest, then narrows common
				/// through the shared overload.
				/// </summary>
				public void AndCommonAttribValuesForSelected(AttribValue[] common) {
					int nEntities = IsSelectedStates.CachedCountSetted;
					if(nEntities == 0)
						return;
					int iFirstEntity = -1;
					int[] ientities = null;
					// ientities is sized from CachedCountSetted, which must match the number of
					// set bits from index 1 on for the fill below to fit.
					nEntities--;
					if(nEntities > 0)
						ientities = new int[nEntities];
					int j = 0;
					// NextSetBit returns a negative value when no further bit is set, which ends
					// the loop.
					for(int i = IsSelectedStates.NextSetBit(1); i >= 0; i = IsSelectedStates.NextSetBit(i + 1)) {
						if(iFirstEntity == -1)
							iFirstEntity = i;
						else
							ientities[j++] = i;
					}

					// ientities is null for a single selected entity, and only the first-entity
					// check then runs.
					AndCommonAttribValues(common, iFirstEntity, ientities);
				}
			}
		}
	}
}

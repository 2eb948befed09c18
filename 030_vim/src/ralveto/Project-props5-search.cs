/*
 * Evaluates a PropertyCondition against user attributes and writes matching entities into an
 * ArrayStates. doUserPropertyCondition dispatches on the condition's Test to attribute presence,
 * equality, ordering, contains and wildcard helpers. The ordering, contains and wildcard helpers
 * loop over the attributes, stop early when the connection reports an interrupted request, and
 * skip attributes that have no tables or an undefined value type. For each remaining attribute
 * they pass executeCustom a SELECT that joins the entity-value table with the attribute's value-id
 * table, plus a WHERE fragment with one ? placeholder.
 */
namespace ralveto
{
	public partial class Project : System.IDisposable
	{
		// partial class
		public partial class Props5
		{
			public partial class Search
			{
				#region doUserAttribCondition

				private void doUserCompare(
					ArrayStates states, DBConnection dbc,
					System.Collections.Generic.List<db.UserAttrib> attribs,
					PropertyCondition condition)
				{
					// Only the four ordering tests produce a sign; any other test returns without
					// running a query.
					string sign = "";
					switch (condition.Test)
					{
						case PropertyCondition.TestEnum.greater_equal:
							sign = ">="; break;
						case PropertyCondition.TestEnum.greater_than:
							sign = ">"; break;
						case PropertyCondition.TestEnum.less_equal:
							sign = "<="; break;
						case PropertyCondition.TestEnum.less_than:
							sign = "<"; break;
						default: return;
					}
					foreach (db.UserAttrib attrib in attribs)
					{
						if (dbc.IsRequestInterrupt) break;
						if (!dbc.getTableName(attrib, out var valueIDsTable, out var valuesTable))
							continue;
						if (!System.Enum.IsDefined(typeof(db.AttribBase.ValueType), attrib.value_type))
							continue;
						switch ((db.AttribBase.ValueType)attrib.value_type)
						{
							// Int64 values are compared on rv.value_id as it stands, while the
							// double types pass it through LasD first.
							case db.AttribBase.ValueType.Int64:
								executeCustom(states, dbc, condition,
									"SELECT eav.entity_id AS entity_id"
									+ " FROM " + dbc.evvirelIdTableName + " eav"
									+ " INNER JOIN " + valueIDsTable + " rv"
									+ " ON eav.value_id == rv.evvirel_id"
									+ " WHERE",
									"rv.value_id " + sign + " ?");
								break;
							case db.AttribBase.ValueType.Double:
							case db.AttribBase.ValueType.DoubleLength:
							case db.AttribBase.ValueType.DoubleAngle:
							case db.AttribBase.ValueType.DoubleArea:
							case db.AttribBase.ValueType.DoubleVolume:
								executeCustom(states, dbc, condition,
									"SELECT eav.entity_id AS entity_id"
									+ " FROM " + dbc.evvirelIdTableName + " eav"
									+ " INNER JOIN " + valueIDsTable + " rv"
									+ " ON eav.value_id == rv.evvirel_id"
									+ " WHERE",
									"LasD(rv.value_id) " + sign + " ?");
								break;
							default:
								break;
						}
					}
				}

				private void doUserContains(
					ArrayStates states, DBConnection dbc,
					System.Collections.Generic.List<db.UserAttrib> attribs,
					PropertyCondition condition)
				{
					foreach (db.UserAttrib attrib in attribs)
					{
						if (dbc.IsRequestInterrupt) break;
						if (!dbc.getTableName(attrib, out var valueIDsTable, out var valuesTable))
							continue;
						if (!System.Enum.IsDefined(typeof(db.AttribBase.ValueType), attrib.value_type))
							continue;
						switch ((db.AttribBase.ValueType)attrib.value_type)
						{
							case db.AttribBase.ValueType.DisplayString:
							case db.AttribBase.ValueType.IdentifierString:
								// The SQL function name comes from sqlFuncContainsName for the
								// condition's flags; the extra join on the values table is needed
								// so the string v.value can be read.
								string call = sqlFuncContainsName(condition.Flags) + "(v.value, ?) == 1";
								executeCustom(states, dbc, condition,
									"SELECT eav.entity_id AS entity_id"
									+ " FROM " + dbc.evvirelIdTableName + " eav"
									+ " INNER JOIN " + valueIDsTable + " rv"
									+ " ON eav.value_id == rv.evvirel_id"
									+ " INNER JOIN " + valuesTable + " v"
									+ " ON v.id == rv.value_id"
									+ " WHERE",
									call);
								break;
							default:
								break;
						}
					}
				}

				private void doUserWildcard(
					ArrayStates states, DBConnection dbc,
					System.Collections.Generic.List<db.UserAttrib> attribs,
					PropertyCondition condition)
				{
					foreach (db.UserAttrib attrib in attribs)
					{
						if (dbc.IsRequestInterrupt) break;
						if (!dbc.getTableName(attrib, out var valueIDsTable, out var valuesTable))
							continue;
						if (!System.Enum.IsDefined(typeof(db.AttribBase.ValueType), attrib.value_type))
							continue;
						switch ((db.AttribBase.ValueType)attrib.value_type)
						{
							case db.AttribBase.ValueType.DisplayString:
							case db.AttribBase.ValueType.IdentifierString:
								// Same query shape as contains, with the function name chosen by
								// sqlFuncWildcardName.
								string call = sqlFuncWildcardName(condition.Flags) + "(v.value, ?) == 1";
								executeCustom(states, dbc, condition,
									"SELECT eav.entity_id AS entity_id"
									+ " FROM " + dbc.evvirelIdTableName + " eav"
									+ " INNER JOIN " + valueIDsTable + " rv"
									+ " ON eav.value_id == rv.evvirel_id"
									+ " INNER JOIN " + valuesTable + " v"
									+ " ON v.id == rv.value_id"
									+ " WHERE",
									call);
								break;
							default:
								break;
						}
					}
				}

				private void doUserPropertyCondition(ArrayStates states, DBConnection dbc, PropertyCondition condition)
				{
					var attribs = condition.userAttribs;
					// With no cached user attributes the states are left untouched.
					if (attribs == null) return;
					// The real condition depends on the type of the condition.
					ArrayStates temp = null;
					switch (condition.Test)
					{
						case PropertyCondition.TestEnum.attrib:
						case PropertyCondition.TestEnum.prop:
							doUserAttrib(states, dbc, attribs);
							break;
						case PropertyCondition.TestEnum.no_attrib:
							doUserAttrib(states, dbc, attribs);
							break;
						case PropertyCondition.TestEnum.no_prop:
							// The category attributes are searched into states and the property
							// attributes into a pooled temporary; XOR keeps entities found by
							// exactly one of the two, and the temporary goes back to the pool.
							var attribsCategory = condition.userAttribsCategory;
							if (attribsCategory == null) return;
							doUserAttrib(states, dbc, attribsCategory);
							temp = dbc.poolArrayStates.Get();
							doUserAttrib(temp, dbc, attribs);
							states.XOR(temp);
							dbc.poolArrayStates.Put(temp);
							break;
						case PropertyCondition.TestEnum.equals:
							doUserEquals(states, dbc, attribs, condition);
							break;
						case PropertyCondition.TestEnum.not_equals:
							doUserEquals(states, dbc, attribs, condition, true);
							break;
						case PropertyCondition.TestEnum.less_than:
						case PropertyCondition.TestEnum.less_equal:
						case PropertyCondition.TestEnum.greater_equal:
						case PropertyCondition.TestEnum.greater_than:
							doUserCompare(states, dbc, attribs, condition);
							break;
						case PropertyCondition.TestEnum.contains:
							doUserContains(states, dbc, attribs, condition);
							break;
						case PropertyCondition.TestEnum.wildcard:
							doUserWildcard(states, dbc, attribs, condition);
							break;
						// A never test leaves the states unchanged.
						case PropertyCondition.TestEnum.never:
							break;
					}
				}
				#endregion
			}
		}
	}
}

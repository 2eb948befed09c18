/*
 * Implements a bitset of entity states and the SQL-driven search steps that fill it. ArrayStates
 * packs one bit per entity id into 64-bit words, with range tests, counts and whole-array logical
 * operations, and PoolArrayStates recycles arrays of one fixed size. Search finds Attrib rows by
 * name and value type with getAttribs. The do* methods then query the entity-attribute-value
 * tables for each attribute, and executeCustom and actionCustomQuery set the bit of every returned
 * entity_id in the target ArrayStates. The connection's IsRequestInterrupt flag is polled between
 * attributes and between rows, so a stopped search can leave a partly filled array.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SQLite;
using System.IO.Compression;
using amazon.lib;
using vim;
using System.Net.Http;
using System.Linq;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Reflection;

namespace ralveto
{
	public partial class Project : IDisposable
	{
		public partial class Props5
		{
			public partial class ArrayStates
			{
				/// <summary>
				/// Tests the half-open range [from,to) and returns false for an empty range or one
				/// past Count. C# masks a long shift count to its low 6 bits, so -1L &lt;&lt; from
				/// keeps bits from from%64 upward and (1L &lt;&lt; to)-1 keeps bits below to%64.
				/// For example, from=3 and to=10 give a mask of bits 3..9 in word 0.
				/// </summary>
				public bool AllAreSet(int from,int to)
				{
					if (to <= from) return false;
					if (to > Count) return false;

					uint i = ((uint)from)>>6;
					// The word index of to can equal Count>>6, and that word still exists because
					// the constructor allocates (Count>>6)+1 words.
					uint e = ((uint)to)>>6;

					if (i == e) 
					{
						long mask = ((-1L << from)) & (((long)1L << to)-1);
						return ((bits[e] & mask) == mask);
					}

					long mask1 = ((- 1L << from));
					if ((bits[i] & mask1) != mask1) return false;
					// When to is a multiple of 64, this mask is 0, so the last word is never
					// tested and only the words before it count.
					var mask2 = (((long)1L << to)-1);
					if ((bits[e] & mask2) != mask2) return false;
					// The whole words strictly between the first and last must be all ones.
					for (int j = (int)(i+1);j < e;++j) if (bits[j] != -1L) return false;
					return true;
				}

				/// <summary>
				/// Checks whether every bit set in this array within [from,to) is also set in
				/// other, which makes it a subset test. An empty or out-of-range request returns
				/// true, because there is then nothing to contradict the test. The masks are built
				/// the same way as in AllAreSet.
				/// </summary>
				public bool IsAllSettedAreOther(ArrayStates other,int from,int to)
				{
					if (to <= from) return true;
					if (to > Count) return true;

					uint i = ((uint)from)>>6;
					uint e = ((uint)to)>>6;

					if (i == e) 
					{
						long mask = ((-1L << from)) & (((long)1L << to)-1);
						return ((bits[e]&other.bits[e]&mask) == (bits[e]&mask));
					}


					long mask1 = ((- 1L << from));
					if ((bits[i]&other.bits[i]&mask1) != (bits[i]&mask1)) return false;

					var mask2 = (((long)1L << to)-1);
					if ((bits[e]&other.bits[e]&mask2) != (bits[e]&mask2)) return false;
					for (int j = (int)(i+1);j < e;++j) if ((bits[j]&other.bits[j]) != bits[j]) return false;
					return true;
				}

				/// <summary>
				/// Counts the set bits by parallel summing: first pairs, then nibbles, then bytes,
				/// then the two 32-bit halves, then the 16-bit halves. Every mask clears the top
				/// bit, so the sign fill from an arithmetic &gt;&gt; never reaches a sum. Zero and
				/// all-ones return at once.
				/// </summary>
				private int countSetted(long x)
				{
					if (x == 0L) return 0;
					if (x == -1L) return 64;

					x = (x & 0x5555555555555555L) + ((x >> 1) & 0x5555555555555555L);
					x = (x & 0x3333333333333333L) + ((x >> 2) & 0x3333333333333333L);
					x = (x & 0x0f0f0f0f0f0f0f0fL) + ((x >> 4) & 0x0f0f0f0f0f0f0f0fL);
					// By this step each byte holds a count of at most 8, so x is non-negative and
					// x >> 32 brings the high byte counts down to add to the low ones.
					uint xx = (uint)x + (uint)(x >> 32);
					xx = (xx & 0x00ff00ff) + ((xx >> 8) & 0x00ff00ff);
					return (int)((xx & 0xffff) + (xx >> 16));
				}

				/// <summary>
				/// Counts the set bits in [from,to). Unlike AllAreSet, a to past Count is clamped
				/// to Count instead of rejected, and an empty range gives 0.
				/// </summary>
				public int GetCountSetted(int from,int to)
				{
					if (to > Count) to = Count;
					if (to <= from) return 0;

					uint i = ((uint)from)>>6;
					uint e = ((uint)to)>>6;

					if (i == e) return countSetted(bits[e] & ((-1L << from) & (((long)1L << to)-1)));

					int rv = countSetted(bits[i] & (-1L << from));
					rv += countSetted(bits[e] & (((long)1L << to)-1));
					for (int j = (int)(i+1);j < e;++j) rv += countSetted(bits[j]);
					return rv;
				}

				/// <summary>
				/// Flips every word, including the padding bits above Count in the last word. The
				/// Count-bounded readers never look at those bits.
				/// </summary>
				public void Invert()
				{
					var c = bits.Length;
					for (int i = 0;i < c;++i) bits[i] = ~bits[i];
				}

				public void Reset()
				{
					var c = bits.Length;
					for (int i = 0;i < c;++i) bits[i] = 0L;
				}

				public void Set()
				{
					var c = bits.Length;
					for (int i = 0;i < c;++i) bits[i] = -1L;
				}

				/// <summary>
				/// XOR, OR, AND, AND_XOR and Set(other) all loop over this array's word count, so
				/// other must have at least as many words.
				/// </summary>
				public void XOR(ArrayStates other)
				{
					var c = bits.Length;
					for (int i = 0;i < c;++i) bits[i] ^= other.bits[i];
				}
				public void OR(ArrayStates other)
				{
					var c = bits.Length;
					for (int i = 0;i < c;++i) bits[i] |= other.bits[i];
				}
				public void AND(ArrayStates other)
				{
					var c = bits.Length;
					for (int i = 0;i < c;++i) bits[i] &= other.bits[i];
				}
				/// <summary>
				/// Clears each bit of this array that is set in other, giving this &amp; ~other.
				/// For example, words 1101 and 0101 give 1000.
				/// </summary>
				public void AND_XOR(ArrayStates other)
				{
					var c = bits.Length;
					for (int i = 0;i < c;++i) bits[i] ^= (bits[i]&other.bits[i]);
				}
				public void Set(ArrayStates other)
				{
					var c = bits.Length;
					for (int i = 0;i < c;++i) bits[i] = other.bits[i];
				}

				/// <summary>
				/// A count below 1 becomes 1. Words are (count&gt;&gt;6)+1, so count 64 allocates 2
				/// words and count 63 allocates 1.
				/// </summary>
				public ArrayStates(int count)
				{
					if (count < 1) count = 1;
					Count = count;
					uint ii = ((uint)count)>>6;
					bits = new long[ii+1];
				}

				/// <summary>
				/// A null array becomes a proto with Count 0 and no bits. Otherwise Count, a copy
				/// of the words and the given factory id are stored.
				/// </summary>
				public static vim.ArrayStates ConvertToProto(ArrayStates states,int idInFactory = 0)
				{
					if (states != null)
					{
						return new vim.ArrayStates{ Count = states.Count,Bits = new List<long>(states.bits)
							, IdInFactory = idInFactory};
					}
					
					return new vim.ArrayStates{ Count = 0 };
				}

				/// <summary>
				/// Null maps back to null.
				/// </summary>
				public static ArrayStates ConvertFromProto(vim.ArrayStates proto)
				{
					if (proto == null) return null;
					
					return new ArrayStates(proto);
				}

				/// <summary>
				/// The word array is sized from the proto's Bits list, not recomputed from Count,
				/// so the array keeps whatever word count was serialized.
				/// </summary>
				private ArrayStates(vim.ArrayStates proto)
				{
					this.Count = proto.Count;
					bits = new long[proto.Bits.Count];
					for (int i = 0;i < proto.Bits.Count;++i)
					{
						this.bits[i] = proto.Bits[i];
					}
				}

				/// <summary>
				/// Caches the word index and mask of the last index looked up in one array, so the
				/// same bit can then be tested cheaply in other arrays of the same layout. This is
				/// a mutable struct, so both IsSet calls must be made on the same variable; a copy
				/// keeps its own cache.
				/// </summary>
				public struct IsSetBuffer
				{
					private int i;
					private long mask;
					private bool enable;
					private ArrayStates states;

					/// <summary>
					/// An index at or past Count disables the cache and returns false, so a
					/// following IsSet(other) also returns false.
					/// </summary>
					public bool IsSet(int indx)
					{
						if (indx >= states.Count) 
						{
							enable = false;
							return false;
						}

						enable = true;
						i = indx/64;
						// The shift uses indx%64, which is the bit position within word i; for
						// example, index 70 gives word 1 and bit 6.
						mask = 1L << indx;
						return (states.bits[i] & mask) != 0;
					}

					/// <summary>
					/// Reuses the index and mask from the last IsSet(int) call. It returns false if
					/// that call was out of range or no call has been made yet.
					/// </summary>
					public bool IsSet(ArrayStates other)
					{
						if (!enable) 
						{
							return false;
						}
						return (other.bits[i] & mask) != 0;
					}

					public IsSetBuffer(ArrayStates states)
					{
						this.i = 0;this.mask = 0;this.enable = false;this.states = states;
					}
				}
			}

			/// <summary>
			/// Keeps released ArrayStates of one bit count for reuse. Get takes the most recently
			/// put array and zeroes it, or allocates a new array of BitsCount bits when the pool is
			/// empty.
			/// </summary>
			public class PoolArrayStates
			{
				private int count;
				private List<ArrayStates> list = new List<ArrayStates> {  };

				public int BitsCount { get => count; }

				public ArrayStates Get()
				{
					int ct = list.Count;
					if (ct > 0)
					{
						var rv = list[ct-1];
						list.RemoveAt(ct-1);
						rv.Reset();
						return rv;
					}

					return new ArrayStates(count);
				}

				/// <summary>
				/// Adds the array as given, without checking its size or whether it is already
				/// pooled.
				/// </summary>
				public void Put(ArrayStates array)
				{
					list.Add(array);
				}

				/// <summary>
				/// Drops every pooled array; Get will allocate fresh ones afterwards.
				/// </summary>
				public void Reset()
				{
					list.Clear();
				}

				public int Size { get { return list.Count; } }

				public PoolArrayStates(int count)
				{
					this.count = count;
				}
			}

			/// <summary>
			/// Identifies an entity by a factory id and an id within that factory. The pair (0,0)
			/// is Empty, and IsValid requires both parts to be non-negative.
			/// </summary>
			public struct EntityID : IEquatable<EntityID>
			{
				private int factory_id;
				private int id_in_factory;
				public int FactoryId { get { return factory_id; } }
				public int IdInFactory { get { return id_in_factory; } }
				public bool IsEmpty { get { return factory_id == 0 && id_in_factory == 0; } }
				public bool IsValid { get { return factory_id >= 0 && id_in_factory >= 0; } }

				public bool Equals(EntityID other)
				{
					return other.factory_id == this.factory_id && other.id_in_factory == this.id_in_factory;
				}

				/// <summary>
				/// Starts from a fixed constant and, for each field in turn, multiplies by a fixed
				/// odd constant and then XORs in the field, with unchecked wrap-around on overflow.
				/// Because the fields are mixed in order, (1,2) and (2,1) hash differently.
				/// </summary>
				public override int GetHashCode()
				{
					int rv = unchecked((int)2166136261);
					rv = unchecked((rv * 16777619) ^ this.factory_id);
					rv = unchecked((rv * 16777619) ^ this.id_in_factory);
					return rv;
				}

				public static readonly EntityID Empty = new EntityID(0,0);

				public EntityID(int factory_id,int id_in_factory,int dbg_right = 0)
				{
					this.factory_id = factory_id; this.id_in_factory = id_in_factory;
				}
			}

			/// <summary>
			/// Pairs an EntityID with a display name. Empty and AllModels share the empty id and
			/// differ only in Name (null versus the fixed title), so the name alone decides which
			/// of the two a value is.
			/// </summary>
			public struct EntityIdNamed : IEquatable<EntityIdNamed>
			{
                private const string All_MODELS_TITLE = "All models";
                public static readonly EntityIdNamed Empty = new EntityIdNamed(EntityID.Empty,null);
                public static readonly EntityIdNamed AllModels = new EntityIdNamed(EntityID.Empty,All_MODELS_TITLE);
                public EntityID EntityId { get; private set; }
                public string Name { get; private set; }

                public EntityIdNamed(EntityID EntityId,string Name)
                {
                    this.EntityId = EntityId; this.Name = Name;
                }

                /// <summary>
                /// String.Equals compares the names ordinally and treats two nulls as equal.
                /// </summary>
                public bool Equals(EntityIdNamed other)
                {
                    return other.EntityId.Equals(EntityId) && String.Equals(other.Name,Name);
                }

                public bool IsEmpty { get => Equals(Empty); }
                public bool IsAllModels { get => Equals(AllModels); }
            }
		
            public partial class Search
            {
                public Action<ArrayStates, DBConnection, SectionBoxCondition> DoSectionBoxCondition;
                
                /// <summary>
                /// Machine epsilon, 2^-52. MachineDoubleEpsilonS holds the same value in decimal so
                /// it can be spliced into SQL text.
                /// </summary>
                public const double MachineDoubleEpsilon = 2.22044604925032E-16;//0x1.0p-52

                private const string MachineDoubleEpsilonS = "0.000000000000000222044604925032";

                /// <summary>
                /// Converts a condition to its proto form by filling the single field that matches
                /// its runtime type. The checks run in the order written and the first match wins,
                /// so a type deriving from a later-listed type is taken by the earlier check. An
                /// unknown type yields null.
                /// </summary>
                private static SearchProto.Condition create(Condition c,bool forMarkerSearchSet = false)
                {
                    SearchProto.Condition rv = new SearchProto.Condition();

                    // SetCondition ---------------------------
                    if (c is SetCondition)
                    {
                        rv.set_cond = (c as SetCondition).create(forMarkerSearchSet);
                    }
                    else
                    // PropertyCondition ---------------------------
                    if (c is PropertyCondition)
                    {
                        rv.prop_cond = (c as PropertyCondition).create();
                    }
                    else
                    // SectionBoxCondition ---------------------------
                    if (c is SectionBoxCondition)
                    {
                        rv.box_cond = (c as SectionBoxCondition).create();
                    }
                    else
                    // SmartSelectionCondition ------------------------------------------------------------------------------
                    if (c is SmartSelectionCondition)
                    {
                        rv.smart_selection_cond = (c as SmartSelectionCondition).create(forMarkerSearchSet);
                    }
                    else
                    if (c is SelectionCondition)
                    {
                    	rv.selection_cond = (c as SelectionCondition).create();
                    }
                    else return null;

                    return rv;
                }

                /// <summary>
                /// Reverses the conversion above, taking the first non-null field in the same
                /// order. A message with no field set yields null.
                /// </summary>
                private static Condition create(SearchProto.Condition s)
                {
                    if (s.set_cond != null) 
                    {
                        return new SetCondition(s.set_cond);
                    }
                    
                    if (s.prop_cond != null)
                    {
                        return new PropertyCondition(s.prop_cond);
                    }
                    
                    if (s.box_cond != null)
                    {
                        return new SectionBoxCondition(s.box_cond);
                    }

                    var sm = s.smart_selection_cond;
                    if (sm != null)
                    {
                        return new SmartSelectionCondition(sm);
                    }

                    if (s.selection_cond != null)
                    {
                        return new SelectionCondition(s.selection_cond);
                    }
                    
                    return null;
                }

                /// <summary>
                /// Looks up Attrib rows matching the name fields of att. Each name field is
                /// filtered unless its Ignore flag is set, and a null or empty value matches only
                /// NULL in the table. The WHERE clause starts with the always-true 1, so every
                /// filter can begin with AND. A value_type of 0 means any type. isShort fetches
                /// only id, value_type, table_num and one_attrib_in_table. The result is null if
                /// the request is interrupted before or after the query.
                /// </summary>
                public static List<db.Attrib> getAttribs(DBConnection dbc,db.AttribBase att,int iflags,bool isShort = false)
                {
                    if (dbc.IsRequestInterrupt) return null;
                    
                    StringBuilder query = null;
                    
                    if (isShort) query = new StringBuilder("SELECT at.id AS id, at.value_type AS value_type, at.table_num AS table_num, at.one_attrib_in_table AS one_attrib_in_table FROM Attrib at WHERE ");
                    else
                    query = new StringBuilder("SELECT at.id AS id, at.value_type AS value_type, at.table_num AS table_num, at.one_attrib_in_table AS one_attrib_in_table, at.category_name AS category_name, at.category_display_name AS category_display_name, at.name AS name, at.display_name AS display_name  FROM Attrib at WHERE ");
                    
                    db.AttribBase.FlagsEnum flags = (db.AttribBase.FlagsEnum)iflags;
                    
                    List<object> args = new List<object>();
                    
                    query.Append(" 1 ");
                    if ((flags & db.AttribBase.FlagsEnum.IgnoreCategoryInternalName) == 0) {
                        if (String.IsNullOrEmpty(att.category_name)) query.Append(" AND at.category_name IS NULL ");
                        else
                        {
                            query.Append(" AND at.category_name == ? ");
                            args.Add(att.category_name);
                        }
                    }
                    
                    if ((flags & db.AttribBase.FlagsEnum.IgnoreCategoryUserName) == 0) {
                        if (String.IsNullOrEmpty(att.category_display_name)) query.Append(" AND at.category_display_name IS NULL ");
                        else
                        {
                            query.Append(" AND at.category_display_name == ? ");
                            args.Add(att.category_display_name);
                        }
                    }
                    
                    if ((flags & db.AttribBase.FlagsEnum.IgnorePropertyInternalName) == 0) {
                        if (String.IsNullOrEmpty(att.name)) query.Append(" AND at.name IS NULL ");
                        else
                        {
                            query.Append(" AND at.name == ? ");
                            args.Add(att.name);
                        }
                    }
                    
                    if ((flags & db.AttribBase.FlagsEnum.IgnorePropertyUserName) == 0) {
                        if (String.IsNullOrEmpty(att.display_name)) query.Append(" AND at.display_name IS NULL ");
                        else
                        {
                            query.Append(" AND at.display_name == ? ");
                            args.Add(att.display_name);
                        }
                    }
                    
                    if (att.value_type != 0)
                    {
                        query.Append(" AND at.value_type == ? ");
                        args.Add(att.value_type);
                    }
                    
                    // For example, when only the two category flags are set, and att has name
                    // "Width" and an empty display name, the query ends in WHERE 1 AND at.name ==
                    // ? AND at.display_name IS NULL, with the argument "Width".
                    var rv = dbc.sqlc.Query<db.Attrib>(query.ToString(),args.ToArray());
                    return dbc.IsRequestInterrupt ? null : rv;
                }

                
                /// <summary>
                /// Same lookup as the overload above but with the fields passed separately. Here
                /// filters counts the name filters added, and AND is written only between them.
                /// </summary>
                public static List<db.Attrib> getAttribs(DBConnection dbc,string category_display_name,string category_name,
                    string display_name,string name,int iflags,bool isShort = false,int value_type = 0)
                {
                    if (dbc.IsRequestInterrupt) return null;

                    StringBuilder query = null;
                    
                    if (isShort) query = new StringBuilder("SELECT at.id AS id, at.value_type AS value_type, at.table_num AS table_num, at.one_attrib_in_table AS one_attrib_in_table FROM Attrib at WHERE ");
                    else
                    query = new StringBuilder("SELECT at.id AS id, at.value_type AS value_type, at.table_num AS table_num, at.one_attrib_in_table AS one_attrib_in_table, at.category_name AS category_name, at.category_display_name AS category_display_name, at.name AS name, at.display_name AS display_name  FROM Attrib at WHERE ");
                    
                    db.AttribBase.FlagsEnum flags = (db.AttribBase.FlagsEnum)iflags;

                    List<object> args = new List<object>();

                    int filters = 0;

                    if ((flags & db.AttribBase.FlagsEnum.IgnoreCategoryUserName) == 0) {
                        if (String.IsNullOrEmpty(category_display_name))
                        {
                            query.Append(" at.category_display_name IS NULL ");
                        }
                        else
                        {
                            query.Append(" at.category_display_name == ? ");
                            args.Add(category_display_name);
                        }
                        ++filters;
                    }

                    if ((flags & db.AttribBase.FlagsEnum.IgnoreCategoryInternalName) == 0) { 
                        if (filters > 0) query.Append(" AND ");
                        if (String.IsNullOrEmpty(category_name))
                        {
                            query.Append(" at.category_name IS NULL ");
                        }
                        else
                        {
                            query.Append(" at.category_name == ? ");
                            args.Add(category_name);
                        }
                        ++filters;
                    }

                    if ((flags & db.AttribBase.FlagsEnum.IgnorePropertyUserName) == 0) {
                        if (filters > 0) query.Append(" AND ");
                        if (String.IsNullOrEmpty(display_name))
                        {
                            query.Append(" at.display_name IS NULL ");
                        }
                        else
                        {
                            query.Append(" at.display_name == ? ");
                            args.Add(display_name);
                        }
                        ++filters;
                    }

                    if ((flags & db.AttribBase.FlagsEnum.IgnorePropertyInternalName) == 0) {
                        if (filters > 0) query.Append(" AND ");
                        if (String.IsNullOrEmpty(name))
                        {
                            query.Append(" at.name IS NULL ");
                        }
                        else
                        {
                            query.Append(" at.name == ? ");
                            args.Add(name);
                        }
                        ++filters;
                    }

                    // The value_type filter does not increase filters.
                    if (value_type != 0)
                    {
                        if (filters > 0) query.Append(" AND ");
                        query.Append(" at.value_type == ? ");
                        args.Add(value_type);
                    }
                    
                    // When all four name filters are ignored, the method returns null without
                    // querying, even if value_type was given.
                    if (filters == 0) return null;

                    var rv = dbc.sqlc.Query<db.Attrib>(query.ToString(),args.ToArray());
                    return dbc.IsRequestInterrupt ? null : rv;
                }

                /// <summary>
                /// Marks every entity that has any value for each attribute, whatever that value
                /// is. When the table holds a single attribute, no attrib_id filter is needed, so
                /// the whole table is read.
                /// </summary>
                private void doAttrib(ArrayStates states,DBConnection dbc,List<db.Attrib> attribs)
                {
                    foreach (var attrib in attribs)
                    {
                        if (dbc.IsRequestInterrupt) break;
                        
                        string ename = dbc.entityAttribValueTableName(attrib,out bool oneInEntityTable);
                        string query = null;

                        if (oneInEntityTable)
                        {
                            query = $"SELECT eav.entity_id AS entity_id FROM {ename} eav";
                        }
                        else
                        {
                            query = $"SELECT eav.entity_id AS entity_id FROM {ename} eav WHERE attrib_id == {attrib.id}";
                        }

                        dbc.sqlc.ExecuteCustom(null,delegate(object user_data,SQLitePCL.sqlite3_stmt statementHandle) {
                            while (SQLite3.Step(statementHandle) == SQLite3.Result.Row)
                            {
                                // Checked for each row, so a long scan stops soon after an
                                // interrupt; bits already set stay set.
                                if (dbc.IsRequestInterrupt) return;
                                int entity_id = SQLite3.ColumnInt(statementHandle,0);
                                states.Set(entity_id,true);
                            }
                        },query);
                    }
                }

                /// <summary>
                /// Row callback for executeCustom. It reads entity_id from column 0 of each row and
                /// sets that bit in the array carried in user_data.
                /// </summary>
                private void actionCustomQuery(object user_data,SQLitePCL.sqlite3_stmt statementHandle)
                {
                    var data = user_data as UserDataCustomQuery;
                    var dbc = data.dbc;
                    var states = data.states;
                    while (SQLite3.Step(statementHandle) == SQLite3.Result.Row)
                    {
                        if (dbc.IsRequestInterrupt) return;
                        int entity_id = SQLite3.ColumnInt(statementHandle,0);
                        states.Set(entity_id,true);
                    }
                }

                /// <summary>
                /// Appends a parenthesised group to query, holding one copy of item per condition
                /// value. With not_equals the copies are joined by AND, so an entity must differ
                /// from every value; otherwise OR matches any value. The leading args (the
                /// attribute id, when given) bind before the values. For example, 3 values with
                /// args [id] give WHERE eav.attrib_id == ? AND (eav.value_id == ? OR eav.value_id
                /// == ? OR eav.value_id == ?), bound to [id, v0, v1, v2].
                /// </summary>
                private void executeCustom(ArrayStates states,DBConnection dbc,PropertyCondition condition,string query,string item,params object[] args)
                {
                    int count = condition.Value.Values?.Count ?? 0;
                    if (count == 0)
                    {
                        if (condition.Value.Values == null) Log.Write("Search.executeCustom: Values is null");
                        else Log.Write("Search.executeCustom: Values count == 0");
                        return;
                    }

                    // Caps the total bound parameters at 999. For example, 1000 values with one
                    // leading argument are clamped to 998 values.
                    if (count + args.Length > 999)
                    {
                        Log.Write($"Search.executeCustom: Values count clamped {count} -> {999 - args.Length}");
                        count = 999 - args.Length;
                    }

                    var sql = new StringBuilder(query);
                    sql.Append(" (");
                    for (int i = 0;i < count;++i)
                    {
                        if (i != 0) sql.Append(condition.Test == PropertyCondition.TestEnum.not_equals ? " AND " : " OR ");
                        sql.Append(item);
                    }
                    sql.Append(")");

                    var allArgs = new object[args.Length + condition.Value.Values.Count];
                    int n = 0;
                    for (int i = 0;i < args.Length;++i) allArgs[n++] = args[i];

                    // String types bind condition.cachedValue instead of the raw values.
                    if (condition.Value.Type == PropertyCondition.DataType.TypeEnum.DisplayString || condition.Value.Type == PropertyCondition.DataType.TypeEnum.IdentifierString)
                    {
                        for (int i = 0;i < count;++i) allArgs[n++] = condition.cachedValue[i];
                    }
                    else
                    {
                        for (int i = 0;i < count;++i) allArgs[n++] = condition.Value.Values[i].AsObject;
                    }

                    dbc.sqlc.ExecuteCustom(new UserDataCustomQuery { dbc = dbc, states = states },actionCustomQuery,sql.ToString(),allArgs);
                }

                /// <summary>
                /// Builds the name of a SQL equality function: Eq plus C, D and W for the
                /// ignore-case, diacritics and width flags, always in that order. For example, case
                /// plus width gives EqCW. A function under each such name must be available on the
                /// connection for the query to run.
                /// </summary>
                private string sqlFuncEqName(PropertyCondition.FlagsEnum flags)
                {
                    var sb = new StringBuilder();
                    sb.Append("Eq");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCase) != 0) sb.Append("C");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics) != 0) sb.Append("D");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0) sb.Append("W");
                    return sb.ToString();
                }

                private void doEquals(ArrayStates states,DBConnection dbc,List<db.Attrib> attribs,PropertyCondition condition,bool @not = false)
                {
                    foreach (var attrib in attribs)
                    {
                        if (dbc.IsRequestInterrupt) break;
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType),attrib.value_type)) continue;

                        switch ((db.AttribBase.ValueType)attrib.value_type)
                        {
                            case db.AttribBase.ValueType.Int64:
                            case db.AttribBase.ValueType.Bool:
                            case db.AttribBase.ValueType.DateTime:
                            {
                                string ename = dbc.entityAttribValueTableName(attrib,out bool oneInEntityTable);
                                // Integer, bool and date values are compared through value_id
                                // directly, with no join to a value table.
                                string item = @not ? "eav.value_id != ?" : "eav.value_id == ?";
                                if (oneInEntityTable) executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav WHERE",item);
                                else executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav WHERE eav.attrib_id == ? AND",item,attrib.id);
                                break;
                            }
                            case db.AttribBase.ValueType.Double:
                            case db.AttribBase.ValueType.DoubleLength:
                            case db.AttribBase.ValueType.DoubleAngle:
                            case db.AttribBase.ValueType.DoubleArea:
                            case db.AttribBase.ValueType.DoubleVolume:
                            {
                                string ename = dbc.entityAttribValueTableName(attrib,out bool oneInEntityTable);
                                // Doubles match within plus or minus 2^-52 of LasD(eav.value_id).
                                // The tolerance is absolute, so for values from 512 to 1024, where
                                // neighbouring doubles are about 1.1e-13 apart, only an exact
                                // match passes.
                                string item = "? " + (@not ? "NOT BETWEEN" : "BETWEEN") + " LasD(eav.value_id) - " + MachineDoubleEpsilonS + " AND LasD(eav.value_id) + " + MachineDoubleEpsilonS;
                                if (oneInEntityTable) executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav WHERE",item);
                                else executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav WHERE eav.attrib_id == ? AND",item,attrib.id);
                                break;
                            }
                            case db.AttribBase.ValueType.IdentifierString:
                            case db.AttribBase.ValueType.DisplayString:
                            {
                                // This overload also returns the value table name, which is joined
                                // so the text in v.value can be compared.
                                string ename = dbc.entityAttribValueTableName(attrib,out bool oneInEntityTable,out string vname);
                                string item = @not ? sqlFuncEqName(condition.Flags) + "(v.value, ?) != 1" : sqlFuncEqName(condition.Flags) + "(v.value, ?) == 1";
                                if (oneInEntityTable) executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav INNER JOIN {vname} v ON v.id == eav.value_id WHERE",item);
                                else executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav INNER JOIN {vname} v ON v.id == eav.value_id WHERE eav.attrib_id == ? AND",item,attrib.id);
                                break;
                            }
                        }
                    }
                }

                /// <summary>
                /// Handles the four ordering tests; any other Test returns without querying. Only
                /// integer, date and double attributes are compared, and bool and string attributes
                /// are skipped. With several values the items are ORed, so greater_equal, for
                /// example, matches anything at or above the smallest value.
                /// </summary>
                private void doCompare(ArrayStates states,DBConnection dbc,List<db.Attrib> attribs,PropertyCondition condition)
                {
                    string op = "";
                    switch (condition.Test)
                    {
                        case PropertyCondition.TestEnum.greater_equal: op = ">="; break;
                        case PropertyCondition.TestEnum.greater_than: op = ">"; break;
                        case PropertyCondition.TestEnum.less_equal: op = "<="; break;
                        case PropertyCondition.TestEnum.less_than: op = "<"; break;
                        default: return;
                    }

                    foreach (var attrib in attribs)
                    {
                        if (dbc.IsRequestInterrupt) break;
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType),attrib.value_type)) continue;

                        switch ((db.AttribBase.ValueType)attrib.value_type)
                        {
                            case db.AttribBase.ValueType.Int64:
                            case db.AttribBase.ValueType.DateTime:
                            {
                                string ename = dbc.entityAttribValueTableName(attrib,out bool oneInEntityTable);
                                if (oneInEntityTable) executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav WHERE",$"eav.value_id {op} ?");
                                else executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav WHERE eav.attrib_id == ? AND",$"eav.value_id {op} ?",attrib.id);
                                break;
                            }
                            case db.AttribBase.ValueType.Double:
                            case db.AttribBase.ValueType.DoubleLength:
                            case db.AttribBase.ValueType.DoubleAngle:
                            case db.AttribBase.ValueType.DoubleArea:
                            case db.AttribBase.ValueType.DoubleVolume:
                            {
                                string ename = dbc.entityAttribValueTableName(attrib,out bool oneInEntityTable);
                                if (oneInEntityTable) executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav WHERE",$"LasD(eav.value_id) {op} ?");
                                else executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav WHERE eav.attrib_id == ? AND",$"LasD(eav.value_id) {op} ?",attrib.id);
                                break;
                            }
                        }
                    }
                }

                /// <summary>
                /// Builds the substring function name in the same way as sqlFuncEqName, for example
                /// ContainsC.
                /// </summary>
                private string sqlFuncContainsName(PropertyCondition.FlagsEnum flags)
                {
                    var sb = new StringBuilder();
                    sb.Append("Contains");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCase) != 0) sb.Append("C");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics) != 0) sb.Append("D");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0) sb.Append("W");
                    return sb.ToString();
                }

                /// <summary>
                /// Adds the entities whose string value for any listed attribute contains one of
                /// the condition values; attributes that are not strings are skipped.
                /// </summary>
                private void doContains(ArrayStates states,DBConnection dbc,List<db.Attrib> attribs,PropertyCondition condition)
                {
                    foreach (var attrib in attribs)
                    {
                        if (dbc.IsRequestInterrupt) break;
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType),attrib.value_type)) continue;

                        switch ((db.AttribBase.ValueType)attrib.value_type)
                        {
                            case db.AttribBase.ValueType.IdentifierString:
                            case db.AttribBase.ValueType.DisplayString:
                            {
                                string ename = dbc.entityAttribValueTableName(attrib,out bool oneInEntityTable,out string vname);
                                string item = sqlFuncContainsName(condition.Flags) + "(v.value, ?) == 1";
                                if (oneInEntityTable) executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav INNER JOIN {vname} v ON v.id == eav.value_id WHERE",item);
                                else executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav INNER JOIN {vname} v ON v.id == eav.value_id WHERE eav.attrib_id == ? AND",item,attrib.id);
                                break;
                            }
                        }
                    }
                }

                /// <summary>
                /// Builds the wildcard function name in the same way as sqlFuncEqName, for example
                /// WildcardCDW.
                /// </summary>
                private string sqlFuncWildcardName(PropertyCondition.FlagsEnum flags)
                {
                    var sb = new StringBuilder();
                    sb.Append("Wildcard");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCase) != 0) sb.Append("C");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics) != 0) sb.Append("D");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0) sb.Append("W");
                    return sb.ToString();
                }

                /// <summary>
                /// Adds the entities whose string value matches one of the wildcard patterns, using
                /// the same flag-derived function as the other string tests; attributes that are
                /// not strings are skipped.
                /// </summary>
                private void doWildcard(ArrayStates states,DBConnection dbc,List<db.Attrib> attribs,PropertyCondition condition)
                {
                    foreach (var attrib in attribs)
                    {
                        if (dbc.IsRequestInterrupt) break;
                        if (!Enum.IsDefined(typeof(db.AttribBase.ValueType),attrib.value_type)) continue;

                        switch ((db.AttribBase.ValueType)attrib.value_type)
                        {
                            case db.AttribBase.ValueType.IdentifierString:
                            case db.AttribBase.ValueType.DisplayString:
                            {
                                string ename = dbc.entityAttribValueTableName(attrib,out bool oneInEntityTable,out string vname);
                                string item = sqlFuncWildcardName(condition.Flags) + "(v.value, ?) == 1";
                                if (oneInEntityTable) executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav INNER JOIN {vname} v ON v.id == eav.value_id WHERE",item);
                                else executeCustom(states,dbc,condition,$"SELECT eav.entity_id AS entity_id FROM {ename} eav INNER JOIN {vname} v ON v.id == eav.value_id WHERE eav.attrib_id == ? AND",item,attrib.id);
                                break;
                            }
                        }
                    }
                }

                public void MakeFirstObjectStates(DBConnection dbc)
                {
                    makeFirstObjectStates(dbc,firstObjectCondition);
                }
                /// <summary>
                /// Computes the first-object states once per connection and caches them on dbc.
                /// Later calls return at once, even if a different condition is passed. The array
                /// is sized from the pool's BitsCount and then passed to MakePruneBelow.
                /// </summary>
                private void makeFirstObjectStates(DBConnection dbc,PropertyConditionFirstObject condition)
                {
                    if (dbc.firstObjectStates == null)
                    {
                        dbc.firstObjectStates = new ArrayStates(dbc.poolArrayStates.BitsCount);
                        doPropertyCondition(dbc.firstObjectStates,dbc,condition);
                        dbc.MakePruneBelow(dbc.firstObjectStates,false);
                    }
                }
                /// <summary>
                /// Ensures the cached first-object states exist, then ORs them into states, adding
                /// to the bits already set.
                /// </summary>
                private void doPropertyConditionFirstObject(ArrayStates states,DBConnection dbc,PropertyConditionFirstObject condition)
                {
                    makeFirstObjectStates(dbc,condition);
                    states.OR(dbc.firstObjectStates);
                }
                

                /// <summary>
                /// Static, so a single instance is shared by every Search.
                /// </summary>
                internal static SQLite.IIcuTransliterator icuTransliterator;
            }
		}
	}
}

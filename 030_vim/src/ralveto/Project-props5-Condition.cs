/*
 * Defines the condition node types a Search is built from: empty, current, section box, selection
 * and property conditions, all sharing BaseCondition defaults. Each type can be compared with
 * Equals, which also records in a ConditionEqualsContext which kinds of condition took part, and
 * converted to and from vim.SearchProto messages through create() and a matching constructor.
 * SectionBoxCondition stores its planes in serialized form and rebuilds runtime planes lazily,
 * caching them until the current project's bind3D object changes. SelectionCondition keeps a list
 * of entity IDs that is copied on first edit, with a hash set built on demand for lookups.
 * PropertyCondition holds flags, category, property, value and test, built from a proto message,
 * from direct values or from an NwExchange condition.
 */
using System.Collections.Generic;
namespace ralveto
{
	public partial class Project : System.IDisposable
	{
		// partial class
		public partial class Props5
		{
			/// <summary>Сonstruct for search.</summary>
			public partial class Search
			{
				private System.Collections.Generic.List<object> infixStream = new System.Collections.Generic.List<object>();
				private System.Collections.Generic.List<object> postfixStream = new System.Collections.Generic.List<object>();
				private PropertyConditionFirstObject _firstObjectCondition = null;

				/// <summary>
				/// Flags filled by the Equals and FillEqualsContext overrides while conditions are
				/// compared; Reset clears every flag except isLink, which it takes from its
				/// argument.
				/// </summary>
				public class ConditionEqualsContext
				{
					public bool asSmart;
					public bool isLink;
					public bool existSectionBox;
					public bool existMarkerSearchSet;
					public bool existPropertyCondition;

					public void Reset(bool isLink)
					{
						asSmart = false;
						this.isLink = isLink;
						existSectionBox = false;
						existMarkerSearchSet = false;
						existPropertyCondition = false;
					}
				}

				#region Condition

				/// <summary>
				/// Default behaviour for leaf conditions: type Empty, no storages, a base
				/// AmountParrots of 16 and an Equals that never matches, so each concrete type must
				/// override Equals to compare equal to anything.
				/// </summary>
				public abstract class BaseCondition : Condition
				{
					public virtual ConditionEnum ConditionType => ConditionEnum.Empty;

					public virtual void Traverse(
						System.Func<Condition, object> enter,
						System.Action<Condition, object> leave,
						System.Action<Set.TokenEnum> token)
					{
						// leave runs only when enter returns a non-null state, so enter can skip
						// the leave step by returning null; the token callback is not used by a
						// leaf.
						object state = enter(this);
						if (state != null) leave(this, state);
					}
					public virtual void Traverse(System.Func<Condition, bool> action)
					{
						action(this);
					}
					public virtual void TraverseStorages(System.Action<SelectionCondition> action)
					{
					}

					/// <summary>
					/// Base amount that the SectionBox, Selection and Property overrides add their
					/// own constants to.
					/// </summary>
					public virtual long AmountParrots => 16;

					public virtual bool Equals(Condition other, ConditionEqualsContext context)
					{
						return false;
					}
					public virtual void FillEqualsContext(ConditionEqualsContext context)
					{
					}
					/// <summary>
					/// Two nulls are equal and one null is not; otherwise the result and any
					/// context flags come from o0's own Equals override.
					/// </summary>
					public static bool IsEquals(Condition o0, Condition o1, ConditionEqualsContext context)
					{
						if (o0 == null)
						{
							return o1 == null;
						}
						else
						{
							if (o1 == null)
								return o0 == null;
							else
								return o0.Equals(o1, context);
						}
					}
				}

				public class EmptyContition : BaseCondition
				{
					public override ConditionEnum ConditionType => ConditionEnum.Empty;

					/// <summary>
					/// Matches any other EmptyContition and sets no context flag.
					/// </summary>
					public override bool Equals(Condition other, ConditionEqualsContext context)
					{
						return other is EmptyContition;
					}
				}

				public class CurrentCondition : BaseCondition
				{
					public override ConditionEnum ConditionType => ConditionEnum.Current;

					public override bool Equals(Condition other, ConditionEqualsContext context)
					{
						return other is CurrentCondition;
					}
				}

				public class SectionBoxCondition : BaseCondition
				{
					public override ConditionEnum ConditionType => ConditionEnum.SectionBox;

					/// <summary>
					/// 16 from the base plus 5*3*4*4 = 240 plus 16 gives 272.
					/// </summary>
					public override long AmountParrots => base.AmountParrots + (5 * 3 * 4 * 4) + 16;
					/// <summary>
					/// Runtime planes built from s_sectioncuts, together with the project bind3D
					/// that was current when they were built.
					/// </summary>
					private System.Collections.Generic.List<vim.Marker.Plane> sectioncuts;
					private Bind3D prj_bind3D;
					public System.Collections.Generic.List<vim.Marker.Plane> Sectioncuts
					{
						get
						{
							// The lock makes concurrent getters rebuild the cache one at a time on
							// this instance.
							lock (this)
							{
								// The cache is reused only when a current project exists and its
								// bind3D is the same object captured at the last rebuild.
								if ((sectioncuts != null)
									&& (vim.Marker.api.CurrentProject() != null)
									&& ReferenceEquals(prj_bind3D, vim.Marker.api.CurrentProject().bind3D))
								{
									return sectioncuts;
								}
								// Captured before rebuilding; when there is no current project it
								// is null, so the next call cannot hit the cache and rebuilds
								// again.
								prj_bind3D = vim.Marker.api.CurrentProject()?.bind3D;
								vim.MarkerAPI.BindTransform bindTransform;
								// The transform comes from the stored s_bind3d and is applied to
								// every stored plane below.
								var v = vim.Marker.api.GetBindTransform(s_bind3d, out bindTransform);
								// When no stored planes exist, no list is built and the field is
								// returned as it stands.
								if (s_sectioncuts != null)
								{
									sectioncuts = new System.Collections.Generic.List<vim.Marker.Plane>(s_sectioncuts.Count);
									foreach (var p in s_sectioncuts)
										sectioncuts.Add(new vim.Marker.Plane(v, bindTransform, p));
								}
								return sectioncuts;
							}
						}
					}
					public vim.Marker.Bind3d bind3d {
						get {
							// Builds a new Bind3d from the stored value on each read; null when
							// nothing is stored.
							if (s_bind3d != null)
								return new vim.Marker.Bind3d(s_bind3d);
							else
								return null;
						}
					}

					public override bool Equals(Condition _other, ConditionEqualsContext context)
					{
						// Set before the type check, so the flag is raised even when other is not
						// a section box.
						context.existSectionBox = true;
						var other = _other as SectionBoxCondition;
						if (other != null)
						{
							// Compares the stored serialized binding and planes, not the cached
							// runtime planes.
							if (!vim.Marker.Bind3d.IsEquals(s_bind3d, other.s_bind3d)) return false;
							return vim.Marker.Plane.IsEquals(s_sectioncuts, other.s_sectioncuts);
						}
						else
						{
							return false;
						}
					}
					public override void FillEqualsContext(ConditionEqualsContext context)
					{
						context.existSectionBox = true;
					}

					public vim.SearchProto.SectionBoxCondition create()
					{
						vim.SearchProto.SectionBoxCondition r = new vim.SearchProto.SectionBoxCondition();
						r.bind3d = s_bind3d;
						// The proto message receives the same list object this condition holds.
						r.sectioncuts = s_sectioncuts;
						return r;
					}
					private vim.SMarker.Bind3d s_bind3d;
					private System.Collections.Generic.List<vim.SMarker.Plane> s_sectioncuts;
					/// <summary>
					/// Keeps the proto's binding and plane list; runtime planes are only built when
					/// Sectioncuts is first read.
					/// </summary>
					public SectionBoxCondition(vim.SearchProto.SectionBoxCondition s)
					{
						s_bind3d = s.bind3d;
						s_sectioncuts = s.sectioncuts;
					}
					/// <summary>
					/// sectioncuts must not be null, since its Count is read; bind3d may be null,
					/// which leaves s_bind3d null.
					/// </summary>
					public SectionBoxCondition(System.Collections.Generic.List<vim.Marker.Plane> sectioncuts, vim.Marker.Bind3d bind3d)
					{
						vim.MarkerAPI.BindTransform bindTransform;
						var v = vim.Marker.api.GetBindTransform(bind3d, out bindTransform);
						s_bind3d = bind3d?.create();
						s_sectioncuts = new System.Collections.Generic.List<vim.SMarker.Plane>(sectioncuts.Count);
						foreach (vim.Marker.Plane plane in sectioncuts)
						{
							// Each input plane is rebuilt from a new Plane made from it, with its
							// binding cleared and remade from bindTransform before serializing.
							var p = new vim.Marker.Plane(plane);
							p.ClearBind();
							p.makeBind(bindTransform);
							s_sectioncuts.Add(p.createPlane(v, bindTransform));
						}
					}
				}

				/* \brief Condition that works with a set of selected objects.
				 * 
				 * The operation defines how the objects are applied to the
				 * initial selection: they are either added or removed.
				 */
				public class SelectionCondition : BaseCondition
				{
					#region Базовые операции
					public enum OperationEnum
					{
						/// <summary>Добавить к исходному выделению указанные объекты.</summary>
						Add,
						/// <summary>Удалить из исходного выделения указанные объекты.</summary>
						Remove
					}

					public override ConditionEnum ConditionType => ConditionEnum.Selection;
					/// <summary>
					/// Passes itself to the action, which lets a traversal reach every selection
					/// that has a storage slot.
					/// </summary>
					public override void TraverseStorages(System.Action<SelectionCondition> action)
					{
						action(this);
					}

					/// <summary>
					/// 16 + 12 + 16 plus 8 per item; with 3 items that is 68.
					/// </summary>
					public override long AmountParrots => base.AmountParrots + 12 + 16 + (Count * 8);

					/// <summary>Operation type.</summary>
					public OperationEnum Operation { get; protected set; }
					/// <summary>Count of objects in items.</summary>
					public int Count => (Items != null) ? Items.Count : 0;

					/// <summary>Indicates that Items has been changed.</summary>
					public bool Changed { get; private set; }
					public List<EntityID> Items { get; protected set; }
					/// <summary>
					/// Lookup set built lazily from Items by fillSetItems and dropped whenever
					/// Items is replaced; Items must be non-null when it is built.
					/// </summary>
					private HashSet<EntityID> setItems;
					private void fillSetItems()
					{
						if (setItems == null)
							setItems = new HashSet<EntityID>(Items);
					}
					/// <summary>Selection storage slot.</summary>
					public vim.SearchProto.SelectionStorageSlot storage_slot { get; protected set; }
					public void setStorage(vim.SearchProto.SelectionStorageSlot storage_slot)
					{
						this.storage_slot = storage_slot;
					}
					/// <summary>
					/// Replaces the list and drops the lookup set so it is rebuilt from the new
					/// items; Changed and storage_slot stay as they are.
					/// </summary>
					public void setItemsFromStorage(List<EntityID> items)
					{
						Items = items;
						setItems = null;
					}
					public bool Contains(EntityID entity)
					{
						fillSetItems();
						return setItems.Contains(entity);
					}
					/// <summary>
					/// Returns false when the entity is already present, so duplicates are never
					/// added.
					/// </summary>
					public bool Add(EntityID entity)
					{
						if (Contains(entity)) return false;
						// On the first edit the list is copied, leaving the original list, which
						// clones may share, untouched; the lookup set is dropped and is rebuilt
						// from the copy by the next Contains.
						if (!Changed)
						{
							Items = new List<EntityID>(Items);
							setItems = null;
							Changed = true;
						}
						// Edited items no longer match the storage slot, so the slot is cleared.
						storage_slot = null;
						Items.Add(entity);
						if (setItems != null)
							setItems.Add(entity);
						return true;
					}
					/// <summary>
					/// Returns false when the entity is absent; List.Remove drops its first
					/// occurrence.
					/// </summary>
					public bool Remove(EntityID entity)
					{
						if (!Contains(entity)) return false;
						if (!Changed)
						{
							Items = new List<EntityID>(Items);
							setItems = null;
							Changed = true;
						}
						storage_slot = null;
						Items.Remove(entity);
						if (setItems != null)
							setItems.Remove(entity);
						return true;
					}
					/// <summary>
					/// An unchanged selection shares its item list and storage slot with the clone;
					/// a changed one gives the clone its own copy of the list and no slot. The
					/// clone starts with Changed false, so its own first edit copies again.
					/// </summary>
					public SelectionCondition Clone()
					{
						var r = new SelectionCondition();
						r.Operation = Operation;
						if (Changed)
						{
							r.Items = new List<EntityID>(Items);
						}
						else
						{
							r.Items = Items;
							r.storage_slot = storage_slot;
						}
						return r;
					}

					public override bool Equals(Condition _other, ConditionEqualsContext context)
					{
						var other = _other as SelectionCondition;
						if (other != null)
						{
							if (Operation != other.Operation) return false;
							// When this condition has a storage slot, only the storage hashes are
							// compared and the items are ignored.
							if (storage_slot != null)
							{
								if (other.storage_slot == null) return false;
								return storage_slot.storage_hash == other.storage_slot.storage_hash;
							}
							if (Items == null)
							{
								return other.Items == null;
							}
							else
							{
								if (other.Items == null)
									return false;
							}
							var count = Items.Count;
							if (count != other.Items.Count) return false;
							// Items are compared in order, so [a, b] and [b, a] are not equal.
							for (int i = 0; i < count; i++)
							{
								if (!Items[i].Equals(other.Items[i])) return false;
							}
							return true;
						}
						else
						{
							return false;
						}
					}

					/// <summary>
					/// Used by Clone, which sets every field itself.
					/// </summary>
					private SelectionCondition()
					{
					}

					public SelectionCondition(OperationEnum op, List<EntityID> items)
					{
						Operation = op;
						Items = items;
					}
					/// <summary>
					/// Only the operation and the storage slot are written; the item list itself is
					/// not part of the message.
					/// </summary>
					public vim.SearchProto.SelectionCondition create()
					{
						var r = new vim.SearchProto.SelectionCondition();
						r.operaion = (int)Operation;
						r.storage_slot = storage_slot;
						return r;
					}
					/// <summary>
					/// Items stays null until setItemsFromStorage is called, so Count reports 0.
					/// </summary>
					public SelectionCondition(vim.SearchProto.SelectionCondition s)
					{
						Operation = (OperationEnum)s.operaion;
						storage_slot = s.storage_slot;
					}
					#endregion
				}

				public partial class PropertyCondition : BaseCondition
				{
					#region Базовые операции
					public override ConditionEnum ConditionType => ConditionEnum.Property;
					/// <summary>
					/// 16 from the base plus 8 + 96 + 40 + 24 gives 184.
					/// </summary>
					public override long AmountParrots => base.AmountParrots + 8 + 96 + 40 + 24;

					public FlagsEnum Flags { get; private set; }
					public NameType Category { get; private set; }
					public NameType Property { get; private set; }
					public DataType Value { get; private set; }
					public TestEnum Test { get; private set; }

					/// <summary>
					/// Cached data kept on the condition; userAttribs and userAttribsCategory are
					/// read by doUserPropertyCondition, and Equals ignores all three fields.
					/// </summary>
					internal System.Collections.Generic.List<string> cachedValue;
					internal List<db.UserAttrib> userAttribs;
					internal List<db.UserAttrib> userAttribsCategory;
					/// <summary>
					/// value_type is 0 when the condition has no Value.
					/// </summary>
					public db.Attrib GetAttrib()
					{
						return new db.Attrib
						{
							category_name = Category?.Internal,
							category_display_name = Category?.Value,
							name = Property?.Internal,
							display_name = Property?.Value,
							value_type = (Value != null) ? (int)Value.Type : 0
						};
					}

					public override bool Equals(Condition _other, ConditionEqualsContext context)
					{
						// Set before the type check, so the flag is raised for any other
						// condition.
						context.existPropertyCondition = true;
						var other = _other as PropertyCondition;
						if (other != null)
						{
							if (Flags != other.Flags) return false;
							if (Test != other.Test) return false;
							if (!NameType.IsEquals(Category, other.Category)) return false;
							if (!NameType.IsEquals(Property, other.Property)) return false;
							if (!DataType.IsEquals(Value, other.Value)) return false;
							return true;
						}
						else
						{
							return false;
						}
					}
					public override void FillEqualsContext(ConditionEqualsContext context)
					{
						context.existPropertyCondition = true;
					}

					public vim.SearchProto.PropertyCondition create()
					{
						var r = new vim.SearchProto.PropertyCondition();
						r.flags = (int)Flags;
						r.category = (Category != null) ? Category.create() : null;
						r.property = (Property != null) ? Property.create() : null;
						r.value = (Value != null) ? Value.create() : null;
						r.test = (int)Test;
						return r;
					}

					public PropertyCondition(vim.SearchProto.PropertyCondition s)
					{
						Flags = (FlagsEnum)s.flags;
						Category = (s.category != null) ? new NameType(s.category) : null;
						Property = (s.property != null) ? new NameType(s.property) : null;
						Value = (s.value != null) ? new DataType(s.value) : null;
						Test = (TestEnum)s.test;
					}
					public PropertyCondition(
						FlagsEnum Flags, NameType Category, NameType Property,
						DataType Value, TestEnum Test)
					{
						this.Flags = Flags;
						this.Category = Category;
						this.Property = Property;
						this.Value = Value;
						this.Test = Test;
					}

					/// <summary>
					/// Maps each NwExchange test to the TestEnum member of the same name; values
					/// not listed leave Test unchanged.
					/// </summary>
					private void setTest(NwExchange.findspectestType nw)
					{
						switch (nw)
						{
							case NwExchange.findspectestType.never:
								Test = TestEnum.never; break;
							case NwExchange.findspectestType.attrib:
								Test = TestEnum.attrib; break;
							case NwExchange.findspectestType.no_attrib:
								Test = TestEnum.no_attrib; break;
							case NwExchange.findspectestType.prop:
								Test = TestEnum.prop; break;
							case NwExchange.findspectestType.no_prop:
								Test = TestEnum.no_prop; break;
							case NwExchange.findspectestType.same_type:
								Test = TestEnum.same_type; break;
							case NwExchange.findspectestType.equals:
								Test = TestEnum.equals; break;
							case NwExchange.findspectestType.not_equals:
								Test = TestEnum.not_equals; break;
							case NwExchange.findspectestType.less_than:
								Test = TestEnum.less_than; break;
							case NwExchange.findspectestType.less_equal:
								Test = TestEnum.less_equal; break;
							case NwExchange.findspectestType.greater_equal:
								Test = TestEnum.greater_equal; break;
							case NwExchange.findspectestType.greater_than:
								Test = TestEnum.greater_than; break;
							case NwExchange.findspectestType.contains:
								Test = TestEnum.contains; break;
							case NwExchange.findspectestType.wildcard:
								Test = TestEnum.wildcard; break;
						}
					}
					/// <summary>
					/// Reads bits 0 to 4, 7 and 8 only. For example 259 (bits 0, 1 and 8) gives
					/// CaseSensitive, Numeric and SortableByRange.
					/// </summary>
					private void setFlags(int nw)
					{
						Flags = 0;
						Flags |= ((nw & (1 << 0)) != 0) ? FlagsEnum.CaseSensitive : 0;
						Flags |= ((nw & (1 << 1)) != 0) ? FlagsEnum.Numeric : 0;
						Flags |= ((nw & (1 << 2)) != 0) ? FlagsEnum.SubtreesNbrAcross : 0;
						Flags |= ((nw & (1 << 3)) != 0) ? FlagsEnum.UseSubtreesNbr : 0;
						Flags |= ((nw & (1 << 4)) != 0) ? FlagsEnum.SubtreesNbr : 0;
						Flags |= ((nw & (1 << 7)) != 0) ? FlagsEnum.PropertyTvr : 0;
						Flags |= ((nw & (1 << 8)) != 0) ? FlagsEnum.SortableByRange : 0;
					}
					internal PropertyCondition(NwExchange.condition nw)
					{
						// A missing or unparsable flags string leaves nwFlags at 0, which clears
						// every flag.
						int nwFlags = 0;
						if (nw.flags != null)
							int.TryParse(nw.flags, out nwFlags);
						setFlags(nwFlags);
						// A missing category falls back to the fixed pair ("LcOaNode", "Item"); a
						// missing property or value stays null.
						if (nw.category != null)
							Category = new NameType(nw.category);
						else
							Category = new NameType("LcOaNode", "Item");
						if (nw.property != null)
							Property = new NameType(nw.property);
						if (nw.value != null)
							Value = new DataType(nw.value);
						setTest(nw.test);
					}

					public class NameType
					{
						public string Internal { get; private set; }
						public string Value { get; private set; }

						/// <summary>
						/// Hashes Internal and then Value from seed 0, and is recomputed on each
						/// read.
						/// </summary>
						public long Hash
						{
							get
							{
								var state = vim.Hash.Reset(0);
								state.Update(Internal);
								state.Update(Value);
								return (long)state.Get();
							}
						}
						/// <summary>
						/// Uses ordinal comparison of both strings; null equals null.
						/// </summary>
						public bool equals(NameType other)
						{
							if (other == null) return false;
							if (!string.Equals(Internal, other.Internal)) return false;
							if (!string.Equals(Value, other.Value)) return false;
							return true;
						}
						public static bool IsEquals(NameType o0, NameType o1)
						{
							if (o0 == null)
							{
								return o1 == null;
							}
							else
							{
								if (o1 == null)
									return o0 == null;
								else
									return o0.equals(o1);
							}
						}

						public vim.SearchProto.PropertyCondition.NameType create()
						{
							var r = new vim.SearchProto.PropertyCondition.NameType();
							r.Internal = Internal;
							r.Value = Value;
							return r;
						}
						public NameType(vim.SearchProto.PropertyCondition.NameType s)
						{
							Internal = s.Internal;
							Value = s.Value;
						}
						/// <summary>
						/// A null source leaves both strings null.
						/// </summary>
						public NameType(NameType other)
						{
							if (other != null)
							{
								Internal = other.Internal;
								Value = other.Value;
							}
						}
						public NameType(string Internal, string Value)
						{
							this.Internal = Internal;
							this.Value = Value;
						}
						/// <summary>
						/// When nw.name is null both strings stay null.
						/// </summary>
						public NameType(NwExchange.nameType nw)
						{
							if (nw.name != null)
							{
								Internal = nw.name.@internal;
								Value = nw.name.Value;
							}
						}
						internal NameType(NwExchange.name nw)
						{
							if (nw != null)
							{
								Internal = nw.@internal;
								Value = nw.Value;
							}
						}
					}
					public partial class DataType
					{
						public TypeEnum Type { get; private set; }
						public List<Value> Values { get; private set; }
						/// <summary>
						/// Values are compared element by element in order with Value.IsEquals,
						/// after matching Type.
						/// </summary>
						public bool equals(DataType other)
						{
							if (other == null) return false;
							if (Type != other.Type) return false;
							if (Values == null)
							{
								return other.Values == null;
							}
							else
							{
								if (other.Values == null)
									return false;
							}
							var count = Values.Count;
							if (count != other.Values.Count) return false;
							for (int i = 0; i < count; i++)
								if (!Props5.Value.IsEquals(Values[i], other.Values[i])) return false;
							return true;
						}
						public static bool IsEquals(DataType o0, DataType o1)
						{
							if (o0 == null)
							{
								return o1 == null;
							}
							else
							{
								if (o1 == null)
									return o0 == null;
								else
									return o0.equals(o1);
							}
						}
						/// <summary>
						/// Values go into long_items, double_items or string_items depending on
						/// Type; other types, or a null Values, produce only the type field.
						/// </summary>
						public vim.SearchProto.PropertyCondition.DataType create()
						{
							var r = new vim.SearchProto.PropertyCondition.DataType();
							r.type = (int)Type;
							if (Values != null)
							{
								switch (Type)
								{
									case TypeEnum.Long:
									case TypeEnum.Bool:
									case TypeEnum.Time:
										r.long_items = new System.Collections.Generic.List<long>();
										foreach (Value value in Values)
											r.long_items.Add(value.Long);
										break;
									case TypeEnum.Double:
									case TypeEnum.Linear:
									case TypeEnum.Angle:
									case TypeEnum.Area:
									case TypeEnum.Volume:
										r.double_items = new System.Collections.Generic.List<double>();
										foreach (Value value in Values)
											r.double_items.Add(value.Double);
										break;
									case TypeEnum.IdentifierString:
									case TypeEnum.DisplayString:
										r.string_items = new System.Collections.Generic.List<string>();
										foreach (Value value in Values)
											r.string_items.Add(value.String);
										break;
								}
							}
							return r;
						}
					}
					#endregion
				}

				#endregion
			}
		}
	}
}

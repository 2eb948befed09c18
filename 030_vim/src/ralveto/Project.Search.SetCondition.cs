/*
 * A condition that points to a search set, by reference (Ref, a GUID and a path), by holding the
 * set itself, or both. Comparison and writing depend on the mode: with asSmart in the equality
 * context, or forMarkerSearchSet false when writing, the held set is used; otherwise only the
 * reference counts.
 */
using System;
using System.Collections.Generic;
using NwExchange;

namespace ralveto
{
    public partial class Project
    {
        public partial class Props5
        {
            public partial class Search
            {
                // SetCondition: =======================================================
                public class SetCondition : BaseCondition
                {
                    public override ConditionEnum ConditionType { get => ConditionEnum.Set; }
                    public override void Traverse(Func<Condition, object> enter, Action<Condition, object> leave, Action<Set.TokenEnum> token)
                    {
                        // The enter result decides descent: null skips the set and the leave call,
                        // anything else is handed back to leave after the set has been walked.
                        object setCond = enter(this);
                        if (setCond != null)
                        {
                            if (set != null) set.Traverse(enter, leave, token);
                            leave(this, setCond);
                        }
                    }

                    // traverse:
                    public override void Traverse(Func<Condition, bool> action)
                    {
                        // A false result stops descent into the held set.
                        if (!action(this)) return;
                        if (set != null) set.Traverse(action);
                    }
                    #region storages
                    // traverse:
                    public override void TraverseStorages(Action<SelectionCondition> action)
                    {
                        if (set != null) set.TraverseStorages(action);
                    }
                    #endregion storages
                    // AmountParrots:
                    public override long AmountParrots
                    {
                        // Adds a fixed 16, the reference's 64 and the set's own amount when each
                        // is present. Example: with a Ref and a set of 2 tokens, base + 16 + 64 +
                        // 60.
                        get => base.AmountParrots + 16 + (Ref?.AmountParrots ?? 0) + (set?.AmountParrots ?? 0);
                    }
                    public SetRef Ref { get; private set; }
                    public Set set { get; internal set; }
                    public void SetSet(Set otherSet)
                    {
                        set = otherSet;
                    }

                    // check SetCondition Equals: =======================================================
                    public override bool Equals(Condition _other, ConditionEqualsContext context)
                    {
                        if (_other is SetCondition other)
                        {
                            // In smart mode the held sets are compared token by token.
                            if (context.asSmart)
                            {
                                return Set.IsEquals(set, other.set, context);
                            }
                            else
                            {
                                // Otherwise the context is marked as holding a marker search set,
                                // and the conditions are equal when both lack a Ref or both carry
                                // one with the same GUID; the path is not compared.
                                context.existMarkerSearchSet = true;

                                Guid? gl = Ref?.GUID;
                                Guid? gr = other.Ref?.GUID;

                                return gl.HasValue == gr.HasValue ? gl.HasValue ? gl.GetValueOrDefault() == gr.GetValueOrDefault() : true : false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    public override void FillEqualsContext(ConditionEqualsContext context)
                    {
                        // Mirrors Equals: smart mode fills from the held set, otherwise the
                        // context is only marked.
                        if (context.asSmart)
                        {
                            set?.FillEqualsContext(context);
                        }
                        else
                        {
                            context.existMarkerSearchSet = true;
                        }
                    }

                    // write: =======================================================
                    public vim.SearchProto.SetCondition create(bool forMarkerSearchSet)
                    {
                        var res = new vim.SearchProto.SetCondition();

                        // In marker mode only the reference is written, and only when there is
                        // one; otherwise only the held set is written, so the output never carries
                        // both.
                        res.set_ref = Ref != null & forMarkerSearchSet ? Ref.create() : null;
                        res.set = forMarkerSearchSet ? null : set != null ? set.create(forMarkerSearchSet) : null;

                        return res;
                    }

                    // FUNCTION: =======================================================
                    public SetCondition(vim.SearchProto.SetCondition s)
                    {
                        // Either part may be absent in the proto and then stays null.
                        Ref = s.set_ref != null ? new SetRef(s.set_ref) : null;
                        set = s.set != null ? new Set(s.set) : null;
                    }

                    // FUNCTION: =======================================================
                    public SetCondition(SetRef Ref, Set set)
                    {
                        this.Ref = Ref;
                        this.set = set;
                    }
                }
            }
        }
    }
}

/*
 * A condition that groups nested conditions under a mode, Selected or Below, and is built from or
 * written to the search proto. When its single item is a SetCondition with a reference it counts
 * as a link to a search set, and link handling changes how storages are walked, how the condition
 * is written for an appearance set and how its found status is read. Equality and context filling
 * put the shared context into smart mode, or use up a pending link flag, for the nested items,
 * then restore the smart flag. The traversals visit this condition first and then each item in
 * order.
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
                // SmartSelectionCondition: =======================================================
                public class SmartSelectionCondition : BaseCondition
                {
                    public override ConditionEnum ConditionType { get => ConditionEnum.SmartSelection; }
                    public override void Traverse(Func<Condition, object> enter, Action<Condition, object> leave, Action<Set.TokenEnum> token)
                    {
                        // As in the other conditions, a null from enter skips both the items and
                        // the leave call.
                        object smartSelection = enter(this);
                        if (smartSelection != null)
                        {
                            foreach (var e in Items) e.Traverse(enter, leave, token);
                            leave(this, smartSelection);
                        }
                    }

                    // traverse:
                    public override void Traverse(Func<Condition, bool> action)
                    {
                        // A false result keeps the walk from reaching the items.
                        if (!action(this)) return;
                        foreach (var e in Items) e.Traverse(action);
                    }

                    #region storages
                    // traverse:
                    public void TraverseStorages(Action<SelectionCondition> action, bool asAppearSet)
                    {
                        // For an appearance set a link gives no storages; in every other case each
                        // item is walked.
                        if (asAppearSet && IsLink) return;
                        TraverseStorages(action);
                    }
                    public override void TraverseStorages(Action<SelectionCondition> action)
                    {
                        foreach (var e in Items) e.TraverseStorages(action);
                    }
                    #endregion storages

                    // AmountParrots:
                    public override long AmountParrots
                    {
                        // A fixed 4 + 8 plus 8 per item. Example: 3 items add 12 + 24 = 36 to the
                        // base amount.
                        get => base.AmountParrots + 4 + 8 + Count * 8;
                    }
                    // TotalAmountParrots:
                    public long TotalAmountParrots
                    {
                        get
                        {
                            // The action always returns true, so the total covers this condition
                            // and every condition reached below it, including those inside nested
                            // sets.
                            long total = 0;
                            Traverse(cond =>
                            {
                                total += cond.AmountParrots;
                                return true;
                            });
                            return total;
                        }
                    }
                    public ModeEnum Mode { get; protected set; }
                    public List<Condition> Items { get; protected set; }
                    public int Count { get => Items != null ? Items.Count : 0; }
                    /// <summary>
                    /// A null item list counts as empty.
                    /// </summary>
                    public bool Empty { get => Items != null ? Items.Count == 0 : true; }
                    public bool IsLink
                    {
                        // A link is exactly one item, a SetCondition carrying a Ref; a
                        // SetCondition holding only a set, or a second item, makes this not a
                        // link.
                        get => Items != null && Items.Count == 1 && Items[0] is SetCondition s && s.Ref != null;
                    }
                    public SetRef LinkRef
                    {
                        get
                        {
                            // Null unless this is a link.
                            if (IsLink) return (Items[0] as SetCondition).Ref;
                            else return null;
                        }
                    }
                    public LinkFoundStatusEnum CurrentLinkFoundStatus
                    {
                        get
                        {
                            // Non-links always report Ok; a link asks the marker search sets for
                            // the status of its reference each time this is read.
                            if (IsLink)
                            {
                                var sr = (Items[0] as SetCondition).Ref;
                                return vim.Marker.api.SearchSets.GetLinkFoundStatus(sr);
                            }
                            else
                            {
                                return LinkFoundStatusEnum.Ok;
                            }
                        }
                    }
                    /// <summary>
                    /// Settable status that starts as Ok and is kept apart from the live status
                    /// above.
                    /// </summary>
                    public LinkFoundStatusEnum ExecLinkFoundStatus { get; set; } = LinkFoundStatusEnum.Ok;

                    // check SmartSelectionCondition Equals: =======================================================
                    public override bool Equals(Condition _other, ConditionEqualsContext context)
                    {
                        if (_other is SmartSelectionCondition other)
                        {
                            var saveAsSmart = context.asSmart;
                            // A pending isLink flag is used up here and leaves asSmart as it was,
                            // so the link's items are compared in whatever mode was already
                            // active; otherwise asSmart is turned on so nested sets are compared
                            // by content.
                            if (context.isLink) context.isLink = false; else context.asSmart = true;

                            bool retval = true;
                            // The loop runs once and gives the checks a common exit through break,
                            // so asSmart is restored on every path.
                            for (; ; )
                            {
                                if (Mode != other.Mode)
                                {
                                    retval = false;
                                    break;
                                }
                                // Two null item lists are equal; one null and one non-null are
                                // not.
                                if (Items == null)
                                {
                                    retval = other.Items == null;
                                    break;
                                }
                                if (other.Items == null)
                                {
                                    retval = Items == null;
                                    break;
                                }
                                int count = Items.Count;
                                if (count != other.Items.Count)
                                {
                                    retval = false;
                                    break;
                                }
                                for (int k = 0; k < count; k++)
                                {
                                    // Items are compared pairwise in order, and the first mismatch
                                    // ends the loop.
                                    if (!BaseCondition.IsEquals(Items[k], other.Items[k], context))
                                    {
                                        retval = false;
                                        break;
                                    }
                                }
                                break;
                            }
                            // Only asSmart is restored; an isLink flag cleared above stays false.
                            context.asSmart = saveAsSmart;
                            return retval;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    // FillEqualsContext: =======================================================
                    public override void FillEqualsContext(ConditionEqualsContext context)
                    {
                        var saveAsSmart = context.asSmart;
                        // Switches the mode the same way as Equals, so the items are filled in the
                        // mode that Equals compares them in.
                        if (context.isLink) context.isLink = false; else context.asSmart = true;

                        int count = Items != null ? Items.Count : 0;
                        for (int k = 0; k < count; k++)
                        {
                            Items[k].FillEqualsContext(context);
                        }
                        context.asSmart = saveAsSmart;
                    }

                    // write: =======================================================
                    public vim.SearchProto.SmartSelectionCondition createForAppearSet()
                    {
                        // A link is written with its mode and its single item created with
                        // forMarkerSearchSet true; any other smart selection is written by create.
                        if (IsLink)
                        {
                            var res = new vim.SearchProto.SmartSelectionCondition();
                            res.mode = (int)Mode;
                            res.items = new List<vim.SearchProto.Condition>();
                            var ristemp = Project.Props5.Search.create(Items[0], true);
                            // An item that converts to null is left out.
                            if (ristemp != null) res.items.Add(ristemp);
                            return res;
                        }
                        else
                        {
                            return create();
                        }
                    }

                    // write: =======================================================
                    public vim.SearchProto.SmartSelectionCondition create(bool forMarkerSearchSet = false)
                    {
                        var res = new vim.SearchProto.SmartSelectionCondition();

                        res.mode = (int)this.Mode;
                        res.items = new List<vim.SearchProto.Condition>();
                        forMarkerSearchSet = false;
                        foreach (var item in this.Items)
                        {
                            // Items that convert to null are dropped, so the written list can be
                            // shorter than Items.
                            var temp = Project.Props5.Search.create(item, forMarkerSearchSet);
                            if (temp != null) res.items.Add(temp);
                        }
                        return res;
                    }

                    // FUNCTION: =======================================================
                    public SmartSelectionCondition(vim.SearchProto.SmartSelectionCondition s)
                    {
                        // Only modes 0 and 1 are accepted; any other number leaves Mode at its
                        // default, Selected.
                        if (s.mode >= 0 && s.mode <= 1) Mode = (Props5.Search.SmartSelectionCondition.ModeEnum)s.mode;
                        Items = new List<Props5.Search.Condition>();
                        foreach (var item in s.items)
                        {
                            var temp = Project.Props5.Search.create(item);
                            // Proto items that yield no condition are dropped.
                            if (temp != null) Items.Add(temp);
                        }
                    }

                    // FUNCTION: =======================================================
                    public SmartSelectionCondition() { }

                    // FUNCTION: =======================================================
                    public SmartSelectionCondition(ModeEnum Mode, List<Condition> Items)
                    {
                        // Items is stored as given, not copied; a null list counts as empty.
                        this.Mode = Mode;
                        this.Items = Items;
                    }

                    public enum ModeEnum
                    {
                        /// <summary>
                        /// These numbers are written to and read from the proto's mode field.
                        /// </summary>
                        Selected = 0,
                        Below = 1,
                    }
                }
            }
        }
    }
}

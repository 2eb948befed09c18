/*
 * Keeps an editable search expression as one flat list of presenters and converts it to and from
 * expression tokens. The list holds condition-like items (property, selection, search set, section
 * box and nested GroupPresenter) with logical operator presenters between them and an optional
 * leading NOT. AddPresenter always inserts in front of the last item, which ResetToDefaultState
 * sets to an add-token presenter. AddTokens parses a token stream into presenters: bracketed
 * sub-expressions go into groups and SEARCH_IN blocks go into the separate search-within
 * presenter. FillInExpressionTokens writes the list back out in the same shape. Structural edits
 * (add, replace, duplicate, negate, remove, drag and drop) go through AddPresenterAt and
 * RemoveWithLogicalSilentAt, which create or drop the neighbouring logical presenters. Each
 * created presenter is registered for input and wired to handlers that keep the validity flag
 * current and re-raise requests through this class's events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ralveto.Project.Props5.Search;
using vim;
using input2;
using input2.tools;
using UnityEngine.UI;
using aux;
using static ralveto.Project.Props5.Search.Set;
using Search = ralveto.Project.Props5.Search;

namespace FindItems
{
    using Marker = vim.Marker;

    /// <summary>
    /// Serves three roles besides holding the expression: it is an input consumer that forwards
    /// input to its own queue, a cloner whose Clone overloads rebuild a foreign presenter inside
    /// this list, and a drag-and-drop endpoint through the explicit IBaseListDragNDropAPI methods
    /// near the end.
    /// </summary>
    public class BaseConditionList : IInteractableConsumer, IToggleConsumer, IConditionLikeItemCloner, IBaseListDragNDropAPI
    {
        public const int SelectedPathsOnlyItemsThreshold = 128;

        /// <summary>
        /// One dropdown instance is shared by this list and every group it creates, because
        /// CreateGroupPresenter hands it to the factory. Its options are rebuilt each time a
        /// condition's replace menu action runs.
        /// </summary>
        public AppProfiler.Dropdown replaceWithAnotherConditionDropdown;
        public event Action OnInteracted;
        public event Action OnRefreshViewRequired;
        public event Action OnRefreshLayoutRequired;
        public event Action OnPropertyConditionFlagsChanged;
        /// <summary>
        /// This list raises it with a null group for its own add-token request. Requests from
        /// nested groups are re-raised with whatever group argument the group supplies.
        /// </summary>
        public event Action<GroupPresenter, MarkerSearchSet> OnAddUnpackedSSet;
        /// <summary>
        /// Raised with null when this list's own add-token presenter asks for a section box. Group
        /// requests are forwarded with the group's argument.
        /// </summary>
        public event Action<GroupPresenter> OnAddBoxConditionRequested;
        public event Action<SectionBoxConditionPresenter> OnBoxConditionEditRequested;
        public event Action<ISingleConditionPresenter> OnConditionReplaceBySectionBoxRequested;
        public event Action<ISingleConditionPresenter> OnConditionReplaceBySearchSetConditionsRequested;

        /// <summary>
        /// Receives the search-within presenter, a group or a single condition presenter, each
        /// acting as an IConditionBuildSource whose selection should be tested.
        /// </summary>
        public event Action<IConditionBuildSource> OnTestSelectionRequested;

        #region State
        /// <summary>
        /// Builds every child presenter. It is needed before ResetToDefaultState runs in the
        /// constructor, because that call creates the add-token presenter.
        /// </summary>
        FindItemsConditionListItemFactory itemFactory;
        /// <summary>
        /// True while at least one direct condition-like child reports itself valid.
        /// Presenter_OnIsValidChanged and RemoveConditionLikePresenter keep it current, and
        /// ResetToDefaultState sets it back to false.
        /// </summary>
        EventedProperty<bool> isListValidProp = new EventedProperty<bool>(false);
        /// <summary>
        /// Passed unchanged to the factory for every single-condition presenter this list creates.
        /// </summary>
        bool isInGroup;
        /// <summary>
        /// Stored by SetAvailableWidth so that presenters created later get the same width. For
        /// example, base 400 with item offset 20 and group offset 10 gives new conditions 380 and
        /// new groups 390.
        /// </summary>
        float baseAvailableWidth;
        int itemsHorizontalOffset;
        int groupsHorizontalOffset;
        /// <summary>
        /// Supplies the default flags for manually added property conditions. It is also used when
        /// a property condition is reset, and when CheckPropertyConditionFlag finds no property
        /// condition to inspect.
        /// </summary>
        Func<Search.PropertyCondition.FlagsEnum> flagsForManuallyAddedConditionProvider;
        /// <summary>
        /// Held apart from allPresenters: it is registered once in the constructor and is only
        /// cleared, never unregistered, by ResetToDefaultState. FillInExpressionTokens wraps the
        /// list in a SEARCH_IN block whenever it is not in its default state.
        /// </summary>
        SearchWithinPresenter searchWithinPresenter;
        /// <summary>
        /// Built from isListValidProp together with a PropertyNot of the search-within default
        /// state, so either a valid condition or a non-default search-within can affect it.
        /// </summary>
        public IGetEventedProperty<bool> IsValidProp { get; }
        public IReadOnlyList<IItemPresenter> Presenters => allPresenters;

        /// <summary>
        /// Layout kept by the add and remove helpers, for example [NOT, A, AND, B, OR, C,
        /// AddToken]. Logical presenters sit only between two condition-like items, plus an
        /// optional first NOT whose operator is EMPTY.
        /// </summary>
        List<IItemPresenter> allPresenters = new List<IItemPresenter>();
        List<AppProfiler.DropdownOptions> replaceWithAnotherConditionDropdownOptions = new List<AppProfiler.DropdownOptions>();
        #endregion

        /// <summary>
        /// Receives the search-within presenter and every presenter this list creates, except
        /// logical presenters, which are never registered. Consume and Fill forward input through
        /// it, and removed presenters are unregistered from it.
        /// </summary>
        ConsumersQueueOrederedByInteractions consumersQueue = new ConsumersQueueOrederedByInteractions("Base condition list");

        /// <summary>
        /// The search-within presenter is registered and hooked up before ResetToDefaultState,
        /// which then puts in the add-token presenter. From then on the list is never empty.
        /// </summary>
        public BaseConditionList(FindItemsConditionListItemFactory itemFactory, Func<Search.PropertyCondition.FlagsEnum> flagsForManuallyAddedConditionProvider, AppProfiler.Dropdown replaceWithAnotherConditionDropdown, bool isInGroup, SearchWithinPresenter searchWithinPresenter)
        {
            this.itemFactory = itemFactory;
            this.flagsForManuallyAddedConditionProvider = flagsForManuallyAddedConditionProvider;
            this.replaceWithAnotherConditionDropdown = replaceWithAnotherConditionDropdown;
            this.isInGroup = isInGroup;
            this.searchWithinPresenter = searchWithinPresenter;

            this.consumersQueue.Register(searchWithinPresenter);
            // Reads searchWithinPresenter.IsDefaultStateProp, so the presenter must be assigned
            // before this line.
            this.IsValidProp = new AnyTrueProps(isListValidProp, new PropertyNot(searchWithinPresenter.IsDefaultStateProp));

            searchWithinPresenter.OnInteracted += CallOnInteracted;
            searchWithinPresenter.OnTestSelection += SearchWithinPicker_OnTestSelectionRequested;

            ResetToDefaultState();
        }

        #region Drag n Drop
        /// <summary>
        /// Lazily yields every drag source whose view exists. An expanded group yields its own
        /// inner dragables first, then itself, so nested items come before their enclosing group.
        /// </summary>
        public IEnumerable<DragNDropDragable> GetVisibleDragables()
        {
            for (int i = 0; i < allPresenters.Count; i++)
            {
                var presenter = allPresenters[i];
                if (presenter.IsViewExist)
                {
                    if (presenter is IConditionLikeItemPresenter dragableItem)
                    {
                        if (presenter is GroupPresenter group && group.IsExpanded)
                        {
                            foreach (var item in group.GetVisibleDragables())
                            {
                                yield return item;
                            }
                        }

                        // The operator a dragged item carries comes from the logical presenter
                        // just before it. A missing operator, or the EMPTY operator of a leading
                        // NOT, becomes AND. For example, in [NOT, A, …], A is dragged as AND with
                        // isLogicalNot true.
                        var prevItem = i > 0 ? allPresenters[i - 1] as LogicalTokenPresenter : null;
                        var isLogicalNot = prevItem?.IsNot ?? false;
                        var logicalOp = prevItem != null && prevItem.logical != LogicalOP.EMPTY ? prevItem.logical : LogicalOP.AND;

                        yield return new DragNDropDragable
                        {
                            item = dragableItem,
                            list = this,
                            logical = logicalOp,
                            isLogicalNot = isLogicalNot
                        };
                    }
                }
            }
        }
        /// <summary>
        /// Yields drop areas for every visible condition-like item and for the add-token presenter,
        /// skipping the item being dragged. Expanded groups contribute their inner targets before
        /// their own area.
        /// </summary>
        public IEnumerable<DragNDropTarget> GetVisibleDropTargets(IItemPresenter skipItem)
        {
            for (int i = 0; i < allPresenters.Count; i++)
            {
                var presenter = allPresenters[i];

                if (presenter == skipItem)
                {
                    continue;
                }
                if (!presenter.IsViewExist)
                {
                    continue;
                }

                if (presenter is IConditionLikeItemPresenter || presenter is AddTokenPresenter)
                {
                    if (presenter is GroupPresenter group && group.IsExpanded)
                    {
                        foreach (var target in group.GetVisibleDropTargets(skipItem))
                        {
                            yield return target;
                        }
                    }

                    // The index is passed so the area can be widened over the logical presenter
                    // that precedes this item.
                    var rect = GetDropAreaScreenRect(i, presenter);
                    yield return new DragNDropTarget
                    {
                        screenRect = rect,
                        mainItem = presenter,
                        list = this
                    };
                }
            }
        }
        /// <summary>
        /// Converts the item's active view area to a screen rectangle through the UI camera. Its
        /// lower-left corner comes from the item and its upper-right corner from the item, or from
        /// the preceding logical presenter when one exists.
        /// </summary>
        private Rect GetDropAreaScreenRect(int i, IItemPresenter item)
        {
            var rectTrans = item.GetActiveViewArea();
            var leftdownPoint = rectTrans.TransformPoint(rectTrans.rect.min);
            var rightupPoint = rectTrans.TransformPoint(rectTrans.rect.max);

            //for conditions that located between logical operators
            LogicalTokenPresenter logical = null;
            // Taking the max corner from the preceding logical presenter stretches the drop area
            // over that operator as well, so a drop on the operator still targets this condition.
            if (i > 0 && CheckIsLogicalAt(i - 1, out logical))
            {
                var rectTransLogical = logical.GetActiveViewArea();
                if (rectTransLogical != null)
                {
                    //take a max point from logical presenter
                    rightupPoint = rectTransLogical.TransformPoint(rectTransLogical.rect.max);
                }
            }

            // Both corners are projected separately, and Rect.MinMaxRect then builds the screen
            // rectangle from the projected x and y values.
            var point1 = RectTransformUtility.WorldToScreenPoint(UnityHelpers.UICamera, leftdownPoint);
            var point2 = RectTransformUtility.WorldToScreenPoint(UnityHelpers.UICamera, rightupPoint);

            return Rect.MinMaxRect(point1.x, point1.y, point2.x, point2.y);
        }
        #endregion
        #region Board errors
        /// <summary>
        /// Collects blocking error messages into the caller's list. The search-within errors come
        /// first, then those of each condition-like child in list order; groups are asked the same
        /// way.
        /// </summary>
        public void GetBlockerErrors(List<string> errorOutputList)
        {
            searchWithinPresenter.GetBlockerErrors(errorOutputList);

            foreach (var presenter in allPresenters)
            {
                if (presenter is IConditionLikeItemPresenter conditionPresenter)
                {
                    conditionPresenter.GetBlockerErrors(errorOutputList);
                }
            }
        }
        /// <summary>
        /// Re-evaluates broken search-set references. The search-within presenter goes first, then
        /// each search-set child is refreshed with its own SetCondition, and groups repeat the walk
        /// inside themselves.
        /// </summary>
        public void RefreshSearchSetsBrokenStatus()
        {
            searchWithinPresenter.RefreshSearchSetsBrokenStatus();

            foreach (var presenter in allPresenters)
            {
                if (presenter is SearchSetConditionPresenter setPresenter)
                {
                    setPresenter.Refresh(setPresenter.SetCondition);
                }
                else if(presenter is GroupPresenter groupPresenter)
                {
                    groupPresenter.RefreshSearchSetsBrokenStatus();
                }
            }
        }
        #endregion

        /// <summary>
        /// Reports whether one property-condition flag is set on none, all or some of the property
        /// conditions in this list and its groups. Presenters of other kinds are ignored. For
        /// example, one condition with the flag and one without gives ALL and then NONE, and the
        /// result is SOME.
        /// </summary>
        public FlagState CheckPropertyConditionFlag(Search.PropertyCondition.FlagsEnum singleFlag)
        {
            FlagState? matchState = null;
            foreach (var presenter in allPresenters)
            {
                FlagState presenterState;
                if (presenter is PropertyConditionPresenter propertyPresenter)
                {
                    presenterState = (propertyPresenter.SelectedFlags & singleFlag) == 0 ? FlagState.NONE : FlagState.ALL;
                }
                else if (presenter is GroupPresenter group)
                {
                    presenterState = group.CheckPropertyConditionFlag(singleFlag);
                }
                else
                {
                    continue;
                }

                // The first counted presenter fixes the state to compare against. Any later
                // different state, or any SOME coming from a group, ends the loop with SOME.
                if (matchState == null)
                {
                    matchState = presenterState;
                }
                if (presenterState != FlagState.SOME && presenterState == matchState)
                {
                    continue;
                }

                matchState = FlagState.SOME;
                break;
            }

            // When nothing was counted (no property conditions or groups), the default flags for
            // new conditions decide between NONE and ALL, so the toggle matches what the next
            // added condition would get.
            if (matchState == null)
            {
                matchState = (flagsForManuallyAddedConditionProvider() & singleFlag) == 0 ? FlagState.NONE : FlagState.ALL;
            }

            return matchState.Value;
        }

        /// <summary>
        /// Applies a flag change to every property condition, descending into groups. The new flag
        /// set is computed from each presenter's current flags by
        /// HelperV5.ChangePropertyConditionFlagsState. No event is raised here.
        /// </summary>
        public void SetFlagsState(Search.PropertyCondition.FlagsEnum changedFlags, bool boolState)
        {
            foreach (var presenter in allPresenters)
            {
                if (presenter is PropertyConditionPresenter propertyConditionPresenter)
                {
                    Search.PropertyCondition.FlagsEnum newFlags = HelperV5.ChangePropertyConditionFlagsState(propertyConditionPresenter.SelectedFlags, changedFlags, boolState);
                    propertyConditionPresenter.RefreshFlags(newFlags);
                }
                else if (presenter is GroupPresenter group)
                {
                    group.SetFlagsState(changedFlags, boolState);
                }
            }
        }
        /// <summary>
        /// Empties the list back to just an add-token presenter. Children are unregistered from the
        /// input queue and released before the list is cleared. The search-within presenter is
        /// cleared but stays registered, and the list becomes invalid.
        /// </summary>
        public void ResetToDefaultState()
        {
            foreach (var presenter in allPresenters)
            {
                if (presenter is IInteractableConsumer consumer)
                {
                    this.consumersQueue.Unregister(consumer);
                }
            }
            ReleaseChildren();

            searchWithinPresenter.Clear();
            allPresenters.Clear();
            // A freshly created add-token presenter is put back, so appends through AddPresenter
            // always have a last item to insert in front of.
            allPresenters.Add(CreateAddTokenPresenter());
            isListValidProp.Value = false;
        }
        /// <summary>
        /// Replaces the whole content with the parsed expression. A null expression leaves only the
        /// add-token presenter, because the reset has already run.
        /// </summary>
        public void RefreshByTokens(List<Token> expression)
        {
            ResetToDefaultState();
            AddTokens(expression);
        }
        public void RefreshSearchWithinByForeignPresenter(SearchWithinPresenter presenter)
        {
            searchWithinPresenter.Refresh(presenter);
        }
        /// <summary>
        /// Parses a flat token stream into presenters appended to this list. NOT, OR and AND tokens
        /// are buffered until the next condition or bracketed group consumes them. For example, A
        /// OR NOT B AND ( C OR D ) adds A, then B with OR and NOT, then a group built from C OR D
        /// joined with AND.
        /// </summary>
        public void AddTokens(List<Token> expression)
        {
            var logicalTokens = new List<Token>();
            var subGroupTokens = new List<Token>();
            int groupDepth = 0;
            if (expression == null)
            {
                return;
            }
            foreach (var token in expression)
            {
                // The outermost left bracket is dropped, and nested ones are kept in
                // subGroupTokens so the group's own parse sees its inner brackets.
                if (token.Type == TokenEnum.LeftBracket)
                {
                    if (groupDepth > 0)
                    {
                        subGroupTokens.Add(token);
                    }
                    groupDepth++;
                    continue;
                }
                // Only tokens at bracket depth zero become direct children. Anything other than a
                // logical token or a condition is logged and skipped.
                if (groupDepth == 0)
                {
                    if (AddLogicalToken(token, logicalTokens))
                    {
                        logicalTokens.Add(token);
                    }
                    else
                    if (token.Type == TokenEnum.Condition)
                    {
                        // Several buffered operators fold into one: OR wins over AND, and any NOT
                        // negates the condition.
                        var data = GetLogicalTokensAndClear(logicalTokens);
                        var op = data.Item1;
                        var isNot = data.Item2;

                        AddCondition(token.condition, op, isNot);
                    }
                    else
                    {
                        UnityEngine.Debug.LogError("Exception: Failed to process expression token " + token.Type);
                    }
                }
                else
                {
                    // The right bracket that returns the depth to zero closes the sub-expression
                    // and is not added. Inner right brackets fall through and are kept.
                    if (token.Type == TokenEnum.RightBracket)
                    {
                        groupDepth--;
                        if (groupDepth == 0)
                        {
                            ProcessSubGroupTokens(logicalTokens, subGroupTokens);
                            subGroupTokens.Clear();
                            continue;
                        }
                    }

                    subGroupTokens.Add(token);
                }
            }

            // Unbalanced brackets are only logged. Presenters already added stay, and a trailing
            // unclosed sub-expression is never turned into a presenter.
            if (groupDepth != 0)
            {
                UnityEngine.Debug.LogErrorFormat("Exception: Parsing expression tokens ended with group depth {0} - should be 0", groupDepth);
            }
        }

        /// <summary>
        /// A sub-expression that starts with SEARCH_IN fills the search-within presenter and this
        /// list instead of creating a group. In that branch the buffered logical tokens are not
        /// cleared, so they carry over to the next condition or group.
        /// </summary>
        private void ProcessSubGroupTokens(List<Token> logicalTokens, List<Token> subGroupTokens)
        {
            if (subGroupTokens.FirstOrDefault()?.Type == TokenEnum.SEARCH_IN)
            {
                ProcessSearchInBlock(subGroupTokens);
            }
            else
            {
                var data = GetLogicalTokensAndClear(logicalTokens);
                var op = data.Item1;
                var isNot = data.Item2;

                // The new group takes the folded operator and NOT of the logical tokens that came
                // before its opening bracket.
                AddGroup(subGroupTokens, op, isNot);
            }
        }

        /// <summary>
        /// The header goes to the search-within presenter, and the body is parsed into this same
        /// list rather than into a group. Either part may be empty and is then skipped.
        /// </summary>
        private void ProcessSearchInBlock(List<Token> subGroupTokens)
        {
            ParseSearchInBlock(subGroupTokens, out var headerTokens, out var bodyTokens);

            if (headerTokens.Count > 0)
            {
                searchWithinPresenter.Refresh(headerTokens);
            }
            if (bodyTokens.Count > 0)
            {
                AddTokens(bodyTokens);
            }
        }

        /// <summary>
        /// Splits the inner tokens of a search-in block, in the shape FillInExpressionTokens
        /// writes: SEARCH_IN ( header ) AND ( body ). Each part's outer brackets are dropped and
        /// its inner brackets are kept.
        /// </summary>
        private void ParseSearchInBlock(List<Token> subGroupTokens, out List<Token> headerTokens, out List<Token> bodyTokens)
        {
            headerTokens = new List<Token>();
            bodyTokens = new List<Token>();

            bool isProcessingHeader = false;
            bool isProcessingBody = false;
            int depth = 0;

            foreach (var token in subGroupTokens)
            {
                // Only the bracket that opens a header or body (depth 1) is skipped. Deeper left
                // brackets fall through and are collected with their content.
                if (token.Type == TokenEnum.LeftBracket)
                {
                    depth++;
                    if (depth == 1)
                    {
                        continue;
                    }
                }
                else if (token.Type == TokenEnum.RightBracket)
                {
                    depth--;
                }

                // A part ends when the depth returns to zero, so its closing bracket is not
                // collected.
                if(isProcessingHeader)
                {
                    if (depth == 0)
                    {
                        isProcessingHeader = false;
                    }
                    else
                    {
                        headerTokens.Add(token);
                    }
                }
                else if (isProcessingBody)
                {
                    if (depth == 0)
                    {
                        isProcessingBody = false;
                    }
                    else
                    {
                        bodyTokens.Add(token);
                    }
                }
                else
                {
                    // Between parts, SEARCH_IN starts the header and AND starts the body. Any
                    // other token at depth zero is ignored.
                    if (token.Type == TokenEnum.SEARCH_IN)
                    {
                        isProcessingHeader = true;
                    }
                    else if (token.Type == TokenEnum.AND)
                    {
                        isProcessingBody = true;
                    }
                }
            }


            if (depth != 0)
            {
                UnityEngine.Debug.LogErrorFormat("Exception: Parsing search in block tokens ended with depth {0} - should be 0", depth);
            }
        }

        /// <summary>
        /// Appends NOT, OR and AND tokens to the buffer itself and returns true for them, so other
        /// token types can be tried next.
        /// </summary>
        bool AddLogicalToken(Token token, List<Token> logicalTokens)
        {
            if (token.Type == TokenEnum.NOT ||
                token.Type == TokenEnum.OR ||
                token.Type == TokenEnum.AND)
            {
                logicalTokens.Add(token);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Folds the buffered operators into one operator and a NOT flag, then empties the buffer
        /// for the next item. For example, [AND, NOT] gives (AND, true), [OR, AND] gives (OR,
        /// false), and an empty buffer gives (AND, false).
        /// </summary>
        private (LogicalOP op, bool isNot) GetLogicalTokensAndClear(List<Token> logicalTokens)
        {
            LogicalOP op;
            bool isNot;

            var hasOr = logicalTokens.Exists((x) => { return x.Type == TokenEnum.OR; });
            op = hasOr ? LogicalOP.OR : LogicalOP.AND;
            isNot = logicalTokens.Exists((x) => { return x.Type == TokenEnum.NOT; });

            logicalTokens.Clear();

            return (op, isNot);
        }

        /// <summary>
        /// Records the replacement statistic before anything else, so it is counted even when the
        /// getter returns null and nothing changes. Only this level is searched, and the getter
        /// runs only when the presenter is found.
        /// </summary>
        private void ReplacePresenterWithOther(ISingleConditionPresenter presenterToBeReplaced, Func<IItemPresenter> newPresenterGetter)
        {
            Statistics.AddStat(StatActionType.CONDITIONS_REPLACED_WITH_SELECTION);
            var index = allPresenters.IndexOf(presenterToBeReplaced);
            if (index >= 0)
            {
                var newPresenter = newPresenterGetter();
                if (newPresenter != null)
                {
                    ReplacePresenterWithOther(newPresenter, index);
                }
            }
        }

        /// <summary>
        /// Replaces the given presenter, wherever it sits in this list or its groups, by a
        /// presenter rebuilt from the condition. The lambda runs on whichever list owns the slot,
        /// so the new presenter is registered and wired there.
        /// </summary>
        public bool FindAndReplaceConditionRecursive(IItemPresenter presenter, Condition condition)
        {
            Func<BaseConditionList, IItemPresenter> getter = (list) =>
            {
                return list.TryCreateConditionPresenterFromData(condition);
            };
            return FindAndReplaceConditionRecursive(presenter, getter);
        }
        /// <summary>
        /// Wraps clones of the given foreign presenters in a new group and puts it where the child
        /// presenter stood. Only direct children of this list are looked up. If the child is not
        /// found, the group is built but never inserted.
        /// </summary>
        public void FindAndReplaceChildConditionByGroupOfForeignPresenters(IConditionLikeItemPresenter presenter, List<IItemPresenter> foreignPresenters)
        {
            var group = CreateGroupPresenter();

            LogicalTokenPresenter logical = null;
            foreach (var foreignPresenter in foreignPresenters)
            {
                if (foreignPresenter is LogicalTokenPresenter logicalPres)
                {
                    logical = logicalPres;
                }
                else if (foreignPresenter is IConditionLikeItemPresenter conditionLikePresenter)
                {
                    // Each clone takes the operator and NOT of the last logical presenter seen
                    // before it. Before any logical presenter has been seen, OR and no NOT are
                    // used; the group's first item drops its operator anyway.
                    var op = logical?.logical ?? LogicalOP.OR;
                    var isNot = logical?.IsNot ?? false;
                    group.AddCloneOfForeignPresenter(conditionLikePresenter, op, isNot);
                }
            }

            // The replaced child's operator is read before removal, because removal also deletes
            // that logical presenter. The child's NOT flag is not carried over.
            LogicalOP prevLogical = LogicalOP.AND;
            var index = allPresenters.IndexOf(presenter);
            if (index > 0)
            {
                if (allPresenters[index - 1] is LogicalTokenPresenter prevLogicalPresenter)
                {
                    prevLogical = prevLogicalPresenter.logical;
                }
            }

            if (index >= 0)
            {
                RemoveWithLogicalSilentAt(index);
                // RemoveWithLogicalSilentAt took out the child and its preceding logical, so
                // index-1 is where the child now has to go back. AddPresenterAt recreates the
                // operator from prevLogical.
                AddPresenterAt((index > 0) ? index - 1 : index, group, prevLogical, instantRefresh: true);
                group.ForceRefreshView();
            }
        }
        /// <summary>
        /// Like the condition-based overload, but the replacement is a group filled by parsing the
        /// given sub-expression tokens. The group is created by the list that owns the replaced
        /// presenter.
        /// </summary>
        public void FindAndReplaceConditionRecursiveByGroup(ISingleConditionPresenter presenter, List<Token> subGroupTokens)
        {
            Func<BaseConditionList, IItemPresenter> getter = (list) =>
            {
                var resultPresenter = list.CreateGroupPresenter();
                resultPresenter.RefreshByTokens(subGroupTokens);
                return resultPresenter;
            };
            FindAndReplaceConditionRecursive(presenter, getter);
        }

        /// <summary>
        /// Depth-first search: this level is checked first, then each group in list order, stopping
        /// at the first hit. True means the presenter was found, even when the getter returned null
        /// and ReplacePresenterWithOther only logged an error.
        /// </summary>
        public bool FindAndReplaceConditionRecursive(IItemPresenter presenter, Func<BaseConditionList, IItemPresenter> newPresenterGetter)
        {
            var index = allPresenters.IndexOf(presenter);
            if (index >= 0)
            {
                var newPresenter = newPresenterGetter(this);
                ReplacePresenterWithOther(newPresenter, index);
                return true;
            }

            foreach (var other in Presenters)
            {
                if (other is GroupPresenter group)
                {
                    if (group.FindAndReplaceConditionRecursive(presenter, newPresenterGetter))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// CreateCloneIn builds the copy through this list's Clone methods, so the clone is
        /// registered and wired here. It is then appended in front of the last item.
        /// </summary>
        public void AddCloneOfForeignPresenter(IConditionLikeItemPresenter foreignPresenter, LogicalOP logical = LogicalOP.AND, bool isLogicalNot = false, bool instantRefresh = false)
        {
            var clonePresenter = foreignPresenter.CreateCloneIn(this);
            AddPresenter(clonePresenter, logical, isLogicalNot, instantRefresh);
        }

        /// <summary>
        /// Used by drag and drop to put a clone at a computed index. The view refresh is always
        /// requested here.
        /// </summary>
        void InsertCloneOfForeignPresenter(int i, IConditionLikeItemPresenter foreignPresenter, LogicalOP logical = LogicalOP.AND, bool isLogicalNot = false, bool instantRefresh = false)
        {
            var clonePresenter = foreignPresenter.CreateCloneIn(this);
            AddPresenterAt(i, clonePresenter, logical, isLogicalNot, instantRefresh: true);
        }

        /// <summary>
        /// Depth-first check of whether the given group is one of this list's groups or sits inside
        /// one of them. Identity is compared by reference.
        /// </summary>
        public bool CheckGroupExistsRecursive(GroupPresenter targetGroup)
        {
            foreach (var presenter in this.Presenters)
            {
                if (presenter is GroupPresenter group)
                {
                    if (group == targetGroup)
                    {
                        return true;
                    }
                    if (group.CheckGroupExistsRecursive(targetGroup))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Puts a new presenter in the slot at index and keeps the operator and NOT that preceded
        /// it. For example, replacing B in [A, OR, B, AddToken] removes B and OR, giving [A,
        /// AddToken], then inserts X at 1 and recreates OR: [A, OR, X, AddToken]. A null presenter
        /// only logs an error.
        /// </summary>
        private void ReplacePresenterWithOther(IItemPresenter conditionPresenter, int index)
        {
            if (conditionPresenter != null)
            {
                LogicalOP prevLogical = LogicalOP.EMPTY;
                bool prevIsNot = false;
                bool prevExist = false;
                if (index > 0)
                {
                    if (allPresenters[index - 1] is LogicalTokenPresenter prevLogicalPresenter)
                    {
                        prevExist = true;
                        prevLogical = prevLogicalPresenter.logical;
                        prevIsNot = prevLogicalPresenter.IsNot;
                    }
                    else
                    {
                        // Every condition after the first should be preceded by a logical
                        // presenter. When it isn't, this is only logged, and the new presenter is
                        // inserted at index with no operator carried over.
                        UnityEngine.Debug.LogError("unexpected");
                    }
                }

                RemoveWithLogicalSilentAt(index);
                // Index-1 is used when a preceding logical existed, because removal deleted it as
                // well. A leading NOT passes EMPTY with isNot true, and AddPresenterAt then
                // recreates it through CreateLogicalNOT_IfFirst.
                AddPresenterAt((prevExist) ? index - 1 : index, conditionPresenter, prevLogical, prevIsNot);
            }
            else
            {
                UnityEngine.Debug.LogError("Failed to process condition expression token");
            }
        }

        /// <summary>
        /// Appends every condition with the same operator and no NOT, without a view refresh.
        /// Conditions that can't be turned into presenters are logged and skipped.
        /// </summary>
        public void AddConditions<T>(List<T> conditions, LogicalOP logical) where T : Condition
        {
            foreach (var condition in conditions)
            {
                AddCondition(condition, logical, isLogicalNot: false);
            }
        }

        /// <summary>
        /// The group parses its own tokens before it is appended. It is appended without a refresh
        /// because this is reached while parsing an expression.
        /// </summary>
        public void AddGroup(List<Token> subGroupTokens, LogicalOP logicalOP, bool isLogicalNot)
        {
            var presenter = CreateGroupPresenter();
            presenter.RefreshByTokens(subGroupTokens);
            AddPresenter(presenter, logicalOP, isLogicalNot, instantRefresh: false);
        }

        /// <summary>
        /// Used while parsing. A condition whose type is not supported is logged and dropped, and
        /// the rest of the expression still loads.
        /// </summary>
        private void AddCondition(Condition condition, LogicalOP logicalOP, bool isLogicalNot)
        {
            var presenter = TryCreateConditionPresenterFromData(condition);
            if (presenter == null)
            {
                UnityEngine.Debug.LogError("Failed to process condition expression token");
                return;
            }

            AddPresenter(presenter, logicalOP, isLogicalNot, instantRefresh: false);
        }

        /// <summary>
        /// Stores the widths for later presenters and resizes existing ones. Groups get the width
        /// minus the group offset, and every other presenter, logical and add-token items included,
        /// gets the width minus the item offset.
        /// </summary>
        public void SetAvailableWidth(float baseAvailableWidth, int itemsHorizontalOffset, int groupsHorizontalOffset)
        {
            this.baseAvailableWidth = baseAvailableWidth;
            this.itemsHorizontalOffset = itemsHorizontalOffset;
            this.groupsHorizontalOffset = groupsHorizontalOffset;

            foreach (var presenter in allPresenters)
            {
                if (presenter is GroupPresenter)
                {
                    presenter.SetAvailableWidth(baseAvailableWidth - groupsHorizontalOffset);
                }
                else
                {
                    presenter.SetAvailableWidth(baseAvailableWidth - itemsHorizontalOffset);
                }
            }
        }

        public void CollapseDropdowns()
        {
            foreach (var presenter in allPresenters)
            {
                presenter.CollapseDropdowns();
            }
        }

        #region Invalid
        /// <summary>
        /// Stops at the first condition-like child whose IsValidProp is false. A group whose own
        /// flag is true is still asked about invalid conditions inside it.
        /// </summary>
        public bool CheckAnyInvalidConditionsRecursive()
        {
            foreach (var presenter in allPresenters)
            {
                if (presenter is IConditionLikeItemPresenter conditionPresenter)
                {
                    if (!conditionPresenter.IsValidProp.Value)
                    {
                        return true;
                    }
                    if (conditionPresenter is GroupPresenter group)
                    {
                        if(group.CheckAnyInvalidConditions())
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Removes invalid single conditions and asks groups to do the same inside themselves;
        /// invalid groups are not removed here. The walk goes from the end because each removal
        /// also deletes the preceding logical, which only shifts items that have already been
        /// visited.
        /// </summary>
        public bool RemoveInvalidConditionsRecursive()
        {
            var startCount = allPresenters.Count;
            if (startCount > 0)
            {
                var i = startCount - 1;
                for (; i >= 0 ; i--)
                {
                    var presenter = allPresenters[i];
                    if (presenter is ISingleConditionPresenter conditionPresenter)
                    {
                        if (!conditionPresenter.IsValidProp.Value)
                        {
                            RemoveConditionLikePresenter(conditionPresenter);
                        }
                    }
                    else if (presenter is GroupPresenter group)
                    {
                        group.RemoveInvalidConditionsRecursive();
                    }
                }
            }
            // True only if this level lost items. Removals that happen solely inside groups are
            // not reflected.
            return startCount > allPresenters.Count;
        }

        /// <summary>
        /// Items that are not condition-like, such as logical presenters, are ignored. Operators
        /// are still removed together with the conditions they precede.
        /// </summary>
        public void RemoveChildrenConditions(IEnumerable<IItemPresenter> childrenToRemove)
        {
            foreach (var presenter in childrenToRemove)
            {
                if (presenter is IConditionLikeItemPresenter conditionLike)
                {
                    RemoveConditionLikePresenter(conditionLike);
                }
            }
        }
        #endregion

        /// <summary>
        /// Releases every child but leaves them in the list and in the input queue.
        /// ResetToDefaultState unregisters them first and clears the list afterwards.
        /// </summary>
        public void ReleaseChildren()
        {
            foreach (var presenter in allPresenters)
            {
                presenter.Release();
            }
        }

        /// <summary>
        /// Flips the operator: OR becomes AND, and anything else, including the EMPTY operator of a
        /// leading NOT, becomes OR. The NOT flag is kept.
        /// </summary>
        private void Presenter_OnToggleAndOrRequested(LogicalTokenPresenter presenter)
        {
            LogicalOP newLogical = presenter.logical == LogicalOP.OR ? LogicalOP.AND : LogicalOP.OR;
            presenter.SetState(newLogical, presenter.IsNot);
        }

        /// <summary>
        /// Clears the NOT on the clicked operator. If it was the leading NOT, it no longer serves
        /// any purpose and is removed, which changes the list, so a view refresh is requested.
        /// </summary>
        private void Presenter_OnClicked_NOT(LogicalTokenPresenter presenter)
        {
            presenter.SetState(presenter.logical, false);
            if (CheckRemoveFirstPresenterIfLogical())
            {
                OnRefreshViewRequired?.Invoke();
            }
        }

        #region Create presenters
        /// <summary>
        /// Picks the presenter kind from ConditionType and checks that the object really is the
        /// matching class. A mismatch or an unknown type logs an error and returns null, which
        /// every caller has to handle.
        /// </summary>
        IItemPresenter TryCreateConditionPresenterFromData(Condition condition)
        {
            IItemPresenter presenter;
            switch (condition.ConditionType)
            {
                case ConditionEnum.Property:
                    if (condition is PropertyCondition propertyCondition)
                    {
                        var propertyData = new PropertyConditionData(propertyCondition);
                        presenter = CreatePropertyConditionPresenter(propertyData, propertyCondition.Flags);
                    }
                    else
                    {
                        presenter = null;
                        UnityEngine.Debug.LogError("Exception TryCreateConditionPresenterFromData unsupported property class");
                    }
                    break;


                case ConditionEnum.Set:
                    if (condition is SetCondition setCondition)
                    {
                        presenter = CreateSearchSetConditionPresenter(setCondition);
                    }
                    else
                    {
                        presenter = null;
                        UnityEngine.Debug.LogError("Exception TryCreateConditionPresenterFromData unsupported set class");
                    }
                    break;

                case ConditionEnum.SmartSelection:
                    if (condition is SmartSelectionCondition smartSelectionCondition)
                    {
                        presenter = CreateSelectionConditionPresenter(smartSelectionCondition, smartSelectionCondition.Mode);
                    }
                    else
                    {
                        presenter = null;
                        UnityEngine.Debug.LogError("Exception TryCreateConditionPresenterFromData unsupported smartSelection class");
                    }
                    break;

                case ConditionEnum.SectionBox:
                    if (condition is SectionBoxCondition sectionBoxCondition)
                    {
                        presenter = CreateSectionBoxConditionPresenter(sectionBoxCondition);
                    }
                    else
                    {
                        presenter = null;
                        UnityEngine.Debug.LogError("Exception TryCreateConditionPresenterFromData unsupported sectionBox class");
                    }
                    break;

                default:
                    UnityEngine.Debug.LogError($"Exception TryCreateConditionPresenterFromData unsupported type: {condition.ConditionType}");
                    presenter = null;
                    break;
            }
            return presenter;
        }

        /// <summary>
        /// Creates a nested group sized with the group offset and sharing the default-flag provider
        /// and the replace dropdown. Its requests are re-raised through this list's events so they
        /// reach the owner from any depth.
        /// </summary>
        GroupPresenter CreateGroupPresenter()
        {
            var presenter = itemFactory.CreateGroup(baseAvailableWidth - groupsHorizontalOffset, flagsForManuallyAddedConditionProvider, replaceWithAnotherConditionDropdown);
            this.consumersQueue.Register(presenter);
            presenter.OnInteracted += CallOnInteracted;
            presenter.OnHeightChanged += Presenter_OnHeightChanged;
            presenter.OnTestSelectionRequested += Presenter_OnTestSelection;
            presenter.OnAddUnpackedSSet += (g, ss) => OnAddUnpackedSSet?.Invoke(g, ss);
            presenter.OnAddBoxConditionRequested += (group) => OnAddBoxConditionRequested?.Invoke(group);
            presenter.OnBoxConditionEditRequested += (p) => OnBoxConditionEditRequested?.Invoke(p);
            presenter.OnConditionReplaceBySectionBoxRequested += (p) => OnConditionReplaceBySectionBoxRequested?.Invoke(p);
            presenter.OnConditionReplaceBySearchSetConditionsRequested += (p) => OnConditionReplaceBySearchSetConditionsRequested?.Invoke(p);
            // The lambdas capture this particular group, so closing it or choosing a menu action
            // acts on the right list entry.
            presenter.OnCloseRequested += () => { RemoveConditionLikePresenter(presenter); };
            presenter.OnMenuActionClicked += (action) => { Group_OnMenuActionClicked(presenter, action); };
            // Only later changes are observed here. The new group is not checked at once, unlike
            // the SetHandlerAndRefresh calls used for single conditions.
            presenter.IsValidProp.OnChanged += Presenter_OnIsValidChanged;
            return presenter;
        }
        /// <summary>
        /// Logical presenters are not registered in the input queue. Their toggle and NOT clicks
        /// are bound through closures to the presenter that was created.
        /// </summary>
        LogicalTokenPresenter CreateLogicalPresenter()
        {
            var presenter = itemFactory.CreateLogicalItem();
            presenter.OnToggleAndOrRequested += () => { Presenter_OnToggleAndOrRequested(presenter); };
            presenter.OnClicked_NOT += () => { Presenter_OnClicked_NOT(presenter); };
            return presenter;
        }
        /// <summary>
        /// The presenter is registered before Refresh loads the selection and mode, then wired for
        /// test selection, closing, menu actions and validity tracking.
        /// </summary>
        SelectionConditionPresenter CreateSelectionConditionPresenter(SmartSelectionCondition smartSelectionCondition, SmartSelectionCondition.ModeEnum mode)
        {
            var presenter = itemFactory.CreateSelectionItem(isInGroup);
            consumersQueue.Register(presenter);
            presenter.Refresh(smartSelectionCondition, mode);
            presenter.OnTestSelectionRequested += () => { Presenter_OnTestSelection(presenter); };
            presenter.OnCloseRequested += () => { RemoveConditionLikePresenter(presenter); };
            presenter.OnMenuActionClicked += (actionType) => { ConditionPresenter_OnMenuActionProcessing(presenter, actionType); };
            presenter.OnInteracted += CallOnInteracted;
            presenter.IsValidProp.SetHandlerAndRefresh(Presenter_OnIsValidChanged);
            return presenter;
        }

        /// <summary>
        /// Groups offer only test selection and negation. Any other action is logged.
        /// </summary>
        private void Group_OnMenuActionClicked(GroupPresenter presenter, FindItemsGroupDropdown.MenuAction actionType)
        {
            switch (actionType)
            {
                case FindItemsGroupDropdown.MenuAction.TEST_SELECTION:
                    Presenter_OnTestSelection(presenter);
                    break;
                case FindItemsGroupDropdown.MenuAction.NEGATE:
                    NegateCondition(presenter);
                    break;

                default:
                    UnityEngine.Debug.LogError($"unexpected group actionType: {actionType}");
                    break;
            }
        }

        /// <summary>
        /// Handles the settings menu shared by selection, section-box, search-set and property
        /// conditions.
        /// </summary>
        void ConditionPresenter_OnMenuActionProcessing(ISingleConditionPresenter presenter, FindItemsSettingsDropdown.MenuAction actionType)
        {
            switch (actionType)
            {
                case FindItemsSettingsDropdown.MenuAction.DUPLICATE:
                    Presenter_OnDuplicate(presenter);
                    break;
                case FindItemsSettingsDropdown.MenuAction.TEST_SELECTION:
                    Presenter_OnTestSelection(presenter);
                    break;
                case FindItemsSettingsDropdown.MenuAction.NEGATE:
                    NegateCondition(presenter);
                    break;
                // The replace submenu is rebuilt each time, with closures bound to this presenter,
                // and then opened at the mouse. Each option replaces the presenter in place
                // through the Replace… helpers below.
                case FindItemsSettingsDropdown.MenuAction.REPLACE_WITH_NEW_CONDITION:
                    replaceWithAnotherConditionDropdownOptions.Clear();
                    replaceWithAnotherConditionDropdownOptions.Add(new AppProfiler.DropdownOptions(UserText.GetLocalizedString("Property condition"), null, null, () => ReplaceWithPropertyCondition(presenter), 0));
                    replaceWithAnotherConditionDropdownOptions.Add(new AppProfiler.DropdownOptions(UserText.GetLocalizedString("Current selection"), null, null, () => ReplaceWithCurrentSelection(presenter), 0));
                    replaceWithAnotherConditionDropdownOptions.Add(new AppProfiler.DropdownOptions(UserText.GetLocalizedString("Search below current selection"), null, null, () => ReplaceWithBelowCurrentSelection(presenter), 0));
                    replaceWithAnotherConditionDropdownOptions.Add(new AppProfiler.DropdownOptions(UserText.GetLocalizedString("Search set"), null, null, () => ReplaceWithSearchset(presenter), 0));
                    replaceWithAnotherConditionDropdownOptions.Add(new AppProfiler.DropdownOptions(UserText.GetLocalizedString("Search set conditions"), null, null, () => ReplaceWithSearchsetConditions(presenter), 0));
                    replaceWithAnotherConditionDropdownOptions.Add(new AppProfiler.DropdownOptions(UserText.GetLocalizedString("Section box"), null, null, () => ReplaceWithSectionBox(presenter), 0));
                    replaceWithAnotherConditionDropdown.SetOptions(replaceWithAnotherConditionDropdownOptions);
                    replaceWithAnotherConditionDropdown.OpenByMouse();
                    break;

                default:
                    UnityEngine.Debug.LogError($"unexpected {actionType}");
                    break;
            }
        }

        /// <summary>
        /// The method group picks the parameterless overload, so the replacement is an empty
        /// property condition with the default flags.
        /// </summary>
        private void ReplaceWithPropertyCondition(ISingleConditionPresenter presenter)
        {
            ReplacePresenterWithOther(presenter, CreatePropertyConditionPresenter);
        }

        /// <summary>
        /// With no current selection the factory returns null, and the condition stays in place.
        /// </summary>
        private void ReplaceWithCurrentSelection(ISingleConditionPresenter presenter)
        {
            ReplacePresenterWithOther(presenter, () => CreateCurrentSelectionPresenterOrThrowAnErrorIfEmpty(SmartSelectionCondition.ModeEnum.Selected));
        }
        private void ReplaceWithBelowCurrentSelection(ISingleConditionPresenter presenter)
        {
            ReplacePresenterWithOther(presenter, () => CreateCurrentSelectionPresenterOrThrowAnErrorIfEmpty(SmartSelectionCondition.ModeEnum.Below));
        }

        /// <summary>
        /// The picker is asynchronous, so the replacement happens in the callback. A null picked
        /// set leaves the condition as it is.
        /// </summary>
        private void ReplaceWithSearchset(ISingleConditionPresenter presenter)
        {
            SearchSetPicker.Instance.Open(true, false, result =>
            {
                HandleReplacePresenterWithPickedSet(result.Set, presenter);
            }, null);
        }
        /// <summary>
        /// This list can't unpack a set's conditions itself, so the request is passed to the owner
        /// together with the presenter to replace.
        /// </summary>
        private void ReplaceWithSearchsetConditions(ISingleConditionPresenter presenter)
        {
            OnConditionReplaceBySearchSetConditionsRequested?.Invoke(presenter);
        }

        private void ReplaceWithSectionBox(ISingleConditionPresenter presenter)
        {
            OnConditionReplaceBySectionBoxRequested?.Invoke(presenter);
        }

        void HandleReplacePresenterWithPickedSet(MarkerSearchSet mss, ISingleConditionPresenter presenter)
        {
            if (mss != null)
            {
                // If HelperV5.Convert can't turn the set into a condition, the creator returns
                // null and nothing is replaced.
                ReplacePresenterWithOther(presenter, () => SearchSetPresenterCreator(mss));
            }
        }

        /// <summary>
        /// Registered, loaded with the condition and wired. Beyond the shared actions, it can push
        /// its box into the 3D view or take the current 3D section box as its new condition.
        /// </summary>
        SectionBoxConditionPresenter CreateSectionBoxConditionPresenter(SectionBoxCondition condition)
        {
            var presenter = itemFactory.CreateSectionBoxItem(isInGroup);
            this.consumersQueue.Register(presenter);
            presenter.Refresh(condition);
            presenter.OnInteracted += CallOnInteracted;
            presenter.OnTestSelectionRequested += () => { Presenter_OnTestSelection(presenter); };
            presenter.OnCloseRequested += () => { RemoveConditionLikePresenter(presenter); };
            presenter.OnEdit_Requested += () => { BoxPresenter_OnEditRequested(presenter); };
            presenter.OnMenuActionClicked += (actionType) => { ConditionPresenter_OnMenuActionProcessing(presenter, actionType); };
            presenter.OnApplyTo3D_Requested += () => { Presenter_OnApplyTo3D_Requested(presenter); };
            presenter.OnUseCurrent3DSectionBoxAsCondition_Requested += (planes) => { Presenter_OnUseCurrent3DSectionBoxAsCondition_Requested(presenter, planes); };
            presenter.IsValidProp.SetHandlerAndRefresh(Presenter_OnIsValidChanged);
            return presenter;
        }


        private void BoxPresenter_OnEditRequested(SectionBoxConditionPresenter presenter)
        {
            OnBoxConditionEditRequested?.Invoke(presenter);
        }

        /// <summary>
        /// Exactly six planes are accepted, so a null or differently sized list is only logged. A
        /// new SectionBoxCondition is built from the planes and their scene binding, and the
        /// presenter is swapped for one created from it.
        /// </summary>
        private void Presenter_OnUseCurrent3DSectionBoxAsCondition_Requested(SectionBoxConditionPresenter presenter, List<Marker.Plane> planes)
        {
            if (planes?.Count == 6)
            {
                var sceneBinding = new SceneBinding(planes);
                var bind = sceneBinding.GetBind();
                var conditionCopy = new SectionBoxCondition(planes, bind);
                ReplacePresenterWithOther(presenter, () => TryCreateConditionPresenterFromData(conditionCopy));
            }
            else
            {
                UnityEngine.Debug.LogError("Exception: UseCurrent3DSectionBoxAsCondition unexpected box data");
            }
        }

        /// <summary>
        /// Hands a copy of the condition's planes to the 3D section box model, so the condition
        /// keeps its own list.
        /// </summary>
        private void Presenter_OnApplyTo3D_Requested(SectionBoxConditionPresenter presenter)
        {
            var planesCopy = presenter.GetPlanesCopy();
            SectionBoxModel.Instance.SetSectionBox(planesCopy);
        }

        /// <summary>
        /// Returns null when the marker set can't be converted to a SetCondition, and callers then
        /// skip adding or replacing.
        /// </summary>
        SearchSetConditionPresenter SearchSetPresenterCreator(MarkerSearchSet mss)
        {
            var setCondition = HelperV5.Convert(mss);
            if (setCondition != null)
            {
                return CreateSearchSetConditionPresenter(setCondition);
            }
            return null;
        }
        SearchSetConditionPresenter CreateSearchSetConditionPresenter(SetCondition setCondition)
        {
            var presenter = itemFactory.CreateSearchSetConditionItem(isInGroup);
            this.consumersQueue.Register(presenter);
            presenter.Refresh(setCondition);
            presenter.OnInteracted += CallOnInteracted;
            presenter.OnTestSelectionRequested += () => { Presenter_OnTestSelection(presenter); };
            presenter.OnCloseRequested += () => { RemoveConditionLikePresenter(presenter); };
            presenter.OnMenuActionClicked += (actionType) => { ConditionPresenter_OnMenuActionProcessing(presenter, actionType); };
            presenter.IsValidProp.SetHandlerAndRefresh(Presenter_OnIsValidChanged);
            return presenter;
        }

        /// <summary>
        /// Creates an empty property condition sized with the item offset. It gets the default
        /// flags before registration, and validity tracking is attached with SetHandlerAndRefresh.
        /// </summary>
        PropertyConditionPresenter CreatePropertyConditionPresenter()
        {
            var presenter = itemFactory.CreatePropertyConditionItem(isInGroup, baseAvailableWidth - itemsHorizontalOffset);
            presenter.RefreshFlags(flagsForManuallyAddedConditionProvider());
            this.consumersQueue.Register(presenter);
            presenter.OnInteracted += CallOnInteracted;
            presenter.OnHeightChanged += Presenter_OnHeightChanged;
            presenter.OnCloseRequested += () => { RemoveConditionLikePresenter(presenter); };
            presenter.OnMenuActionClicked += (actionType) => { ConditionPresenter_OnMenuActionProcessing(presenter, actionType); };
            presenter.OnUserFlagsChanged += Presenter_OnPropertyConditionFlagsChanged;
            presenter.OnUserResetRequested += () => { Presenter_OnPropertyConditionUserResetRequested(presenter); };
            presenter.IsValidProp.SetHandlerAndRefresh(Presenter_OnIsValidChanged);
            return presenter;
        }

        private void Presenter_OnPropertyConditionFlagsChanged()
        {
            OnPropertyConditionFlagsChanged?.Invoke();
        }

        /// <summary>
        /// Puts the condition back to empty data with the current default flags, not the flags it
        /// had before.
        /// </summary>
        private void Presenter_OnPropertyConditionUserResetRequested(PropertyConditionPresenter presenter)
        {
            //user require to reset flags to default by swatching to different property for example
            var intialFlags = flagsForManuallyAddedConditionProvider();
            var emptyCondition = new PropertyConditionData();
            presenter.Refresh(emptyCondition, intialFlags);
        }

        /// <summary>
        /// Used when loading or cloning. The given data and flags replace the defaults set by the
        /// parameterless overload.
        /// </summary>
        PropertyConditionPresenter CreatePropertyConditionPresenter(PropertyConditionData propertyCondition, Search.PropertyCondition.FlagsEnum flags)
        {
            var presenter = CreatePropertyConditionPresenter();
            presenter.Refresh(propertyCondition, flags);
            return presenter;
        }

        /// <summary>
        /// The add-token presenter's requests all append to this list; the section box and
        /// unpacked-set requests go to the owner with a null group.
        /// </summary>
        AddTokenPresenter CreateAddTokenPresenter()
        {
            var presenter = itemFactory.CreateAddTokenItem();
            this.consumersQueue.Register(presenter);
            presenter.OnAddPropertyConditionRequested += Presenter_OnAddPropertyConditionRequested;
            presenter.OnAddCurrentSelectionRequested += Presenter_OnAddCurrentSelectionRequested;
            presenter.OnAddBelowCurrentSelectionRequested += Presenter_OnAddBelowCurrentSelectionRequested;
            presenter.OnAddSearchSetRequested += Presenter_OnAddSearchSetRequested;
            presenter.OnAddSearchSetConditionsRequested += Presenter_OnAddSearchSetConditionsRequested;
            presenter.OnAddSectionBoxRequested += Presenter_OnAddSelectionBoxRequested;
            presenter.OnAddGroupRequested += Presenter_OnAddGroupRequested;
            presenter.OnInteracted += CallOnInteracted;
            return presenter;
        }
        #endregion
        /// <summary>
        /// Unregisters, removes the presenter together with its preceding operator, recomputes
        /// validity from the remaining children and asks for a layout refresh rather than a view
        /// refresh.
        /// </summary>
        void RemoveConditionLikePresenter(IConditionLikeItemPresenter presenter)
        {
            this.consumersQueue.Unregister(presenter);
            RemoveWithLogicalSilent(presenter);
            isListValidProp.Value = CheckIsAnyValidPresenter();
            OnRefreshLayoutRequired?.Invoke();
        }

        private void SearchWithinPicker_OnTestSelectionRequested()
        {
            OnTestSelectionRequested?.Invoke(searchWithinPresenter);
        }
        private void Presenter_OnTestSelection(IConditionBuildSource presenter)
        {
            OnTestSelectionRequested?.Invoke(presenter);
        }
        /// <summary>
        /// A child becoming valid makes the list valid at once. A child becoming invalid needs a
        /// rescan, because another child may still be valid.
        /// </summary>
        private void Presenter_OnIsValidChanged(bool isValid)
        {
            if (isValid)
            {
                isListValidProp.Value = true;
            }
            else
            {
                isListValidProp.Value = CheckIsAnyValidPresenter();
            }
        }

        /// <summary>
        /// Checks direct children only. A group counts through its own IsValidProp.
        /// </summary>
        bool CheckIsAnyValidPresenter()
        {
            return allPresenters.Any((x) => 
            {
                return (x is IConditionLikeItemPresenter presenter && presenter.IsValidProp.Value);
            });
        }
        #region Condition presenter actions

        /// <summary>
        /// The copy is inserted at the original's index, so it lands in front of the original and
        /// takes over its preceding operator. For example, [A, OR, B] becomes [A, OR, B', AND, B],
        /// because AddPresenterAt joins the copy and the original with AND.
        /// </summary>
        void Presenter_OnDuplicate(ISingleConditionPresenter presenter)
        {
            Statistics.AddStat(StatActionType.CONDITIONS_DUPLICATED);
            var index = allPresenters.IndexOf(presenter);

            var duplicateConditionPresenter = presenter.CreateCloneIn(this);
            AddPresenterAt(index, duplicateConditionPresenter, instantRefresh: true);
        }
        private void Presenter_OnHeightChanged()
        {
            OnRefreshLayoutRequired?.Invoke();
        }
        /// <summary>
        /// Appends a fresh empty property condition and refreshes the view at once.
        /// </summary>
        private void Presenter_OnAddPropertyConditionRequested()
        {
            var presenter = CreatePropertyConditionPresenter();
            AddPresenter(presenter, instantRefresh: true);
            Statistics.AddStat(StatActionType.ADD_PROPERTY_CONDITION);
        }
        private void Presenter_OnAddCurrentSelectionRequested()
        {
            TryAddCurrentSelectionCondition();
            Statistics.AddStat(StatActionType.ADD_SELECTION_CONDITION);
        }
        private void Presenter_OnAddBelowCurrentSelectionRequested()
        {
            TryAddBelowCurrentSelectionCondition();
            Statistics.AddStat(StatActionType.ADD_BELOW_SELECTION_CONDITION);
        }
        /// <summary>
        /// The picker result may hold several sets; TryAddSearchSetConditions handles both one set
        /// and many.
        /// </summary>
        private void Presenter_OnAddSearchSetRequested()
        {
            SearchSetPicker.Instance.Open(true, true, TryAddSearchSetConditions);
            Statistics.AddStat(StatActionType.ADD_SETCONDITION_AS_CONDITION);
        }
        /// <summary>
        /// The picked set is not added here; it is raised to the owner as an unpacked set with a
        /// null group.
        /// </summary>
        private void Presenter_OnAddSearchSetConditionsRequested()
        {
            SearchSetPicker.Instance.Open(true, false, TryAddUnpackedSearchSetCondition);
            Statistics.AddStat(StatActionType.ADD_SETCONIDITON_AS_CONDITIONS);
        }
        private void Presenter_OnAddSelectionBoxRequested()
        {
            OnAddBoxConditionRequested?.Invoke(null);
            Statistics.AddStat(StatActionType.ADD_SECTIONBOX_AS_CONDITION);
        }
        private void Presenter_OnAddGroupRequested()
        {
            var groupPresenter = CreateGroupPresenter();
            AddPresenter(groupPresenter, instantRefresh: true);
            Statistics.AddStat(StatActionType.ADD_GROUP);
        }
        void TryAddCurrentSelectionCondition()
        {
            var smartSelectionPresenter = CreateCurrentSelectionPresenterOrThrowAnErrorIfEmpty(SmartSelectionCondition.ModeEnum.Selected);
            if (smartSelectionPresenter != null)
            {
                AddPresenter(smartSelectionPresenter, instantRefresh: true);
            }
        }
        void TryAddBelowCurrentSelectionCondition()
        {
            var smartSelectionPresenter = CreateCurrentSelectionPresenterOrThrowAnErrorIfEmpty(SmartSelectionCondition.ModeEnum.Below);
            if (smartSelectionPresenter != null)
            {
                AddPresenter(smartSelectionPresenter, instantRefresh: true);
            }
        }

        /// <summary>
        /// Returns null and shows a message when nothing is selected, so callers add or replace
        /// nothing.
        /// </summary>
        private SelectionConditionPresenter CreateCurrentSelectionPresenterOrThrowAnErrorIfEmpty(SmartSelectionCondition.ModeEnum mode)
        {
            var currentSelection = SceneBuilder.Instance.TreeModel.GetCurrentSelection();
            if (currentSelection == null || currentSelection.Empty)
            {
                Trace.Information(UserText.CannotAddConditionNoSelection);
                return null;
            }
            return CreateSelectionConditionPresenter(currentSelection, mode);
        }

        /// <summary>
        /// One picked set (or none) becomes a single search-set condition. Several sets become a
        /// group of their conditions joined with OR, for example S1 OR S2 OR S3. The group is
        /// appended before it is filled, and sets that fail to convert are left out.
        /// </summary>
        void TryAddSearchSetConditions(SearchSetPicker.PickerResult result) 
        {
            if (result.Count <= 1)
            {
                var mss = result.Set;
                var searchSetPresenter = SearchSetPresenterCreator(mss);
                if (searchSetPresenter != null)
                {
                    AddPresenter(searchSetPresenter, instantRefresh: true);
                }
            }
            else
            { 
                var groupPresenter = CreateGroupPresenter();
                AddPresenter(groupPresenter, instantRefresh: true);
                List<Condition> conditions = new List<Condition>();
                foreach (var item in result.Sets)
                {
                    var searchSetCondition = HelperV5.Convert(item);
                    if (searchSetCondition != null)
                    {
                        conditions.Add(searchSetCondition);
                    }
                }
                groupPresenter.AddConditions(conditions, LogicalOP.OR);
            }
        }

        void TryAddUnpackedSearchSetCondition(SearchSetPicker.PickerResult result)
        {
            OnAddUnpackedSSet?.Invoke(null, result.Set);
        }
        #endregion

        #region List of presenters maintain
        /// <summary>
        /// Appends in front of the last item, normally the add-token presenter. On an empty list
        /// the index would be -1, which ResetToDefaultState prevents by always keeping that item.
        /// </summary>
        void AddPresenter(IItemPresenter presenter, LogicalOP logical = LogicalOP.AND, bool isLogicalNot = false, bool instantRefresh = true)
        {
            var lastIndex = this.allPresenters.Count - 1;
            AddPresenterAt(lastIndex, presenter, logical, isLogicalNot, instantRefresh);
        }
        /// <summary>
        /// Inserts at i and then repairs the operators around it. For example, AddPresenter(B, OR)
        /// on [A, AddToken] inserts B at 1 and then puts OR at 1, giving [A, OR, B, AddToken]. When
        /// i is 0 the given operator is dropped, and isLogicalNot becomes a leading NOT.
        /// </summary>
        void AddPresenterAt(int i, IItemPresenter presenter, LogicalOP logical = LogicalOP.AND, bool isLogicalNot = false, bool instantRefresh = true)
        {
            allPresenters.Insert(i, presenter);
            // If the new item now stands directly in front of another condition, they are joined
            // with AND, and the other condition keeps its own operator.
            CreateLogicalBetweenConditionsIfNone(i, LogicalOP.AND, false);
            // Inserting at 0 pushes a former leading NOT to i+1, where it turns into AND while its
            // NOT is kept: [NOT, A] with X at 0 becomes [X, AND NOT, A].
            TurnNotIntoLogical(i + 1, LogicalOP.AND);
            // The operator and NOT the caller asked for go between the previous condition and the
            // new one, when the previous item is a condition.
            CreateLogicalBetweenConditionsIfNone(i - 1, logical, isLogicalNot);

            if (isLogicalNot)
            {
                CreateLogicalNOT_IfFirst(i);
            }

            if (instantRefresh)
            {
                OnRefreshViewRequired?.Invoke();
            }
        }

        /// <summary>
        /// A first condition gets a new leading NOT. Otherwise the NOT of the operator before it is
        /// flipped, and a leading NOT that is switched off this way is removed. A view refresh is
        /// requested only when the list itself changed.
        /// </summary>
        void NegateCondition(IItemPresenter presenter)
        {
            var conditionIndex = allPresenters.IndexOf(presenter);
            if (conditionIndex >= 0)
            {
                var update = false;

                if (CreateLogicalNOT_IfFirst(conditionIndex))
                {
                    update = true;
                }
                else
                {
                    var logicalIndex = conditionIndex - 1;
                    if (InRange(logicalIndex) && allPresenters[logicalIndex] is LogicalTokenPresenter logicalPresenter)
                    {
                        logicalPresenter.SetState(logicalPresenter.logical, !logicalPresenter.IsNot);

                        if (CheckRemoveFirstPresenterIfLogical())
                        {
                            update = true;
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogError("NegateCondition unexpected");
                    }
                }

                if (update)
                {
                    OnRefreshViewRequired?.Invoke();
                }
            }
        }

        /// <summary>
        /// Only index 0 gets a leading NOT. Its operator is EMPTY because nothing comes before it.
        /// </summary>
        bool CreateLogicalNOT_IfFirst(int i)
        {
            if (i == 0)
            {
                CreateLogicalPresenterAndInsert(0, LogicalOP.EMPTY, isNot: true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inserts an operator between first and first+1 only when both exist and are
        /// condition-like. The index tests make edge positions and the add-token item no-ops.
        /// </summary>
        bool CreateLogicalBetweenConditionsIfNone(int first, LogicalOP logical, bool isNot)
        {
            if (InRange(first) && InRange(first + 1) && IsConditionOrGroup(allPresenters[first]) && IsConditionOrGroup(allPresenters[first + 1]))
            {
                CreateLogicalPresenterAndInsert(first + 1, logical, isNot);
                return true;
            }
            return false;
        }

        bool IsConditionOrGroup(IItemPresenter presenter)
        {
            return presenter is IConditionLikeItemPresenter;
        }

        private void CreateLogicalPresenterAndInsert(int i, LogicalOP logical, bool isNot)
        {
            var logicalPresenter = CreateLogicalPresenter();
            logicalPresenter.SetState(logical, isNot);
            allPresenters.Insert(i, logicalPresenter);
        }

        /// <summary>
        /// Gives an EMPTY operator (a former leading NOT) a real operator once it no longer stands
        /// at the start, and keeps its NOT.
        /// </summary>
        bool TurnNotIntoLogical(int i, LogicalOP logical)
        {
            if (InRange(i) && allPresenters[i] is LogicalTokenPresenter logicalPresenter && logicalPresenter.logical == LogicalOP.EMPTY)
            {
                logicalPresenter.SetState(logical, logicalPresenter.IsNot);
                return true;
            }
            return false;
        }

        bool InRange(int i) => allPresenters.IsIndexInRange(i);

        /// <summary>
        /// Does nothing for a presenter that is not a direct child.
        /// </summary>
        void RemoveWithLogicalSilent(IItemPresenter presenter)
        {
            var index = allPresenters.IndexOf(presenter);
            if (index >= 0)
            {
                RemoveWithLogicalSilentAt(index);
            }
        }
        /// <summary>
        /// Removes the item and the operator before it, then fixes the start of the list. For
        /// example, removing A from [A, AND, B] leaves [AND, B], and the now-leading AND is
        /// dropped. From [NOT, A, AND NOT, B] the leading NOT goes with A, and B's AND NOT becomes
        /// the new leading NOT. No view refresh is raised.
        /// </summary>
        void RemoveWithLogicalSilentAt(int i)
        {
            if (InRange(i))
            {
                var presenter = allPresenters[i];
                this.consumersQueue.Unregister(presenter as IInteractableConsumer);
                ReleaseAndRemoveAt(i, presenter);
                RemovePresenterIfLogical(i - 1);
                CheckRemoveFirstPresenterIfLogical();
            }
        }

        /// <summary>
        /// Out-of-range indexes and items of other kinds both give false with a null presenter, so
        /// callers can pass i-1 without checking it first.
        /// </summary>
        private bool CheckIsLogicalAt(int i, out LogicalTokenPresenter logical)
        {
            if (InRange(i))
            {
                logical = allPresenters[i] as LogicalTokenPresenter;
            }
            else
            {
                logical = null;
            }
            return logical != null;
        }

        void RemovePresenterIfLogical(int i)
        {
            if (CheckIsLogicalAt(i, out var logicalPrescenter))
            {
                ReleaseAndRemoveAt(i, logicalPrescenter);
            }
        }

        /// <summary>
        /// A logical presenter at index 0 is only meaningful as a NOT. Without NOT it is released
        /// and removed, and true is returned. With NOT, its operator is reset to EMPTY and false is
        /// returned.
        /// </summary>
        bool CheckRemoveFirstPresenterIfLogical()
        {
            if (CheckIsLogicalAt(0, out var logicalPresenter))
            {
                if (logicalPresenter.IsNot == false)
                {
                    ReleaseAndRemoveAt(0, logicalPresenter);
                    return true;
                }
                else if (logicalPresenter.logical != LogicalOP.EMPTY)
                {
                    logicalPresenter.SetState(LogicalOP.EMPTY, logicalPresenter.IsNot);
                }
            }
            return false;
        }

        /// <summary>
        /// Releases the presenter before removing it from the list. It is not unregistered here;
        /// callers do that.
        /// </summary>
        void ReleaseAndRemoveAt(int i, IItemPresenter presenter)
        {
            presenter.Release();
            allPresenters.RemoveAt(i);
        }
        #endregion

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            foreach (var presenter in allPresenters)
            {
                presenter.GetActiveGesturesBlockers(list);
            }
        }

        /// <summary>
        /// Writes the expression. With a non-default search-within it writes ( SEARCH_IN ( header )
        /// AND ( body ) ), which AddTokens reads back through ParseSearchInBlock. Otherwise the
        /// children write their own tokens directly.
        /// </summary>
        public void FillInExpressionTokens(IConditionBuilder conditionBuilder)
        {
            if(this.searchWithinPresenter.IsDefaultStateProp.Value == false)
            {
                conditionBuilder.AddLeftBracket();

                conditionBuilder.AddSearchIn();
                {
                    conditionBuilder.AddLeftBracket();
                    this.searchWithinPresenter.FillInConditionExpression(conditionBuilder);
                    conditionBuilder.AddRightBracket();
                }

                // The AND and body are written only while some condition is valid, so the result
                // may be just ( SEARCH_IN ( header ) ).
                if (this.isListValidProp.Value)
                {
                    conditionBuilder.AddLogical((LogicalOP.AND, false));
                    conditionBuilder.AddLeftBracket();
                    FillInExpressionTokensByPresenters(conditionBuilder);
                    conditionBuilder.AddRightBracket();
                }

                conditionBuilder.AddRightBracket();
            }
            else
            {
                FillInExpressionTokensByPresenters(conditionBuilder);
            }
            
        }

        /// <summary>
        /// Each child writes its own part in list order, logical presenters included, so the
        /// operators appear between conditions.
        /// </summary>
        private void FillInExpressionTokensByPresenters(IConditionBuilder conditionBuilder)
        {
            foreach (var presenter in allPresenters)
            {
                presenter.FillInConditionExpression(conditionBuilder);
            }
        }

        /// <summary>
        /// Used for the source list of a move, so the dragged presenter is unregistered and removed
        /// together with its operator.
        /// </summary>
        void IBaseListDragNDropAPI.RemoveItemByDragNDrop(IConditionLikeItemPresenter presenter)
        {
            RemoveConditionLikePresenter(presenter);
        }

        /// <summary>
        /// Inserts a clone next to the drop target. Above a condition, the clone goes onto the
        /// operator slot before it. For example, dropping above B in [A, AND, B] inserts at 1 and
        /// gives [A, op, X, AND, B]. Below a condition it goes at index+1, below a logical
        /// presenter at index+2, and above a logical or add-token item at its index.
        /// </summary>
        void IBaseListDragNDropAPI.InsertItemByDragNDrop(IConditionLikeItemPresenter presenter, LogicalOP logical, bool isLogicalNot, IItemPresenter targetChild, bool preferBelowChild)
        {
            var index = allPresenters.IndexOf(targetChild);
            if (preferBelowChild)
            {
                index++;
            }

            if (IsConditionOrGroup(targetChild))
            {
                if (!preferBelowChild && index > 0)
                {
                    index--;
                }
            }
            else
            if (targetChild is LogicalTokenPresenter)
            {
                if (preferBelowChild)
                {
                    index++;
                }
            }
            InsertCloneOfForeignPresenter(index, presenter, logical, isLogicalNot, instantRefresh: false);
        }

        /// <summary>
        /// Each Clone overload rebuilds a presenter of the same kind inside this list, so the copy
        /// is registered and wired here and not in the source list.
        /// </summary>
        public IConditionLikeItemPresenter Clone(SelectionConditionPresenter presenter)
        {
            return CreateSelectionConditionPresenter(presenter.BaseSmartSelection, presenter.CurrentSelectedMode);
        }
        public IConditionLikeItemPresenter Clone(SectionBoxConditionPresenter presenter)
        {
            // The section box condition is duplicated through HelperV5.Duplicate before it is
            // handed to the new presenter.
            var dupCondition = HelperV5.Duplicate(presenter.condition);
            return CreateSectionBoxConditionPresenter(dupCondition);
        }
        public IConditionLikeItemPresenter Clone(PropertyConditionPresenter presenter)
        {
            // The property data is cloned, and the flags are carried over as they are.
            var dupPropertyCondition = presenter.SelectedCondition.Clone();
            return CreatePropertyConditionPresenter(dupPropertyCondition, presenter.SelectedFlags);
        }
        public IConditionLikeItemPresenter Clone(SearchSetConditionPresenter presenter)
        {
            // The source's SetCondition object is passed straight to the new presenter.
            return CreateSearchSetConditionPresenter(presenter.SetCondition);
        }
        /// <summary>
        /// Copies another list into a new group: each condition-like child is cloned with the
        /// operator and NOT of the last logical presenter before it, AND if there is none. A
        /// non-default search-within is copied too. The view is refreshed once at the end.
        /// </summary>
        public IConditionLikeItemPresenter CloneGroup(BaseConditionList conditionList)
        {
            var presenter = CreateGroupPresenter();

            LogicalTokenPresenter logical = null;
            foreach (var foreignPresenter in conditionList.allPresenters)
            {
                if (foreignPresenter is LogicalTokenPresenter logicalPres)
                {
                    logical = logicalPres;
                }
                else if (foreignPresenter is IConditionLikeItemPresenter conditionLikePresenter)
                {
                    var op = logical?.logical ?? LogicalOP.AND;
                    var isNot = logical?.IsNot ?? false;
                    presenter.AddCloneOfForeignPresenter(conditionLikePresenter, op, isNot);
                }
            }

            var searchWithin = conditionList.searchWithinPresenter;
            if (!searchWithin.IsDefaultStateProp.Value)
            {
                presenter.RefreshSearchWithinByForeignPresenter(searchWithin);
            }

            presenter.ForceRefreshView();
            return presenter;
        }

        #region Input events processors
        public bool IsActive { get; set; }

        /// <summary>
        /// Input goes to the registered presenters through the queue; this list does not handle it
        /// itself.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            consumersQueue.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            consumersQueue.Fill(log);
        }

        void CallOnInteracted()
        {
            OnInteracted?.Invoke();
        }
        #endregion
    }
}

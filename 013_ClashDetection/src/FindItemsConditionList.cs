/*
 * Hosts the find-items condition list: Init builds a SearchWithinPresenter and a
 * BaseConditionList, relays the list's events outward, sets up drag and drop and gesture blockers,
 * and hands the presenters to the list builder for display. Init must run before any other member,
 * since every helper object is created there. Most public methods delegate to the
 * BaseConditionList and then call RefreshList, which marks the builder dirty and recomputes
 * whether the editor is still in its default state. It also detects top-level lists that mix AND
 * and OR and can regroup each OR-separated run into its own group.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;
using input2;
using vim;
using FindItems;
using AppProfiler;
using static ralveto.Project.Props5.Search;
using static ralveto.Project.Props5.Search.Set;
using Vector2 = UnityEngine.Vector2;

public class FindItemsConditionList : MonoBehaviour, IInteractableConsumer, IConditionBuildSource {

    [SerializeField] CustomHeightListBuilder5 listBuilder;

    [SerializeField] FindItemsConditionListItemFactory itemFactory;

    [SerializeField] AppProfiler.Dropdown replaceWithAnotherConditionDropdown;
    [SerializeField] int itemsHorizontalOffset;
    [SerializeField] int groupsHorizontalOffset;

    [SerializeField] FindItemsDragPhantom dragPhantom;
    [SerializeField] FindItemsDropPhantom dropPhantom;
    [SerializeField] GUIGesturesHandler5 staticGestureBlockers;
    [SerializeField] SearchWithinPicker searchWithinPicker; // for isdefaultstate prop


    public IAdvancedGestureHandler GestureHandler => gestureHandler;
    /// <summary>
    /// Wraps the drag and drop handler so SetActive can switch it off; exposed as GestureHandler.
    /// </summary>
    ToggleableGestureHandler gestureHandler;

    /// <summary>
    /// Combines the blockers of open dropdowns inside the list with the static blockers set in the
    /// inspector.
    /// </summary>
    MultiGestureHandler allBlockers;
    DynamicGesturesHandler5 dynamicblockersHandler;

    BaseConditionList baseList;

    SearchWithinPresenter searchWithinPresenter;

    /// <summary>
    /// Starts true and is recomputed when validity changes and on every RefreshList.
    /// </summary>
    EventedProperty<bool> isDefaultStateProp = new EventedProperty<bool>(true);

    public event Action OnInteracted;
    
    public event Action OnPropertyConditionFlagsChanged;

    public event Action<IConditionBuildSource> OnTestSelectionRequested;

    public event Action<GroupPresenter, MarkerSearchSet> OnAddUnpackedSSet;

    public event Action<GroupPresenter> OnAddBoxConditionRequested;

    public event Action<SectionBoxConditionPresenter> OnBoxConditionEditRequested;

    public event Action<ISingleConditionPresenter> OnConditionReplaceBySectionBoxRequested;

    public event Action<ISingleConditionPresenter> OnConditionReplaceBySearchSetConditionsRequested;



    IEnumerable<DragNDropDragable> VisibleDragables => baseList.GetVisibleDragables();

    public IGestureHandler BlockersHandler => allBlockers;

    public IGetEventedProperty<bool> IsDefaultStateProp => isDefaultStateProp;
    public IGetEventedProperty<bool> IsValidProp => baseList.IsValidProp;



    /// <summary>
    /// searchWithinPresenter is created first because the base list takes it in its constructor;
    /// the width set here is later replaced by RefreshLayout.
    /// </summary>
    public void Init(float availableWidth, Func<PropertyCondition.FlagsEnum> flagsForManuallyAddedConditionProvider) {

        searchWithinPresenter = new SearchWithinPresenter();
        searchWithinPresenter.SetView(searchWithinPicker);

        baseList = new BaseConditionList(itemFactory, flagsForManuallyAddedConditionProvider, replaceWithAnotherConditionDropdown, false, searchWithinPresenter);
        baseList.SetAvailableWidth(availableWidth, itemsHorizontalOffset, groupsHorizontalOffset);
        baseList.OnInteracted += DispatchOnInteracted;
        baseList.OnTestSelectionRequested += DispatchOnTestSelection;
        baseList.OnPropertyConditionFlagsChanged += DispatchOnPropertyConditionFlagsChanged;
        baseList.OnConditionReplaceBySectionBoxRequested += p => OnConditionReplaceBySectionBoxRequested(p);
        baseList.OnConditionReplaceBySearchSetConditionsRequested += p => OnConditionReplaceBySearchSetConditionsRequested(p);

        baseList.OnAddUnpackedSSet += (g, ss) => {
            OnAddUnpackedSSet?.Invoke(g, ss);
        };
        baseList.OnAddBoxConditionRequested += g => {
            OnAddBoxConditionRequested?.Invoke(g);
        };
        baseList.OnBoxConditionEditRequested += p => {
            OnBoxConditionEditRequested?.Invoke(p);
        };
        // Layout and view refresh requests both go to RefreshList, which only marks the builder
        // dirty and recomputes the default-state flag.
        baseList.OnRefreshLayoutRequired += RefreshList;
        baseList.OnRefreshViewRequired += RefreshList;

        // Completed drags come back through FiGestureHandler_OnMoveItemRequested; drop targets are
        // queried through GetVisibleDropTargets, which is given the item to skip.
        FindItemsConditionListGestureHandler fiGestureHandler = new FindItemsConditionListGestureHandler(VisibleDragables, GetVisibleDropTargets, dragPhantom, dropPhantom, listBuilder.scrollView);
        fiGestureHandler.OnMoveItemByDragRequested += FiGestureHandler_OnMoveItemRequested;
        gestureHandler = new ToggleableGestureHandler(fiGestureHandler);


        listBuilder.LinkList(new ElementsHolderCustom<IItemPresenter>(baseList.Presenters));

        dynamicblockersHandler = new DynamicGesturesHandler5();
        // Open dropdowns inside the list are collected on demand through
        // baseList.GetActiveGesturesBlockers.
        dynamicblockersHandler.Init(baseList.GetActiveGesturesBlockers);
        allBlockers = new MultiGestureHandler(dynamicblockersHandler, staticGestureBlockers);
        // Any change of validity refreshes the default-state flag, even without a list rebuild.
        IsValidProp.OnChanged += RefreshIsDefaultStateProp;
    }

    IEnumerable<DragNDropTarget> GetVisibleDropTargets(IItemPresenter skipItem) {

        return baseList.GetVisibleDropTargets(skipItem);
    }

    public void GetBlockerErrors(List<string> errorOutputList) {
        baseList.GetBlockerErrors(errorOutputList);
    }

    public void RefreshSearchSetsBrokenStatus() {
        baseList.RefreshSearchSetsBrokenStatus();
    }

    public FlagState CheckPropertyConditionFlag(PropertyCondition.FlagsEnum singleFlag) {
        return baseList.CheckPropertyConditionFlag(singleFlag);
    }

    public void SetFlagsStateToConditions(PropertyCondition.FlagsEnum changedFlags, bool boolState) {
        baseList.SetFlagsState(changedFlags, boolState);
    }

    /// <summary>
    /// Only top-level presenters are scanned, nested groups are not; the scan stops at the first
    /// point where both an AND and an OR have been seen, e.g. A AND B OR C returns true at the OR.
    /// </summary>
    public bool CheckHasConfusingTopLevelLogicals() {
        // detects junctore like AND X OR Y -> TRUE, X OR Y -> FALSE
        bool hasOR = false, hasAND = false, isConfusing = false;
        foreach (IItemPresenter item in baseList.Presenters) {
            if (item is LogicalTokenPresenter l) {
                LogicalOP logical = l.logical;
                if (logical == LogicalOP.AND) {
                    hasAND = true;
                } else if (logical == LogicalOP.OR) {
                    hasOR = true;
                }
                if (hasOR && hasAND) {
                    isConfusing = true;
                    break;
                }
            }
        }
        return isConfusing;
    }

   public void FillInConditionExpression(IConditionBuilder conditionBuilder) {
        baseList.FillInExpressionTokens(conditionBuilder);
    }



    /// <summary>
    /// Rebuilds the whole list from the token expression and redraws it.
    /// </summary>
    public void Refresh(List<Token> expression) {
        baseList.RefreshByTokens(expression);
        RefreshList();
    }

    /// <summary>
    /// A null targetGroup means the root list, which is redrawn; a group that is not found anywhere
    /// in the list, nested groups included, makes the call do nothing.
    /// </summary>
    public void TryAddTokens(GroupPresenter targetGroup, List<Token> expression) {
        if (targetGroup == null) {
            baseList.AddTokens(expression);
            RefreshList();
        } else {
            // jestli group je v seznamu
            if (baseList.CheckGroupExistsRecursive(targetGroup)) {
                targetGroup.AddTokens(expression);
            }
        }
    }

    /// <summary>
    /// Same rules as TryAddTokens; at the root the tokens go into a new group, added with
    /// LogicalOP.AND.
    /// </summary>
    public void TryAddTokensAsNewGroup(GroupPresenter targetGroup, List<Token> expression) {

        if (targetGroup == null) {
            baseList.AddGroup(expression, LogicalOP.AND, false);
            RefreshList();
        } else {
            // jestli group je v seznamu
            if (baseList.CheckGroupExistsRecursive(targetGroup)) {
                targetGroup.AddTokensAsNewGroup(expression);
            }
        }
    }

    /// <summary>
    /// Same rules as TryAddTokens; conditions are added with LogicalOP.AND both at the root and
    /// inside a group.
    /// </summary>
    public void TryAddConditions<T>(GroupPresenter targetGroup, List<T> conditions) where T:Condition {
        if (targetGroup == null) {
            baseList.AddConditions(conditions, LogicalOP.AND);
            RefreshList();
        } else {
            // jestli group je v seznamu
            if (baseList.CheckGroupExistsRecursive(targetGroup)) {
                targetGroup.AddConditions(conditions, LogicalOP.AND);
            }
        }
    }

    /// <summary>
    /// The cast throws InvalidCastException if the presenter does not also implement
    /// IItemPresenter.
    /// </summary>
    public void ReplaceCondition(ISingleConditionPresenter presenter, Condition condition) {
        baseList.FindAndReplaceConditionRecursive((IItemPresenter)presenter, condition);
    }

    public void ReplaceConditionByConditionsAsNewGroup(ISingleConditionPresenter presenter, List<Token> expression) {
        baseList.FindAndReplaceConditionRecursiveByGroup(presenter, expression);
    }

    public void ResetToDefaultState() {
        baseList.ResetToDefaultState();
        RefreshList();
    }




    public bool CheckAnyInvalidConditions() {
        return baseList.CheckAnyInvalidConditionsRecursive();
    }

    /// <summary>
    /// The list is redrawn only when the removal reports that something was removed.
    /// </summary>
    public void RemoveInvalidConditions() {
        if (baseList.RemoveInvalidConditionsRecursive()) {
            RefreshList();
        }
    }

    public void RegroupConfusingLogicals() {
        // detect subsequences of searches separated by ORs, or groups separated by ORs,
        // regroup them into new group. Repeat until there are no confusing logicals.
        while (FindPresentersSequenceSeparatedByORLogical(out IConditionLikeItemPresenter firstConditionLike, out List<IItemPresenter> presenterSequence)) {

            // replace first like search / group / modeltransform condition for new group with searches separated with ANDs
            baseList.FindAndReplaceChildConditionByGroupOfForeignPresenters(firstConditionLike, presenterSequence);
            // Element 0 is the logical typed before the run when the run does not open the list,
            // otherwise the run's first condition.
            presenterSequence.RemoveAt(0); // keep presenters of first item incl. searches around inside new group
            // The while loop ends only once FindPresentersSequenceSeparatedByORLogical finds no
            // top-level OR, so it relies on these calls taking the found run out of the top level.
            baseList.RemoveChildrenConditions(presenterSequence);
        }
    }

    /// <summary>
    /// List, drag handling, dynamic blockers and builder are switched together; IsActive below
    /// needs both builder and list active.
    /// </summary>
    public void SetActive(bool active) {
        baseList.IsActive = active;
        gestureHandler.IsActive = active;
        dynamicblockersHandler.SetActive(active);
        listBuilder.IsActive = active;
    }

    /// <summary>
    /// Only the width of the estimate is used, as the new available width for items and groups.
    /// </summary>
    public void RefreshLayout(Vector2 windowEstimateSize) {
        float estimateSecondSubwindowWidth = windowEstimateSize.x;
        baseList.SetAvailableWidth(estimateSecondSubwindowWidth, itemsHorizontalOffset, groupsHorizontalOffset);
    }

    public void CollapseDropdowns() {
        searchWithinPicker.CollapseDropdown();
        baseList.CollapseDropdowns();
    }


    // ------------------ aux


    void RefreshList() {
        RefreshIsDefaultStateProp(baseList.IsValidProp.Value);
        listBuilder.SetDirty();
    }

    /// <summary>
    /// Returns the first OR-separated run at the top level, preceded by the logical and condition
    /// typed just before the first OR. For A AND B OR C AND D the sequence is AND, B, OR, C and
    /// firstConditionLike is B; the AND after C stops the scan. For A OR B it is A, OR, B.
    /// </summary>
    bool FindPresentersSequenceSeparatedByORLogical(out IConditionLikeItemPresenter firstConditionLike, out List<IItemPresenter> presenterSequence) {
        firstConditionLike = null;
        presenterSequence = null;
        LogicalTokenPresenter typedLogical = null;
        IConditionLikeItemPresenter typedCondition = null;

        foreach (IItemPresenter abstractPresenter in baseList.Presenters) {
            if (abstractPresenter is LogicalTokenPresenter l) {
                LogicalOP logical = l.logical;
                if (presenterSequence == null) {
                    if (logical == LogicalOP.OR) {
                        presenterSequence = new List<IItemPresenter>();
                        if (typedLogical != null) {
                            presenterSequence.Add(typedLogical);
                        }
                        if (typedCondition != null) {
                            firstConditionLike = typedCondition;
                            presenterSequence.Add(typedCondition);
                        }
                    }
                } else {    // logical=AND - break incomplete sequence
                    if (logical == LogicalOP.AND) {
                        break;
                    }
                }
                if (presenterSequence != null) {
                    presenterSequence.Add(l);
                }
                typedLogical = l;
            } else if (abstractPresenter is IConditionLikeItemPresenter condPresenter) {
                // logic operator was OR somewhere before
                if (presenterSequence != null) {
                    if (firstConditionLike == null) {
                        firstConditionLike = condPresenter;
                    }
                    presenterSequence.Add(condPresenter);
                }
                typedCondition = condPresenter;
            }
        }

        return presenterSequence != null && presenterSequence.Count>0;
    }

    /// <summary>
    /// A valid list is never the default state. Otherwise it is default only when the search-within
    /// picker is in its default state and the list holds exactly one presenter, an
    /// AddTokenPresenter.
    /// </summary>
    void RefreshIsDefaultStateProp(bool isValid) {
        if (isValid) {
            isDefaultStateProp.Value = false;
        } else {
            isDefaultStateProp.Value = searchWithinPresenter.IsDefaultStateProp.Value && baseList.Presenters.Count == 1 && baseList.Presenters[0] is AddTokenPresenter;
        }
    }
// ------------- GESTURE H --------------   

    void FiGestureHandler_OnMoveItemRequested(DragNDropDragable dragable, DragNDropTarget target, bool isPreferBelowTarget) {

        // Removing from the source list before inserting also handles moves within one list; the
        // item keeps its logical and NOT flag, and isPreferBelowTarget is passed on to choose the
        // side of the target.
        dragable.list.RemoveItemByDragNDrop(dragable.item);
        target.list.InsertItemByDragNDrop(dragable.item, dragable.logical, dragable.isLogicalNot, target.mainItem, isPreferBelowTarget);
        Statistics.AddStat(StatActionType.conditionDragnDrop);
    }


    void DispatchOnTestSelection(IConditionBuildSource source) {
        // The statistic is recorded even when no one subscribes.
        Statistics.AddStat(StatActionType.conditionTestSelection);
        OnTestSelectionRequested?.Invoke(source);
    }

    void DispatchOnPropertyConditionFlagsChanged() {
        OnPropertyConditionFlagsChanged?.Invoke();
    }

// ---- IInteractableConsumer --------------------

   
    public bool IsActive => listBuilder.IsActive && baseList.IsActive;

    
    /// <summary>
    /// Input goes to the base list without checking IsActive here.
    /// </summary>
    public void Consume(IReusableData inputData) {
        baseList.Consume(inputData);
    }

    public void Fill(Input2Log log) {
        baseList.Fill(log);
    }

    void DispatchOnInteracted() {
        OnInteracted?.Invoke();
    }
}

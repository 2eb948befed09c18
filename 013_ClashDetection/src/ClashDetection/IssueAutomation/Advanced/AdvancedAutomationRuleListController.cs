/*
 * Builds and maintains the editable list of automation rules. Each rule gets a component
 * controller, tracked both by display position and by a numeric id, and a view spawned from a
 * prefab into a shared container. Refresh and Clear tear the whole list down and rebuild it. The
 * add button, per-rule remove requests and drag reordering change the list in place and raise
 * OnRuleListChanged. The companion gesture handler reads the very same list instance, so it
 * hit-tests against the order kept here, and it reports finished drags back through
 * OnMoveItemByDragRequested. The container is hidden whenever the list is empty, and that
 * visibility is what IsActive reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using ClashDetection.IssueAutomation.Advanced.DragNDrop;
using Evvirel.Clashes;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class AdvancedAutomationRuleListController : IToggleConsumer
    {
        /// <summary>
        /// Raised by this class after a rule is added, removed or reordered, and forwarded from
        /// each rule's own OnValueChanged.
        /// </summary>
        public event Action OnRuleListChanged;
        public IAdvancedGestureHandler GestureHandler => gestureHandler;
        public bool IsEmpty => ruleControllers.Count == 0;
        
        /// <summary>
        /// Ordered by display position. This same list object is handed to the gesture handler, so
        /// it must be cleared and changed in place, never replaced.
        /// </summary>
        List<AdvancedAutomationRuleComponentController> ruleControllers = new List<AdvancedAutomationRuleComponentController>();
        /// <summary>
        /// Lookup by rule id for remove requests. Ids are not positions and stay fixed when rules
        /// are removed or reordered.
        /// </summary>
        Dictionary<int, AdvancedAutomationRuleComponentController> ruleControllersById = new Dictionary<int, AdvancedAutomationRuleComponentController>();
        
        AdvancedAutomationRuleView rulePrefab;
        RectTransform rulesContainer;
        IssueAutomationEditContext editContext;
        Button addRuleBtn;
        /// <summary>
        /// Passed to every spawned rule view so it can size its action section.
        /// </summary>
        float totalAvailableWidth;
        
        AdvancedAutomationRuleListGestureHandler gestureHandler;
        
        /// <summary>
        /// Kept so that rules added later through the button get the same defaults as rules built
        /// in Refresh.
        /// </summary>
        SAdvancedAutomationActionCreateIssue defaultIssueData;
        
        bool isViewOnlyMode;

        public AdvancedAutomationRuleListController(AdvancedAutomationRuleView rulePrefab, RectTransform rulesContainer, IssueAutomationEditContext editContext, AdvancedAutomationPopupTab.DragNDropContext dragNDropContext, Button addRuleBtn, float totalAvailableWidth)
        {
            this.rulePrefab = rulePrefab;
            this.rulesContainer = rulesContainer;
            this.editContext = editContext;
            this.addRuleBtn = addRuleBtn;
            this.totalAvailableWidth = totalAvailableWidth;
            
            // Added once for the controller's lifetime; view-only mode is applied through
            // SetPassive rather than by detaching this listener.
            addRuleBtn.onClick.AddListener(AddRuleBtn_OnClick);
            
            // The handler gets the live list, not a copy, so it always sees the current order and
            // membership.
            gestureHandler = new AdvancedAutomationRuleListGestureHandler(ruleControllers, dragNDropContext);
            gestureHandler.OnMoveItemByDragRequested += GestureHandler_OnMoveItemByDragRequested;
        }

        /// <summary>
        /// Fully replaces the current rules. The state is stored first because
        /// RebuildRuleControllers reads defaultIssueData and isViewOnlyMode when it refreshes each
        /// new rule.
        /// </summary>
        public void Refresh(List<SAdvancedAutomationRule> ruleList, SAdvancedAutomationActionCreateIssue defaultIssueData, bool isViewOnly)
        {
            isViewOnlyMode = isViewOnly;
            this.defaultIssueData = defaultIssueData;
            
            UIHelper.SetPassive(addRuleBtn, isViewOnlyMode);

            RebuildRuleControllers(ruleList);
        }

        /// <summary>
        /// Resets to an empty, editable list with no default issue data.
        /// </summary>
        public void Clear()
        {
            isViewOnlyMode = false;
            this.defaultIssueData = null;
            
            UIHelper.SetPassive(addRuleBtn, isViewOnlyMode);
            
            RebuildRuleControllers(null);
        }
        
        public void RefreshLocale()
        {
            foreach (var ruleController in ruleControllers)
            {
                ruleController.RefreshLocale();
            }
        }
        
        /// <summary>
        /// Updates the existing rules and also the stored copy, so rules added afterwards use the
        /// new defaults too.
        /// </summary>
        public void RefreshDefaultIssueData(SAdvancedAutomationActionCreateIssue defaultIssueData)
        {
            this.defaultIssueData = defaultIssueData;
            
            foreach (var ruleController in ruleControllers)
            {
                ruleController.RefreshDefaultIssueData(defaultIssueData);
            }
        }

        /// <summary>
        /// An empty list counts as complete; otherwise every rule must report a complete condition.
        /// </summary>
        public bool CheckAllConditionsAreComplete()
        {
            if (IsEmpty)
                return true;
            else
                return ruleControllers.TrueForAll(x => x.CheckIsConditionComplete());
        }

        /// <summary>
        /// Values come out in current display order, so a drag reorder is reflected in the returned
        /// list.
        /// </summary>
        public List<SAdvancedAutomationRule> CollectRuleValues()
        {
            var valueList = new List<SAdvancedAutomationRule>();
            
            foreach (var controller in ruleControllers)
            {
                var value = controller.CollectValue();
                valueList.Add(value);
            }

            return valueList;
        }
        
        public void CollapseDropdowns()
        {
            foreach (var ruleController in ruleControllers)
            {
                ruleController.CollapseDropdowns();
            }
        }
        
        /// <summary>
        /// Rules get ids 1..n in list order together with their position i. For example, three
        /// rules get ids 1, 2 and 3 at positions 0, 1 and 2. A null or empty list leaves no rules
        /// and hides the container.
        /// </summary>
        private void RebuildRuleControllers(List<SAdvancedAutomationRule> ruleList)
        {
            RemoveAllRuleControllers();
            
            var rulesCount = ruleList?.Count ?? 0;
            if (rulesCount > 0)
            {
                for (int i = 0; i < rulesCount; i++)
                {
                    var rule = ruleList[i];
                    var index = i + 1;
                    AddRuleController(index).Refresh(rule, defaultIssueData, isViewOnlyMode, i);
                }
            }
            
            rulesContainer.gameObject.SetActive(ruleControllers.Count > 0);
        }

        /// <summary>
        /// The controller is subscribed and registered before its view is spawned, and SetView runs
        /// before the caller's Refresh. A duplicate id makes Dictionary.Add throw.
        /// </summary>
        private AdvancedAutomationRuleComponentController AddRuleController(int id)
        {
            var ruleController = new AdvancedAutomationRuleComponentController(id);
            
            SubscribeToRuleController(ruleController);
            ruleControllers.Add(ruleController);
            ruleControllersById.Add(id, ruleController);
            
            var ruleView = rulePrefab.Spawn(rulesContainer);
            ruleView.SetTotalAvailableWidth(totalAvailableWidth);
            ruleController.SetView(ruleView, editContext);

            return ruleController;
        }

        /// <summary>
        /// Throws if the id is unknown. After removal the remaining rules are renumbered by
        /// position from 0, but their ids are kept. For example, removing id 2 from ids 1, 2, 3
        /// leaves ids 1 and 3 at positions 0 and 1.
        /// </summary>
        private void RemoveRuleController(int id)
        {
            var ruleController = ruleControllersById[id];
            
            UnsubscribeFromRuleController(ruleController);

            ruleController.ReleaseView();
            ruleControllers.Remove(ruleController);
            ruleControllersById.Remove(id);
            
            for (int i = 0; i < ruleControllers.Count; i++)
            {
                ruleControllers[i].RefreshIndex(i);
            }
        }
        
        /// <summary>
        /// Every view is released before both collections are cleared. Clear keeps the list
        /// instance that the gesture handler shares.
        /// </summary>
        private void RemoveAllRuleControllers()
        {
            foreach (var ruleController in ruleControllers)
            {
                UnsubscribeFromRuleController(ruleController);
                ruleController.ReleaseView();
            }
            
            ruleControllers.Clear();
            ruleControllersById.Clear();
        }
        
        /// <summary>
        /// Paired with UnsubscribeFromRuleController, which both remove paths call so a released
        /// controller no longer reaches this list.
        /// </summary>
        private void SubscribeToRuleController(AdvancedAutomationRuleComponentController controller)
        {
            controller.OnValueChanged += RuleController_OnValueChanged;
            controller.OnRemoveRequested += RuleController_OnRemoveRequested;
        }
        
        private void UnsubscribeFromRuleController(AdvancedAutomationRuleComponentController controller)
        {
            controller.OnValueChanged -= RuleController_OnValueChanged;
            controller.OnRemoveRequested -= RuleController_OnRemoveRequested;
        }
        
        private void RuleController_OnValueChanged()
        {
            OnRuleListChanged?.Invoke();
        }
        
        /// <summary>
        /// Container visibility is recomputed because the removed rule may have been the last one.
        /// </summary>
        private void RuleController_OnRemoveRequested(int id)
        {
            RemoveRuleController(id);
            rulesContainer.gameObject.SetActive(ruleControllers.Count > 0);
            
            OnRuleListChanged?.Invoke();
        }

        /// <summary>
        /// The new id is one more than the largest existing id, not the count, so it does not
        /// collide after removals. For example, ids 1 and 3 give a new id of 4. The rule is
        /// appended at position Count.
        /// </summary>
        private void AddRuleBtn_OnClick()
        {
            var maxId = ruleControllers.Count == 0 ? 0 : ruleControllers.Max(x => x.Id);
            maxId++;
            
            var indexInList = ruleControllers.Count;
            
            var ruleData = AdvancedAutomationDefaults.GetRuleData(maxId);
            AddRuleController(maxId).Refresh(ruleData, defaultIssueData, isViewOnlyMode, indexInList);

            // There is now at least one rule, so the container is shown.
            rulesContainer.gameObject.SetActive(true);
            
            OnRuleListChanged?.Invoke();
        }

        /// <summary>
        /// The item is removed before the target's index is read, so that index already reflects
        /// the shift. For example, in A, B, C, dropping A below C: removing A leaves B, C; C is at
        /// 1, below makes it 2, and A is inserted at the end. A target not in the list gives -1,
        /// which ends at 0.
        /// </summary>
        private void GestureHandler_OnMoveItemByDragRequested(AdvancedAutomationRuleComponentController item, AdvancedAutomationRuleComponentController target, bool isPreferBelowTarget)
        {
            ruleControllers.Remove(item);
            
            var targetIndex = ruleControllers.IndexOf(target);
            if (isPreferBelowTarget) targetIndex++;
            
            if (targetIndex < 0)
                targetIndex = 0;
            else if (targetIndex > ruleControllers.Count)
                targetIndex = ruleControllers.Count;
                
            ruleControllers.Insert(targetIndex, item);
            
            // All positions are refreshed because the move can shift any rule between the old
            // place and the new one.
            for (int i = 0; i < ruleControllers.Count; i++)
            {
                ruleControllers[i].RefreshIndex(i);
            }
            
            OnRuleListChanged?.Invoke();
        }

        #region IToggleConsumer

        /// <summary>
        /// False after any rebuild or removal that leaves the list empty, since those paths hide
        /// the container.
        /// </summary>
        public bool IsActive => rulesContainer.gameObject.activeSelf;
        
        /// <summary>
        /// Forwards the input to every rule in display order.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            foreach (var ruleController in ruleControllers)
            {
                ruleController.Consume(inputData);
            }
        }

        /// <summary>
        /// Writes a heading, then each rule's entries one tab deeper; AddTab and RemoveTab must
        /// stay paired.
        /// </summary>
        public void Fill(Input2Log log)
        {
            log.Add("Advanced Automation Rule List");
            log.AddTab();
            foreach (var ruleController in ruleControllers)
            {
                ruleController.Fill(log);
            }
            log.RemoveTab();
        }

        #endregion
    }

    /// <summary>
    /// Turns pointer gestures over the rule list into drag reordering. It hit-tests the rules' drag
    /// handles and drop targets in screen space, drives the drag and drop phantoms, and scrolls
    /// near the viewport border. On release it asks the list controller to move the item.
    /// </summary>
    public class AdvancedAutomationRuleListGestureHandler : IAdvancedGestureHandler
    {
        public delegate void MoveItemDelegate(AdvancedAutomationRuleComponentController item, AdvancedAutomationRuleComponentController target, bool isPreferBelowTarget);
        /// <summary>
        /// Fired only from FinishDrag, with the dragged item, the rule it was dropped on, and
        /// whether to place it below that rule.
        /// </summary>
        public event MoveItemDelegate OnMoveItemByDragRequested;
        
        const int ScrollOnBorderSpeed = 60;
        
        AdvancedAutomationDragPhantom dragPhantom;
        AdvancedAutomationDropPhantom dropPhantom;

        ScrollRect scroll;
        RectTransform itemsContainer;
        SelInspector.ScrollOnBorder scrollOnBorder;
        
        /// <summary>
        /// The list controller's live rule list, enumerated on every hover and drag step.
        /// </summary>
        IEnumerable<AdvancedAutomationRuleComponentController> itemsGetter;
        /// <summary>
        /// Set by a successful DragStart and cleared by FinishDrag. It is also skipped in hit
        /// tests, so an item cannot target itself.
        /// </summary>
        AdvancedAutomationRuleComponentController draggingItem;
        
        /// <summary>
        /// The last converted pointer position from Drag. FinishDrag takes no position argument and
        /// drops at this one.
        /// </summary>
        Vector2 lastMouseScreenPos;

        public AdvancedAutomationRuleListGestureHandler(IEnumerable<AdvancedAutomationRuleComponentController> itemsGetter, AdvancedAutomationPopupTab.DragNDropContext dragNDropContext)
        {
            // Losing application focus in the middle of a drag ends the drag through
            // HandleFocusChange.
            Application.focusChanged += HandleFocusChange;
            
            this.itemsGetter = itemsGetter;
            
            dragPhantom = dragNDropContext.dragPhantom;
            dropPhantom = dragNDropContext.dropPhantom;
            scroll = dragNDropContext.mainScroll;
            itemsContainer = dragNDropContext.itemsContainer;
            
            scrollOnBorder = new SelInspector.ScrollOnBorder(scroll, scroll.viewport, 0.1f, false, true, ScrollOnBorderSpeed);
        }

        /// <summary>
        /// Succeeds only when the press starts on a rule's active drag handle, and the found rule
        /// becomes draggingItem. The first Drag call places the phantoms immediately, then the
        /// scroll view's own drag is ended.
        /// </summary>
        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            if (!CheckIsMouseOverDragable(aux.UnityHelpers.AdoptUIToScreen(mouseFrom), out draggingItem))
                return false;
            
            if (draggingItem != null)
            {
                dragPhantom.HandleStartDrag(draggingItem);
                Drag(mouseFrom, delta);
                
                // disable scroll view drag
                scroll.OnEndDrag(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            }
            
            return draggingItem != null;
        }

        /// <summary>
        /// Positions arrive in UI space and are converted with AdoptUIToScreen before any rect
        /// test; the scroll-on-border helper gets the unconverted position.
        /// </summary>
        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            scrollOnBorder.OnMouseHover(mouseFrom);
            
            dragPhantom.HandleDrag(delta);
            
            var mouseScreenPos = aux.UnityHelpers.AdoptUIToScreen(mouseFrom);
            
            // The drop phantom is shown only when a target rule exists and exposes an active drop
            // target; otherwise it is hidden.
            if (CheckIsMouseInValidDropArea(mouseScreenPos, out var inDropAreaItem, out var isPreferBelow))
            {
                var dropTarget = inDropAreaItem.GetActiveDropTargetRT();
                if (dropTarget == null)
                {
                    dropPhantom.Hide();
                }
                else
                {
                    var dropRect = GetDropAreaScreenRect(dropTarget);
                    dropPhantom.TryShow(dropRect, isPreferBelow);
                }
            }
            else
            {
                dropPhantom.Hide();
            }

            lastMouseScreenPos = mouseScreenPos;
        }

        /// <summary>
        /// Hides both phantoms, then tests the last dragged position again. A move is requested
        /// only if that position is still a valid drop area, and draggingItem is cleared in every
        /// case.
        /// </summary>
        public void FinishDrag()
        {
            dragPhantom.HandleStopDrag();
            dropPhantom.Hide();
                
            if (CheckIsMouseInValidDropArea(lastMouseScreenPos, out var inDropAreaItem, out var isPreferBelow))
            {
                OnMoveItemByDragRequested?.Invoke(draggingItem, inDropAreaItem, isPreferBelow);
            }
            
            draggingItem = null;
        }

        /// <summary>
        /// Shows a hand cursor over a drag handle while no drag is running. During a drag it
        /// returns false and leaves the cursor alone.
        /// </summary>
        public bool Hover(Vector2 mouse)
        {
            if (draggingItem == null)
            {
                mouse = aux.UnityHelpers.AdoptUIToScreen(mouse);
                
                if (CheckIsMouseOverDragable(mouse, out var _))
                {
                    CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// The first match in list order wins. The dragging item is skipped, and rules without an
        /// active drag handle are ignored.
        /// </summary>
        private bool CheckIsMouseOverDragable(Vector2 mouseScreenPos, out AdvancedAutomationRuleComponentController resultItem)
        {
            foreach (var item in itemsGetter)
            {
                if (item != draggingItem)
                {
                    var dragableRT = item.GetActiveDragableRT();
                    if (dragableRT != null && RectTransformUtility.RectangleContainsScreenPoint(dragableRT, mouseScreenPos))
                    {
                        resultItem = item;
                        return true;
                    }
                }
            }

            resultItem = null;
            return false;
        }
        
        /// <summary>
        /// Outside the scroll viewport nothing is a valid drop. Over the items container, the rule
        /// whose drop target contains the point wins, and a point in its lower half means below,
        /// since Unity screen y grows upward. For example, a target spanning y 100 to 140 has its
        /// center at 120, so y 110 means below.
        /// </summary>
        private bool CheckIsMouseInValidDropArea(Vector2 mouseScreenPos, out AdvancedAutomationRuleComponentController resultItem, out bool isPreferBelow)
        {
            resultItem = null;
            isPreferBelow = false;
            
            var scrollViewPortRect = GetDropAreaScreenRect(scroll.viewport);
            var isCursorInScrollViewport = scrollViewPortRect.Contains(mouseScreenPos);
            if (!isCursorInScrollViewport)
                return false;
            
            var containerRect = GetDropAreaScreenRect(itemsContainer);
            var isCursorOverContainer = containerRect.Contains(mouseScreenPos);
            
            if (isCursorOverContainer)
            {
                foreach (var item in itemsGetter)
                {
                    if (item != draggingItem)
                    {
                        var dropTarget = item.GetActiveDropTargetRT();
                        if (dropTarget == null)
                            continue;
                    
                        var itemRect = GetDropAreaScreenRect(dropTarget);
                        if (itemRect.Contains(mouseScreenPos))
                        {
                            var itemRectCenter = (Vector2) itemRect.center;
                            isPreferBelow = mouseScreenPos.y < itemRectCenter.y;
                            
                            resultItem = item;
                            return true;
                        }
                    }
                }
            }
            // if something is outside the drop area, it means that the cursor is pointing to an empty space in the panel
            // in that case we can select the nearest area and determine a position - below it or above
            else if (mouseScreenPos.y < containerRect.yMax)
            {
                // A point below the container's top edge that is not over the container maps to
                // the last rule, placed below it. The dragged rule itself is never chosen.
                var lastItem = itemsGetter.LastOrDefault();
                if (lastItem != null && lastItem != draggingItem)
                {
                    isPreferBelow = true;
                    resultItem = lastItem;
                    return true;
                }
            }
            else if (mouseScreenPos.y > containerRect.yMin)
            {
                // Any remaining point, above the container's top edge, maps to the first rule,
                // placed above it.
                var firstItem = itemsGetter.FirstOrDefault();
                if (firstItem != null && firstItem != draggingItem)
                {
                    isPreferBelow = false;
                    resultItem = firstItem;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Corners are taken in local space, moved to world space and projected through the UI
        /// camera. The rect is built from the min and max corners only.
        /// </summary>
        private Rect GetDropAreaScreenRect(RectTransform dropArea)
        {
            var rtMin = dropArea.TransformPoint(dropArea.rect.min);
            var rtMax = dropArea.TransformPoint(dropArea.rect.max);
                
            var rtMinScreenPos = RectTransformUtility.WorldToScreenPoint(UnityHelpers.UICamera, rtMin);
            var rtMaxScreenPos = RectTransformUtility.WorldToScreenPoint(UnityHelpers.UICamera, rtMax);

            return Rect.MinMaxRect(rtMinScreenPos.x, rtMinScreenPos.y, rtMaxScreenPos.x, rtMaxScreenPos.y);
        }

        /// <summary>
        /// Finishing on focus loss can still request a move if the last position was over a drop
        /// area.
        /// </summary>
        private void HandleFocusChange(bool isFocused)
        {
            if (!isFocused && draggingItem != null)
                FinishDrag();
        }

        #region not used

        public void PressUp() { }
        public bool RightClick(Vector2 mouse) { return false; }

        public bool Press(Vector2 mouse) { return false; }

        public bool Wheel(Vector2 center, float value) { return false; }

        public bool ZoomGesture(Vector2 center, float value) { return false; }

        public bool BlockMouseDown(Vector2 mouse) { return false; }

        public bool Click(Vector2 mouse) { return false; }

        public bool DoubleClick(Vector2 mouse) { return false; }

        #endregion
    }
}

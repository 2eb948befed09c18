/*
 * Controls one rule in the advanced automation editor. It owns a title controller, an action
 * controller and an ordered list of condition controllers, and re-raises each child's
 * OnValueChanged as its own. It follows the same lifecycle as its children: Refresh rebuilds the
 * condition controllers from data, SetView spawns one condition view per controller and binds the
 * rest, and ReleaseView releases all of them before recycling its own view. Add and remove
 * requests from conditions are handled here, capped at MaxConditionCount, and the add permission
 * is recomputed on every condition. CollectValue builds a new rule from the children's current
 * values, and input goes to the active children.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using Evvirel.Clashes;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class AdvancedAutomationRuleComponentController : input2.IToggleConsumer
    {
        /// <summary>
        /// With one condition, 1 &lt; 2 so add is offered; with two, add is hidden on every row.
        /// </summary>
        private const int MaxConditionCount = 2;

        public event Action OnValueChanged;

        public event Action<int> OnRemoveRequested;

        /// <summary>
        /// Stable identity reported on removal; the display position is kept separately in index.
        /// </summary>
        public int Id { get; }

        private AdvancedAutomationRuleView view;

        private IssueAutomationEditContext editContext;

        private AdvancedAutomationRuleTitleController titleController;

        private AdvancedAutomationActionComponentController actionController = new AdvancedAutomationActionComponentController();
        private List<AdvancedAutomationConditionComponentController> conditionControllers = new List<AdvancedAutomationConditionComponentController>();

        private int index = -1;

        private bool isViewOnlyMode;

        public AdvancedAutomationRuleComponentController(int id)
        {
            this.Id = id;

            titleController = new AdvancedAutomationRuleTitleController(id);
            titleController.OnValueChanged += TitleController_OnValueChanged;

            actionController.OnValueChanged += ActionController_OnValueChanged;
        }

        /// <summary>
        /// The view-only flag must be set before the rebuild, because RebuildConditionControllers
        /// passes isViewOnlyMode to the new controllers.
        /// </summary>
        public void Refresh(SAdvancedAutomationRule data, SAdvancedAutomationActionCreateIssue defaultIssueData, bool isViewOnly, int index)
        {
            isViewOnlyMode = isViewOnly;

            titleController.Refresh(data.Title, isViewOnly);

            RebuildConditionControllers(data.Conditions);

            actionController.Refresh(data.Action, defaultIssueData, isViewOnly, AdvancedAutomationActionComponentController.Role.ConditionalAction);

            RefreshIndex(index);
        }

        /// <summary>
        /// Moving the holder to sibling position index makes the layout order follow the rule
        /// order.
        /// </summary>
        public void RefreshIndex(int index)
        {
            this.index = index;

            if (view != null)
            {
                view.holder.SetSiblingIndex(index);
                view.RefreshIndexBasedViews(index);
            }
        }

        /// <summary>
        /// Leaves no conditions at all, unlike GetRuleData, which starts with one.
        /// </summary>
        public void Clear()
        {
            isViewOnlyMode = false;

            titleController.Clear();

            RebuildConditionControllers(null);

            actionController.Clear();
        }

        /// <summary>
        /// Condition views are spawned in list order at each controller's position. editContext is
        /// kept so that conditions inserted later can bind their views.
        /// </summary>
        public void SetView(AdvancedAutomationRuleView view, IssueAutomationEditContext editContext)
        {
            this.view = view;
            this.editContext = editContext;

            titleController.SetView(view);

            for (int controllerIndex = 0; controllerIndex < conditionControllers.Count; controllerIndex++)
            {
                var conditionController = conditionControllers[controllerIndex];
                var conditionView = view.SpawnConditionView(controllerIndex);
                conditionController.SetView(conditionView, editContext);
            }

            actionController.SetView(view.actionView, editContext);

            RefreshIndex(index);

            view.OnRemoveRuleRequested += View_OnRemoveRuleRequested;
        }

        /// <summary>
        /// Children are released before this view is recycled, and editContext is cleared with it.
        /// </summary>
        public void ReleaseView()
        {
            if (view != null)
            {
                titleController.ReleaseView();
                foreach (var conditionController in conditionControllers)
                {
                    conditionController.ReleaseView();
                }
                actionController.ReleaseView();

                view.OnRemoveRuleRequested -= View_OnRemoveRuleRequested;

                view.Recycle(true);

                editContext = null;
                view = null;
            }
        }

        /// <summary>
        /// Redraws all children with their current values, so captions are picked up again.
        /// </summary>
        public void RefreshLocale()
        {
            titleController.RefreshView();
            foreach (var conditionController in conditionControllers)
            {
                conditionController.RefreshView();
            }
            actionController.RefreshView();
        }

        public void RefreshDefaultIssueData(SAdvancedAutomationActionCreateIssue defaultIssueData)
        {
            actionController.RefreshDefaultIssueData(defaultIssueData);
        }

        /// <summary>
        /// TrueForAll returns true for an empty list, so a rule with no conditions counts as
        /// complete.
        /// </summary>
        public bool CheckIsConditionComplete()
        {
            bool areAllConditionsValid = conditionControllers.TrueForAll(x => x.CheckIsConditionComplete());
            return areAllConditionsValid;
        }

        /// <summary>
        /// Builds a new list on each call, in controller order. That order becomes the stored
        /// condition order.
        /// </summary>
        public SAdvancedAutomationRule CollectValue()
        {
            var conditions = new List<SAdvancedAutomationCondition>();
            foreach (var conditionController in conditionControllers)
            {
                conditions.Add(conditionController.Value);
            }

            var ruleData = new SAdvancedAutomationRule
            {
                Action = actionController.Value,
                Conditions = conditions,
                Title = titleController.Value
            };

            return ruleData;
        }

        public void CollapseDropdowns()
        {
            foreach (var conditionController in conditionControllers)
            {
                conditionController.CollapseDropdowns();
            }
            actionController.CollapseDropdowns();
        }

        #region Listeners

        private void TitleController_OnValueChanged()
        {
            OnValueChanged?.Invoke();
        }

        #endregion

        #region Conditions

        /// <summary>
        /// Old controllers are unsubscribed, and their views released when bound. The add
        /// permission is computed once from the new count: for example, 1 condition gives true and
        /// 2 give false. Null or empty data leaves the list empty.
        /// </summary>
        private void RebuildConditionControllers(List<SAdvancedAutomationCondition> conditionDatas)
        {
            foreach (var currentController in conditionControllers)
            {
                UnsubscribeFromConditionController(currentController);
                if (view != null)
                {
                    currentController.ReleaseView();
                }
            }
            conditionControllers.Clear();

            int count = conditionDatas?.Count ?? 0;
            if (count > 0)
            {
                bool allowAddMoreConditions = count < MaxConditionCount;
                for (int i = 0; i < count; i++)
                {
                    var conditionData = conditionDatas[i];
                    var controller = InsertConditionControllerAt(i);
                    controller.Refresh(conditionData, allowAddMoreConditions, isViewOnlyMode);
                }
            }
        }

        /// <summary>
        /// The new controller's fixed index equals its insert position. Its view is spawned at the
        /// same position only while this rule has a view.
        /// </summary>
        private AdvancedAutomationConditionComponentController InsertConditionControllerAt(int index)
        {
            var conditionController = new AdvancedAutomationConditionComponentController(index);
            SubscribeToConditionController(conditionController);
            conditionControllers.Insert(index, conditionController);

            if (view != null)
            {
                var conditionView = view.SpawnConditionView(index);
                conditionController.SetView(conditionView, editContext);
            }

            return conditionController;
        }

        /// <summary>
        /// The controller's ReleaseView does nothing when no view is bound, so this also works
        /// without a view.
        /// </summary>
        private void RemoveConditionControllerAt(int index)
        {
            var conditionController = conditionControllers[index];
            UnsubscribeFromConditionController(conditionController);
            conditionController.ReleaseView();

            conditionControllers.RemoveAt(index);
        }

        private void SubscribeToConditionController(AdvancedAutomationConditionComponentController controller)
        {
            controller.OnAddConditionRequested += ConditionController_OnAddConditionRequested;
            controller.OnRemoveConditionRequested += ConditionController_OnRemoveConditionRequested;
            controller.OnValueChanged += ConditionController_OnValueChanged;
        }

        private void UnsubscribeFromConditionController(AdvancedAutomationConditionComponentController controller)
        {
            controller.OnAddConditionRequested -= ConditionController_OnAddConditionRequested;
            controller.OnRemoveConditionRequested -= ConditionController_OnRemoveConditionRequested;
            controller.OnValueChanged -= ConditionController_OnValueChanged;
        }

        /// <summary>
        /// The requester's index is clamped and then increased by one, so the new condition goes
        /// right after it. For example, with one condition: 1 + 1 &lt; 2 is false, so both the
        /// existing row and the new row hide add. Refresh on the existing rows keeps their values
        /// and does not raise OnValueChanged.
        /// </summary>
        private void ConditionController_OnAddConditionRequested(int index)
        {
            index = ValidateConditionIndex(index);

            index = index + 1;

            // Refresh all conditions
            bool allowAddMoreConditions = conditionControllers.Count + 1 < MaxConditionCount;
            foreach (var controller in conditionControllers)
            {
                controller.Refresh(controller.Value, allowAddMoreConditions, isViewOnlyMode);
            }

            // Add new condition
            var conditionData = AdvancedAutomationDefaults.GetConditionData();
            InsertConditionControllerAt(index).Refresh(conditionData, allowAddMoreConditions, isViewOnlyMode);

            OnValueChanged?.Invoke();
        }

        /// <summary>
        /// With an empty list this only logs a warning, but it still refreshes and raises
        /// OnValueChanged. For example, removing index 1 of two leaves a count of 1, and 1 &lt; 2
        /// shows add again.
        /// </summary>
        private void ConditionController_OnRemoveConditionRequested(int index)
        {
            if (conditionControllers.Count == 0)
            {
                Debug.LogWarning($"Weird call of {nameof(ConditionController_OnRemoveConditionRequested)} - no conditions exist");
            }
            else
            {
                index = ValidateConditionIndex(index);

                RemoveConditionControllerAt(index);
            }

            // Refresh all conditions
            bool allowAddMoreConditions = conditionControllers.Count < MaxConditionCount;
            foreach (var controller in conditionControllers)
            {
                controller.Refresh(controller.Value, allowAddMoreConditions, isViewOnlyMode);
            }

            OnValueChanged?.Invoke();
        }

        private void ConditionController_OnValueChanged()
        {
            OnValueChanged?.Invoke();
        }

        /// <summary>
        /// Clamps into 0..Count-1; for example, 5 with two controllers gives 1. With an empty list,
        /// a negative index gives 0 and any other index gives -1.
        /// </summary>
        private int ValidateConditionIndex(int index)
        {
            if (index < 0)
            {
                index = 0;
            }
            else if (index > conditionControllers.Count - 1)
            {
                index = conditionControllers.Count - 1;
            }
            return index;
        }

        #endregion

        #region Action

        private void ActionController_OnValueChanged()
        {
            OnValueChanged?.Invoke();
        }

        #endregion

        /// <summary>
        /// Dragging and dropping are off in view-only mode or without a bound view.
        /// </summary>
        public RectTransform GetActiveDragableRT()
        {
            if (!isViewOnlyMode && view != null)
            {
                return view.dragElement;
            }
            return null;
        }

        public RectTransform GetActiveDropTargetRT()
        {
            if (!isViewOnlyMode && view != null)
            {
                return view.holder;
            }
            return null;
        }

        private void View_OnRemoveRuleRequested()
        {
            OnRemoveRequested?.Invoke(Id);
        }

        #region input Consume

        /// <summary>
        /// Active only while a view is bound. Consume skips inactive children, and condition
        /// controllers always report themselves active.
        /// </summary>
        public bool IsActive => view != null;
        public void Consume(input2.IReusableData inputData)
        {
            foreach (var conditionController in conditionControllers)
            {
                if (conditionController.IsActive)
                {
                    conditionController.Consume(inputData);
                }
            }

            if (actionController.IsActive)
            {
                actionController.Consume(inputData);
            }
        }

        /// <summary>
        /// Writes a header, indents the children's entries, then restores the indent.
        /// </summary>
        public void Fill(input2.Input2Log log)
        {
            log.Add($"Advanced Automation Rule Component");
            log.AddTab();

            foreach (var conditionController in conditionControllers)
            {
                conditionController.Fill(log);
            }
            actionController.Fill(log);

            log.RemoveTab();
        }

        #endregion
    }
}

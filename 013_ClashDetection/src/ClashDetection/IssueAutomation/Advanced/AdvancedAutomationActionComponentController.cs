/*
 * Holds one automation action, either a create-issue action or an empty one, and keeps it in step
 * with an AdvancedAutomationActionView. Value is set from outside by Refresh or Clear, or by the
 * user through the action type picker. The nested create-issue controller edits the issue fields,
 * and each user change rebuilds Value and raises OnValueChanged. A view is attached with SetView
 * and detached with ReleaseView; RefreshView does nothing while none is attached. The picker is
 * bound into a hotkey queue, and this controller always forwards input to that queue.
 */
using System;
using UnityEngine;
using Evvirel.Clashes;
using input2.tools;
using input2;

namespace ClashDetection.IssueAutomation.Advanced {
    public class AdvancedAutomationActionComponentController : IToggleConsumer {
        public event Action OnValueChanged;

        /// <summary>
        /// Starts as the empty action, so reads before the first Refresh see a valid empty value.
        /// </summary>
        public SAdvancedAutomationAction Value { get; private set; } = AdvancedAutomationDefaults.GetEmptyActionData();

        AdvancedAutomationActionView view;
        /// <summary>
        /// This nested controller lives as long as this object, while views are attached to it and
        /// released from it.
        /// </summary>
        readonly CreateIssueComponent.CreateIssueComponentController createIssueActionController = new CreateIssueComponent.CreateIssueComponentController();
        /// <summary>
        /// The wrapper is registered in hotkeysQueue once, in the constructor, and is later bound
        /// to or released from the current view's picker.
        /// </summary>
        readonly ToggleConsumerWrapper actionTypePickerConsumer = new ToggleConsumerWrapper();
        readonly ConsumersQueueAll hotkeysQueue = new ConsumersQueueAll("Advanced Automation Action Component");

        Role role;
        bool isViewOnly;
        /// <summary>
        /// These issue values seed a new create-issue action when the user picks that type, and
        /// they are passed to the nested controller as its defaults.
        /// </summary>
        SAdvancedAutomationActionCreateIssue defaultIssueData;

        #region construction
        public AdvancedAutomationActionComponentController() {
            hotkeysQueue.Register(actionTypePickerConsumer);
            createIssueActionController.OnValueChanged += CreateIssueActionController_OnValueChanged;
        }
        #endregion construction

        /// <summary>
        /// Role, the view-only flag and the defaults are stored before the nested controller is
        /// refreshed, because RefreshCreateIssueActionController reads defaultIssueData and
        /// isViewOnly.
        /// </summary>
        public void Refresh(
            SAdvancedAutomationAction data, SAdvancedAutomationActionCreateIssue defaultIssueData, bool isViewOnly, Role role) {
            this.role = role;
            this.isViewOnly = isViewOnly;
            this.defaultIssueData = defaultIssueData;

            Value = data;

            RefreshCreateIssueActionController(data);
            RefreshView();
        }

        public void Clear() {
            Value = AdvancedAutomationDefaults.GetEmptyActionData();
            createIssueActionController.Clear();
            RefreshView();
        }

        /// <summary>
        /// Pair each call with ReleaseView, which removes the picker handler added here and unbinds
        /// the picker from the input wrapper.
        /// </summary>
        public void SetView(AdvancedAutomationActionView view, IssueAutomationEditContext editContext) {
            this.view = view;
            createIssueActionController.SetView(view.createIssueActionView, editContext);
            actionTypePickerConsumer.Set(view.actionTypePicker);

            view.actionTypePicker.OnUserSelectedItem += ActionTypePicker_OnUserSelectedItem;
            RefreshView();
        }

        /// <summary>
        /// Expects a view to be set, because view is dereferenced to unsubscribe.
        /// </summary>
        public void ReleaseView() {
            createIssueActionController.ReleaseView();
            actionTypePickerConsumer.Release();
            view.actionTypePicker.OnUserSelectedItem -= ActionTypePicker_OnUserSelectedItem;
            view = null;
        }

        public void RefreshView() {
            if(view != null) {
                // A non-null CreateIssue is the only marker of a create-issue action; null means
                // the empty action.
                bool isCreateIssue = Value.CreateIssue != null;
                AdvancedAutomationActionType actionType = isCreateIssue 
                    ? AdvancedAutomationActionType.CreateIssue : AdvancedAutomationActionType.Empty;
                
                view.actionTypePicker.RefreshValueView(actionType);
                view.actionTypePicker.Interactable = !isViewOnly;
                // At most one label shows: "then" for a conditional action, "otherwise" for the
                // default action.
                view.thenLabelHolder.SetActive(role == Role.ConditionalAction);
                view.otherwiseLabelHolder.SetActive(role == Role.DefaultAction);

                createIssueActionController.RefreshLocale();
            }
        }

        /// <summary>
        /// Keeps the current Value but pushes it to the nested controller again with the new
        /// defaults; for an empty action the nested controller is just cleared again.
        /// </summary>
        public void RefreshDefaultIssueData(SAdvancedAutomationActionCreateIssue defaultIssueData) {
            this.defaultIssueData = defaultIssueData;
            RefreshCreateIssueActionController(Value);
        }

        public void CollapseDropdowns() {
            if(view != null) {
                view.actionTypePicker.Expanded = false;
            }
        }

        void RefreshCreateIssueActionController(SAdvancedAutomationAction data) {
            if(data.CreateIssue != null) {
                createIssueActionController.Refresh(data.CreateIssue, defaultIssueData, isViewOnly);
            } else {
                createIssueActionController.Clear();
            }
        }

        /// <summary>
        /// Choosing CreateIssue replaces Value with a fresh action built from defaultIssueData,
        /// dropping earlier issue fields. Any other choice empties it, with a warning for values
        /// other than Empty. Only then is the dropdown closed and the view refreshed, and the event
        /// is raised last so listeners read the new Value.
        /// </summary>
        void ActionTypePicker_OnUserSelectedItem(AdvancedAutomationActionType actionType) {
            if(actionType == AdvancedAutomationActionType.CreateIssue) {
                Value = AdvancedAutomationDefaults.GetCreateIssueActionData(defaultIssueData);
                createIssueActionController.Refresh(Value.CreateIssue, defaultIssueData, isViewOnly);
            } else {
                if(actionType != AdvancedAutomationActionType.Empty) {
                    Debug.LogWarningFormat("Weird: cant handle AdvancedAutomationActionType {0}", actionType.ToString());
                }
                Value = AdvancedAutomationDefaults.GetEmptyActionData();
                createIssueActionController.Clear();
            }

            // Reached only while a view is attached, since this handler is subscribed in SetView
            // and removed in ReleaseView.
            view.actionTypePicker.Expanded = false;
            RefreshView();
            OnValueChanged?.Invoke();
        }

        void CreateIssueActionController_OnValueChanged() {
            // An edit of issue fields always yields a create-issue action wrapping the nested
            // controller's current value.
            Value = new SAdvancedAutomationAction { CreateIssue = createIssueActionController.Value };
            OnValueChanged?.Invoke();
        }

        #region IToggleConsumer implementation

        /// <summary>
        /// Always active; filtering by state is left to the consumers inside the queue.
        /// </summary>
        public bool IsActive => true;

        public void Consume(IReusableData inputData) {
            hotkeysQueue.Consume(inputData);
        }

        public void Fill(Input2Log log) {
            hotkeysQueue.Fill(log);
        }

        #endregion IToggleConsumer implementation

        public enum Role {
            ConditionalAction,
            DefaultAction
        }
    }
}

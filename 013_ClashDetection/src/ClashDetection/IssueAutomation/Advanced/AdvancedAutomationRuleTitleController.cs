/*
 * Holds a rule's title and its view-or-edit state, starting from a default derived from the rule
 * id, and pushes both to an attached view whenever they change. The view's request, cancel and
 * complete events switch the editing flag. Only completion changes Value and raises
 * OnValueChanged.
 */
using System;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class AdvancedAutomationRuleTitleController
    {
        public event Action OnValueChanged;
        public string Value { get; private set; }
        
        int ruleId;
        bool isViewOnlyMode;
        bool isEditingNow;
        
        /// <summary>
        /// Null until SetView and after ReleaseView. RefreshView handles that case, but ReleaseView
        /// expects a view to be set.
        /// </summary>
        IAdvancedAutomationRuleTitleView view;

        public AdvancedAutomationRuleTitleController(int ruleId)
        {
            this.ruleId = ruleId;
            Value = AdvancedAutomationDefaults.GetRuleTitle(ruleId);
        }
        
        /// <summary>
        /// Leaves isEditingNow as it is, so an edit in progress stays open.
        /// </summary>
        public void Refresh(string titleValue, bool isViewOnly)
        {
            Value = titleValue;
            isViewOnlyMode = isViewOnly;
            
            RefreshView();
        }

        public void Clear()
        {
            Value = AdvancedAutomationDefaults.GetRuleTitle(ruleId);
            isViewOnlyMode = false;
            
            RefreshView();
        }
        
        /// <summary>
        /// Pushes the current state at once, so a freshly attached view shows the title
        /// immediately.
        /// </summary>
        public void SetView(IAdvancedAutomationRuleTitleView view)
        {
            this.view = view;
            view.OnEditTitleRequested += View_OnEditTitleRequested;
            view.OnEditTitleCanceled += View_OnEditTitleCanceled;
            view.OnEditTitleCompleted += View_OnEditTitleCompleted;
            
            RefreshView();
        }

        public void ReleaseView()
        {
            view.OnEditTitleRequested -= View_OnEditTitleRequested;
            view.OnEditTitleCanceled -= View_OnEditTitleCanceled;
            view.OnEditTitleCompleted -= View_OnEditTitleCompleted;
            this.view = null;
        }

        public void RefreshView()
        {
            view?.RefreshTitleView(Value, isViewOnlyMode, isEditingNow);
        }

        private void View_OnEditTitleRequested()
        {
            isEditingNow = true;
            RefreshView();
        }

        /// <summary>
        /// Value is left untouched, so a cancel that arrives after a completion keeps the completed
        /// title.
        /// </summary>
        private void View_OnEditTitleCanceled()
        {
            isEditingNow = false;
            RefreshView();
        }

        private void View_OnEditTitleCompleted(string newTitleValue)
        {
            isEditingNow = false;
            Value = newTitleValue;
            
            RefreshView();
            OnValueChanged?.Invoke();
        }
    }
}

/*
 * Presents the deadline filter as a header plus a date-rule dropdown, both spawned from prefabs on
 * Activate and recycled on Deactivate. User choices in the dropdown are only forwarded as
 * OnChangeSelectionRequested or OnInvalidSelectionRequested; the presenter stores a rule only when
 * RefreshSelection is called. The header caption and toggled state are derived from that stored
 * rule and the dropdown's expanded flag. Opening the dropdown loads the stored rule and raises
 * OnInteracted, and closing it raises OnSelectionCompleted. An Escape hotkey collapses the
 * dropdown.
 */
namespace ClashDetection
{
    using System;
    using System.Collections.Generic;
    using Date.Filter;
    using RectT = UnityEngine.RectTransform;

    public class DeadlineFilterPresenter : IDateFilterPresenter, input2.IInteractableConsumer
    {
        /// <summary>
        /// The prefabs are kept so the header and dropdown can be spawned again after Deactivate
        /// has dropped the live instances.
        /// </summary>
        FilterDropdownHeader headerPrefab;
        FilterDropdownHeader header;
        
        DateFilterDropdown dropdownPrefab;
        DateFilterDropdown dropdown;
        /// <summary>
        /// Last rule passed to RefreshSelection; null means no deadline filter and yields the "All"
        /// caption.
        /// </summary>
        IDateFilterRule selectedRule;
        
        public event Action<IDateFilterRule> OnChangeSelectionRequested = delegate {  };
        public event Action OnInvalidSelectionRequested = delegate { };
        public event Action OnSelectionCompleted = delegate { };
        public event Action OnClearSelectionRequested = delegate { };
        public event Action OnDeactivateRequested = delegate { };
        public event Action OnInteracted = delegate { };
        
        public string Title => aux.UserText.Filters_Deadline;
        
        public DeadlineFilterPresenter(
            FilterDropdownHeader headerPrefab, 
            DateFilterDropdown dropdownPrefab)
        {
            this.headerPrefab = headerPrefab;
            this.dropdownPrefab = dropdownPrefab;
            
            // Hotkey triggers are registered once at construction, whether or not the views exist;
            // the Escape handler checks for the dropdown itself.
            InitHotkeys();
        }
        
        public void Activate(RectT headerHolder, RectT dropdownHolder)
        {
            // This guard makes a second Activate a no-op while the views exist, so handlers are
            // not subscribed twice.
            if (header == null && dropdown == null)
            {
                header = headerPrefab.Spawn<FilterDropdownHeader>(headerHolder);
                
                dropdown = dropdownPrefab.Spawn<DateFilterDropdown>(dropdownHolder);
                dropdown.SetRuleSet(true);
                
                header.SetCloseFilterAvailable(true);
                // The captions and toggle state are filled from selectedRule, which
                // RefreshSelection may have set before the views existed.
                RefreshHeaderToggleState();
                RefreshTitleCaption();
                RefreshSelectionCaption();
                
                Subscribe();
            }
        }

        public void RefreshLocale()
        {
            RefreshTitleCaption();
            RefreshSelectionCaption();
        }
        
        public void RefreshSelection(IDateFilterRule dateFilterRule, bool updateSelectionUI = true)
        {
            // The rule is stored even while inactive, so a later Activate shows it in the caption.
            selectedRule = dateFilterRule;
            RefreshSelectionCaption();
            RefreshHeaderToggleState();

            // Only the dropdown call needs this check; the caption and toggle helpers test header
            // themselves.
            if (dropdown != null)
                dropdown.RefreshSelection(dateFilterRule, updateSelectionUI);
        }
        
        public void Deactivate()
        {
            if (header != null && dropdown != null)
            {
                // Handlers are removed before recycling, so events from a reused instance do not
                // reach this presenter.
                Unsubscribe();
                
                header.Recycle();
                header = null;
                
                // The dropdown's own selection is reset before it is recycled, while selectedRule
                // is kept for the next Activate.
                dropdown.RefreshSelection(null);
                dropdown.Recycle();
                dropdown = null;
            }
        }
        
        
        /*** private ***/

        void RefreshTitleCaption()
        {
            if (header != null)
                header.SetTitle(Title);
        }

        void RefreshSelectionCaption()
        {
            if (header != null)
            {
                var currentCaption = GetSelectionCaption();
                header.SetValueCaption(currentCaption);
            }
        }

        void RefreshHeaderToggleState()
        {
            if (header != null)
            {
                // The header reads as toggled while the dropdown is open or while any rule is set,
                // so a closed header with an active filter stays marked.
                var toggled = (dropdown != null && dropdown.Expanded) || (selectedRule != null);
                header.SetToggled(toggled);
            }
        }

        /// <summary>
        /// Picks a caption from which ends of the rule are set. No rule gives All, and a rule with
        /// neither date gives Not set. Only ToDate gives "until X", only FromDate gives "X and
        /// after", and both give "between X and Y". For example, a null FromDate with a set ToDate
        /// uses the until format with the formatted ToDate.
        /// </summary>
        string GetSelectionCaption()
        {
            if (selectedRule == null)
                return aux.UserText.All;

            var from = selectedRule.FromDate;
            var to = selectedRule.ToDate;

            bool noDatesSpecified = from == null && to == null;
            if (noDatesSpecified)
                return aux.UserText.Filters_Deadline_NotSet;

            // Both-null was handled above, so a null FromDate here means ToDate has a value and
            // .Value can be read.
            bool onlyToDateSpecified = from == null;
            if (onlyToDateSpecified)
            {
                var toShort = Date.Filter.DateFilterDateTimeFormatter.ToFilterViewDateString(to.Value);
                return string.Format(aux.UserText.Filters_Deadline_UntilXFormat, toShort);
            }

            // FromDate is known to be non-null at this point, for the same reason.
            bool onlyFromDateSpecified = to == null;
            if (onlyFromDateSpecified)
            {
                var fromShort = Date.Filter.DateFilterDateTimeFormatter.ToFilterViewDateString(from.Value);
                return string.Format(aux.UserText.Filters_Deadline_XAndAfterFormat, fromShort);
            }

            var fromFull = Date.Filter.DateFilterDateTimeFormatter.ToFilterViewDateString(from.Value);
            var toFull = Date.Filter.DateFilterDateTimeFormatter.ToFilterViewDateString(to.Value);
            return string.Format(aux.UserText.Filters_Deadline_BetweenXYFormat, fromFull, toFull);
        }

        void RefreshDropdownPosition()
        {
            // The height is first set to the maximum, so the opener positions the dropdown for its
            // largest size. It is then reduced to the preferred height of the main view.
            dropdown.RefreshHeight(dropdown.maxPossibleHeight);
            DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdown.RectTransform, header.RectTransform);
            dropdown.RefreshHeight(dropdown.MainViewPreferredHeight);
        }

        void Subscribe()
        {
            header.OnCloseFilterClick += Header_OnCloseFilterClick;
            header.OnToggleExpandedClick += Header_OnToggleExpandedClick;
            dropdown.OnClearClick += Dropdown_OnClearClick;
            dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
            dropdown.OnUserSelectedRule += Dropdown_OnUserSelectedRule;
            dropdown.OnUserSelectedInvalidRule += Dropdown_OnUserSelectedInvalidRule;
        }

        void Unsubscribe()
        {
            header.OnCloseFilterClick -= Header_OnCloseFilterClick;
            header.OnToggleExpandedClick -= Header_OnToggleExpandedClick;
            dropdown.OnClearClick -= Dropdown_OnClearClick;
            dropdown.OnExpandedChanged -= Dropdown_OnExpandedChanged;
            dropdown.OnUserSelectedRule -= Dropdown_OnUserSelectedRule;
            dropdown.OnUserSelectedInvalidRule -= Dropdown_OnUserSelectedInvalidRule;
        }

        private void Dropdown_OnUserSelectedInvalidRule()
        {
            OnInvalidSelectionRequested();
        }

        private void Dropdown_OnUserSelectedRule(IDateFilterRule rule)
        {
            OnChangeSelectionRequested(rule);
        }

        /// <summary>
        /// Opening loads the stored rule into the dropdown, repositions it and raises OnInteracted.
        /// Closing clears the dropdown's selection and raises OnSelectionCompleted.
        /// </summary>
        private void Dropdown_OnExpandedChanged()
        {
            RefreshHeaderToggleState();
            if (dropdown.Expanded)
            {
                dropdown.RefreshSelection(selectedRule);
                RefreshDropdownPosition();
                OnInteracted();
            }
            else
            {
                dropdown.RefreshSelection(null);
                OnSelectionCompleted();
            }
        }

        private void Header_OnToggleExpandedClick()
        {
            dropdown.Expanded = !dropdown.Expanded;
        }
        
        private void Header_OnCloseFilterClick()
        {
            OnDeactivateRequested();
        }

        private void Dropdown_OnClearClick()
        {
            OnClearSelectionRequested();
        }
        
        public void GetActiveGesturesBlockers(List<RectT> list)
        {
            // If the dropdown is not spawned, nothing is added to the list.
            dropdown?.GetActiveGesturesBlockers(list);
        }
        
        /// <summary>
        /// The presenter counts as active only while its dropdown exists and is expanded, not
        /// merely while it is activated.
        /// </summary>
        public bool IsActive => dropdown != null && dropdown.Expanded;
        
        /***Hotkeys***/
        
        private void InitHotkeys()
        {
            triggers.Add(new input2.TriggerData(
                "Esc",
                HandleEscapeHotkey,
                new input2.HotKeyConfig(UnityEngine.KeyCode.Escape)));
        }

        private void HandleEscapeHotkey()
        {
            // Escape only closes the dropdown; it does nothing before Activate or after
            // Deactivate.
            if (dropdown != null)
                dropdown.Expanded = false;
        }

        /// <summary>
        /// Trigger list shared by Consume, which routes input through it, and Fill, which logs it
        /// under the "Deadline filter" heading.
        /// </summary>
        private List<input2.TriggerData> triggers = new List<input2.TriggerData>();
        public void Consume(input2.IReusableData inputData)
        {
            input2.Strategy.Consume(inputData, triggers);
        }

        public void Fill(input2.Input2Log log)
        {
            log.Add("Deadline filter");
            input2.TriggerData.Fill(log, triggers);
        }
    }
}

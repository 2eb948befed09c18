/*
 * Base presenter for one filter in a filter bar. Activate spawns a header and a dropdown from
 * prefabs, fills the dropdown with radio-group views and a subclass-supplied custom view, and
 * Deactivate recycles all of them. A header click flips the dropdown's expanded state, and the
 * dropdown's expansion change recomputes the header toggle visual and places the dropdown under
 * the header. Subclasses push caption changes through the Refresh methods, which do nothing while
 * no header exists. Keyboard input comes in through Consume and is matched against the trigger
 * list built in InitHotkeys, where Escape collapses the dropdown.
 */
using input2;
using System;
using System.Collections.Generic;
using ui;
using UnityEngine;

namespace ClashDetection
{
    public abstract class CustomFilterPresenter<T> : IFilterPresenter, IInteractableConsumer, IToggleConsumer where T : IFilterCustomViewPresenter
    {
        public abstract string Title { get; }
        protected abstract bool AllowDeactivate { get; }
        protected abstract T CustomViewPresenter { get; }

        public event Action OnInteracted;
        public event Action OnDeactivateRequested;

        /// <summary>
        /// Registered radio groups outlive activations, and their views are created again on each
        /// Activate.
        /// </summary>
        private List<IFilterRadioGroupPresenter> radioGroupPresenters = new List<IFilterRadioGroupPresenter>();
        private FilterDropdownHeader headerPrefab;
        private CustomFilterDropdown dropdownPrefab;
        /// <summary>
        /// Header and dropdown are set together in Activate and cleared together in Deactivate, so
        /// both are null whenever the filter is inactive.
        /// </summary>
        private FilterDropdownHeader header;
        protected CustomFilterDropdown dropdown;
        /// <summary>
        /// Remembers the last filter-active flag so an expansion change can recompute the header
        /// toggle without the subclass supplying the flag again.
        /// </summary>
        private bool lastFilterActive;

        protected List<TriggerData> triggers = new List<TriggerData>();

        public CustomFilterPresenter(FilterDropdownHeader headerPrefab, CustomFilterDropdown dropdownPrefab)
        {
            this.headerPrefab = headerPrefab;
            this.dropdownPrefab = dropdownPrefab;

            // InitHotkeys is virtual and runs here, before any subclass constructor body, so an
            // override must not depend on fields that a subclass constructor sets.
            InitHotkeys();
        }

        public void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            // The guard makes a repeated Activate a no-op until Deactivate has cleared both
            // references.
            if (header == null && dropdown == null)
            {
                header = headerPrefab.Spawn(headerHolder);
                dropdown = dropdownPrefab.Spawn(dropdownHolder);

                RefreshTitleCaption();
                RefreshSelectionCaption();
                // A fresh header always starts with the filter treated as inactive, and
                // lastFilterActive is reset to false until the subclass reports otherwise.
                RefreshHeaderToggleState(false);
                header.SetCloseFilterAvailable(AllowDeactivate);

                foreach (var radioGroup in this.radioGroupPresenters)
                {
                    radioGroup.CreateView(dropdown);
                }
                CustomViewPresenter.CreateView(dropdown);
                Subscribe();
            }
        }

        public void RefreshLocale()
        {
            foreach (var radioGroup in this.radioGroupPresenters)
            {
                radioGroup.RefreshLocale();
            }
            CustomViewPresenter.RefreshLocale();
            RefreshTitleCaption();
            RefreshSelectionCaption();
        }

        public void Deactivate()
        {
            if (header != null && dropdown != null)
            {
                // Unsubscribe dereferences header and dropdown, so it has to run before they are
                // recycled and nulled.
                Unsubscribe();
                foreach (var radioGroup in this.radioGroupPresenters)
                {
                    radioGroup.ReleaseView();
                }
                CustomViewPresenter.ReleaseView();
                header.Recycle();
                header = null;
                dropdown.Recycle();
                dropdown = null;
            }
        }

        private void Subscribe()
        {
            header.OnToggleExpandedClick += Header_OnToggleExpandedClick;
            header.OnCloseFilterClick += Header_OnCloseFilterClick;
            dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
        }

        private void Unsubscribe()
        {
            header.OnToggleExpandedClick -= Header_OnToggleExpandedClick;
            header.OnCloseFilterClick -= Header_OnCloseFilterClick;
            dropdown.OnExpandedChanged -= Dropdown_OnExpandedChanged;
        }

        /// <summary>
        /// A radio group added while active gets its view at once; one added while inactive gets
        /// its view on the next Activate.
        /// </summary>
        protected void AddRadioGroup(IFilterRadioGroupPresenter radioGroup)
        {
            this.radioGroupPresenters.Add(radioGroup);
            if (this.dropdown != null)
            {
                radioGroup.CreateView(this.dropdown);
            }
        }

        protected abstract string GetSelectionCaption();


        protected void RefreshTitleCaption()
        {
            if (this.header != null)
            {
                string caption = GetTitleCaption();
                this.header.SetTitle(caption);
            }
        }

        protected void RefreshSelectionCaption()
        {
            if (this.header != null)
            {
                string caption = GetSelectionCaption();
                this.header.SetValueCaption(caption);
            }
        }

        protected void RefreshHeaderToggleState(bool isFilterActive)
        {
            lastFilterActive = isFilterActive;
            if (this.header != null)
            {
                // The header shows as toggled if the dropdown is open or the filter is active. A
                // closed dropdown with an active filter gives true, an open dropdown with no
                // filter gives true, and only both false gives false.
                bool toggled = (dropdown != null && dropdown.Expanded) || isFilterActive;
                this.header.SetToggled(toggled);
            }
        }

        protected void RefreshWarningCaption()
        {
            if (this.header != null)
            {
                string caption = GetWarningCaption();
                this.header.SetWarning(caption);
            }
        }

        protected virtual string GetTitleCaption()
        {
            return this.Title;
        }

        protected virtual string GetWarningCaption()
        {
            return null;
        }

        protected virtual void Dropdown_OnExpandedChanged()
        {
            RefreshHeaderToggleState(lastFilterActive);

            if (dropdown.Expanded)
            {
                // The dropdown is repositioned against the header's rect, preferring the space
                // below it, each time it opens.
                DropdownOpener.UpdatePositionByRectButtonPreferBottom(this.dropdown.RectTransform, this.header.RectTransform, null);
                OnInteracted?.Invoke();
            }
        }

        private void Header_OnToggleExpandedClick()
        {
            dropdown.Expanded = !dropdown.Expanded;
        }

        private void Header_OnCloseFilterClick()
        {
            OnDeactivateRequested?.Invoke();
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            // While inactive the dropdown is null and nothing is added to the list.
            dropdown?.GetActiveGesturesBlockers(list);
        }

        public bool IsActive => this.dropdown != null && this.dropdown.Expanded;

        protected virtual void InitHotkeys()
        {
            triggers.Add(
                new TriggerData(
                    "Esc",
                    HandleEscapeHotkey,
                    new HotKeyConfig(KeyCode.Escape)
                )
            );
        }

        private void HandleEscapeHotkey()
        {
            dropdown.Expanded = false;
        }

        public virtual void Consume(IReusableData inputData)
        {
            // Hands the input to Strategy together with this presenter's trigger list.
            Strategy.Consume(inputData, triggers);
        }

        public virtual void Fill(Input2Log log)
        {
            TriggerData.Fill(log, triggers, true);
        }
    }
}

/*
 * A dropdown for choosing the search scope: everywhere, a custom selection or a search set. In
 * Awake, three hover buttons are registered in an action list that routes input to them. Each
 * click only raises OnUserSelectedScope; the owner collapses the dropdown and calls Refresh with
 * the new scope. Expanding places the menu below the button when it can, otherwise above, and
 * moves the underline to match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;
using input2;
using aux;

namespace FindItems
{
    public class SearchWithinDropdown : DropdownWithCanvas, IInteractableConsumer
    {
        public event Action<SearchWithinScope> OnUserSelectedScope;
        public event Action OnInteracted;
        //////////////////////

        [Header("Search Within Dropdown")]

        // Assets
        [SerializeField] private RectTransform rt;
        [SerializeField] private RectTransform dropdownRT;
        [SerializeField] private RectTransform underlineRT;
        [SerializeField] private ZText valueLabel;
        [SerializeField] private SmartHoverTextButton everywhereBtn;
        [SerializeField] private SmartHoverTextButton selectionBtn;
        [SerializeField] private SmartHoverTextButton searchSetBtn;

        /// <summary>
        /// Active only while expanded, and the picker hands it input only then.
        /// </summary>
        public bool IsActive => Expanded;
        // Visual lists of menu items.
        private SmartHoverActionList actionList;

        // State
        private string defaultCaption;

        protected override void Awake()
        {
            base.Awake();

            this.actionList = new SmartHoverActionList();
            this.actionList.Add(this.everywhereBtn, this.EverywhereBtn_OnClick);
            this.actionList.Add(this.selectionBtn, this.SelectionBtn_OnClick);
            this.actionList.Add(this.searchSetBtn, this.SearchSetBtn_OnClick);
            // The everywhere button's caption from the prefab becomes the fallback label for
            // unknown scopes.
            this.defaultCaption = everywhereBtn.Caption;
        }

        public override bool Expanded
        {
            get
            {
                return base.Expanded;
            }
            set
            {
                base.Expanded = value;

                var isDropUp = false;

                if (value)
                {
                    // The menu is positioned preferring below the button; if it does not end up at
                    // the bottom, it opens upward. OnInteracted is raised only when the dropdown
                    // opens.
                    isDropUp = !DropdownHelper.IsBottom(DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, rt));
                    this.OnInteracted?.Invoke();
                }
                else
                {
                    // Closing clears the hover selection, so the next opening starts with no item
                    // highlighted.
                    actionList.ResetSelection();
                }

                // The underline's sibling position follows the menu direction: first when the menu
                // opens upward, last when it opens downward.
                if (isDropUp)
                    this.underlineRT.SetAsFirstSibling();
                else
                    this.underlineRT.SetAsLastSibling();
            }
        }

        public void Refresh(SearchWithinScope scope = SearchWithinScope.Everywhere)
        {
            RefreshValueLabel(scope);
            RefreshSearchSetBtn(scope);
        }

        private void RefreshValueLabel(SearchWithinScope scope)
        {
            switch (scope)
            {
                case SearchWithinScope.Everywhere:
                    valueLabel.text = UserText.Everywhere;
                    break;
                case SearchWithinScope.CustomSelection:
                    valueLabel.text = UserText.WithinSelection;
                    break;
                case SearchWithinScope.SearchSet:
                    valueLabel.text = UserText.WithinSearchSet;
                    break;
                default:
                    // An unknown scope shows the fallback caption and logs an error instead of
                    // throwing.
                    valueLabel.text = defaultCaption;
                    Debug.LogErrorFormat("Unknown scope {0}", scope);
                    break;
            }
        }

        private void RefreshSearchSetBtn(SearchWithinScope scope)
        {
            // When the scope is already a search set, the button's caption changes to the
            // within-another-set text.
            if (scope == SearchWithinScope.SearchSet)
            {
                searchSetBtn.SetCaption(UserText.WithinAnotherSearchSet);
            }
            else
            {
                searchSetBtn.SetCaption(UserText.WithinSearchSet);
            }
        }

        private void EverywhereBtn_OnClick()
        {
            this.OnUserSelectedScope?.Invoke(SearchWithinScope.Everywhere);
        }

        private void SelectionBtn_OnClick()
        {
            this.OnUserSelectedScope?.Invoke(SearchWithinScope.CustomSelection);
        }

        private void SearchSetBtn_OnClick()
        {
            this.OnUserSelectedScope?.Invoke(SearchWithinScope.SearchSet);
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            // The open menu is reported as a gesture blocker only while expanded.
            if(Expanded)
                list.Add(dropdownRT);
        }

        public void Consume(IReusableData inputData)
        {
            // Input goes to the action list without an expanded check; the picker checks IsActive
            // before calling this.
            actionList.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Search Within Dropdown");
            actionList.Fill(log);
        }
    }
}

/*
 * A row that shows the current search-within scope: the scope dropdown, a test-selection button
 * and a caption describing the chosen selection or set. It re-raises the dropdown's events and
 * collapses the dropdown itself when a scope is picked. Input reaches the dropdown only while it
 * is open. The row's height is the layout element's preferred height.
 */
using System;
using System.Text;
using aux;
using input2;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace FindItems
{
    public class SearchWithinPicker : MonoBehaviour, IInteractableConsumer
    {
        public event Action OnInteracted;
        public event Action OnTestSelection;
        public event Action<SearchWithinScope> OnUserSelectScope;
        //////////////////////

        public float Height => layoutElement.preferredHeight;

        //////////////////////

        // Assets
        [SerializeField] private SearchWithinDropdown dropdown;
        [SerializeField] private Button testSelectionButton;
        [SerializeField] private ZText selectionDescriptionLabel;
        [SerializeField] private ZText otherCountLabel;
        [SerializeField] private Image brokenIcon;
        [SerializeField] private StaticTooltip selectionTooltip;
        [SerializeField] private LayoutElement layoutElement;

        ////////////////////
        // Unity lifecycle

        private void Awake()
        {
            // The button and dropdown handlers are wired once in Awake and never removed.
            testSelectionButton.onClick.AddListener(CallTestSelection);
            dropdown.OnUserSelectedScope += Dropdown_OnUserSelectedScope;
            dropdown.OnInteracted += Dropdown_OnInteracted;
        }

        //////////////////////

        private void CallTestSelection()
        {
            this.OnTestSelection?.Invoke();
        }

        public void Refresh(SearchWithinScope scope, string selectionCaption = null, string selectionComment = null, string brokenSelectionTooltip = null)
        {
            // For Everywhere, only the dropdown and the button's visibility change; the labels,
            // icon and tooltip keep what an earlier call set.
            var anyAdditions = scope == SearchWithinScope.Everywhere;
            this.dropdown.Refresh(scope);
            ((Component)this.testSelectionButton).gameObject.SetActive(!anyAdditions);
            if (!anyAdditions)
            {
                this.selectionDescriptionLabel.text = selectionCaption;

                // The comment label and the broken icon are shown only for non-empty text.
                var showAddition = !string.IsNullOrEmpty(selectionComment);
                ((Component)this.otherCountLabel).gameObject.SetActive(showAddition);
                this.otherCountLabel.text = selectionComment;

                var showBrokenIcon = !string.IsNullOrEmpty(brokenSelectionTooltip);
                ((Component)this.brokenIcon).gameObject.SetActive(showBrokenIcon);

                // Tooltip example: caption Walls, comment (+3) and broken text missing give "Walls
                // (+3)" followed by a new line and "missing".
                StringBuilder bld = new StringBuilder();
                bld.Append(selectionCaption);
                if (showAddition)
                {
                    bld.Append(' ');
                    bld.Append(selectionComment);
                }

                if (showBrokenIcon)
                {
                    bld.Append('\n');
                    bld.Append(brokenSelectionTooltip);
                }

                this.selectionTooltip.SetText(bld.ToString());
            }
        }

        public void CollapseDropdown()
        {
            this.dropdown.Expanded = false;
        }

        private void Dropdown_OnUserSelectedScope(SearchWithinScope scope)
        {
            // The dropdown is closed before the event is raised, so the owner's handler sees it
            // collapsed.
            this.dropdown.Expanded = false;
            this.OnUserSelectScope?.Invoke(scope);
        }

        private void Dropdown_OnInteracted()
        {
            this.OnInteracted?.Invoke();
        }

        public bool IsActive => dropdown.IsActive;

        public void Consume(IReusableData inputData)
        {
            // Input is passed on only while the dropdown is expanded.
            if(dropdown.IsActive)
                this.dropdown.Consume(inputData);
        }

        public void Fill(Input2Log log)
        {
            dropdown.Fill(log);
        }
    }
}

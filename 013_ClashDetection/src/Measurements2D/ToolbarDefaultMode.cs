/*
 * The default-mode toolbar panel relays its back, units, snapping and create-issue controls as
 * events to its owner. The snapping toggle is shown and switched on only on tablets. Clicking that
 * toggle raises an event without changing its state, and the owner applies the new state through
 * SetIPadSnappingState.
 */
using System;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
    public class ToolbarDefaultMode : MonoBehaviour, IToolbarMode
    {
        [SerializeField] private GameObject modeBody;
        [SerializeField] private Button buttonBack;
        [SerializeField] private UnitsDropdowns unitsDropdown;
        [SerializeField] private ToggleButton6 toggleIPadSnapping;
        [SerializeField] private GameObject toggleIPadSnapObject;
        [SerializeField] private Button buttonCreateIssue;

        public bool IPadSnappingValue
        {
            get { return this.toggleIPadSnapping.IsOn.Value; }
        }
        
        public event Action OnButtonBackClicked;
        public event Action OnRefreshShapeLabelsRequested;
        public event Action OnToggleSnappingClicked;
        public event Action OnButtonCreateIssueClicked;

        private void Awake()
        {
            buttonBack.onClick.AddListener(() => OnButtonBackClicked?.Invoke());
            unitsDropdown.OnRefreshShapeLabelsRequested += () => OnRefreshShapeLabelsRequested?.Invoke();
            toggleIPadSnapping.OnClick.AddListener(() => OnToggleSnappingClicked?.Invoke());
            buttonCreateIssue.onClick.AddListener(() => OnButtonCreateIssueClicked?.Invoke());

            // The snapping toggle starts on, and is visible, only when the app runs on a tablet.
            this.toggleIPadSnapping.SetState(GlobalObservers.Is_Tablet.Value);
            this.toggleIPadSnapObject.SetActive(GlobalObservers.Is_Tablet.Value);
            // This binds the create-issue button's interactable state to the global flags
            // property.
            GlobalObservers.createIssueInteractableFlags.SetHandlerAndRefresh(value => buttonCreateIssue.interactable = value);
        }

        public void SetIPadSnappingState(bool value)
        {
            this.toggleIPadSnapping.SetState(value);
        }

        public void SetIsVisible(bool value)
        {
            this.modeBody.SetActive(value);
        }
    }
}

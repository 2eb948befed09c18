/*
 * Wraps one selectable option row whose multistate area holds an int state: 1 means checked, and 2
 * means blocked. Clicks are turned into OnClicked, OnBlockedClicked, or OnWarningClicked events.
 * Repaint sets the state and shows or hides the warning marker.
 */
using System;
using application;
using application.logic;
using aux;
using settings;
using ui;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace settings.transfer
{
    public class OptionPicker : MonoBehaviour
    {
        [Header("Common")]
        [SerializeField]
        ui5.MultistateArea5 interactiveElement;

        [Header("Warning display")]
        [SerializeField]
        Text titleElement;
        [SerializeField]
        Area5 warningElement;
        [SerializeField]
        Color warningTextColor;

        public bool IsOn { get { return interactiveElement.State == 1; } }

        public event Action OnWarningClicked;
        public event Action OnClicked;
        public event Action OnBlockedClicked;

        void Start()
        {
            interactiveElement.Area.onPointerClickWasOccurred += (PointerEventData data) =>
            {
                // In state 2 a click only raises OnBlockedClicked, so listeners of OnClicked never
                // see clicks on a blocked row.
                if (interactiveElement.State == 2)
                    OnBlockedClicked?.Invoke();
                else
                    OnClicked?.Invoke();
            };
            warningElement.onPointerClickWasOccurred += (PointerEventData data) =>
            {
                OnWarningClicked?.Invoke();
            };
        }

        public void Repaint(int state, bool hasWarning)
        {
            interactiveElement.State = state;
            warningElement.gameObject.SetActive(hasWarning);
            // The title color changes only when a warning is shown; passing false leaves the title
            // color as it was.
            if (hasWarning)
            {
                titleElement.color = warningTextColor;
            }
        }
    }
}

/*
 * Extends Button with plain C# events for pointer down, up, enter and exit, each raised after the
 * base Button has handled the same pointer callback.
 */
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
    public sealed class NotifierButton: Button {
        public event Action onPointerDown;
        public event Action onPointerUp;
        public event Action onPointerEnter;
        public event Action onPointerExit;

        /// <summary>
        /// Clears the runtime onClick listeners and all four pointer events so the button can be
        /// rebound; RemoveAllListeners leaves persistent listeners set in the Inspector in place.
        /// </summary>
        public void ResetEvents() {
            onClick.RemoveAllListeners();
            onPointerEnter = null;
            onPointerExit  = null;
            onPointerDown  = null;
            onPointerUp    = null;
        }

        public override void OnPointerDown(PointerEventData eventData) {
            base.OnPointerDown(eventData);
            
            if( onPointerDown != null )
                onPointerDown();
        }

        public override void OnPointerUp(PointerEventData eventData) {
            base.OnPointerUp(eventData);
            
            if (onPointerUp != null)
                onPointerUp();
        }

        public override void OnPointerEnter(PointerEventData eventData) {
            base.OnPointerEnter(eventData);
            
            if( onPointerEnter != null )
                onPointerEnter();
        }

        public override void OnPointerExit(PointerEventData eventData) {
            base.OnPointerExit(eventData);
            
            if( onPointerExit != null )
                onPointerExit();
        }
    }
}

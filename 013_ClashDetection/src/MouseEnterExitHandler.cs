/*
 * Turns Unity UI pointer enter and exit callbacks into plain C# events, so listeners can react to
 * hover without implementing the EventSystems interfaces themselves.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ui5;
using ui6;
using vim;

//PRESENTERS
public class MouseEnterExitHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    public event Action OnMouseEnter;
    public event Action OnMouseExit;

    public void OnPointerEnter(PointerEventData eventData) {
        OnMouseEnter?.Invoke();
    }

    public void OnPointerExit(PointerEventData eventData) {
        OnMouseExit?.Invoke();
    }
}

/*
 * Matches Unity's EventSystems drag callbacks, so one object can take all five drag-and-drop
 * events with their pointer data.
 */
using UnityEngine;

public interface IDragableController
{
    void OnInitializePotentialDrag(UnityEngine.EventSystems.PointerEventData eventData);

    void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData);

    void OnDrag(UnityEngine.EventSystems.PointerEventData eventData);

    void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData);

    void OnDrop(UnityEngine.EventSystems.PointerEventData eventData);
}

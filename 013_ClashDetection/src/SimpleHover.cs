/*
 * Tracks whether the pointer is over this object as an observable bool. Disabling also sets it
 * back to false, so a hidden object does not stay reported as hovered.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class SimpleHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private EventedProperty<bool> isHoverProp = new EventedProperty<bool>();

    public EventedPropertyGet<bool> IsHover => isHoverProp;

    void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
    {
        isHoverProp.Value = true;
    }

    void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
    {
        isHoverProp.Value = false;
    }

    private void OnDisable()
    {
        isHoverProp.Value = false;
    }
}

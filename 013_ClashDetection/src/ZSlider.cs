/*
 * Slider that handles only left-button presses while active and interactable, then raises its
 * pointer-down and pointer-up events after the base handling. ResetEvents drops every subscriber.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class ZSlider : Slider {

  public event Action<PointerEventData> onPointerDownWasOccurred;
  public event Action<PointerEventData> onPointerUpWasOccurred;

  public void ResetEvents() {
    onPointerDownWasOccurred = null;
    onPointerUpWasOccurred = null;
  }

  public override void OnPointerDown(PointerEventData eventData) {
    if (!MayDrag(eventData)) {
      return;
    }

    base.OnPointerDown(eventData);

    if (onPointerDownWasOccurred != null) {
      onPointerDownWasOccurred(eventData);
    }
  }

  public override void OnPointerUp(PointerEventData eventData) {
    if (!MayDrag(eventData)) {
      return;
    }

    base.OnPointerUp(eventData);

    if (onPointerUpWasOccurred != null) {
      onPointerUpWasOccurred(eventData);
    }
  }

  /// <summary>
  /// A press with another button, or on a disabled slider, skips the base handling as well as the
  /// events.
  /// </summary>
  bool MayDrag(PointerEventData eventData) {
    return IsActive()
        && IsInteractable()
        && eventData.button == PointerEventData.InputButton.Left;
  }
}

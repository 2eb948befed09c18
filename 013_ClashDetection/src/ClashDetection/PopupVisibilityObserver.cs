namespace ClashDetection
{
  using ui6;
  using UnityEngine;
  using System;
  using aux;

  /// <summary>
  /// Class that allows to observe the visibility of a popup within, ensuring THIS class observer
  /// can be used BEFORE and AFTER popup is available at runtime
  ///
  /// RATIONALE: singletons are not necessarily available at startup, so the status of popup
  /// visibility needs to be observable anywhere anytime.
  /// </summary>
  public class PopupVisibilityObserver<T> : IGetEventedProperty<bool> where T : MonoBehaviour, IPopupVisible
  {
    /// <summary>
    /// Forwards visibility changes of the popup, and fires once on linking if the popup is already
    /// visible.
    /// </summary>
    public event Action<bool> OnChanged;

    private IGetEventedProperty<bool> internalProp;
    /// <summary>
    /// Reads false until the popup singleton exists.
    /// </summary>
    public bool Value => internalProp?.Value ?? false;

    public PopupVisibilityObserver()
    {
      // If the popup does not exist yet, linking waits for its instantiation event.
      if (Singleton<T>.IsInstantiated())
        LinkInternalProp();
      else
        Singleton<T>.OnInstantiated += Popup_OnInstantiated;
    }

    private void Popup_OnInstantiated()
    {
      // Unsubscribes first so the one-time link is not repeated by a later instantiation.
      Singleton<T>.OnInstantiated -= Popup_OnInstantiated;
      LinkInternalProp();
    }

    private void LinkInternalProp()
    {
      internalProp = Singleton<T>.Instance.VisibleProp;
      internalProp.OnChanged += InternalProp_OnChanged;

      // special case: in settings area, it might be that settings were visible on startup
      //               so the observer is registered when popup was already visible.
      if (internalProp.Value)
        this.OnChanged?.Invoke(internalProp.Value);
    }

    private void InternalProp_OnChanged(bool value)
    {
      this.OnChanged?.Invoke(value);
    }
  }
}

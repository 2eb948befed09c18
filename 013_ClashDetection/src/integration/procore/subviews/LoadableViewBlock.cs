/*
 * View block that adds loading and error parts to the base show/hide container. Loading and error
 * both show the container through base.SetIdle, then activate only their own part; idle shows
 * neither part, and hidden turns everything off. The loading animation plays only in the loading
 * state.
 */
using System;
using ui5;
using UnityEngine;

namespace integration.procore.subviews
{
  [Serializable]
  public class LoadableViewBlock : ViewBlock
  {
    // holders
    [Header("Loadable::Holders")]
    [SerializeField]
    private GameObject loadingBlockContainer;
    [SerializeField]
    private GameObject errorContainer;

    // elements
    [Header("Loadable::Elements")]
    [SerializeField]
    private RawImageAnimation loadingAnim;
    [SerializeField]
    public ZText errorLabel;

    // service methods
    public override void SetHidden()
    {
      base.SetHidden();

      loadingBlockContainer.SetActive(false);
      errorContainer.SetActive(false);
      loadingAnim.Stop();
    }

    public virtual void SetLoading()
    {
      // base.SetIdle is used because ViewBlock knows only visible and hidden.
      base.SetIdle();

      loadingBlockContainer.SetActive(true);
      errorContainer.SetActive(false);
      loadingAnim.Play();
    }

    public override void SetIdle()
    {
      base.SetIdle();

      loadingBlockContainer.SetActive(false);
      errorContainer.SetActive(false);
      loadingAnim.Stop();
    }

    public virtual void SetError()
    {
      base.SetIdle();

      loadingBlockContainer.SetActive(false);
      errorContainer.SetActive(true);
      loadingAnim.Stop();
    }
  }
}

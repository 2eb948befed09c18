/*
 * Base of the step blocks: one container GameObject that SetHidden deactivates and SetIdle
 * activates. Subclasses override both and add states of their own.
 */
using System;
using UnityEngine;

namespace integration.procore.subviews
{
  [Serializable]
  public class ViewBlock
  {
    // holders
    [Header("Base::Holders")]
    [SerializeField]
    private GameObject container;

    // service methods
    public virtual void SetHidden()
    {
      container.SetActive(false);
    }

    public virtual void SetIdle()
    {
      container.SetActive(true);
    }
  }
}

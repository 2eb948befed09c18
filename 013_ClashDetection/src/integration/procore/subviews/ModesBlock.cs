/*
 * Block holding the coordination-issue and documents toggles. Idle and passive both show it;
 * passive keeps it visible but makes its CanvasGroup non-interactive.
 */
using System;
using UnityEngine;
using ui5;

namespace integration.procore.subviews
{
  [Serializable]
  public class ModesBlock : ViewBlock
  {
    // elements
    [Header("Modes::Elements")]
    [SerializeField]
    public ButtonToggle5 coordinationIssueCheck;
    [SerializeField]
    public ButtonToggle5 documentsCheck;

    [SerializeField]
    private CanvasGroup group;

    // service methods
    public override void SetIdle()
    {
      base.SetIdle();

      group.interactable = true;
    }

    public void SetPassive()
    {
      base.SetIdle();

      group.interactable = false;
    }
  }
}

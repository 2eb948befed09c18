/*
 * View block carrying only the continue button shown after a successful link.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace integration.procore.subviews
{
  [Serializable]
  public class SuccessBlock : ViewBlock
  {
    // elements
    [Header("Success::Elements")]
    [SerializeField]
    public Button continueBtn;
  }
}

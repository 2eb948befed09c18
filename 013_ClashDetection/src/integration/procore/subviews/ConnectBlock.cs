/*
 * Connect step block that adds a connect button to the loadable states, visible only when idle.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace integration.procore.subviews
{
  [Serializable]
  public class ConnectBlock : LoadableViewBlock
  {
    // elements
    [Header("Connect::Elements")]
    [SerializeField]
    public Button connectBtn;
    [SerializeField]
    public Button retryBtn;
    [SerializeField]
    public ZText connectBtnText;

    // service methods
    public override void SetHidden()
    {
      base.SetHidden();

      // Each override runs the base first, so the container and the loading and error parts are
      // set before the button.
      connectBtn.gameObject.SetActive(false);
    }

    public override void SetLoading()
    {
      base.SetLoading();

      connectBtn.gameObject.SetActive(false);
    }

    public override void SetIdle()
    {
      base.SetIdle();

      connectBtn.gameObject.SetActive(true);
    }

    public override void SetError()
    {
      base.SetError();

      connectBtn.gameObject.SetActive(false);
    }
  }
}

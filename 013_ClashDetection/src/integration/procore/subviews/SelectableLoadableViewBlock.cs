/*
 * Adds a combo box container to the loadable states and shows it only when idle, so the picker is
 * gone while hidden, loading or in error. Each override runs the base first, so the container and
 * the loading and error parts are set before the picker.
 */
using System;
using UnityEngine;

namespace integration.procore.subviews
{
  [Serializable]
  public class SelectableLoadableViewBlock : LoadableViewBlock
  {
    // holders
    [Header("Selectable::Holders")]
    [SerializeField]
    private GameObject comboBoxContainer;

    // service methods
    public override void SetHidden()
    {
      base.SetHidden();

      comboBoxContainer.SetActive(false);
    }

    public override void SetLoading()
    {
      base.SetLoading();

      comboBoxContainer.SetActive(false);
    }

    public override void SetIdle()
    {
      base.SetIdle();

      comboBoxContainer.SetActive(true);
    }

    public override void SetError()
    {
      base.SetError();

      comboBoxContainer.SetActive(false);
    }
  }
}

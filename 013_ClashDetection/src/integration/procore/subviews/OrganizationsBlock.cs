/*
 * Selectable loadable block carrying the organization combo box, whose visibility follows the
 * parent's states.
 */
using System;
using UnityEngine;

namespace integration.procore.subviews
{
  [Serializable]
  public class OrganizationsBlock : SelectableLoadableViewBlock
  {
    // elements
    [Header("Organization::Elements")]
    [SerializeField]
    public OrganizationComboBox comboBox;
  }
}

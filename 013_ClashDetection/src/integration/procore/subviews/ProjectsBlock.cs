/*
 * Selectable loadable block carrying the project combo box, shown per the parent's states.
 */
using System;
using UnityEngine;

namespace integration.procore.subviews
{
  [Serializable]
  public class ProjectsBlock : SelectableLoadableViewBlock
  {
    // elements
    [Header("Project::Elements")]
    [SerializeField]
    public ProjectComboBox comboBox;
  }
}

/*
 * Combo box used for the Forge hub and project pickers, capped at a configurable number of visible
 * rows.
 */
using ui5;
using System.Collections.Generic;
using UnityEngine;

namespace integration.forge
{
  public class ForgeIntegrationComboBox<DATA> : OneSelectToggleDropdownWithCanvas<DATA> where DATA : class, IGotName
  {
    [Header("Custom Settings")]
    [SerializeField]
    private int maxVisibleElements = 6;

    // service methods
    public void Refresh(List<DATA> elements)
    {
      // skip unneccessary selection click request on UI update phase
      if (elements.Count == 1)
      {
        // One element passes 0 as the last argument; an empty or longer list passes -1.
        Refresh(elements, maxVisibleElements, 0);
      }
      else
      {
        Refresh(elements, maxVisibleElements, -1);
      }
    }

    public void DeselectItem()
    {
      // The screen calls this with silent set to false to clear the hub after project loading
      // fails.
      SelectByIndex(-1, silent: false);
    }
  }
}

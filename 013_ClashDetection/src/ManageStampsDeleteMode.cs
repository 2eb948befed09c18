/*
 * Selection mode for deleting stamp presets, starting with multi-select off. Apply with nothing
 * selected just finishes. Otherwise the user is asked to confirm, the presets are deleted on yes,
 * and OnDone is raised after either answer. Cancel raises OnDone directly.
 */
using System;
using System.Collections.Generic;
using input2;
using vim;
using Daltalia.Localization;

public class ManageStampsDeleteMode : ManageStampsSelectMode<IManageStampDeleteUI>
{
    public override ManageStampsUI.ViewMode ListElementsMode => ManageStampsUI.ViewMode.DELETE;

    public event Action OnDone = () => { };
    
    public ManageStampsDeleteMode(ManageStampsSharedData shared, IManageStampDeleteUI ui) : base(shared, ui, true)
    {
        ToggleAllItemsMultiSelect(false);
    }
    
    internal override void HandleApply()
    {
        var selectedPresets = GetSelectedPresets();
        if (selectedPresets.Count != 0)
        {
            DeletePresets(selectedPresets);
        }
        else
        {
            OnDone();
        }
    }

    internal override void HandleCancel()
    {
        OnDone();
    }

    /// <summary>
    /// Folder presets count as categories and Node presets as templates, and the localized question
    /// is picked from those counts. For example, 2 folders and 3 nodes give "Delete 2 categories
    /// and 3 templates?". When neither count is above zero, no dialog appears and OnDone is not
    /// raised.
    /// </summary>
    private void DeletePresets(List<vim.MarkerPreset> presets)
    {
        var templateCount = 0;
        var categoryCount = 0;
        foreach (var preset in presets)
        {
            if (preset.node_role == vim.MarkerPreset.NodeRole.Folder)
            {
                categoryCount++;
            }
            else if (preset.node_role == vim.MarkerPreset.NodeRole.Node)
            {
                templateCount++;
            }
        }
                
        var loc = LocalizationImpl.Instance;
        string question = null;
        if (categoryCount != 0)
        {
            if (templateCount != 0)
            {
                question = string.Format(loc.Localize("Delete {0} categories and {1} templates?"), categoryCount,
                    templateCount);
            }
            else
            {
                question = string.Format(loc.Localize("Delete {0} categories?"), categoryCount);
            }
        }
        else if (templateCount != 0)
        {
            question = string.Format(loc.Localize("Delete {0} templates?"), templateCount);
        }

        if (question != null)
        {
            MessageBoxPopup.Instance.ShowConfirmation(
                 question,
                (x) => DeletePresetsCallback(x, presets));
        }
    }

    /// <summary>
    /// Deletion happens only on confirmation. OnDone runs either way.
    /// </summary>
    void DeletePresetsCallback(bool result, List<vim.MarkerPreset> presetsToDelete)
    {
        if (result)
        {
            vim.Marker.api.Presets.Delete(presetsToDelete);
        }
        OnDone();
    }
}

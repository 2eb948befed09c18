/*
 * Selection mode for exporting stamp presets to a .vimtmpl file, starting with multi-select on.
 * Apply with nothing selected just finishes. Otherwise a save dialog opens with a suggested name,
 * and the presets are exported only when a file is chosen.
 */
using System;
using System.Collections.Generic;
using input2;
using vim;

public class ManageStampsExportMode : ManageStampsSelectMode<IManageStampExportUI>
{
    public override ManageStampsUI.ViewMode ListElementsMode => ManageStampsUI.ViewMode.EXPORT;

    public event Action OnDone = () => { };
    
    public ManageStampsExportMode(ManageStampsSharedData shared, IManageStampExportUI ui) : base(shared, ui, false)
    {
        ToggleAllItemsMultiSelect(true);
    }
    
    internal override void HandleApply()
    {
        var selectedPresets = GetSelectedPresets();
        if (selectedPresets.Count != 0)
        {
            ExportPresets(selectedPresets);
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
    /// Default name for one preset with abbreviation EL and title Outlet: "EL - Outlet template";
    /// with a title only: "Outlet template". Several presets with a loaded project use "&lt;project
    /// title&gt; stamp templates". Any other case keeps "stamp templates".
    /// </summary>
    void ExportPresets(List<vim.MarkerPreset> presets)
    {
        var defaultName = "stamp templates";
        if (presets.Count == 1)
        {
            var singlePreset = presets[0];
            if (!string.IsNullOrEmpty(singlePreset.Title) && !string.IsNullOrEmpty(singlePreset.StampAbbr))
            {
                defaultName = singlePreset.StampAbbr + " - " + singlePreset.Title + " template";
            }
            else if (!string.IsNullOrEmpty(singlePreset.Title))
            {
                defaultName = singlePreset.Title + " template";
            }
        }
        else if (LoadedProject.Instance != null)
        {
            defaultName =  $"{LoadedProject.Instance.Title} stamp templates";
        }

        var extFilter = NativeDialogs.MakeExtensionFilterString(
            new NativeDialogs.ExtensionFilter("vimtmpl", "Preset"));
        NativeDialogs.ShowSaveFileDialog(
            (x, y) => ExportFileSelected(x, y, presets), 
            defaultName, extFilter, "vimtmpl");
    }

    /// <summary>
    /// The statistic is recorded and the export runs only on success. OnDone is raised either way.
    /// </summary>
    void ExportFileSelected(bool success, string file, List<vim.MarkerPreset> presets)
    {
        if (success)
        {
            Statistics.AddStat(vim.StatActionType.LibraryExport);
            vim.Marker.api.Presets.Export(file, presets);
        }

        OnDone();
    }
}

// New in the build: the issue save that AppShareGUIMaster.UpdateProject.cs calls, handed on to the
// generation that the service serves: the issue save of AppShareGUIMaster_markers.cs (the
// project's issues through the local issue cache, handed to the viewer that holds the project
// lock). The core-peer save of AppShareGUIMaster.cs (saveMarkers with the CAD) stays beside it.
using System;
using System.Collections.Generic;
using DorviLin;
using amazon.lib;
using ralveto;

namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        // the clash options and presets that the next issue save stores with the project
        vim.SyncClashesOptions syncClashesOptionsToSave;
        vim.SyncClashesPresets syncClashesPresetsToSave;

        /// <summary>Saves the logged issue operations with the clash options and presets given.</summary>
        void saveMarkersServed(AppCadMirrorClient appCad, Project project, LinkedList<vim.SMarkerOperation> saved_log, vim.SyncClashesOptions syncClashesOptions, vim.SyncClashesPresets syncClashesPresets, Action<RPC.Result, ResultInfo, int> answer)
        {
            syncClashesOptionsToSave = syncClashesOptions;
            syncClashesPresetsToSave = syncClashesPresets;
            saveMarkers(project, saved_log, answer);
        }

    }
}

// New in the build: the issue/clash sync entry points that AppShareGUIMaster.10.cs and
// doExportClashesAsync call, handed on to the generation that the service serves: the issue
// load/save of AppShareGUIMaster_markers.cs (the project's issues through the local issue cache,
// handed to the viewer that holds the project lock) and the clash sync of AppShareGUIMaster.10.cs.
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

        /// <summary>Loads the project's issues (the CAD asking is not needed for that).</summary>
        void loadMarkers(AppCadMirrorClient appCad, Project project, Action<RPC.Result, ResultInfo> answer)
        {
            loadMarkers(project, answer);
        }

        /// <summary>Saves the logged issue operations with the clash options and presets given.</summary>
        void saveMarkers(AppCadMirrorClient appCad, Project project, LinkedList<vim.SMarkerOperation> saved_log, vim.SyncClashesOptions syncClashesOptions, vim.SyncClashesPresets syncClashesPresets, Action<RPC.Result, ResultInfo, int> answer)
        {
            syncClashesOptionsToSave = syncClashesOptions;
            syncClashesPresetsToSave = syncClashesPresets;
            saveMarkers(project, saved_log, answer);
        }

        /// <summary>
        /// The clash sync of the Clashes export: issues loaded, the clash dialog, then the save;
        /// answers 0 and the viewer's peer id, else nonzero.
        /// </summary>
        void doExportClashes(AppCadMirrorClient appCad, Project project, Action<int, int> answer)
        {
            saveMarkers(appCad, project, true, answer);
        }
    }
}

/*
 * Opens a Revit model for export and makes it the active document, applying the configured workset
 * loading rule. It first tries the path as a model path with workset options. If that yields no
 * document, and the failure was not a central-model error, it opens the model again by plain path
 * with default options. A workshared result then gets a reload of the latest central changes.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using amazon.lib;
using vim;

namespace RevitToBeldelin.Sheets
{
    internal static class SheetUtils
    {
        /// <summary>
        /// Always returns a new empty dictionary.
        /// </summary>
        public static Dictionary<string, string> GetA360_ProjectIdentities()
        {
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Returns null when both open attempts fail, or when opening by model path throws a
        /// CentralModelException.
        /// </summary>
        public static UIDocument OpenAndActivate(ExportNightEnv exportNightEnv, UIApplication uiApplication)
        {
            UIDocument uiDoc = null;

            ModelPath modelPath = null;
            try
            {
                modelPath = GetModelPath(exportNightEnv);
                if (modelPath != null)
                {
                    // This switch only logs; the branches below decide the actual workset
                    // configuration.
                    switch (exportNightEnv.worksets_load_type)
                    {
                        case ExportNightEnv.LOAD_PREVIOUSLY:
                            Log.Write("Using option: Previously loaded worksets"); break;
                        case ExportNightEnv.LOAD_ALL:
                            Log.Write("Using option: open all worksets"); break;
                        case ExportNightEnv.LOAD_SPECIFIED:
                            Log.Write("Using option: open selected worksets"); break;
                        case ExportNightEnv.LOAD_CLOSE:
                            Log.Write("Using option: close selected worksets"); break;
                    }

                    //Prepare workset option
                    var worksetConfig = new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets);
                    // Starts with all worksets open. For LOAD_CLOSE the listed worksets are then
                    // closed, and for every other type except LOAD_ALL all are closed and only the
                    // listed ones opened. With no parsable ids, all worksets stay open, including
                    // for LOAD_PREVIOUSLY.
                    if (exportNightEnv.worksets_load_type != ExportNightEnv.LOAD_ALL)
                    {
                        var worksetId = new List<WorksetId>();
                        if (exportNightEnv.worksetUUIDs != null && exportNightEnv.worksetUUIDs.Count > 0)
                        {
                            foreach (var wU in exportNightEnv.worksetUUIDs)
                            {
                                // Workset ids arrive as strings, and entries that are not integers
                                // are skipped silently.
                                if (int.TryParse(wU, out var intId))
                                {
                                    Log.Write("Workset Id added: {0}", wU);
                                    worksetId.Add(new WorksetId(intId));
                                }
                            }
                        }

                        if (worksetId.Count > 0)
                        {
                            if (exportNightEnv.worksets_load_type == ExportNightEnv.LOAD_CLOSE)
                            {
                                worksetConfig.Close(worksetId);
                            }
                            else
                            {
                                worksetConfig = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);
                                worksetConfig.Open(worksetId);
                            }
                        }
                    }

                    var auOpenOptions = new OpenOptions();
                    auOpenOptions.SetOpenWorksetsConfiguration(worksetConfig);
                    uiDoc = uiApplication.OpenAndActivateDocument(modelPath, auOpenOptions, false);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred during OpenAndActivate by ModelPath: {0}", ex);
                // A central-model failure ends here with null instead of falling back to opening
                // by path.
                if (ex is CentralModelException)
                {
                    uiDoc = null;
                    return uiDoc;
                }
            }

            try
            {
                // Also reached when model-path conversion or opening threw any other exception, or
                // returned null.
                if (uiDoc == null)
                {
                    uiDoc = uiApplication.OpenAndActivateDocument(exportNightEnv.path);
                }
            }
            catch (Exception e)
            {
                Log.Write("Exception occurred during OpenAndActivate by Path: {0}", e);
            }

            try
            {
                // Checks the now-active document rather than uiDoc. The reload runs only when a
                // model path was obtained and that document is workshared; errors are logged, and
                // the document is still returned.
                if (modelPath != null && uiApplication.ActiveUIDocument != null
                                      && uiApplication.ActiveUIDocument.Document != null
                                      && uiApplication.ActiveUIDocument.Document.IsWorkshared)
                {
                    CommonUtils.TryReloadLatest();
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred during TryReloadLatest: {0}", ex);
            }

            return uiDoc;
        }

        private static ModelPath GetModelPath(ExportNightEnv exportNightEnv)
        {
            return ModelPathUtils.ConvertUserVisiblePathToModelPath(exportNightEnv.path);
        }
    }
}

/*
 * Drives one export of the current CAD scene into a vimexp project and holds the settings that
 * shape it. Export keeps its arguments, progress bar, settings, document id and current scene part
 * in static fields, so other code, such as material and mesh export, reaches the active scene
 * through Export.CurrentScenePart. The expected order is to construct Export, call Init to open
 * the project and create the scene part, export content into that scene part, then call Close to
 * finish the scene part and commit or cancel the project. ExportSettings is built during Init from
 * defaults, global configuration and an optional settings file.
 */
using vim;
using vimexp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Controls;
using amazon.lib;
using static ralveto.Utils.GlobalConfig;
using GlobalConfig = ralveto.Utils.GlobalConfig;
using Vector3d = vim.Vector3d;

namespace Evvirel
{
    public class Arch_Project
    {
        /// <summary>
        /// Path of the scene file, passed to attribute export for each node.
        /// </summary>
        public string path;
    }

    internal class Export {
        /// <summary>
        /// Static, so GetExportArgs returns the arguments of the most recently constructed Export.
        /// </summary>
        static vim.ExportArgs exportArgs;
        public vimexp.Project project;
        public VSHEETS vsheets;

        public static Scene CurrentScenePart { get; private set; }
        ArchiCADEntityExport nodesEntities;
        public static ProgressBar exportProgress;

        internal static ExportSettings exportSettings;

        public static string m_docId;

        public Export(vim.ExportArgs axport_args, ProgressBar _exportProgress) {
            exportArgs = axport_args;
            exportProgress = _exportProgress;
        }

        public static vim.ExportArgs GetExportArgs()
        {
            return exportArgs;
        }

        /// <summary>
        /// Builds the export context from the scene name and location, opens the project and
        /// creates the scene part. Any exception is logged and swallowed, so afterwards project,
        /// nodesEntities or CurrentScenePart may be null or still hold values from an earlier run.
        /// </summary>
        public void Init() {
            try {
                SceneDesc desc = new SceneDesc();
                var xPrj = new vimexp.Project.ExportContext() {
                    AuthoringToolName = BridgeVIM5.version_archiCAD,
                    CadModelFilePath = BridgeVIM5.m_scene_name,
                    CadModelName = Path.GetFileNameWithoutExtension(BridgeVIM5.m_scene_name),
                    ExportArgs = exportArgs,
                    SceneDesc = desc.data,
                    SiteLocation = Utilites.GetProjectLocation()
                };
                Arch_Project ap = new Arch_Project()
                {
                    path = BridgeVIM5.m_scene_name
                };

                exportSettings = ExportSettings.Create();

                // The storage callback stores the entity exporter in nodesEntities; the fillProps
                // callback below relies on it being set.
                project = vimexp.Project.OpenProject(xPrj, (storage) => nodesEntities = ArchiCADEntityExport.Create(storage));

                // The document id is a hash of the model name without extension, so the same file
                // name yields the same id.
                var docId = vim.Hash.Long(xPrj.CadModelName).ToString();
                m_docId = docId;
                // The previous scene part's node, if any, is passed as parent, because
                // CurrentScenePart is static and survives across Export instances. For each node,
                // fillProps exports its attributes together with the scene path.
                CurrentScenePart = new Scene(project.CreateScenePart(docId, xPrj.CadModelFilePath, CurrentScenePart?.Node, vim.Transform_d.CreateIdentity(), System.IO.Path.GetFileName(BridgeVIM5.m_scene_name), null, fillProps: (nodeId) =>
                {
                    nodesEntities.ExportEntityAttributes(nodeId, ap, null);
                }));

                project.nodesEntities.SavePositioningsToDb(Utilites.GetAvailablePositionings());

                #pragma warning disable 0618
                project.nodesEntities.DoneEntity();
                #pragma warning restore 0618
            } catch (Exception e) {
                Log.WriteError("Exception occured during Init of the project", e);
            }
        }

        /// <summary>
        /// Returns CANCELLED when Init produced no scene part. Otherwise it finishes and closes the
        /// scene part, then closes the project, committing unless cancel is set, and finally
        /// reports the result to the progress bar.
        /// </summary>
        public ResultInfo Close(bool cancel) {
            using (new ralveto.Utils.LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close", null, true, true, 10))
            {
                ResultInfo res = new ResultInfo(Result.CANCELLED);
                try {
                    if (CurrentScenePart == null)
                        return res;

                    res = new ResultInfo(Result.OK);
                    CurrentScenePart.Done();
                    {
                        try
                        {
                            if (CurrentScenePart.Close(cancel).IsOk)
                                res = ResultInfo.Ok;
                            else
                                res = new ResultInfo(Result.ERROR);
                        }
                        catch (Exception ex)
                        {
                            res = new ResultInfo(Result.ERROR, ex.Message);
                            // A failure while closing the scene part switches the project close
                            // below to cancel mode.
                            cancel = true;
                        }

                        // Commit progress is routed to the progress bar only for the duration of
                        // project.Close.
                        project.OnProgress += exportProgress.updateCommitSceneMsg;
                        exportProgress.SetInfo(LocResources.Resources.CommittingScenes);
                        ResultInfo commitRes = project.Close(cancel, exportArgs.export_params.model3d);
                        // A scene part error takes precedence; the commit result replaces res only
                        // when everything before it succeeded.
                        if (res.IsOk && !commitRes.IsOk)
                            res = commitRes;

                        project.OnProgress -= exportProgress.updateCommitSceneMsg;
                    }

                } catch (Exception e) {
                    DorviLin.SLog.Write("Exception occured during export closing: {0}", e.ToString());
                    res = new ResultInfo(Result.ERROR, e.Message);
                }

                if (exportProgress != null)
                    exportProgress.End(res);

                return res;
            }
        }

        #region Navis Settings
        /// <summary>
        /// Export options whose defaults are set in the private constructor, overridden first by
        /// global configuration and then by the settings file in Create.
        /// </summary>
        internal class ExportSettings
        {
            #region private fields
            const int Version = 0;
            #endregion

            #region public fields

            public bool SplitNWDToScenes { get; private set; }
            public int MaxDepth { get; private set; }
            public bool NoProps { get; private set; }
            public bool SceneTransform { get; private set; }
            public bool SFL_props { get; private set; } // - search points in the FL triangles buffer
            public bool CheckGeomExist { get; private set; } // - check for existing geometry (generate new geom only for new model.Tag)
            public bool LogAllModelItem { get; private set; } // - log all ModelItems
            public int FileVersion { get; private set; }
            public bool CheckCylinder { get; private set; } // - filter out the required mesh: all_triange must be > cylinder_triangle_count
            public bool UseDefaultModelMatrix { get; private set; } // don't calculate model matrix for parts with references
            public bool AddNodeForMultiplyRoots { get; private set; } // create dummy root node for multi root models
            public int LimitedMeshPrecision { get; private set; } // max precision for vertex coordinates (in milimeters)
            public bool SkipTextObjects { get; private set; } // Skip converting ModelItem with Categrory = 'Text'; in Autodesk.NavisWorks.Api.Plugins.Category
            #endregion

            #region Construct
            /// <summary>
            /// The int argument only selects this constructor, which sets defaults and then applies
            /// configuration overrides; the public constructor leaves every property at its type
            /// default.
            /// </summary>
            ExportSettings(int dummy)
            {
                MaxDepth = 50;
                SplitNWDToScenes = true;
                NoProps = false;
                SceneTransform = false;
                SFL_props = true;
                CheckGeomExist = true;
                UseDefaultModelMatrix = false;
                AddNodeForMultiplyRoots = true;
                LimitedMeshPrecision = 1000;
                LoadFromRegistry();
            }

            public ExportSettings()
            {
            }

            /// <summary>
            /// Each override is applied and logged only when it differs from the current value.
            /// NO_SPLIT_NWD_TO_SCENES turns splitting off, while NO_PROPERTIES turns NoProps on.
            /// </summary>
            void LoadFromRegistry()
            {
                int iMaxDepth = GlobalConfig.GetNavisMaxHierarchyDepth(MaxDepth);
                if (MaxDepth != iMaxDepth)
                {
                    Log.Write($"MaxDepth from registy = {iMaxDepth}");
                    MaxDepth = iMaxDepth;
                }

                bool splitNWDToScenes = !GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.NO_SPLIT_NWD_TO_SCENES);
                if (SplitNWDToScenes != splitNWDToScenes)
                {
                    Log.Write($"SplitNWDToScenes from registy = {splitNWDToScenes}");
                    SplitNWDToScenes = splitNWDToScenes;
                }

                bool noProps = GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.NO_PROPERTIES);
                if (noProps != NoProps)
                {
                    Log.Write($"NoProps from registy = {noProps}");
                    NoProps = noProps;
                }
            }
            #endregion

            #region Create
            /// <summary>
            /// Resets the log flags and builds the defaults. A shallow clone of them becomes the
            /// starting result, so defaultSettings stays intact as the fallback. LoadSettings then
            /// reads navis_export_settings.txt with a validation callback.
            /// </summary>
            public static ExportSettings Create()
            {
                ResetLogFlags();

                ExportSettings defaultSettings = new ExportSettings(1);
                ExportSettings resultSettings = (ExportSettings)defaultSettings.MemberwiseClone();

                return LoadSettings<ExportSettings>
                    ("navis_export_settings.txt", defaultSettings, resultSettings, (ExportSettings s) => {
                        // LimitedMeshPrecision must be a power of ten: 1000 gives log10 of 3 and
                        // is kept, while 500 gives about 2.7 and is reset to the default 1000.
                        double res = Math.Log10(s.LimitedMeshPrecision);
                        if (res != Math.Truncate(res)) {
                            Log.Write("Invalid LimitedMeshPrecision ({0}). Setting to default. ", s.LimitedMeshPrecision);
                            s.LimitedMeshPrecision = defaultSettings.LimitedMeshPrecision;
                        }
                    });
            }
            #endregion
        }
        #endregion
    }

    /// <summary>
    /// Plain data holder for a marker: camera position and direction, section vectors, selected
    /// item strings, a bounding box and sheet identification.
    /// </summary>
    public class ArchMarker {
        public string thumb;
        public string screen;
        public vim.Vector3d CamPos;
        public vim.Vector3d CamDir;
        public List<Vector4> sections;
        public List<string> selections;
        public Vector3d BoundingBox_Max;
        public Vector3d BoundingBox_Min;
        public string sheet_name;
        public string sheet_guid;
        public string sheet_number;
    }
}

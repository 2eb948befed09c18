/*
 * Turns a stream of scene-export callbacks into an IFC model and writes it with the IFC engine.
 * OnSceneBegin creates the file factory and an IfcEngineModel with its building, so it must run
 * before the level, grid, mesh, object and composite callbacks, which all forward to that model.
 * The count setters split the progress budget: 5% at scene start, 30% spread over meshes and 65%
 * over objects, each scaled by the scene factor. OnSceneEnd saves the model into OutputDir and
 * disposes the factory. A cancel request from the progress interface sets a token that callers
 * read through IsCancel.
 */
using System;
using ExportToIFC.Builders;
using ExportToIFC.Models;
using vim;
using vimed;
using System.Collections.Generic;
using static IfcEngine.x86_64;
using System.IO;
using System.Threading;
using ralveto;
using amazon.lib;

using Utils = ralveto.Utils;

namespace ExportToIFC
{
    public class IfcEngineHandler : IExportHandler, IExporter
    {
        IfcFileFactory ModelFactory = null;
        IfcEngineModel ModelObj = null;
        readonly ProgressAsyncInterface Progress;
        readonly double SceneProgressFactor;
        int MeshCount;
        const double SceneStartProgressTotalFraction = 0.05;
        const double MeshProgressTotalFraction = 0.3;
        /// <summary>
        /// The share left after scene start and meshes: 1 - 0.05 - 0.3 = 0.65.
        /// </summary>
        const double ObjectProgressTotalFraction = 1 - SceneStartProgressTotalFraction - MeshProgressTotalFraction;
        double ProgressMeshFactor;
        double ProgressObjFactor;
        public int ObjCount { get; set; } = 0;
        string OutputDir { get; set; }
        readonly ArgsExportIFC.IFCType IfcType;
        string TargetName;

        /// <summary>
        /// Becomes true once the listener registered in the constructor fires. This class only
        /// reports it, so callers have to poll it.
        /// </summary>
        public bool IsCancel => _cts.IsCancellationRequested;

        readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// The plain and XML variants of a version map to the same EXPRESS schema file, and any
        /// other value throws.
        /// </summary>
        private static string GetIfcSchemaName(ArgsExportIFC.IFCType ifcType)
        {
            switch (ifcType)
            {
                case ArgsExportIFC.IFCType.IFC_2X3:
                case ArgsExportIFC.IFCType.IFC_2X3_XML:
                    return "IFC2X3_TC1.exp";
                case ArgsExportIFC.IFCType.IFC_4:
                case ArgsExportIFC.IFCType.IFC_4_XML:
                    return "IFC4_ADD2.exp";
                default:
                    throw new ArgumentOutOfRangeException(nameof(ifcType), ifcType,
                        "Chosen IFC type is unsupported");
            }
        }

        public static string GetIfcSchemaFilePath(ArgsExportIFC.IFCType ifcType)
        {
            string schemaName = GetIfcSchemaName(ifcType);
            // The schema file is looked up in the application's base directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, schemaName);
        }

        /// <summary>
        /// Unlike GetIfcSchemaName, an unrecognised type returns "UNKNOWN" instead of throwing.
        /// </summary>
        public static string GetVersionAsString(ArgsExportIFC.IFCType ifcType)
        {
            switch (ifcType)
            {
                case ArgsExportIFC.IFCType.IFC_2X3:
                case ArgsExportIFC.IFCType.IFC_2X3_XML:
                    return "IFC2X3";
                case ArgsExportIFC.IFCType.IFC_4:
                case ArgsExportIFC.IFCType.IFC_4_XML:
                    return "IFC4";
                default:
                    return "UNKNOWN";
            }
        }

        public IfcEngineHandler(string outputDir, ArgsExportIFC.IFCType ifcType, double sceneProgressFactor, ProgressAsyncInterface progress)
        {
            OutputDir = outputDir;
            IfcType = ifcType;
            Progress = progress;
            // With a null progress nothing can ever cancel _cts.
            progress?.AddCancelRequestListener(() =>
            {
                _cts.Cancel();
            });
            SceneProgressFactor = sceneProgressFactor;
        }

        // Need to pass scene information to Model creation
        public bool OnSceneBegin(SceneInst sceneInst, double unit_scale)
        {
            Log.Write("OnSceneBegin: " + sceneInst.Node.SceneName);
            TargetName = OutputDir + "\\" + sceneInst.FileName;
            ModelFactory = new IfcFileFactory(IfcType, TargetName);// create a new Model
            Progress?.inc((float)(SceneStartProgressTotalFraction * SceneProgressFactor), "Scene started");
            ModelObj = new IfcEngineModel(ModelFactory, sceneInst, unit_scale, IfcType, TargetName);
            ModelObj.CreateBuilding();
            return true;
        }

        public void OnSetObjectsCount(int count)
        {
            ObjCount = count;
            // For example, a count of 130 gives 0.65 / 130 = 0.005 per object before scaling by
            // SceneProgressFactor. A count of 0 gives infinity, but OnObject skips the increment
            // while ObjCount is 0.
            ProgressObjFactor = ObjectProgressTotalFraction / (double)count;
        }

        public void OnSetMeshCount(int count)
        {
            MeshCount = count;
            ProgressMeshFactor = MeshProgressTotalFraction / (double)count;
        }

        public bool OnSceneEnd(SceneInst sceneInst)
        {
            var scenePath = Path.Combine(OutputDir, sceneInst.FileName);
            try
            {
                Utils.WriteToLog($"Scene {scenePath} start writing");
                // The factory's model instance is saved to a path passed as UTF-16 bytes.
                sdaiSaveModelBNUnicode(ModelFactory.ModelInstance, System.Text.Encoding.Unicode.GetBytes(scenePath));
                Utils.WriteToLog($"{scenePath} has been successfully written");
                // The factory is disposed only after a successful save. If the save throws, the
                // failure is only logged and the method still returns true.
                Clear();
            }
            catch (Exception e)
            {
                Utils.WriteToLog($"Failed to save {scenePath}: {e}");
            }
            return true;
        }

        public bool OnMeshData(Fragment mesh)
        {
            try
            {
                // Counting down means at most the announced number of meshes add progress, so mesh
                // progress stays within its 30% share.
                if (Progress != null && MeshCount > 0)
                {
                    MeshCount--;
                    Progress.inc((float)(ProgressMeshFactor * SceneProgressFactor), "mesh parse");
                }
                // This needs the ModelObj set up in OnSceneBegin. Any exception is caught and
                // logged, so one failing mesh does not stop the export.
                ModelObj.AddMeshToModel(mesh);
            }
            catch (Exception e)
            {
                Utils.WriteToLog($"Failed to add mesh data: {e}");
            }
            return true;
        }

        public bool OnObject(IObject obj)
        {
            try
            {
                if (Progress != null && ObjCount > 0)
                {
                    ObjCount--;
                    Progress.inc((float)(ProgressObjFactor * SceneProgressFactor), "obj parse");
                }
                // As with meshes, a failure here is logged and true is still returned.
                ModelObj.CreateObject(obj);
            }
            catch (Exception e)
            {
                Utils.WriteToLog($"Failed to create object: {e}");
            }
            return true;
        }

        /// <summary>
        /// Levels, grids and composite objects have no try block, so their exceptions reach the
        /// caller.
        /// </summary>
        public bool OnLevels(Dictionary<string, LevelDef> levels)
        {
            ModelObj.ProcessLevels(levels);
            return true;
        }

        public bool OnGrids(List<List<GridDef>> gridModels)
        {
            ModelObj.ProcessGrids(gridModels);
            return true;
        }

        public void ProcessCompositeObject(IObject hierarchyItem)
        {
            ModelObj.CreateCompositeObject(hierarchyItem);
        }

        public void Clear()
        {
            // The null-conditional lets Clear run before OnSceneBegin has created a factory.
            ModelFactory?.Dispose();
        }
    }
}

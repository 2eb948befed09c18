/*
 * Imports an IFC file: checks the path, loads the model, sizes the progress bar by its item count,
 * and hands the model to Export.DoExport, whose result is returned. Failures come back as
 * ResultInfo values rather than exceptions. A missing file or a NotSupportedException gives
 * Failed_WrongParams, and any other exception is logged and converted by ResultInfo.FromException.
 */
using System;
using System.IO;
using amazon.lib;
using vim;
using vimexp;
using Vector3d = vim.Vector3d;
namespace ImportIFC
{
    /// <summary>
    /// Provides main part for import IFC into Evvirel
    /// </summary>
    public static class vizIFC_Loader
    {
        public static ResultInfo LoadIfc(ExportArgs exportArgs, string ifc_file_path, Evvirel.ProgressBar _pb)
        {

            // The file check comes first, so a bad path is reported as wrong parameters before the
            // timed load starts.
            if (!File.Exists(ifc_file_path))
            {
                var resInfo = new ResultInfo(Result.Failed_WrongParams, "Scene file doesn't exist : " + ifc_file_path);
                return resInfo;
            }

            var resInfoLoad = new ResultInfo(Result.Success);
            // The stopwatch times both the load and the export, and ExceptionWasThrown marks a
            // failed run before the stopwatch is disposed.
            using (var stopwatch = new ralveto.Utils.LogStopwatch("Loading IFC"))
            {
                try
                {                
                    var ifcModel = new IFCModel();
                    ifcModel.Load(ifc_file_path);
                    // The maximum is set before DoExport, which receives the same progress bar.
                    _pb.Maximum = ifcModel.Items.Count;
                    resInfoLoad = Export.DoExport(exportArgs, _pb, ifcModel);

                    if (exportArgs.sceneReferenceLocation != null){
                        Transform_d transfRefLoc = new Transform_d();
                        transfRefLoc.BasisX = new Vector3d{x = exportArgs.sceneReferenceLocation.m00, y = exportArgs.sceneReferenceLocation.m01, z = exportArgs.sceneReferenceLocation.m02};
                        transfRefLoc.BasisY = new Vector3d{x = exportArgs.sceneReferenceLocation.m10, y = exportArgs.sceneReferenceLocation.m11, z = exportArgs.sceneReferenceLocation.m12};
                        transfRefLoc.BasisZ = new Vector3d{x = exportArgs.sceneReferenceLocation.m20, y = exportArgs.sceneReferenceLocation.m21, z = exportArgs.sceneReferenceLocation.m22};
                        transfRefLoc.Orig = new Vector3d{x = exportArgs.sceneReferenceLocation.m30, y = exportArgs.sceneReferenceLocation.m31, z = exportArgs.sceneReferenceLocation.m32};
                    } else {
                        Transform_d.CreateIdentity();
                    }
                }
                catch(NotSupportedException ns){
                    // The exception's message is returned as wrong parameters, and the stopwatch
                    // is not flagged in this case.
                    var resInfo = new ResultInfo(Result.Failed_WrongParams, ns.Message);
                    return resInfo;
                }
                catch (Exception e)
                {
                    stopwatch.ExceptionWasThrown = true;
                    Log.WriteError("LoadIfc", e);

                    return ResultInfo.FromException(e, "Ifc import");
                }
            }

            return resInfoLoad;
        }
    }
}

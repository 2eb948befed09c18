/*
 * Drives an RVM import through a native parser that reports structure as JSON strings and geometry
 * as raw arrays through two callbacks. LoadRVM keeps its arguments in static fields, since the
 * callbacks are static, and runs OpenFile2. The callbacks build the Export on beginModel, open and
 * close groups, and collect mesh parts into one pending mesh. That mesh is stored when the next
 * group starts or the current one ends. On a return of 1 the view is set and the project closed,
 * and any exception becomes a failed result.
 */
using System;
using System.Runtime.InteropServices;
using LitJson;
using Evvirel;

namespace ImportRVM
{
    public static class RVMLoader
    {
        private static Export export;
        private static Mesh opened_mesh;
        private static JsonData file_info;
        private static string file_path;

        private static ProgressBar pb;

        private static vim.ExportArgs exportArgs;

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void Notification(string value);

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void SetupVRMMesh(IntPtr _points, int pointsCount, IntPtr _indexes, int indexesCount,
            IntPtr _colors, IntPtr _lines, int _linesCount);

        [DllImport("rvmparser.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int OpenFile2(string filename, Notification notification, SetupVRMMesh setupmesh);

        [DllImport("rvmparser.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int OpenStore(Notification notification);

        public static amazon.lib.ResultInfo LoadRVM(vim.ExportArgs exportargs, string filepath, ProgressBar _pb)
        {
            var result = new amazon.lib.ResultInfo(amazon.lib.Result.FAILED, null);
            // A mesh left over from an earlier run is dropped.
            opened_mesh = null;
            try
            {
                exportArgs = exportargs;
                pb = _pb;
                file_path = filepath;
                if (OpenFile2(filepath, GetRVMParserAnswer, SetUpVRM_Mesh) == 1)
                {
                    export?.CreateViewPoint();
                    result = export.Close();
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("Import RVM faild: ", ex);
                return result = amazon.lib.ResultInfo.FromException(ex, "RVM import");
            }

            return result;
        }

        /// <summary>
        /// Only the first element of a JSON array is read, and its key picks the action. FileInfo
        /// must arrive before beginModel, because the Export constructor writes the file attributes
        /// from it. Other shapes and keys are ignored, and nothing happens once the progress bar is
        /// cancelled.
        /// </summary>
        private static void GetRVMParserAnswer(string answer)
        {
            if (pb.isCanceled)
                return;
            var jdata = JsonMapper.ToObject(answer);
            if (jdata.IsArray)
            {
                JsonData entity;
                var jElement = jdata[0];
                if (jElement.TryGetValue("FileInfo", out entity))
                {
                    file_info = entity;
                    return;
                }

                if (jElement.TryGetValue("beginModel", out entity))
                {
                    export = new Export(exportArgs, file_path, file_info, entity, pb);
                    return;
                }

                if (jElement.TryGetValue("beginGroup", out entity))
                {
                    if (opened_mesh != null)
                    {
                        Export.CurrentScenePart.AddGeometry(opened_mesh);
                        opened_mesh = null;
                    }

                    // The group counts as geometry only when its Geometry value is the string
                    // "true".
                    var hasGeometry = "";
                    var isGeometry = false;
                    if (jElement.TryGetValue("Geometry", out hasGeometry))
                    {
                        if (hasGeometry == "true") isGeometry = true;
                    }

                    Export.CurrentScenePart.StartGroup(entity, isGeometry);
                    return;
                }

                if (jElement.TryGetValue("EndGroup", out entity))
                {
                    // The pending mesh is stored before the group ends, so it is attached to that
                    // group's entity.
                    if (opened_mesh != null)
                    {
                        Export.CurrentScenePart.AddGeometry(opened_mesh);
                        opened_mesh = null;
                    }

                    Export.CurrentScenePart.EndGroup();
                }
            }
        }

        /// <summary>
        /// Counts are element counts: points are xyz doubles, lines are six doubles per segment,
        /// and colour is always three doubles. Null point or index pointers leave zero-filled
        /// arrays.
        /// </summary>
        private static void SetUpVRM_Mesh(IntPtr _points, int pointsCount, IntPtr _indexes, int indexesCount,
            IntPtr _colors, IntPtr _lines, int _linesCount)
        {
            if (pb.isCanceled)
                return;
            var points = new double[pointsCount];
            if (_points != IntPtr.Zero)
                Marshal.Copy(_points, points, 0, pointsCount);

            var indexes = new int[indexesCount];
            if (_indexes != IntPtr.Zero)
                Marshal.Copy(_indexes, indexes, 0, indexesCount);

            var lines = new double[_linesCount];
            if (_linesCount > 0)
                Marshal.Copy(_lines, lines, 0, _linesCount);

            var colors = new double[3];
            Marshal.Copy(_colors, colors, 0, 3);

            // Parts reported with no group event between them go into one mesh, each as its own
            // surface and material.
            if (opened_mesh == null)
            {
                opened_mesh = new Mesh(points, indexes, colors, lines);
            }
            else
            {
                opened_mesh.AddPartMesh(points, indexes, colors, lines);
            }
        }
    }
}

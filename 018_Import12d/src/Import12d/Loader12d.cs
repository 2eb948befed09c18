/*
 * Loads a 12d file into a scene export. It checks that the file exists, creates an Export with the
 * arguments and progress bar, parses the file and returns the ResultInfo from Export.Close. The
 * whole load is timed under a log stopwatch. Because the progress bar is kept in a static field,
 * the class holds state for one load at a time.
 */
using amazon.lib;
using System;
using ralveto;
using vim;
using System.IO;
using static ralveto.Utils;

namespace Import12d
{
    public enum XML12d_ElementType
    {
        Model,
        Primitive,
        StringSuper,
        Geometry
    };

    public static class Loader12d
    {
        static vimexp.Project m_vib_project;
        static Evvirel.ProgressBar pb;

        static int m_products_count = 0;

        public static ResultInfo Load12d(vim.ExportArgs exportArgs, string ifc_file_path, Evvirel.ProgressBar _pb)
        {
            pb = _pb;

            Log.Write("Open file: " + ifc_file_path);

            if (!File.Exists(ifc_file_path))
            {
                // A missing file returns ScenefileNotFound without creating an exporter.
                return new ResultInfo(Result.ScenefileNotFound, "Scene file doesn't exist : " + ifc_file_path);
            }

            ResultInfo exporter_result = new ResultInfo(Result.NotSupported);
            Export exporter = null;
            using (LogStopwatch sw = new LogStopwatch("Loading 12D"))
            {
                try
                {
                    exporter = new Export(exportArgs, _pb);
                    exporter.Parse(ifc_file_path);

                }
                catch (Exception ex)
                {
                    sw.ExceptionWasThrown = true;
                    Log.WriteError("Import 12d. Exception occurred:", ex);
                    // The exception result is what gets returned. The finally block still runs
                    // Close when the exporter was constructed, but its result does not replace the
                    // value already being returned. If the Export constructor throws, Close is not
                    // called.
                    return exporter_result = ResultInfo.FromException(ex, "Import 12d. Exception occurred.");
                }
                finally
                {
                    if (exporter != null)
                        exporter_result = exporter.Close();

                }
            }

            return exporter_result;
        }
    }
}

/*
 * Reads and writes lists of marker presets through MarkerAPI.Cache.Presets. Both Import overloads
 * load a presets file from a path or a stream, take its Presets list, run importCheck on it, and
 * turn an IOException into an IOError result and any other exception into UnexpectedError. Export
 * wraps the given list in a MarkerPresetsFile and saves it to a newly created file, with the same
 * error mapping. The constructor stores the owning MarkerAPI in THIS.
 */
using amazon.lib;
using System;
using System.Collections.Generic;

namespace vim
{
    public partial class MarkerAPI
    {

        /// <summary>
        /// -Markers presets file handler
        /// </summary>
        public partial class PresetsAPI
        {
            List<MarkerPreset> list = new List<MarkerPreset>();
            Dictionary<Guid, MarkerPreset> map = new Dictionary<Guid, MarkerPreset>();

            protected internal PresetsAPI(MarkerAPI api)
            {
                THIS = api;
            }

            /// <summary>
            /// Import custom Markers presets file
            /// </summary>
            /// <param name="filePath">Path of markers presets file</param>
            /// <param name="presets">Imported Markers presets</param>
            /// <returns></returns>
            public ResultInfo Import(string filePath, out List<MarkerPreset> presets)
            {
                // The out parameter is set to null before anything else so it is assigned on every
                // return path. If Load throws, the caller gets null. If importCheck throws,
                // presets still holds the loaded list even though the result is an error.
                presets = null;
                try
                {
                    // The using block closes the file before importCheck runs, so the file is
                    // released even when the check throws.
                    using (var fs = System.IO.File.OpenRead(filePath))
                    {
                        var file = MarkerAPI.Cache.Presets.Load(fs);
                        presets = file.Presets;
                    }
                    importCheck(presets);
                }
                catch (System.IO.IOException ex)
                {
                    return new ResultInfo(Result.IOError, ex.Message, ex);
                }
                catch (Exception ex)
                {
                    return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
                }

                return ResultInfo.Ok;
            }

            /// <summary>
            /// Import custom Markers presets file
            /// </summary>
            /// <param name="fileStream">Stream of markers presets file</param>
            /// <param name="presets">Imported Markers presets</param>
            /// <returns></returns>
            public ResultInfo Import(System.IO.Stream fileStream, out List<MarkerPreset> presets)
            {
                presets = null;
                try
                {
                    // The stream is not disposed here, so the caller still owns it and must close
                    // it.
                    var file = MarkerAPI.Cache.Presets.Load(fileStream);
                    presets = file.Presets;
                    importCheck(presets);
                }
                catch (System.IO.IOException ex)
                {
                    return new ResultInfo(Result.IOError, ex.Message, ex);
                }
                catch (Exception ex)
                {
                    return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
                }

                return ResultInfo.Ok;
            }


            /// <summary>
            /// Export custom Markers presets file
            /// </summary>
            /// <param name="filePath">Path of markers presets file</param>
            /// <param name="presets">Exported Markers presets</param>
            /// <returns></returns>
            public ResultInfo Export(string filePath, List<MarkerPreset> presets)
            {
                try
                {
                    // File.Create truncates an existing file. If Save throws partway, the file can
                    // be left empty or partly written.
                    using (var fs = System.IO.File.Create(filePath))
                    {
                        var file = new MarkerPresetsFile { Presets = presets };
                        MarkerAPI.Cache.Presets.Save(fs, file);
                    }
                }
                catch (System.IO.IOException ex)
                {
                    return new ResultInfo(Result.IOError, ex.Message, ex);
                }
                catch (Exception ex)
                {
                    return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
                }

                return ResultInfo.Ok;
            }
        }

    }
}

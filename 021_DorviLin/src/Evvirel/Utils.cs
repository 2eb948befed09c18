/*
 * Static helpers for export: capturing the window as a project preview, stripping invalid
 * characters from paths, mapping model units to scale factors, converting MicroStation transforms
 * into vim transforms, and supplying a fixed site location. Both transform converters take their
 * unit factors from UnitsToScale. ExportSettings is built through Create, which fills defaults,
 * overlays values read from GlobalConfig, and passes a working copy plus a clone of those defaults
 * to GlobalConfig.LoadSettings together with a validator for mesh precision.
 */
#region using directives

using amazon.lib;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;
using DorviLin;
using System;
using System.IO;
using System.Linq;
using GlobalConfig = ralveto.Utils.GlobalConfig;

#endregion

namespace Evvirel
{
    class Utils
    {
        public static void CreateThumbnail(vimexp.Project vibProject)
        {
            try
            {
                // Captures the window to a file, and only when that file exists resizes it with
                // 694 as the size argument and writes the result as the project preview; any
                // exception is logged and swallowed.
                ScreenCapture sc = new ScreenCapture();
                string capture_file = sc.NativeBentleyCaptureWindow();
                if (File.Exists(capture_file))
                {
                    MemoryStream stream = sc.ImageResizeToStream(capture_file, 694);
                    vibProject.WritePreview(stream);
                    stream.Dispose();
                }
            }
            catch(Exception ex)
            {
                DorviLin.SLog.Write("On CreateThumbnail exception occurred: {0}", ex.ToString());    
            }
        }

        public static string RemoveIllegalCharters(string path)
        {
            // Builds one string of every invalid file-name and path character, so each one is
            // removed from the input with an empty replacement.
            var illegal = string.Join("", Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()));
            foreach (var charter in illegal)
            {
                path = path.Replace(charter.ToString(), "");
            }
            if (path.Length > 100)//Cut long file name
            {
                // A backslash at index 0 or none at all both give a start of 0, and the whole
                // string is kept; otherwise the text from the last backslash onward, including it,
                // is kept.
                int subpath_start =  path.LastIndexOf("\\") > 0 ? path.LastIndexOf("\\") : 0;
                path = path.Substring(subpath_start);
            }
            
            return path;
        }

        /// <summary>
        /// Получим кэфициент перехода из системных единиц текущего документа в метры
        /// </summary>
        /// <param name="storageUnit"> Единица измерения модели</param>
        /// <returns></returns>
        public static double UnitsToScale(UnitDefinition storageUnit)
        {
            double scale = 1;
            // Four StandardUnit values map to fixed factors (0.3048, 30.48, 304.8, 12.0) and every
            // other unit yields 1.0.
            switch (storageUnit.IsStandardUnit)
            {
                case (StandardUnit)2075:
                    scale = 0.3048;
                    break;
                case (StandardUnit)2100:
                    scale = 30.48;
                    break;
                case (StandardUnit)2125:
                    scale = 304.8;
                    break;
                case (StandardUnit)1125:
                    scale = 12.0;
                    break;
                default:
                    scale = 1.0;
                    break;
            }
            return scale;
        }

        /// <summary>
        /// Convertation of models transformation matrix from Bentley system to VIM system
        /// </summary>
        /// <param name="t"> Bentley transforamtion matrix (DTransform3d, or ModelInfo.GetLocation) </param>
        /// <param name="att_model"> Model's objct (ModelRefBase.GetDgnModel())</param>
        /// <param name="uor_perent"> Units in meters for transformation matrix translation elements </param>
        /// <returns></returns>
        public static vim.Transform_d BentleyTansformToVIM_Transform(DTransform3d t, DgnModel att_model, double uor_perent)
        {
            double uor_perstorage = att_model.GetModelInfo().UorPerStorage;
            double unit_scale_master = Utils.UnitsToScale(att_model.GetModelInfo().GetMasterUnit());
            double unit_scale_storage = Utils.UnitsToScale(att_model.GetModelInfo().GetStorageUnit());

            vim.Transform_d transform = vim.Transform_d.CreateIdentity(); //target matrix
            bool value = true;
            // Each basis vector is a column of t divided by its own length, which strips scale and
            // keeps only direction; a zero-length column would divide by zero.
            transform.BasisX = new vim.Vector3d
            {
                x = t.ColumnX.X / t.ColumnX.Magnitude,
                y = t.ColumnX.Y / t.ColumnX.Magnitude,
                z = t.ColumnX.Z / t.ColumnX.Magnitude,
            };

            transform.BasisY = new vim.Vector3d
            {
                x = t.ColumnY.X / t.ColumnY.Magnitude,
                y = t.ColumnY.Y / t.ColumnY.Magnitude,
                z = t.ColumnY.Z / t.ColumnY.Magnitude,
            };

            transform.BasisZ = new vim.Vector3d
            {
                x = t.ColumnZ.X / t.ColumnZ.Magnitude,
                y = t.ColumnZ.Y / t.ColumnZ.Magnitude,
                z = t.ColumnZ.Z / t.ColumnZ.Magnitude,
            };
            uor_perent = 1;
            // Translation is in internal units, so dividing by the storage factor times
            // UorPerStorage converts it; e.g. UorPerStorage 10000, factor 1 and X 50000 give 5.
            transform.Orig = new vim.Vector3d
            {
                x = t.Translation.X / (unit_scale_storage * uor_perstorage),
                y = t.Translation.Y / (unit_scale_storage * uor_perstorage),
                z = t.Translation.Z / (unit_scale_storage * uor_perstorage),

            };
            return transform;
        }

        public static vim.Transform_d BentleyTansformToVIM_Transform2(DMatrix3d t, DgnModel att_model, double scale, DPoint3d ref_origin)
        {
             double unit_scale_master = Utils.UnitsToScale(att_model.GetModelInfo().GetMasterUnit());
            double unit_scale_storage = Utils.UnitsToScale(att_model.GetModelInfo().GetStorageUnit());

            vim.Transform_d transform = vim.Transform_d.CreateIdentity(); //target matrix
            bool value = true;
            // Rows of t become basis vectors with their Y and Z components swapped: X keeps signs,
            // the Z row becomes BasisY with x and y negated, and the Y row becomes BasisZ with z
            // negated.
            transform.BasisX = new vim.Vector3d
            {
                x = t.RowX.X,
                y = t.RowX.Z, 
                z = t.RowX.Y, 
            };

            transform.BasisY = new vim.Vector3d
            {
                x = -t.RowZ.X,
                y = t.RowZ.Z,
                z = -t.RowZ.Y,
            };

            transform.BasisZ = new vim.Vector3d
            {
                x = t.RowY.X,
                y = -t.RowY.Z,
                z = t.RowY.Y,
            };

            double threshold = 0.001;
            // When either the X or the Y component of the Z row lies strictly between 0.001 and
            // 0.999 in magnitude, the rotation is oblique and the origin is left at zero.
            if( Math.Abs(t.RowZ.X) > threshold && Math.Abs(t.RowZ.X) < 1 - threshold 
                || Math.Abs(t.RowZ.Y) > threshold && Math.Abs(t.RowZ.Y) < 1 - threshold)
            {
                transform.Orig = new vim.Vector3d();
            }
            else
            {
                // Otherwise ref_origin is scaled per axis by the Z-row components with Y and Z
                // swapped; e.g. Z row (0,0,1), ref_origin (100,200,300) and scale 10 give origin
                // (0,30,0).
                transform.Orig = new vim.Vector3d
                {
                    x = -ref_origin.X * t.RowZ.X / scale,
                    y =  ref_origin.Z * t.RowZ.Z / scale,
                    z = -ref_origin.Y * t.RowZ.Y / scale,
                };
            }
            return transform;
        }

        /// <summary>
        /// Заглушка - преобразование геодезических координат и времени. Требуется GDAL
        /// </summary>
        /// <returns></returns>
        public static vim.SiteLocation GetSiteLocation()
        {
            // Returns the same location on every call, independent of any model.
            vim.SiteLocation loc = new vim.SiteLocation();
            loc.Latitude = 45;
            loc.Longitude = 0;
            loc.PlaceName = "";
            loc.Angle = 0;

            return loc;
        }

        internal class ExportSettings
        {
            private  const int Version = 0;


            public bool SplitNWDToScenes { get; private set; }
            public int MaxDepth { get; private set; }
            
            public bool NoProps { get; private set; }

            /// <summary>
            /// фиксация трансформации для каждого экспортированного узла
            /// alias "NativeNavisWorksTransform"
            /// </summary>
            public bool SceneTransform { get; private set; }

            public bool SFL_props { get; private set; }

            public bool CheckGeomExist { get; private set; }

            public bool LogAllModelItem { get; private set; }

            public int FileVersion { get; private set; }

            public bool CheckCylinder { get; private set; }

            public bool UseDefaultModelMatrix { get; private set; }
            /// <summary>
            /// Если в сцене несколько корневых узлов, создаем стоковый узел для них (pull_model)
            /// </summary>
            public bool AddNodeForMultiplyRoots { get; private set; }

            /// <summary>
            /// На сколько округляем вершины меша
            /// alias "NativeNavisWorksLimitedMeshPrecision"
            /// </summary>
            public int LimitedMeshPrecision { get; private set; }

            /// <summary>
            /// для релизной версии выключено
            /// </summary>
            public bool SkipTextObjects { get; private set; }

            
            /// <summary>
            /// The int argument only separates this defaults constructor from the public one, which
            /// leaves every property at false or 0.
            /// </summary>
            private ExportSettings(int dummy)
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

            private void LoadFromRegistry()
            {
                // The current MaxDepth is passed as the default, so it stays at 50 unless
                // GlobalConfig reports another value.
                int depth = GlobalConfig.GetNavisMaxHierarchyDepth(MaxDepth);
                if (MaxDepth != depth)
                {
                    Log.Write(string.Format("MaxDepth from registy = {0}", depth));
                    MaxDepth = depth;
                }

                // Splitting is on unless the flag for saving as one scene is set, so it is the
                // inverse of that flag.
                bool splitNWDToScenes = !GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.NWD_SaveAsOneScene);
                // Each setting is overwritten and logged only when the loaded value differs from
                // the default.
                if (SplitNWDToScenes != splitNWDToScenes)
                {
                    Log.Write(string.Format("SplitNWDToScenes from registy = {0}", splitNWDToScenes));
                    SplitNWDToScenes = splitNWDToScenes;
                }

                bool noProps = GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.NVZ_SkipJson);
                if (noProps != NoProps)
                {
                    Log.Write(string.Format("NoProps from registy = {0}", noProps));
                    NoProps = noProps;
                }
            }

            public static ExportSettings Create()
            {
                // Log flags are reset first, so the values read by LoadFromRegistry start from a
                // clean state.
                GlobalConfig.ResetLogFlags();
                var settings = new ExportSettings(17);
                // MemberwiseClone freezes the defaults before loading; a shallow copy is enough
                // because every property is a bool or an int.
                var defaultSettings = (ExportSettings) settings.MemberwiseClone();

                return GlobalConfig.LoadSettings("navis_export_settings.txt", settings, defaultSettings, (s) =>
                {
                    // A value passes only if it is an exact power of ten: 100 gives log 2 and is
                    // kept, while 500 gives about 2.7 and is reset to 1000.
                    double exp = Math.Log10(s.LimitedMeshPrecision);
                    if (exp != Math.Truncate(exp))
                    {
                        Log.Write("Invalid LimitedMeshPrecision ({0}). Setting to default. ", s.LimitedMeshPrecision);
                        s.LimitedMeshPrecision = 1000;
                    }
                }, null, null);
            }

        }
    }
}

// New in the build: written from its callers (the ralveto.Utils / Utils calls of 030 and the other parts).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using amazon.lib;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using SQLite;
using vim;

namespace ralveto
{
    /// <summary>
    /// Shared helpers of the core (also named vib.Utils in older code).
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// Seconds to add to the local clock to get the server clock; stamps are made as
        /// DateTime.UtcNow.AddSeconds(LocalClockOffset).
        /// </summary>
        public static double LocalClockOffset { get; set; }

        /// <summary>
        /// Turns a raw snapshot into PNG; the host that can decode images sets it.
        /// </summary>
        public static Action<Stream, Stream> ConvertToPngWorker;

        public static void ConvertToPng(Stream src, Stream dst) => ConvertToPngWorker(src, dst);

        /// <summary>
        /// Writes a raw image as a PNG of the given width and height; the host that can decode images sets it.
        /// </summary>
        public static Action<Stream, Stream, int, int> CropAndResizePngWorker;

        /// <summary>
        /// Separates the group from the name in "group" + GROUP_DELIMETER + "name" property keys.
        /// </summary>
        public const string GROUP_DELIMETER = "::";

        public static readonly Encoding EncodingUTF8 = new UTF8Encoding(false);

        public static string ProductVer => typeof(Utils).Assembly.GetName().Version.ToString();

        /// <summary>
        /// Major.minor.build of ProductVer.
        /// </summary>
        public static string ProductVerWeb => typeof(Utils).Assembly.GetName().Version.ToString(3);

        public static string UserAgent => "Evvirel/" + ProductVerWeb + " (" + Environment.OSVersion + ")";

        /// <summary>
        /// The value after key on a command line (tokens up to the next one starting with "-", quotes
        /// kept together); true when key is there. Moved here from 028 App.getCmdLineParam, its one caller's name.
        /// </summary>
        public static bool GetCmdLineParam(string[] args, string key, out string res)
        {
            res = "";
            if (args == null || args.Length == 0)
                return false;
            var index = Array.IndexOf(args, key);
            // The key must have at least one token after it; a key that is the last argument still
            // returns true but leaves res empty.
            if (index >= 0 && index < args.Length - 1)
            {
                res = "";
                string arg = args[index + 1];
                // The opening quote is checked only on the first value token; later tokens can
                // only clear the flag, and a dash-led token inside an open quote is kept as part
                // of the value.
                bool quoted = arg.Length > 0 && args[index + 1][0] == '"';
                for (; index < args.Length - 1; ++index)
                {
                    arg = args[index + 1];
                    if (arg.Length > 0)
                    {
                        if (arg[arg.Length - 1] == '"')
                            quoted = false;
                        // A token starting with '-' ends the value unless it falls inside a quote
                        // that the token itself has not closed.
                        if (!quoted && arg[0] == '-')
                            break;
                    }
                    if (res.Length != 0)
                        res += " ";
                    res += arg;
                }
                // Trim strips quote characters from both ends of the joined string only, so quotes
                // inside the value are kept.
                res = res.Trim(new char[] { '"' });
                return true;
            }
            else if (index == args.Length - 1)
                return true;
            return false;
        }

        public static string TryGetDate(string format)
        {
            try
            {
                return DateTime.Now.ToString(format);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A duration for the log, as hours:minutes:seconds.milliseconds.
        /// </summary>
        public static string MillisecToString(long ms)
        {
            var ts = TimeSpan.FromMilliseconds(ms);
            return string.Format("{0}:{1:00}:{2:00}.{3:000}", (long)ts.TotalHours, ts.Minutes, ts.Seconds, ts.Milliseconds);
        }

        /// <summary>
        /// A count for the log in at most four characters: 950, 12.5K, 3.4M.
        /// </summary>
        public static string ShortNum(long n)
        {
            if (Math.Abs(n) < 1000) return n.ToString();
            if (Math.Abs(n) < 1000000) return (n / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "K";
            return (n / 1000000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M";
        }

        /// <summary>
        /// Maps an exception to its result code; info is "text: message".
        /// </summary>
        public static ResultInfo parseException(Exception e, string text)
        {
            string info = string.IsNullOrEmpty(text) ? e.Message : text + ": " + e.Message;
            Result res;
            if (e is OperationCanceledException)
                res = Result.UserCancel;
            else if (e is UnauthorizedAccessException)
                res = Result.AccessDenied;
            else if (e is IOException)
                res = Result.IOError;
            else if (e is OutOfMemoryException)
                res = Result.OutOfMemory;
            else if (e is SQLiteException)
                res = Result.SQLError;
            else if (e is ArgumentException)
                res = Result.WrongParameters;
            else
                res = Result.UnexpectedError;
            return new ResultInfo(res, info, e);
        }

        /// <summary>
        /// Two nulls are equal, one null is not; otherwise byte by byte.
        /// </summary>
        public static bool IsEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null)
                return a == null && b == null;
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Null or anything but 16 bytes reads back as Guid.Empty.
        /// </summary>
        public static Guid fromBytes(byte[] guid)
        {
            return Evvirel.Clashes.Utils.fromBytes(guid);
        }

        #region Files

        /// <summary>
        /// Creates the folder that will hold the file at filePath.
        /// </summary>
        public static void EnsureDirectory(this string filePath)
        {
            string dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        [System.Runtime.InteropServices.DllImport("mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int WNetGetUniversalName(string lpLocalPath, int dwInfoLevel, IntPtr lpBuffer, ref int lpBufferSize);

        /// <summary>
        /// Answers the UNC form (\\server\share\...) of a path on a mapped network drive, or the full
        /// path itself when it is on no network drive. The lookup may wait on the network, so it runs
        /// off the caller's thread; mainThread answers through MainThreadActions.
        /// </summary>
        public static void RequestGetUNCPath(string path, Action<string> answer, bool mainThread)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                string res = path;
                try
                {
                    res = Path.GetFullPath(path);
                    if (!res.StartsWith(@"\\") && Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        int size = 2048;
                        IntPtr buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                        try
                        {
                            // UNIVERSAL_NAME_INFO_LEVEL: the buffer starts with a pointer to the UNC name
                            if (WNetGetUniversalName(res, 1, buf, ref size) == 0)
                                res = System.Runtime.InteropServices.Marshal.PtrToStringUni(System.Runtime.InteropServices.Marshal.ReadIntPtr(buf));
                        }
                        finally
                        {
                            System.Runtime.InteropServices.Marshal.FreeHGlobal(buf);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Write("RequestGetUNCPath {0}: {1}", path, e.Message);
                }
                if (mainThread)
                    MainThreadActions.Add(() => answer(res));
                else
                    answer(res);
            });
        }

        /// <summary>
        /// Forward slashes, no "./" segments, ".." resolved: ".thumb\\a/./b.png" gives ".thumb/a/b.png".
        /// </summary>
        public static string PathNormalise(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            var parts = path.Replace('\\', '/').Split('/');
            var res = new List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i];
                if (p == "." || (p.Length == 0 && i > 0 && i < parts.Length - 1))
                    continue;
                if (p == ".." && res.Count > 0 && res[res.Count - 1] != "..")
                    res.RemoveAt(res.Count - 1);
                else
                    res.Add(p);
            }
            return string.Join("/", res.ToArray());
        }

        /// <summary>
        /// fullPath relative to basePath (which may end with a separator); when fullPath is not under
        /// basePath, or either path is bad, fullPath comes back as it is.
        /// </summary>
        public static string SafeMakeRelativePath(string basePath, string fullPath)
        {
            try
            {
                if (string.IsNullOrEmpty(basePath) || string.IsNullOrEmpty(fullPath))
                    return fullPath;
                string b = Path.GetFullPath(basePath).Replace('\\', '/').TrimEnd('/') + "/";
                string f = Path.GetFullPath(fullPath).Replace('\\', '/');
                if (f.StartsWith(b, StringComparison.OrdinalIgnoreCase))
                    return f.Substring(b.Length);
                return fullPath;
            }
            catch (Exception)
            {
                return fullPath;
            }
        }

        /// <summary>
        /// Runs an IO action; IO errors become IOError (with retry, up to 5 tries 200 ms apart), others
        /// UnexpectedError. name goes to the log.
        /// </summary>
        public static ResultInfo TryIO(Action action, string name, bool retry = false)
        {
            int attempts = retry ? 5 : 1;
            for (int i = 1; ; i++)
            {
                try
                {
                    action();
                    return ResultInfo.Ok;
                }
                catch (IOException e)
                {
                    if (i >= attempts)
                    {
                        Log.Write("{0}: IO error: {1}", name, e.Message);
                        return new ResultInfo(Result.IOError, name, e);
                    }
                    Thread.Sleep(200);
                }
                catch (UnauthorizedAccessException e)
                {
                    Log.Write("{0}: access denied: {1}", name, e.Message);
                    return new ResultInfo(Result.AccessDenied, name, e);
                }
                catch (Exception e)
                {
                    Log.Write("{0}: {1}", name, e.ToString());
                    return new ResultInfo(Result.UnexpectedError, name, e);
                }
            }
        }

        public static string ChangeExtension(this string path, string extension) => Path.ChangeExtension(path, extension);

        /// <summary>
        /// Deletes the file if it is there; false (and a log line) when it can't be deleted.
        /// </summary>
        public static bool TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                Log.Write("TryDeleteFile '{0}': {1}", path, e.Message);
                return false;
            }
        }

        /// <summary>
        /// A sheet or view name made usable as a file name: invalid path characters and / \ : . become '-'.
        /// </summary>
        public static string GetValidFileName(this string name)
        {
            var invalid = new List<char>(Path.GetInvalidPathChars());
            invalid.AddRange("/\\:.");
            int idx = 0;
            while ((idx = name.IndexOfAny(invalid.ToArray(), idx)) >= 0)
                name = name.Replace(name[idx], '-');
            return name;
        }

        /// <summary>
        /// Moves a file, making the target folder; basePath only shortens the paths in the log.
        /// Returns false (and logs) when the move fails.
        /// </summary>
        public static bool TryMove(string from, string to, string basePath)
        {
            return TryMove(from, to, false, basePath);
        }

        public static bool TryMove(this string from, string to, bool overwrite, string basePath)
        {
            try
            {
                EnsureDirectory(to);
                if (overwrite && File.Exists(to))
                    File.Delete(to);
                File.Move(from, to);
                return true;
            }
            catch (Exception e)
            {
                Log.Write("TryMove '{0}' -> '{1}': {2}", SafeMakeRelativePath(basePath, from), SafeMakeRelativePath(basePath, to), e.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the files of sourceDirName into destDirName (sub folders when recursive), overwriting.
        /// Files in referenceFilesPathSkipMid are left out; files in referenceFilesPathSkipLast are copied
        /// after all the others. progress gets the share of files copied and may cancel.
        /// </summary>
        public static ResultInfo DirectoryCopy(string sourceDirName, string destDirName, bool recursive,
            ProgressAsyncInterface progress, ICollection<string> referenceFilesPathSkipLast, ICollection<string> referenceFilesPathSkipMid)
        {
            try
            {
                if (!Directory.Exists(sourceDirName))
                    return new ResultInfo(Result.NotExists, sourceDirName);
                var files = new List<string>(Directory.GetFiles(sourceDirName, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
                var last = new List<string>();
                var order = new List<string>();
                foreach (var f in files)
                {
                    if (referenceFilesPathSkipMid != null && referenceFilesPathSkipMid.Contains(f))
                        continue;
                    if (referenceFilesPathSkipLast != null && referenceFilesPathSkipLast.Contains(f))
                        last.Add(f);
                    else
                        order.Add(f);
                }
                order.AddRange(last);
                string srcRoot = Path.GetFullPath(sourceDirName).TrimEnd('\\', '/');
                Directory.CreateDirectory(destDirName);
                for (int i = 0; i < order.Count; i++)
                {
                    if (progress != null && progress.isCancelRequest())
                        return new ResultInfo(Result.UserCancel);
                    string rel = Path.GetFullPath(order[i]).Substring(srcRoot.Length).TrimStart('\\', '/');
                    string dst = Path.Combine(destDirName, rel);
                    EnsureDirectory(dst);
                    File.Copy(order[i], dst, true);
                    progress?.set((float)(i + 1) / order.Count);
                }
                return ResultInfo.Ok;
            }
            catch (Exception e)
            {
                return parseException(e, "DirectoryCopy");
            }
        }

        /// <summary>
        /// The location of a file of the project: file_name is fileName (relative to folder), hash and
        /// size are those of the local file (folder/fileName, or prefix when given: the full path of the
        /// file when it is elsewhere). use_cloud sets the DEFLATE flag (packed for the cloud).
        /// </summary>
        public static ItemLocation LocalItemLocation(this string fileName, string folder, string prefix = null, bool use_cloud = true)
        {
            var item = new ItemLocation();
            UpdateItemLocation(item, fileName, folder, use_cloud, true, prefix);
            return item;
        }

        public static void UpdateItemLocation(ItemLocation item, string fileName, string folder, bool use_cloud, bool calc_hash, string prefix = null)
        {
            item.file_name = fileName == null ? null : fileName.Replace('\\', '/');
            item.cloud_flags = use_cloud ? (int)ItemLocation.Flags.DEFLATE : 0;
            string full = prefix ?? (folder == null ? fileName : Path.Combine(folder, fileName ?? ""));
            if (!string.IsNullOrEmpty(full) && File.Exists(full))
            {
                item.size = new FileInfo(full).Length;
                if (calc_hash)
                    item.hash = Hash.file(full);
            }
        }

        /// <summary>
        /// Points each location at one file of the project (folder/fileName): its name, size and hash.
        /// </summary>
        public static void UpdateItemLocations(List<ItemLocation> items, string fileName, string folder, bool use_cloud)
        {
            foreach (var item in items)
            {
                UpdateItemLocation(item, fileName, folder, use_cloud, true);
                item.file_name = Path.GetFileName(fileName);
            }
        }

        #endregion

        #region Compression (zlib)

        /// <summary>
        /// zlib stream of data at level (-1: default level), positioned at 0.
        /// </summary>
        public static MemoryStream Compress(byte[] data, int level = -1)
        {
            var ms = new MemoryStream();
            using (var ds = new DeflaterOutputStream(ms, new Deflater(level)) { IsStreamOwner = false })
                ds.Write(data, 0, data.Length);
            ms.Position = 0;
            return ms;
        }

        public static byte[] Decompress(Stream input, byte[] buffer = null, ProgressAsyncInterface progress = null)
        {
            using (var ms = new MemoryStream())
            {
                Decompress2Stream(input, buffer, ms, progress);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Unpacks a zlib (or, by its 1f 8b header, gzip) stream into output.
        /// </summary>
        public static void Decompress2Stream(Stream input, byte[] buffer, Stream output, ProgressAsyncInterface progress = null)
        {
            bool gzip = false;
            if (input.CanSeek)
            {
                long pos = input.Position;
                gzip = input.ReadByte() == 0x1f && input.ReadByte() == 0x8b;
                input.Position = pos;
            }
            if (buffer == null || buffer.Length == 0)
                buffer = new byte[1 << 16];
            using (Stream zs = gzip ? (Stream)new GZipInputStream(input) { IsStreamOwner = false } : new InflaterInputStream(input) { IsStreamOwner = false })
            {
                int n;
                while ((n = zs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, n);
                    if (progress != null && input.CanSeek && input.Length > 0)
                        progress.set((float)input.Position / input.Length);
                }
            }
        }

        #endregion

        #region Units and project location

        /// <summary>
        /// Feet in one unit: METERS gives 3.28084, FEET 1.
        /// </summary>
        public static double GetToFeetUnitsScale(Units units)
        {
            const double ftPerM = 1 / 0.3048;
            switch (units)
            {
                case Units.METERS: return ftPerM;
                case Units.CENTIMETERS: return ftPerM / 100;
                case Units.MILLIMETERS: return ftPerM / 1000;
                case Units.FEET: return 1;
                case Units.INCHES: return 1.0 / 12;
                case Units.YARDS: return 3;
                case Units.KILOMETERS: return ftPerM * 1000;
                case Units.MILES: return 5280;
                case Units.MICROMETERS: return ftPerM / 1e6;
                case Units.MILS: return 1.0 / 12000;
                case Units.MICROINCHES: return 1.0 / 12e6;
                default: return 1;
            }
        }

        /// <summary>
        /// Project coordinates to world (shared) ones as Revit places them: turn by Angle (radians) about
        /// Z, then move by (EastWest, NorthSouth, Elevation). A null location changes nothing.
        /// </summary>
        public static void ConvertLocationToWorld(SProjectLocation location, ref Vector3d pos)
        {
            if (location == null) return;
            pos = ConvertDirectionToWorld(location, pos, false);
            pos = new Vector3d(pos.x + location.EastWest, pos.y + location.NorthSouth, pos.z + location.Elevation);
        }

        public static void ConvertLocationFromWorld(SProjectLocation location, ref Vector3d pos)
        {
            if (location == null) return;
            pos = new Vector3d(pos.x - location.EastWest, pos.y - location.NorthSouth, pos.z - location.Elevation);
            pos = ConvertDirectionToWorld(location, pos, true);
        }

        /// <summary>
        /// Turns a direction by the location angle (by minus the angle when fromWorld); no move.
        /// </summary>
        public static Vector3d ConvertDirectionToWorld(SProjectLocation location, Vector3d dir, bool fromWorld)
        {
            if (location == null) return dir;
            double a = fromWorld ? -location.Angle : location.Angle;
            double c = Math.Cos(a), s = Math.Sin(a);
            return new Vector3d(dir.x * c - dir.y * s, dir.x * s + dir.y * c, dir.z);
        }

        /// <summary>
        /// Beyond this distance from the origin (feet, 100000 as the viewer's far-scene check) a scene or
        /// mesh counts as far.
        /// </summary>
        public const double maxFarSceneDist = 100000;
        public const double maxFarSceneDistSq = maxFarSceneDist * maxFarSceneDist;

        /// <summary>
        /// maxFarSceneDist squared in the scene units set by SetUnitScale (feet until then).
        /// </summary>
        public static double maxFarSceneDistScaledSquared { get; private set; } = maxFarSceneDistSq;

        /// <summary>
        /// scale: scene units per foot (SceneDescriptor.GetUnitScale), e.g. 0.3048 for metres.
        /// </summary>
        /// <summary>
        /// Logs the categories that an exporter tags for collision detection.
        /// </summary>
        public static void PrintCollisionCats(string source, IEnumerable<string> categories, int level = 0)
        {
            Log.Write("{0} collision categories: {1}", source, string.Join(", ", categories));
        }

        public static void SetUnitScale(double scale)
        {
            maxFarSceneDistScaledSquared = maxFarSceneDistSq * scale * scale;
        }

        /// <summary>
        /// Maps model (internal) coordinates, in CAD axes, to those of the positioning: Origin leaves them,
        /// ProjectBase puts the project base point at 0, SharedCoordinates and SurveyPoint place the model
        /// by the survey point as ConvertLocationToWorld does (or by origin_transform when
        /// apply_origin_transform is set). Other types give the identity.
        /// </summary>
        public static Transform_d GetModelAbsoluteLocation(ModelBasePoints basePoints, PositioningType type)
        {
            var t = Transform_d.CreateIdentity();
            switch (type)
            {
                case PositioningType.SharedCoordinates:
                case PositioningType.BySharedCoordinates:
                case PositioningType.SurveyPoint:
                    if (basePoints.apply_origin_transform && basePoints.origin_transform != null)
                        return new Transform_d(basePoints.origin_transform);
                    var orig = t.Orig;
                    ConvertLocationToWorld(basePoints.survey_point, ref orig);
                    t.Orig = orig;
                    t.BasisX = ConvertDirectionToWorld(basePoints.survey_point, t.BasisX, false);
                    t.BasisY = ConvertDirectionToWorld(basePoints.survey_point, t.BasisY, false);
                    break;
                case PositioningType.ProjectBase:
                case PositioningType.Project_basePoint:
                    t.Orig = -basePoints.project_base_point;
                    break;
            }
            return t;
        }

        /// <summary>
        /// The positionings of a model with base points (as Revit offers them): SharedCoordinates, Origin
        /// and ProjectBase, each named after its type.
        /// </summary>
        public static IEnumerable<Positioning> GetAvailablePositionings(this ModelBasePoints basePoints)
        {
            var res = new List<Positioning>();
            foreach (var type in new[] { PositioningType.SharedCoordinates, PositioningType.Origin, PositioningType.ProjectBase })
                res.Add(new Positioning { Name = type.ToString(), Transform = GetModelAbsoluteLocation(basePoints, type) });
            return res;
        }

        #endregion

        public static class PointCloud
        {
            static readonly string[] recap = { ".rcp", ".rcs" };
            static readonly string[] las = { ".las", ".laz" };

            /// <summary>
            /// 0: not a point cloud, 1: ReCap (.rcp, .rcs), 2: LAS (.las, .laz). Takes an extension or a path.
            /// </summary>
            public static int GetType(string pathOrExt)
            {
                if (string.IsNullOrEmpty(pathOrExt)) return 0;
                string ext = Path.GetExtension(pathOrExt);
                if (string.IsNullOrEmpty(ext)) ext = "." + pathOrExt.TrimStart('.');
                ext = ext.ToLowerInvariant();
                if (Array.IndexOf(recap, ext) >= 0) return 1;
                if (Array.IndexOf(las, ext) >= 0) return 2;
                return 0;
            }

            public static bool IsPointCloudExt(string pathOrExt)
            {
                return GetType(pathOrExt) != 0;
            }

            /// <summary>
            /// The supported extensions, "*.rcp;*.rcs;*.las;*.laz".
            /// </summary>
            public static string GetTypes()
            {
                var all = new List<string>();
                foreach (var e in recap) all.Add("*" + e);
                foreach (var e in las) all.Add("*" + e);
                return string.Join(";", all.ToArray());
            }

            /// <summary>
            /// The file-dialog filter of the supported point clouds (the same patterns as GetTypes).
            /// </summary>
            public static string GetFilterString()
            {
                return GetTypes();
            }
        }

        /// <summary>
        /// Logs how long a block took: "name: N ms" on Dispose (with startingLog also "name {" at the start
        /// and the end line as "} name: N ms"). Lines are logged only when the time reaches the threshold (ms);
        /// debugLog ones only with LogFlag.Debug. timedOut runs on Dispose, before the end line (it may set
        /// ExtInfo, which is appended).
        /// </summary>
        /// <summary>The transform of a scene's root node: rot's bases placed at offset (009's exports).</summary>
        public static Transform_d BuildNodeTransform(Transform_d rot, Vector3d offset)
        {
            return new Transform_d(rot) { Orig = offset };
        }

        /// <summary>A scene node's world matrix: the node, then the scene's matrix, then the coordinate system.</summary>
        public static Matrix4 BuildSceneWorldMatrix(Transform_d coordinateSystem, Transform_d scene, Transform_d node)
        {
            return Transform_d.RelToAbs(coordinateSystem, Transform_d.RelToAbs(scene, node)).ToMatrix4();
        }

        public class LogStopwatch : IDisposable
        {
            readonly Stopwatch sw = Stopwatch.StartNew();
            readonly string name;
            readonly Action timedOut;
            readonly bool startingLog;
            readonly bool debugLog;
            readonly int threshold_mS;
            bool disposed;

            public string ExtInfo { get; set; }

            /// <summary>
            /// Set by a catch in the timed block: the end line is then logged whatever the time, marked.
            /// </summary>
            public bool ExceptionWasThrown { get; set; }

            public long ElapsedMilliseconds => sw.ElapsedMilliseconds;

            public LogStopwatch(string name, Action timedOut = null, bool startingLog = false, bool debugLog = false, int time_measurement_threshold = 0)
            {
                this.name = name;
                this.timedOut = timedOut;
                this.startingLog = startingLog;
                this.debugLog = debugLog;
                this.threshold_mS = time_measurement_threshold;
                if (startingLog && Enabled)
                {
                    Log.Write(name + " {");
                    Log.PushIndent();
                }
            }

            bool Enabled => !debugLog || GlobalConfig.HasLogFlags(GlobalConfig.LogFlag.Debug);

            /// <summary>
            /// Null while the log is off (using accepts null). subdivisionMs, when above 0, is the threshold;
            /// returnIfMainThread is kept for the callers and changes nothing here.
            /// </summary>
            public static LogStopwatch New(string name, Action timedOut = null, bool startingLog = false, bool debugLog = false, int threshold_mS = 0, bool returnIfMainThread = true, int subdivisionMs = 0)
            {
                if (!Log.Enabled)
                    return null;
                return new LogStopwatch(name, timedOut, startingLog, debugLog, subdivisionMs > 0 ? subdivisionMs : threshold_mS);
            }

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                sw.Stop();
                timedOut?.Invoke();
                if (!Enabled) return;
                if (startingLog)
                    Log.PopIndent();
                if (sw.ElapsedMilliseconds < threshold_mS && !ExceptionWasThrown)
                    return;
                string text = (startingLog ? "} " : "") + name + ": " + sw.ElapsedMilliseconds + " ms";
                if (!string.IsNullOrEmpty(ExtInfo))
                    text += " " + ExtInfo;
                if (ExceptionWasThrown)
                    text += " (exception)";
                Log.Write(text);
            }
        }

        public static class GlobalConfig
        {
            [Flags]
            public enum LogFlag : long
            {
                None = 0,
                Content = 1L << 0,
                PROGRESS = 1L << 1,
                NodeSearch = 1L << 2,
                Debug = 1L << 3,
                Fbx = 1L << 4,
                DisablePropExport = 1L << 5,
                f_SINGLE_FILE = 1L << 6,
                f_NO_PROPS = 1L << 7,
                disable_NavisProperties = 1L << 8,
                disable_NavisFragmentation = 1L << 9,
                Skip_RVT_RPC = 1L << 10,
                SketchupNoProps = 1L << 11,
                SingleNWD = 1L << 12,
                Scene = 1L << 13,
                No_Props = 1L << 14,
                NoProps = 1L << 15,
                NWD_SaveAsOneScene = 1L << 16,
                NVZ_SkipJson = 1L << 17,
                NO_SPLIT_NWD_TO_SCENES = 1L << 18,
                NO_PROPERTIES = 1L << 19,
                MinorTrace = 1L << 20,
                MORE_LOGS = 1L << 21,
                Export_NWD_Scenes_Disable = 1L << 22,
                DisableSplitToScenes = 1L << 23,
                ClashIndex = 1L << 24,
                ClashDetectLib = 1L << 25,
                Blender = 1L << 26,
            }

            /// <summary>
            /// The flag of debug-only log lines (the viewer's scene factory writes them).
            /// </summary>
            public const LogFlag FLAG_DEBUG = LogFlag.Debug;

            public static LogFlag LogFlags { get; set; }

            public static bool HasLogFlags(LogFlag flags)
            {
                return (LogFlags & flags) != 0;
            }

            public static void ResetLogFlags()
            {
                LogFlags = LogFlag.None;
            }

            public static bool IsDoNotDisturbMode { get; set; }

            /// <summary>
            /// The viewer's consolidated build (one folder with its projects): copied from its
            /// start-up settings before the caches are set up.
            /// </summary>
            public static bool IsBinaryConsolidated { get; set; }

            public static bool ShowWarningInBrowser { get; set; }

            /// <summary>
            /// Tunable settings of the exporters.
            /// </summary>
            public class Settings : ConfigFile
            {
                /// <summary>
                /// Meshes with more faces are split (MeshData.SplitMesh).
                /// </summary>
                public int MaxMeshFaces { get; set; } = 1000000;

                /// <summary>
                /// Debug check: log an Evvirel id stored twice in a scene.
                /// </summary>
                public bool CheckUniqueEvvirelId { get; set; }

                /// <summary>
                /// Path of the Procore REST API; empty means "rest/v1.0".
                /// </summary>
                public string ProcoreApiVer { get; set; }

                /// <summary>
                /// Tries of one storage request; 0 keeps the caller's own number.
                /// </summary>
                public int NumAttemps { get; set; }

                /// <summary>
                /// Deepest hierarchy the exporters write; 0 keeps each exporter's own.
                /// </summary>
                public int MaxHierarchyDepth { get; set; }

                public int NumUploadAttemps { get; set; } = 3;

                /// <summary>
                /// Most files uploaded at once by one commit.
                /// </summary>
                public int MaxUploadTasks { get; set; } = 4;

                /// <summary>
                /// HTTP connections to the storage; the S3 client takes half of them.
                /// </summary>
                public int ConnectionLimit { get; set; } = 8;

                /// <summary>
                /// ReCap import (ImportOBJ): 0 stores one placeholder chunk of a point cloud, any
                /// other value one per 64,000 points.
                /// </summary>
                public int loadRecapToVimexp { get; set; }

                /// <summary>
                /// Point size per unit of point spacing that the scene processor writes for a new
                /// spacing: 5 gives the default size 0.1 for the default spacing 0.02.
                /// </summary>
                public float PointCloudSizeMultiplier { get; set; } = 5f;

                /// <summary>
                /// Transparency of rooms (IFC spaces, Revit rooms), 0 opaque to 1 clear.
                /// </summary>
                public float RevitRoomTransparency { get; set; } = 0.8f;

                /// <summary>
                /// The scene processor converts a document's parts in parallel.
                /// </summary>
                public bool MultithreadSP { get; set; } = true;

                /// <summary>
                /// The viewer offers the units setting for every model, not only for the point
                /// clouds of plug-ins that support it.
                /// </summary>
                public bool ForceShowUnits { get; set; }

                public ConfigFile.IgnoreErrors IgnoreErrors { get; set; }

                // The Revit plug-in's settings.
                /// <summary>Levels of the exported hierarchy (RevitToBeldelin.TreeFlags); null: the plug-in's default.</summary>
                public int? RevitTreeFlags { get; set; }
                /// <summary>Elements logged while exporting (ElementInfo.Flags).</summary>
                public int RevitLogFlags { get; set; }
                /// <summary>Debug: export only the elements whose name matches.</summary>
                public string RevitObjectsFilter { get; set; }
                /// <summary>Geometry instances of family symbols are exported as shared meshes.</summary>
                public bool ProcessGeomInst { get; set; }
                /// <summary>Larger cylindrical faces (feet) are exported as plain meshes.</summary>
                public double RevitMaxCylinderRadius { get; set; } = 1000;
                /// <summary>Property groups are stored under their localized names too.</summary>
                public bool RevitStoreLocalizedPropGroups { get; set; }
                /// <summary>Transparency of areas, 0 opaque to 1 clear.</summary>
                public float RevitAreaTransparency { get; set; } = 0.8f;
                /// <summary>The first sheet step exports a custom batch of sheets.</summary>
                public bool RevitCustomSheetBatch { get; set; }
                /// <summary>Instances are checked against the meshes already written (shared meshes).</summary>
                public bool RevitCheckInstances { get; set; } = true;
                /// <summary>Elements without geometry are not written.</summary>
                public bool SkipEmptyObjects { get; set; } = true;
                /// <summary>A failed conversion keeps its branch folders and log (009).</summary>
                public bool KeepBranchOnFail { get; set; }
                /// <summary>
                /// How the Navisworks exporter takes the coordinate system from the models.
                /// </summary>
                public ConfigFile.NavisCSModeFlags NavisCSMode { get; set; }
            }

            /// <summary>
            /// Names of the settings kept in the config file.
            /// </summary>
            public class ConfigFile
            {
                /// <summary>
                /// Errors that are logged as warnings instead of failing the job.
                /// </summary>
                [Flags]
                public enum IgnoreErrors
                {
                    None = 0,
                    SpCoreFail = 1,
                    // the viewer's scene loading: bad object indices, a scene db that fails to open, a too large bounding-volume tree
                    SceneObjectIndices = 2,
                    SceneDB = 4,
                    BVHTreeTooLarge = 8,
                }

                /// <summary>
                /// Navisworks coordinate system modes: none takes the first model's vectors as they are.
                /// </summary>
                [Flags]
                public enum NavisCSModeFlags
                {
                    None = 0,
                    ZeroTransform = 1,
                    UseFrontAsNorth = 2,
                    ExtractTransformFromFront = 4,
                }
                /// <summary>Revit unit types of parameters (names as "UT_PipeSize") stored as lengths, areas, volumes.</summary>
                public class DefinitionUnitTypes
                {
                    public string[] DoubleLength { get; set; }
                    public string[] DoubleArea { get; set; }
                    public string[] DoubleVolume { get; set; }
                }

                public DefinitionUnitTypes RevitDefinitionUnitTypes { get; set; }

                /// <summary>
                /// The settings that differ from their defaults, one "Name = value" a line (a
                /// tooltip of the export options; 009); null when none differs.
                /// </summary>
                public static string GetDifference(vim.HostApp.Id cadHostId)
                {
                    var defaults = new Settings();
                    var lines = new List<string>();
                    foreach (var p in typeof(Settings).GetProperties())
                    {
                        object v = p.GetValue(SettingsInstance), d = p.GetValue(defaults);
                        if (!Equals(v, d))
                            lines.Add(p.Name + " = " + v);
                    }
                    return lines.Count == 0 ? null : string.Join(Environment.NewLine, lines);
                }
            }

            public static bool IsRevitCheckInstances()
            {
                return SettingsInstance.RevitCheckInstances;
            }

            public static bool SkipEmptyObjects()
            {
                return SettingsInstance.SkipEmptyObjects;
            }

            public static bool IsKeepBranchOnFail()
            {
                return SettingsInstance.KeepBranchOnFail;
            }

            static ProxySetting proxySettings = new ProxySetting();

            /// <summary>The proxy the requests go through (the log-in window's settings).</summary>
            public static ProxySetting GetProxySettings()
            {
                return proxySettings;
            }

            public static void SetProxySettings(ProxySetting settings)
            {
                proxySettings = settings;
            }

            public static bool IsMultithreadSP()
            {
                return SettingsInstance.MultithreadSP;
            }

            public static bool IgnoreSceneError(ConfigFile.IgnoreErrors error)
            {
                return (SettingsInstance.IgnoreErrors & error) != 0;
            }

            public static Settings SettingsInstance { get; } = new Settings();

            public static int GetNumAttemps(int defaultValue)
            {
                return SettingsInstance.NumAttemps > 0 ? SettingsInstance.NumAttemps : defaultValue;
            }

            /// <summary>
            /// The exporters' hierarchy depth: Settings.MaxHierarchyDepth when set, else the caller's.
            /// </summary>
            public static int GetNavisMaxHierarchyDepth(int defaultValue)
            {
                return SettingsInstance.MaxHierarchyDepth > 0 ? SettingsInstance.MaxHierarchyDepth : defaultValue;
            }

            /// <summary>
            /// An exporter's settings file in the working folder: lines "Name = value" set the
            /// same-named properties of settings (each change from defaults is logged); then validate
            /// runs. Without the file, settings stay as they are.
            /// </summary>
            public static T LoadSettings<T>(string fileName, T settings, T defaults, Action<T> validate)
            {
                var path = Path.Combine(WorkingFolder, fileName);
                if (File.Exists(path))
                {
                    foreach (var line in File.ReadAllLines(path))
                    {
                        var pos = line.IndexOf('=');
                        if (pos <= 0 || line.TrimStart().StartsWith("#"))
                            continue;
                        var prop = typeof(T).GetProperty(line.Substring(0, pos).Trim(),
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (prop == null)
                        {
                            Log.Write("{0}: unknown setting '{1}'", fileName, line);
                            continue;
                        }
                        try
                        {
                            prop.SetValue(settings, Convert.ChangeType(line.Substring(pos + 1).Trim(), prop.PropertyType, System.Globalization.CultureInfo.InvariantCulture), null);
                        }
                        catch (Exception e)
                        {
                            Log.Write("{0}: bad value '{1}': {2}", fileName, line, e.Message);
                            continue;
                        }
                        if (!Equals(prop.GetValue(settings, null), prop.GetValue(defaults, null)))
                            Log.Write("{0}: {1} = {2}", fileName, prop.Name, prop.GetValue(settings, null));
                    }
                }
                validate?.Invoke(settings);
                return settings;
            }

            /// <summary>
            /// As LoadSettings above (the Tekla plug-in's form; the hosts and log it passes are null).
            /// </summary>
            public static T LoadSettings<T>(string fileName, T settings, T defaults, Action<T> validate, IEnumerable<vim.HostApp.Id> hosts, StringBuilder log)
            {
                return LoadSettings(fileName, settings, defaults, validate);
            }

            public static int GetNumUploadAttemps()
            {
                return SettingsInstance.NumUploadAttemps;
            }

            public static int GetMaxUploadTasks()
            {
                return SettingsInstance.MaxUploadTasks;
            }

            public static int GetConnectionLimit()
            {
                return SettingsInstance.ConnectionLimit;
            }

            /// <summary>
            /// Which servers the programs use: the release ones (Default), the stage ones (Devel,
            /// Stage: bucket vimprojects_stage) or the Procore sandbox (STAGIN_PROCORE).
            /// </summary>
            public enum Mode
            {
                Default,
                Devel,
                Stage,
                STAGIN_PROCORE,
                // the viewer's profile tab's names (aliases): its stage and production servers
                settings_local = Stage,
                settings_testing = Default,
            }

            static Mode settingsMode;

            /// <summary>
            /// The working folder that the registry names for a server mode (StageWorkingFolder for
            /// the stage servers, ProductionWorkingFolder otherwise, beside the viewer's Location);
            /// null when it names none.
            /// </summary>
            public static string GetWindowsWorkingFolder(Mode mode)
            {
                return RegGetString(HKEY_CURRENT_USER, @"Software\Daltalia LLC\Beldelin\Viewer", mode == Mode.Stage ? "StageWorkingFolder" : "ProductionWorkingFolder");
            }

            public static Mode GetSettingsMode()
            {
                return settingsMode;
            }

            public static void SetSettingsMode(Mode mode)
            {
                settingsMode = mode;
            }

            static string workingFolder;

            /// <summary>
            /// Where projects, caches and logs live; by default LocalApplicationData/Evvirel.
            /// </summary>
            public static string WorkingFolder
            {
                get
                {
                    if (string.IsNullOrEmpty(workingFolder))
                        workingFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvirel");
                    return workingFolder;
                }
                set { workingFolder = value; }
            }

            public static string GetWorkingFolder()
            {
                return WorkingFolder;
            }

            public static string WorkingFolderDBPath => Path.Combine(WorkingFolder, "working_folder.db");

            static string deviceId;

            /// <summary>
            /// Id of this machine: made once and kept in WorkingFolder/.device_id.
            /// </summary>
            public static string DeviceId
            {
                get
                {
                    if (deviceId != null)
                        return deviceId;
                    string path = Path.Combine(WorkingFolder, ".device_id");
                    if (File.Exists(path))
                        deviceId = File.ReadAllText(path).Trim();
                    if (string.IsNullOrEmpty(deviceId))
                    {
                        deviceId = Guid.NewGuid().ToString("N");
                        EnsureDirectory(path);
                        File.WriteAllText(path, deviceId);
                    }
                    return deviceId;
                }
            }

            public static string GetDeviceId()
            {
                return DeviceId;
            }

            /// <summary>
            /// The stored device id, with the hardware of this machine (Utils.GetHardwareInfo).
            /// </summary>
            public static string GetDeviceId(out SystemInfo si)
            {
                si = Utils.GetHardwareInfo();
                return DeviceId;
            }

            /// <summary>
            /// Seconds to wait for the local service to come up; the caller's default unless set.
            /// </summary>
            public static int TimeoutLoadingService { get; set; }

            /// <summary>
            /// Sheets that the scheduled export asks a CAD to export in one batch.
            /// </summary>
            public static int NumSheetsPerExport { get; set; } = 10;

            public static int GetNumSheetsPerExport()
            {
                return NumSheetsPerExport;
            }

            public static int GetTimeoutLoadingService(int defaultValue)
            {
                return TimeoutLoadingService > 0 ? TimeoutLoadingService : defaultValue;
            }

            /// <summary>
            /// WAL journal, so readers on other threads don't wait for the writer.
            /// </summary>
            public static void SQLite3SetJournalMode(SQLiteConnection dbc)
            {
                dbc.ExecuteScalar<string>("PRAGMA journal_mode=WAL");
            }
        }

        #region Host system (registry, pipes, windows, hardware)

        // The registry is Microsoft.Win32.Registry (under Mono a per-user file store). Named pipes
        // ("\\.\pipe\name") are served by the .NET pipe streams (Unix sockets under Mono) behind the
        // Win32 handle calls that the pipe clients make; other files and windows report "not there".
        public static readonly UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        public static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);

        public static string RegGetString(UIntPtr hKey, string subKey, string name)
        {
            try
            {
                var root = hKey == HKEY_LOCAL_MACHINE ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
                using (var key = root.OpenSubKey(subKey))
                    return key?.GetValue(name) as string;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void RegSetString(UIntPtr hKey, string subKey, string name, string value)
        {
            var root = hKey == HKEY_LOCAL_MACHINE ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
            using (var key = root.CreateSubKey(subKey))
                key.SetValue(name, value);
        }

        public static string RegGetString(UIntPtr hKey, string subKey, string name, bool silent)
        {
            return RegGetString(hKey, subKey, name);
        }

        /// <summary>
        /// Where the CAD plug-ins register (CADs\&lt;id&gt;, value Location): the current user before
        /// the local machine, each under both vendor folder names.
        /// </summary>
        public static IEnumerable<(UIntPtr, string)> GetCadPathSearchSequence()
        {
            yield return (HKEY_CURRENT_USER, @"Software\Daltalia\Beldelin\CADs\");
            yield return (HKEY_CURRENT_USER, @"Software\Daltalia LLC\Beldelin\CADs");
            yield return (HKEY_LOCAL_MACHINE, @"Software\Daltalia\Beldelin\CADs\");
            yield return (HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Beldelin\CADs");
        }

        /// <summary>
        /// The program of a CAD registered under cadId, first found in GetCadPathSearchSequence.
        /// </summary>
        public static string RegGetCadLocation(string cadId)
        {
            foreach (var (hKey, subKey) in GetCadPathSearchSequence())
            {
                var location = RegGetString(hKey, subKey.TrimEnd('\\') + "\\" + cadId, "Location");
                if (!string.IsNullOrEmpty(location))
                    return location;
            }
            return null;
        }

        /// <summary>
        /// Where the IFC exporter is installed (registry Software\Daltalia LLC\Beldelin\ExportToIFC, Location).
        /// </summary>
        public static string RegGetExportToIfcLocation()
        {
            var location = RegGetString(HKEY_CURRENT_USER, @"Software\Daltalia LLC\Beldelin\ExportToIFC", "Location");
            if (string.IsNullOrEmpty(location))
                location = RegGetString(HKEY_LOCAL_MACHINE, @"Software\Daltalia LLC\Beldelin\ExportToIFC", "Location");
            return location;
        }

        /// <summary>
        /// A flag under Software\Daltalia LLC\Beldelin\<subKey> (HKCU): "1"/"true" set, "0"/"false" clear, anything
        /// else (absent) the default.
        /// </summary>
        public static bool GetRegistryFlag(string subKey, string name, bool defaultValue)
        {
            var value = RegGetString(HKEY_CURRENT_USER, @"Software\Daltalia LLC\Beldelin\" + subKey, name, true);
            if (value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (value == "0" || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
                return false;
            return defaultValue;
        }

        public static void WriteToLog(string message) => Log.Write(message);

        static readonly Dictionary<long, System.IO.Pipes.PipeStream> pipeHandles = new Dictionary<long, System.IO.Pipes.PipeStream>();
        static long lastPipeHandle;

        static System.IO.Pipes.PipeStream pipeOf(IntPtr handle)
        {
            lock (pipeHandles)
            {
                pipeHandles.TryGetValue(handle.ToInt64(), out var pipe);
                return pipe;
            }
        }

        /// <summary>
        /// Opens an existing named pipe for GENERIC_READ (0x80000000) and/or GENERIC_WRITE
        /// (0x40000000); INVALID_HANDLE_VALUE (-1) when no instance of it is there.
        /// </summary>
        public static IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile)
        {
            const string pipePrefix = @"\\.\pipe\";
            if (fileName == null || !fileName.StartsWith(pipePrefix))
                return new IntPtr(-1);
            bool read = (desiredAccess & 0x80000000u) != 0, write = (desiredAccess & 0x40000000u) != 0;
            var pipe = new System.IO.Pipes.NamedPipeClientStream(".", fileName.Substring(pipePrefix.Length),
                read && write ? System.IO.Pipes.PipeDirection.InOut : read ? System.IO.Pipes.PipeDirection.In : System.IO.Pipes.PipeDirection.Out);
            try
            {
                pipe.Connect(50);
            }
            catch (Exception)
            {
                pipe.Dispose();
                return new IntPtr(-1);
            }
            lock (pipeHandles)
            {
                pipeHandles.Add(++lastPipeHandle, pipe);
                return new IntPtr(lastPipeHandle);
            }
        }

        public static bool WriteFile(IntPtr file, byte[] buffer, uint numberOfBytesToWrite, ref uint numberOfBytesWritten, IntPtr overlapped)
        {
            var pipe = pipeOf(file);
            if (pipe == null)
                return false;
            try
            {
                pipe.Write(buffer, 0, (int)numberOfBytesToWrite);
                pipe.Flush();
                numberOfBytesWritten = numberOfBytesToWrite;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads what is there, up to numberOfBytesToRead; 0 bytes read means the other end closed.
        /// </summary>
        public static bool ReadFile(IntPtr file, byte[] buffer, uint numberOfBytesToRead, ref uint numberOfBytesRead, IntPtr overlapped)
        {
            var pipe = pipeOf(file);
            if (pipe == null)
                return false;
            try
            {
                numberOfBytesRead = (uint)pipe.Read(buffer, 0, (int)numberOfBytesToRead);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CloseHandle(IntPtr handle)
        {
            System.IO.Pipes.PipeStream pipe;
            lock (pipeHandles)
            {
                if (!pipeHandles.TryGetValue(handle.ToInt64(), out pipe))
                    return false;
                pipeHandles.Remove(handle.ToInt64());
            }
            pipe.Dispose();
            return true;
        }

        public static bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            return false;
        }

        /// <summary>
        /// What the telemetry reports about the machine; the host fills it (GetHardwareInfo).
        /// </summary>
        public class SystemInfo
        {
            public string device_model;
            public string os;
            public string system_language;
            public string system_memory;
            public string word_length;
            public string uniqId;
            public string processor;
            public string video_memory;
            public string video_name;
            public string video_resolution;
            public string video_opengl;
        }

        /// <summary>
        /// Set by the host that can read the hardware (amazonlib.Win); by default only the OS and language.
        /// </summary>
        public static Func<SystemInfo> GetHardwareInfo = () => new SystemInfo
        {
            os = Environment.OSVersion.ToString(),
            system_language = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName,
        };

        /// <summary>
        /// A new device id, with the hardware it was made on.
        /// </summary>
        public static string CreateDeviceId(out SystemInfo si)
        {
            si = GetHardwareInfo();
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Stores the user's capabilities where the host keeps them; set by the host.
        /// </summary>
        public static Action<vim.UserInfo.Capabilities> WriteUserCapsFunc = caps => { };

        /// <summary>
        /// The desktop programs' working folder (GlobalConfig.WorkingFolder) and its setter.
        /// </summary>
        public static string WindowsWorkingFolder() => GlobalConfig.WorkingFolder;

        public static void SetWindowsWorkingFolder(string path) => GlobalConfig.WorkingFolder = path;

        public delegate bool ReadUserCapsDelegate(ref vim.UserInfo.Capabilities caps);

        /// <summary>
        /// Reads the user's capabilities from where the host keeps them (the counterpart of
        /// WriteUserCapsFunc); set by the host.
        /// </summary>
        public static ReadUserCapsDelegate ReadUserCapsFunc = (ref vim.UserInfo.Capabilities caps) => false;

        public struct ProxySetting
        {
            public bool IsOn { get; set; }
            public string host { get; set; }
            public int port;
            public string UserName { get; set; }
            public string Password { get; set; }
            public bool BypassOnLocal { get; set; }
            /// <summary>When the settings were saved (kept with them by the program that saves them).</summary>
            public DateTime updated;
            /// <summary>A proxy is named: a host and a port.</summary>
            public bool IsValid => !string.IsNullOrEmpty(host) && port > 0;
        }

        /// <summary>The bytes of the files in a folder and its subfolders; 0 when it does not exist.</summary>
        public static long DirectorySize(string path)
        {
            if (!Directory.Exists(path))
                return 0;
            long size = 0;
            foreach (var f in new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories))
                size += f.Length;
            return size;
        }

        /// <summary>Debugging switches (the GUI's windows stay on top unless Topmost is cleared).</summary>
        public static class Debug
        {
            public static bool Topmost { get; set; } = true;
        }

        /// <summary>
        /// The importer that takes a file, by its extension (FBX, IFC, OBJ and point clouds, RVM,
        /// 12d); Unknown for any other file.
        /// </summary>
        public static vim.HostApp.Id GetImporterAppIdByFileName(string fileName)
        {
            switch (Path.GetExtension(fileName ?? "").ToLowerInvariant())
            {
                case ".fbx": return vim.HostApp.Id.ImportFBX;
                case ".ifc": return vim.HostApp.Id.ImportIFC;
                case ".obj":
                case ".las":
                case ".laz": return vim.HostApp.Id.ImportOBJ;
                case ".rvm": return vim.HostApp.Id.ImportRVM;
                case ".12da":
                case ".12d": return vim.HostApp.Id.Import12d;
            }
            return vim.HostApp.Id.Unknown;
        }

        /// <summary>
        /// The folder of the program's logs (LogHelper's default), made if missing.
        /// </summary>
        public static string MakeLogDirPath()
        {
            string folder = Path.Combine(GlobalConfig.WorkingFolder, "logs");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A file in folder (the log folder when null) named fileNameFormat with {0} the name and
        /// {1} the time, e.g. ("screenshot", "{1}_{0}.png") gives 20261213_134500_screenshot.png.
        /// </summary>
        public static string MakeLogPath(string name, string fileNameFormat, string folder)
        {
            return Path.Combine(folder ?? MakeLogDirPath(), string.Format(fileNameFormat, name, DateTime.Now.ToString("yyyyMMdd_HHmmss")));
        }

        public static class LogHelper
        {
            static StreamWriter logWriter;
            static Log.WriteLogEventHandler logHandler;

            public static string LogFilePath { get; private set; }

            /// <summary>
            /// Starts writing the process log to (logsFolderPath or WorkingFolder/logs)/(logFileName or name).log.
            /// A listener given is added to the Trace listeners (the plug-ins' SLogTraceListener sends
            /// Trace output into this log). strFatalPath is the program that crash reports name.
            /// </summary>
            public static void InitializeLog(string name, string logFileName = null, TraceListener listener = null, string strFatalPath = null, string logsFolderPath = null)
            {
                CloseLog();
                string folder = logsFolderPath ?? Path.Combine(GlobalConfig.WorkingFolder, "logs");
                Directory.CreateDirectory(folder);
                LogFilePath = Path.Combine(folder, (logFileName ?? name) + ".log");
                var writer = new StreamWriter(LogFilePath, false, EncodingUTF8) { AutoFlush = true };
                logWriter = writer;
                logHandler = text =>
                {
                    lock (writer)
                        writer.WriteLine(text);
                };
                Log.writeLogEvent += logHandler;
                if (listener != null && !Trace.Listeners.Contains(listener))
                    Trace.Listeners.Add(listener);
            }

            /// <summary>
            /// Deletes old log files of the logs folder at most once a day (the day kept through
            /// getLastDate/setLastDate, 009's night import): files older than 30 days, or all but the
            /// current log when the drive has less than lowDiskSpace bytes free. inBackground (the viewer, at its
            /// start): the day is read and kept on the calling thread, the files are deleted on a pool thread.
            /// </summary>
            public static void Cleanup(long lowDiskSpace, Func<string> getLastDate, Action<string> setLastDate, bool inBackground = false)
            {
                string today = DateTime.Today.ToString("yyyy-MM-dd");
                if (getLastDate() == today) return;
                string folder = LogFilePath != null ? Path.GetDirectoryName(LogFilePath) : Path.Combine(GlobalConfig.WorkingFolder, "logs");
                if (!Directory.Exists(folder)) return;
                if (inBackground)
                {
                    setLastDate(today);
                    System.Threading.Tasks.Task.Run(() => deleteOldLogs(folder, lowDiskSpace));
                    return;
                }
                deleteOldLogs(folder, lowDiskSpace);
                setLastDate(today);
            }

            static void deleteOldLogs(string folder, long lowDiskSpace)
            {
                bool lowSpace = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).AvailableFreeSpace < lowDiskSpace;
                foreach (var file in new DirectoryInfo(folder).GetFiles("*.log"))
                {
                    if (file.FullName == LogFilePath) continue;
                    if (lowSpace || file.LastWriteTime < DateTime.Now.AddDays(-30))
                    {
                        try { file.Delete(); }
                        catch (Exception e) { Log.Write("log cleanup: {0}", e.Message); }
                    }
                }
            }

            public static void CloseLog()
            {
                if (logWriter == null)
                    return;
                Log.writeLogEvent -= logHandler;
                lock (logWriter)
                    logWriter.Dispose();
                logWriter = null;
                logHandler = null;
            }

            /// <summary>A second log file that receives the process log until it is disposed.</summary>
            public class LogStreamInfo : IDisposable
            {
                readonly StreamWriter writer;
                readonly Log.WriteLogEventHandler handler;
                public string Path { get; }

                internal LogStreamInfo(string path)
                {
                    Path = path;
                    writer = new StreamWriter(path, true, EncodingUTF8) { AutoFlush = true };
                    handler = text => { lock (writer) writer.WriteLine(text); };
                    Log.writeLogEvent += handler;
                }

                public void Dispose()
                {
                    Log.writeLogEvent -= handler;
                    lock (writer)
                        writer.Dispose();
                }
            }

            /// <summary>Writes the process log also to (WorkingFolder/logs)/name.log from now on.</summary>
            public static LogStreamInfo AttachLog(string name)
            {
                string folder = System.IO.Path.Combine(GlobalConfig.WorkingFolder, "logs");
                Directory.CreateDirectory(folder);
                return new LogStreamInfo(System.IO.Path.Combine(folder, name + ".log"));
            }

            /// <summary>
            /// The log files to send: this process keeps its log in memory, so it is written to a
            /// temporary file first.
            /// </summary>
            public static void RequestLogFiles(Action<List<string>> answer)
            {
                var path = Path.Combine(Path.GetTempPath(), "log_" + Process.GetCurrentProcess().Id + ".txt");
                File.WriteAllText(path, Log.FullLog());
                answer(new List<string> { path });
            }
        }

        #endregion

        #region Content

        /// <summary>
        /// Branch folder of contents fetched by their own URL instead of the project's bucket.
        /// </summary>
        public static string GetCloudUrlBin()
        {
            return ".urlbin";
        }

        static readonly Dictionary<string, string> mimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" },
            { ".bmp", "image/bmp" }, { ".pdf", "application/pdf" }, { ".txt", "text/plain" }, { ".json", "application/json" },
            { ".xml", "application/xml" }, { ".zip", "application/zip" }, { ".html", "text/html" }, { ".mp3", "audio/mpeg" },
            { ".wav", "audio/wav" }, { ".mp4", "video/mp4" },
        };

        /// <summary>
        /// Content type for an extension (".png" or "png"); application/octet-stream when unknown.
        /// </summary>
        public static string MimeTypeFromExtension(string ext)
        {
            string type;
            if (!string.IsNullOrEmpty(ext) && mimeTypes.TryGetValue(ext.StartsWith(".") ? ext : "." + ext, out type))
                return type;
            return "application/octet-stream";
        }

        #endregion
    }
}

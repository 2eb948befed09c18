using System.Diagnostics;
using amazon.lib;

namespace Evvirel
{
    /// <summary>
    /// Counters and timings of one export, per subject; timing is on when the log flag asks for it.
    /// </summary>
    public static class ExportStats
    {
        public enum Subject { Meshes, MeshesTriangles, MeshesLines, MeshesPoints, Mats, Properties, Count }

        public static bool timingEnabled = false;
        public static int num_modelitems_with_mesh;
        private static readonly long[] ticks = new long[(int)Subject.Count];
        private static readonly int[] calls = new int[(int)Subject.Count];

        public static long TimeStamp => timingEnabled ? Stopwatch.GetTimestamp() : 0;

        public static void UpdateTiming(Subject subject, long startTimeStamp)
        {
            if (startTimeStamp == 0) return;
            ticks[(int)subject] += Stopwatch.GetTimestamp() - startTimeStamp;
            calls[(int)subject]++;
        }

        public static void Reset()
        {
            num_modelitems_with_mesh = 0;
            for (int i = 0; i < ticks.Length; i++) { ticks[i] = 0; calls[i] = 0; }
        }

        public static void Write()
        {
            Log.Write($"Export stats: model items with mesh {num_modelitems_with_mesh}");
            for (int i = 0; i < ticks.Length; i++)
                if (calls[i] > 0)
                    Log.Write($"  {(Subject)i}: {calls[i]} calls, {ticks[i] * 1000 / Stopwatch.Frequency} ms");
        }
    }

    /// <summary>
    /// The export options of one run, from the request's export parameters.
    /// </summary>
    public class ExportOptionsProvider
    {
        public bool RenderAppearance { get; set; }
        public bool ExportLines { get; set; }
        public bool ExportPoints { get; set; } = true;

        public Autodesk.Navisworks.Api.PrimitiveTypes ValidPrimitiveTypes =>
            Autodesk.Navisworks.Api.PrimitiveTypes.Triangles
            | (ExportLines ? Autodesk.Navisworks.Api.PrimitiveTypes.Lines : 0)
            | (ExportPoints ? Autodesk.Navisworks.Api.PrimitiveTypes.Points : 0);
    }

    /// <summary>
    /// Cancels the service request that is being answered.
    /// </summary>
    public interface IServiceRequestCancellable
    {
        void Cancel();
    }

    /// <summary>
    /// A saved viewpoint offered for the scheduler's views: its name and guid.
    /// </summary>
    public class ViewpointData
    {
        public string Name { get; }
        public System.Guid Guid { get; }

        public ViewpointData(string name, System.Guid guid)
        {
            Name = name;
            Guid = guid;
        }

        public ViewpointData(Autodesk.Navisworks.Api.SavedViewpoint savedViewpoint)
            : this(savedViewpoint.DisplayName, savedViewpoint.Guid)
        {
        }
    }

    public class VSHEETS : ralveto.PlansExporter
    {
        public VSHEETS(vimexp.Project prj) : base(prj)
        {
            PrepareSheetsFolders();
        }
        public override string SheetCategoryName => "Sheet";
        public override string SheetExt { get { return ".pdf"; } protected set { } }
    }

    /// <summary>
    /// A texture file of a material; Id stays empty when the file is not there.
    /// </summary>
    public class TextureDesc : vim.Vimexp2.SceneTexture
    {
        public TextureDesc(string _path)
        {
            path = _path;
            if (System.IO.File.Exists(_path))
                Id = vimexp.Guid.NewGuid();
            else
                Log.Write("Can't find texture by path:{0}", _path);
        }
    }
}

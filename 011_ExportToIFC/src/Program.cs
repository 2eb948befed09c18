using System;
using amazon.lib;
using ralveto;
using vim;
using vimed;

namespace ExportToIFC
{
    /// <summary>
    /// The exporter program: ExportToIFC.exe &lt;project folder&gt; &lt;output folder&gt; [IFC type, an
    /// ArgsExportIFC.IFCType name or number; IFC_2X3 by default] [revision id; the project's current one by default].
    /// Writes one .ifc file a scene of the revision; exits with 0, or -1 when the project can't be opened or no scene
    /// was found.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ExportToIFC <project folder> <output folder> [IFC type] [revision id]");
                return -1;
            }
            var exportArgs = new ArgsExportIFC { ifc_path = args[1], ifc_type = (int)ArgsExportIFC.IFCType.IFC_2X3 };
            if (args.Length > 2)
                exportArgs.ifc_type = (int)(ArgsExportIFC.IFCType)Enum.Parse(typeof(ArgsExportIFC.IFCType), args[2], true);
            try
            {
                using (var project = Project.Open(args[0], readOnly: true))
                {
                    if (args.Length > 3)
                        project.Prj4_SelectRevisonById(int.Parse(args[3]));
                    return Export(project, exportArgs, null) > 0 ? 0 : -1;
                }
            }
            catch (Exception e)
            {
                Log.Write($"ExportToIFC failed: {e}");
                return -1;
            }
        }

        /// <summary>
        /// Exports every visible scene of the project as ArgsExportIFC asks (output folder, IFC type, hidden
        /// objects); returns how many scenes were found. Each scene takes an equal part of the progress.
        /// </summary>
        public static int Export(Project project, ArgsExportIFC args, ProgressAsyncInterface progress)
        {
            var scenes = Reader.GetScenesList(project, args.hiddenObjects);
            Log.Write($"ExportToIFC: {scenes.Count} scene(s) to {args.ifc_path}");
            if (scenes.Count == 0)
                return 0;
            var handler = new IfcEngineHandler(args.ifc_path, (ArgsExportIFC.IFCType)args.ifc_type, 1.0 / scenes.Count, progress);
            Reader.Parse(handler, scenes);
            return scenes.Count;
        }
    }
}

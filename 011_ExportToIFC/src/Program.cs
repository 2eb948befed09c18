using System;
using amazon.lib;
using ralveto;
using vim;
using vimed;

namespace ExportToIFC
{
    /// <summary>
    /// The exporter program, ExportToIFC.exe &lt;project folder name, in the working folder&gt;: the local service starts it for the share app's
    /// ScheduleExportIFC, and it joins the service as AppType.ExportIFC, takes the ArgsExportIFC of the request
    /// (rpcRequestExportToIFC), exports the project's current revision, answers whether it wrote any scene and ends.
    /// Exits with 0 once answered, 4 when the service is not there, -1 without a project folder.
    /// </summary>
    public static class Program
    {
        class ExportMaster : DorviLin.AppMasterClient
        {
            readonly string projectFolder;
            public int? exitCode;

            public ExportMaster(string projectFolder) : base(new DorviLin.AppConfig { type = DorviLin.AppType.ExportIFC, major_version = 5 })
            {
                this.projectFolder = projectFolder;
            }

            public void rpcRequestExportToIFC(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
            {
                bool done = false;
                try
                {
                    using (var project = Project.Open(ProjectReference.MakeFilePath(projectFolder), readOnly: true))
                        done = Export(project, ArgsExportIFC.Deserialize(data), null) > 0;
                }
                catch (Exception e)
                {
                    Log.Write($"ExportToIFC failed: {e}");
                }
                answer(DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asBool = new DorviLin.MsgArgBool { val = done } }));
                exitCode = 0;
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ExportToIFC <project folder> (started by the local service)");
                return -1;
            }
            HostApp.set(HostApp.Runtime.Standalone, HostApp.Id.ExportIFC);
            ralveto.Utils.LogHelper.InitializeLog("exporttoifc");
            new DorviLin.NetworkClient();
            var master = new ExportMaster(args[0]);
            DorviLin.ServiceClient.Singleton.Init(master);
            DorviLin.ServiceClient.Singleton.Begin(30, false, connected =>
            {
                if (!connected)
                    master.exitCode = 4;
            });
            while (master.exitCode == null)
            {
                DorviLin.NetworkClient.Client.Update();
                System.Threading.Thread.Sleep(10);
            }
            DorviLin.ServiceClient.Singleton.End();
            DorviLin.NetworkClient.Client.OnApplicationQuit();
            ralveto.Utils.LogHelper.CloseLog();
            return master.exitCode.Value;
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

using System;
using System.Reflection;
using ralveto;
using vim;

namespace DorviLin
{
    /// <summary>
    /// The master client of an importer program (ImportFBX, Import12d, ImportIFC, ImportOBJ,
    /// ImportRVM), shared by all of them. The service GUI starts the program and calls it back:
    /// rpcExport, rpcPartExport, rpcActionExit and rpcRequestGetSceneInfo reach the importer's
    /// OnExport, OnPartExport (OnExport where it has none), OnActionExit and GetSceneInfo. The
    /// program makes its master before its importer, so the importer is the running application's
    /// "importer" field unless one is handed in.
    /// </summary>
    public class AppMaster : AppMasterClient
    {
        object importer;

        public AppMaster(object importer = null)
            : base(new AppConfig { type = ImporterType(HostApp.id), major_version = 5, minor_version = 0 })
        {
            this.importer = importer;
        }

        static AppType ImporterType(HostApp.Id id)
        {
            switch (id)
            {
                case HostApp.Id.ImportFBX: return AppType.ImportFBX;
                case HostApp.Id.ImportIFC: return AppType.ImportIFC;
                case HostApp.Id.ImportOBJ: return AppType.ImportOBJ;
                case HostApp.Id.ImportRVM: return AppType.ImportRVM;
                case HostApp.Id.Import12d: return AppType.Import12d;
                default: return AppType.Unknown;
            }
        }

        public object Importer => importer ?? (importer = ApplicationImporter());

        static object ApplicationImporter()
        {
            var app = System.Windows.Application.Current;
            return app?.GetType().GetField("importer")?.GetValue(app);
        }

        /// <summary>
        /// Calls the importer's method of that name; false when there is no importer yet or it
        /// has no such method.
        /// </summary>
        bool Route(string method, params object[] args)
        {
            var target = Importer;
            var methodInfo = target?.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (methodInfo == null) return false;
            methodInfo.Invoke(target, args);
            return true;
        }

        static byte[] NoImporter(string method)
        {
            return ExportArgs.SerializeToBytes(new ExportArgs { res = (int)ExportArgs.Result.Error, error_message = "No importer for " + method });
        }

        public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            if (!Route("OnExport", from, data, answer, progress))
                answer(NoImporter("rpcExport"));
        }

        public void rpcPartExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            if (!Route("OnPartExport", from, data, answer, progress) && !Route("OnExport", from, data, answer, progress))
                answer(NoImporter("rpcPartExport"));
        }

        public void rpcActionExit(AppCommon from, byte[] data)
        {
            Route("OnActionExit", from, data);
        }

        public void rpcRequestGetSceneInfo(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!Route("GetSceneInfo", answer))
                answer(null);
        }

        public void PostAsBroadcast(SMarkerApi In)
        {
            PostBroadcast(SMarkerApi.SerializeToBytes(In), 0);
        }
    }
}

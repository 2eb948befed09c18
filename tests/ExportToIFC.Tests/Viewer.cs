using System;
using System.Threading;
using amazon.lib;
using DorviLin;
using GlobalConfig = ralveto.Utils.GlobalConfig;

namespace ExportToIFC.Tests
{
    /// <summary>
    /// The viewer's side of an IFC export, in an application domain of its own as a separate process has: it joins
    /// the service with the viewer's master and asks for the export as the viewer does (RevisionControl.ExportToIFC).
    /// </summary>
    public class Viewer : MarshalByRefObject
    {
        public static Viewer Start(string workingFolder)
        {
            var domain = AppDomain.CreateDomain("viewer", null, AppDomain.CurrentDomain.SetupInformation);
            var viewer = (Viewer)domain.CreateInstanceAndUnwrap(typeof(Viewer).Assembly.FullName, typeof(Viewer).FullName);
            viewer.Connect(workingFolder);
            return viewer;
        }

        public override object InitializeLifetimeService() => null;

        void Connect(string workingFolder)
        {
            GlobalConfig.WorkingFolder = workingFolder;
            new Thread(() =>
            {
                while (true)
                {
                    vim.WorkersQueue.update();
                    Thread.Sleep(5);
                }
            }) { IsBackground = true }.Start();
            ServiceClient.Singleton.Init(new AppViewerMaster("viewer", 0), AppViewerMaster.newAppMirror);
            ServiceClient.Singleton.Begin(10, false);
        }

        /// <summary>
        /// Exports the project (a folder name in the working folder, its revision selected) and waits for the end.
        /// </summary>
        public string ExportToIFC(string folderName, int revisionId, string ifcPath, int ifcType, int seconds)
        {
            ResultInfo? result = null;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(folderName), readOnly: true))
            {
                prj.Prj4_SelectRevisonById(revisionId);
                RevisionControl.ExportToIFC(prj, new vim.ArgsExportIFC { ifc_path = ifcPath, ifc_type = ifcType }, r => result = r, null);
                var until = DateTime.UtcNow.AddSeconds(seconds);
                while (result == null && DateTime.UtcNow < until)
                    Thread.Sleep(10);
            }
            ServiceClient.Singleton.End();
            return result?.res.ToString() ?? "no answer";
        }
    }
}

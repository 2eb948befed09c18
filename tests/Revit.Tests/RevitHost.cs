using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DorviLin;
using Tests.Shared;
using Xunit;

namespace Revit.Tests
{
    /// <summary>
    /// Revit's part, once for the test run: the example model open (a wall with the parameter "Fire Rating", a
    /// floor of the material "Brick", the 3D view active), the plug-in loaded from its add-in manifest and started
    /// on Revit's UI thread, which idles (running the plug-in's pending external events).
    /// </summary>
    public sealed class RevitHost : IDisposable
    {
        public Document Doc;
        public UIApplication UiApp;
        public UIControlledApplication UiControlled;
        public readonly AppCadMasterClient Master;
        Dispatcher dispatcher;
        readonly string workingFolder;
        readonly string oldWorkingFolder;

        public RevitHost()
        {
            // the crash reports that an export with logged errors sends go to this machine
            Environment.SetEnvironmentVariable("BELDELIN_CRASH_URL", "http://127.0.0.1:9");
            oldWorkingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            workingFolder = Path.Combine(Path.GetTempPath(), "revit_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = workingFolder;

            var started = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                var app = new Autodesk.Revit.ApplicationServices.Application();
                UiApp = new UIApplication(app);
                Doc = RevitExample.ExampleModel.Open(app, Path.Combine(workingFolder, "Model.rvt"));
                UiApp.ActiveUIDocument = new UIDocument(Doc);
                UiControlled = new UIControlledApplication(UiApp);
                // Revit reads the manifest beside the plug-in and creates the application class it names
                var dir = Path.GetDirectoryName(typeof(Evvirel.RevitToEvvirel).Assembly.Location);
                var addIn = XDocument.Load(Path.Combine(dir, "Evvirel5.addin")).Root.Element("AddIn");
                var application = (IExternalApplication)Activator.CreateInstance(
                    Assembly.LoadFrom(Path.Combine(dir, addIn.Element("Assembly").Value)).GetType(addIn.Element("FullClassName").Value, true));
                Assert.Equal(Result.Succeeded, application.OnStartup(UiControlled));
                UiControlled.ControlledApplication.RaiseDocumentOpened(Doc);
                UiControlled.RaiseViewActivated(null, Doc.ActiveView);
                dispatcher = Dispatcher.CurrentDispatcher;
                new DispatcherTimer(TimeSpan.FromMilliseconds(20), DispatcherPriority.Background, (s, e) => UiControlled.RaiseIdling(), dispatcher).Start();
                started.Set();
                Dispatcher.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(started.Wait(20000));
            Master = (AppCadMasterClient)ServiceClient.Singleton.appMaster;
        }

        /// <summary>
        /// Hands a request to the plug-in's master client as the RPC layer does for the service GUI's request
        /// (method called by name with the sender, the data, the answer and the task's progress) and waits for the answer.
        /// </summary>
        public byte[] Request(string method, byte[] data, RPC.ProgressAsync progress = null)
        {
            var gui = new AppShareMirrorClient(2, new AppConfig { type = AppType.ShareGUI });
            var answered = new ManualResetEventSlim();
            byte[] answer = null;
            Action<byte[]> onAnswer = b => { answer = b; answered.Set(); };
            var m = Master.GetType().GetMethod(method);
            m.Invoke(Master, m.GetParameters().Length == 4
                ? new object[] { gui, data, onAnswer, progress ?? new RPC.ProgressAsync(null, false) }
                : new object[] { gui, data, onAnswer });
            Assert.True(answered.Wait(60000), method + " was not answered");
            return answer;
        }

        /// <summary>The export request for a new project (an import revision with one CAD document), as the service GUI prepares it.</summary>
        public vim.ExportArgs NewExportArgs(string projectFolder)
        {
            ExportedProject.Create(projectFolder, out int revisionId, out int documentId);
            return new vim.ExportArgs { project_folder_name = projectFolder, project_revision_id = revisionId, document_cad_id = documentId };
        }

        /// <summary>Runs an action on Revit's UI thread (as the user's changes in Revit happen); its failure is the caller's.</summary>
        public void OnRevitThread(Action action)
        {
            var done = new ManualResetEventSlim();
            Exception failure = null;
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { try { action(); } catch (Exception e) { failure = e; } finally { done.Set(); } }));
            Assert.True(done.Wait(10000));
            if (failure != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        public void Dispose()
        {
            dispatcher?.InvokeShutdown();
            ralveto.Utils.GlobalConfig.WorkingFolder = oldWorkingFolder;
            try { Directory.Delete(workingFolder, true); } catch (IOException) { }
        }
    }

    /// <summary>One Revit (and one plug-in) for every test class.</summary>
    [CollectionDefinition("Revit")]
    public class RevitCollection : ICollectionFixture<RevitHost> { }
}

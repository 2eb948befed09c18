// Host example: SketchUp's part of the add-in, and no more (SketchUp and its extension are not in the
// repo). Like the extension it creates the COM object Beldelin.skAddin5, starts it, tells it the open
// model, and presses the button named on the command line; on the add-in's OnExport5Event it hands
// over the model file (ModelFile). The main thread pumps its dispatcher, as SketchUp's UI thread does.
//   SketchUp.Example.exe [export|link] [model file]
using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using DorviLin;

namespace SketchUp.Example
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "export";
            string modelPath = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "house.txt"));
            var model = new ModelFile(modelPath);

            // The extension creates the add-in by its COM class name.
            var addin = (Beldelin.skAddin5)Activator.CreateInstance(Type.GetType("Beldelin.skAddin5, SketchUpAddin5", true));
            addin.OnExport5Event += val => model.Push(addin);
            addin.OnCancel5Event += val => model.Cancelled = true;

            addin.OnStartUp5("21.0");
            addin.OnOpen5(Path.ChangeExtension(modelPath, ".skp"));
            var master = (AppCadMasterClient)ServiceClient.Singleton.appMaster;
            Console.WriteLine("started: {0} '{1}', document '{2}'", master.config.type, master.config.custom_id, master.documentActive);

            switch (command)
            {
                case "export":
                    addin.OnButtonExport5(model.FaceCount, (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds, 45, 0, 0);
                    break;
                case "link":
                    addin.OnLinkSettings5();
                    break;
                default:
                    Console.WriteLine("unknown command '{0}' (export, link)", command);
                    return 2;
            }

            // The command runs until the service has answered it (and has run the export).
            var frame = new DispatcherFrame();
            var dispatcher = Dispatcher.CurrentDispatcher;
            new Thread(() =>
            {
                while (master.isCmdBusy)
                    Thread.Sleep(100);
                dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => frame.Continue = false));
            }) { IsBackground = true }.Start();
            Dispatcher.PushFrame(frame);

            bool connected = ServiceClient.Singleton.IsConnected;
            Console.WriteLine("{0}: {1}", command, connected ? "done" : "service not connected (" + ServiceClient.Singleton.ErrorMessage + ")");
            addin.OnQuit5();
            return connected ? 0 : 4;
        }
    }
}

using System;
using System.IO;
using System.Threading;
using DorviLin;
using GlobalConfig = ralveto.Utils.GlobalConfig;

namespace NavisworksGui
{
    /// <summary>
    /// Test helper: the service GUI program as the local service launches it for a CAD's request (the GUI 009 is WPF and
    /// can't start here). It joins the service as the ShareGUI app, writes each request it gets to the file that
    /// NAVISWORKS_GUI_LOG names ("method base64-data" a line), answers it as the GUI does when it links no viewer
    /// (a switchback link of the CAD 7 for rpcRequestGetSwitchbackLink), and ends.
    /// </summary>
    public class Gui : AppMasterClient
    {
        static readonly ManualResetEventSlim answered = new ManualResetEventSlim();

        public Gui() : base(new AppConfig { type = AppType.ShareGUI, custom_id = "gui" }) { }

        static void Log(string method, byte[] data)
        {
            File.AppendAllText(Environment.GetEnvironmentVariable("NAVISWORKS_GUI_LOG"), method + " " + Convert.ToBase64String(data ?? new byte[0]) + "\n");
        }

        static void Answer(string method, byte[] data, Action<byte[]> answer, byte[] result)
        {
            Log(method, data);
            answer(result);
            answered.Set();
        }

        static byte[] NoViewer => MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = -1 } });

        public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer) => Answer("rpcRequestExport", data, answer, NoViewer);

        public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer) => Answer("rpcRequestExportClashes", data, answer, NoViewer);

        public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer) => Answer("rpcRequestLinkViewer", data, answer, NoViewer);

        public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer) =>
            Answer("rpcRequestProjectLink", data, answer, MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));

        public void rpcRequestGetSwitchbackLink(AppCommon from, byte[] data, Action<byte[]> answer) =>
            Answer("rpcRequestGetSwitchbackLink", data, answer, MsgArg.SerializeToBytes(new MsgArg
            {
                asBinary = vim.SwitchbackLink.SerializeToBytes(new vim.SwitchbackLink { LIIL = new vim.SearchProto.SelectionStorageItemLIIL { cad_id = 7 } })
            }));

        public static int Main()
        {
            GlobalConfig.WorkingFolder = Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("NAVISWORKS_GUI_LOG")), "gui");
            Directory.CreateDirectory(GlobalConfig.WorkingFolder);
            ServiceClient.Singleton.Init(new Gui());
            ServiceClient.Singleton.Begin(10, false);
            bool ok = answered.Wait(60000);
            Thread.Sleep(1000);
            ServiceClient.Singleton.End();
            return ok ? 0 : 1;
        }
    }
}

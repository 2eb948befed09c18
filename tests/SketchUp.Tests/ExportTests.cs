using System;
using System.IO;
using System.Linq;
using System.Threading;
using DorviLin;
using Import.Obj12d.Tests;
using SketchUp.Example;
using vim;
using Xunit;

namespace SketchUp.Tests
{
    public class ExportTests : ImportJob
    {
        /// <summary>
        /// The user presses Export in SketchUp; the service's GUI then asks the plug-in's master
        /// client for the export (rpcExport), which the plug-in runs on SketchUp's UI thread.
        /// </summary>
        ExportArgs Export(ExportArgs args, string modelFile, Action<RPC.ProgressAsync> beforeExport = null)
        {
            Host.Model = new ModelFile(modelFile);
            Host.Do(() =>
            {
                Host.Addin.OnOpen5(Path.ChangeExtension(modelFile, ".skp"));
                Host.Addin.OnButtonExport5(Host.Model.FaceCount, 86400, 45, 0, 0);
            });
            var master = (AppCadMasterClient)ServiceClient.Singleton.appMaster;
            var progress = new RPC.ProgressAsync(null, false);
            beforeExport?.Invoke(progress);
            byte[] answer = null;
            var answered = new ManualResetEventSlim();
            master.rpcExport(new AppClient(2, new AppConfig { type = AppType.ShareGUI }), ExportArgs.SerializeToBytes(args),
                bytes => { answer = bytes; answered.Set(); }, progress);
            Assert.True(answered.Wait(60000));
            return ExportArgs.Deserialize(answer);
        }

        [Fact]
        public void ModelIsExported()
        {
            var res = Export(Args("house"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "house.txt"));
            Assert.Equal(0, res.res);
            foreach (var f in Directory.GetFiles(workingFolder, "*", SearchOption.AllDirectories)) Console.WriteLine(f);
        }
    }
}

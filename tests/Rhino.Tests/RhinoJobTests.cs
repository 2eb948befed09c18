using System;
using System.Linq;
using DorviLin;
using Import.Obj12d.Tests;
using Rhino;
using Xunit;
using Xunit.Abstractions;

namespace RhinoPlugin.Tests
{
    public class RhinoJobTests : ImportJob
    {
        readonly ITestOutputHelper output;
        public RhinoJobTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void ExportWritesTheDocument()
        {
            var doc = RhinoHost.House(workingFolder);
            var args = Args("rhino_export");
            byte[] bytes = null;
            try { bytes = new ServiceLink().Call("rpcExport", vim.ExportArgs.SerializeToBytes(args), new RPC.ProgressAsync(null, false)); }
            catch (Exception e) { output.WriteLine(e.Message + " progress:" + (Evvirel.MarkersApp.exportProgress != null) + " disp:" + Evvirel.RhinoToBeldelin.Instance.dispatcher?.Thread.ThreadState + " busy:" + ((AppCadMasterClient)ServiceClient.Singleton.appMaster).isCmdBusy); foreach (var f in System.IO.Directory.GetFiles(workingFolder, "*.log", System.IO.SearchOption.AllDirectories)) output.WriteLine(System.IO.File.ReadAllText(f)); throw; }
            var answer = vim.ExportArgs.Deserialize(bytes);
            output.WriteLine($"res {answer.res} {answer.error_message}");
            var scene = Scene("rhino_export", out var meshes);
            output.WriteLine($"units {scene.scene_desc.units} meshes {string.Join(",", meshes.Select(m => m.surfaces.Sum(s => s.face_count)))}");
            foreach (var m in scene.materials) output.WriteLine($"mat {m.name} {m.diffuse_color.x},{m.diffuse_color.y},{m.diffuse_color.z} t{m.transparency}");
            foreach (var d in System.IO.Directory.GetDirectories(BranchFolder("rhino_export"))) output.WriteLine("dir " + d);
            foreach (var f in System.IO.Directory.GetFiles(BranchFolder("rhino_export"), "*", System.IO.SearchOption.AllDirectories)) output.WriteLine("file " + f);
        }
    }
}

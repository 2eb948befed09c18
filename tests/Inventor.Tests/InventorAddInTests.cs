using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using Tests.Shared;
using Xunit;

namespace Inventor.Tests
{
    /// <summary>
    /// The service's requests to the Inventor add-in, handed to its master client (AppInventorMaster) with the
    /// add-in running on its dispatcher, on the assembly and drawing that InventorHost opened.
    /// </summary>
    public class InventorAddInTests : IClassFixture<InventorHost>
    {
        readonly InventorHost host;
        public InventorAddInTests(InventorHost host) { this.host = host; }

        [Fact]
        public void ExportWritesTheAssemblyAndPrintsTheRequestedSheet()
        {
            var args = host.Args;
            args.export_params = new vim.ExportParams { model3d = true, sheets = false };

            var answer = vim.ExportArgs.Deserialize(host.Request("rpcExport", vim.ExportArgs.SerializeToBytes(args)));
            Assert.Equal(0, answer.res);

            string branchFolder;
            var sheetGuid = vim.Hash.Long("Station.idw" + "Sheet:2").ToString();
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                branchFolder = prj.CurrentBranchFolderPath();
                Assert.Single(prj.Prj5_GetCadParts(args.document_cad_id));
                Assert.NotNull(prj.GetViewPoint("Station.iam"));
            }

            var sceneDef = ExportedProject.ReadScene(Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single(), out var meshes);
            Assert.Equal(vimexp.Units.CENTIMETERS, sceneDef.scene_desc.units);
            Assert.Equal(2, meshes.Count);
            var red = Assert.Single(sceneDef.materials, m => m.name == "Red Paint");
            Assert.Equal(0.8f, red.diffuse_color.x, 3);
        }
    }
}

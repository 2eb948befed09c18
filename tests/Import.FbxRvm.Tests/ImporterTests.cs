using System;
using System.IO;
using System.Linq;
using SQLite;
using Tests.Shared;
using Xunit;

namespace Import.FbxRvm.Tests
{
    // An importer reads its model into the import revision of a project through vimexp
    // (OpenProject -> CreateScenePart -> scene -> Close); the tests read the written scene part back.
    public abstract class ImporterTestBase : IDisposable
    {
        protected readonly string workingFolder;
        readonly string oldWorkingFolder;

        protected ImporterTestBase()
        {
            oldWorkingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            workingFolder = Path.Combine(Path.GetTempPath(), "import_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = workingFolder;
        }

        public void Dispose()
        {
            ralveto.Utils.GlobalConfig.WorkingFolder = oldWorkingFolder;
            try { Directory.Delete(workingFolder, true); } catch (IOException) { }
        }

        // What the service GUI sends with its export request: the project, revision and document to import into.
        protected static vim.ExportArgs Args(string folderName)
        {
            ExportedProject.Create(folderName, out int revisionId, out int documentId);
            return new vim.ExportArgs
            {
                project_folder_name = folderName,
                project_revision_id = revisionId,
                document_cad_id = documentId,
                export_params = new vim.ExportParams { model3d = true, render_appearance = true }
            };
        }

        protected string WriteModel(string name, params string[] lines)
        {
            var path = Path.Combine(workingFolder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        // The scene file, node database and property database of the import's one scene part.
        protected static void ScenePart(vim.ExportArgs args, out vimexp.SceneDef scene, out System.Collections.Generic.List<vimexp.MeshDesc> meshes,
            out string nodeFile, out string propsFile)
        {
            string branchFolder;
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                branchFolder = prj.CurrentBranchFolderPath();
                Assert.Single(prj.Prj5_GetCadParts(args.document_cad_id));
            }
            scene = ExportedProject.ReadScene(Directory.GetFiles(branchFolder, "*.vimexp", SearchOption.AllDirectories).Single(), out meshes);
            nodeFile = Directory.GetFiles(branchFolder, "*.db_vimexp", SearchOption.AllDirectories).Single();
            propsFile = Directory.GetFiles(branchFolder, "*." + vimexp.EntityStorage.FileExtension, SearchOption.AllDirectories)
                .Single(f => Path.GetFileName(Path.GetDirectoryName(f)) != ".cad");
        }
    }
}

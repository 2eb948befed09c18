/*
 * Checks the local project store end to end. Each test creates a project file in its own temp
 * folder with Project.OpenOrCreate, works in viewer and import revision branches, disposes the
 * project and, where needed, reopens it with Project.Open or TryOpen. Some tests edit the
 * project's SQLite database directly to set up a state, such as a different cache format. The
 * checks cover: what a reopened project selects and finds; folder lookups across branches; keeping
 * files when moving an import fails; refusing an unknown format; and storing external links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto;
using ralveto.db;
using SQLite;
using Xunit;

namespace Core.Tests
{
    // The local project store: a project folder with its SQLite file, documents and revision branches,
    // created, closed and opened again the way the viewer and the import programs do it.
    public class ProjectStoreTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "prjstore_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        [Fact]
        public void ProjectReopensWithItsDocumentsAndRevisions()
        {
            string path = Path.Combine(dir, "store" + Project.Extension);
            // Declared outside the first using block so the reopened project can be checked
            // against them.
            int viewerRevId, importRevId;
            string cadUuid, folderUuid;
            using (var prj = Project.OpenOrCreate(path))
            {
                // The viewer opens a project without a shared revision by creating its viewer branch.
                Assert.True(prj.Prj4_CreateViewerRevision());
                viewerRevId = prj.currentProjectRev.id;
                // The second argument is stored as the CAD's "Model Name" description, read back
                // after the reopen.
                cadUuid = prj.Prj4_AddCad(new List<string> { "model.rvt" }, "Model").external_uuid;
                folderUuid = prj.AddFolder(new List<string> { "Views", "Level 1" }).external_uuid;

                // An import program then works in an import branch of its own (009 CreateNewImportBranch).
                Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, true));
                // CreateRevisionBranch makes the new import branch current, so its id differs from
                // the viewer branch's id.
                importRevId = prj.currentProjectRev.id;
                Assert.NotEqual(viewerRevId, importRevId);
                // This CAD goes into the import branch, so the reopened viewer branch still has a
                // single CAD.
                Assert.NotNull(prj.Prj4_AddCad(new List<string> { "site.ifc" }, "Site"));
            }

            using (var prj = Project.Open(path))
            {
                // Reopened, the project selects its viewer branch and finds what was added there.
                Assert.Equal(ProjectBranchType.viewer, prj.currentProjectRev.branch_type);
                Assert.Equal(viewerRevId, prj.currentProjectRev.id);
                var cad = Assert.Single(prj.Prj4_GetCads());
                Assert.Equal(cadUuid, cad.external_uuid);
                Assert.Equal(new[] { "model.rvt" }, cad.path);
                Assert.Equal("Model", cad.GetDesc("Model Name"));
                // A single folder: the two-element path is stored as one folder with that path,
                // not as a parent and a child.
                var folder = Assert.Single(prj.GetFolders());
                Assert.Equal(folderUuid, folder.external_uuid);
                Assert.Equal(new[] { "Views", "Level 1" }, folder.path);

                // The import branch is kept with its own document.
                Assert.Equal(importRevId, prj.Prj4_QueryLastRevision(ProjectBranchType.import));
                // Selecting by id switches the current branch, after which Prj4_GetCads lists the
                // import branch's CADs.
                prj.Prj4_SelectRevisonById(importRevId);
                Assert.Equal(ProjectBranchType.import, prj.currentProjectRev.branch_type);
                // Contains rather than Single: the test does not fix whether the viewer's CAD is
                // also visible here.
                Assert.Contains(prj.Prj4_GetCads(), c => c.path.SequenceEqual(new[] { "site.ifc" }));
            }
        }

        [Fact]
        public void AnImportRevisionSeesTheViewerBranchWhicheverRevisionIsCurrent()
        {
            using (var prj = Project.OpenOrCreate(Path.Combine(dir, "branches" + Project.Extension)))
            {
                Assert.True(prj.Prj4_CreateViewerRevision());
                int viewerRevId = prj.currentProjectRev.id;
                string folderUuid = prj.AddFolder(new List<string> { "Views" }).external_uuid;
                Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, true));
                var importRev = prj.currentProjectRev;
                // GetFolder is given the revision to search, and a folder added in the viewer
                // branch is found through the import revision.
                Assert.NotNull(prj.GetFolder(folderUuid, importRev));

                prj.Prj4_SelectRevisonById(viewerRevId);
                // Making the viewer revision current again does not change what the lookup through
                // importRev finds.
                Assert.NotNull(prj.GetFolder(folderUuid, importRev));
            }
        }

        [Fact]
        public void AFailedMoveOfAnImportKeepsTheImportFilesNotYetMoved()
        {
            using (var prj = Project.OpenOrCreate(Path.Combine(dir, "move" + Project.Extension)))
            {
                Assert.True(prj.Prj4_CreateViewerRevision());
                Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, true));
                int importRevId = prj.currentProjectRev.id;
                // The import's settings name a watermark, which is stored before the settings.
                string mark = Path.Combine(dir, "mark.png");
                File.WriteAllText(mark, "mark");
                Assert.True(prj.Prj4_UpdateEditorSceneSettingsJson(LitJson.JsonMapper.ToObject("{\"settings\":{\"watermarkEnabled\":true,\"watermarkPath\":\"" + mark + "\"}}")));
                // FullLocalPathByIndex(0) gives the stored copy of each content, not the source
                // file mark.png.
                string watermarkFile = prj.GetContent(ContentType.e_watermark).FullLocalPathByIndex(0);
                string settingsFile = prj.GetContent(ContentType.e_settings).FullLocalPathByIndex(0);
                Assert.True(File.Exists(settingsFile));
                // With the stored watermark gone, the move is expected to fail.
                File.Delete(watermarkFile);

                Assert.False(prj.MoveImportToViewer(new vim.MoveImportToViewerArgs { import_revision_id = importRevId }).IsOk);
                // The settings file had not been moved when the move failed, so it is still in
                // place.
                Assert.True(File.Exists(settingsFile));
            }
        }

        [Fact]
        public void UnknownFormatIsRefusedByOpenAndStartedAfreshByOpenOrCreate()
        {
            string path = Path.Combine(dir, "old" + Project.Extension);
            // With read-only false, TryOpen returns null for a project that does not exist and
            // does not create one.
            Assert.Null(Project.TryOpen(path, null, false, true));
            using (var prj = Project.OpenOrCreate(path))
            {
                Assert.True(prj.Prj4_CreateViewerRevision());
                Assert.NotNull(prj.Prj4_AddCad(new List<string> { "model.rvt" }));
            }

            // The folder was written with another cache format than this product's.
            using (var dbc = new SQLiteConnection(Path.Combine(dir, "old", FolderStorage.GetDbFileName(false))))
                dbc.Update(new ProjectParamAsInt { id = ProjectParamType.cache_format, value = 4 });

            // The same format mismatch makes TryOpen return null and Open throw.
            Assert.Null(Project.TryOpen(path, null, false, true));
            Assert.Throws<Exception>(() => Project.Open(path));
            // Read-only opening skips the format check.
            using (var ro = Project.TryOpen(path, null, true, true))
                Assert.NotNull(ro);

            // OpenOrCreate starts a new project in place of the refused one, so the CAD added
            // earlier is gone.
            using (var prj = Project.OpenOrCreate(path))
            {
                Assert.True(prj.Prj4_CreateViewerRevision());
                Assert.Empty(prj.Prj4_GetCads());
                // A main revision comes only from a commit; a local request for one is refused.
                Assert.False(prj.CreateRevisionBranch(ProjectBranchType.main));
            }
        }

        [Fact]
        public void ExternalLinksGivenToAnotherUserAreStored()
        {
            using (var prj = Project.OpenOrCreate(Path.Combine(dir, "links" + Project.Extension)))
            {
                // The second call replaces the first. Both the in-memory Params and the stored
                // external_links blob hold the last email.
                prj.onExternalLinksChanged(new vim.ProjectExternalLinks { email = "ann@example.com" });
                prj.onExternalLinksChanged(new vim.ProjectExternalLinks { email = "bob@example.com" });
                Assert.Equal("bob@example.com", prj.Params.ExternalLinks.email);
                Assert.Equal("bob@example.com", vim.ProjectExternalLinks.Deserialize(prj.ParamAsBlob(ProjectParamType.external_links)).email);
            }
        }
    }
}

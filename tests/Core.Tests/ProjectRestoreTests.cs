/*
 * Builds projects with several main revisions and checks RestoreRevision and the numbering of
 * viewer branches. CommitCad imitates a commit. It adds a CAD in a new viewer branch through
 * Project. Then, through a direct SQLite connection to the project database, it relabels that
 * viewer revision as main with the given number and points last_revision_id at it. Each test then
 * reopens the project with Project.Open and checks what it selects and shows. Dispose removes the
 * temp folder.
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
    // Restoring an older revision of the main branch into the viewer branch (viewer: ProjectOpener
    // "restore revision"), on a project whose main revisions are written the way a commit leaves them.
    public class ProjectRestoreTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "prjrestore_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // An IOException during cleanup is ignored so it cannot fail a test that has already
            // passed.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        // Adds a CAD in a new viewer branch, then turns that branch into main revision `number`.
        void CommitCad(string path, string name, int number)
        {
            // Disposed before the SQLite edit, so the project is closed while its database is
            // changed directly.
            using (var prj = Project.OpenOrCreate(path))
            {
                Assert.True(prj.Prj4_CreateViewerRevision());
                Assert.NotNull(prj.Prj4_AddCad(new List<string> { name }));
            }
            // The database sits in the folder named by the project path without its extension.
            using (var dbc = new SQLiteConnection(Path.Combine(Path.ChangeExtension(path, null), FolderStorage.GetDbFileName(false))))
            {
                // Every viewer revision is relabelled. Earlier calls have already turned theirs
                // into main, so only the one just made is affected.
                dbc.Execute("UPDATE ProjectRev SET branch_type = ?, number = ? WHERE branch_type = ?", ProjectBranchType.main, number, ProjectBranchType.viewer);
                // The id is looked up by the new number, so each call must use a number not used
                // before for First to find the right row.
                dbc.Update(new ProjectParamAsInt { id = ProjectParamType.last_revision_id, value = dbc.Table<ProjectRev>().First(r => r.number == number).id });
            }
        }

        [Fact]
        public void RestoreRevisionShowsTheOlderRevisionInANewViewerBranch()
        {
            string path = Path.Combine(dir, "restore" + Project.Extension);
            CommitCad(path, "a.rvt", 1);
            CommitCad(path, "b.rvt", 2);
            CommitCad(path, "c.rvt", 3);

            using (var prj = Project.Open(path))
            {
                // Only the viewer branch can take a restored revision.
                prj.SelectRevisonByNumber(3);
                // With main revision 3 selected, RestoreRevision refuses with WrongParameters.
                Assert.Equal(amazon.lib.Result.WrongParameters, prj.RestoreRevision(2).res);

                Assert.True(prj.Prj4_CreateViewerRevision());
                // Kept to show that the restore makes a new viewer branch rather than reusing this
                // one.
                int oldViewerId = prj.currentProjectRev.id;
                // A viewer branch made on top of revision 3 sees all three committed CADs.
                Assert.Equal(3, prj.Prj4_GetCads().Count);
                // Revision 7 was never committed, so the answer is NotExists.
                Assert.Equal(amazon.lib.Result.NotExists, prj.RestoreRevision(7).res);

                Assert.True(prj.RestoreRevision(2).IsOk);
                var viewer = prj.currentProjectRev;
                Assert.Equal(ProjectBranchType.viewer, viewer.branch_type);
                Assert.NotEqual(oldViewerId, viewer.id);
                // The new viewer branch takes the restored number, and last_revision_id moves to
                // main revision 2. Only the CADs of revisions 1 and 2 remain visible.
                Assert.Equal(2, viewer.number);
                Assert.Equal(prj.GetRevision(ProjectBranchType.main, 2).id, prj.ParamAsInt(ProjectParamType.last_revision_id));
                Assert.Equal(new[] { "a.rvt", "b.rvt" }, prj.Prj4_GetCads().Select(c => c.path.Single()).OrderBy(n => n));
            }
        }

        [Fact]
        public void ViewerBranchTakesNumberOfLastMainRevisionWhileAnOlderOneIsCurrent()
        {
            string path = Path.Combine(dir, "base" + Project.Extension);
            CommitCad(path, "a.rvt", 1);
            CommitCad(path, "b.rvt", 2);

            using (var prj = Project.Open(path))
            {
                prj.SelectRevisonByNumber(1);
                Assert.True(prj.Prj4_CreateViewerRevision());
                // Main revision 1 is current, yet the new viewer branch takes number 2, the
                // highest main number.
                Assert.Equal(2, prj.currentProjectRev.number);
            }
        }

        [Fact]
        public void RestoreOfAnOldVersionRevisionFailsAndKeepsTheLastRevision()
        {
            string path = Path.Combine(dir, "oldver" + Project.Extension);
            CommitCad(path, "a.rvt", 1);
            CommitCad(path, "b.rvt", 2);
            // Marks revision 1 as written by an older project version; revision 2 is left as it
            // is.
            using (var dbc = new SQLiteConnection(Path.Combine(Path.ChangeExtension(path, null), FolderStorage.GetDbFileName(false))))
                dbc.Execute("UPDATE ProjectRev SET project_version = ? WHERE number = 1", "0");

            using (var prj = Project.Open(path))
            {
                Assert.True(prj.Prj4_CreateViewerRevision());
                Assert.False(prj.RestoreRevision(1).IsOk);
                // The failed restore leaves last_revision_id on main revision 2.
                Assert.Equal(prj.GetRevision(ProjectBranchType.main, 2).id, prj.ParamAsInt(ProjectParamType.last_revision_id));
            }
        }
    }
}

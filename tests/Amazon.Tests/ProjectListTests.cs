/*
 * Lists local projects with no server: two projects are created in a temp working folder, beside a
 * folder whose creation was never completed and a hidden folder. The listing goes through
 * CloudTests.listProjects, so its pump runs the list callbacks, and only the two created projects
 * may come back, none of them cloud projects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using amazon.lib;
using Xunit;

namespace Amazon.Tests
{
    /// <summary>
    /// The project list without a server: every project created under the projects path is
    /// listed.
    /// </summary>
    public class ProjectListTests : IDisposable
    {
        /// <summary>
        /// A unique temp folder per instance, deleted in Dispose with any error ignored.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "amazon-projects-" + Guid.NewGuid().ToString("N"));

        public ProjectListTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch { }
        }

        [Fact]
        public void LocalProjectFoldersAreListed()
        {
            ralveto.Utils.GlobalConfig.WorkingFolder = dir;
            foreach (var name in new[] { "Tower", "Bridge" })
            {
                ResultInfo? created = null;
                // The callback disposes the project at once. Nothing pumps WorkersQueue in this
                // wait, so it relies on the callback firing by itself within 20 seconds.
                RevisionControl.Prj4_RequestCreateProject(new RevisionControl.CreateProjectParams { name = name }, (res, prj) => { prj?.Dispose(); created = res; }, false);
                SpinWait.SpinUntil(() => created != null, 20000);
                Assert.True(created.Value.IsOk, created.ToString());
            }
            // A folder whose creation never finished (no project_created) is not listed.
            using (ralveto.Project.OpenOrCreate(Path.Combine(dir, "Draft"))) { }
            // A hidden folder is also expected to stay out of the list.
            Directory.CreateDirectory(Path.Combine(dir, ".hidden"));
            RevisionControl.cloudProjectsPath = dir;

            // The wait ends once two items are in; titles are sorted first because the test
            // doesn't rely on the order the items arrive in.
            var added = CloudTests.listProjects(list => list.Count >= 2);
            var titles = added.ConvertAll(p => p.Title);
            titles.Sort();
            Assert.Equal(new[] { "Bridge", "Tower" }, titles);
            Assert.All(added, p => Assert.False(p.IsCloud));
        }
    }
}

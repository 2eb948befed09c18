/*
 * Tests the issue (marker) cache through the shared Marker.api. Each test class that derives from
 * MarkerApiTests gets its own temp working folder, set as the global working folder, and opens
 * projects made by NewProject. Dispose closes the API's project and then disposes each project the
 * test made. Tests run in the non-parallel MarkerAPI collection because they change Marker.api and
 * GlobalConfig.WorkingFolder. The checks cover: an offline add, change and comment surviving a
 * close and reopen; argument checks; rebuilding a corrupt markers database; SyncListAsync
 * answering with no project open; and importing selection sets from an exchange XML file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using amazon.lib;
using ralveto;
using vim;
using Xunit;

namespace Core.Tests
{
    // Marker.api and the working folder are process-wide, so every test that uses them runs in this collection.
    [CollectionDefinition("MarkerAPI", DisableParallelization = true)]
    public class MarkerApiCollection { }

    // A fresh working folder per test; the projects made in it and Marker.api's open project are closed after it.
    public abstract class MarkerApiTests : IDisposable
    {
        /// <summary>
        /// The GUID gives each test instance its own folder, so a cache file left by an earlier
        /// test is never picked up.
        /// </summary>
        protected readonly string workingFolder = Path.Combine(Path.GetTempPath(), "issues_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every project made by NewProject, kept so Dispose can dispose it after Marker.api has
        /// closed its project.
        /// </summary>
        readonly List<Project> projects = new List<Project>();

        protected MarkerApiTests()
        {
            Directory.CreateDirectory(workingFolder);
            // Set only after the folder exists. Project paths from ProjectReference.MakeFilePath
            // resolve under it, and so does each project's cache file
            // (workingFolder/name/DB_NAME).
            Utils.GlobalConfig.WorkingFolder = workingFolder;
        }

        public void Dispose()
        {
            // Closed before the projects are disposed, since the API may still hold one of them
            // open.
            Marker.api.CloseProject();
            foreach (var p in projects) p.Dispose();
        }

        protected Project NewProject(string name, string bucketName = null)
        {
            // bucketName is passed straight through and defaults to null.
            var project = Project.OpenOrCreate(ProjectReference.MakeFilePath(name), bucketName);
            projects.Add(project);
            return project;
        }
    }

    [Collection("MarkerAPI")]
    public class IssueCacheTests : MarkerApiTests
    {

        [Fact]
        public void AddChangeAndCommentIssueOfflineThenReadBackAfterReopen()
        {
            var project = NewProject("issues");
            var api = Marker.api;
            Assert.True(api.OpenProject(project.GetProjectReference(), project).IsOk);

            var marker = new Marker(new Marker.NewArgs { title = "Pipe clash", reporter = "a@example.com" });
            Assert.True(api.Add(marker, SMarkerOperation.Src.Regular));
            marker.Title = "Pipe clash at level 2";
            marker.Status = Marker.StatusEnum.Solved;
            marker.Priority = Marker.PriorityEnum.Critical;
            // Change is called once, after all three fields are edited on the same instance. The
            // reopened marker is expected to hold exactly one DiffComment covering all three.
            api.Change(marker);
            api.AddComments(marker, new List<Marker.Comment> { new Marker.TextComment("a@example.com", "moved the duct") });
            api.CloseProject();
            // Once the project is closed the marker is no longer loaded, so the GetLoaded after
            // reopening must read it back from the cache file.
            Assert.Null(api.GetLoaded(marker.GUID));

            Assert.True(File.Exists(Path.Combine(workingFolder, "issues", MarkerAPI.Cache.DB_NAME)));
            Assert.True(api.OpenProject(project.GetProjectReference(), project).IsOk);
            var loaded = api.GetLoaded(marker.GUID);
            Assert.NotNull(loaded);
            // NotSame shows the reopened marker was rebuilt from storage, not handed back from
            // memory.
            Assert.NotSame(marker, loaded);
            Assert.Equal("Pipe clash at level 2", loaded.Title);
            Assert.Equal(Marker.StatusEnum.Solved, loaded.Status);
            Assert.Equal(Marker.PriorityEnum.Critical, loaded.Priority);
            Assert.Equal("a@example.com", loaded.Reporter);
            Assert.Equal("moved the duct", Assert.Single(loaded.Comments.OfType<Marker.TextComment>()).Text);
            // The change is kept as a history entry with the fields it touched.
            var changed = Marker.Field.Title | Marker.Field.Status | Marker.Field.Priority;
            // Masking with changed lets the history entry record other fields as well; only these
            // three must be set.
            Assert.Equal(changed, Assert.Single(loaded.Comments.OfType<Marker.DiffComment>()).Fields & changed);
        }

        [Fact]
        public void OpenProjectRejectsMissingArgumentsAndRebuildsCorruptCache()
        {
            var project = NewProject("broken");
            var api = Marker.api;
            // A null reference or a null project each yields WrongParameters.
            Assert.Equal(Result.WrongParameters, api.OpenProject(null, project).res);
            Assert.Equal(Result.WrongParameters, api.OpenProject(project.GetProjectReference(), null).res);
            // No project open: nothing is added.
            Assert.False(api.Add(new Marker(new Marker.NewArgs { title = "x" }), SMarkerOperation.Src.Regular));

            // A markers.db that is not a database is replaced by a new, empty one.
            File.WriteAllText(Path.Combine(workingFolder, "broken", MarkerAPI.Cache.DB_NAME), "not a database");
            // Opening still succeeds on the corrupt file, and afterwards no markers are loaded.
            Assert.True(api.OpenProject(project.GetProjectReference(), project).IsOk);
            api.GetAllLoaded(out var all);
            Assert.Empty(all);
            var marker = new Marker(new Marker.NewArgs { title = "after rebuild", reporter = "a@example.com" });
            Assert.True(api.Add(marker, SMarkerOperation.Src.Regular));
            api.CloseProject();
            Assert.True(api.OpenProject(project.GetProjectReference(), project).IsOk);
            // The marker added after the rebuild is read back after a reopen, so the new database
            // is both written and used.
            Assert.Equal("after rebuild", api.GetLoaded(marker.GUID).Title);
        }

        [Fact]
        public void SyncListAsyncWithNoProjectOpenAnswers()
        {
            // The 5000 ms limit on Wait turns a hang into a test failure instead of blocking the
            // run.
            var sync = Marker.api.SyncListAsync(CancellationToken.None);
            Assert.True(sync.Wait(5000), "no answer");
            // With nothing open, the task completes with a result that is not OK.
            Assert.False(sync.Result.IsOk);
        }

        [Fact]
        public void ImportNwExchangeAddsEachSetOnceAtItsLevel()
        {
            var project = NewProject("exchange");
            var api = Marker.api;
            Assert.True(api.OpenProject(project.GetProjectReference(), project).IsOk);
            const string findspec = "<findspec disjoint=\"0\"><conditions><condition test=\"contains\" flags=\"10\">"
                + "<category><name internal=\"Item\">Item</name></category><property><name internal=\"Name\">Name</name></property>"
                + "<value><data type=\"wstring\">Wall</data></value></condition></conditions></findspec>";
            // A folder with a set, an empty folder, then a set at the top level.
            string file = Path.Combine(workingFolder, "sets.xml");
            File.WriteAllText(file, "<exchange><selectionsets><viewfolder name=\"Walls\"><selectionset name=\"Tall\">" + findspec
                + "</selectionset></viewfolder><viewfolder name=\"Empty\"/><selectionset name=\"Doors\">" + findspec + "</selectionset></selectionsets></exchange>");

            var imported = api.SearchSets.ImportNwExchange(new[] { file }).Result;
            // Expected order: the top-level entries in file order (Walls, Empty, Doors), then Tall
            // from inside Walls. The empty folder still counts as an imported entry.
            Assert.Equal(new[] { "Walls", "Empty", "Doors", "Tall" }, imported.Select(s => s.name));
            api.SearchSets.GetAllLoaded(out var all);
            // Four loaded entries match the four imported ones, so no set or folder was added
            // twice.
            Assert.Equal(4, all.Count);
        }
    }
}

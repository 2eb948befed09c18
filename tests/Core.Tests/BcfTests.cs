/*
 * Tests the marker API's BCF round trip. Issues made in one project are exported to a .bcfzip
 * through a stub host environment, then imported into another project and compared field by field.
 * HostEnv counts its export and import calls, so the tests can see that the viewer side was used.
 * Further tests check that unreadable files give IOError, that malformed topics are counted as
 * rejected while the import still succeeds, and that a re-import needing a denied right is
 * rejected. Rights builds the permission tables used, and StringSource feeds literal text into zip
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using ralveto;
using vim;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// Every test here works through the static Marker.api. The xUnit collection keeps these tests
    /// from running in parallel with the others in the MarkerAPI collection.
    /// </summary>
    [Collection("MarkerAPI")]
    public class BcfTests : MarkerApiTests
    {
        // The host's part: the viewer turns its selection into BCF components and back.
        class HostEnv : MarkerAPI.IEnvBCF
        {
            /// <summary>
            /// These are the call counts the tests assert on after an export or an import.
            /// </summary>
            public int Exported, Imported;
            public bool AllowRClashExport => false;
            public Task<MarkerAPI.EnvBCFExportResult> ExportVisualAsync(Marker marker)
            {
                Exported++;
                // Every exported topic gets this one selected component. ImportVisual below checks
                // for the same id, so a count there shows that the selection survived the file.
                var components = new bcf.Components { Selection = new[] { new bcf.Component { IfcGuid = "0KbFJ2aPbAxRZB$VAkPuHe" } } };
                return Task.FromResult(new MarkerAPI.EnvBCFExportResult { Result = ResultInfo.Ok, Components = components });
            }
            public MarkerAPI.EnvBCFImportResult ImportVisual(bcf.Components components)
            {
                // The null-conditional chain means a missing component list or an empty selection
                // is simply not counted and throws nothing.
                if (components?.Selection?.FirstOrDefault()?.IfcGuid == "0KbFJ2aPbAxRZB$VAkPuHe") Imported++;
                return new MarkerAPI.EnvBCFImportResult { Result = ResultInfo.Ok };
            }
            public MarkerAPI.EnvBCFFindTargetResult FindTarget(Marker.CameraTransform marker_camera, List<Marker.Plane> marker_sectioncuts)
            {
                return new MarkerAPI.EnvBCFFindTargetResult { Result = ResultInfo.Ok };
            }
        }

        /// <summary>
        /// Opens a freshly made project by name in the shared API, and fails the test if opening
        /// does not succeed.
        /// </summary>
        void OpenNewProject(string name)
        {
            var project = NewProject(name);
            Assert.True(Marker.api.OpenProject(project.GetProjectReference(), project).IsOk);
        }

        [Fact]
        public void ExportIssuesToBcfzipAndImportIntoAnotherProject()
        {
            var api = Marker.api;
            var env = new HostEnv();
            OpenNewProject("source");
            var camera = new Marker.CameraTransform(new Vector3 { x = 10, y = 5, z = -3 }, new Vector3 { x = 0, y = 0, z = 1 }, new Vector3 { x = 0, y = 1, z = 0 }, 60);
            var marker = new Marker(new Marker.NewArgs { title = "Beam too low", reporter = "a@example.com", camera = camera });
            Assert.True(api.Add(marker, SMarkerOperation.Src.Regular));
            marker.Status = Marker.StatusEnum.Solved;
            marker.Priority = Marker.PriorityEnum.Major;
            api.Change(marker);
            api.AddComments(marker, new List<Marker.Comment> { new Marker.TextComment("b@example.com", "raise by 200 mm") });

            string path = Path.Combine(workingFolder, "issues.bcfzip");
            var res = api.NewTaskExportFile().DoAsync(null, env, false, false, path).Result;
            Assert.True(res.resInfo.IsOk, res.resInfo.ToString());
            Assert.Equal(1, env.Exported);
            // The archive keeps each topic in a folder named by the marker's GUID, with its
            // markup.bcf inside.
            using (var zip = new ZipFile(path))
                Assert.NotNull(zip.GetEntry(marker.GUID + "/markup.bcf"));

            api.CloseProject();
            OpenNewProject("target");
            var imp = api.ImportFromBCF(env, path, new ProgressAsync(null, false));
            Assert.True(imp.Result.IsOk, imp.Result.ToString());
            Assert.Equal(1, imp.Stats.Created);
            Assert.Equal(0, imp.Stats.Rejected);
            Assert.Equal(1, env.Imported);

            api.GetAllLoaded(out var all);
            var copy = Assert.Single(all);
            // Importing makes a new marker with a GUID of its own. Its tags record that it came
            // from BCF and from which file name.
            Assert.NotEqual(marker.GUID, copy.GUID);
            Assert.Equal("Beam too low", copy.Title);
            Assert.Equal(Marker.StatusEnum.Solved, copy.Status);
            Assert.Equal(Marker.PriorityEnum.Major, copy.Priority);
            Assert.Contains("BCF", copy.Tags);
            Assert.Contains("issues.bcfzip", copy.Tags);
            var comment = Assert.Single(copy.Comments.OfType<Marker.TextComment>());
            Assert.Equal("raise by 200 mm", comment.Text);
            Assert.Equal("b@example.com", comment.Reporter);
            // Camera positions are floats, so they are compared within a tolerance of 0.001.
            Assert.True(Vector3.IsEquals(camera.Position, copy.Camera.Position, 0.001f));

            // A second import of the same file updates the issue it made instead of adding one.
            imp = api.ImportFromBCF(env, path, new ProgressAsync(null, false));
            // The second import matches the topic to the marker it already made, so Updated is 1
            // and the list still holds a single issue.
            Assert.Equal(1, imp.Stats.Updated);
            api.GetAllLoaded(out all);
            Assert.Single(all);
        }

        [Fact]
        public void ImportFromBcfReportsUnreadableFilesAndRejectsBadTopics()
        {
            var api = Marker.api;
            OpenNewProject("errors");
            var env = new HostEnv();

            // Both a missing file and a file that is not a zip fail the whole import with IOError,
            // rather than a count of rejected topics.
            Assert.Equal(Result.IOError, api.ImportFromBCF(env, Path.Combine(workingFolder, "missing.bcfzip"), new ProgressAsync(null, false)).Result.res);
            string notZip = Path.Combine(workingFolder, "text.bcfzip");
            File.WriteAllText(notZip, "this is not a zip");
            Assert.Equal(Result.IOError, api.ImportFromBCF(env, notZip, new ProgressAsync(null, false)).Result.res);

            // One topic with a markup that is not BCF XML, one folder whose name is not a topic Guid.
            string bad = Path.Combine(workingFolder, "bad.bcfzip");
            using (var zip = ZipFile.Create(bad))
            {
                zip.BeginUpdate();
                // This markup is cut off mid-tag under a valid Guid folder. With the non-Guid
                // folder added below, the test expects exactly one rejection and no created issue.
                zip.Add(new StringSource("<Markup><Topic"), Guid.NewGuid() + "/markup.bcf");
                zip.Add(new StringSource("<Markup/>"), "not-a-guid/markup.bcf");
                zip.CommitUpdate();
            }
            var imp = api.ImportFromBCF(env, bad, new ProgressAsync(null, false));
            Assert.True(imp.Result.IsOk);
            Assert.Equal(1, imp.Stats.Rejected);
            Assert.Equal(0, imp.Stats.Created);
            api.GetAllLoaded(out var all);
            Assert.Empty(all);
        }

        [Fact]
        public void ReimportWithNewTagsLeavesTheIssueAloneWithoutTheRightToEditTags()
        {
            var api = Marker.api;
            var env = new HostEnv();
            OpenNewProject("tags_source");
            Assert.True(api.Add(new Marker(new Marker.NewArgs { title = "Duct clash", reporter = "a@example.com" }), SMarkerOperation.Src.Regular));
            string path = Path.Combine(workingFolder, "round1.bcfzip");
            Assert.True(api.NewTaskExportFile().DoAsync(null, env, false, false, path).Result.resInfo.IsOk);
            api.CloseProject();

            // A shared project: the first import may do everything, the second one may not edit tags.
            var project = NewProject("tags_target", "bucket-tags");
            var reference = project.GetProjectReference();
            Assert.True(reference.IsCloudProject());
            Assert.True(api.OpenProject(reference, project).IsOk);
            // Rights(null) allows every operation, so the first import may create the issue with
            // its tags.
            api.SetPermissions(reference, Rights(null));
            Assert.Equal(1, api.ImportFromBCF(env, path, new ProgressAsync(null, false)).Stats.Created);

            api.SetPermissions(reference, Rights(Marker.OP.EditTags));
            string again = Path.Combine(workingFolder, "round2.bcfzip");
            // The copy carries a new file name, so re-importing it would add a new tag. With
            // EditTags denied, the whole topic is rejected and only the first file name stays in
            // the tags.
            File.Copy(path, again);
            var imp = api.ImportFromBCF(env, again, new ProgressAsync(null, false));
            Assert.Equal(1, imp.Stats.Rejected);
            api.GetAllLoaded(out var all);
            var issue = Assert.Single(all);
            Assert.Contains("round1.bcfzip", issue.Tags);
            Assert.DoesNotContain("round2.bcfzip", issue.Tags);
        }

        /// <summary>
        /// Builds one entry for each op value below Marker.OP.SIZE, with the index equal to the
        /// op's number. Only the denied op gets false for author, assigned and user. With null, the
        /// comparison i != null is always true, so every op is allowed.
        /// </summary>
        static SPermissions Rights(Marker.OP? denied)
        {
            var p = new SPermissions { ops = new List<SPermission>() };
            for (int i = 0; i < (int)Marker.OP.SIZE; i++)
            {
                bool allowed = i != (int?)denied;
                p.ops.Add(new SPermission { author = allowed, assigned = allowed, user = allowed });
            }
            return p;
        }

        class StringSource : IStaticDataSource
        {
            readonly string text;
            public StringSource(string text) { this.text = text; }
            /// <summary>
            /// Each call returns a new stream over the UTF-8 bytes, so the zip library can read the
            /// entry's content when the update is committed.
            /// </summary>
            public Stream GetSource() { return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)); }
        }
    }
}

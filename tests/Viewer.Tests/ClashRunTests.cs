using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evvirel.Clashes;
using UnityEngine;
using Xunit;
using Search = ralveto.Project.Props5.Search;

namespace Viewer.Tests
{
    /// <summary>
    /// Clash detection's run, in-process on the viewer started in this process (StartedViewer). A clash test is
    /// made, run and synced only for a cloud project with the licence's clash add-on (ClashTests: the clashes API refuses
    /// a project made here, and the cloud stand-in grants no licence), so the test starts behind it, at the scene's run
    /// as ClashesTestResult.Run calls it (SceneBuilder.Instance.TreeModel.RunClashesTestAsync with the test's
    /// customization): on the export core's project with the walls' geometry (ViewerProject.Create with geometry) and a
    /// fourth wall, 2 m high, lying inside the thickness of the first two (crossing: true), opened as at start. Search set
    /// A: the walls 2000 high (wall 4); B: the walls 3000 high (walls 1, 2, 3), each a property condition saved as the
    /// search sets window saves a set. The walls in the scene (feet, y up): wall i from (2i, 0, 0) m to (2i + 1, 3, 0.2) m,
    /// wall 4 from (0.5, 0.5, 0.05) m to (2.5, 2.5, 0.15) m.
    /// </summary>
    [Collection("StartedViewer")]
    public class ClashRunTests : IDisposable
    {
        const float Feet = 1 / 0.3048f;
        readonly bool consolidated = config.StartupSettings.IsBinaryConsolidated, readOnly = LoadedProject.LoadedProjectIsReadOnly;
        static SceneBuilder.ITreeModel Model => SceneBuilder.Instance.TreeModel;
        readonly string folder, file;
        readonly ralveto.Project writable;

        public ClashRunTests(StartedViewer viewer)
        {
            // made in the viewer's working folder of this process (its temporary path was read before StartedViewer gave it
            // its own): the markers' database, the search sets' store, is kept in the project's folder there
            var home = Path.GetFullPath(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, "..", "..", ".."));
            Assert.Equal(Path.GetFullPath(ralveto.Utils.GlobalConfig.WorkingFolder), Path.GetFullPath(ViewerProject.WorkingFolder(home)));
            folder = "clashes-" + Guid.NewGuid().ToString("N");
            file = ViewerProject.Create(home, folder, geometry: true, crossing: true);
            StartedViewer.Open(folder, file);
            StartedViewer.Frames(10);
            // the project's issues and search sets API on the project opened writable, as Markers2.OpenProject opens it for a
            // signed-in user of a non-consolidated install (through the local service); a consolidated install opens the
            // project and its API read-only, and the search sets window saves no set
            writable = ralveto.Project.Open(file);
            Assert.True(vim.Marker.api.OpenProject(projectReference: writable.GetProjectReference(), project: writable, enable_events: true, is_read_only: false).IsOk);
        }

        public void Dispose()
        {
            LoadedProject.Close(true);
            vim.Marker.api.CloseProject();
            writable.Dispose();
            LoadedProject.LoadedProjectIsReadOnly = readOnly;
            config.StartupSettings.IsBinaryConsolidated = consolidated;
            config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
            Directory.Delete(Path.Combine(Path.GetDirectoryName(file), folder), true);
            File.Delete(file);
        }

        // The run between search set A (Height = 2000: wall 4) and B (Height = 3000: walls 1, 2, 3): wall 4 clashes with
        // walls 1 and 2, which it crosses, and not with wall 3 (beside it, apart); each pair's centre is where the two
        // meet (the plane x = 1 m of wall 1's end, x = 2 m of wall 2's start, within wall 4's height and thickness).
        // Named as the test's grouping names a group (makeGroupName: geometry A's name, a text, geometry B's name), each becomes an
        // issue's clash item.
        [Fact]
        public void CrossingWallsClashBetweenTwoSearchSets()
        {
            var height = AppearanceTests.Property("Dimensions", "Height");
            var custom = new SClashesTestCustomization
            {
                SearchSetsA = new List<SSearchSetRef> { SaveSearchSet("Low walls", height, "2000") },
                SearchSetsB = new List<SSearchSetRef> { SaveSearchSet("High walls", height, "3000") },
                // the export core types the category node as its elements, so the walls' first object is their category:
                // the rule's "collide within the first object" lets them clash with each other
                Rule = new SClashesTestRule { IsCollideInFirstObject = true },
            };
            var pairs = Run(custom, out var result).OrderBy(p => Model.GetEvvirelName(p.Geometry(true))).ToList();
            Assert.Equal(SceneBuilder.TreeModelResult.OK, result);
            Assert.Equal(new[] { "Wall 4" }, pairs.Select(p => Model.GetEvvirelName(p.Geometry(false))).Distinct());
            Assert.Equal(new[] { "Wall 1", "Wall 2" }, pairs.Select(p => Model.GetEvvirelName(p.Geometry(true))));
            for (int i = 0; i < 2; i++)
            {
                var center = LoadedProject.Instance.bind3D.ConvertWorldToViewer(pairs[i].center) * (1 / Feet);
                Assert.True(Math.Abs(center.x - (i + 1)) < 0.01, center.ToString());
                Assert.True(center.y >= 0.49 && center.y <= 2.51 && center.z >= 0.049 && center.z <= 0.151, center.ToString());
            }

            var grouping = new SClashesTestGrouping
            {
                NameFormat = new List<SClashesNameFormatItem>
                {
                    new SClashesNameFormatItem { Key = 3 }, new SClashesNameFormatItem { Key = 0, Text = " x " }, new SClashesNameFormatItem { Key = 4 },
                },
            };
            var clashes = pairs.Select((p, n) => Clash(p, n + 1)).ToList();
            Assert.Equal(new[] { "Wall 4 x Wall 1", "Wall 4 x Wall 2" }, clashes.Select(c => GroupName(c, grouping)));
            // the issue made from the second clash holds its objects: the geometry ids of walls 4 and 2 in the part
            var item = clashes[1].NewRClashItem(true);
            Assert.Equal(2, item.Number);
            Assert.True(pairs[1].GetEvvirelIDs(true, out long bindB, out long wall2, out _));
            Assert.Equal((ulong)bindB, item.sceneBindUniqueIdB);
            Assert.Equal((ulong)wall2, item.geometryB_evvirel_id);
            Assert.NotEqual(item.geometryA_evvirel_id, item.geometryB_evvirel_id);
        }

        // A clash test with no search set on side B (a harmless mistake the test's editor lets through when a set is
        // removed): the scene's run reports an error and finds no pair.
        [Fact]
        public void ASideWithNoSearchSetFindsNoPair()
        {
            var height = AppearanceTests.Property("Dimensions", "Height");
            var custom = new SClashesTestCustomization
            {
                SearchSetsA = new List<SSearchSetRef> { SaveSearchSet("Low walls", height, "2000") },
                SearchSetsB = new List<SSearchSetRef>(),
                Rule = new SClashesTestRule { IsCollideInFirstObject = true },
            };
            Assert.Empty(Run(custom, out var result));
            Assert.Equal(SceneBuilder.TreeModelResult.UnexpectedError, result);
        }

        // The fixed right and front views (a 3D mouse's buttons) of the walls, a row along x and 0.2 m thick along z: the
        // camera stands at the distance where the visible box fits the screen across and up, filling one of them; looking
        // along -z its width is the row's length along x, looking along +x the walls' thickness along z.
        [Fact]
        public void TheRightAndFrontViewsFitTheWallsAcrossTheScreen()
        {
            var advanced = AdvancedCamera.Instance;
            var camera = advanced.controlledCamera;
            Assert.True(CameraHelper.GetVisibleObjectsAABB(out var min, out var max));
            var tanV = Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad / 2);
            var tanH = tanV * camera.aspect;
            float Fit(float width) => Mathf.Max(width / (2 * tanH), (max.y - min.y) / (2 * tanV));

            CameraHelper.Camera2Right(advanced);
            StartedViewer.Frames(2000, () => !advanced.IsFlyCoroutineRunning);
            Assert.Equal(Fit(max.x - min.x), camera.transform.position.z - max.z, 1);
            CameraHelper.Camera2Front(advanced);
            StartedViewer.Frames(2000, () => !advanced.IsFlyCoroutineRunning);
            Assert.Equal(Fit(max.z - min.z), min.x - camera.transform.position.x, 1);
        }

        // The clash a found pair becomes (as the run's accumulator makes it from the pair's ids), its number n.
        static ClashesAPI.Clash Clash(SceneBuilder.ClashesPair pair, int n)
        {
            Assert.True(pair.GetEvvirelIDs(false, out long bindA, out long geometryA, out long firstA));
            Assert.True(pair.GetEvvirelIDs(true, out long bindB, out long geometryB, out long firstB));
            return new ClashesAPI.Clash(new SClash
            {
                GUID = Guid.NewGuid(), Name = pair.Name, Number = n,
                sceneBindUniqueIdA = (ulong)bindA, geometryA_evvirel_id = (ulong)geometryA, firstObjectA_evvirel_id = (ulong)firstA,
                sceneBindUniqueIdB = (ulong)bindB, geometryB_evvirel_id = (ulong)geometryB, firstObjectB_evvirel_id = (ulong)firstB,
            }) { IsClashing = true };
        }

        // The name the test's grouping gives a group led by the clash (ClashesAPI's makeGroupName).
        static string GroupName(ClashesAPI.Clash clash, SClashesTestGrouping grouping)
        {
            var make = typeof(ClashesAPI.ClashesTestResult).GetMethod("makeGroupName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var (info, name) = AppearanceTests.Pump((System.Threading.Tasks.Task<(amazon.lib.ResultInfo, string)>)make.Invoke(null, new object[] { new List<ClashesAPI.Clash> { clash }, grouping }));
            Assert.True(info.IsOk);
            return name;
        }

        // The scene's run of the clash test (as RunTestOperation.run calls it), the found pairs.
        static List<SceneBuilder.ClashesPair> Run(SClashesTestCustomization custom, out SceneBuilder.TreeModelResult result)
        {
            var pairs = new ConcurrentQueue<SceneBuilder.ClashesPair>();
            var run = Model.RunClashesTestAsync(new SceneBuilder.TreeModelCancelToken(), custom, new ClashesAPI.ProgressData("Low x High"), pair =>
            {
                pairs.Enqueue(pair);
                return true;
            });
            result = AppearanceTests.Pump(run);
            return pairs.ToList();
        }

        // A search set of the property's value (equals), saved as the search sets window saves a new set (its conditions
        // prepared by the tree model, then added to the project's search sets); its reference as a clash test keeps it.
        static SSearchSetRef SaveSearchSet(string name, PropertyConditionData property, string value)
        {
            var data = property.Clone();
            data.Operation = OpData.SupportedOperations[OpData.GetOpSetByValueType(data.Property.ValueType)].Single(o => o.Test == Search.PropertyCondition.TestEnum.equals);
            data.Values = new List<ValueData> { new ValueData(value, data.Property.ValueType) };
            var condition = HelperV5.CreateConditionToken(HelperV5.CreatePropertyCondition(data, HelperV5.GetDefaultPropertyConditionFlags()));
            var set = new Search.Set(false, Search.Set.ResolutionEnum.Any, new List<Search.Set.Token> { condition });
            var mss = new vim.MarkerSearchSet(vim.MarkerSearchSet.NodeRole.Node, name);
            SceneBuilder.TreeModelResult? prepared = null;
            Model.RequestPrepareForSave(mss, set, r => prepared = r);
            StartedViewer.Frames(2000, () => prepared != null);
            Assert.Equal(SceneBuilder.TreeModelResult.OK, prepared);
            Assert.True(vim.Marker.api.SearchSets.Add(new List<vim.MarkerSearchSet> { mss }).IsOk); // as SSet.DataBridge.AddSearchSets
            return new SSearchSetRef { GUID = mss.GUID, path = new List<string> { name } };
        }
    }
}

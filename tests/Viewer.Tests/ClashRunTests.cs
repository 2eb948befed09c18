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
    /// Clash detection's run (issue 21), in-process on the viewer started in this process (StartedViewer). A clash test is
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
            config.StartupSettings.IsBinaryConsolidated = true;
            config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.Mode3d;
            Assert.True(aux.Singleton<ProjectOpener>.Instance.Open(folder, new ralveto.ProjectReference(aux.ProjectHelper.ToACanonicalForm(file))));
            StartedViewer.Frames(3000, () => LoadedProject.Instance != null && SceneLoader.Instance.SceneState == SceneLoader.StateEnum.Loaded);
            Assert.Equal(SceneLoader.StateEnum.Loaded, SceneLoader.Instance.SceneState);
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
            writable.Dispose();
            LoadedProject.LoadedProjectIsReadOnly = readOnly;
            config.StartupSettings.IsBinaryConsolidated = consolidated;
            config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
            Directory.Delete(Path.Combine(Path.GetDirectoryName(file), folder), true);
            File.Delete(file);
        }

        [Fact]
        public void CrossingWallsClashBetweenTwoSearchSets()
        {
            var height = AppearanceTests.Property("Dimensions", "Height");
            var custom = new SClashesTestCustomization
            {
                SearchSetsA = new List<SSearchSetRef> { SaveSearchSet("Low walls", height, "2000") },
                SearchSetsB = new List<SSearchSetRef> { SaveSearchSet("High walls", height, "3000") },
            };
            var pairs = Run(custom, out var result);
            Assert.Equal(SceneBuilder.TreeModelResult.OK, result);
            foreach (var pair in pairs)
                Console.WriteLine($"PAIR {pair.Name} {Model.GetEvvirelName(pair.FirstObject(false))} {Model.GetEvvirelName(pair.FirstObject(true))} center {pair.center} contacts {pair.NumContacts} {string.Join(" ", pair.contacts ?? new List<vim.Vector3d>())}");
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
            Console.WriteLine("PREF " + StartedViewer.Field(vim.Marker.api, "projectReference"));
            var rr = vim.Marker.api.SearchSets.Add(new List<vim.MarkerSearchSet> { mss });
            Console.WriteLine("PROTO " + mss.GUID + " " + mss.ParentGUID + " ADD " + rr.res + " " + rr.info + " " + rr.ex);
            return new SSearchSetRef { GUID = mss.GUID, path = new List<string> { name } };
        }
    }
}

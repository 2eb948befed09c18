using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AppProfiler;
using UnityEngine;
using Xunit;
using EntityID = ralveto.Project.Props5.EntityID;
using Search = ralveto.Project.Props5.Search;

namespace Viewer.Tests
{
    /// <summary>
    /// Views: an appearance profile colours the walls of a project the export core made by their property
    /// values. In-process in the viewer started in this process (StartedViewer): the project opened as at start
    /// (ProjectOpener.Open, its 3D scene loaded), the rules made in the appearance profiler (AppearanceProfilerController)
    /// and applied by its Apply, the colours read back from the scene parts' objects (the tree model's ColorsSetAsync).
    /// </summary>
    [Collection("StartedViewer")]
    public class AppearanceTests : IDisposable
    {
        // even reds: the viewer keeps a flag in the red channel's lowest bit of an object's colour
        static readonly Color32 Red = new Color32(200, 0, 0, 255), Green = new Color32(0, 200, 0, 255);

        readonly StartedViewer viewer;
        readonly bool consolidated = config.StartupSettings.IsBinaryConsolidated, readOnly = LoadedProject.LoadedProjectIsReadOnly;

        public AppearanceTests(StartedViewer viewer)
        {
            this.viewer = viewer;
        }

        public void Dispose()
        {
            LoadedProject.Close(true); // the scene's close also empties the profiler's rules
            LoadedProject.LoadedProjectIsReadOnly = readOnly;
            config.StartupSettings.IsBinaryConsolidated = consolidated;
            config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
        }

        // A profile of two rules on the walls' Dimensions / Length, each a colour (Length = 2000 red, Length = 3000 green),
        // beside a new property-condition rule left without its property (the harmless mistake: Apply drops it): the
        // walls get their rule's colour, the wall no rule finds keeps its material's colour.
        [Fact]
        public void ProfileColoursTheWallsByTheirLength()
        {
            var walls = Open("appear");
            var controller = AppearanceProfilerController.Instance;

            // Add rule > Property condition: a rule with no property yet
            AddRule(aux.UserText.AP_PropertyCondition);
            var length = Property("Dimensions", "Length");
            // two rules by the property's values, as a search set's results hand them to the profiler in its edit mode
            controller.AddVisualOperations_WithBlockerUI(new List<SceneBuilder.VisualOperation>
            {
                Rule(length, "2000", Red),
                Rule(length, "3000", Green),
            }, true);
            var treeModel = SceneBuilder.Instance.TreeModel;
            StartedViewer.Frames(600, () => !treeModel.IsBusy && treeModel.GetVisualOperations().Count(v => v.Op == SceneBuilder.VisualOperationEnum.Color) == 2);

            // the tree model holds the two colour rules (the empty one dropped), the walls their colours
            var applied = treeModel.GetVisualOperations().Where(v => v.Op != SceneBuilder.VisualOperationEnum.None).ToList();
            Assert.Equal(new[] { Red, Green }, applied.Select(v => v.Color));
            var colours = Colours(walls);
            Assert.Equal(0, colours["Wall 1"].a); // no colour set: the material's
            Assert.Equal(Red, colours["Wall 2"]);
            Assert.Equal(Green, colours["Wall 3"]);
        }

        // The colour picker opened on transparent black (kept as given: black at brightness 1) and its brightness moved:
        // black has no place on the colour wheel but its centre, where the wheel's pointer then stands.
        [Fact]
        public void ColourPickerOnBlackPutsTheWheelPointerInItsCentre()
        {
            var screen = ui5.ColorPickerScreen.Instance;
            var picker = (ColorPickerController)StartedViewer.Field(screen, "pickerController");
            var pointer = (RectTransform)StartedViewer.Field(picker, "pickerElement");
            screen.Open(new Color32(0, 0, 0, 0), null, null, null);
            Assert.Equal(new Color(0, 0, 0, 0), picker.BaseColor);
            Assert.Equal(Vector2.zero, pointer.anchoredPosition);
            picker.Brightness = 0.5f;
            Assert.Equal(Vector2.zero, pointer.anchoredPosition);
            ((UnityEngine.UI.Button)StartedViewer.Field(screen, "cancelBtn")).onClick.Invoke();
        }

        // Opens the project (folder name) made by the export core, with one object a wall in its scene part, as
        // Platform.OpenPassedProject opens it at start; gives its walls' ids by name.
        Dictionary<string, EntityID> Open(string name)
        {
            var file = ViewerProject.Create(viewer.Home, name, processed: true);
            AddObjects(Path.Combine(Path.GetDirectoryName(file), name, ".scene", "scene1"));
            StartedViewer.Open(name, file, 1000);
            var treeModel = SceneBuilder.Instance.TreeModel;
            var walls = new Dictionary<string, EntityID>();
            var queue = new Queue<EntityID>(treeModel.GetChildren(EntityID.Empty));
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                if (ViewerProject.Walls.Contains(treeModel.GetEvvirelName(id)))
                    walls.Add(treeModel.GetEvvirelName(id), id);
                foreach (var child in treeModel.GetChildren(id))
                    queue.Enqueue(child);
            }
            Assert.Equal(3, walls.Count);
            return walls;
        }

        // The add-rule button of the profiler: its list, filled as the button opens it, and the option named so clicked.
        static void AddRule(string option)
        {
            var view = AppearanceProfilerViewer.Instance;
            ((Action)typeof(DropdownButton).GetField(nameof(DropdownButton.BeforeOpening), BindingFlags.Instance | BindingFlags.NonPublic).GetValue(view.buttonAddRule))();
            var presenters = (IEnumerable)typeof(AppProfiler.Dropdown).GetField("presenters", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(view.DropdownAddNewOperation);
            presenters.OfType<DropdownElementPresenter>().Single(p => p.Option.Name == option).Option.Invoke();
        }

        // The category and property as the condition pickers list them from the tree model.
        internal static PropertyConditionData Property(string category, string property)
        {
            var source = new PropertyConditionDataSource();
            var categories = new TaskCompletionSource<List<CategoryData>>();
            source.GetAllCategories((list, _) => categories.SetResult(list), new TreeModelCancelation());
            var categoryData = Pump(categories.Task).Single(c => c.Caption == category);
            var properties = new TaskCompletionSource<List<PropertyData>>();
            source.GetAllProperties(categoryData, (list, _) => properties.SetResult(list), new TreeModelCancelation());
            return new PropertyConditionData { Category = categoryData, Property = Pump(properties.Task).Single(p => p.Caption == property) };
        }

        // A colour rule on the property's value as the profiler's property-condition rule makes it (its condition a set of
        // one condition token), its "elements only" off: the export core's category node is typed as its elements (node type
        // Revit), so the first objects below the model are the category, and elements only would find no wall.
        static SceneBuilder.VisualOperation Rule(PropertyConditionData property, string value, Color32 colour)
        {
            var data = property.Clone();
            data.Operation = OpData.SupportedOperations[OpData.GetOpSetByValueType(data.Property.ValueType)].Single(o => o.Test == Search.PropertyCondition.TestEnum.equals);
            data.Values = new List<ValueData> { new ValueData(value, data.Property.ValueType) };
            var condition = HelperV5.CreatePropertyCondition(data, HelperV5.GetDefaultPropertyConditionFlags());
            var set = HelperV5.GetSetConditionFromTokens(new List<Search.Set.Token> { HelperV5.CreateConditionToken(condition) }, false, Search.Set.ResolutionEnum.Any);
            return SceneBuilder.VisualOperation.SafeCreate(new SceneBuilder.SmartSelection(Search.SmartSelectionCondition.ModeEnum.Selected, new List<Search.Condition> { set }),
                SceneBuilder.VisualOpData.CreateColor(colour));
        }

        // The walls' colours where the viewer keeps them (its scene parts' objects), by wall name.
        static Dictionary<string, Color32> Colours(Dictionary<string, EntityID> walls)
        {
            var (result, colours) = Pump(SceneBuilder.Instance.TreeModel.ColorsSetAsync(walls.Values.ToList(), new SceneBuilder.TreeModelCancelToken(), 0));
            Assert.Equal(SceneBuilder.TreeModelResult.OK, result);
            return walls.ToDictionary(w => w.Key, w => colours[w.Value]);
        }

        // What the scene processor gives the part beside its empty tree: one object a wall (no leaf in the tree: tree_index -1) (its props' EntityObject rows:
        // walls 2, 3, 4 in the part's hierarchy), one fragment, one material (the walls' grey), in a blob beside the part's
        // scene definition.
        static void AddObjects(string folder)
        {
            var definitionFile = Directory.GetFiles(folder).Where(f => !f.EndsWith(".db")).OrderByDescending(f => new FileInfo(f).Length == 56 ? 0 : 1).First();
            vim.Scene3Def definition;
            using (var stream = File.OpenRead(definitionFile))
                definition = vim.Scene3Def.Deserialize(stream);
            Assert.Single(definition.trees);
            var blob = new MemoryStream();
            for (int i = 0; i < 3; i++)
                ViewerProject.Write(blob, new vim.Object3Def { tree_index = -1, fragment_index = 0, fragment_count = 1 });
            long materials = blob.Length;
            ViewerProject.Write(blob, new vim.Material3Def { diffuse = new vim.Color { r = 0.7f, g = 0.7f, b = 0.7f, a = 1 } });
            long fragments = blob.Length;
            ViewerProject.Write(blob, new vim.Fragment3Def { material_index = 0 });
            File.WriteAllBytes(Path.Combine(folder, "objects"), blob.ToArray());
            definition.blobs.Add(new vim.BlobDef { path = "objects" });
            int index = definition.blobs.Count - 1;
            definition.objs.Add(new vim.Storage3Def { blob_index = index, offset = 0, lenght = materials, items_count = 3 });
            definition.materials.Add(new vim.Storage3Def { blob_index = index, offset = materials, lenght = fragments - materials, items_count = 1 });
            definition.fragments.Add(new vim.Storage3Def { blob_index = index, offset = fragments, lenght = blob.Length - fragments, items_count = 1 });
            using (var stream = File.Create(definitionFile))
                vim.Scene3Def.Serialize(stream, definition);
            using (var db = new SQLite.SQLiteConnection(Directory.GetFiles(folder, "*.db").Single()))
                for (int i = 0; i < 3; i++)
                    db.Insert(new ralveto.db.EntityObject { entity_id = 2 + i, object_idx = i, object_count = 1 });
        }

        // The task's result, the viewer's frames running meanwhile (its answers come on the main thread's frames).
        internal static T Pump<T>(Task<T> task)
        {
            StartedViewer.Frames(2000, () => task.IsCompleted);
            return task.Result;
        }
    }
}

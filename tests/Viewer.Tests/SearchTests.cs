using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;
using Condition = ralveto.Project.Props5.Search.Condition;
using PropertyCondition = ralveto.Project.Props5.Search.PropertyCondition;

namespace Viewer.Tests
{
    /// <summary>
    /// Search and properties through the viewer's own classes, on a project the export core made
    /// (ViewerProject). The project is opened as ProjectOpener opens it for the scene: the revision, the user
    /// properties, then SceneBuilder.Open (the tree model
    /// over the model's properties). The walls' own properties lie in the scene part, whose properties the tree model
    /// gets only when LoadScene loads the part (not here): the search runs over the model's items.
    /// </summary>
    [Collection("StartedViewer")]
    public class SearchTests : IClassFixture<SearchTests.OpenedProject>
    {
        // One opened project for the tests of this class (SceneBuilder and the marker store are the viewer's one each).
        public class OpenedProject : IDisposable
        {
            readonly string home = ViewerProcess.NewHome();
            readonly ralveto.Project project;
            readonly SceneBuilder sceneBuilder = new SceneBuilder(), viewers = SceneBuilder.Instance;

            public OpenedProject()
            {
                // the scene objects the tree model's notifications reach (the Player's scene has them; no window is loaded here)
                if (UnityEngine.Object.FindObjectOfType<NetworkControl>(true) == null)
                {
                    var go = new UnityEngine.GameObject("NetworkControl");
                    go.SetActive(false); // not started: no session here
                    go.AddComponent<NetworkControl>();
                }
                // the scene's DynamicUI root and its window list, as the Player makes them: the windows the viewer's
                // classes load on demand are blank placeholders
                if (UnityEngine.Object.FindObjectOfType<DynamicUI>(true) == null)
                {
                    var scene = typeof(Player.ViewerScene);
                    scene.GetField("viewer", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, typeof(DynamicUI).Assembly);
                    var dynamicUI = new UnityEngine.GameObject("DynamicUI", typeof(DynamicUI));
                    scene.GetMethod("FillDynamicWindows", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { dynamicUI, new UnityEngine.GameObject("UI").transform });
                }
                project = ralveto.Project.Open(ViewerProject.Create(home));
                // ProjectOpener.selectRevison(project, -1): the last viewer revision, else a new one
                typeof(ProjectOpener).GetMethod("selectRevison", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { project, -1 });
                project.UserProps.Open(project, SQLiteIcu.ActionInit, false);
                Assert.True(sceneBuilder.Open(project).IsOk);
                // LoadScene makes the opened builder the viewer's SceneBuilder.Instance once its 3D root exists
                typeof(SceneBuilder).GetProperty(nameof(SceneBuilder.Instance)).SetValue(null, sceneBuilder);
            }

            public void Dispose()
            {
                project.Dispose();
                typeof(SceneBuilder).GetProperty(nameof(SceneBuilder.Instance)).SetValue(null, viewers); // the started viewer's own again
            }
        }

        // Find items: the category and property as the condition pickers load them from the tree model, the
        // condition as the condition editor makes it; the found items are the tree model's selection.
        [Fact]
        public async Task FindItemsByPropertyCondition()
        {
            var source = new PropertyConditionDataSource();
            var item = (await Answer<List<CategoryData>>(done => source.GetAllCategories((list, _) => done(list), new TreeModelCancelation()))).Single(c => c.Caption == "Item");
            var name = (await Answer<List<PropertyData>>(done => source.GetAllProperties(item, (list, _) => done(list), new TreeModelCancelation()))).Single(p => p.Caption == "Name");

            Assert.Equal(new[] { "Model" }, await Found(Condition(item, name, PropertyCondition.TestEnum.prop, null)));
            // a value-free operation with no value list at all (the condition data's default) makes the same condition
            var noValues = new PropertyConditionData { Category = item, Property = name, Operation = OpData.SupportedOperations[OpData.GetOpSetByValueType(name.ValueType)].Single(o => o.Test == PropertyCondition.TestEnum.prop) };
            Assert.Equal(new[] { "Model" }, await Found(Set(HelperV5.CreateConditionToken(HelperV5.CreatePropertyCondition(noValues, default(PropertyCondition.FlagsEnum))))));
            Assert.Empty(await Found(Condition(item, name, PropertyCondition.TestEnum.no_prop, null)));
            Assert.Equal(new[] { "Model" }, await Found(Condition(item, name, PropertyCondition.TestEnum.equals, "Model")));
            Assert.Empty(await Found(Condition(item, name, PropertyCondition.TestEnum.equals, "Wall 1")));
            Assert.Equal(new[] { "Model" }, await Found(Condition(item, name, PropertyCondition.TestEnum.wildcard, "M*l")));
            // a set with no condition finds nothing (the search core gives its empty expression an empty operand)
            Assert.Empty(await Found(Set()));
        }

        // A custom property: made in a new category (the custom properties screen's create mode), its value set on the
        // found item, read back by the property loaders and found by a condition on it.
        [Fact]
        public async Task CustomPropertyWrittenAndFound()
        {
            var item = new CategoryData(new PropertyCondition.NameType("LcOaNode", "Item"));
            var custom = new CategoryData(new PropertyCondition.NameType(CategoryData.NewCategoryInternalName, "Custom"));
            Assert.True(UserProps.DataUtil.TryCreateNewProperty(new BasePropertyData("Fire rating", custom), ralveto.db.AttribBase.ValueType.DisplayString, out string error), error);
            var category = UserProps.DataUtil.LoadCategories(out error).Single(c => c.Caption == "Custom");
            var rating = (PropertyData)UserProps.DataUtil.LoadProperties(category, out error).Single(p => p.Caption == "Fire rating");
            var treeModel = SceneBuilder.Instance.TreeModel;
            await treeModel.SetIsSelectedAsync(Condition(item, null, PropertyCondition.TestEnum.attrib, null));
            var model = new List<ralveto.Project.Props5.EntityID>();
            treeModel.GetAllSelected(model);
            Assert.True(UserProps.DataUtil.TrySetPropertyValueForItems(model, rating, new ValueData("EI 60", ralveto.db.AttribBase.ValueType.DisplayString), out error), error);
            Assert.Equal(new[] { "Model" }, await Found(Condition(category, rating, PropertyCondition.TestEnum.equals, "EI 60")));
            Assert.Empty(await Found(Condition(category, rating, PropertyCondition.TestEnum.equals, "EI 90")));
        }

        // Full-text search: opening a project from the start (the README's start, the project in installer.config)
        // makes the project's full-text index (fts.FtsWrapper) in the viewer's cache folder.
        [Fact]
        public void OpeningAProjectMakesItsFullTextIndex()
        {
            var home = ViewerProcess.NewHome();
            ViewerProject.Create(home);
            var output = ViewerProject.Run(ViewerProject.Install(home), "wait 90; quit", home);

            ViewerProcess.AssertInOrder(output, "project.OpenLocal:", "Logic changes state: PROGRESS_SCREEN => SCENE_SCREEN");
            Assert.DoesNotContain("Unable create cache database file", output);
            Assert.Single(Directory.GetFiles(Path.Combine(ViewerProject.WorkingFolder(home), ".cache"), "*.db"));
            Directory.Delete(home, true);
        }

        static Condition Condition(CategoryData category, PropertyData property, PropertyCondition.TestEnum test, string value)
        {
            var data = new PropertyConditionData
            {
                Category = category,
                Property = property,
                Operation = OpData.SupportedOperations[property == null ? OpSet.CategoryDefinedOnly : OpData.GetOpSetByValueType(property.ValueType)].Single(o => o.Test == test),
                Values = value == null ? new List<ValueData>() : new List<ValueData> { new ValueData(value, property.ValueType) },
            };
            return Set(HelperV5.CreateConditionToken(HelperV5.CreatePropertyCondition(data, default(PropertyCondition.FlagsEnum))));
        }

        static Condition Set(params ralveto.Project.Props5.Search.Set.Token[] tokens)
        {
            return HelperV5.GetSetConditionFromTokens(tokens.ToList(), false, ralveto.Project.Props5.Search.Set.ResolutionEnum.Any);
        }

        async Task<string[]> Found(Condition condition)
        {
            var treeModel = SceneBuilder.Instance.TreeModel;
            Assert.Equal(SceneBuilder.TreeModelResult.OK, await treeModel.SetIsSelectedAsync(condition));
            var selected = new List<ralveto.Project.Props5.EntityID>();
            treeModel.GetAllSelected(selected);
            return selected.Select(e => treeModel.GetEvvirelName(e)).OrderBy(n => n).ToArray();
        }

        static Task<T> Answer<T>(Action<Action<T>> request)
        {
            var answer = new TaskCompletionSource<T>();
            request(answer.SetResult);
            return answer.Task;
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The objects tree's rows clicked by the host from the start (the Player's `click A/B/C`, a control by its path of
    /// GameObject names). Each row of the tree is a copy of its list builder's row prefab (itemPrefabMain(Clone)) with the
    /// same controls (areaButton, expandBtn, ...), so a path names the buttons of the first row (the tree's top node) and of
    /// no other: a wall's own row can't be named.
    /// </summary>
    [Collection("StartedViewer")]
    public class TreeRowTests
    {
        // On the project with the walls' geometry, in the scene screen: the tree shown (the left toolbar's tree toggle), the
        // bottom toolbar's hide with nothing selected hides nothing (its operation's selection is empty); the first row's
        // area clicked selects its node (one entity), and hide then hides it: the viewpoint saved after each hide holds the scene's visual operations
        // (VisualOperationEnum 1 Hide, with the selection it was applied to).
        [Fact]
        public void TreesFirstRowClickedByTheHostIsSelectedAndHiddenFromTheToolbar()
        {
            var home = ViewerProcess.NewHome();
            var file = ViewerProject.Create(home, geometry: true);
            var output = ViewerProject.Run(ViewerProject.Install(home),
                "wait 200; click nextButton; wait 30; click selectionTreeToggleBtn; wait 30; click hide; wait 20; click newViewpoint; wait 20; " +
                "click itemPrefabMain(Clone)/areaButton; wait 20; click hide; wait 20; click newViewpoint; wait 20; quit",
                home, "afterLoadingSceneMode=Mode3d");

            ViewerProcess.AssertInOrder(output,
                "Logic changes state: SELECT_NAVIGATION_MODE_SCREEN => SCENE_SCREEN",
                "Player: click selectionTreeToggleBtn",
                "Applied viewpoint will be changed: '' => 'Viewpoint'",
                "Player: click itemPrefabMain(Clone)/areaButton",
                "Applied viewpoint will be changed: 'Viewpoint' => 'Viewpoint.1'",
                "ApplicationQuit: Platform");
            using (var project = ralveto.Project.Open(file))
            {
                var ops = project.GetViewPoints().OrderBy(v => string.Join("/", v.path))
                    .Select(v => v.LoadRawData5().visualOperations ?? new List<vim.SearchProto.VisualOperation>()).ToArray();
                Assert.Equal(2, ops.Length);
                // the hide before: over an empty selection; after the row's click: over its one entity
                Assert.All(ops[0].Where(o => o.op == 1), o => Assert.Empty(o.selection.items));
                Assert.Contains(ops[1], o => o.op == 1 && o.selection.items.Count == 1 && o.selection.items[0].selection_cond?.storage_slot?.count == 1);
            }
            System.IO.Directory.Delete(home, true);
        }

        // The rooms list before a scene is loaded (no scene root: no rooms yet), its Levels view picked from the data type
        // combobox; the always-present Current floor node clicked (RoomsController: a node that is not a room selects its
        // level) shows that floor, with no rooms.
        [Fact]
        public void CurrentFloorPickedInTheLevelsViewBeforeASceneIsLoadedHasNoRooms()
        {
            var scene = Scene.vimRoot;
            var dataType = UnityEngine.PlayerPrefs.GetInt("rooms.filter", 0);
            Scene.vimRoot = null; // (a project opened and closed before leaves its scene root behind)
            try
            {
                var rooms = new RoomsModel { DataType = RoomsModel.DataTypeEnum.Levels };
                Assert.False(rooms.IsRoom(RoomsModel.CurrentLevelNodeId));
                rooms.SelectedLevel = rooms.GetLevel(RoomsModel.CurrentLevelNodeId);
                Assert.Same(rooms.CurrentLevel, rooms.SelectedLevel);
                Assert.Equal(0, rooms.TotalElementCount);
            }
            finally
            {
                Scene.vimRoot = scene;
                UnityEngine.PlayerPrefs.SetInt("rooms.filter", dataType);
            }
        }

        // A description row made without its optional expand button (a row whose text never needs expanding): Set gives
        // it its key and value, and the unclipped value leaves the row at the height it started with.
        [Fact]
        public void ADescriptionRowWithoutAnExpandButtonTakesItsValues()
        {
            var go = new UnityEngine.GameObject("DescriptionRow");
            go.SetActive(false);
            go.AddComponent<iGUI.iGUIContainer>();
            var row = go.AddComponent<DecriptionRow>();
            var key = go.AddComponent<ui.text.TextControl>();
            var value = go.AddComponent<ui.text.TextControl>();
            typeof(DecriptionRow).GetField("key", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(row, key);
            typeof(DecriptionRow).GetField("value", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(row, value);
            go.SetActive(true);
            try
            {
                row.Set("Material", "Concrete");
                Assert.Equal("Material", key.Value);
                Assert.Equal("Concrete", value.Value);
                Assert.True(row.Contains("concrete"));
                Assert.Equal(row.height, (float)StartedViewer.Field(row, "fullHeight"));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
            }
        }
    }
}

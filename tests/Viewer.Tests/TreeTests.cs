using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AppProfiler;
using PropsHelper;
using V50;
using Xunit;
using EntityID = ralveto.Project.Props5.EntityID;
using PropsData = PropsHelper.PropertyData;

namespace Viewer.Tests
{
    /// <summary>
    /// The 3D scene's jobs that need no picked geometry, in-process on the viewer started in this process
    /// (StartedViewer), on the export core's project opened as Platform.OpenPassedProject opens it (OpenTests): the
    /// objects tree (V50.ObjectsTree) driven as its rows' buttons drive it (the expand arrow, a click, a Ctrl-click, a
    /// right-click and its context menu, the empty area, the show-all button), the properties of the selected wall
    /// (PropertiesManager → PropertiesController → the scene screen's PropertiesFacade), undo/redo (V50.UndoRedo3D, as
    /// the bottom toolbar's buttons call it). The 3D panels (Panels3D) that host the tree are not made on the stand-in
    /// (the clash panel's blank filters fault in its constructor), so the tree's window is not shown and its rows are
    /// not laid out: the tests call the presenter where the rows' buttons call it.
    /// </summary>
    [Collection("StartedViewer")]
    public class TreeTests : IDisposable
    {
        readonly bool consolidated = config.StartupSettings.IsBinaryConsolidated, readOnly = LoadedProject.LoadedProjectIsReadOnly;
        readonly ObjectsTree tree = aux.LSingleton<ObjectsTree>.Instance;
        ObjectsTreeNodeRegular.IListener Rows => tree;
        static SceneBuilder.ITreeModel Model => SceneBuilder.Instance.TreeModel;
        static int opened;

        public TreeTests(StartedViewer viewer)
        {
            // a project of its own for each test (made again in the same folder the project would hold the model twice)
            var folder = "tree" + ++opened;
            var file = ViewerProject.Create(viewer.Home, folder, processed: true);
            StartedViewer.Open(folder, file);
            StartedViewer.Frames(10);
        }

        public void Dispose()
        {
            PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode)?.SetIsVisible(false);
            LoadedProject.Close(true);
            LoadedProject.LoadedProjectIsReadOnly = readOnly; // the close leaves change operations disabled
            config.StartupSettings.IsBinaryConsolidated = consolidated;
            config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
        }

        // A wall clicked in the objects tree is the scene's selection and its last interacted object; the properties
        // panel (the scene screen's facade, shown as ModeShowProperties shows it) loads the wall's properties from the
        // part's props DB. A Ctrl-click adds another wall, a Shift-click the rows between; a click on the tree's empty
        // area clears the selection (nothing selected, no properties). The context menu's focus on the selection (as the
        // row's double click focuses): with no geometry loaded (the StreamVIM stand-in decodes none) the selection has no
        // bounds and the camera is not moved.
        [Fact]
        public void WallSelectedInTheTreeShowsItsProperties()
        {
            var facade = PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode);
            facade.SetIsVisible(true);
            var walls = ExpandToWalls();

            Rows.Node_OnAreaClick(walls[1]);
            Assert.Equal(new[] { "Wall 2" }, Selected());
            Assert.Equal("Wall 2", Model.GetEvvirelName(Model.LastInteracted.Value));
            var props = Properties(DrawPropertiesMode.LastInteracted, "Wall 2");
            Assert.Contains(props, p => p.Category == "Identity" && p.Name == "Mark" && p.Value == "W2");
            Assert.Contains(props, p => p.Category == "Dimensions" && p.Name == "Length" && p.Value == "2000");

            Rows.Node_OnAreaClick(walls[2]);
            Assert.Equal(new[] { "Wall 3" }, Selected());
            Assert.Contains(Properties(DrawPropertiesMode.LastInteracted, "Wall 3"), p => p.Name == "Mark" && p.Value == "W3");

            // Ctrl-click: both walls; then Shift-click: the rows from the last clicked one (Wall 1) to Wall 3
            WithKey(UnityEngine.KeyCode.LeftControl, () => Rows.Node_OnAreaClick(walls[0]));
            Assert.Equal(new[] { "Wall 1", "Wall 3" }, Selected());
            WithKey(UnityEngine.KeyCode.LeftShift, () => Rows.Node_OnAreaClick(walls[2]));
            Assert.Equal(ViewerProject.Walls, Selected());

            // the context menu's focus on the selection: no bounds, the camera flies nowhere
            Menu(walls[0], aux.UserText.FocusOnObjects);
            Assert.False(Model.GetIsSelectedAABB(out _, out _));
            Assert.False(aux.Singleton<AdvancedCamera>.Instance.IsFlyCoroutineRunning);

            // the empty area below the rows: nothing selected, no properties
            View<UnityEngine.UI.Button>("scrollAreaButton").onClick.Invoke();
            Assert.Empty(Selected());
            Assert.Empty(Properties(DrawPropertiesMode.None));
        }

        // Hide and isolate from the tree's context menu, show all from its button, each undone and redone as the bottom
        // toolbar's undo and redo buttons do (UndoRedo3D); with nothing left to redo, redo changes nothing.
        [Fact]
        public void HideIsolateAndShowAllFromTheTreeAreUndone()
        {
            var walls = ExpandToWalls();
            var undo = UndoRedo3D.Instance;

            Rows.Node_OnAreaClick(walls[0]);
            Menu(walls[0], aux.UserText.VOP_Hide);
            Assert.Equal(new[] { true, false, false }, Hidden(walls));

            Rows.Node_OnAreaClick(walls[1]);
            Menu(walls[1], aux.UserText.VOP_Isolate);
            Assert.Equal(new[] { true, false, true }, Hidden(walls));

            View<UnityEngine.UI.Button>("showAllButton").onClick.Invoke();
            Settle();
            Assert.Equal(new[] { false, false, false }, Hidden(walls));

            Assert.True(undo.CanUndo.Value);
            Done(undo.Undo_WithBlockUI());
            Settle();
            Assert.Equal(new[] { true, false, true }, Hidden(walls));
            Done(undo.Undo_WithBlockUI());
            Settle();
            Assert.Equal(new[] { true, false, false }, Hidden(walls));
            Assert.True(undo.CanRedo.Value);
            Done(undo.Redo_WithBlockUI());
            Settle();
            Assert.Equal(new[] { true, false, true }, Hidden(walls));
            Done(undo.Redo_WithBlockUI());
            Settle();
            Assert.Equal(new[] { false, false, false }, Hidden(walls));

            // nothing left to redo: the redo does nothing
            Assert.False(undo.CanRedo.Value);
            Done(undo.Redo_WithBlockUI());
            Settle();
            Assert.Equal(new[] { false, false, false }, Hidden(walls));
        }

        // A zones set picked (as the zone picker's OK applies it: ProjectHelper.ShowProjectEvvirelZonePopup) leaves the
        // scene's zones out of date; show all from the tree's button brings them up to date first, then shows the walls,
        // and leaves the tree model free: the next hide from the context menu runs.
        [Fact]
        public void ShowAllAfterAZonesSetIsPickedLeavesTheTreeFreeForTheNextOperation()
        {
            var walls = ExpandToWalls();
            Rows.Node_OnAreaClick(walls[0]);
            Menu(walls[0], aux.UserText.VOP_Hide);
            Assert.Equal(new[] { true, false, false }, Hidden(walls));

            var settings = global::project.settings.VisualTabModelImpl.Instance;
            settings.Zones = new global::project.settings.ZonesModel { SearchSetRef = new ralveto.Project.Props5.Search.SetRef(Guid.NewGuid(), new List<string> { "Zones" }) };
            settings.ApplyChanges();
            Assert.True(SceneBuilder.Instance.IsRequiresUpdateZones);

            View<UnityEngine.UI.Button>("showAllButton").onClick.Invoke();
            // waited for off the frames: a frame's tree operation waits while the model is busy
            var free = System.Threading.SpinWait.SpinUntil(() => !Model.IsBusy, TimeSpan.FromSeconds(30));
            if (!free) // the stuck request ended here only so that the failure is reported (the close would wait for ever)
                Model.GetType().GetMethod("request_end", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Model, null);
            Assert.True(free, "the tree model is still busy after show all: its next operation would wait for ever");
            Settle();
            Assert.Equal(new[] { false, false, false }, Hidden(walls));

            Rows.Node_OnAreaClick(walls[1]);
            Menu(walls[1], aux.UserText.VOP_Hide);
            Assert.Equal(new[] { false, true, false }, Hidden(walls));
        }

        // The walls found by a search (Mark W1), then Ctrl-clicks in the tree: Wall 1 unselected and Wall 2 added. The
        // selection as the undo history keeps it (UndoRedo3D's SelectionChange: the search, then the clicked walls) and
        // applies it again after the tree's empty area cleared the selection: Wall 2 alone.
        [Fact]
        public void WallAddedAfterOneUnselectedFromASearchIsInTheKeptSelection()
        {
            var walls = ExpandToWalls();
            SelectMark("W1");
            WithKey(UnityEngine.KeyCode.LeftControl, () => Rows.Node_OnAreaClick(walls[0]));
            WithKey(UnityEngine.KeyCode.LeftControl, () => Rows.Node_OnAreaClick(walls[1]));
            Settle();
            Assert.Equal(new[] { "Wall 2" }, Selected());

            var kept = Model.GetCurrentSelection();
            View<UnityEngine.UI.Button>("scrollAreaButton").onClick.Invoke();
            Settle();
            Assert.Empty(Selected());
            Done(HelperV5.SetSelection_WithBlockUI("Apply seletion from undo-redo", GeneralHelper.CreateNN(kept).Value));
            Assert.Equal(new[] { "Wall 2" }, Selected());
        }

        // The rooms list in its Levels view with search on: a floor's rooms stored as B, A (not in name order); a room
        // picked in the scene (its entity's row) gives that room back, as the list's row shows and picks it.
        [Fact]
        public void RoomPickedInTheSearchedLevelsViewIsItsOwnRow()
        {
            var level = new SceneBuilder.LevelMem(EntityID.Empty, new vim.LevelDef { name = "Level 1", id = "7" });
            var b = new SceneBuilder.RoomData(new EntityID(1, 20, 0), "B", level, "2", null);
            var a = new SceneBuilder.RoomData(new EntityID(1, 10, 0), "A", level, "1", null);
            var map = (Dictionary<SceneBuilder.LevelMem, IReadOnlyList<SceneBuilder.RoomData>>)StartedViewer.Field(SceneBuilder.Instance, "levelToRoomsMap");
            map[level] = new[] { b, a };
            try
            {
                var rooms = new RoomsModel { IsSearchActive = true };
                // the Levels view over this floor, its node ids laid out as UpdateData lays them out
                typeof(RoomsModel).GetField("_dataType", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(rooms, RoomsModel.DataTypeEnum.Levels);
                typeof(RoomsModel).GetField("_orderedLevels", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(rooms, new[] { level });
                typeof(RoomsModel).GetMethod("FormDataCaches", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(rooms, null);
                Assert.Same(b, rooms.GetRoom(rooms.GetNodeIdForRoom(b.EntityId)));
                Assert.Same(a, rooms.GetRoom(rooms.GetNodeIdForRoom(a.EntityId)));
            }
            finally
            {
                map.Remove(level);
            }
        }

        // A text field (the tree's search field) focused in this frame is already a focused field for the keys typed into
        // it: the tree's arrow keys and the other hotkeys that ask UIHelper (ReusableData's anyInputFocused) leave them to
        // the field. (The started viewer's login field, which holds the focus, is let go for the frames before.)
        [Fact]
        public void FieldFocusedThisFrameCountsAsFocused()
        {
            var focused = false;
            Func<bool> field = () => focused;
            var login = ui.common.FocusManager.Instance.FocusedControl;
            ui.common.FocusManager.Instance.FocusedControl = null;
            UnityEngine.EventSystems.EventSystem.IsExternalInputFieldFocusedCallback += field;
            try
            {
                StartedViewer.Frames(2);
                focused = true;
                Assert.True(UIHelper.IsSomeInputFieldFocusedLastTwoFrames);
            }
            finally
            {
                UnityEngine.EventSystems.EventSystem.IsExternalInputFieldFocusedCallback -= field;
                ui.common.FocusManager.Instance.FocusedControl = login;
            }
        }

        // The tree's rows from the model down to the walls, each folder opened by its expand arrow (the model's one
        // child, its scene part, opens with it).
        List<ObjectsTreeNodeRegular> ExpandToWalls()
        {
            var root = (ObjectsTreeNodeRegular)typeof(ObjectsTree).GetField("root", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tree);
            var model = root.children.Single();
            Assert.Equal("Model", model.NormeraName);
            Rows.Node_OnToggleExpandClick(model);
            var category = model.children.Single().children.Single();
            Assert.Equal("Walls", category.NormeraName);
            Rows.Node_OnToggleExpandClick(category);
            Assert.Equal(ViewerProject.Walls, category.children.Select(c => c.NormeraName));
            return category.children;
        }

        // The walls whose Mark is the value, selected as the properties' find-same search selects them (HelperV5.FindSameProps:
        // a set condition of its tokens, handed to the tree model's SetIsSelectedAsync).
        static void SelectMark(string mark)
        {
            var data = AppearanceTests.Property("Identity", "Mark").Clone();
            data.Operation = OpData.SupportedOperations[OpData.GetOpSetByValueType(data.Property.ValueType)].Single(o => o.Test == ralveto.Project.Props5.Search.PropertyCondition.TestEnum.equals);
            data.Values = new List<ValueData> { new ValueData(mark, data.Property.ValueType) };
            var token = HelperV5.CreateConditionToken(HelperV5.CreatePropertyCondition(data, HelperV5.GetDefaultPropertyConditionFlags()));
            var condition = HelperV5.GetSetConditionFromTokens(new List<ralveto.Project.Props5.Search.Set.Token> { token }, false, ralveto.Project.Props5.Search.Set.ResolutionEnum.Any);
            Done(Model.SetIsSelectedAsync(condition));
            Assert.Equal(new[] { "Wall " + mark.Substring(1) }, Selected());
        }

        // a click with the key held (the host's key state, as InputHelper reads it)
        static void WithKey(UnityEngine.KeyCode key, Action click)
        {
            UnityEngine.StandIn.HostInput.Press(key);
            StartedViewer.Frames(1);
            try { click(); }
            finally { UnityEngine.StandIn.HostInput.Release(key); StartedViewer.Frames(1); }
        }

        internal static string[] Selected()
        {
            var selected = new List<EntityID>();
            Model.GetAllSelected(selected);
            return selected.Select(e => Model.GetEvvirelName(e)).OrderBy(n => n).ToArray();
        }

        static bool[] Hidden(List<ObjectsTreeNodeRegular> walls)
        {
            return walls.Select(w => Model.GetIsHiden(w.entityId)).ToArray();
        }

        // The properties the controller hands its facades, once they are in the given mode (loaded on the frames' ticks).
        internal static List<PropsData> Properties(DrawPropertiesMode mode, string name = null)
        {
            var controller = PropertiesController.Instance;
            var list = (List<PropsData>)typeof(PropertiesController).GetField("properties", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
            StartedViewer.Frames(300, () => controller.propDrawMode == mode && (name == null || list.Any(p => p.Name == "Name" && p.Value == name)));
            Assert.Equal(mode, controller.propDrawMode);
            return list.ToList();
        }

        // The context menu of a row (its right click), then the menu's option of that name.
        void Menu(ObjectsTreeNodeRegular row, string option)
        {
            Rows.Node_OnAreaRightClick(row);
            var options = (List<DropdownOptions>)typeof(ObjectsTree).GetField("contextMenuOptions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tree);
            options.Single(o => o.Name == option).Invoke();
            Settle();
        }

        // The tree model's queued operations done (their continuations run in the frames), and a frame for the undo
        // history to take them in.
        static void Settle()
        {
            StartedViewer.Frames(3000, () => !Model.IsBusy && !WindowWaitingForOperationsEnd.Instance.IsOperationInProgressOrTreeModelBuzy());
            StartedViewer.Frames(3);
        }

        // The viewer's operation run to its end on the frames, as the button's handler awaits it.
        static void Done(Task operation)
        {
            StartedViewer.Frames(3000, () => operation.IsCompleted);
            operation.GetAwaiter().GetResult();
            Settle();
        }

        T View<T>(string name) where T : UnityEngine.Component
        {
            var view = typeof(BaseWindowPresenter<ObjectsTreeV50_UI>).GetField("view", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(tree);
            return (T)view.GetType().GetField(name).GetValue(view);
        }
    }
}

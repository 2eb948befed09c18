using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Search = ralveto.Project.Props5.Search;

namespace Viewer.Tests
{
    /// <summary>
    /// A search set made in the find-items window, in-process on the viewer started in this process, from the
    /// point where the start stops: `click nextButton; click findItemsToggleBtn` opens the window (FindItemsTests), but
    /// its condition list (CustomHeightListBuilder.Refresh) makes a row's view only where the row's height reaches into
    /// the list's view, and the add-condition row's height is a number of its prefab (AddTokenView.height, read before any
    /// view exists): 0 in a blank, so the row with the add-condition menu is never made. Here the property condition
    /// (Dimensions / Length = 2000) is added as Manager.AddCondition adds one, and its row is laid out on its prefab;
    /// from there on the window's own buttons: elements only, Find All, the save menu's new set. The presenter's
    /// requests go where Panels3D sends them at start (the scene's search, the search sets window's new set); no Panels3D
    /// is made in-process, so this test's handlers make the same calls. The new set's name is given in the search sets'
    /// popup, whose OK saves the set into the project's search sets, signed in and writable.
    /// </summary>
    [Collection("StartedViewer")]
    public class FindItemsSearchSetTests : IDisposable
    {
        readonly bool consolidated = config.StartupSettings.IsBinaryConsolidated, readOnly = LoadedProject.LoadedProjectIsReadOnly;
        readonly string folder, file, cloudData;
        readonly ralveto.Project writable;
        readonly CloudServer.Server cloud;
        // the viewer's cloud, user and local service client before this test (as IntegrationsTests gives them back)
        readonly (string, vim.ServerNodes, vim.UserInfo) cloudBefore = (amazon.lib.Web.EvvirelDomain, amazon.lib.Web.ServersList, vim.UserInfo.CurrentUser);
        static readonly System.Reflection.PropertyInfo master = typeof(DorviLin.ViewerMaster).GetProperty("Instance");
        readonly object masterBefore = master.GetValue(null);
        static FindItems.Manager Manager => aux.LSingleton<FindItems.Manager>.Instance;

        public FindItemsSearchSetTests(StartedViewer viewer)
        {
            // the project in the viewer's working folder of this process, where its search sets' store is kept
            var home = Path.GetFullPath(Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, "..", "..", ".."));
            folder = "finditems-" + Guid.NewGuid().ToString("N");
            file = ViewerProject.Create(home, folder, processed: true);
            StartedViewer.Open(folder, file);
            StartedViewer.Frames(10);
            // a writable open, as the signed-in start through the local service makes it (LocalServiceTests): the project's
            // search sets API writable, change operations on (a consolidated install's open is read-only: the search
            // sets window saves no set there)
            writable = ralveto.Project.Open(file);
            // signed in as the login screen signs in (RevisionControl.LoginAsync), against a cloud stand-in of this test's,
            // with no local service client (its uploader, the service GUI, runs nowhere here)
            cloudData = Directory.CreateDirectory(Path.Combine(home, folder + "-cloud")).FullName;
            cloud = SignInTests.StartCloud(cloudData);
            master.SetValue(null, null);
            amazon.lib.Web.EvvirelDomain = cloud.Url;
            amazon.lib.Web.ServersList = null;
            var login = aux.Singleton<RevisionControl>.Instance.LoginAsync("ann@example.com", "secret1", amazon.lib.Web.ServersList.all_nodes[0]);
            StartedViewer.Frames(500, () => login.IsCompleted);
            Assert.True(vim.UserInfo.IsLogin);
            Assert.True(vim.Marker.api.OpenProject(projectReference: writable.GetProjectReference(), project: writable, enable_events: true, is_read_only: false).IsOk);
            config.StartupSettings.IsBinaryConsolidated = false;
            LoadedProject.LoadedProjectIsReadOnly = false;
            Refresh(GlobalObservers.isChangeOperationsEnabled);
        }

        // the observer of change operations reads them again, as it does when the loaded project changes
        static void Refresh(object observer) => observer.GetType().GetMethod("Refresh", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(observer, null);

        public void Dispose()
        {
            // the window as it opens at start: no condition (an empty list of sets leaves it reset)
            Manager.RefreshBySearchSets(new List<vim.MarkerSearchSet>());
            Manager.SetState(ui6.windows.WindowState.CLOSED);
            LoadedProject.Close(true);
            vim.Marker.api.CloseProject();
            writable.Dispose();
            LoadedProject.LoadedProjectIsReadOnly = readOnly;
            config.StartupSettings.IsBinaryConsolidated = consolidated;
            (amazon.lib.Web.EvvirelDomain, amazon.lib.Web.ServersList, vim.UserInfo.CurrentUser) = cloudBefore;
            Refresh(GlobalObservers.isChangeOperationsEnabled);
            master.SetValue(null, masterBefore);
            cloud.Dispose();
            config.StartupSettings.AfterLoadingSceneMode = config.StartupSettings.AfterLoadingSceneModeEnum.None;
            Directory.Delete(Path.Combine(Path.GetDirectoryName(file), folder), true);
            Directory.Delete(cloudData, true);
            File.Delete(file);
        }

        [Fact]
        public void WallsLengthConditionFindsItsWallAndIsSavedAsASearchSetThatFindsItAgain()
        {
            // the presenter's requests, handled as Panels3D handles them once the scene screen's 3D panels are made (no
            // Panels3D is made in-process)
            Action<Search.Condition, bool> onFind = (condition, elementsOnly) => HelperV5.ApplySearchToScene(condition, true, true);
            Action<Search.Set> onCreate = set => SearchSetController.Instance.CreateNewSearchSet(set);
            Manager.OnFindAllRequested += onFind;
            Manager.OnCreateSearchSetRequested += onCreate;
            try
            {
                Manager.SetState(ui6.windows.WindowState.VISIBLE_ACTIVE);
                StartedViewer.Frames(5);
                var window = aux.Singleton<FindItemsWindow>.Instance;

                // a property condition, Dimensions / Length = 2000 (the walls are 1000, 2000 and 3000 long), as its row
                // makes it; then Find All
                var data = AppearanceTests.Property("Dimensions", "Length");
                data.Operation = OpData.SupportedOperations[OpData.GetOpSetByValueType(data.Property.ValueType)].Single(o => o.Test == Search.PropertyCondition.TestEnum.equals);
                data.Values = new List<ValueData> { new ValueData("2000", data.Property.ValueType) };
                Manager.AddCondition(null, HelperV5.CreatePropertyCondition(data, HelperV5.GetDefaultPropertyConditionFlags()));
                StartedViewer.Frames(5);
                Assert.True(window.findAllBtn.interactable);
                // "elements only" off (on when the window opens): the export core types its category node as its walls,
                // so the first objects below the model are the category, and elements only would find no wall
                Assert.True(window.IsElementsOnly);
                Click((UnityEngine.UI.Button)StartedViewer.Field(window.elementsOnlyTgl, "button"));
                Assert.False(window.IsElementsOnly);
                Click(window.findAllBtn);
                StartedViewer.Frames(300, () => TreeTests.Selected().Length > 0);
                Assert.Equal(new[] { "Wall 2" }, TreeTests.Selected());

                // Save as a new search set (the save menu opened, its first button): the search sets window asks for its name, and
                // its OK saves the set (prepared by the tree model, then added to the project's search sets)
                Click((UnityEngine.UI.Button)StartedViewer.Field(window.saveAsSetDropdown, "expandBtn"));
                StartedViewer.Frames(2);
                Click((UnityEngine.UI.Button)StartedViewer.Field(StartedViewer.Field(window.saveAsSetDropdown, "saveAsNewSetBtn"), "button"));
                StartedViewer.Frames(5);
                var popup = aux.Singleton<SSet.CreateNewSearchSetPopup>.Instance;
                var ok = (UnityEngine.UI.Button)StartedViewer.Field(popup, "buttonOK");
                Assert.False(ok.interactable); // no name yet
                ((UnityEngine.UI.InputField)StartedViewer.Field(popup, "inputFieldName")).text = "Long walls";
                Click(ok);
                var saved = new List<vim.MarkerSearchSet>();
                StartedViewer.Frames(300, () => { SSet.DataBridge.LoadSearchSets(saved); return saved.Count > 0; });
                Assert.Equal("Long walls", Assert.Single(saved).Name);

                // the saved set, run as the search sets window runs it (its conditions loaded and built, then the
                // scene's search), finds the same wall
                SceneBuilder.Instance.TreeModel.UnSelectedAll();
                Search.Condition built = null;
                SSet.DataBridge.BuildConditionList(Search.Set.ResolutionEnum.Any, saved, (result, condition, errors) => built = condition);
                StartedViewer.Frames(300, () => built != null);
                HelperV5.ApplySearchToScene(built, false, false);
                StartedViewer.Frames(300, () => TreeTests.Selected().Length > 0);
                Assert.Equal(new[] { "Wall 2" }, TreeTests.Selected());
            }
            finally
            {
                Manager.OnFindAllRequested -= onFind;
                Manager.OnCreateSearchSetRequested -= onCreate;
            }
        }

        // The search set picker of a clash test or zone set (SearchSetPickerComponent) in single select: a set clicked,
        // then the down arrow moves the selection on to the next set (no text field focused: the started viewer's login
        // field is let go for the frames before).
        [Fact]
        public void DownArrowAfterAClickInTheSingleSelectPickerSelectsTheNextSet()
        {
            var rows = new[] { "A", "B", "C" }.Select(n => new SearchSetPickerComponent.SearchSetPresenter(new vim.MarkerSearchSet(vim.MarkerSearchSet.NodeRole.Node, n), default(UnityEngine.TextGenerationSettings), true, false)).ToList();
            var selection = new SearchSetPickerComponent.SelectionController(rows);
            selection.EnterToSingleSelectMode();
            selection.ClickOnPresenter(rows[1]);
            var login = ui.common.FocusManager.Instance.FocusedControl;
            ui.common.FocusManager.Instance.FocusedControl = null;
            StartedViewer.Frames(2);
            UnityEngine.StandIn.HostInput.Press(UnityEngine.KeyCode.DownArrow);
            try
            {
                var input = new input2.ReusableData();
                ((input2.IEditableReusableData)input).Refresh();
                selection.Consume(input);
            }
            finally
            {
                UnityEngine.StandIn.HostInput.Release(UnityEngine.KeyCode.DownArrow);
                StartedViewer.Frames(1);
                ui.common.FocusManager.Instance.FocusedControl = login;
            }
            Assert.Equal(new[] { "C" }, rows.Where(r => r.IsSelected).Select(r => r.Name));
        }

        // The find-items window's search set picker (SearchSetPicker) in multi select: the only set of a folder clicked
        // selects the folder too; Ctrl-clicked again, nothing is selected.
        [Fact]
        public void CtrlClickOnTheOnlySelectedSetOfAFolderLeavesNoSelection()
        {
            var folder = new SearchSetPickerData(new vim.MarkerSearchSet(vim.MarkerSearchSet.NodeRole.Folder, "Folder"), default(UnityEngine.TextGenerationSettings), default(SearchSetPickerData.Context), true, false);
            var set = new SearchSetPickerData(new vim.MarkerSearchSet(vim.MarkerSearchSet.NodeRole.Node, "Set"), default(UnityEngine.TextGenerationSettings), default(SearchSetPickerData.Context), true, false) { Parent = folder };
            folder.children.Add(set);
            var selection = new SearchSetPickerSelection(new List<SearchSetPickerData> { folder });
            selection.SetIsMultiselectMode(true);
            selection.ClickOnPresenter(set);
            Assert.True(folder.IsSelected && selection.AnySelectedPresenters);
            UnityEngine.StandIn.HostInput.Press(UnityEngine.KeyCode.LeftControl);
            try { selection.ClickOnPresenter(set); }
            finally { UnityEngine.StandIn.HostInput.Release(UnityEngine.KeyCode.LeftControl); StartedViewer.Frames(1); }
            Assert.False(set.IsSelected);
            Assert.False(selection.AnySelectedPresenters);
        }

        static void Click(UnityEngine.UI.Button button)
        {
            button.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
        }
    }
}

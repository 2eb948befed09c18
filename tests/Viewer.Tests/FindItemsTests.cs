using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;
using Condition = ralveto.Project.Props5.Search.Condition;
using Search = ralveto.Project.Props5.Search;

namespace Viewer.Tests
{
    /// <summary>
    /// Find items through its own presenter on the started viewer: FindItems.Manager over the find-items
    /// window, opened as the 3D panels' toggle opens it (Panels3D.SetVisbileActive: the presenter's state VISIBLE_ACTIVE).
    /// From the start (`click findItemsToggleBtn` after the navigation mode) the window opens the same way, but its
    /// condition rows are missing art: see the notes (jart2.md).
    /// </summary>
    [Collection("StartedViewer")]
    public class FindItemsTests
    {
        // The harmless mistake: a search with no condition. The opened window offers neither Find All nor saving a search
        // set (its buttons not interactable, both gated on a valid condition list), and a click on Find All requests no
        // search; Clear has nothing to clear.
        [Fact]
        public void SearchWithNoConditionIsNeitherRunNorSaved()
        {
            var manager = aux.LSingleton<FindItems.Manager>.Instance;
            var window = aux.Singleton<FindItemsWindow>.Instance;
            Condition requested = null;
            Action<Condition, bool> onFind = (condition, elementsOnly) => requested = condition;
            manager.OnFindAllRequested += onFind;
            try
            {
                manager.SetState(ui6.windows.WindowState.VISIBLE_ACTIVE);
                StartedViewer.Frames(5);
                Assert.Equal(ui6.windows.WindowState.VISIBLE_ACTIVE, manager.state);

                Assert.False(window.findAllBtn.interactable);
                // the save-as-set menu's own button (private to the drop-down)
                var saveButton = (UnityEngine.UI.Button)typeof(ui6.DropdownWithCanvas).GetField("expandBtn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window.saveAsSetDropdown);
                Assert.False(saveButton.interactable);
                Assert.False(window.clearBtn.interactable);
                window.findAllBtn.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
                Assert.Null(requested);
            }
            finally
            {
                manager.OnFindAllRequested -= onFind;
                manager.SetState(ui6.windows.WindowState.CLOSED);
            }
        }

        // Search within a set condition with no set reference (as HelperV5.GetSetConditionFromTokens makes one): the scope
        // is search sets, and the set is reported missing rather than failing the refresh.
        [Fact]
        public void SearchWithinASetWithNoReferenceReportsItMissing()
        {
            var set = HelperV5.GetSetConditionFromTokens(new List<Search.Set.Token>(), false, Search.Set.ResolutionEnum.Any);
            var presenter = new FindItems.SearchWithinPresenter();
            presenter.Refresh(new List<Search.Set.Token> { HelperV5.CreateConditionToken(set) });
            Assert.False(presenter.IsDefaultStateProp.Value);
            var errors = new List<string>();
            presenter.GetBlockerErrors(errors);
            Assert.Contains("is missing", Assert.Single(errors));
        }
    }
}

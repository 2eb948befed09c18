/*
 * Keeps the state of the last applied clash result (count, section box and an Exists flag) and
 * runs scene-tree and view actions against it. ApplyClashesAndSaveBox must run first to set
 * Exists. Until then, or after Clear, the query methods return null, the selection method returns
 * OK, the queued handlers return default and the section-box handler does nothing. The clash list
 * itself is never stored: each method reads it again from ClashTestsManager. Isolation and
 * recolouring are queued through WindowWaitingForOperationsEnd rather than run directly.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using ClashDetection.ResultsPanel;
using static Evvirel.Clashes.ClashesAPI;
using static SceneBuilder;
using V50;
using Box = Evvirel.Clashes.ClashesAPI.Box;

public class ClashDetectionClashOperation
{
    public bool Exists { get; private set; }
    private int clashCount;
    private Box sectionBox;

    public void Clear() => this.Exists = false;

    public async Task<TreeModelResult> ApplyClashesAndSaveBox(int clashes, List<ClashV70> clashColors, Box sectionBox, TreeModelCancelToken cancelToken)
    {
        var treeModel = SceneBuilder.Instance?.TreeModel;
        // With no scene or tree model, nothing is stored and Exists keeps its previous value, yet
        // the caller still gets OK.
        if (treeModel != null)
        {
            this.clashCount = clashes;
            this.Exists = true;
            this.sectionBox = sectionBox;
            // State is stored before the tree call, so Exists stays true even if colouring is
            // cancelled or fails.
            // The tree colours ClashV60 entries: each clash's colour, opacity and its items' entities.
            return await treeModel.ApplyClashesAsync(clashColors.ConvertAll(c => new ClashV60 { color = c.color, IsOpaque = c.IsOpaque, Entities = c.Items?.ConvertAll(i => i.Entity) }), cancelToken, 0d);
        }
        return TreeModelResult.OK;
    }

    public int? ClashCount()
    {
        // The count is reported only while a result exists; after Clear the stored number is kept
        // but hidden behind null.
        if (this.Exists)
            return this.clashCount;
        return null;
    }

    public TreeModelResult SelectClashesAndExpandToSelectionAsync()
    {
        var treeModel = SceneBuilder.Instance?.TreeModel;
        if (this.Exists && treeModel != null)
        {
            // All entities are deselected first, so the final selection holds only clash entities.
            // The tree is expanded after the scope ends, once the selection is complete.
            using (new CollectChangedVisualState(false))
            {
                treeModel.UnSelectedAll();
                var clashesIDs = this.GetClashesIDs();
                if (clashesIDs != null)
                {
                    foreach (var entityID in clashesIDs)
                        treeModel.SetIsSelected(entityID, true);
                }
            }
            aux.LSingleton<ObjectsTree>.Instance.ExpandToCurrentSelection();
            return TreeModelResult.OK;
        }
        return TreeModelResult.OK;
    }

    public List<ralveto.Project.Props5.EntityID> GetClashesIDs()
    {
        if (!this.Exists)
            return null;
        // The IDs come from the manager's current clashes, not from the list passed to
        // ApplyClashesAndSaveBox, so the two can differ if the manager has changed since.
        var clashes = ClashDetection.ClashTestsManager.Instance.Clashes;
        bool takePairs = false;
        var clashesIDs = new List<ralveto.Project.Props5.EntityID>();
        ClashHelper.AddIdsFromClashes(clashes, takePairs, clashesIDs);
        return clashesIDs;
    }

    public async Task<Result> HandleClashIsolationClick()
    {
        if (this.Exists)
        {
            // The include-all flag and the wrapper are fixed at click time, before the operation
            // is queued, so later changes do not affect this run.
            var includeAllClashes = ClashHelper.IncludeAllClashes();
            var clashes = ClashDetection.ClashTestsManager.Instance.Clashes;
            var wrapper = new ClashHelper.PresentersListWrapper(clashes);
            return await WindowWaitingForOperationsEnd.EnqueueTreeModelOperation("HandleClashVisualClick: ChangeClashIsolateionButKeepEverythingElse V6", () =>  ClashHelper.ChangeClashIsolationButKeepEverythingElse(wrapper, includeAllClashes));
        }
        return default;
    }

    public async Task<Result> HandleClashOpaqueToggleClick()
    {
        if (this.Exists)
        {
            var clashes = ClashDetection.ClashTestsManager.Instance.Clashes;
            var wrapper = new ClashHelper.PresentersListWrapper(clashes);
            // The wrapper is built now, but the opacity settings and colours inside the lambda are
            // read only when the queued operation runs.
            return await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("HandleClashOpaqueToggleClick V6", (cancelToken) => ClashHelper.ApplyClashesColors(wrapper, ClashHelper.GetRuntimeClashViewSettings(), ClashHelper.GetCurrentColors(), ClashSettings.IsClashAOpaque, ClashSettings.IsClashBOpaque, this.sectionBox, cancelToken));
        }
        return default;
    }

    public List<vim.Marker.Plane> GetSectionBox()
    {
        if (this.Exists)
            return SectionBoxHelper.GetPlanesFromBox(this.sectionBox);
        return null;
    }

    public void HandleClashSectionBoxClick()
    {
        if (this.Exists)
            ClashHelper.ApplyClashSectionSettings(this.sectionBox);
    }

    /// <summary>
    /// Exists is not checked here. Clear does not reset sectionBox, so after Clear this can still
    /// recolour using the last stored box.
    /// </summary>
    public async Task ApplyCurrentClashes()
    {
        var clashes = ClashDetection.ClashTestsManager.Instance.Clashes;
        var wrapper = new ClashHelper.PresentersListWrapper(clashes);
        // Nothing is queued when the manager has no clashes or no box has been stored yet.
        if (clashes.Count > 0 && this.sectionBox != null)
        {
            await WindowWaitingForOperationsEnd.EnqueueThreadingOperation("HandleClashOpaqueToggleClick V6", (cancelToken) => ClashHelper.ApplyClashesColors(wrapper, ClashHelper.GetRuntimeClashViewSettings(), ClashHelper.GetCurrentColors(), ClashSettings.IsClashAOpaque, ClashSettings.IsClashBOpaque, this.sectionBox, cancelToken));
        }
    }
}

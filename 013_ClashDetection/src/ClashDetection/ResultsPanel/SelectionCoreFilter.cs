namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// Describes a clash result filter, filtering by the current selection in the scene
    /// </summary>
    public class SelectionCoreFilter : BaseSearchConditionCoreFilter<ralveto.Project.Props5.Search.SmartSelectionCondition>
    {
        /// <summary>
        /// Number of objects selected in the scene when the selection was captured; it goes back to
        /// 0 whenever the selection is cleared.
        /// </summary>
        public int SelectionCount { get; set; } = 0;

        protected override IAsyncFilterCache<ralveto.Project.Props5.Search.SmartSelectionCondition> GetSubCache(AsyncFiltersCache cache)
        {
            return cache.SelectionFilterCache;
        }

        // We will update the current filter by just picking the current user selection in the 3D
        public void UpdateSelectionToCurrentInScene()
        {
            // The filter captures the scene selection only when this is called; later changes in
            // the scene are not tracked.
            int newCount = treeModel.CountSelected;
            if (newCount > 0)
            {
                Selection = treeModel.GetCurrentSelection();
                SelectionCount = newCount;
            }
            else
            {
                // An empty scene selection clears the filter instead of storing an empty
                // condition.
                ClearSelection();
            }
        }

        public override bool ClearSelection()
        {
            SelectionCount = 0;
            return base.ClearSelection();
        }
    }
}

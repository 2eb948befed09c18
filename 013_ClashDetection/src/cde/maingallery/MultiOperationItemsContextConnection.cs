using cde.multioperations;

namespace cde.maingallery
{
    /// <summary>
    /// Joins the running multi-operation with the items context on show: the view gets the
    /// operation, its selection text and a selection checker made by the context for it, whenever
    /// the operation, the context or the checker's data changes.
    /// </summary>
    public class MultiOperationItemsContextConnection
    {
        private readonly MultiOperationsController multiOperations;
        private MainGalleryModeView view;
        private IItemsContext itemsContext;
        private IMultiOperationSelectionChecker checker;

        public MultiOperationItemsContextConnection(MultiOperationsController multiOperations)
        {
            this.multiOperations = multiOperations;
        }

        public void SetView(MainGalleryModeView view)
        {
            this.view = view;
            HandleMultiOperationChanges();
        }

        /// A context that holds no items (loading, error) leaves nothing to select.
        public void HandleContextActivated(IMainGalleryContext context)
        {
            SetCurrentItemsContext(context as IItemsContext);
        }

        public void SetCurrentItemsContext(IItemsContext context)
        {
            itemsContext = context;
            HandleMultiOperationChanges();
        }

        public void HandleMultiOperationChanges()
        {
            if (checker != null)
            {
                checker.OnRefresh -= RefreshView;
                checker.Dispose();
                checker = null;
            }
            if (itemsContext != null && multiOperations.CurrentOperationType != MultiOperationType.None)
            {
                checker = itemsContext.GetMultiOperationSelectionChecker(multiOperations);
                checker.OnRefresh += RefreshView;
            }
            RefreshView();
        }

        private void RefreshView()
        {
            if (view == null)
                return;
            var type = multiOperations.CurrentOperationType;
            if (type == MultiOperationType.None)
                view.RefreshMultiOperations(type);
            else
                view.RefreshMultiOperations(type, multiOperations.CheckCurrentSelectionIsEmpty(), multiOperations.GetCurrentSelectionText(), checker);
        }
    }
}

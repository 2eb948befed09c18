/*
 * Answers, for each concrete item model type, whether an item can be selected, is selected and can
 * be interacted with. OnRefresh signals that these answers may have changed. Overloads are chosen
 * by compile-time type, so a caller holding only an interface must have the item call back with
 * its own type.
 */
namespace cde.maingallery
{
    public interface IMultiOperationSelectionChecker
    {
        event System.Action OnRefresh;
        
        bool IsSelectable(BoxItemModel model);
        bool IsSelectable(ProcoreFileModel model);
        bool IsSelectable(ProcoreFolderModel model);
        bool IsSelectable(ForgeFileModel model);
        bool IsSelectable(ForgeFolderModel model);
        
        bool IsSelected(BoxItemModel model);
        bool IsSelected(ProcoreFileModel model);
        bool IsSelected(ProcoreFolderModel model);
        bool IsSelected(ForgeFileModel model);
        bool IsSelected(ForgeFolderModel model);
        
        bool IsInteractable(BoxItemModel model);
        bool IsInteractable(ProcoreFileModel model);
        bool IsInteractable(ProcoreFolderModel model);
        bool IsInteractable(ForgeFileModel model);
        bool IsInteractable(ForgeFolderModel model);

        void Dispose();
    }
}

namespace cde.maingallery
{
    /// <summary>
    /// A row's state in the running multi-operation: whether one runs, and whether the row's item
    /// can be selected, is selected and can be changed now.
    /// </summary>
    public class MultiSelectData
    {
        public bool IsActive { get; private set; }
        public bool IsSelectable { get; private set; }
        public bool IsSelected { get; private set; }
        public bool IsInteractable { get; private set; }

        public void Refresh(IMainGalleryItemModel item, IMultiOperationSelectionChecker checker)
        {
            IsActive = checker != null;
            IsSelectable = IsActive && item.IsMultiSelectable(checker);
            IsSelected = IsSelectable && item.IsMultiSelected(checker);
            IsInteractable = IsSelectable && item.IsMultiSelectInteractable(checker);
        }
    }
}

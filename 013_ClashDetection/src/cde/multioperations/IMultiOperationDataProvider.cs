/*
 * Reports the current multi-operation type, its selection text and emptiness, and the selectable,
 * interactable and selected state of each item.
 */
namespace cde.multioperations
{
    public interface IMultiOperationDataProvider
    {
        MultiOperationType CurrentOperationType { get; }
        string GetCurrentSelectionText();
        bool CheckCurrentSelectionIsEmpty();
        bool IsItemSelectable(BaseMultiOperationItem item);
        bool IsItemInteractable(BaseMultiOperationItem item);
        bool IsItemSelected(BaseMultiOperationItem item);
    }
}

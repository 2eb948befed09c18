/*
 * Keeps an OperationPicker in step with the chosen category and property. A property picks its op
 * set by value type, and having no property gives CategoryDefinedOnly. The picker list is rebuilt
 * only when the op set changes. The previous operation is kept if it belongs to the new set;
 * otherwise EqualOp is chosen if it belongs, and otherwise nothing is selected.
 */
using System.Collections.Generic;

public class OperationPickerPresenter
{
    public OpData current { get { return picker.current; } }

    OperationPicker picker;
    CategoryData selectedCategory;
    PropertyData selectedProperty;
    OpSet currentOpSet;

    //Public
    public OperationPickerPresenter(OperationPicker picker)
    {
        this.picker = picker;
    }

    public void TrySelect(OpData opData)
    {
        // An operation outside the current op set, or null, clears the picker's selection.
        if (opData != null && opData.IsBelongToOpSet(currentOpSet))
        {
            picker.TrySetSelection(opData);
        }
        else
        {
            picker.TrySetSelection(null);
        }
    }

	public void SetExternalData(CategoryData category, PropertyData property)
    {
        // A null previous value always counts as changed. For example, a null selectedCategory
        // makes ?. give null, ?? turns that into false, and ! yields true.
        var isCategoryChanged = !(selectedCategory?.IsSame(category) ?? false);
        var isPropertyChanged = !(selectedProperty?.IsSame(property) ?? false);

        if(isCategoryChanged || isPropertyChanged)
        {
            selectedCategory = category;
            selectedProperty = property;

            // The operation is read before any refresh, because picker.Refresh clears the
            // selection.
            var op = current;

            var newOpSet = GetOpSetBySelectedProperty();
            if (currentOpSet != newOpSet)
            {
                RefreshAvailableOpSet(newOpSet);
            }

            if (op != null && op.IsBelongToOpSet(currentOpSet))
            {
                picker.TrySetSelection(op);
            }
            else if (OpData.EqualOp.IsBelongToOpSet(currentOpSet))
            {
                picker.TrySetSelection(OpData.EqualOp);
            }
            else
            {
                picker.TrySetSelection(null);
            }

            // The picker accepts input once either a category or a property is set.
            picker.SetInteractable(selectedCategory != null || selectedProperty != null);
        }
    }

    //Private
    void RefreshAvailableOpSet(OpSet opSet)
    {
        currentOpSet = opSet;
        // An op set missing from SupportedOperations logs an error and shows an empty list.
        if (!OpData.SupportedOperations.TryGetValue(opSet, out var opList))
        {
            UnityEngine.Debug.LogErrorFormat("Failed to get operations list for op set: {0}", opSet);
            opList = new List<OpData>();
        }

        picker.Refresh(opList);
    }

    private OpSet GetOpSetBySelectedProperty()
    {
        if (selectedProperty != null)
        {
            return OpData.GetOpSetByValueType(selectedProperty.ValueType);
        }

        return OpSet.CategoryDefinedOnly;
    }    
}

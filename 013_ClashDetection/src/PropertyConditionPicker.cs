/*
 * Combines category and property pickers, an operation picker and a values picker into one
 * property condition editor. Init connects them to the shared data source and the presenters. A
 * user change cascades downward: a category or property change updates the operation presenter and
 * then the value loader, and an operation choice updates the value loader. Each of these raises
 * OnUserSelectionChanged. GetSelection reads all four parts back, and Refresh pushes a stored
 * selection into them in the same order. Hotkeys go through a consumer queue holding the three
 * pickers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using aux;
using input2;

public class PropertyConditionPicker : MonoBehaviour, IInteractableConsumer
{
    #region Declarations

    [SerializeField]
    private CategoryAndPropertyPickers categoryAndProperty;
    [SerializeField]
    private OperationPicker operationPicker;
    [SerializeField]
    private ValuesPicker valuesPicker;
    [SerializeField]
    private PropertyConditionLayout layout;

    /// <summary>
    /// Set only by Init; Refresh tolerates the presenters being null, but currentOperation and
    /// GetSelection need Init first.
    /// </summary>
    private PropertyConditionDataSource dataSource;
    private ValuePickerDataLoader valuePickerPresenter;
    private OperationPickerPresenter operationPickerPresenter;

    private input2.tools.ConsumersQueueOrederedByInteractions consumersQueue 
        = new input2.tools.ConsumersQueueOrederedByInteractions("Property Condition");

    public event Action OnInteracted;
    public event Action OnUserSelectionChanged;

    #endregion

    #region Public Methods

    public PropertyConditionLayout Layout
    {
        get { return layout; }
    }

    public CategoryData currentCategory
    {
        get { return categoryAndProperty.currentCategory; }
    }

    public PropertyData currentProperty
    {
        get { return categoryAndProperty.currentProperty; }
    }

    public OpData currentOperation
    {
        get { return operationPickerPresenter.current; }
    }

    /// <summary>
    /// Must run before any member that reads the presenters. Every picker's interaction event is
    /// routed into the single OnInteracted event.
    /// </summary>
    public void Init()
    {
        dataSource = LSingleton<Panels3D>.Instance.dataSource;

        categoryAndProperty.Init(dataSource);
        categoryAndProperty.OnUserChangedSelection += CategoryAndProperty_OnUserChangedSelection;
        categoryAndProperty.OnInteracted += CallOnInteracted;

        operationPickerPresenter = new OperationPickerPresenter(operationPicker);
        operationPicker.SetInteractable(false);
        operationPicker.OnUserSelectedItem += OperationPicker_OnUserSelectedItem;
        operationPicker.OnInteracted += CallOnInteracted;

        valuePickerPresenter = new ValuePickerDataLoader(valuesPicker, dataSource);
        valuePickerPresenter.OnValuesSelected += ValuesPicker_OnValuesSelected;
        valuePickerPresenter.OnInteracted += CallOnInteracted;

        InitHotkeys();
    }

    public PropertyConditionData GetSelection()
    {
        PropertyConditionData selection = new PropertyConditionData()
        {
            Category = currentCategory,
            Property = currentProperty,
            Operation = currentOperation,
            Values = valuePickerPresenter.GetSelectedValues()
        };
        return selection;
    }

    /// <summary>
    /// Order matters: the operation presenter receives the category and property before TrySelect,
    /// and the value loader receives its data before the stored values are selected.
    /// </summary>
    public void Refresh(PropertyConditionData selection)
    {
        categoryAndProperty.SetData(selection.Category, selection.Property);
        operationPickerPresenter?.SetExternalData(selection.Category, selection.Property);
        operationPickerPresenter?.TrySelect(selection.Operation);
        valuePickerPresenter?.SetExternalData(selection.Category, selection.Property, selection.Operation);
        valuePickerPresenter?.SetSelectedValues(selection.Values);
    }

    public void CollapsePickers()
    {
        categoryAndProperty.Collapse();
        operationPicker.Collapse();
        valuesPicker.Collapse();
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        categoryAndProperty.GetActiveGesturesBlockers(list);
        operationPicker.GetActiveGesturesBlockers(list);
        valuesPicker.GetActiveGesturesBlockers(list);
    }

    #endregion

    #region Implementation

    /// <summary>
    /// The operation presenter is updated first because currentOperation, passed to the value
    /// loader, is read from it.
    /// </summary>
    private void CategoryAndProperty_OnUserChangedSelection()
    {
        operationPickerPresenter?.SetExternalData(currentCategory, currentProperty);
        valuePickerPresenter?.SetExternalData(currentCategory, currentProperty, currentOperation);
        OnUserSelectionChanged?.Invoke();
    }

    /// <summary>
    /// The value loader reads currentOperation after TrySelect, so it gets the operation the
    /// presenter now holds.
    /// </summary>
    private void OperationPicker_OnUserSelectedItem(OpData operation)
    {
        operationPickerPresenter.TrySelect(operation);
        valuePickerPresenter?.SetExternalData(currentCategory, currentProperty, currentOperation);
        OnUserSelectionChanged?.Invoke();
    }

    /// <summary>
    /// The selected list is not kept here; GetSelection asks the loader for it again.
    /// </summary>
    private void ValuesPicker_OnValuesSelected(List<ValueData> values)
    {
        OnUserSelectionChanged?.Invoke();
    }

    private void CallOnInteracted()
    {
        OnInteracted?.Invoke();
    }

    #endregion

    #region Consumers

    /// <summary>
    /// Always reports active, so every input routed here reaches the queue.
    /// </summary>
    public bool IsActive
    {
        get { return true; }
    }

    /// <summary>
    /// Consume and Fill below only delegate to this queue, so these three pickers are the only
    /// hotkey targets.
    /// </summary>
    private void InitHotkeys()
    {
        consumersQueue.Register(categoryAndProperty);
        consumersQueue.Register(operationPicker);
        consumersQueue.Register(valuesPicker);
    }

    public void Consume(IReusableData inputData)
    {
        consumersQueue.Consume(inputData);
    }

    public void Fill(Input2Log log)
    {
        consumersQueue.Fill(log);
    }

    #endregion
}

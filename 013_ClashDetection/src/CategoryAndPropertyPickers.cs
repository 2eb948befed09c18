/*
 * Couples a category picker and a property picker so that the property list follows the chosen
 * category. Init must run first: it builds the two data loaders over the shared data source,
 * subscribes to both pickers' selection and interaction events, and registers both pickers in an
 * input queue. Selections made by the user in either picker, and calls to SetData, all go through
 * Refresh. Refresh works out the category, drops a property that does not belong to it, updates
 * both loaders with the category first and the property second, and raises OnUserChangedSelection
 * only for user actions. Collapse, gesture blocker collection and active state are passed on to
 * both pickers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using input2;
using input2.tools;



public class CategoryAndPropertyPickers : MonoBehaviour, IInteractableConsumer, IToggleConsumer, IConsumer
{

    [SerializeField]
    private CategoryPicker categoryPicker = null;
    [SerializeField]
    private PropertyPicker propertyPicker = null;

    private CategoryPickerDataLoader categoryPickerPresenter;
    private PropertyPickerDataLoader propertyPickerPresenter;
    private PropertyConditionDataSource dataSource;

    private ConsumersQueueOrederedByInteractions consumersQueue = new ConsumersQueueOrederedByInteractions("Property Condition");

    /// <summary>
    /// Reads from the loader created in Init, so reading it before Init throws a
    /// NullReferenceException.
    /// </summary>
    public CategoryData currentCategory
    {
        get { return categoryPickerPresenter.current; }
    }

    public PropertyData currentProperty
    {
        get { return propertyPickerPresenter.current; }
    }

    public event Action OnUserChangedSelection;
    public event Action OnInteracted;

    public void Init(PropertyConditionDataSource dataSource)
    {
        this.dataSource = dataSource;

        categoryPickerPresenter = new CategoryPickerDataLoader(categoryPicker, dataSource);
        categoryPicker.OnItemSelect += CategoryPicker_OnItemSelect;
        categoryPicker.OnInteracted += CallOnInteracted;

        propertyPickerPresenter = new PropertyPickerDataLoader(propertyPicker, dataSource);
        // The property loader gets a null category until the first Refresh gives it a real one.
        propertyPickerPresenter.SetSelectedCategory(null);
        propertyPicker.OnItemSelect += PropertyPicker_OnItemSelect;
        propertyPicker.OnInteracted += CallOnInteracted;

        InitHotkeys();
    }

    private void CategoryPicker_OnItemSelect(CategoryData category, PropertyData property)
    {
        // If the user picks the category already shown and no property comes with it, the property
        // in the property picker is kept instead of cleared. For example, re-selecting category A
        // while A.x is shown passes A.x on to Refresh.
        bool isSameCategoryReselected = categoryPicker.current != null && category != null && category.IsSame(categoryPicker.current) && property == null && propertyPicker.current != null;
        if (isSameCategoryReselected)
        {
            property = propertyPicker.current;
        }
        Refresh(category, property, silent: false, addToRecent: true);
    }

    private void PropertyPicker_OnItemSelect(PropertyData property)
    {
        // A property carries its own category, so picking one also selects that category; a null
        // property gives a null category.
        Refresh(property?.Category, property, silent: false, addToRecent: true);
    }

    private void CallOnInteracted()
    {
        OnInteracted?.Invoke();
    }

    /// <summary>
    /// Selection set from code: it raises no OnUserChangedSelection and marks nothing as recent.
    /// </summary>
    public void SetData(CategoryData category, PropertyData property)
    {
        Refresh(category, property, silent: true, addToRecent: false);
    }

    private void Refresh(CategoryData category, PropertyData property, bool silent, bool addToRecent)
    {
        // Falls back to the property's category when no category is given. A property from another
        // category is then dropped to null; for example, category A with property B.y selects A
        // and no property.
        var categoryToSelect = category ?? property?.Category;
        var propertyToSelect = CheckIfCategoryRelevant(property, categoryToSelect) ? property : null;

        if (addToRecent)
        {
            dataSource.MarkCategoryAsRecent(categoryToSelect);
        }
        categoryPickerPresenter.Select(categoryToSelect);

        // The property loader is given the category before the property is selected within it.
        propertyPickerPresenter.SetSelectedCategory(categoryToSelect);
        if (addToRecent)
        {
            dataSource.MarkPropertyAsRecent(propertyToSelect);
        }
        propertyPickerPresenter.Select(propertyToSelect);

        if (silent == false)
        {
            OnUserChangedSelection?.Invoke();
        }

        // True only when both values and the property's category are non-null and that category
        // IsSame as the one given.
        bool CheckIfCategoryRelevant(PropertyData propertyToCheck, CategoryData categoryCheck)
        {
            bool isPropertyRelevant = categoryCheck != null && propertyToCheck != null && propertyToCheck.Category != null && propertyToCheck.Category.IsSame(categoryCheck);
            return isPropertyRelevant;
        }
    }

    public void Collapse()
    {
        categoryPicker.Collapse();
        propertyPicker.Collapse();
    }

    public void GetActiveGesturesBlockers(List<RectTransform> list)
    {
        categoryPicker.GetActiveGesturesBlockers(list);
        propertyPicker.GetActiveGesturesBlockers(list);
    }

    bool IToggleConsumer.IsActive
    {
        get
        {
            var isActive = categoryPicker.IsActive || propertyPicker.IsActive;
            return isActive;
        }
    }

    /// <summary>
    /// Both pickers are handed to the queue so that Consume can route input data to them.
    /// </summary>
    private void InitHotkeys()
    {
        consumersQueue.Register(categoryPicker);
        consumersQueue.Register(propertyPicker);
    }

    public void Consume(IReusableData inputData)
    {
        consumersQueue.Consume(inputData);
    }

    public void Fill(Input2Log log)
    {
        log.Add("Category And Property");
        consumersQueue.Fill(log);
    }

}

/*
 * Row view for one property entry in a preset. It forwards remove clicks and category or property
 * picks as events, exposes the picker's current category and property, and shows or hides the drag
 * handle, drop borders and a click blocker according to edit permission. Awake binds the picker to
 * the data source of the Panels3D singleton, so that singleton must exist when the row is
 * instantiated.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using aux;
using static ralveto.Project.Props5.Search;

public class PresetEditorElementProperty : BaseView5
{
    [SerializeField] private CategoryAndPropertyPickers categoryAndPropPicker;
    [SerializeField] private Button removeBtn;
    [SerializeField] private GameObject clickBlocker;
    [SerializeField] private Button buttonCategory;
    [SerializeField] private Button buttonProperty;

    public RectTransform draggedArea;
    public RectTransform dropArea;
    public GameObject topBorder;
    public GameObject botBorder;
    public RectTransform rectTransform { get { return thisContainer; } }

    public event Action OnRemoveClicked;
    public event Action OnUserChangeCatOrProp;

    private void Awake()
    {
        removeBtn.onClick.AddListener(() => OnRemoveClicked?.Invoke());
        thisContainer = transform as RectTransform;

        // The picker must be initialised before its selection event is hooked and before SetProp
        // fills it.
        PropertyConditionDataSource applicationDataSource = LSingleton<Panels3D>.Instance.dataSource;
        categoryAndPropPicker.Init(applicationDataSource);
        categoryAndPropPicker.OnUserChangedSelection += OnUserChangeSelection_Handler;
    }

    public void SetIsInteractble(bool value)
    {
        this.buttonCategory.interactable = value;
        this.buttonProperty.interactable = value;
    }

    public void ConsumeInput(input2.IReusableData inputData)
    {
        this.categoryAndPropPicker.Consume(inputData);
    }

    private void OnUserChangeSelection_Handler()
    {
        OnUserChangeCatOrProp?.Invoke();
    }

    public CategoryData GetCategory()
    {
        return categoryAndPropPicker.currentCategory;
    }

    public PropertyData GetProperty()
    {
        return categoryAndPropPicker.currentProperty;
    }

    /// <summary>
    /// A null attribute clears both pickers. Otherwise the category is rebuilt from the attribute's
    /// category name and display name, and the property from the attribute itself.
    /// </summary>
    public void SetProp(ralveto.db.AttribBase attr)
    {
        if (attr == null)
        {
            categoryAndPropPicker.SetData(null, null);
        }
        else
        {
            var nameType = new PropertyCondition.NameType(attr.category_name, attr.category_display_name);
            categoryAndPropPicker.SetData(new CategoryData(nameType), new PropertyData(attr));
        }
    }

    /// <summary>
    /// On a read-only row the remove button and drag handle are hidden and clickBlocker is shown
    /// over the row.
    /// </summary>
    public void ToggleCanBeEdited(bool value)
    {
        removeBtn.gameObject.SetActive(value);
        draggedArea.gameObject.SetActive(value);
        clickBlocker.SetActive(!value);
    }

    /// <summary>
    /// Adds the picker's currently active gesture-blocking rects to the caller's list.
    /// </summary>
    public void GetActiveDropdownGesturesHandlers(List<RectTransform> list)
    {
        categoryAndPropPicker.GetActiveGesturesBlockers(list);
    }

    /// <summary>
    /// Repositioning the row also collapses any open picker dropdown, except when VR is forced.
    /// </summary>
    public override void SetPosition(float x, float y)
    {
        base.SetPosition(x, y);
        if (VRManager.VRForced == false)
        {
            categoryAndPropPicker.Collapse();    
        }
        
    }
}

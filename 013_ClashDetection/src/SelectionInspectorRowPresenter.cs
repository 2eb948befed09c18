/*
 * Presenter for one row of selected-entity data: it holds the entity's props, its row index and
 * its selected and focused flags. It owns the pooled views that show the row only while the row is
 * near the viewport. Create spawns the main cell, the extra cells and the remove button from the
 * column builder, fills them and wires their input to the presenter's own events. Release unhooks
 * and recycles them but keeps the data and flags, so a row can be created and released repeatedly
 * while scrolling. Column widths come from the shared width dictionary.
 */
using static ralveto.Project.Props5;
using UnityEngine;

public class SelectionInspectorRowPresenter
{
    private SelectionInspectorElementRowMainColumn mainView;
    private SelectionInspectorElementAddRowContainer addView;
    private SelectionInspectorElementBtnRemove removeBtnView;

    public int ID { get; private set; }

    bool isFocused;
    string Name;
    bool isSelected;
    Sprite cachedIcon;
    SelInspector.ButtonStatesAggregator statesAggregator;
    SelInspector.ColumnBuilder columnBuilder;

    /// <summary>
    /// Only the main and extra views are checked; the remove button is not part of this test.
    /// </summary>
    public bool IsViewExist => mainView != null && addView != null;

    public PropsHelper.EntitiesProps Data { get; private set; }

    SelectionInspector.ColumnsWidthDict widthDict;

    public event System.Action RequestFocus;
    public event System.Action OnClick;
    public event System.Action RequestUnselect;
    public event System.Action OnRightClick;
    public event System.Action OnSelectBtnClick;
    public bool IsSelected => isSelected;

    /// <summary>
    /// Looks the icon up once and caches it; a null result is not cached, so the lookup runs again
    /// next time.
    /// </summary>
    Sprite objectIcon => cachedIcon != null ? cachedIcon : (cachedIcon = HelperV5.GetIconForEntity(Data.entity, true));

    public SelectionInspectorRowPresenter(PropsHelper.EntitiesProps data, SelInspector.ColumnBuilder columnBuilder, SelectionInspector.ColumnsWidthDict wd, int ID, bool isFocused, bool isSelected)
    {
        // No views exist yet, so SetEntity, UpdatePosY and the setters only store data here, and
        // the views pick it up in Create.
        SetEntity(data);
        this.columnBuilder = columnBuilder;
        this.ID = ID;
        widthDict = wd;
        UpdatePosY();
        SetIsFocused(isFocused);
        SetIsSelected(isSelected);
        statesAggregator = new SelInspector.ButtonStatesAggregator();
        statesAggregator.OnRefreshEvent += StatesAggregator_OnRefreshed;
    }

    /// <summary>
    /// Applies the aggregated hover state to the extra cells.
    /// </summary>
    private void StatesAggregator_OnRefreshed(bool value)
    {
        if (IsViewExist) addView.SetHover(value);
    }

    public void Tick()
    {
        if (IsViewExist && statesAggregator != null)
            statesAggregator.Tick();
    }

    public void PropsOrderChangedHandler()
    {
        RefreshViewData();
    }

    public void SetIsFocused(bool value)
    {
        isFocused = value;
        if (IsViewExist)
            mainView.SetIsFocused(value);
    }

    private void SetEntity(PropsHelper.EntitiesProps data)
    {
        Data = data;
        RefreshViewData();
    }

    public EntityID GetEntity()
    {
        return Data.entity;
    }

    public void Create()
    {
        // Both views must exist before RefreshViewData, which returns early otherwise, and the
        // remove button must exist before Subscribe, which dereferences it.
        CreateMainView();
        CreateAddView();
        RefreshViewData();
        SpawnRemoveBtn();
        UpdatePosY();
        Subscribe();

        // Links the two views' state controllers to the aggregator, whose refresh drives the extra
        // cells' hover.
        statesAggregator.LinkControllers(new[] { mainView.GetButtonStateController(), addView.GetButtonStateController() });
    }

    private void SpawnRemoveBtn()
    {
        if (removeBtnView == null)
        {
            removeBtnView = columnBuilder.SpawnRemoveBtn();
        }
    }

    private void CreateMainView()
    {
        if (mainView == null)
        {
            mainView = columnBuilder.SpawnMainColumn();
            mainView.gameObject.SetActive(true);
            mainView.SetSelected(isSelected);
            mainView.SetObjectIcon(objectIcon);
        }
    }

    private void CreateAddView()
    {
        if (addView == null)
        {
            addView = columnBuilder.SpawnAddColumn();
            addView.SetSelected(isSelected);
        }
    }

    private void RefreshViewData()
    {
        if (!IsViewExist) return;
        // Values come first because UpdateElement creates the extra cells, and the extra view's
        // SetWidth skips cells that do not exist yet.
        RefreshValues();
        var columns = columnBuilder.Columns;
        // Column 0 is the main view, and columns 1..n-1 map to extra cells 0..n-2. For example, 4
        // columns size the main view and extra cells 0, 1 and 2.
        mainView.SetWidth(widthDict.GetWidth(columns[0].attrib));
        for (int i = 1; i < columns.Count; i++)
        {
            addView.SetWidth(i - 1, widthDict.GetWidth(columns[i].attrib));
        }
        SetIsSelected(isSelected);
        SetIsFocused(isFocused);
    }

    public void RefreshValues()
    {
        if (!IsViewExist) return;
        var columns = columnBuilder.Columns;
        mainView.SetValue(GetAttCaption(0));
        for (int i = 1; i < columns.Count; i++)
        {
            addView.UpdateElement(GetAttCaption(i), i - 1);
        }
    }

    private string GetAttCaption(int index)
    {
        // A missing column and a missing attribute both show as an empty string rather than
        // failing.
        if (columnBuilder.Columns.Count <= index)
            return "";
        
        var colHash = columnBuilder.Columns[index].attrib.Hash;
        var val = Data.GetAttrib(colHash);
        if (val == null) return "";

        return GetValue(val);
    }

    private string GetValue(AttribValue att)
    {
        return UnitsConverter.FormatValueToString(att.Value);
    }

    public void Release()
    {
        if (IsViewExist)
        {
            statesAggregator.Clear();
            // Unsubscribe runs while all three views are still set, since it dereferences each of
            // them.
            Unsubscribe();
            ReleaseMainView();
            ReleaseAddView();
            ReleaseDeselectBtn();
        }
    }

    private void ReleaseDeselectBtn()
    { 
        if (removeBtnView != null)
        {
            removeBtnView.Recycle(false);
            removeBtnView = null;
        }
    }

    private void ReleaseMainView()
    {
        if (mainView != null)
        {
            mainView.Recycle(false);
            mainView = null;
        }
    }

    private void ReleaseAddView()
    {
        if (addView != null)
        {
            addView.Recycle(false);
            // Clear also resets hover and returns every extra cell to its own pool.
            addView.Clear();
            addView = null;
        }
    }

    private void Subscribe()
    {
        removeBtnView.OnClick += DeselectBtn_ClickHandler;
        removeBtnView.OnRightClick += OnRightClick_Handler;

        mainView.ShowBtn_Click += ShowBtn_ClickHandler;
        mainView.SelectBtn_Click += SelectBtn_ClickHandler;
        mainView.OnRightClick += OnRightClick_Handler;
        mainView.OnClick += OnClickHandler;
        mainView.OnDoubleClick += OnDoubleClickHandler;

        addView.OnClick += OnClickHandler;
        addView.OnRightClick += OnRightClick_Handler;
        addView.OnDoubleClick += OnDoubleClickHandler;
    }

    private void Unsubscribe()
    {
        removeBtnView.OnClick -= DeselectBtn_ClickHandler;
        removeBtnView.OnRightClick -= OnRightClick_Handler;

        mainView.ShowBtn_Click -= ShowBtn_ClickHandler;
        mainView.SelectBtn_Click -= SelectBtn_ClickHandler;
        mainView.OnRightClick -= OnRightClick_Handler;
        mainView.OnClick -= OnClickHandler;
        mainView.OnDoubleClick -= OnDoubleClickHandler;

        addView.OnClick -= OnClickHandler;
        addView.OnRightClick -= OnRightClick_Handler;
        addView.OnDoubleClick -= OnDoubleClickHandler;
    }

    private void OnDoubleClickHandler()
    {
        RequestFocus?.Invoke();
    }

    private void OnClickHandler()
    {
        OnClick?.Invoke();
    }

    private void ShowBtn_ClickHandler()
    {
        RequestFocus?.Invoke();
    }

    private void DeselectBtn_ClickHandler()
    {
        RequestUnselect?.Invoke();
    }

    private void UpdatePosY()
    {
        // Rows stack downward: ID 3 sits at 3 row heights, applied as a negative anchored y.
        SetPosY(HelperV5.UIElementHeight * ID);
    }

    public void SetPosY(float y)
    {
        if (addView != null)
        {
            addView.rectTransform.anchoredPosition = new Vector3(0, -y);
        }

        if (mainView != null)
        {
            mainView.rectTransform.anchoredPosition = new Vector3(0, -y);
        }

        if (removeBtnView != null)
        {
            removeBtnView.rectTransform.anchoredPosition = new Vector3(0, -y);
        }
    }

    /// <summary>
    /// Index is an extra-cell index, which is the table column index minus one.
    /// </summary>
    public void SetColumnWidth(int index, float width)
    {
        if (addView != null)
        {
            addView.SetWidth(index, width);
        }
    }

    private void OnRightClick_Handler()
    {
        OnRightClick?.Invoke();
    }

    private void SelectBtn_ClickHandler()
    {
        OnSelectBtnClick?.Invoke();
    }

    public void SetIsSelected(bool value)
    {
        isSelected = value;
        // Stores the flag even without views, so Create can apply it later.
        if (mainView != null)
            mainView.SetSelected(value);
        if (addView != null)
            addView.SetSelected(value);
    }
}

/*
 * Manage-stamps mode used with the no-stamps panel. Construction shows the panel's has-rights view
 * and the common toolbar, and forwards the panel's create and add-demo requests to
 * OnCreateTemplateClick and OnAddDefaultStampsClick. The delete and export buttons are hidden. The
 * list, selection and input handlers do nothing. Close unsubscribes and hides the panel and the
 * toolbar.
 */
using System;
using input2;

public class ManageStampsAddDefaultStamsMode : IManageStampMode
{
    private IManageStampAddDefaultUI ui;

    /// <summary>
    /// Constructed with a visibility property of false, so this mode offers no delete button. The
    /// export button below is set up the same way.
    /// </summary>
    private ToggleButtonData _deleteBtnData = new ToggleButtonData()
    {
        isVisible = new EventedProperty<bool>(false)
    };
    public ToggleButtonData deleteBtnData => this._deleteBtnData;
    
    private ToggleButtonData _exportBtnData = new ToggleButtonData()
    {
        isVisible = new EventedProperty<bool>(false)
    };
    public ToggleButtonData exportBtnData => this._exportBtnData;

    /// <summary>
    /// Empty default handlers allow the events to be raised without a null check.
    /// </summary>
    public event Action OnAddDefaultStampsClick = () => { };
    public event Action OnCreateTemplateClick = () => { };

    public ManageStampsAddDefaultStamsMode(IManageStampAddDefaultUI ui)
    {
        this.ui = ui;
        ToggleView(true);
        ui.noStampsPanel.OnCreateStamp += HandleCreateTemplate;
        ui.noStampsPanel.OnAddDemoStamps += HandleAdd;
    }
    
    public void Close()
    {
        this.ui.noStampsPanel.OnCreateStamp -= HandleCreateTemplate;
        this.ui.noStampsPanel.OnAddDemoStamps -= HandleAdd;
        ToggleView(false);
    }

    void ToggleView(bool visible)
    {
        if (visible)
        {
            this.ui.noStampsPanel.ShowHasRightsPanel();
        }
        else
        {
            this.ui.noStampsPanel.Close();
        }
        
        this.ui.ToggleCommonToolbarVisible(visible);
    }

    void HandleAdd()
    {
        this.OnAddDefaultStampsClick();
    }

    void HandleCreateTemplate()
    {
        this.OnCreateTemplateClick();
    }

    public ManageStampsUI.ViewMode ListElementsMode => ManageStampsUI.ViewMode.REGULAR;

    public void HandleCategoryModel_Click(StampCategoryPresenterSpecific categoryModel, ui6.IHasMultiSelectedState previousSelectedElement)
    {
    }

    public void HandleSelectionChanged(IStampListElement element)
    {
    }

    public void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel, ui6.IHasMultiSelectedState previousSelectedElement)
    {
    }

    public void Consume(IReusableData inputData)
    {
    }

    public void Fill(Input2Log log)
    {
    }
}

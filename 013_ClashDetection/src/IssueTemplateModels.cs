/*
 * Declares the manage-stamps mode contract and ToggleButtonData, which bundles a button's
 * visibility, interactable and state properties with its click action. The mode hands out delete
 * and export button data and handles category, stamp and selection clicks.
 */
using RTLTMPro;
using UnityEngine;
using static vim.Marker;
using input2;
using iGUI;

public interface IManageStampMode : IConsumer
{
    ToggleButtonData deleteBtnData { get; }
    ToggleButtonData exportBtnData { get; }
    ManageStampsUI.ViewMode ListElementsMode { get; }

    void Close();
    void HandleCategoryModel_Click(StampCategoryPresenterSpecific categoryModel, ui6.IHasMultiSelectedState previousSelectedElement);
    void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel, ui6.IHasMultiSelectedState previousSelectedElement);
    void HandleSelectionChanged(IStampListElement element);
}

public struct ToggleButtonData
{
    public IGetEventedProperty<bool> isVisible;
    public IGetEventedProperty<bool> isInteractable;
    public IGetEventedProperty<bool> state;
    public System.Action clickHandler;
}

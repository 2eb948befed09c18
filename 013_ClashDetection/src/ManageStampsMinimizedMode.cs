/*
 * Input mode that leaves the stamp manager passive. The delete and export buttons are default
 * values, list items use the regular view, and every selection, click, close and input call does
 * nothing.
 */
using input2;
using ui6;
using vim;

public class ManageStampsMinimizedMode : IManageStampMode, IConsumer
{
	public ToggleButtonData deleteBtnData => default(ToggleButtonData);
	public ToggleButtonData exportBtnData => default(ToggleButtonData);
	public ManageStampsUI.ViewMode ListElementsMode => ManageStampsUI.ViewMode.REGULAR;

	public void Close()
	{
	}

	public void HandleSelectionChanged(IStampListElement element)
	{
	}

	public void HandleCategoryModel_Click(StampCategoryPresenterSpecific categoryModel, IHasMultiSelectedState previousSelectedElement)
	{
	}

	public void HandleStamp_Click(StampCategoryPresenterSpecific categoryModel, StampTypePresenterSpecific stampModel, IHasMultiSelectedState previousSelectedElement)
	{
	}

	public void Consume(IReusableData inputData)
	{
	}

	public void Fill(Input2Log log)
	{
	}
}

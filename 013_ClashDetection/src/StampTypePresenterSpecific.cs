/*
 * Specializes the generic stamp-type presenter for StampType. The category, the vim stamp and
 * category data, and the broken state all come from the wrapped stamp, and the view is exposed
 * through GEtView. Create is a static factory around the constructor.
 */
using ui6;
using vim;

public class StampTypePresenterSpecific : StampTypePresenter<StampType>, IManageStampListElement
{
	public StampTypeView GEtView()
	{
		return View;
	}

	public StampTypePresenterSpecific(StampTypePresenterCreateData<StampType> createData) : base(createData)
	{
	}
	public static StampTypePresenterSpecific Create(StampTypePresenterCreateData<StampType> createData)
	{
		return new StampTypePresenterSpecific(createData);
	}

	public StampsCategory GetCategory()
	{
		return stamp.category;
	}

	public override MarkerPreset TryGetCategoryData()
	{
		return stamp.vimCategoryData;
	}

	public override MarkerPreset TryGetStampData()
	{
		return stamp.vimStampData;
	}

	/// <summary>
	/// Hands the stamp's own IsBroken flag to the base presenter.
	/// </summary>
	protected override bool CheckNeedShowBroken()
	{
		return stamp.IsBroken;
	}

}

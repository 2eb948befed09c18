/*
 * Specializes the generic category presenter for StampsCategory. It exposes the wrapped category,
 * the vim data of the multi-selected child stamps, the category's vim data, and the category's
 * broken flag to the base class.
 */
using System.Collections.Generic;

using vim;

public class StampCategoryPresenterSpecific : StampCategoryPresenter<StampsCategory, StampTypePresenterSpecific, StampType>, IManageStampListElement
{
	public StampCategoryPresenterSpecific(StampCategoryPresenterCreateDataSpecific createData) : base(createData)
	{
	}

	public StampsCategory GetCategory()
	{
		return category;
	}

	/// <summary>
	/// Keeps the child presenters whose IsMultiSelected is set and maps each to its stamp's
	/// vimStampData. The list is empty when nothing is selected.
	/// </summary>
	public List<MarkerPreset> GetMultiSelectedStamps()
	{
		return stampPresenters
			.FindAll(st => st.IsMultiSelected)
			.ConvertAll<MarkerPreset>( st2 => st2.stamp.vimStampData);
	}

	public override MarkerPreset TryGetCategoryData()
	{
		return category.TryGetVimData();
	}

	protected override bool CheckNeedShowBroken()
	{
		return category.IsBroken;
	}
}

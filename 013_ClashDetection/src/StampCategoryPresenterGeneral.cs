/*
 * Specializes the generic stamp category presenter for general category data; its marker preset
 * lookup only logs an error and returns null.
 */
using vim;

public class StampCategoryPresenterGeneral : StampCategoryPresenter<IGeneralCategoryData, StampTypePresenterGeneral, IStampDataForList>
{
    public StampCategoryPresenterGeneral(StampCategoryPresenterCreateDataGeneral createData) : base(createData)
    {
    }

    public override vim.MarkerPreset TryGetCategoryData()
    {
        UnityEngine.Debug.LogError("not implemented but possible");
        return null;
    }
}



/// <summary>
/// Create data closed over the same types.
/// </summary>
public class StampCategoryPresenterCreateDataGeneral : StampCategoryPresenterCreateData<IGeneralCategoryData,
    StampTypePresenterGeneral, IStampDataForList>
{
}

/// <summary>
/// Closes the generic stamps list builder over the general presenter and data types.
/// </summary>
public class GeneralStampsListBuilder : StampsListBuilder<StampCategoryPresenterGeneral, IGeneralCategoryData,
    StampTypePresenterGeneral, IStampDataForList>
{
}

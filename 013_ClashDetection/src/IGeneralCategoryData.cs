// New in the build: written from its callers (copied, recent and project stamp categories listed
// together in the stamp pickers).
/// <summary>
/// A stamp category of any kind, listed with IStampDataForList items.
/// </summary>
public interface IGeneralCategoryData : ICategoryDataForList<IStampDataForList>
{
}

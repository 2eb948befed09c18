/// <summary>
/// A named category with an id and a type that holds stamp data elements for lists.
/// </summary>
public interface ICategoryDataForList<STAMP_DATA> :  IGotName, UIHelper.IElementsHolder<STAMP_DATA> where STAMP_DATA : IStampDataForList
{
    string id { get; }
    StampCategoryType type { get; }
}

/*
 * Specializes the generic stamp type presenter for stamp list data; both marker preset lookups log
 * an error and return null.
 */
using vim;

public class StampTypePresenterGeneral : StampTypePresenter<IStampDataForList>
{
    public StampTypePresenterGeneral(StampTypePresenterCreateData<IStampDataForList> createData) : base(createData)
    {
    }

    public override vim.MarkerPreset TryGetCategoryData()
    {
        UnityEngine.Debug.LogError("not implemented but possible");
        return null;
    }

    public override vim.MarkerPreset TryGetStampData()
    {
        UnityEngine.Debug.LogError("not implemented but possible");
        return null;
    }
}

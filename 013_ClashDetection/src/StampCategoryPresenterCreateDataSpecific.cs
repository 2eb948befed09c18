/// <summary>
/// Binds the generic category create-data to the concrete stamp category, presenter and stamp
/// types.
/// </summary>
public class StampCategoryPresenterCreateDataSpecific : StampCategoryPresenterCreateData<StampsCategory, StampTypePresenterSpecific, StampType>
{
	
}

/*
 * Exposes popup visibility as a read-only evented bool property.
 */
namespace ClashDetection
{
	public interface IPopupVisible
	{
		IGetEventedProperty<bool>		VisibleProp					{ get; }
	}

}

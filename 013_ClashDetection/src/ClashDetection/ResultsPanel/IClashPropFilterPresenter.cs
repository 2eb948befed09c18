/*
 * List filter presenter whose scope and mode clicks are raised as events and refreshed through
 * matching methods.
 */
namespace ClashDetection.ResultsPanel
{
	public interface IClashPropFilterPresenter<T>: IListFilterPresenter<T>
	{
		event System.Action<ClashResultFilterScope>				OnScopeClicked;
		event System.Action<ListFilterMode>						OnModeClicked;

		void								RefreshScope				( ClashResultFilterScope scope );
		void								RefreshMode					( ListFilterMode mode );
	}
}

/*
 * Filter presenter raising scope clicks and refreshing its shown scope from outside.
 */
namespace ClashDetection.ResultsPanel
{
	public interface IScopedFilterPresenter: IFilterPresenter
	{
		event System.Action<ClashResultFilterScope>				OnScopeClicked;
		void								RefreshScope				( ClashResultFilterScope scope );
	}
}

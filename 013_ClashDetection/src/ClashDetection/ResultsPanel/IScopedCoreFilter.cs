/*
 * Core filter with a ClashResultFilterScope read via Scope, set via SetScope.
 */
namespace ClashDetection.ResultsPanel
{
	public interface IScopedCoreFilter: ICoreFilter
	{
		ClashResultFilterScope		Scope				{ get; }

		void						SetScope			( ClashResultFilterScope scope );
	}
}

/*
 * Filter that processes a list of ClashBase items as a cancellable Task, sharing an
 * AsyncFiltersCache passed in by the caller.
 */
using System.Threading;
using System.Threading.Tasks;
using ClashDetection.TestPanel;

namespace ClashDetection.ResultsPanel
{
	public interface IAsyncCoreFilter: ICoreFilter
	{
		Task			ProcessFilter				( CancellationToken cancelToken, System.Collections.Generic.List<ClashBase> clashDatas, AsyncFiltersCache cache );
	}
}

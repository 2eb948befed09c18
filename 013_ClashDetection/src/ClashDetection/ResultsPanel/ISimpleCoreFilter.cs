/*
 * Core filter whose ProcessFilter handles a single IClashData per call.
 */
namespace ClashDetection.ResultsPanel
{
	public interface ISimpleCoreFilter : ICoreFilter
	{
		void ProcessFilter ( IClashData clashData );
	}
}

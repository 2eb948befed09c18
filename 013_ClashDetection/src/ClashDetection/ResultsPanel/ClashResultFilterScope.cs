
/*
 * Whether a result filter applies to groups or to subclashes.
 */
namespace ClashDetection.ResultsPanel
{
	public enum ClashResultFilterScope
	{
		Groups,
		Subclashes
	}
}

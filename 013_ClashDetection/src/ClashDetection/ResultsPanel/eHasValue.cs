/*
 * Whether a field has one value, multiple values, or none.
 */
namespace ClashDetection.ResultsPanel
{
	public enum eHasValue
	{
		HasValue,
		Multiple,
		NoValue
	}
}

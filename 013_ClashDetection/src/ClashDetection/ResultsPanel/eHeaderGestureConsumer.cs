/*
 * Header part under the pointer as GetHoverHandler reports: none, body, or border.
 */
namespace ClashDetection.ResultsPanel
{
	public enum eHeaderGestureConsumer
	{
		None,
		HeaderBody,
		HeaderBorder
	}
}

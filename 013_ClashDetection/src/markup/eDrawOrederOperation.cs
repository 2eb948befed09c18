/*
 * Four draw-order moves: one step or all the way, forward or backward.
 */
namespace markup
{
	public enum eDrawOrederOperation
	{
		BRING_FORWARD,
		BRING_TO_FRONT,
		SEND_BACKWARD,
		SEND_TO_BACK
	}
	
}

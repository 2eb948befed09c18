/*
 * Measurement mode handling gestures; activated, closed, and fed reusable input data.
 */
using input2;

namespace Measurements2D
{
	public interface IMode: IAdvancedGestureHandler
	{
		void				Activate				( );
		void				Close					( );
		void				Consume					( IReusableData inputData );
	}
}

/*
 * Gesture-handling submode that is activated, closed, and consumes reusable input data.
 */
using input2;

namespace Measurements2D
{
	public interface ICreationSubmode: IAdvancedGestureHandler
	{
		void				Consume					( IReusableData inputData );
		void				Activate				( );
		void				Close					( );
	}
}

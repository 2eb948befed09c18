/*
 * Window mode contract: activate, close, and react to transitions between two eWindowState values.
 */
namespace ClashDetection
{
	public interface IMode
	{
		void WindowChangedStateHandler( ClashDetectionWindowController.eWindowState from, ClashDetectionWindowController.eWindowState to );
		void Activate							( );
		void Close								( );
	}
}


/*
 * Info field controller that attaches to a settings panel, refreshes, and releases.
 */
namespace ClashDetection.TestPanel.Info
{
	public interface IFieldController
	{
		void				SetView					( ClashTestSettingsPanel view );
		void				RefreshView				( );
		void				ReleaseView				( );
	}
}

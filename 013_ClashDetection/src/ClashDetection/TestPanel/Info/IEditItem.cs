/*
 * Toggle-consuming edit item bound to a settings panel view, released later, and told whenever the
 * clash test changes.
 */
using UnityEngine;
using Evvirel;
using ralveto;
using input2;

namespace ClashDetection.TestPanel.Info
{
	public interface IEditItem: IToggleConsumer
	{
		void				ProcessTestChanged		( ClashTestDataWrapper clashTest );

		void				SetView					( ClashTestSettingsPanel view );
		void				ReleaseView				( );
	}
}

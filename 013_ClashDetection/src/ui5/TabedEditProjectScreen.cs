/*
 * Base for edit-project screens whose content lives in a TabScreen: each lifecycle step and the
 * view reset run on the base screen first and then the same step runs on the tab panel, which must
 * be assigned in the inspector.
 */
using application.logic;
using ui5;
using UnityEngine;

namespace ui5
{
	#region TabedEditProjectScreen

	public abstract class TabedEditProjectScreen : EditProjectScreen
	{
		[SerializeField]
		protected TabScreen contentPanelController = null;

		#region EditProjectScreen
		protected override void ViewWillDisappear()
		{
			base.ViewWillDisappear();			
			contentPanelController.ViewWillDisappear();
		}

		protected override void ViewDidDisappear()
		{
			base.ViewDidDisappear();			
			contentPanelController.ViewDidDisappear();
		}

		protected override void ViewWillAppear()
		{
			base.ViewWillAppear();			
			contentPanelController.ViewWillAppear();
		}

		protected override void ViewDidAppear()
		{			
			base.ViewDidAppear();
			contentPanelController.ViewDidAppear();
		}

		protected override void ResetView()
		{
            base.ResetView();
			contentPanelController.ResetModel();
		}

		#endregion
	}

	#endregion
}

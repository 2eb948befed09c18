/*
 * Title view raising edit-requested, edit-canceled and edit-completed events, the last carrying a
 * string, and refreshed from a title plus two flags.
 */
using System;
using input2;
using ui6;
using UnityEngine;

namespace ClashDetection.IssueAutomation.Advanced
{
	public interface IAdvancedAutomationRuleTitleView
	{
		event Action	OnEditTitleRequested;
		event Action	OnEditTitleCanceled;
		event Action<string> OnEditTitleCompleted;

		void RefreshTitleView ( string title, bool isViewOnly, bool isEditingNow );
	}
}

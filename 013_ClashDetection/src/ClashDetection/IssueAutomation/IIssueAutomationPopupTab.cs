/*
 * Issue automation tab with settable visibility, refreshed from a clash test and view-only flag;
 * commit and type-switch attempts report their outcome through a bool callback.
 */
using System;
using ClashDetection.TestPanel;

namespace ClashDetection.IssueAutomation
{
	public interface IIssueAutomationPopupTab
	{
		bool			Visible									{ set; get; }

		void			RefreshFields							( ClashTestDataWrapper clashTest, bool isViewOnly );
		void			RefreshLocale							( );

		void			TryCommitEditedState					( Action<bool> callback );
		void			TryPrepareSwitchToOtherType				( Action<bool> callback );
	}
}

/*
 * Field controller: RefreshData takes a clash test and view-only flag; RefreshView redraws it.
 */
using ClashDetection.TestPanel;
using input2;
using ui6;

namespace ClashDetection.IssueAutomation.Simple
{
	public interface IFieldController
	{
		void RefreshData ( ClashTestDataWrapper clashTest, bool isViewOnly );
		void RefreshView ( );
	}
}

/*
 * Build source that also checks invalid conditions and writes blocker errors into a caller list.
 */
using System.Collections.Generic;

namespace FindItems
{
	public interface IConditionBuildSource: IConditionBuildBaseSource
	{
		bool				CheckAnyInvalidConditions	( );
		void				GetBlockerErrors			( List<string> errorOutputList );
	}
}

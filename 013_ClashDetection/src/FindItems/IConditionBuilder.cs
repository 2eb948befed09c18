/*
 * Builder that receives conditions, brackets, logical operators and search-in markers, then tries
 * to build a Set or Condition from a source, giving failure text in an out errorCaption string.
 */
using static ralveto.Project.Props5.Search;

namespace FindItems
{
	public interface IConditionBuilder
	{
		void				AddCondition				( Condition condition );
		void				AddLeftBracket				( );
		void				AddRightBracket				( );
		void				AddLogical					( (LogicalOP logicalOP, bool isInverted) logical );
		void				AddSearchIn					( );

		Set					TryBuildSearchSet			( IConditionBuildSource source, bool isPrune, Set.ResolutionEnum filter, out string errorCaption );
		Condition			TryBuildCondition			( IConditionBuildSource source, out string errorCaption );
		Condition			TryBuildCondition			( IConditionBuildSource source, bool isPrune, Set.ResolutionEnum filter, out string errorCaption );
	}
}

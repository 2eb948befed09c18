/*
 * Gives the current sorting type and whether sorting is ascending.
 */
namespace issue {
	namespace sorting
	{
		public interface ISortingOptionsProvider {
			SortingType GetSortingType();

			bool GetAscending();
		}

	}
}

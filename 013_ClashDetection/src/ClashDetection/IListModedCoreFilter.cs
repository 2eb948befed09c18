/*
 * List filter that also carries a ListFilterMode, read via Mode and set via SetMode.
 */
namespace ClashDetection
{
	public interface IListModedCoreFilter<T>: IListCoreFilter<T>
	{
		ListFilterMode			Mode				{ get; }

		void					SetMode				( ListFilterMode mode );
	}
}

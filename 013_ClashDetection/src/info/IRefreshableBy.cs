/*
 * Generic contract for something that is refreshed from a value of type DATA.
 */
namespace info {
	public interface IRefreshableBy<DATA> {
		void Refresh(DATA data);
	}
}

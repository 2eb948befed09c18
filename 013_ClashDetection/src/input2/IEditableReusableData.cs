/*
 * Input data snapshot from IReusableData that can also be refreshed in place.
 */
namespace input2
{
	public interface IEditableReusableData : IReusableData
	{
		void Refresh();
	}
}

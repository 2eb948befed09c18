/*
 * Minimal filter contract: report whether it is in default state, and Reset, which returns a bool.
 */
namespace ClashDetection
{
	public interface ICoreFilter
	{
		bool				IsDefaultState		{ get; }

		bool				Reset				( );
	}
}

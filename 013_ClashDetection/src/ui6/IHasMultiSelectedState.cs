// New in the build: written from its callers (stamp lists: shift-click toggles the range between the
// previous and the current multi-selected element).
namespace ui6
{
	/// <summary>
	/// A list element that can be one of several selected elements.
	/// </summary>
	public interface IHasMultiSelectedState
	{
		bool IsMultiSelected { get; }
	}
}

// New in the build: written from its callers (the markup edit modes' hover cursor works on the
// markup manager through it).
namespace markup
{
	/// <summary>
	/// Markup manager in edit mode: finds the front markup under a condition and maps the mouse into
	/// markup space.
	/// </summary>
	public interface IManagerEditMode<T> : IGetFrontMarkup<T>, IMarkupMouseTransformer where T : class, IDraggableMarkup {
	}
}

/*
 * Drawable markup part with an id that updates render data passed by ref.
 */
using static VectorDocumentProcessor;

namespace markup
{
	public interface IVectorMarkupDrawablePart
	{
		int Id { get; }
		void UpdateRenderData(ref MarkupData data);
	}
}

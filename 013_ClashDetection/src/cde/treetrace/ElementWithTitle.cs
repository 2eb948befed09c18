/*
 * Base for trail elements that have a title. Subclasses supply display, opening and element type;
 * the title and an optional fixed width are held here.
 */
namespace cde.treetrace
{
	public abstract class ElementWithTitle : ITreeTraceElement
	{
		public abstract void ShowIn(ITreeTraceElementView elementView);
		public abstract void OpenIn(ITreeTraceElementOpener opener);
		public abstract TreeTraceElementType ElementType { get; }

		public string Title { get; protected set; }
		public ElementWithTitle(string title)
		{
			Title = title;
		}

		public float? FixWidth { get; set; }
	}
}

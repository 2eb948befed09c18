/*
 * Base for titled trail elements that can be collapsed; the flag is set at construction and may be
 * changed later.
 */
namespace cde.treetrace
{
	public abstract class CollapsableElement : ElementWithTitle
	{
		public bool Collapsed { get; set; }

		public CollapsableElement(string title, bool collapsed = false) : base (title)
		{
			Collapsed = collapsed;
		}

		public override void ShowIn(ITreeTraceElementView elementView)
		{
			elementView.Show(this);
		}
	}
}

/*
 * Trail element for a Box file, titled with the file name. It shows in the view as a file, and
 * opening it does nothing.
 */
using static amazon.lib.Box;

namespace cde.treetrace
{
	public class BoxFileElement : ElementWithTitle
	{
		public ItemShort FileItem { get; }

		public BoxFileElement(ItemShort file) : base (file.name)
		{
			this.FileItem = file;
		}
		public override void ShowIn(ITreeTraceElementView elementView)
		{
			elementView.Show(this);
		}

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			//Nothing
		}

		public override TreeTraceElementType ElementType => TreeTraceElementType.File;
	}
}

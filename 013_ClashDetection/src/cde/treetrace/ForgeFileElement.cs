/*
 * Trail element for a Forge file whose title comes from ForgeHelper.GetName(file?.version), so a
 * null file passes null there. It shows as a file, and opening it does nothing.
 */
using static amazon.lib.Forge;

namespace cde.treetrace
{
	public class ForgeFileElement : ElementWithTitle
	{
		public ItemInfo File { get; }

		public ForgeFileElement(ItemInfo file) : base(ForgeHelper.GetName(file?.version))
		{
			File = file;
		}

		public override TreeTraceElementType ElementType => TreeTraceElementType.File;

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			//Nothing
		}

		public override void ShowIn(ITreeTraceElementView elementView)
		{
			elementView.Show(this);
		}
	}
}

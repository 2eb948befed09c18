/*
 * Root of a Forge trail, titled with ForgeHelper.ForgeProjectTitle at construction and typed as a
 * CDE shortcut. It both shows and opens.
 */
using static amazon.lib.Forge;

namespace cde.treetrace
{
	public class ForgeRootElement : CollapsableElement
	{
		public ForgeRootElement() : base (ForgeHelper.ForgeProjectTitle)
		{
		}

		public override TreeTraceElementType ElementType => TreeTraceElementType.CdeShortcut;

		public override void ShowIn(ITreeTraceElementView elementView)
		{
			elementView.Show(this);
		}

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}
	}
}

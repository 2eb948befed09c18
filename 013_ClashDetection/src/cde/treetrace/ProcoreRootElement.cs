/*
 * Root of a Procore trail, titled with ProcoreHelper.ProcoreProjectTitle when built and typed as a
 * CDE shortcut. It shows and opens through its own overloads.
 */
using static amazon.lib.Procore;

namespace cde.treetrace
{
	public class ProcoreRootElement : CollapsableElement
	{
		public ProcoreRootElement () : base(ProcoreHelper.ProcoreProjectTitle)
		{
		}

		public override void ShowIn(ITreeTraceElementView elementView)
		{
			elementView.Show(this);
		}

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}

		public override TreeTraceElementType ElementType => TreeTraceElementType.CdeShortcut;
	}
}

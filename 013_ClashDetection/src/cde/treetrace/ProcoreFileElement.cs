/*
 * Trail element for a Procore file, titled with its name and typed as a file. Its view overload
 * displays it.
 */
using static amazon.lib.Procore;

namespace cde.treetrace
{
	public class ProcoreFileElement : ElementWithTitle
	{
		public File File { get; }


		public ProcoreFileElement(File file) : base(file.name)
		{
			File = file;
		}

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			/* Файл нельзя открыть*/
		}

		public override void ShowIn(ITreeTraceElementView elementView)
		{
			elementView.Show(this);
		}


		public override TreeTraceElementType ElementType => TreeTraceElementType.File;
	}
}

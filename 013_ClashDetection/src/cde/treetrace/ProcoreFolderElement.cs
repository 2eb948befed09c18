/*
 * Collapsible trail element for a Procore folder, titled with the folder name. Opening passes it
 * to the opener's overload for this type.
 */
using static amazon.lib.Procore;

namespace cde.treetrace
{
	public class ProcoreFolderElement : CollapsableElement
	{
		public Folder Folder { get; }

		public ProcoreFolderElement(Folder folder, bool collapsed = false) : base(folder.name, collapsed)
		{
			Folder = folder;
		}

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}

		public override TreeTraceElementType ElementType => TreeTraceElementType.Folder;
	}
}

/*
 * Collapsible trail element for a Forge folder, titled by ForgeHelper.GetName. Opening passes it
 * to the opener's overload for this type.
 */
using forge=amazon.lib.Forge;

namespace cde.treetrace
{
	public class ForgeFolderElement : CollapsableElement
	{
		public forge.FolderInfo Folder { get;  }

		public ForgeFolderElement(forge.FolderInfo folder, bool collapsed = false) : base(ForgeHelper.GetName(folder), collapsed)
		{
			Folder = folder;
		}

		public override TreeTraceElementType ElementType => TreeTraceElementType.Folder;

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}
	}
}

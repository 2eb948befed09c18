/*
 * Collapsible trail element for a Box folder that keeps the folder item and its parent's id.
 * Opening passes it to the opener's overload for this type.
 */
using static amazon.lib.Box;

namespace cde.treetrace
{
	public class BoxFolderElement : CollapsableElement
	{

		public ItemShort FolderItem { get; }
		public string ParentId { get; }

		public BoxFolderElement (ItemShort folder, string parentId, bool collapsed = false) : base(folder.name, collapsed)
		{
			this.FolderItem = folder;
			this.ParentId = parentId;
		}

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}
	
		public override TreeTraceElementType ElementType => TreeTraceElementType.Folder;
	}
}

/*
 * Turns a Box folder's path_collection into trail elements placed after a fixed root element. It
 * rebuilds that list on each GetElements call, so repeated calls do not accumulate entries.
 */
using static amazon.lib.Box;
using System;
using System.Collections.Generic;
using cde.homefolder;

namespace cde.treetrace
{
	public class ConnectBoxPathBuilder : ITreeTracePathBuilder
	{
		private Folder currentFolder;
		private BoxRootElement boxElement;
		private List<BoxFolderElement> folderElements;

		public event Action OnRefresh;

		public ConnectBoxPathBuilder(Folder currentFolder)
		{
			this.currentFolder = currentFolder;

			this.boxElement = new BoxRootElement();
			this.folderElements = new List<BoxFolderElement>();

			OnRefresh?.Invoke();
		}


		private void BuildNaiveFoldersList()
		{
			if(currentFolder.path_collection != null && currentFolder.path_collection.entries.Count > 0)
			{
				// The loop starts at 1, so entry 0 is never listed and serves only as the parent
				// of entry 1; for example, entries A, B, C give B (parent A) and C (parent B).
				for(int i = 1; i < currentFolder.path_collection.entries.Count; ++i)
				{
					ItemShort wholePathFolderItem = currentFolder.path_collection.entries[i - 1];

					var installFolder = new BoxFolderElement(currentFolder.path_collection.entries[i], wholePathFolderItem.id);
					folderElements.Add(installFolder);
				}
			}


			// The current folder is appended unless its id is "0"; its parent id may be null.
			if (currentFolder.id != "0")
			{
				var installFolder = new BoxFolderElement(currentFolder, currentFolder.parent?.id);
				folderElements.Add(installFolder);
			}
		}




		public void Clear()
		{
			folderElements.Clear();
		}

		public void Dispose()
		{
			Clear();
		}

		public PathBuilderElements GetElements()
		{
			Clear();
			BuildNaiveFoldersList();
			return new PathBuilderElements(null, boxElement, folderElements);
		}
	}
}

/*
 * Holds the title and Box item for one list row; Folder is set only when the row is built from a
 * full folder.
 */
using amazon.lib;

namespace integration.box
{
    public class ConnectBoxFolderItemModel
    {
        public string Title { get; private set; }
        public Box.ItemShort Item { get; private set; }
        public Box.Folder Folder { get; private set; }

        public ConnectBoxFolderItemModel(Box.Folder folder)
        {
            Folder = folder;
            Item = folder;
            Title = folder.name;
        }

        /// <summary>
        /// Rows built this way leave Folder null.
        /// </summary>
        public ConnectBoxFolderItemModel(Box.ItemShort item)
        {
            Item = item;
            Title = item.name;
        }
    }
}

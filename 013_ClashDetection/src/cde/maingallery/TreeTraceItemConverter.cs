/*
 * Turns main gallery item models into tree trace elements so an item can be shown in the trace.
 * Box models branch on IsFolder, while each Procore and Forge model type maps to one element type.
 * Folder elements are created with false as their last argument.
 */
using cde.treetrace;

namespace cde.maingallery
{
    public class TreeTraceItemConverter
    {
        public ElementWithTitle Convert(BoxItemModel boxItemModel)
        {
            if (boxItemModel.IsFolder)
                return new BoxFolderElement(boxItemModel.Item, boxItemModel.ParentId, false);
            else
                return new BoxFileElement(boxItemModel.Item);
        }

        public ElementWithTitle Convert(ProcoreFileModel procoreFileModel)
        {
            return new ProcoreFileElement(procoreFileModel.File);
        }

        public ElementWithTitle Convert(ProcoreFolderModel procoreFolderModel)
        {
            return new ProcoreFolderElement(procoreFolderModel.Folder, false);
        }

        public ElementWithTitle Convert(ForgeFileModel forgeFileModel)
        {
            return new ForgeFileElement(forgeFileModel.File);
        }

        public ElementWithTitle Convert(ForgeFolderModel forgeFolderModel)
        {
            return new ForgeFolderElement(forgeFolderModel.Folder, false);
        }
    }
}

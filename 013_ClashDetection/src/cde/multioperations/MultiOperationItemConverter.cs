namespace cde.multioperations
{
    using cde.maingallery;

    /// <summary>
    /// Turns a gallery item model into the item that multi-operations (attach, make available
    /// offline, export) work on. Written from its callers: each model calls the overload for itself.
    /// </summary>
    public class MultiOperationItemConverter
    {
        public BaseMultiOperationItem Convert(BoxItemModel model)
        {
            return new BoxMultiOperationItem(model.Item, model.IsFolder, model.ItemFlags, model.FileExtension);
        }

        public BaseMultiOperationItem Convert(ForgeFileModel model)
        {
            return new ForgeFileMultiOperationItem(model.File, model.ItemFlags, model.FileExtension);
        }

        public BaseMultiOperationItem Convert(ForgeFolderModel model)
        {
            return new ForgeFolderMultiOperationItem(model.Folder, model.ItemFlags);
        }

        public BaseMultiOperationItem Convert(ProcoreFileModel model)
        {
            return new ProcoreFileMultiOperationItem(model.File, model.ItemFlags, model.FileExtension);
        }

        public BaseMultiOperationItem Convert(ProcoreFolderModel model)
        {
            return new ProcoreFolderMultiOperationItem(model.Folder, model.ItemFlags);
        }
    }
}

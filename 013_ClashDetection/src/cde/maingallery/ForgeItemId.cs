/*
 * Identifies a Forge file or folder by its string id for gallery lookups. Only the Forge file and
 * folder overloads of IsThis can match, so this id never matches an item from another provider.
 */
namespace cde.maingallery
{
    /// <summary>
    /// Id of AutoDesk item.
    /// 
    /// Main Gallery Item Id used when we want to compare using Id.
    /// </summary>
    public class ForgeItemId : IMainGalleryItemId
    {
        private string id;

        public ForgeItemId(string id)
        {
            this.id = id;
        }

        public bool IsSame(IMainGalleryItemId other)
        {
            // Any id that is not a ForgeItemId, including null, is never the same.
            var otherBox = other as ForgeItemId;
            if (otherBox == null)
            {
                return false;
            }
            return id == otherBox.id;
        }

        public bool IsThis(BoxItemModel model)
        {
            return false;
        }

        public bool IsThis(ProcoreFileModel model)
        {
            return false;
        }

        public bool IsThis(ProcoreFolderModel model)
        {
            return false;
        }

        public bool IsThis(ForgeFileModel model)
        {
            // A null model, or a model without a File, gives false. Otherwise the string ids are
            // compared.
            return model == null || model.File == null ? false : id == model.File.id;
        }

        public bool IsThis(ForgeFolderModel model)
        {
            // Same null handling as for files, but the comparison uses the folder's id.
            return model == null || model.Folder == null ? false : id == model.Folder.id;
        }
    }
}

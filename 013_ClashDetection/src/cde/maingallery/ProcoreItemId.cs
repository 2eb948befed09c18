/*
 * Identifies a Procore file or folder by its numeric id. Only the Procore file and folder
 * overloads of IsThis can match.
 */
namespace cde.maingallery
{
    /// <summary>
    /// Id of Procore item.
    /// 
    /// Main Gallery Item Id used when we want to compare using Id.
    /// </summary>
    public class ProcoreItemId : IMainGalleryItemId
    {
        /// <summary>
        /// Nullable, so two ids that are both null compare as equal under C# lifted equality, in
        /// IsThis and IsSame alike.
        /// </summary>
        private long? id;

        public ProcoreItemId(long? id)
        {
            this.id = id;
        }

        public bool IsThis(BoxItemModel model)
        {
            return false;
        }

        public bool IsThis(ProcoreFileModel model)
        {
            // Compares with the file's id; reached when a ProcoreFileModel passes itself in.
            return this.id == model.File.id;
        }

        public bool IsThis(ProcoreFolderModel model)
        {
            return this.id == model.Folder.id;
        }

        public bool IsSame(IMainGalleryItemId other)
        {
            // Ids from other providers, and null, are never the same.
            var otherProcore = other as ProcoreItemId;
            if (otherProcore == null)
            {
                return false;
            }
            return this.id == otherProcore.id;
        }

        public bool IsThis(ForgeFileModel model)
        {
            return false;
        }

        public bool IsThis(ForgeFolderModel model)
        {
            return false;
        }
    }
}

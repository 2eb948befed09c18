/*
 * Identifies a Box item by its string id so gallery code can find or compare items. Every IsThis
 * overload except the Box one answers false, so this id never matches an item from another
 * provider.
 */
namespace cde.maingallery
{
    /// <summary>
    /// Id of Box item.
    /// 
    /// Main Gallery Item Id used when we want to compare using Id.
    /// </summary>
    public class BoxItemId : IMainGalleryItemId
    {
        /// <summary>
        /// Box id string, compared with ordinal string equality.
        /// </summary>
        private string id;

        public BoxItemId(string id)
        {
            this.id = id;
        }

        public bool IsThis(BoxItemModel model)
        {
            // Reached from BoxItemModel.IsThis, which passes itself in so that this overload is
            // selected.
            return id == model.Item.id;
        }

        public bool IsThis(ProcoreFileModel model)
        {
            return false;
        }

        public bool IsThis(ProcoreFolderModel model)
        {
            return false;
        }

        public bool IsSame(IMainGalleryItemId other)
        {
            // Any id that is not a BoxItemId, including null, gives false.
            var otherBox = other as BoxItemId;
            if (otherBox == null)
            {
                return false;
            }
            return this.id == otherBox.id;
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

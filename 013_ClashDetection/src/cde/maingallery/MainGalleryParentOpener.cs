/*
 * Opens, in the main gallery, the folder that contains a given Box, Procore or Forge item, with
 * that item preselected. Each overload gets the item's id and path from the item itself, passing
 * along the path provider set through SetPathSourceProvider.
 */
using ralveto;
using aux;

namespace cde.maingallery
{
    public class MainGalleryParentOpener : IPathSourceProviderChangeHandler
    {
        private IPathSourceProvider psProvider;

        public void SetPathSourceProvider(IPathSourceProvider provider)
        {
            this.psProvider = provider;
        }

        public void Open(BoxItemModel item)
        {
            IMainGalleryItemId itemToSelect = item.GetId().nn;
            PathSource pathSource = item.GetPathSource(psProvider);
            
            // Opening ParentId with itemToSelect set shows the parent folder and selects the item
            // in it.
            BoxOpenData baseOpenData = BoxOpenData.GetForFolder(item.ParentId, itemToSelect, pathSource, null);

            LSingleton<Gallery>.Instance.ShowMainGallery(baseOpenData);
        }

        public void Open(IProcoreItemModel item)
        {
            IMainGalleryItemId itemToSelect = item.GetId().nn;
            PathSource pathSource = item.GetPathSource(psProvider);
            
            ProcoreOpenData baseOpenData = ProcoreOpenData.GetForFolder(item.ParentId, itemToSelect, pathSource, null);

            LSingleton<Gallery>.Instance.ShowMainGallery(baseOpenData);
        }

        public void Open(IForgeItemModel item)
        {
            IMainGalleryItemId itemToSelect = item.GetId().nn;
            PathSource pathSource = item.GetPathSource(psProvider);

            ForgeOpenData baseOpenData = ForgeOpenData.GetForFolder(item.ParentId, null, itemToSelect, pathSource, null);

            LSingleton<Gallery>.Instance.ShowMainGallery(baseOpenData);
        }
    }
}

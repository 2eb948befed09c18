using System;
using cde.maingallery;

namespace cde.treetrace
{
    /// <summary>
    /// Feeds the trail view: the path of the folder on show (from a path source or the Box folder
    /// of the connect dialog) and the selected item at its end; clicks on the trail's elements are
    /// passed on.
    /// </summary>
    public class TreeTraceController : ITreeTraceController
    {
        private readonly TreeTraceItemConverter converter;
        private ITreeTraceView view;

        public event Action<ITreeTraceElement> OnElementClick;

        public TreeTraceController(TreeTraceItemConverter converter)
        {
            this.converter = converter;
        }

        public void InitView(ITreeTraceView view)
        {
            if (this.view != null)
                this.view.OnElementClick -= View_OnElementClick;
            this.view = view;
            if (this.view != null)
                this.view.OnElementClick += View_OnElementClick;
        }

        private void View_OnElementClick(ITreeTraceElement element)
        {
            OnElementClick?.Invoke(element);
        }

        public void Clear()
        {
            view?.Clear();
        }

        public void ShowSelectedItem(ElementWithTitle selectedItem)
        {
            view?.SetSelectedElement(selectedItem);
        }

        public void ShowSelectedItem(IMainGalleryItemModel selectedItem)
        {
            view?.SetSelectedElement(selectedItem == null || converter == null ? null : selectedItem.Convert(converter));
        }

        public void ShowPathFromSource(PathSource pathSource)
        {
            view?.RefreshPathBuilder(pathSource == null ? null : new PathSourcePathBuilder(pathSource));
        }

        public void ShowPathForConnectBoxDialog(amazon.lib.Box.Folder folder)
        {
            view?.RefreshPathBuilder(folder == null ? null : new ConnectBoxPathBuilder(folder));
        }

        public void HandleAvailableWidthChanged()
        {
            view?.HandleAvailableWidthChanged();
        }
    }
}

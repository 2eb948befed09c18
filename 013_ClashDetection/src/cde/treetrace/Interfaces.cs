/*
 * Contracts for a path trail of home, root, folder and file elements that has to fit an available
 * width. A controller takes the view, clears it, shows a selected item or a path source, and
 * passes width changes on. The view draws elements from a path builder and reports clicks as
 * ITreeTraceElement. Elements use double dispatch: ShowIn passes the element to a view with one
 * Show overload per element type, and OpenIn passes it to an opener. Width checks give text, icon
 * and padding measures for fitting elements.
 */
using static amazon.lib.Box;

namespace cde.treetrace
{
    public interface IElementsWidthChecker
    {
        float GetPreferredWidth(string text = null);
        float GetTextPreferredWidth(string text);
        float ElementIconWidth { get; }
        float PaddingBetweenIconAndText { get; }
        float MinimalTextWidth { get; }
    }

    public interface ITreeTraceElement
    {
        void ShowIn(ITreeTraceElementView elementView);
        void OpenIn(ITreeTraceElementOpener opener);
        TreeTraceElementType ElementType { get; }
    }

    public interface ITreeTraceElementOpener
    {
        /// <summary>
        /// Open has overloads for home, roots and folders only; file, loading, error and truncation
        /// elements have Show overloads but no Open.
        /// </summary>
        void Open(BoxRootElement element);
        void Open(BoxFolderElement element);
        void Open(HomeElement homeElement);
        void Open(ProcoreRootElement procoreRootElement);
        void Open(ProcoreFolderElement procoreFolderElement);
        void Open(ForgeRootElement forgeRootElement);
        void Open(ForgeFolderElement forgeFolderElement);
    }

    public interface ITreeTraceElementView : IElementsWidthChecker
    {
        event System.Action OnClick;

        void Show(BoxRootElement element);
        void Show(BoxFileElement boxFileElement);
        void Show(LoadingIndicatorElement element);
        void Show(ErrorLoadingIndicatorElement element);
        void Show(CollapsableElement element);
        void Show(HomeElement homeElement);
        void Show(MultiDotTruncationElement element);
        void Show(ProcoreRootElement procoreRootElement);
        void Show(ProcoreFileElement procoreFileElement);
        void Show(ForgeRootElement forgeRootElement);
        void Show(ForgeFileElement forgeFileElement);
    }

    public interface ITreeTraceController
    {
        event System.Action<ITreeTraceElement> OnElementClick;

        void InitView(ITreeTraceView view);
        void Clear();
        void ShowSelectedItem(ElementWithTitle selectedItem);
        void ShowSelectedItem(maingallery.IMainGalleryItemModel selectedItem);
        void ShowPathFromSource(maingallery.PathSource pathSource);
        void ShowPathForConnectBoxDialog(amazon.lib.Box.Folder folder);
        void HandleAvailableWidthChanged();
    }

    public interface ITreeTraceView
    {
        void Clear();
        void RefreshPathBuilder(ITreeTracePathBuilder newBuilder);
        void SetSelectedElement(ElementWithTitle element);
        void HandleAvailableWidthChanged();
        event System.Action<ITreeTraceElement> OnElementClick;
    }
}

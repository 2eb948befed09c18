
/*
 * Contracts for assembling a path's elements, and the roles an element can report. A path builder
 * hands out its elements, can be cleared or disposed, and raises OnRefresh. An elements builder
 * takes folders, one root per source, home, and loading or error markers. Home is 0, the default
 * role.
 */
namespace cde.treetrace
{
    public interface ITreeTracePathBuilder
    {
        event System.Action OnRefresh;

        PathBuilderElements GetElements();
        void Clear();
        void Dispose();
    }

    public interface IPBElementsBuilder
    {
        void AddFolder(BoxFolderElement element);
        void AddFolder(ProcoreFolderElement element);
        void AddFolder(ForgeFolderElement element);
        
        void SetCdeRoot(BoxRootElement element);
        void SetCdeRoot(ProcoreRootElement element);
        void SetCdeRoot(ForgeRootElement element);
        
        void SetHome(HomeElement element);
        
        void SetLoading(LoadingIndicatorElement element);
        void SetError(ErrorLoadingIndicatorElement element);
    }

    public enum TreeTraceElementType
    {
        Home,
        CdeShortcut,
        Error,
        Loading,
        MultiDot,
        Folder,
        File
    }
}

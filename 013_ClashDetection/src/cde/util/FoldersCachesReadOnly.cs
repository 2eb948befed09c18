using amazon.lib;

namespace cde.util {
    /// <summary>
    /// The read-only views of the per-service folder caches (FoldersCaches.cs) that the subfolder
    /// selection checkers take.
    /// </summary>
    public interface IBoxFoldersCacheReadOnly : IFoldersCacheReadOnly<string, Box.Folder> {
    }

    public interface IProcoreFoldersCacheReadOnly : IFoldersCacheReadOnly<long?, Procore.Folder> {
    }

    public interface IForgeFoldersCacheReadOnly : IFoldersCacheReadOnly<string, Forge.FolderInfo> {
    }
}

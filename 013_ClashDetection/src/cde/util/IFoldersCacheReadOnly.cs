/*
 * Read-only folder cache views: a plain one raising OnFolderAdded, and a typed lookup by id.
 */
using System;

namespace cde.util
{
    public interface IFoldersCacheReadOnly
    {
        event Action OnFolderAdded;
    }

    public interface IFoldersCacheReadOnly<ID, FOLDER> : IFoldersCacheReadOnly
    {
        bool TryGetValue(ID id, out FOLDER folder);
    }
}

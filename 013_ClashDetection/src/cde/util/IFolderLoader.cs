/*
 * Folder loader process reporting a T with a bool on success, or a ResultInfo on error.
 */
using System;
using amazon.lib;
using loader;

namespace cde.util
{
    public interface IFolderLoader<T> : ILoaderProcess
    {
        event Action<T, bool> OnSuccess;
        event Action<ResultInfo> OnError;
        
        void Dispose();
    }
}

/*
 * Exposes any ILoader as a load process: Load starts the wrapped loader, and each result it
 * delivers is raised through OnResult.
 */
using System;
using UnityEngine;

namespace loader
{
    public class LoaderAdaper<DATA> : ILoaderProcess
    {
        public event Action<DATA> OnResult;

        private ILoader<DATA> loader;

        public LoaderAdaper(ILoader<DATA> loader)
        {
            this.loader = loader;
        }

        public void Load()
        {
            this.loader.Load(HandleResult);
        }

        private void HandleResult(DATA data)
        {
            OnResult?.Invoke(data);
        }
    }
}

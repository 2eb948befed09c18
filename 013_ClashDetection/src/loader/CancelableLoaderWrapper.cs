/*
 * Wraps a loader so its result can be ignored: Cancel clears the stored handler, so a load that
 * finishes later notifies no one. The inner load keeps running.
 */
using System;

namespace loader
{
    public class CancelableLoaderWrapper<DATA> : ICancelableLoader<DATA>, ILoader<DATA>, ICancelable
    {
        private ILoader<DATA> loader;
        private Action<DATA> loadHandler;

        public CancelableLoaderWrapper(ILoader<DATA> loader)
        {
            this.loader = loader;
        }

        public void Load(Action< DATA > loadHandler)
        {
            // A new Load replaces the handler, so only the latest caller is notified.
            this.loadHandler = loadHandler;
            this.loader.Load(HandleLoadDone);
        }

        private void HandleLoadDone(DATA data)
        {
            loadHandler?.Invoke(data);
        }


        public void Cancel()
        {
            loadHandler = null;
        }
    }
}

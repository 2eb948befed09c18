/*
 * Mode used while one stored search set is fetched. Construction turns on the loading view,
 * Activate starts the request, and the outcome is reported through OnLoadFinished or OnLoadFailed.
 * Close drops the pending callback and both event subscriptions and turns the loading view off, so
 * a result that arrives after the mode is replaced is ignored. Buttons and hotkeys are off in this
 * mode, adding conditions only logs a warning, and replacing a condition still goes to the shared
 * Context.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using static ralveto.Project.Props5.Search;
using vim;

namespace FindItems
{
    using Marker = vim.Marker;
    internal class ModeLoading : IMode
    {
        /// <summary>
        /// Wraps a single fetch of a stored search set. Cancel only forgets the callback, so a
        /// result that arrives later reaches no one.
        /// </summary>
        private class SearchSetLoader : loader.ILoader<Set, ResultInfo>, loader.ICancelable
        {
            public MarkerSearchSet mss { get; }
            private Action<Set, ResultInfo> callback;

            public SearchSetLoader(MarkerSearchSet mss)
            {
                this.mss = mss;
            }

            public void Load(Action<Set, ResultInfo> loadHandler)
            {
                callback = loadHandler;
                Marker.api.SearchSets.RequestGetSetUnhandled(mss, default, HandleRequestDone);
            }

            /// <summary>
            /// The request reports the result first and the set second; the callback takes them in
            /// the opposite order.
            /// </summary>
            private void HandleRequestDone(ResultInfo result, Set searchSet)
            {
                callback?.Invoke(searchSet, result);
            }

            public void Cancel()
            {
                callback = null;
            }
        }

        public bool IsVisible => true;
        public bool buttonsAvaliable => false;

        public event Action<Set> OnLoadFinished;
        public event Action<MarkerSearchSet, ResultInfo> OnLoadFailed;

        private Context context;

        private SearchSetLoader loader;

        public ModeLoading(Context context, MarkerSearchSet searchSetToLoad)
        {
            this.context = context;
            loader = new SearchSetLoader(searchSetToLoad);

            context.SetLoadingView(true);
        }

        public void Activate()
        {
            this.loader.Load(HandleSearchSetLoaded);
        }

        /// <summary>
        /// ChangeCurrentMode runs this before the next mode is built, including from inside a load
        /// callback; afterwards the loader is gone and neither event has subscribers.
        /// </summary>
        public void Close()
        {
            TryStopLoader();

            OnLoadFinished = null;
            OnLoadFailed = null;

            context.SetLoadingView(false);
        }

        private void HandleSearchSetLoaded(Set set, ResultInfo result)
        {
            if (result.IsOk)
            {
                OnLoadFinished?.Invoke(set);
            }
            else
            {
                // loader.mss is read before the handler runs, because the handler normally
                // switches modes and Close then sets loader to null.
                OnLoadFailed?.Invoke(loader.mss, result);
            }

            loader = null;
        }

        private void TryStopLoader()
        {
            if (loader != null)
            {
                loader.Cancel();
                loader = null;
            }
        }

        #region NotInRegularMode
        public void AddPropertyConditions(List<ralveto.Project.Props5.AttribValue> attribValues, PropertyCondition.FlagsEnum flags)
        {
            UnityEngine.Debug.LogWarning("AddPropertyConditions won't work in Loading mode");
        }

        public void AddCondition(GroupPresenter targetGroup, Condition condition)
        {
            UnityEngine.Debug.LogWarning("AddCondition won't work in Loading mode");
        }
        #endregion

        public void ReplaceCondition(ISingleConditionPresenter presenter, Condition condition)
        {
            context.ReplaceCondition(presenter, condition);
        }

        #region Input

        public void Consume(input2.IReusableData inputData)
        {

        }

        public void Fill(input2.Input2Log log)
        {

        }
        #endregion
    }
}

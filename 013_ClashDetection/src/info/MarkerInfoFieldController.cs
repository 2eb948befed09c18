/*
 * Connects a data source to a field view. FieldController subscribes to an IDataProvider and
 * redraws its preview whenever the provider reports a change. BaseGenericDataProvider is a
 * provider that holds one fixed value and raises the change event on request.
 */
using System;
using UnityEngine;

namespace info
{
    public class BaseGenericDataProvider<T> : IDataProvider<T>
    {
        public event Action OnDataChanged;

        private T data;

        public BaseGenericDataProvider(T data)
        {
            this.data = data;
        }

        /// <summary>
        /// Always returns the instance given to the constructor; after changing that instance, call
        /// CallDataChange so listeners read it again.
        /// </summary>
        public T GetData() => data;

        public void CallDataChange()
        {
            OnDataChanged?.Invoke();
        }
    }

    public class FieldController<PREVIEW, DATA> : IClearableSetHandler<DATA>, ISetProvider<IDataProvider<DATA>>, IClearable where PREVIEW : IRefreshableBy<DATA>, IClearable
    {
        private PREVIEW previewUI;
        private IChangeVisible visibilityChanger;

        private IDataProvider<DATA> dataProvider;

        public FieldController(PREVIEW previewUI, IChangeVisible visibilityChanger)
        {
            this.previewUI = previewUI;
            this.visibilityChanger = visibilityChanger;
        }

        public void Clear()
        {
            SetProvider(null);
        }

        /// <summary>
        /// The old provider is unsubscribed first, so setting the same provider again does not add
        /// its handler twice. A non-null provider shows the field and draws its data at once; null
        /// hides the field and clears the preview.
        /// </summary>
        public void SetProvider(IDataProvider<DATA> provider)
        {
            if(dataProvider != null)
            {
                dataProvider.OnDataChanged -= DataProvider_OnDataChanged;
            }
            dataProvider = provider;
            visibilityChanger.SetVisible(dataProvider != null);
            if (dataProvider != null)
            {
                previewUI.Refresh(dataProvider.GetData());
                dataProvider.OnDataChanged += DataProvider_OnDataChanged;
            }
            else
            {
                previewUI.Clear();
            }
        }

        private void DataProvider_OnDataChanged()
        {
            previewUI.Refresh(dataProvider.GetData());
        }
    }
}

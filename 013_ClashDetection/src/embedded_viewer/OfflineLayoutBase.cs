/*
 * Base MonoBehaviour for an offline status strip. While IsActive holds, Update compares
 * CurrentSize with the last width every frame and calls Refresh only when it changes. Subclasses
 * use Refresh to hide parts that don't fit. Connect binds a string property to SetDateText and
 * detaches the previous one first; a null property clears the text.
 */
using aux;
using ui5;
using UnityEngine;

namespace embedded_viewer
{
    public abstract class OfflineLayoutBase : MonoBehaviour
    {


        /// <summary>
        /// Starts at 0, so Refresh first runs once a non-zero width is seen.
        /// </summary>
        float lastSize;
        protected abstract bool IsActive { get; }
        protected abstract float CurrentSize { get; }

        protected abstract void Refresh(float size);
        protected abstract void SetDateText(string str);


        /// <summary>
        /// The widths add up to thresholds: the icon needs 30, the offline text 70 and the
        /// last-sync text 150.
        /// </summary>
        protected const float iconWidth = 30f;
        protected const float offilneTextWidth = 40f;
        protected const float lastSyncTextWidth = 80f;

        void Update()
        {
            if(IsActive)
            {
                var currentSize = CurrentSize;
                if(lastSize != currentSize)
                {
                    lastSize = currentSize;
                    Refresh(currentSize);
                }
            }
        }

        IGetEventedProperty<string> lastConnection;

        /// <summary>
        /// Detaching before replacing keeps an old property from still writing the date text.
        /// </summary>
        public void Connect(IGetEventedProperty<string> stringConnection)
        {
            if(lastConnection != null)
            {
                lastConnection.OnChanged -= SetDateText;
            }
            lastConnection = stringConnection;
            if(lastConnection != null)
            {
                lastConnection.SetHandlerAndRefresh(SetDateText);
            }
            else
            {
                SetDateText(string.Empty);
            }

        }
    }
}

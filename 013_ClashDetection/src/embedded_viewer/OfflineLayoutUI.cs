/*
 * Unity UI version of the offline strip. IsActive is always true, so the container width is
 * checked every frame, and the parts are shown or hidden through ToggleActive5.
 */
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace embedded_viewer
{
    public class OfflineLayoutUI : OfflineLayoutBase
    {
        [SerializeField] public RectTransform container;
        [SerializeField] ToggleActive5 icon;
        [SerializeField] ToggleActive5 offilneText;
        [SerializeField] ToggleActive5 LastSyncText;

        [SerializeField] Text offlineSyncDateText;

        protected override bool IsActive => true;

        protected override float CurrentSize => container.rect.width;

        protected override void SetDateText(string str)
        {
            offlineSyncDateText.text = str;
        }

        /// <summary>
        /// The comparisons use &gt;=, so a width of exactly 150 shows all three parts, while 149
        /// hides the last-sync text.
        /// </summary>
        protected override void Refresh(float currentSize)
        {
            float threshHold = iconWidth;
            icon.SetState(currentSize >= threshHold);
            threshHold += offilneTextWidth;
            offilneText.SetState(currentSize >= threshHold);
            threshHold += lastSyncTextWidth;
            LastSyncText.SetState(currentSize >= threshHold);
        }
    }
}

/*
 * iGUI version of the offline strip. It counts as active while the container is enabled, measures
 * the container's width, writes the date into an Element label, and enables parts by width.
 */
using iGUI;
using ui.common;
using UnityEngine;

namespace embedded_viewer
{
    public class OfflineLayoutIGUI : OfflineLayoutBase
    {

        [SerializeField] public iGUIElement container;
        [SerializeField] iGUIElement icon;
        [SerializeField] iGUIElement offilneText;
        [SerializeField] iGUIElement LastSyncText;

        [SerializeField] Element offlineSyncDateText;

        protected override bool IsActive => container.enabled;

        protected override float CurrentSize => container.rect.width;

        protected override void SetDateText(string str)
        {
            offlineSyncDateText.label.text = str;
        }

        /// <summary>
        /// The thresholds add up as the parts are checked. For a width of 100, the icon (at least
        /// 30) and the offline text (at least 70) are enabled, while the last-sync text, which
        /// needs 150, is disabled.
        /// </summary>
        protected override void Refresh(float currentSize)
        {
            float threshHold = iconWidth;
            icon.setEnabled(currentSize >= threshHold);
            threshHold += offilneTextWidth;
            offilneText.setEnabled(currentSize >= threshHold);
            threshHold += lastSyncTextWidth;
            LastSyncText.setEnabled(currentSize >= threshHold);
        }
    }    
}

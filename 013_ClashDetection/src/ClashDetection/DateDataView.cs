/*
 * Shows a date filter value in a list entry as a date label plus a label saying whether the value
 * is absolute or relative. Both Refresh overloads fall back to Clear when given null, so the entry
 * shows "-" with the kind label hidden.
 */
using Date;
using Date.Filter;
using System;
using System.Globalization;
using UnityEngine;
using Daltalia.Localization;

namespace ClashDetection
{
    /// <summary>
    /// Displays date data in a filter list box entry
    /// </summary>
    [Serializable]
    public class DateDataView : IDateDataView
    {
        #region <<INSPECTOR>>

        [SerializeField]
        private ZText dateLabel;


        [SerializeField]
        private ZText isRelativeLabel;

        #endregion

        #region  <<IDateDataView>>

        public void Refresh(AbsoluteDateData data)
        {
            if (data == null)
            {
                Clear();
                return;
            }

            isRelativeLabel.enabled = true;
            isRelativeLabel.text = aux.UserText.DateDataAbsolute;
            RefreshDateLabel(data.Value);
        }


        public void Refresh(DerivativeDateData data)
        {
            if (data == null)
            {
                Clear();
                return;
            }

            isRelativeLabel.enabled = true;
            isRelativeLabel.text = aux.UserText.DateDataRelative;
            RefreshDateLabel(data.Value);
        }


        public void Clear()
        {
            isRelativeLabel.enabled = false;
            dateLabel.text = "-";
        }

        #endregion

        /// <summary>
        /// The culture comes from the current localization. The year is compared with the current
        /// UTC year: if now is in year N, a date in N renders as "MMM dd" and any other year as
        /// "MMM dd, yyyy".
        /// </summary>
        private void RefreshDateLabel(DateTime dt)
        {
            CultureInfo culture = LocalizationImpl.Instance.currentCulture;

            DateTime utcNow = DateTime.UtcNow;

            //displaying Year only when it's not the same year as now
            if (dt.Year == utcNow.Year)
            {
                dateLabel.text = dt.ToString("MMM dd", culture);
            }
            else
            {
                dateLabel.text = dt.ToString("MMM dd, yyyy", culture);
            }
        }
    }
}

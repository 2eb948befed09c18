/*
 * Shows one end of a date rule as a label. With no data it shows a dash; otherwise it shows a
 * relative or absolute tag and the date in the current UI culture, adding the year only when it
 * differs from the current UTC year.
 */
using Date;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using Daltalia.Localization;

namespace issue.filter.date
{
    public class DateDataView : MonoBehaviour
    {
        [SerializeField] Element dateLabel;
        [SerializeField] Element isRelativeLabel;

        public void Refresh(IDateData data)
        {
            if (data == null)
            {
                isRelativeLabel.enabled = false;
                dateLabel.Title = "-";
                return;
            }

            isRelativeLabel.enabled = true;
            isRelativeLabel.Title = data.IsRelative ? UserText.DateDataRelative : UserText.DateDataAbsolute;

            var culture = LocalizationImpl.Instance.currentCulture;
            var currentTime = System.DateTime.UtcNow;
            var value = data.Value;

            if (value.Year == currentTime.Year)
                dateLabel.Title = value.ToString("MMM dd", culture);
            else
                dateLabel.Title = value.ToString("MMM dd, yyyy", culture);
        }
    }
}

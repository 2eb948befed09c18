/*
 * Read-only Created field for one issue. It takes the marker once in the constructor and always
 * registers with the created-date controller. The static GetViewData converts the creation time to
 * local time and formats it as dd/MMM/yyyy in the current localization culture. The result has no
 * edit handler, is not editable and uses normal style.
 */
using vim;


namespace info
{
    /// <summary>
    /// view only property
    /// </summary>
    public class IssueCreatedSingleInfo : GenericBaseInfo<MarkerInfoCommonField.RefreshData, MarkerInfoGuiElements.CommonFieldController>, ISingleInfoField, ICommonInfoField
    {
        /// <summary>
        /// Taken once from issue.data in the constructor.
        /// </summary>
        vim.Marker data;

        protected override MarkerInfoGuiElements.CommonFieldController Controller
        {
            get
            {
                return ge.createdFieldController;
            }
        }

        public IssueCreatedSingleInfo(MarkerComponent issue)
        {
            data = issue.data;
            Init();
        }

        protected override bool HasDataForController()
        {
            return true;
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            return GetViewData(data);
        }

        public static MarkerInfoCommonField.RefreshData GetViewData(vim.Marker data)
        {
            var culture = Daltalia.Localization.LocalizationImpl.Instance.currentCulture;
            // MMM is the culture's abbreviated month name, so the same date reads differently per
            // language.
            string created = data.Created.ToLocalTime().ToString("dd/MMM/yyyy", culture);
            return new MarkerInfoCommonField.RefreshData()
            {
                EditHandler = null,
                isEditable = false,
                isInherited = false,
                mode = MarkerInfoCommonField.Mode.NORMAL,
                style = MarkerInfoCommonField.eStyle.Normal,
                text = created
            };
        }
    }
}

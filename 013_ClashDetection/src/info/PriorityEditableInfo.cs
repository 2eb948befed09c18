/*
 * Shows an issue priority as an icon and a localized label inside the multi-mode editable field
 * base. Refresh gives the base class the shared data, whether a priority exists, and the inherited
 * and multiple flags. Only when a priority is present does it store it and update the icon and
 * label. A language change relabels from the last stored priority.
 */
using vim;
using UnityEngine;
using Daltalia.Localization;
using aux;

namespace info
{
	using Marker = vim.Marker;
	public class PriorityEditableInfo : BaseMultiModeEditableInfo, IRefreshableBy<PriorityEditableInfo.RefreshData>
	{
        public struct RefreshData
        {
            public RefNullable<Marker.PriorityEnum> priorityEnum;
            public bool isInherited;
            public bool IsMultiple;
            public BaseEditableInfo.Data baseData;
        }

        [Header("PriorityEditableInfo")]
        [SerializeField]  private IssuePriorityView priorityView = null;
        [SerializeField]  private ZText priorityLabel            = null;

        /// <summary>
        /// Holds the enum's default value until the first refresh with data. A language change
        /// before that would label that default.
        /// </summary>
        private Marker.PriorityEnum lastPriority;

        #region Init
        
        protected override void Awake()
        {
            base.Awake();
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
        }

        #endregion
        
        #region State / Refresh
        
		public void Refresh(RefreshData refreshData)
        {
            bool hasData = refreshData.priorityEnum != null;
            Refresh(refreshData.baseData,
                hasData,
                refreshData.isInherited,
                refreshData.IsMultiple);
        
            // Without a priority the icon and label keep their previous content, and the base
            // class gets hasData false.
            if (hasData)
            {
                lastPriority = refreshData.priorityEnum.Value;
                priorityView.Refresh(lastPriority);
                RefreshLocale();
            }
        }
        #endregion

        #region Locale

        /// <summary>
        /// Looks up the stored priority in MarkersHelper.priorities and localizes that entry's key,
        /// so it is also usable as a language-change handler with no arguments.
        /// </summary>
        private void RefreshLocale()
        {
            var priorityData = MarkersHelper.priorities[lastPriority];
            priorityLabel.text = UserText.GetLocalizedString(priorityData.localizationKey);
        }
        #endregion
    }
}

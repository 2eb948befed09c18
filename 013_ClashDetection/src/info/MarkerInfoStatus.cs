/*
 * Shows a marker status in an edit info field. It shows the localized status label for a single
 * status, a multiple label for a mixed selection, or a none element when no status is set. Text
 * and colour come from MarkersHelper.statuses. The untranslated text is kept so the label can be
 * localized again when the language changes.
 */
using System;
using iGUI;
using UnityEngine;
using ui.common;
using Daltalia.Localization;

namespace info
{
    public class MarkerInfoStatus : GUIEditInfoFiled, IRefreshableBy<MarkerInfoStatus.RefreshData>
    {
        public struct RefreshData
        {
            public RefNullable<vim.Marker.StatusEnum> statusEnum;
            public bool isInherited;
            public bool IsMultiple;
            public GUIEditInfoFiled.Data baseData;
        }

        /// <summary>
        /// Fetched in Awake from the iGUIElement on the same object.
        /// </summary>
        [NonSerialized]
        public iGUIElement background;

        [SerializeField]
        Element inheritedElem;
        [SerializeField]
        iGUILabel status;
        [SerializeField]
        iGUILabel multiple;
        [SerializeField]
        iGUIElement noneElement;

        /// <summary>
        /// Holds the key passed to Localize, not the translated text. Empty means no status has
        /// been shown yet, and the language handler then leaves the label alone.
        /// </summary>
        private string lastStatus = string.Empty;

        protected override void Awake()
        {
            base.Awake();

            background = GetComponent<iGUIElement>();

            LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
        }

        public void Refresh(RefreshData data)
        {
            base.Refresh(data.baseData);

            InnerRefresh(data.statusEnum, data.isInherited, data.IsMultiple);
        }

        void InnerRefresh(RefNullable<vim.Marker.StatusEnum> statusEnum, bool isInherited, bool isMultiple)
        {
            // IsMultiple overrides the value: only the multiple label shows, and the inherited
            // marker is hidden too.
            bool existsStatus = statusEnum != null && !isMultiple;
            bool noneElem = statusEnum == null && !isMultiple;

            if (existsStatus)
            {
                RefreshStatusLabel(MarkersHelper.statuses[statusEnum.Value]);
            }

            this.status.setEnabled(existsStatus);
            multiple.setEnabled(isMultiple);
            noneElement.setEnabled(noneElem);
            inheritedElem.setEnabled(isInherited && !isMultiple);
        }

        private void HandleOnLanguageWasChanged()
        {
            if (lastStatus != string.Empty)
            {
                status.label.text = LocalizationImpl.Instance.Localize(lastStatus);
            }
        }

        private void RefreshStatusLabel(MarkersHelper.Status statusData)
        {
            lastStatus = statusData.text;

            status.label.text = LocalizationImpl.Instance.Localize(statusData.text);
            status.labelColor = statusData.color;
        }
    }
}

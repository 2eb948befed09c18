/*
 * Shows a marker's priority in an edit info field, after the base GUIEditInfoFiled refresh.
 * Exactly one of three views appears: the caption with a coloured background for a single known
 * priority, a multiple label when the selection differs, or a none element when no priority is
 * set. Colours, texture and caption key come from MarkersHelper.priorities. The last priority
 * shown is remembered so a language change can localize the caption again.
 */
using iGUI;
using UnityEngine;
using ui.common;
using Daltalia.Localization;

namespace info
{
    public class MarkerInfoPriority : GUIEditInfoFiled, IRefreshableBy<MarkerInfoPriority.RefreshData>
    {
        public struct RefreshData
        {
            public RefNullable<vim.Marker.PriorityEnum> priorityEnum;
            public bool isInherited;
            public bool IsMultiple;
            public GUIEditInfoFiled.Data baseData;
        }

        [SerializeField]
        iGUILabel caption;
        [SerializeField]
        Element inheritedElem;
        [SerializeField]
        iGUILabel multiple;
        [SerializeField]
        iGUIElement noneElement;
        [SerializeField]
        private Element priorityIcon;
        [SerializeField]
        private Element priorityBack;

        /// <summary>
        /// Set by RefreshView and read back by the language-change handler to redraw with the same
        /// priority.
        /// </summary>
        private vim.Marker.PriorityEnum lastPriority;

        protected override void Awake()
        {
            base.Awake();

            LocalizationImpl.Instance.OnLanguageWasChanged += HandleOnLanguageWasChanged;
        }

        public void Refresh(RefreshData data)
        {
            base.Refresh(data.baseData);

            InnerRefresh(data.priorityEnum, data.isInherited, data.IsMultiple);
        }

        void InnerRefresh(RefNullable<vim.Marker.PriorityEnum> priorityEnum, bool isInherited, bool isMultiple)
        {
            // Multiple overrides the value: with IsMultiple true only the multiple label shows,
            // whatever priorityEnum holds. The inherited marker also needs a non-multiple
            // selection.
            bool existsPrioritty = priorityEnum != null && !isMultiple;
            bool noneElem = priorityEnum == null && !isMultiple;

            if (existsPrioritty)
            {
                RefreshView(priorityEnum.Value);
            }

            caption.setEnabled(existsPrioritty);
            priorityBack.setEnabled(existsPrioritty);
            multiple.setEnabled(isMultiple);
            noneElement.setEnabled(noneElem);
            inheritedElem.setEnabled(isInherited && !isMultiple);
        }

        private void HandleOnLanguageWasChanged()
        {
            RefreshView(lastPriority);
        }

        private void RefreshView(vim.Marker.PriorityEnum ePriority)
        {
            lastPriority = ePriority;

            // The background colour, the icon texture and its tint, and the caption text and
            // colour all come from this priority's table entry.
            IssuePriorityData priorityData = MarkersHelper.priorities[ePriority];
            priorityBack.backgroundColor = priorityData.backgroundColor;
            priorityIcon.Style.normal.background = priorityData.texture;
            priorityIcon.backgroundColor = priorityData.textureColor;

            caption.label.text = LocalizationImpl.Instance.Localize(priorityData.localizationKey);
            caption.labelColor = priorityData.color;
        }
    }
}

/*
 * Unity view for the clash test type field. It wraps a shared editable-field component, forwarding
 * that component's edit, expand and tick events and its visibility. It adds a type caption label
 * whose height depends on whether the field is expanded.
 */
using info;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel.Info
{
    public class TypeEditableInfo : MonoBehaviour, ISingleEditFieldView<TypeEditableInfo.RefreshData>
    {
        [SerializeField] private ClashTestFieldEditableInfo baseInfo;
        [SerializeField] private ZText typeLabel;
        [SerializeField] private LayoutElement typeLabelLayout;


        public struct RefreshData
        {
            public string typeCaption;
            public ClashTestFieldEditableInfo.RefreshData baseData;
        }

        /// <summary>
        /// Subscribers attach straight to the wrapped component, so adding and removing act on the
        /// same baseInfo instance.
        /// </summary>
        public event System.Action OnEditClick
        {
            add { baseInfo.OnEditClick += value; }
            remove { baseInfo.OnEditClick -= value; }
        }

        public event System.Action OnExpandClick
        {
            add { baseInfo.OnExpandClick += value; }
            remove { baseInfo.OnExpandClick -= value; }
        }

        public event System.Action OnTick
        {
            add { baseInfo.OnTick += value; }
            remove { baseInfo.OnTick -= value; }
        }

        public bool Visible
        {
            get { return baseInfo.Visible; }
            set { baseInfo.Visible = value; }
        }

        public void Refresh(RefreshData refreshData)
        {
            // The base part is refreshed first, and its isExpanded value also drives the label
            // height below.
            baseInfo.Refresh(refreshData.baseData);

            // In Unity layout a preferred height of -1 means unset, so an expanded field shows the
            // full label, while a collapsed one limits it to its minimum height.
            typeLabelLayout.preferredHeight = refreshData.baseData.isExpanded ? -1 : typeLabelLayout.minHeight;
            typeLabel.text = refreshData.typeCaption;
        }
    }
}

/*
 * Wraps the shared field header for a labels section, showing a count and a combined labels
 * caption, and exposes the header's edit button transform.
 */
using System;
using info;
using ui6;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	public class LabelsEditableInfo : MonoBehaviour, ISingleEditFieldView<LabelsEditableInfo.RefreshData> {
		public event Action OnExpandClick {
			add { baseInfo.OnExpandClick += value; }
			remove { baseInfo.OnExpandClick -= value; }
		}

		public event Action OnEditClick {
			add { baseInfo.OnEditClick += value; }
			remove { baseInfo.OnEditClick -= value; }
		}

		public event Action OnTick {
			add { baseInfo.OnTick += value; }
			remove { baseInfo.OnTick -= value; }
		}

		
		[SerializeField] private ClashTestFieldEditableInfo baseInfo = null;
		
		[SerializeField] private ZText countLabel = null;
		
		[SerializeField] private ZText tagsLabel = null;
		
		[SerializeField] private UnityEngine.UI.LayoutElement tagsLabelLayout = null;


		public bool Visible {
			get => baseInfo.Visible;
			set => baseInfo.Visible = value;
		}

		/// <summary>
		/// Read from the header, which calls GetComponent on its edit button every time this is
		/// read.
		/// </summary>
		public RectTransform EditBtnTransform => baseInfo.EditBtnTransform;


		public void Refresh(RefreshData refreshData) {
			baseInfo.Refresh(refreshData.baseData);
			
			// When expanded, -1 lets the labels text take its full height; when collapsed, it is
			// held to the minimum height.
			tagsLabelLayout.preferredHeight = refreshData.baseData.isExpanded ? -1 : tagsLabelLayout.minHeight;
			
			// The count is always written, so zero labels display "(0)".
			countLabel.text = string.Format("({0})", refreshData.labelsCount);
			tagsLabel.text = refreshData.labelsCaption;
		}
		
		public struct RefreshData {
			public int labelsCount;
			public string labelsCaption;

			public ClashTestFieldEditableInfo.RefreshData baseData;
		}
	}
}

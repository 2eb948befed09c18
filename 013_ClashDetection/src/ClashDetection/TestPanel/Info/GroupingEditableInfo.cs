/*
 * Wraps the shared field header for a grouping section, forwarding its events and visibility and
 * showing one grouping caption under it.
 */
using System;
using info;
using ui6;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	public class GroupingEditableInfo : MonoBehaviour, ISingleEditFieldView<GroupingEditableInfo.RefreshData> {
		public event Action OnEditClick {
			add { baseInfo.OnEditClick += value; }
			remove { baseInfo.OnEditClick -= value; }
		}

		public event Action OnExpandClick {
			add { baseInfo.OnExpandClick += value; }
			remove { baseInfo.OnExpandClick -= value; }
		}
		
		public event Action OnTick {
			add { baseInfo.OnTick += value; }
			remove { baseInfo.OnTick -= value; }
		}
		
		/// <summary>
		/// Target of every forwarded event and of Visible, so it has to be set in the inspector.
		/// </summary>
		[SerializeField] private ClashTestFieldEditableInfo baseInfo = null;
		
		[SerializeField] private ZText groupingLabel = null;
		
		[SerializeField] private UnityEngine.UI.LayoutElement groupingLabelLayout = null;

		public bool Visible {
			get => baseInfo.Visible;
			set => baseInfo.Visible = value;
		}
		
		public void Refresh(RefreshData refreshData) {
			baseInfo.Refresh(refreshData.baseData);
			
			// When expanded, -1 lets the label take its full text height; when collapsed, the
			// label is held to the layout's minimum height.
			groupingLabelLayout.preferredHeight = refreshData.baseData.isExpanded ? -1 : groupingLabelLayout.minHeight;
			groupingLabel.text = refreshData.groupingCaption;
		}
		
		public struct RefreshData {
			public string groupingCaption;

			public ClashTestFieldEditableInfo.RefreshData baseData;
		}
	}
}

/*
 * Wraps the shared field header for the issue view settings section, forwarding its events and
 * visibility and adding one title label whose height follows the expanded state.
 */
using System;
using ui6;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	public class ClashIssueViewSettingsEditableInfo : MonoBehaviour, ISingleEditFieldView<ClashTestFieldEditableInfo.RefreshData> {
		[SerializeField] private ClashTestFieldEditableInfo baseInfo = null;
		
		[SerializeField] private UnityEngine.UI.LayoutElement titleLabelLayout = null;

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

		public bool Visible {
			get => baseInfo.Visible;
			set => baseInfo.Visible = value;
		}
		

		public void Refresh(ClashTestFieldEditableInfo.RefreshData refreshData) {
			baseInfo.Refresh(refreshData);
			
			// When expanded, the preferred height is cleared to -1 so the title takes its text
			// height; when collapsed, it is set to 0 rather than to the minimum height that
			// sibling views use.
			titleLabelLayout.preferredHeight = refreshData.isExpanded ? -1 : 0;
		}
	}
}

/*
 * Wraps the shared field header for a metadata section, forwarding its events and visibility and
 * showing one metadata caption.
 */
using System;
using info;
using ui6;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	public class MetaDataEditableInfo : MonoBehaviour, ISingleEditFieldView<MetaDataEditableInfo.RefreshData> {
		[SerializeField] private ClashTestFieldEditableInfo baseInfo = null;
		[SerializeField] private ZText metaDataLabel = null;
		
		[SerializeField] private UnityEngine.UI.LayoutElement metaDataLabelLayout = null;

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

		
		public void Refresh(RefreshData refreshData) {
			baseInfo.Refresh(refreshData.baseData);
			
			// When expanded, -1 clears the preferred height so the caption takes its text height;
			// when collapsed, it is held to the minimum height.
			metaDataLabelLayout.preferredHeight = refreshData.baseData.isExpanded ? -1 : metaDataLabelLayout.minHeight;
			// Unlike the model views, an empty caption leaves this label visible.
			metaDataLabel.text = refreshData.metaDataCaption;
		}

		
		public struct RefreshData {
			public string metaDataCaption;

			public ClashTestFieldEditableInfo.RefreshData baseData;
		}
	}
}

/*
 * Wraps the shared field header for a grid models section and shows a type caption and a value
 * caption beneath it.
 */
using System;
using info;
using ui6;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	public class GridModelsEditableInfo : MonoBehaviour, ISingleEditFieldView<GridModelsEditableInfo.RefreshData> {
		[SerializeField] private ClashTestFieldEditableInfo baseInfo = null;
		
		[SerializeField] private ZText typeLabel = null;
		[SerializeField] private ZText valueLabel = null;
		
		[SerializeField] private UnityEngine.UI.LayoutElement valueLabelLayout = null;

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
			
			// When expanded, -1 clears the preferred height so the value label takes its text
			// height; when collapsed, it is held to its minimum height.
			valueLabelLayout.preferredHeight = refreshData.baseData.isExpanded ? -1 : valueLabelLayout.minHeight;
			// A null or empty value caption hides the value label's layout object and leaves only
			// the type label, though its text is still assigned below.
			valueLabelLayout.gameObject.SetActive(!string.IsNullOrEmpty(refreshData.valueCaption));

			typeLabel.text = refreshData.typeCaption;
			valueLabel.text = refreshData.valueCaption;
		}

		
		public struct RefreshData {
			public string typeCaption;
			public string valueCaption;

			public ClashTestFieldEditableInfo.RefreshData baseData;
		}
	}
}

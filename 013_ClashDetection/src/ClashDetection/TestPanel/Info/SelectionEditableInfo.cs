/*
 * Wraps the shared field header for a selection section and shows a first and a second selection
 * caption, each with its own layout element.
 */
using System;
using info;
using ui6;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	public class SelectionEditableInfo : MonoBehaviour, ISingleEditFieldView<SelectionEditableInfo.RefreshData> {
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


		/// <summary>
		/// Every forwarded event and Visible resolve through this header.
		/// </summary>
		[SerializeField] private ClashTestFieldEditableInfo baseInfo = null;

		[SerializeField] private ZText firstSelectionLabel = null;
		[SerializeField] private ZText secondSelectionLabel = null;
		
		[SerializeField] private UnityEngine.UI.LayoutElement firstSelectionLabelLayout = null;
		[SerializeField] private UnityEngine.UI.LayoutElement secondSelectionLabelLayout = null;


		public bool Visible {
			get => baseInfo.Visible;
			set => baseInfo.Visible = value;
		}

		
		public void Refresh(RefreshData refreshData) {
			baseInfo.Refresh(refreshData.baseData);

			// One expanded flag drives both labels, so they grow and collapse together.
			bool isExpanded = refreshData.baseData.isExpanded;
			
			// Setting -1 removes the preferred height so each label takes its text height; when
			// collapsed, each label is held to its own minimum height.
			firstSelectionLabelLayout.preferredHeight = isExpanded ? -1 : firstSelectionLabelLayout.minHeight;
			secondSelectionLabelLayout.preferredHeight = isExpanded ? -1 : secondSelectionLabelLayout.minHeight;

			firstSelectionLabel.text = refreshData.firstSelectionCaption;
			secondSelectionLabel.text = refreshData.secondSelectionCaption;
		}


		public struct RefreshData {
			public string firstSelectionCaption;
			public string secondSelectionCaption;

			public ClashTestFieldEditableInfo.RefreshData baseData;
		}
	}
}

/*
 * Shows a clash test's access rights as three rows under a shared field header: administrators,
 * result editors and privacy. The header component owns visibility, the expand and edit buttons
 * and the per-frame tick, and the events here only pass subscriptions through to it. Refresh
 * updates that header first, then reads its expanded flag and hands it to each row. Expanded rows
 * grow to their text height, while collapsed ones keep their minimum height. The rows are the
 * nested SingleField and MultiField classes, whose label and layout references are filled in the
 * inspector.
 */
using System;
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	/// <summary>Displays data about a clash test's access rights</summary>
	public class AccessRightsEditableInfo : MonoBehaviour, ISingleEditFieldView<AccessRightsEditableInfo.RefreshData> {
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
		/// Shared header that every forwarded event and Visible go through, so it must be assigned
		/// before anything subscribes.
		/// </summary>
		[SerializeField] private ClashTestFieldEditableInfo baseInfo = null;
		
		[SerializeField] private MultiField administratorsField = null;
		[SerializeField] private MultiField resultEditorsField = null;
		[SerializeField] private SingleField privacyField = null;


		public bool Visible {
			get => baseInfo.Visible;
			set => baseInfo.Visible = value;
		}


		public void Refresh(RefreshData refreshData) {
			baseInfo.Refresh(refreshData.baseData);

			bool isExpanded = refreshData.baseData.isExpanded;

			RefreshAdminsField(refreshData.administratorsCaptions, isExpanded);
			RefreshEditorsField(refreshData.resultEditorsCaptions, isExpanded);
			RefreshPrivacyField(refreshData.privacyCaption);
		}
		
		private void RefreshAdminsField(List<string> captions, bool isExpanded) {
			// The administrators row always stays visible, even with no names, and then shows only
			// the heading text.
			administratorsField.Visible = true;
			
			// The count is taken before the heading is inserted below, so three names keep it at
			// 3, and the label reads "(3+)" because this row passes false for exactness.
			int count = captions?.Count ?? 0;
			string captionsCombined;
			
			if (captions == null || captions.Count == 0) {
				captionsCombined = UserText.ProjectClashAdministrators;
			} else {
				// The heading goes in at index 0 of the list passed in, so that list holds one
				// more entry after this call.
				captions.Insert(0, UserText.ProjectClashAdministrators);
				captionsCombined = ListUtil.FormString(captions);
			}
			
			administratorsField.Refresh(captionsCombined, isExpanded, count, false);
		}

		private void RefreshEditorsField(List<string> captions, bool isExpanded) {
			// The editors row appears only when at least one caption exists, and its count is
			// exact, so two editors show "(2)".
			bool isVisible = captions != null && captions.Count > 0;
			resultEditorsField.Visible = isVisible;
			
			if (isVisible) {
				string captionsCombined = ListUtil.FormString(captions);
				resultEditorsField.Refresh(captionsCombined, isExpanded, captions.Count, true);
			}
		}
		
		private void RefreshPrivacyField(string caption) {
			// A null or empty privacy caption hides the row and leaves its label text as it was.
			bool isVisible = !string.IsNullOrEmpty(caption);
			privacyField.Visible = isVisible;
			
			if (isVisible) {
				privacyField.Refresh(caption);
			}		
		}
		
		[Serializable]
		private class SingleField {
			[SerializeField] private RectTransform holder = null;
			
			[SerializeField] private ZText valueLabel = null;
			
			public bool Visible {
				get => holder.gameObject.activeSelf;
				set => holder.gameObject.SetActive(value);
			}
			
			public void Refresh(string valueCaption) {
				valueLabel.text = valueCaption;
			}
		}
		
		[Serializable]
		private class MultiField : SingleField {
			[SerializeField] private UnityEngine.UI.LayoutElement valueLabelLayout = null;
			
			[SerializeField] private ZText countLabel = null;
			
			public void Refresh(string valuesCaption, bool isExpanded, int valuesCount, bool isValuesCountExact) {
				Refresh(valuesCaption);

				// Counts that are not exact get a trailing plus, so 4 becomes "(4+)".
				string roundBracketPlusedFormat = isValuesCountExact ? "({0})" : "({0}+)";
				countLabel.text = string.Format(roundBracketPlusedFormat, valuesCount);		// (XX+)

				// A zero count hides the count label, as when the administrators row shows only
				// its heading.
				countLabel.gameObject.SetActive(valuesCount > 0);
				
				// Setting -1 clears the preferred height, so the layout uses the label's own text
				// height; when collapsed, the height is held to the minimum height.
				valueLabelLayout.preferredHeight = isExpanded ? -1 : valueLabelLayout.minHeight;
			}
		}

		public struct RefreshData {
			public List<string> administratorsCaptions;
			public List<string> resultEditorsCaptions;
			public string privacyCaption;

			public ClashTestFieldEditableInfo.RefreshData baseData;
			public bool isLoading;
		}
	}
}

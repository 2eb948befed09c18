/*
 * Summarises a clash test's issue automation settings under the shared field header. Refresh
 * passes each caption and its count to RefreshField, which shows a row only when it has both a
 * positive count and a non-empty caption. A placeholder appears when no row qualifies. Each row
 * switches between a single-value label and a multi-value label with a count. Collapsed
 * multi-value labels are measured with Unity's TextGenerator and capped at a serialized maximum
 * height.
 */
using System;
using info;
using ui6;
using UnityEngine;

namespace ClashDetection.TestPanel.Info
{
	public class IssueAutomationEditableInfo : MonoBehaviour, ISingleEditFieldView<IssueAutomationEditableInfo.RefreshData> {
		[SerializeField] private ClashTestFieldEditableInfo baseInfo = null;
		
		[SerializeField] private GameObject noneHolder = null;
		
		[SerializeField] private Field typeField = null;
		[SerializeField] private Field stampField = null;
		[SerializeField] private Field assigneeField = null;
		[SerializeField] private Field deadlineField = null;
		[SerializeField] private Field priorityField = null;
		[SerializeField] private Field tagsField = null;
		[SerializeField] private Field watchersField = null;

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


		public void Refresh(RefreshData refreshData) {
			baseInfo.Refresh(refreshData.baseData);

			bool isExpanded = refreshData.baseData.isExpanded;
			
			// The compound OR still calls RefreshField for every row, so hidden rows are switched
			// off as well, not just until the first visible one is found.
			bool hasValues = false;
			// The type row is given a count of 1, so it appears whenever its caption is non-empty
			// and always uses the single-value label.
			hasValues |= RefreshField(typeField, refreshData.typeCaption, 1, isExpanded);
			hasValues |= RefreshField(stampField, refreshData.stampCaptions, refreshData.stampsCount, isExpanded);
			hasValues |= RefreshField(assigneeField, refreshData.assigneesCaption, refreshData.assigneesCount, isExpanded);
			hasValues |= RefreshField(deadlineField, refreshData.deadlinesCaption, refreshData.deadlinesCount, isExpanded);
			hasValues |= RefreshField(priorityField, refreshData.prioritiesCaption, refreshData.prioritiesCount, isExpanded);
			hasValues |= RefreshField(tagsField, refreshData.tagsCaption, refreshData.tagsCount, isExpanded);
			hasValues |= RefreshField(watchersField, refreshData.watchersCaption, refreshData.watchersCount, isExpanded);
			
			// The placeholder shows only when all seven rows are hidden.
			noneHolder.SetActive(!hasValues);
		}

		private bool RefreshField(Field field, string valuesCaptionCombined, int valuesCount, bool isExpanded) {
			// A row with a caption but a count of 0, or a count but no caption, stays hidden.
			field.Visible = valuesCount > 0 && !string.IsNullOrEmpty(valuesCaptionCombined);
			
			if (field.Visible) {
				field.Refresh(valuesCaptionCombined, valuesCount, isExpanded);
			}

			return field.Visible;
		}


		public bool Visible {
			get => baseInfo.Visible;
			set => baseInfo.Visible = value;
		}

		
		[Serializable]
		private class Field {
			[SerializeField] private RectTransform holder          = null;
			[SerializeField] private ZText         singleValueLabel = null;
			[SerializeField] private ZText         multiValueLabel  = null;

			[SerializeField] private float multiValueLabelWidth = 232;
			
			[SerializeField] private UnityEngine.UI.LayoutElement multiValueLabelLayout = null;
			
			[SerializeField] private float multiValueLabelCollapsedMaxHeight = 0;
			
			[SerializeField] private ZText         countLabel       = null;
			
			
			public bool Visible {
				get => holder.gameObject.activeSelf;
				set => holder.gameObject.SetActive(value);
			}
			
			
			public void Refresh(string valuesCaptionCombined, int valuesCount, bool isExpanded) {
				// Only counts above 1 use the multi-value label and the count, so 3 tags show
				// "(3)", while a count of 1 uses the single-value label with no count.
				bool isMultiValue = valuesCount > 1;
				singleValueLabel.gameObject.SetActive(!isMultiValue);
				multiValueLabel.gameObject.SetActive(isMultiValue);
				countLabel.gameObject.SetActive(isMultiValue);
				
				if (isMultiValue) {
					countLabel.text = string.Format("({0})", valuesCount);
					multiValueLabel.text = valuesCaptionCombined;
					// When expanded, -1 lets the label take its full text height; when collapsed,
					// it gets the measured text height, capped by
					// multiValueLabelCollapsedMaxHeight.
					multiValueLabelLayout.preferredHeight = isExpanded ? -1 : GetMultiValueLabelCollapsedHeight(valuesCaptionCombined);
				} else {
					singleValueLabel.text = valuesCaptionCombined;
				}
			}
			

			private float GetMultiValueLabelCollapsedHeight(string text) {
				// Short text keeps its own height: with a cap of 40, text measuring 30 stays at
				// 30, while text measuring 80 is cut to 40.
				return Mathf.Min(GetMultiValueLabelPreferredHeight(text), multiValueLabelCollapsedMaxHeight);
			}
			
			private float GetMultiValueLabelPreferredHeight(string caption) {
				var size = new Vector2(multiValueLabelWidth, multiValueLabelCollapsedMaxHeight);
				// The settings come from the label itself for the given extents, so the
				// measurement uses the label's own text settings.
				var settings = multiValueLabel.GetGenerationSettings(size);
				settings.scaleFactor = RetinaSupport.uiDPIScale;
				// The generator runs at the UI DPI scale, so its height is divided back by that
				// scale and rounded: at a scale of 2, a reported 62 becomes 31. The caption is
				// never empty here, because RefreshField shows the row only for non-empty text.
				return Mathf.Round(new TextGenerator(caption.Length).GetPreferredHeight(caption, settings) / RetinaSupport.uiDPIScale);
			}
		}
		
		
		public struct RefreshData {
			public string typeCaption;            // An issue has no more than one type
			public string stampCaptions;              // Stamps can have different groups, e.g. "Status, Section"
			public string assigneesCaption;
			public string deadlinesCaption;
			public string prioritiesCaption;
			public string tagsCaption;
			public string watchersCaption;

			/// <summary>
			/// These counts decide both visibility and single versus multi-value display; the type
			/// row has no count field.
			/// </summary>
			public int stampsCount;
			public int assigneesCount;
			public int deadlinesCount;
			public int prioritiesCount;
			public int tagsCount;
			public int watchersCount;

			public ClashTestFieldEditableInfo.RefreshData baseData;
		}
	}
}

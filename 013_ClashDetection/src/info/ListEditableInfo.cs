/*
 * Shows a list-valued field in one of three views: empty, a collapsed one-line summary of all
 * entries, or an expanded view that splits the entries into own and inherited parts. Refresh
 * passes the base data to the base class, then InnerRefresh computes the counts, writes every
 * label and moves the state into or out of Empty. The state property's handler switches the three
 * view holders. The expand toggle only flips between Collapsed and Expanded.
 * RefreshExpandedToggleState decides whether the toggle is shown, measuring the summary text
 * against the space an estimator reports for the width last passed to SetTotalAvailableWidth,
 * which is zero before any call.
 */
using System.Collections.Generic;
using ui6;
using UnityEngine;

using info.components;
using aux;

namespace info
{
	public class ListEditableInfo : BaseEditableInfo, IRefreshableBy<ListEditableInfo.RefreshData>
	{
		/// <summary>
		/// Empty is entered only when both lists are empty. Collapsed versus Expanded survives
		/// refreshes that still have entries, so an expanded field stays expanded when its data
		/// changes.
		/// </summary>
		private enum State
		{
			Empty,
			Collapsed,
			Expanded
		}

        public struct RefreshData
        {
            public List<string> mainList;
            public List<string> inheritedList;
            public BaseEditableInfo.Data baseData;
        }

        [Header("ListEditableInfo - Header")]
		[SerializeField]  private ZText totalCountLabel        = null;
		[SerializeField]  private bool  addColonAfterTotalCount;
		[SerializeField]  private ToggleButton6 expandedToggle = null;
		[SerializeField]  private GameObject isTotallyInheritedIconHolder = null;
		
		[Header("ListEditableInfo - Empty view")]
		[SerializeField]  private GameObject emptyViewHolder = null;
		
		[Header("ListEditableInfo - Collapsed view")]
		[SerializeField]  private GameObject collapsedViewHolder = null;
		[SerializeField]  private ZText totalValueLabel          = null;
		[SerializeField]  private LayoutFreeSpaceEstimator totalValueLabelFreeSpaceEstimator = null;
		
		[Header("ListEditableInfo - Expanded views")]
		[SerializeField]  private GameObject expandedViewHolder = null;
		
		[Header("ListEditableInfo - Expanded views - main list")]
		[SerializeField]  private GameObject mainListLabelsHolder = null;
		[SerializeField]  private GameObject mainListIconHolder   = null;
		[SerializeField]  private ZText mainListCountLabel        = null;
		[SerializeField]  private ZText mainListValueLabel        = null;

		[Header("ListEditableInfo - Expanded views - inherited list")]
		[SerializeField]  private GameObject inheritedLabelsHolder = null;
		[SerializeField]  private GameObject inheritedIconHolder   = null;
		[SerializeField]  private ZText inheritedCountLabel        = null;
		[SerializeField]  private ZText inheritedValueLabel        = null;


		/// <summary>
		/// Awake registers StateProp_OnChanged on this property, so the view holders follow every
		/// change of its value.
		/// </summary>
		private EventedProperty<State> stateProp = new EventedProperty<State>();

		private float totalAvailableWidth;
		private UnityEngine.TextGenerator labelSizeCheckerTextGen;
		/// <summary>
		/// True when at least one list is empty, including both. The expanded view then shows
		/// nothing the summary does not, so the toggle is only needed when the summary overflows.
		/// </summary>
		private bool isMonoValueType;


		#region Init

		protected override void Awake()
		{
			base.Awake();

			expandedToggle.OnClick.AddListener(ExpandedToggle_OnClick);
			
			stateProp.SetHandlerAndRefresh(StateProp_OnChanged);
		}

		#endregion

		#region Refresh

		/// <summary>
		/// Only the Collapsed case with text is rechecked. Expanded always shows the toggle and
		/// Empty always hides it, so width does not matter there.
		/// </summary>
		public void SetTotalAvailableWidth(float totalAvailableWidth)
		{
			this.totalAvailableWidth = totalAvailableWidth;
			if (stateProp.Value == State.Collapsed && !string.IsNullOrEmpty(totalValueLabel.text))
			{
				RefreshExpandedToggleState();
			}
		}

		public void Refresh(ListEditableInfo.RefreshData data)
		{
			base.Refresh(data.baseData);
			InnerRefresh(data.mainList, data.inheritedList);
		}

		/// <summary>
		/// Example: main ["A","B"] and inherited ["C"] give counts 2 and 1, allCount 3, and a
		/// header of "(3)" or "(3):". The value is not mono, both label holders are shown with
		/// their icons, and the summary formats A, B, C. Main ["A"] with a null inherited list is
		/// mono, and the main icon stays hidden.
		/// </summary>
		private void InnerRefresh(List<string> mainList, List<string> inheritedList = null)
		{
			int mainCount      = mainList?.Count ?? 0;
			int inheritedCount = inheritedList?.Count ?? 0;
			isMonoValueType = mainCount == 0 || inheritedCount == 0;
			int allCount = mainCount + inheritedCount;
			
			
			string countLabelFormat = addColonAfterTotalCount ? "({0}):" : "({0})";
			totalCountLabel.text = string.Format(countLabelFormat, allCount);
			if (allCount > 0)
			{
				// Only Empty is promoted, so an existing Expanded state is kept.
				if (stateProp.Value == State.Empty)
				{
					stateProp.Value = State.Collapsed;
				}
				// Main entries come first, then inherited ones, in the collapsed summary.
				var totalList = new List<string>();
				if (mainList != null)
				{
					totalList.AddRange(mainList);
				}
				if (inheritedList != null)
				{
					totalList.AddRange(inheritedList);
				}
				totalValueLabel.text = ListUtil.FormString(totalList);
			}
			else
			{
				stateProp.Value = State.Empty;
			}
			
			// Marks a field whose entries are all inherited, e.g. 0 main and 3 inherited. The
			// allCount > 0 check keeps it hidden when both lists are empty.
			isTotallyInheritedIconHolder.SetActive(allCount > 0 && allCount == inheritedCount);

			bool isMixedValue = mainCount > 0 && inheritedCount > 0;
			
			mainListLabelsHolder.SetActive(mainCount > 0);
			// The per-list source icons appear only when both lists have entries, where they tell
			// the two groups apart.
			mainListIconHolder.SetActive(mainCount > 0 && isMixedValue);
			mainListCountLabel.text = string.Format("({0})", mainCount);
			mainListValueLabel.text = ListUtil.FormString(mainList);
			
			inheritedLabelsHolder.SetActive(inheritedCount > 0);
			inheritedIconHolder.SetActive(inheritedCount > 0 && isMixedValue);
			inheritedCountLabel.text = string.Format("({0})", inheritedCount);
			inheritedValueLabel.text = ListUtil.FormString(inheritedList);
			
			// Done last because the result depends on the state, isMonoValueType and the summary
			// text just written.
			RefreshExpandedToggleState();
		}

		#endregion

		#region Updates

		/// <summary>
		/// In Empty neither branch applies and the state is unchanged; the toggle is hidden there
		/// anyway.
		/// </summary>
		private void ExpandedToggle_OnClick()
		{
			if (stateProp.Value == State.Expanded)
			{
				stateProp.Value = State.Collapsed;
			}
			else if (stateProp.Value == State.Collapsed)
			{
				stateProp.Value = State.Expanded;
			}
			RefreshExpandedToggleState();
		}

		private void StateProp_OnChanged(State state)
		{
			emptyViewHolder.SetActive(state == State.Empty);
			collapsedViewHolder.SetActive(state == State.Collapsed);
			expandedViewHolder.SetActive(state == State.Expanded);
		}

		private void RefreshExpandedToggleState()
		{
			var state = stateProp.Value;
		
			bool visible;
			switch (state)
			{
				case State.Expanded:
					visible = true;
					break;
				case State.Collapsed:
					// With entries from both sources the toggle always shows, since the expanded
					// view adds the split. With a single source it shows only when the summary
					// would wrap beyond the allowed height.
					visible = !isMonoValueType || CheckTotalValueLabelWillShorten();
					break;
				default: //case State.Empty:
					visible = false;
					break;
			}
			expandedToggle.gameObject.SetActive(visible);
			expandedToggle.SetState(state == State.Expanded);
		}

		/// <summary>
		/// Example: the estimator returns (300, 40) and the text needs 58 units of height at width
		/// 300, so 58 &gt; 40 and the label counts as shortened.
		/// </summary>
		private bool CheckTotalValueLabelWillShorten()
		{
			var estimateFreeSpace = totalValueLabelFreeSpaceEstimator.GetEstimateFreeSpace(totalAvailableWidth);
			float estimateHeight = GetEstimateHeight(totalValueLabel, estimateFreeSpace);
			return estimateHeight > estimateFreeSpace.y;
		}

		/// <summary>
		/// The text is laid out at the UI DPI scale, and the preferred height is divided back by
		/// that scale and rounded, giving layout units. The generator is created once, sized from
		/// the first text, and reused.
		/// </summary>
		private float GetEstimateHeight(ZText label, Vector2 size)
		{
			string text = label.text;
			var settings = label.GetGenerationSettings(size);
			settings.scaleFactor = RetinaSupport.uiDPIScale;
			if (labelSizeCheckerTextGen == null)
			{
				labelSizeCheckerTextGen = new UnityEngine.TextGenerator(text.Length);
			}
			float rawPreferredHeight = labelSizeCheckerTextGen.GetPreferredHeight(text, settings);
			var prefHeight = Mathf.Round(rawPreferredHeight / RetinaSupport.uiDPIScale);
			return prefHeight;
		}

		#endregion
	}
}

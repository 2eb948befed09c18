/*
 * Wraps a property-condition picker and its layout in a layout element. It keeps the element's
 * height in step with the picker's content and reports each user edit of the condition. Height is
 * recomputed from the last width given to RefreshSize whenever the condition changes, whether code
 * or the user changed it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;

namespace AppProfiler
{
    public class PropertyConditionElement : MonoBehaviour
    {
		[SerializeField]
		PropertyConditionLayout propConditionLayout;

		[SerializeField]
		PropertyConditionPicker propConditionPicker;

		[SerializeField]
		LayoutElement thisLayout;

		float availableWidth;

		public float FlexibleWidth => this.thisLayout.flexibleWidth;
		public float Height => this.propConditionLayout.Height;

		public event Action<PropertyConditionData> OnChangePropertieConditions;

		void Awake()
		{
			// The picker is initialised before its selection event is subscribed, and the first
			// heights are taken before any width is known.
			this.propConditionPicker.Init();
			this.propConditionPicker.OnUserSelectionChanged += this.Picker_OnChangeSelection;
			this.thisLayout.minHeight = this.Height;
			this.thisLayout.preferredHeight = this.Height;
		}

		void Picker_OnChangeSelection()
		{
			// Height is refreshed before the event is raised, so listeners see the new size.
			this.RefreshHeight();
			this.OnChangePropertieConditions?.Invoke(this.GetCondition());
		}

		public void SetCondition(PropertyConditionData propCondition)
		{
			this.propConditionPicker.Refresh(propCondition);
			this.RefreshHeight();
        }

		public void ResetPropCondition()
		{
			this.propConditionPicker.Refresh(new PropertyConditionData());
			this.RefreshHeight();
        }

		PropertyConditionData GetCondition()
		{
			return this.propConditionPicker.GetSelection();
		}

		public void RefreshSize(float availableWidth)
		{
			// Stored so later condition changes reuse the same width; it stays 0 until the first
			// call.
			this.availableWidth = availableWidth;
			this.RefreshHeight();
		}

		void RefreshHeight()
		{
			this.propConditionLayout.RefreshLayout(
				this.availableWidth,
				PropertyConditionLayout.Layout.MultiRows);

			// Min and preferred heights both follow the layout, so the parent layout group
			// reserves exactly that height.
			this.thisLayout.minHeight = this.Height;
			this.thisLayout.preferredHeight = this.Height;
		}

		public void GetActiveGesturesBlockers(List<RectTransform> list)
		{
			this.propConditionPicker.GetActiveGesturesBlockers(list);
		}

		public void CollapseDropdowns()
		{
			this.propConditionPicker.CollapsePickers();
		}

		/// <summary>
		/// Returns a height for the given width and caption without changing the stored width or
		/// the current layout.
		/// </summary>
		public float GetEstimateHeight(float availableWidth, string valuesCaption)
		{
			return this.propConditionLayout.GetEstimateHeight(availableWidth, PropertyConditionLayout.Layout.MultiRows, valuesCaption);
		}
	}
}

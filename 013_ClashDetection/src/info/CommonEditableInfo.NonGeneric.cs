/*
 * Shows a header and a value text in an editable row, and colours the background and both labels
 * by style. Callers fill a RefreshData, usually built from a BaseEditableInfo.Data, in which a
 * selection background maps to the Blue style. Refresh forwards the edit and mode fields to the
 * multi-mode base, then sets the value text and colours. The labels' first colours are captured
 * lazily and reused as the defaults that every style falls back to.
 */
using UnityEngine;

namespace info
{
	public class CommonEditableInfo : BaseMultiModeEditableInfo, IRefreshableBy<CommonEditableInfo.RefreshData>
	{
		[Header("CommonEditableInfo")]
		[SerializeField] private ZText headerLabel;
		[SerializeField] private ZText valueLabel;

		//----------------------------------------------------------------

		#region Style
		
		public enum eStyle {Normal, Red, Blue}

		#endregion
		//----------------------------------------------------------------

		public struct RefreshData
		{
			public string text;
			public Mode mode;
			public eStyle style;
			public bool isInherited;
			public bool isEditable;
			public System.Action EditHandler;
			public bool isEditingNow;
			public string warningCaption;

			public RefreshData(BaseEditableInfo.Data baseEditData, string text, Mode mode, bool isInherited)
			{
				this.text = text;
				this.mode = mode;
				this.isInherited = isInherited;
				EditHandler = baseEditData.EditHandler;
				// showSelectionBackground is turned into a style rather than stored, so these
				// constructors can only produce Normal or Blue, never Red.
				style = baseEditData.showSelectionBackground ? eStyle.Blue : eStyle.Normal;
				isEditable = baseEditData.isEditable;
				isEditingNow = baseEditData.isEditingNow;
				warningCaption = baseEditData.warningCaption;
			}

			public RefreshData(BaseEditableInfo.Data baseEditData, string text = null, bool isMultiple = false, bool isInherited = false)
			{
				this.text = text;
				// This overload never produces NONE mode: a null text still gives NORMAL unless
				// isMultiple is set.
				this.mode = isMultiple ? Mode.MULTIPLE : Mode.NORMAL;
				this.isInherited = isInherited;
				EditHandler = baseEditData.EditHandler;
				style = baseEditData.showSelectionBackground ? eStyle.Blue : eStyle.Normal;
				isEditable = baseEditData.isEditable;
				isEditingNow = baseEditData.isEditingNow;
				warningCaption = baseEditData.warningCaption;
			}
		}

		//----------------------------------------------------------------

		public void Refresh(RefreshData refreshData)
		{
			// This calls the loose-argument base overload, which leaves bg alone, so on this path
			// RefreshStyle is the only place the background gets set.
			Refresh(refreshData.EditHandler, refreshData.isEditable, refreshData.isEditingNow, refreshData.mode, refreshData.isInherited, refreshData.warningCaption);
			valueLabel.text = refreshData.text;
			RefreshStyle(refreshData.style);
		}

		private void RefreshStyle(eStyle style)
		{
			// The colours are captured on the first call, before any style has recoloured the
			// labels, so a later Normal refresh restores the colours the labels started with.
			if(!isInitedBaseColors)
			{
				InitBaseColors();
			}

			Color bgColor = Color.white,
				  headerColor = baseHeaderColor,
				  valueColor = baseValueColor;

			switch (style)
			{
				case eStyle.Red:
					bgColor = ColorsDef.lightRedInfo;
					headerColor = Color.black;
					valueColor = ColorsDef.redDeadlineText;
					break;
				case eStyle.Blue:
					bgColor = ColorsDef.lightBlueInfo;
					break;
			}

			bg.color = bgColor;
			headerLabel.color = headerColor;
			valueLabel.color = valueColor;
		}

		//----------------------------------------------------------------

		private bool isInitedBaseColors;
		/// <summary>
		/// These initial values are overwritten in InitBaseColors before they are ever read,
		/// because RefreshStyle always initializes first.
		/// </summary>
		private Color baseHeaderColor = ColorsDef.gb_dis;
		private Color baseValueColor = ColorsDef.gb_dark_gray;

		private void InitBaseColors()
		{
			baseHeaderColor = headerLabel.color;
			baseValueColor = valueLabel.color;
			isInitedBaseColors = true;
		}
	}
}

/*
 * Connects an arrow annotation's inspector panel to an IArrowInspectorModel in both directions.
 * Each control's change event writes the matching model property, and the model's
 * OnModelWasChanged event calls Refresh, which pushes the model's values back into the controls.
 * Assigning a new model through Model unhooks Refresh from the old model before hooking it to the
 * new one. While one combo box or slider is unfolded, its handler makes the panel's other parts
 * passive and enables the blocker over the other section. Calling the same handler with false
 * undoes every step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui.common;
using ui.text;
using input2;
using iGUI;

namespace markup
{
	[RequireComponent(typeof(Area))]
	public class ArrowInspector : BaseInspector
	{
		/// <summary>
		/// Set only through ModelInternal, so that the Refresh subscription always follows the
		/// current model.
		/// </summary>
		private IArrowInspectorModel _model;

		[SerializeField]
		private Element arrowSection;
		[SerializeField]
		private ComboBox lineColorComboBox;
		[SerializeField]
		private FloatInputWithSlider lineWeightInput;
		[SerializeField]
		private ComboBox lineTypeComboBox;
		[SerializeField]
		private ComboBox startArrowheadTypeComboBox;
		[SerializeField]
		private ComboBox endArrowheadTypeComboBox;
		[SerializeField]
		private FloatInputWithSlider arrowheadSizeInput;
		[SerializeField]
		private Element swapArroheadTypes;

		[SerializeField]
		private Element panelTitle;
		[SerializeField]
		private Element lineTopBorder;
		[SerializeField]
		private Element lineColorLabel;
		[SerializeField]
		private Element lineWeightLabel;
		[SerializeField]
		private Element lineTypeLabel;
		[SerializeField]
		private Element arrowheadTopBorder;
		[SerializeField]
		private Element arrowheadSizeLabel;
		[SerializeField]
		private Element startArrowheadTypeLabel;
		[SerializeField]
		private Element endArrowheadTypeLabel;

		/// <summary>
		/// These blockers cover a whole section. They are switched on by the BlockElementsExept
		/// handlers while a control in the other section is unfolded.
		/// </summary>
		[SerializeField]
		private Element lineSectionBlocker;
		[SerializeField]
		private Element arrowheadSectionBlocker;

		/// <summary>
		/// The `as` cast turns a model that isn't an IArrowInspectorModel into null, which detaches
		/// the current model.
		/// </summary>
		public override IInspectorModel Model
		{
			get
			{
				return _model;
			}
			set
			{
				ModelInternal = value as IArrowInspectorModel;
			}
		}

		private IArrowInspectorModel ModelInternal
		{
			get
			{
				return _model;
			}
			set
			{
				// Returning on the same reference keeps Refresh from being subscribed twice to one
				// model.
				if (_model == value)
				{
					return;
				}
				if (_model != null)
				{
					// A fresh delegate still unsubscribes, because delegate equality compares the
					// target and the method, so it matches the one added earlier.
					_model.OnModelWasChanged -= new Action(Refresh);
				}
				_model = value;
				if (_model != null)
				{
					_model.OnModelWasChanged += new Action(Refresh);
				}
			}
		}

		/// <summary>
		/// Returns the Items element of each combo box, in this order: line colour, line type,
		/// start arrowhead, end arrowhead.
		/// </summary>
		public override List<iGUI.iGUIElement> GetComboboxes()
		{
			return new List<ComboBox>
			{
				lineColorComboBox,
				lineTypeComboBox,
				startArrowheadTypeComboBox,
				endArrowheadTypeComboBox
			}.ConvertAll(c => c.Items.GetComponent<iGUI.iGUIElement>());
		}

		protected override void Awake()
		{
			base.Awake();
			arrowheadSectionBlocker.clickCallback += delegate()
			{
				return;
			};
			lineSectionBlocker.clickCallback += delegate()
			{
				return;
			};
			// The bool passed to each handler is true while the control is open and false when it
			// folds.
			lineColorComboBox.OnExpandedChanged += BlockElementsExeptLineColor;
			lineWeightInput.OnIsUnfoldedWasChandged += BlockElementsExeptLineWeight;
			lineTypeComboBox.OnExpandedChanged += BlockElementsExeptLineType;
			startArrowheadTypeComboBox.OnExpandedChanged += BlockElementsExeptStartArrowheadType;
			endArrowheadTypeComboBox.OnExpandedChanged += BlockElementsExeptEndArrowheadType;
			arrowheadSizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptArrowheadSize;
			// Item ids map directly to enum values, so id 2 writes (ColorTypeEnum)2. An id of -1
			// is ignored, so a cleared selection never writes to the model.
			lineColorComboBox.Items.OnSelectedItemWasChanged += delegate(long id)
			{
				if (ModelInternal == null || id == -1L)
				{
					return;
				}
				ModelInternal.LineColor = (ColorTypeEnum)((int)id);
			};
			lineWeightInput.OnValueWasChandged += delegate(float value)
			{
				if (ModelInternal == null)
				{
					return;
				}
				// The slider value is truncated toward zero, so 3.7 becomes 3.
				ModelInternal.LineWeight = (int)value;
			};
			// The modifier goes to ChangeLineWeight instead of being set as an absolute value.
			lineWeightInput.OnValueModifierWasChandged += delegate(float modifier)
			{
				if (ModelInternal == null)
				{
					return;
				}
				ModelInternal.ChangeLineWeight(modifier);
			};
			lineTypeComboBox.Items.OnSelectedItemWasChanged += delegate(long id)
			{
				if (ModelInternal == null || id == -1L)
				{
					return;
				}
				ModelInternal.LineType = (LineTypeEnum)((int)id);
			};
			startArrowheadTypeComboBox.Items.OnSelectedItemWasChanged += delegate(long id)
			{
				if (ModelInternal == null || id == -1L)
				{
					return;
				}
				ModelInternal.StartArrowheadType = (ArrowheadTypeEnum)((int)id);
			};
			endArrowheadTypeComboBox.Items.OnSelectedItemWasChanged += delegate(long id)
			{
				if (ModelInternal == null || id == -1L)
				{
					return;
				}
				ModelInternal.EndArrowheadType = (ArrowheadTypeEnum)((int)id);
			};
			arrowheadSizeInput.OnValueWasChandged += delegate(float value)
			{
				if (ModelInternal == null)
				{
					return;
				}
				ModelInternal.ArrowheadSize = (int)value;
			};
			arrowheadSizeInput.OnValueModifierWasChandged += delegate(float modifier)
			{
				if (ModelInternal == null)
				{
					return;
				}
				ModelInternal.ChangeArrowheadSize(modifier);
			};
			// The start type is kept in a local first, because assigning the end type to the start
			// would otherwise lose it.
			swapArroheadTypes.clickCallback += delegate()
			{
				if (ModelInternal == null)
				{
					return;
				}
				ArrowheadTypeEnum startArrowheadType = ModelInternal.StartArrowheadType;
				ModelInternal.StartArrowheadType = ModelInternal.EndArrowheadType;
				ModelInternal.EndArrowheadType = startArrowheadType;
			};
			// The arrowhead size text is shown through PercentFormatter.
			arrowheadSizeInput.FormatProvider = new PercentFormatter();
		}

		/// <summary>
		/// Start runs after every Awake has completed. If the holder isn't visible yet, Refresh
		/// returns at once and the enable callback from BaseInspector.Awake refreshes the panel
		/// later.
		/// </summary>
		protected virtual void Start()
		{
			Refresh();
		}

		protected override void Refresh()
		{
			// A hidden panel skips the update and is refreshed when its holder is enabled.
			if (!iGUIHelper.IsVisible(this.holder))
			{
				return;
			}
			// Without a model the controls show defaults. Line annotations disable the arrowhead
			// section.
			this.arrowSection.setEnabled(ModelInternal == null || !ModelInternal.isLine);
			// The enum is cast to int and then to long to match the combo box item ids. With no
			// model, id 0 is selected.
			this.lineColorComboBox.Items.SelectedItem = ((this.ModelInternal != null) ? ((long)((int)this.ModelInternal.LineColor)) : 0L);
			this.lineWeightInput.ValueSilent = ((this.ModelInternal != null) ? ((float)this.ModelInternal.LineWeight) : 0f);
			this.lineTypeComboBox.Items.SelectedItem = ((this.ModelInternal != null) ? ((long)((int)this.ModelInternal.LineType)) : 0L);
			// For line annotations the arrowhead controls are not updated and keep their last
			// values.
			if (ModelInternal == null || !ModelInternal.isLine)
			{
				this.startArrowheadTypeComboBox.Items.SelectedItem = ((this.ModelInternal != null) ? ((long)((int)this.ModelInternal.StartArrowheadType)) : 0L);
				this.endArrowheadTypeComboBox.Items.SelectedItem = ((this.ModelInternal != null) ? ((long)((int)this.ModelInternal.EndArrowheadType)) : 0L);
				// CeilToInt rounds up before display, so a fractional size such as 4.2 would show
				// as 5.
				this.arrowheadSizeInput.ValueSilent = ((this.ModelInternal != null) ? ((float)Mathf.CeilToInt((float)this.ModelInternal.ArrowheadSize)) : 0f);
			}
		}

		/// <summary>
		/// While the line-colour list is open, the title, the line border and the weight and type
		/// labels go passive. The arrowhead section is covered by its blocker, and delete is made
		/// passive.
		/// </summary>
		private void BlockElementsExeptLineColor(bool isBlocked)
		{
			this.panelTitle.Passive = isBlocked;
			this.lineTopBorder.Passive = isBlocked;
			this.lineWeightLabel.Passive = isBlocked;
			this.lineTypeLabel.passive = isBlocked;
			this.arrowheadSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// For line weight, the colour and type combo boxes themselves go passive as well as the
		/// labels.
		/// </summary>
		private void BlockElementsExeptLineWeight(bool isBlocked)
		{
			this.panelTitle.Passive = isBlocked;
			this.lineTopBorder.Passive = isBlocked;
			this.lineColorLabel.Passive = isBlocked;
			this.lineWeightLabel.Passive = isBlocked;
			this.lineColorComboBox.Passive = isBlocked;
			this.lineTypeComboBox.Passive = isBlocked;
			this.arrowheadSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptLineType(bool isBlocked)
		{
			this.panelTitle.Passive = isBlocked;
			this.lineTopBorder.Passive = isBlocked;
			this.lineColorLabel.Passive = isBlocked;
			this.lineWeightLabel.Passive = isBlocked;
			this.arrowheadSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// This mirrors the line handlers. The other arrowhead labels, the size input and the swap
		/// element go passive, and lineSectionBlocker covers the line section.
		/// </summary>
		private void BlockElementsExeptStartArrowheadType(bool isBlocked)
		{
			this.panelTitle.Passive = isBlocked;
			this.arrowheadTopBorder.Passive = isBlocked;
			this.endArrowheadTypeLabel.Passive = isBlocked;
			this.arrowheadSizeLabel.Passive = isBlocked;
			this.arrowheadSizeInput.Passive = isBlocked;
			this.swapArroheadTypes.Passive = isBlocked;
			this.lineSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		private void BlockElementsExeptEndArrowheadType(bool isBlocked)
		{
			this.panelTitle.Passive = isBlocked;
			this.arrowheadTopBorder.Passive = isBlocked;
			this.startArrowheadTypeLabel.Passive = isBlocked;
			this.arrowheadSizeLabel.Passive = isBlocked;
			this.arrowheadSizeInput.Passive = isBlocked;
			this.swapArroheadTypes.Passive = isBlocked;
			this.lineSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}

		/// <summary>
		/// Both arrowhead type combo boxes go passive while the size slider is unfolded.
		/// </summary>
		private void BlockElementsExeptArrowheadSize(bool isBlocked)
		{
			this.panelTitle.Passive = isBlocked;
			this.arrowheadTopBorder.Passive = isBlocked;
			this.startArrowheadTypeLabel.Passive = isBlocked;
			this.endArrowheadTypeLabel.Passive = isBlocked;
			this.startArrowheadTypeComboBox.Passive = isBlocked;
			this.endArrowheadTypeComboBox.Passive = isBlocked;
			this.swapArroheadTypes.Passive = isBlocked;
			this.lineSectionBlocker.setEnabled(isBlocked);
			ToogleDeletePassive(isBlocked);
		}
	}
}

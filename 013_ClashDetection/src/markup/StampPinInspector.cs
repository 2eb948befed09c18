/*
 * A Unity inspector panel for a stamp pin, with a colour combo box, an unfolding size slider, a
 * hide toggle and a close button, all forwarding to a StampInspectorModel. Assigning a model
 * subscribes Refresh to that model's change event and unsubscribes the previous model, so the
 * widgets follow model changes from any source. Awake wires the widget callbacks and the Escape
 * hotkey. Show assigns the model and shows the panel only when a model is present. While the
 * colour list or the size slider is open, the other controls are made passive.
 */
using System;
using System.Collections.Generic;
using input2;
using iGUI;
using UnityEngine;

namespace markup
{
#pragma warning disable 67
	[RequireComponent(typeof(ui.common.Area))]
	public class StampPinInspector : MonoBehaviour, IInspector, input2.IToggleConsumer, input2.IConsumer
	{
		public event Action OnWantsToBeClosed = () => { };
		public event Action OnDelete = () => { };

		[SerializeField]
		protected ui.common.Element close;
		[SerializeField]
		private ui.common.ComboBox colorCombobox;
		[SerializeField]
		private ui.common.UnfoldingSlider sizeInput;
		[SerializeField]
		private ui.common.ToggleButton toggleHide;
		protected ui.common.Area holder;

		private List<TriggerData> triggers;
		private StampInspectorModel _model;

		[SerializeField]
		private ui.common.Element panelTitle;
		[SerializeField]
		private ui.common.Element borderTopBorder;
		[SerializeField]
		private ui.common.Element colorLabel;
		[SerializeField]
		private ui.common.Element sizeLabel;
		[SerializeField]
		private ui.common.Element borderSectionBlocker;

		public virtual bool IsVisible
		{
			get { return this.holder.enabled; }
			set { this.holder.setEnabled(value); }
		}

		public IInspectorModel Model
		{
			get { return this._model; }
			// A model of any other type becomes null, which makes Show hide the panel.
			set { this.ModelInternal = value as StampInspectorModel; }
		}

		protected void Awake()
		{
			this.holder = this.GetComponent<ui.common.Area>();
			// Refresh does nothing while the panel is hidden, so values that changed while hidden
			// are applied here when the panel becomes enabled.
			this.holder.enableCallback += e =>
			{
				this.Refresh();
			};
			close.clickCallback += () => this.FireOnWantsToBeClosed();
			borderSectionBlocker.clickCallback += () => { };

			colorCombobox.OnExpandedChanged += BlockElementsExeptColor;
			sizeInput.OnIsUnfoldedWasChandged += BlockElementsExeptSize;
			colorCombobox.Items.OnSelectedItemWasChanged += (id) =>
			{
				// Ignores id -1 and any selection made while no model is set. Other ids are cast
				// directly to ColorTypeEnum.
				if (this.ModelInternal == null || id == -1)
					return;
				this.ModelInternal.Color = (ColorTypeEnum)(int)id;
			};

			sizeInput.OnValueModifierWasChandged += (modifier) =>
			{
				if (this.ModelInternal == null) return;
				// Passes the slider's modifier as the growth speed each time the event fires.
				this.ModelInternal.ChangeSize(modifier);
			};

			toggleHide.clickCallback += this.ToggleHide_clickCallback;

			InitHotkeys();
		}

		bool IToggleConsumer.IsActive { get { return IsVisible; } }

		void IConsumer.Consume(IReusableData inputData)
		{
			// Incoming input is matched against the trigger list, which holds only the Escape
			// binding.
			Strategy.Consume(inputData, triggers);
		}

		void IConsumer.Fill(Input2Log log)
		{
			log.Add("Stamp pin inspector");
			TriggerData.Fill(log, triggers, true);
		}

		private void InitHotkeys()
		{
			triggers = new List<TriggerData>();
			// Escape activates the close area exactly as a click on it would.
			triggers.Add(TriggerData.Generate((ui.common.Area)close, new HotKeyConfig(KeyCode.Escape)));
		}

		public virtual void Show(IInspectorModel model, bool dummy)
		{
			this.Model = model;

			bool wasVisible = this.IsVisible;
			this.IsVisible = this.Model != null;

			// Refreshes only when the panel was already visible and stays visible. A
			// hidden-to-visible switch refreshes through enableCallback instead.
			if (wasVisible == this.IsVisible && this.IsVisible)
			{
				this.Refresh();
			}
		}

		public void ForceRefresh()
		{
			this.Refresh();
		}

		private void FireOnWantsToBeClosed()
		{
			OnWantsToBeClosed();
		}

		private void FireOnDelete()
		{
			OnDelete();
		}

		private void ToggleHide_clickCallback()
		{
			if (ModelInternal == null)
				return;
			ModelInternal.ChangeVisibility();
		}

		private StampInspectorModel ModelInternal
		{
			get { return this._model; }
			set
			{
				// Re-assigning the same model returns early, so Refresh is never subscribed twice.
				if (this._model == value)
					return;
				if (this._model != null)
				{
					this._model.OnModelWasChanged -= this.Refresh;
				}

				this._model = value;

				if (this._model != null)
				{
					this._model.OnModelWasChanged += this.Refresh;
				}
			}
		}

		public List<iGUI.iGUIElement> GetComboboxes()
		{
			// Returns the iGUIElement of the colour combo box's item list.
			return new List<ui.common.ComboBox> { colorCombobox }.ConvertAll(c => c.Items.GetComponent<iGUIElement>());
		}

		protected virtual void Start()
		{
			Refresh();
		}

		protected void Refresh()
		{
			// Nothing updates while the panel is hidden.
			if (!iGUIHelper.IsVisible(holder))
				return;

			// Without a model, the colour selection falls back to 0 and the hide toggle shows off.
			colorCombobox.Items.SelectedItem = ModelInternal != null ? (long)ModelInternal.Color : 0;
			toggleHide.CurrentState = ModelInternal != null && ModelInternal.ShapeVisible ? 1 : 0;
		}

		void BlockElementsExeptColor(bool isBlocked)
		{
			// While the colour list is expanded, the title, border, hide toggle and size controls
			// ignore input. BlockElementsExeptSize mirrors this for the size slider.
			panelTitle.Passive = isBlocked;
			borderTopBorder.Passive = isBlocked;
			toggleHide.Passive = isBlocked;
			sizeInput.Passive = isBlocked;
			sizeLabel.Passive = isBlocked;
		}

		void BlockElementsExeptSize(bool isBlocked)
		{
			panelTitle.Passive = isBlocked;
			borderTopBorder.Passive = isBlocked;
			toggleHide.Passive = isBlocked;
			colorCombobox.Passive = isBlocked;
			colorLabel.Passive = isBlocked;
		}
	}
}

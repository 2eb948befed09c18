/*
 * Keeps a float value in sync with a text input and an unfolding slider, and mirrors the slider's
 * unfolded state onto a two-state toggle button on the same object. Typed text becomes the value,
 * the value is written back into the text silently, and Value raises OnValueWasChandged whereas
 * ValueSilent does not. The slider's unfold and modifier events are passed on through this
 * component's own events.
 */
using System;
using System.Linq;
using iGUI;
using ui.common;
using UnityEngine;

namespace ui.text
{
	[RequireComponent(typeof(ui.common.ToggleButton))]
	public class FloatInputWithSlider : MonoBehaviour
	{
		#region [Public Properties]
		public IFormatProvider FormatProvider
		{
			get { return inputControl.FormatProvider; }
			set { inputControl.FormatProvider = value; }
		}
		#endregion

		#region [InInspector] Properties
		[SerializeField]
		private ui.common.UnfoldingSlider sliderControl;
		[SerializeField]
		private TextControl inputControl;
		#endregion

		#region [Public Data]
		public Action<float> OnValueWasChandged;
		#endregion

		#region [Private Data]
		private ui.common.ToggleButton inputStateControl;
		private float _value;
		#endregion

		#region [MonoBehaviour]
		protected virtual void Awake()
		{
			inputStateControl = GetComponent<ui.common.ToggleButton>();

			// Rejects any edit that would leave text that is neither empty nor a parseable float.
			// For example, "1.5" is accepted and "1.5x" is refused.
			inputControl.ShouldChangeValue += (from, to) => { float val; return string.IsNullOrEmpty(to) || float.TryParse(to, out val); };

			inputControl.valueChangeCallback += (e) =>
			{
				// Empty text counts as 0, so clearing the field sets the value to 0 and raises the
				// change event.
				float val = 0;
				if (!string.IsNullOrEmpty(inputControl.Value) && !float.TryParse(inputControl.Value, out val))
				{
					return;
				}
				Value = val;
			};
			sliderControl.OnIsUnfoldedWasChandged += FierOnIsUnfoldedWasChandged;
			sliderControl.OnValueModifierWasChandged += FierOnValueModifierWasChandged;
			// Keeps the toggle button's state in step with the slider: 1 when unfolded and 0 when
			// folded.
			sliderControl.OnIsUnfoldedWasChandged += (unfolded) => { this.inputStateControl.CurrentState = unfolded ? 1 : 0; };

			// Refresh is skipped while the control is hidden, so showing it again re-syncs the
			// text and the toggle state.
			inputStateControl.enableCallback += (e) => Refresh();
		}

		protected virtual void Start()
		{
			Refresh();
		}
		#endregion

		#region [Public Methods]
		
		/// <summary>
		/// Write-only switches that apply the same flag to the input, the slider and the toggle
		/// button together.
		/// </summary>
		public bool Passive
		{
			set
			{
				inputControl.Passive = value;
				sliderControl.Passive = value;
				inputStateControl.Passive = value;
			}
		}

		public bool Blocked
		{
			set
			{
				inputControl.Blocked = value;
				inputStateControl.Blocked = value;
				sliderControl.Blocked = value;
			}
		}
		#endregion
		#region [Private Implements]
		private void Refresh()
		{
			if (!iGUIHelper.IsVisible(inputStateControl))
				return;
			// Written silently, so the text update does not come back through valueChangeCallback.
			inputControl.ValueSilent = Value.ToString();
			inputStateControl.CurrentState = sliderControl.IsUnfolded ? 1 : 0;
		}

		#endregion

		#region [Events]
		public event Action<bool> OnIsUnfoldedWasChandged;
		private void FierOnIsUnfoldedWasChandged(bool value)
		{
			if (OnIsUnfoldedWasChandged != null) OnIsUnfoldedWasChandged(value);
		}

		public event Action<float> OnValueModifierWasChandged;
		private void FierOnValueModifierWasChandged(float value)
		{
			if (OnValueModifierWasChandged != null) OnValueModifierWasChandged(value);
		}
		#endregion

		#region [Public Value]
		public float Value
		{
			get { return _value; }
			set
			{
				SetValue(value, false);
			}
		}

		public float ValueSilent
		{
			get { return _value; }
			set
			{
				SetValue(value, true);
			}
		}

		/// <summary>
		/// A value approximately equal to the current one is ignored entirely, with no refresh and
		/// no event. The silent form updates the display but does not notify subscribers.
		/// </summary>
		private void SetValue(float value, bool silent)
		{
			if (Mathf.Approximately(_value, value))
				return;

			_value = value;
			Refresh();

			if (!silent && OnValueWasChandged != null)
			{
				OnValueWasChandged(_value);
			}
		}
		#endregion
	}
}

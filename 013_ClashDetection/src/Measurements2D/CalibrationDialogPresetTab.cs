/*
 * Provides the calibration dialog tab for picking a preset scale. Init must run first: it hooks
 * the toggle's clicks, the dropdown's user selection and the hotkey queue. Setting Visible shows
 * or hides the content, syncs the toggle and reloads the list when shown. A user pick or
 * RefreshSelection becomes a CalibrationData published through CurrentSelectionProp, and
 * ClearSelection publishes null.
 */
using System;
using input2;
using input2.tools;
using ui6;
using UnityEngine;
using UnityEngine.Events;

namespace Measurements2D
{
	[Serializable]
	public class CalibrationDialogPresetTab : ICalibrationDialogTab, IToggleConsumer
	{
		public event Action OnActivateTabRequested;
		
		[SerializeField]
		private ToggleButton6 toggle;

		[SerializeField]
		private RectTransform contentRT;

		[SerializeField]
		private CalibrationDialogPresetDropdown dropdown;

		private RecentPresetScaleTracker recentPresetsTracker;

		private EventedProperty<CalibrationData?> currentSelectionProp = new EventedProperty<CalibrationData?>();
		private ConsumersQueueAll hotkeysQueue = new ConsumersQueueAll( "Calibration Dialog Preset Tab" );

		public IGetEventedProperty<CalibrationData?> CurrentSelectionProp => currentSelectionProp;

		public bool IsActive => Visible;

		public bool Visible
		{
			get => contentRT.gameObject.activeSelf;
			set
			{
				contentRT.gameObject.SetActive( value );
				toggle.SetState( value );
				// The list reloads each time the tab is shown, so the recent presets are current.
				if( value )
					RefreshPresetsList();
			}
		}

		public void Init()
		{
			toggle.OnClick.AddListener( Toggle_OnClick );
			dropdown.OnUserSelectedItem += Dropdown_OnUserSelectedItem;
			hotkeysQueue.Register( dropdown );
		}

		public void SetRecentPresetsSource( RecentPresetScaleTracker recentPresetsTracker )
		{
			this.recentPresetsTracker = recentPresetsTracker;
		}

		public void RefreshPresetsList()
		{
			var allPresets = CustomViewportExtensions.PresetScalesOrdered;
			// Without a tracker the recent sequence is null; the dropdown skips it and shows only
			// the full list.
			var recentPresets = recentPresetsTracker?.Get();
			dropdown.Refresh( allPresets, recentPresets );
		}

		public void RefreshSelection( ePresetScale presetScale )
		{
			// The dropdown's selection is set without raising OnUserSelectedItem, so the result is
			// published here directly.
			dropdown.SetSelection( presetScale );
			currentSelectionProp.Value = GetCalibrationDataFor( presetScale );
		}
		
		public void ClearSelection()
		{
			dropdown.SetSelection( null );
			currentSelectionProp.Value = null;
		}

		private void Toggle_OnClick() 
		{ 
			// The tab does not activate itself; it only raises a request.
			OnActivateTabRequested?.Invoke(); 
		}

		private void Dropdown_OnUserSelectedItem( ePresetScale preset )
		{
			var result = GetCalibrationDataFor( preset );
			currentSelectionProp.Value = result;
		}

		private CalibrationData GetCalibrationDataFor( ePresetScale preset )
		{
			// A preset pick always yields data marked done and using that preset.
			return new CalibrationData
			{
				Done = true,
				UsePreset = true,
				PresetScale = preset
			};
		}

		/// <summary>
		/// Input passes through hotkeysQueue, where Init registers the dropdown.
		/// </summary>
		public void Consume( IReusableData inputData ) { hotkeysQueue.Consume( inputData ); }
		public void Fill( Input2Log log ) { hotkeysQueue.Fill( log ); }
	}
}

/*
 * Connects four settings dropdowns (angle units, linear units, meter accuracy, feet accuracy) to
 * the shared settings object. Start wires each button to write its value and collapse its
 * dropdown, then subscribes to that setting's change event and calls the handler once to sync.
 * Each handler marks the matching toggle, updates the picked-value text and raises
 * OnRefreshShapeLabelsRequested. Language changes re-caption the unit buttons, and OnDestroy
 * detaches all five settings subscriptions.
 */
using System;
using aux;
using settings;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
	public class UnitsDropdowns : MonoBehaviour
	{
        [SerializeField] private Button buttonOpenUnitsDropdown;
        [SerializeField] private Text textPickedUnits;
        [SerializeField] private Text textPickedAngleUnits;
        [SerializeField] private Button buttonOpenMeterAccuracyDropdown;

        [SerializeField] private Text textPickedMeterAccuracy;
        [SerializeField] private Transform meterAccuracyDropdownContent;
        [SerializeField] private Button buttonOpenFeetAccuracyDropdown;
        [SerializeField] private Text textPickedFeetAccuracy;
        [SerializeField] private Transform feetAccuracyDropdownContent;
        [SerializeField] private AngleButton[] angleButtons;
        [SerializeField] private UnitsButton[] unitsButtons;
        [SerializeField] private MeterAccButton[] meterAccButtons;
        [SerializeField] private FeetAccButton[] feetAccButtons;
        [SerializeField]private DropdownWithCanvas linearUnitsDropdown;
        [SerializeField]private DropdownWithCanvas meterAccDropdown;
        [SerializeField]private DropdownWithCanvas feetAccDropdown;
        [SerializeField]private DropdownWithCanvas angleUnitsDropdown;

        /// <summary>
        /// Raised by every settings-change handler, including the four initial syncs in Start, so
        /// listeners are notified at least four times at startup.
        /// </summary>
        public event Action OnRefreshShapeLabelsRequested;

        private Paramerters curSettings => SettingsService.Instance.CurrentSettings;
        private void Start()
		{
            InitAngleUnitsDropdown();
            InitUnitsDropdown();
            InitMeterAccuracyDropdown();
            InitFeetAccuracyDropdown();

            // Subscribed with a named method, so it can be removed on destroy.
            curSettings.OnCurrentLanguageWasChanged += OnCurrentLanguageWasChanged_Handler;
        }
        private void OnCurrentLanguageWasChanged_Handler(SupportedLanguageEnum lang)
        {
            OnCurrentLanguageChanged_Handler();
        }
        private void OnDestroy()
        {
            curSettings.OnCurrentLanguageWasChanged -= OnCurrentLanguageWasChanged_Handler;
            curSettings.AngularUnitsChanged -= OnAngleUnitsChanged_Handler;
            curSettings.LinearUnitsChanged -= OnUnitsChanged_Handler;
            curSettings.DecimalPrecisionChanged -= OnDecimalPrecisionChanged_Handler;
            curSettings.FractionPrecisionChanged -= OnFeetPrecisionChanged_Handler;
        }
        private void OnCurrentLanguageChanged_Handler()
        {
            // Refreshing the picked-value texts re-reads the localized captions; accuracy captions
            // come from their buttons and are not re-localized here.
            OnAngleUnitsChanged_Handler(curSettings.AngularUnits);
            OnUnitsChanged_Handler(curSettings.LinearUnits);

            // angle
            for (int i = 0; i < angleButtons.Length; i++)
			{
	            // Structs are copied, so but is a local copy whose Button reference still points
	            // at the scene object.
	            var but = angleButtons[i];
	            but.Button.caption.text = GetAngularUnitCaption(but.Value);
			}
            // linear
			for (int i = 0; i < unitsButtons.Length; i++)
			{
				var but = unitsButtons[i];
                but.Button.caption.text = GetLocalizedUnitsCaption(but.Value);
			}
            
        }
        #region Angle

		private void InitAngleUnitsDropdown()
		{ 
			for (int i = 0; i < angleButtons.Length; i++)
			{
                var but = angleButtons[i];
                // but is declared inside the loop body, so each listener captures its own entry;
                // clicking collapses the dropdown and then writes the setting.
                but.Button.Toggle.OnClick.AddListener(
	                () =>
	                {
		                angleUnitsDropdown.Expanded = false;
		                curSettings.AngularUnits = but.Value;
	                }
                );
				but.Button.caption.text = GetAngularUnitCaption(but.Value);
			}
            // Subscribe, then call the handler once so toggles and caption match the current value
            // before any change arrives.
            curSettings.AngularUnitsChanged += OnAngleUnitsChanged_Handler;
            OnAngleUnitsChanged_Handler(curSettings.AngularUnits);
		}

        private void OnAngleUnitsChanged_Handler(AngularUnitsEnum value)
        {
            foreach (var but in angleButtons)
            {
                // Exactly the toggles whose value equals the current setting are switched on; all
                // others are switched off.
                but.Button.Toggle.SetState(but.Value == value);
            }

            textPickedAngleUnits.text = GetAngularUnitCaption(value);

            OnRefreshShapeLabelsRequested?.Invoke();
        }

        private string GetAngularUnitCaption(AngularUnitsEnum value)
        {
            // Any value other than Degrees, not only Radians, gets the radians caption.
            switch(value)
            {
                case AngularUnitsEnum.Degrees:
                    return UserText.Measurements_Anglular_Degrees;
                default:
                case AngularUnitsEnum.Radians:
                    return UserText.Measurements_Anglular_Radians;
            }
        }

		#endregion

		#region Units

		private void InitUnitsDropdown()
        {
			for (int i = 0; i < unitsButtons.Length; i++)
			{
				var but = unitsButtons[ i ];
				but.Button.Toggle.OnClick.AddListener(
					() =>
					{
						linearUnitsDropdown.Expanded = false;
						curSettings.LinearUnits = but.Value;
					}
				);
				but.Button.caption.text = GetLocalizedUnitsCaption(but.Value);
			}
			curSettings.LinearUnitsChanged += OnUnitsChanged_Handler;
			OnUnitsChanged_Handler(curSettings.LinearUnits);
		}

		private void OnUnitsChanged_Handler(UnitsEnum value)
        {
            foreach (var but in unitsButtons)
            {
                but.Button.Toggle.SetState(but.Value == value);
            }

            // Decimal_Feet and Meters show the meter-accuracy button, Feet_And_Inches shows the
            // feet-accuracy button, and any other unit hides both.
            buttonOpenMeterAccuracyDropdown.gameObject.SetActive(value == UnitsEnum.Decimal_Feet || value == UnitsEnum.Meters);
            buttonOpenFeetAccuracyDropdown.gameObject.SetActive(value == UnitsEnum.Feet_And_Inches);

            textPickedUnits.text = GetLocalizedUnitsCaption(value);

            OnRefreshShapeLabelsRequested?.Invoke();
        }
        private string GetLocalizedUnitsCaption(UnitsEnum value)
        {
            return UserText.GetLocalizedString(value.GetLocalizationKey());
        }
        #endregion

        #region Accuracy

        private void InitMeterAccuracyDropdown()
        {
            for (int i = 0; i < meterAccButtons.Length; i++)
            {
                var but = meterAccButtons[ i ];
                but.Button.Toggle.OnClick.AddListener(
                () =>
                {
                    meterAccDropdown.Expanded = false;
                    // The chosen accuracy is written to settings, whose change event then drives
                    // OnDecimalPrecisionChanged_Handler.
                    curSettings.DecimalPrecision = but.Accuracy;
                });
            }
            curSettings.DecimalPrecisionChanged += OnDecimalPrecisionChanged_Handler;
            OnDecimalPrecisionChanged_Handler(curSettings.DecimalPrecision);
        }

        private void OnDecimalPrecisionChanged_Handler(MeterAccuracyEnum value)
        {
            // The picked caption is copied from the matching button's caption; if no button
            // matches, the text is left empty.
            string captionText = string.Empty;
            foreach (var but in meterAccButtons)
            {
                but.Button.Toggle.SetState(but.Accuracy == value);
                if(but.Accuracy == value)
                {
                    captionText = but.Button.caption.text;
                }
            }
            textPickedMeterAccuracy.text = captionText;

            OnRefreshShapeLabelsRequested?.Invoke();
        }

        private void InitFeetAccuracyDropdown()
        {
            for (int i = 0; i < feetAccButtons.Length; i++)
            {
                var but = feetAccButtons[i];
                but.Button.Toggle.OnClick.AddListener(
                    () =>
                    {
                        feetAccDropdown.Expanded = false;
                        // Writes FractionPrecision2, while InitFeetAccuracyDropdown listens to
                        // FractionPrecisionChanged and reads FractionPrecision2 for the initial
                        // sync.
                        curSettings.FractionPrecision2 = but.Accuracy;
                    }
                );     
            }
            curSettings.FractionPrecisionChanged += OnFeetPrecisionChanged_Handler;
            OnFeetPrecisionChanged_Handler(curSettings.FractionPrecision2);
        }

        private void OnFeetPrecisionChanged_Handler(FeetAccuracyEnum value)
        {
            // As with meter accuracy, the picked text copies the caption of the matching button,
            // or stays empty if none matches.
            string captionText = string.Empty;
            foreach (var but in feetAccButtons)
            {
                but.Button.Toggle.SetState(but.Accuracy == value);
                if (but.Accuracy == value)
                {
                    captionText = but.Button.caption.text;
                }
            }
            textPickedFeetAccuracy.text = captionText;

            OnRefreshShapeLabelsRequested?.Invoke();
        }

        #endregion

        /// <summary>
        /// Serializable so each entry's enum value and button can be assigned in the Unity
        /// Inspector.
        /// </summary>
        [System.Serializable]
        struct AngleButton
        {
            public AngularUnitsEnum Value;
            public DropdownButton Button;
        }

        [System.Serializable]
        struct UnitsButton
        {
            public UnitsEnum Value;
            public DropdownButton Button;
        }

        [System.Serializable]
        struct MeterAccButton
        {
            public MeterAccuracyEnum Accuracy;
            public DropdownButton Button;
        }

        [System.Serializable]
        struct FeetAccButton
        {
            public FeetAccuracyEnum Accuracy;
            public DropdownButton Button;
        }
    }
}

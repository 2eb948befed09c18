/*
 * Drives the custom-scale tab of the calibration dialog. Two value inputs and their unit dropdowns
 * produce a CalibrationData when both values are present and nonzero. Init wires events, fills the
 * dropdowns with every enum value and picks default units from the application's linear units, so
 * it must run before the other calls. Each input change rebuilds currentSelectionProp and updates
 * that side's warning, which shows when text is present but did not parse. Warning-icon visibility
 * combines both sides, and hotkey input passes through a queue holding both dropdowns.
 */
using System;
using aux;
using input2;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using input2.tools;

namespace Measurements2D
{
    /// <summary>
    /// Represents component inside Calibration Dialog, handling input of custom scales.
    /// </summary>
    [Serializable]
    public class CalibrationDialogCustomTab : ICalibrationDialogTab, IToggleConsumer
    {
        [SerializeField] ToggleButton6 toggle;
        [SerializeField] RectTransform contentRT;

        [SerializeField] CalibrationDialogPageUnitsInput pageValueInput;
        [SerializeField] CalibrationDialogSceneUnitsInput sceneValueInput;
        [SerializeField] CalibrationDialogPageUnitsDropdown pageUnitsDropdown;
        [SerializeField] CalibrationDialogSceneUnitsDropdown sceneUnitsDropdown;
        [SerializeField] Button pickFromSheetBtn;

        [SerializeField] GameObject warningIconHolder;

        [SerializeField] GameObject[] pageWarningElements;
        [SerializeField] GameObject[] worldWarningElements;
        [SerializeField] ZText pageWarningLabel;
        [SerializeField] ZText worldWarningLabel;

        //EVENTED PROPS
        private EventedProperty<CalibrationData?> currentSelectionProp = new EventedProperty<CalibrationData?>();
        private EventedProperty<bool> pageWarningVisibleProp = new EventedProperty<bool>();
        private EventedProperty<bool> worldWarningVisibleProp = new EventedProperty<bool>();
        /// <summary>
        /// True when either warning property is true. It is created in Init.
        /// </summary>
        private AnyTrueProps anyWarningVisibleProp;

        // Hotkeys

        private ConsumersQueueAll hotkeysQueue = new ConsumersQueueAll("Calibration Dialog Custom Tab", true);

        
        //EVENTS
        public event Action OnActivateTabRequested;
        public event Action OnPickFromSheetRequested;


        // PROPERTIES
        public IGetEventedProperty<CalibrationData?> CurrentSelectionProp => currentSelectionProp;
        
        /// <summary>
        /// The tab counts as active while its content is shown.
        /// </summary>
        public bool IsActive => Visible;

        public bool Visible
        {
            get { return contentRT.gameObject.activeSelf; }
            set
            {
                // Content visibility and the tab toggle state are set together so they cannot
                // disagree.
                contentRT.gameObject.SetActive(value);
                toggle.SetState(value);
            }
        }


        public void Init()
        {
            // Built from both warning properties, so the shared icon follows whichever warning is
            // visible.
            this.anyWarningVisibleProp = new AnyTrueProps(pageWarningVisibleProp, worldWarningVisibleProp);

            // Each side's warning elements follow its own property, while the icon follows the
            // combined one.
            pageWarningVisibleProp.SetHandlerAndRefresh(visible => SetElementsActive(pageWarningElements, visible));
            worldWarningVisibleProp.SetHandlerAndRefresh(visible => SetElementsActive(worldWarningElements, visible));
            anyWarningVisibleProp.SetHandlerAndRefresh(visible => warningIconHolder.SetActive(visible));

            pageValueInput.Init();
            sceneValueInput.Init();

            toggle.OnClick.AddListener(Toggle_OnClick);
            pickFromSheetBtn.onClick.AddListener(PickFromSheetBtn_OnClick);

            pageValueInput.OnValueChanged += PageValueInput_OnValueChanged;
            sceneValueInput.OnValueChanged += SceneValueInput_OnValueChanged;

            pageUnitsDropdown.OnUserSelectedItem += PageUnitsDropdown_OnUserSelectedItem;
            sceneUnitsDropdown.OnUserSelectedItem += SceneUnitsDropdown_OnUserSelectedItem;
            // Both dropdowns join the hotkey queue, so Consume and Fill reach them.
            hotkeysQueue.Register(pageUnitsDropdown);
            hotkeysQueue.Register(sceneUnitsDropdown);

            // The dropdowns are filled before defaults are chosen, because TrySetSelection can
            // only match presenters that already exist.
            pageUnitsDropdown.Refresh(EnumUtil.GetValues<ePageUnits>());
            sceneUnitsDropdown.Refresh(EnumUtil.GetValues<eSceneUnits>());

            InitDefaultDropdownValues();
        }

        private void InitDefaultDropdownValues()
        {
            var currentUnits = UnitsConverter.CurrentLinearUnits;

            // Millimeter and meter settings default the page to millimeters. Every other setting,
            // including the feet-based ones, defaults to inches.
            switch (currentUnits)
            {
                // Page
                case settings.UnitsEnum.Millimeters:
                case settings.UnitsEnum.Meters:
                    pageUnitsDropdown.TrySetSelection(ePageUnits.Millimeters);
                    break;

                // Default - inches
                default:
                    pageUnitsDropdown.TrySetSelection(ePageUnits.Inches);
                    break;
            }

            // Scene units mirror the setting one to one, with None and any other value falling
            // back to decimal feet.
            switch (currentUnits)
            {
                case settings.UnitsEnum.Decimal_Feet:
                    sceneUnitsDropdown.TrySetSelection(eSceneUnits.DecimalFeet);
                    break;

                case settings.UnitsEnum.Feet_And_Inches:
                    sceneUnitsDropdown.TrySetSelection(eSceneUnits.FeetAndInches);
                    break;

                case settings.UnitsEnum.Meters:
                    sceneUnitsDropdown.TrySetSelection(eSceneUnits.Meters);
                    break;

                case settings.UnitsEnum.Millimeters:
                    sceneUnitsDropdown.TrySetSelection(eSceneUnits.Millimeters);
                    break;

                case settings.UnitsEnum.None:
                default:
                    sceneUnitsDropdown.TrySetSelection(eSceneUnits.DecimalFeet);
                    break;
            }

            // TrySetSelection raises no OnUserSelectedItem, so the inputs are told the units
            // directly.
            pageValueInput.SetCurrentUnits(pageUnitsDropdown.current);
            sceneValueInput.SetCurrentUnits(sceneUnitsDropdown.current);
        }

        public void RefreshPageWithFeet(double feets)
        {
            ePageUnits pageUnits = pageUnitsDropdown.current; 
            // Converts a length in decimal feet into the selected page units before showing it.
            // The scene side is untouched, so only the page warning is refreshed.
            double value = Measurement2DUnitsConverter.FromDecimalFeet(feets, pageUnits);
            pageValueInput.SetValueInCurrentUnits(value);

            RefreshCalibrationData();
            RefreshPageWarningVisibility();
        }

        public void ClearSelection()
        {
            // Clearing both values makes RefreshCalibrationData publish null and hides both
            // warnings.
            pageValueInput.SetValueInCurrentUnits(null);
            sceneValueInput.SetValueInCurrentUnits(null) ;

            RefreshCalibrationData();
            RefreshPageWarningVisibility();
            RefreshSceneWarningVisibility();
        }

        public void RefreshSelection(CustomScale customScale)
        {
            // The dropdowns and inputs get the units first, then the values. That way each value
            // is read in the scale's units and becomes the inputs' anchor for later unit switches.
            pageUnitsDropdown.TrySetSelection(customScale.PageUnits);
            sceneUnitsDropdown.TrySetSelection(customScale.SceneUnits);

            pageValueInput.SetCurrentUnits(customScale.PageUnits);
            sceneValueInput.SetCurrentUnits(customScale.SceneUnits);

            pageValueInput.SetValueInCurrentUnits(customScale.PageValue);
            sceneValueInput.SetValueInCurrentUnits(customScale.SceneValue);

            // The calibration data is refreshed here, so currentSelectionProp follows the applied
            // scale.
            RefreshCalibrationData();
            RefreshPageWarningVisibility();
            RefreshSceneWarningVisibility();
        }


        #region Listeners

        private void PageValueInput_OnValueChanged()
        {
            // A page edit can only change the page warning, so the scene warning is left alone.
            RefreshCalibrationData();
            RefreshPageWarningVisibility();
        }

        private void SceneValueInput_OnValueChanged()
        {
            RefreshCalibrationData();
            RefreshSceneWarningVisibility();
        }

        private void PageUnitsDropdown_OnUserSelectedItem(ePageUnits pageUnits)
        {
            // The input converts its last typed value into the new units, then the scale is
            // rebuilt with those units.
            pageValueInput.SetCurrentUnits(pageUnits);
            RefreshCalibrationData();
        }

        private void SceneUnitsDropdown_OnUserSelectedItem(eSceneUnits worldUnits)
        {
            sceneValueInput.SetCurrentUnits(worldUnits);
            RefreshCalibrationData();
        }

        private void Toggle_OnClick() =>
            OnActivateTabRequested?.Invoke();

        private void PickFromSheetBtn_OnClick() =>
            OnPickFromSheetRequested?.Invoke();

        #endregion


        #region logic

        private void RefreshCalibrationData()
        {
            // Example: page 2 and scene 0 give null because 0 fails IsValidValue. Page 2 and scene
            // 10 give a finished CalibrationData with UsePreset false.
            bool hasValidValue = 
                pageValueInput.CurrentValue.HasValue && 
                sceneValueInput.CurrentValue.HasValue && 
                IsValidValue(pageValueInput.CurrentValue.Value) && 
                IsValidValue(sceneValueInput.CurrentValue.Value);

            if (hasValidValue)
            {
                var customScale = new CustomScale()
                {
                    PageValue = pageValueInput.CurrentValue.Value,
                    PageUnits = pageUnitsDropdown.current,
                    SceneValue = sceneValueInput.CurrentValue.Value,
                    SceneUnits = sceneUnitsDropdown.current
                };

                currentSelectionProp.Value = new CalibrationData()
                {
                    CustomScale = customScale,
                    Done = true,
                    UsePreset = false
                };
            }

            else
                currentSelectionProp.Value = null;
        }



        private void RefreshPageWarningVisibility()
        {
            // Example: the text abc gives HasText true and no parsed value, so the warning shows
            // and names the selected page units. Empty text hides it.
            bool requiredVisible = pageValueInput.HasText && !pageValueInput.CurrentValue.HasValue;
            pageWarningVisibleProp.Value = requiredVisible;

            if (requiredVisible)
                pageWarningLabel.text = string.Format(UserText.EnteredValueMustBeOfTypeFormat, pageUnitsDropdown.current.GetCaption());
        }

        private void RefreshSceneWarningVisibility()
        {
            // Same rule as the page warning, with the label naming the selected scene units.
            bool requiredVisible = sceneValueInput.HasText && !sceneValueInput.CurrentValue.HasValue;
            worldWarningVisibleProp.Value = requiredVisible;

            if (requiredVisible)
                worldWarningLabel.text = string.Format(UserText.EnteredValueMustBeOfTypeFormat, sceneUnitsDropdown.current.GetCaption());
        }


        #endregion


        #region helpers

        private void SetElementsActive(GameObject[] elements, bool active)
        {
            foreach (var element in elements)
                element.SetActive(active);
        }


        /// <summary>
        /// Rejects zero within a tolerance of 0.000001. The sign is not checked, since the absolute
        /// value is compared.
        /// </summary>
        private bool IsValidValue(double valueInCurrentUnits)
        {
            double epsilon = 0.000001;
            return Math.Abs(valueInCurrentUnits) > epsilon;
        }

        #endregion

        #region IConsumer

        /// <summary>
        /// Both IConsumer calls go to the queue holding the two dropdowns.
        /// </summary>
        public void Consume(IReusableData inputData) =>
            hotkeysQueue.Consume(inputData);

        public void Fill(Input2Log log) =>
            hotkeysQueue.Fill(log);

        #endregion
    }
}

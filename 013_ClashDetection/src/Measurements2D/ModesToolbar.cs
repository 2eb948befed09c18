/*
 * Drives a row of mode toggle buttons and swaps the area button's icon between feet and meter
 * versions as the linear units setting changes. Clicks are reported as mode types through
 * OnButtonClicked. The toolbar does not change its own selection; the owner sets it through
 * SetCurrentMode.
 */
using System;
using aux;
using settings;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
    public class ModesToolbar : MonoBehaviour
    {
        [SerializeField] private ModeButton[] buttons;
        [SerializeField] private Image imageArea;
        [SerializeField] private Sprite sprArea2dMeters;
        [SerializeField] private Sprite sprArea2dFeets;
        public event Action<eModeType> OnButtonClicked;

        private Paramerters curSettings => Singleton<SettingsService>.Instance.CurrentSettings;

        private void Awake()
        {
            foreach (ModeButton button in buttons)
            {
                // Each lambda captures its own loop element, so every button reports its own Type.
                button.Toggle.OnClick.AddListener(() => OnButtonClicked?.Invoke(button.Type));
            }
            
            curSettings.LinearUnitsChanged += CurrentSettings_OnLinearUnitsChanged;
            // The current units are applied once at start, and later changes arrive through the
            // event.
            this.CurrentSettings_OnLinearUnitsChanged(curSettings.LinearUnits);
        }

        private void OnDestroy()
        {
            // Unsubscribing here leaves the settings object holding no handler for a destroyed
            // toolbar.
            curSettings.LinearUnitsChanged -= CurrentSettings_OnLinearUnitsChanged;
        }

        public void AddHotKeyTooltip(eModeType type, string tip)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                // Only the first button with a matching type gets the tooltip.
                if (buttons[i].Type == type)
                {
                    buttons[i].ToolTip.SetHotkeys(tip);
                    break;
                }
            }
        }

        public void SetCurrentMode(eModeType mode)
        {
            foreach (var button in buttons)
            {
                // Every button of the given mode is switched on and all the others are switched
                // off.
                button.Toggle.SetState(button.Type == mode);
            }
        }

        private void CurrentSettings_OnLinearUnitsChanged(UnitsEnum units)
        {
            Sprite areaSprite;
            // Both feet-based units use the feet icon, and all other units use the meter icon.
            if (units == UnitsEnum.Feet_And_Inches || units == UnitsEnum.Decimal_Feet)
            {
                areaSprite = sprArea2dFeets;
            }
            else
            {
                areaSprite = sprArea2dMeters;
            }

            imageArea.sprite = areaSprite;
        }
        
        [Serializable]
        public struct ModeButton
        {
            public eModeType Type;
            public ToggleButton6 Toggle;
            public StaticTooltip ToolTip;
        }
        
        public enum eModeType
        {
            DEFAULT,
            CREATE_RULER,
            CREATE_AREA,
            CREATE_POLYLINE,
            CREATE_ANGLE,
            CALIBRATION,
        }
    }
}

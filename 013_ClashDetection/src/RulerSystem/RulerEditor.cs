/*
 * Keeps the ruler being edited paired with the active edit strategy. Changing either one
 * deactivates the old strategy, which resets the visualizer and ruler. The new strategy is then
 * activated, and the modification or strategy events are raised. During activation, nearest-points
 * and slope strategies configure their mode buttons and show their one-time tips. Awake sets up
 * those tips with save keys and builders for their localized text.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace RulerSystem {
    public sealed class RulerEditor : MonoBehaviour {

        private EditorRulerData _rulerData;
        [SerializeField] private RulerEditStrategy _rulerEditStrategy;

        #region configure slopeModedButton & perpendicularModedButton
        [Header("perpendicularMode | parallel | regular mode switch")]
        [SerializeField] private Button snappingTooltipButton;
        [SerializeField] private NotificationTip5 snappingModeTip;
        [SerializeField] public GameObject perpendicularModeBtnContainer;
        [SerializeField] public Button perpendicularModeBtn; 
        [SerializeField] public Text perpendicularModeBtnText;
        
        
        /// <summary>
        /// The tips and tooltip buttons may be unassigned, so each use is null-conditional.
        /// </summary>
        private void Awake() {
            snappingModeTip?.Init(
                "snapPerpendicular_tipSaveKey",
                () => perpendicularTipLocalization(),
                true);
            snappingTooltipButton?.onClick.AddListener(PerpendicularTipButtonClicked);
            
            slopeModeTip?.Init(
                "slope_tipSaveKey",
    () => slopTipLocalization(),
                true);
            slopeTooltipButton?.onClick.AddListener(SlopeTipButtonClicked);
        }

        
        /// <summary>
        /// Placeholders {0} and {1} wrap "pipe slope" in yellow colour tags.
        /// </summary>
        string slopTipLocalization() {
            return string.Format(
                UserText.GetLocalizedString("Use this switch to turn {0}pipe slope{1} or regular slope modes."),
                "<color=yellow>", "</color>");
        }
        
        [Header("slope switch")]
        [SerializeField] private Button slopeTooltipButton;
        [SerializeField] private NotificationTip5 slopeModeTip;
        [SerializeField] public GameObject slopeModeBtnContainer;
        [SerializeField] public Button slopeModeBtn;
        [SerializeField] public Text slopeModeBtnText;
        
        private void SlopeTipButtonClicked() {
            slopeModeTip?.Show();
        }

        private void PerpendicularTipButtonClicked() {
            snappingModeTip?.Show();
        }

        /// <summary>
        /// {0}/{1} and {2}/{3} are colour tag pairs and {4} is a line break. The ctrl-click
        /// paragraph is appended only in standalone builds.
        /// </summary>
        string perpendicularTipLocalization() {
            var tip1 = string.Format(
                UserText.GetLocalizedString(
                    "To measure {2}perpendicular{3} to the surface, drag {0}middle handle{1} on it.{4}Use this switch to turn {2}parallel{3} or regular modes."),
                "<color=yellow>", "</color>", "<color=yellow>", "</color>", "\n");

            if (GlobalObservers.Is_Standalone.Value) {
                var tip2 = string.Format(
                    UserText.GetLocalizedString(
                        "Alternatively {0}ctrl-click{1} on any surface to start measuring {2}perpendicular{3} to it.{4}In {2}perpendicular{3} and {2}parallel{3} modes {0}ctrl-click{1} also aligns measurement to the clicked surface"),
                    "<color=white>", "</color>", "<color=yellow>", "</color>", "\n");

                return tip1 + "\n\n" + tip2;
            } else {
                return tip1;
            }
        }
        #endregion
        
        /// <summary>
        /// Setting the same value does nothing. Otherwise the old ruler's strategy is deactivated
        /// before its stop event, and the new ruler is activated before its start event. Assigning
        /// null only ends the current modification.
        /// </summary>
        public EditorRulerData RulerData {
            get => _rulerData;
            set {
                if (_rulerData == value) {
                    return;
                }

                if (_rulerData) {
                    DeactivateStrategy();
                    StopModificationEvent(_rulerData);
                }

                _rulerData = value;
                if (_rulerData) {
                    ActivateStrategy(_rulerData);
                    StartModificationEvent(_rulerData);
                }
            }
        }

        /// <summary>
        /// The strategy is swapped on the current ruler if there is one. The changed event fires
        /// even when no ruler is set.
        /// </summary>
        public RulerEditStrategy EditStrategy {
            get => _rulerEditStrategy;
            set {
                if (_rulerEditStrategy == value) {
                    return;
                }

                if (RulerData) {
                    DeactivateStrategy();
                }
                _rulerEditStrategy = value;
                if (RulerData) {
                    ActivateStrategy(_rulerData);
                }

                StrategyChangedEvent(_rulerEditStrategy);
            }
        }

        /// <summary>
        /// Mode buttons are configured before Activate. Changed is called afterwards, so the ruler
        /// refreshes with whatever display logic the new strategy set.
        /// </summary>
        private void ActivateStrategy(EditorRulerData data) {
            if (_rulerEditStrategy) {
                (_rulerEditStrategy as NearestPointsStrategy)?.ControlPerpenducularButton(this);
                (_rulerEditStrategy as SlopeStrategy)?.ControlModeButton(this);
                
                _rulerEditStrategy.Activate(data);
                _rulerData._ruler.Changed();

                if (_rulerEditStrategy is NearestPointsStrategy) {
                    snappingModeTip?.ShowIfNotRemembered();
                }
                
                if (_rulerEditStrategy is SlopeStrategy) {
                    slopeModeTip?.ShowIfNotRemembered();
                }
            }
        }

        /// <summary>
        /// The visualizer and ruler are reset after the strategy lets go of them, so the next
        /// strategy starts from a reset state.
        /// </summary>
        private void DeactivateStrategy() {
            if (_rulerEditStrategy) {
                _rulerEditStrategy.Deactivate();
                _rulerData._rulerVisualizator.Reset();
                _rulerData._ruler.Reset();
            }
        }

        /// <summary>
        /// The no-op defaults let the events be raised without null checks.
        /// </summary>
        public event Action<EditorRulerData> StopModificationEvent = a => { };
        public event Action<EditorRulerData> StartModificationEvent = a => { };
        public event Action<RulerEditStrategy> StrategyChangedEvent = a => { };
    }
}

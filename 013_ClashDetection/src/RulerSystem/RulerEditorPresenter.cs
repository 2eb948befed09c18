/*
 * Connects the ruler view, the colour selector and the ruler editor. Start syncs the view's mode,
 * subscribes to view, selector and editor events, restores the saved colour index, and hands the
 * ruler to the editor. Activating restores the saved colour and starts a new ruler; deactivating
 * hides the ruler and detaches it. The chosen colour index persists in PlayerPrefs under one key.
 */
using settings;
using UnityEngine;

namespace RulerSystem {
    public sealed class RulerEditorPresenter : MonoBehaviour {
        [SerializeField] private RulerView _rulerView;
        [SerializeField] private ColorSelectorBase _colorSelector;

        [SerializeField] private RulerEditor _rulerEditor;
        [SerializeField] private EditorRulerData _rulerData;
        [SerializeField] private RulerModificatorBase _initModification;
        private const string ColorSaveString = "RulerColorSaveString";

        private Paramerters CurrentSettings => SettingsService.Instance.CurrentSettings;

        public void SetPresenterActive(bool state) {
            if (state) {
                ActivatePresenter();
            } else {
                DeactivatePresenter();
            }
        }

        public void ActivatePresenter() {
            gameObject.SetActive(true);
            _rulerData.gameObject.SetActive(true);
            _rulerEditor.RulerData = _rulerData;
            
            // The saved index is clamped to the list, e.g. a saved 7 with four colours gives 3.
            int currentColorNum = PlayerPrefs.GetInt(ColorSaveString, 0);
            currentColorNum = Mathf.Clamp(currentColorNum, 0, _colorSelector.AvailableColors.Count - 1);

            _rulerData._rulerVisualizator.BaseColor = _colorSelector.AvailableColors[currentColorNum];
            NewRulerHandler();
        }

        public void DeactivatePresenter() {
            gameObject.SetActive(false);
            _rulerData.gameObject.SetActive(false);
            _rulerEditor.RulerData = null;
        }

        private void Start() {
            _rulerView.SetMode(_rulerEditor.EditStrategy);
            _rulerView.ModeChangedEvent += ModeChangedHandler;
            _rulerView.NewRulerEvent += NewRulerHandler;
            _colorSelector.ColorNum = PlayerPrefs.GetInt(ColorSaveString, 0);
            _colorSelector.ColorChangeEvent += ColorChangeHandler;
            _rulerEditor.StartModificationEvent += StartModificationHandler;

            _rulerEditor.RulerData = _rulerData;
        }

        private void ColorChangeHandler(Color newColor) {
            PlayerPrefs.SetInt(ColorSaveString, _colorSelector.ColorNum);
            _rulerData._rulerVisualizator.BaseColor = newColor;
        }

        private void ModeChangedHandler(RulerEditStrategy newMode) {
            _rulerEditor.EditStrategy = newMode;
        }

        /// <summary>
        /// Every ruler handed to the editor takes the selector's current colour.
        /// </summary>
        void StartModificationHandler(EditorRulerData data) {
            data._rulerVisualizator.BaseColor = _colorSelector.CurrentColor;
        }

        /// <summary>
        /// After the initial modification, the ruler data is cleared and set again. This
        /// deactivates and reactivates the strategy on the modified ruler and raises the stop and
        /// start events.
        /// </summary>
        private void NewRulerHandler() {
            _initModification.ModifyRuler(_rulerEditor.RulerData._ruler);
            var rulerData = _rulerEditor.RulerData;
            _rulerEditor.RulerData = null;
            _rulerEditor.RulerData = rulerData;
        }
    }
}

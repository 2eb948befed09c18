/*
 * Each frame, shows the per-axis delta of the ruler being edited in the XYZ panel. The ruler is
 * tracked through the editor's start and stop modification events, and Awake picks up a ruler the
 * editor already holds. The panel is visible only while the ruler is shown and its delta is
 * enabled.
 */
using UnityEngine;

namespace RulerSystem {
    public sealed class RulerDeltaPresenter : MonoBehaviour {
        [SerializeField] private UIRulerXYZ _UIRulerXYZ;
        [SerializeField] private RulerEditor _rulerEditor;
        private EditorRulerData _rulerData;

        private void Awake() {
            _rulerEditor.StartModificationEvent += StartModificationHandler;
            _rulerEditor.StopModificationEvent += StopModificationHandler;
            if (_rulerEditor.RulerData) {
                _rulerData = _rulerEditor.RulerData;
            }
        }

        private void StopModificationHandler(EditorRulerData data) {
            _rulerData = null;
        }

        private void StartModificationHandler(EditorRulerData data) {
            _rulerData = data;
        }
        
        private void Update() {
            if (!_rulerData){
                return;
            }
            // Visibility is updated before the early return, so the panel also gets hidden.
            var visible = _rulerData._rulerVisualizator.Show && _rulerData._ruler.DeltaIsEnabled;
            _UIRulerXYZ.Visible = visible;

            if (!visible) {
                return;
            }

            _rulerData._ruler.GetDisplayDelta(out var textX, out var textY, out var textZ);
            _UIRulerXYZ.SetXYZ(textX, textY, textZ);
        }
    }
}

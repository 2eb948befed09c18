/*
 * A two-state toggle that shows one of two GameObjects. Clicks do not change the state themselves;
 * they only raise clickCallback, and the listener decides whether to call SetState or Toggle.
 */
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using UnityEngine.UI;

namespace ui
{
    public class ComplexToggleUI : MonoBehaviour
    {
        [SerializeField]
        private Button clickerOn;
        [SerializeField]
        private Button clickerOff;
        [SerializeField]
        private GameObject viewOn;
        [SerializeField]
        private GameObject viewOff;
        [SerializeField]
        private bool _state;

        public event System.Action<ComplexToggleUI> clickCallback;

        private void Awake()
        {
            clickerOn.onClick.AddListener(OnClick);
            // When both fields point to one button, registering once avoids raising the callback
            // twice per click.
            if (clickerOn != clickerOff)
            {
                clickerOff.onClick.AddListener(OnClick);
            }
        }

        public void OnClick()
        {
            if (clickCallback != null)
            {
                clickCallback.Invoke(this);
            }
        }

        /// <summary>
        /// Editor-only sync so the serialized _state is shown when it is edited in the inspector.
        /// </summary>
        private void OnValidate()
        {
            viewOn.SetActive(_state);
            viewOff.SetActive(!_state);
        }

        public bool On
        {
            get
            {
                return _state;
            }
        }

        /// <summary>
        /// Does nothing when the state is unchanged, so the views are not toggled again.
        /// </summary>
        public void SetState(bool on)
        {
            if (_state != on)
            {
                _state = on;
                viewOn.SetActive(on);
                viewOff.SetActive(!on);
            }
        }

        public void Toggle()
        {
            SetState(!_state);
        }
    }
}

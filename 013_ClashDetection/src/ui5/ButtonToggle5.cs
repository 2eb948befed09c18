/*
 * Toggle whose interactable state is applied to a button, or to a CanvasGroup found below it when
 * one exists. Button clicks, and calls to FireOnClick, are forwarded to the clickCallback event.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public class ButtonToggle5 : ToggleInteractable5
    {
        [SerializeField]
        private Button _button;
        bool wasPrinted;
        /// <summary>
        /// Looks up the button lazily: the serialized field first, then a Button on this object,
        /// then one in the children. If none is found, the error is logged only once per instance.
        /// </summary>
        Button button
        {
            get
            {
                if (_button == null)
                {
                    _button = GetComponent<Button>();
                }

                if (_button == null)
                {
                    _button = GetComponentInChildren<Button>();
                }

                if (_button == null && !wasPrinted)
                {
                    Debug.LogErrorFormat("_______________ button component missing\n{0}", this.FullName());
                    wasPrinted = true;
                }

                return _button;
            }
        }

        bool isItFirstCanvasGroupSearch = true;
        private CanvasGroup _canvasGroup;

        /// <summary>
        /// Оба параметра interactable have no effect for buttons, 
        /// which are disabled using canvas group. 
        /// In this case ONLY CanvasGroup.interactable helps us to disable the underlying button component.
        /// </summary>
        CanvasGroup CanvasGroup
        {
            get
            {
                // The search runs only on the first access; if it finds nothing, null is returned
                // from then on, even if a CanvasGroup is added later.
                if (_canvasGroup == null && isItFirstCanvasGroupSearch)
                {
                    _canvasGroup = GetComponentInChildren<CanvasGroup>();
                    isItFirstCanvasGroupSearch = false;
                }

                return _canvasGroup;
            }
        }

        public event Action clickCallback;

        /// <summary>
        /// Remove all clickListeners from button.
        /// </summary>
        public void RemoveAllClickListeners()
        {
            // Clears only the clickCallback subscribers; the OnClick listener added to the button
            // in Awake stays, so clicks still reach any later subscriber.
            clickCallback = null;
        }

        public RectTransform Rect
        {
            get
            {
                return button.transform as RectTransform;
            }
        }

        protected override void OnValidate()
        {
            base.OnValidate();
        }

        protected override void Awake()
        {
            base.Awake();

            button.onClick.AddListener(OnClick);
        }

        void OnClick()
        {
            if (clickCallback != null)
            {
                clickCallback();
            }
        }

        protected override void RefreshView()
        {
            // A CanvasGroup, when present, takes precedence and the button's own interactable flag
            // is left untouched.
            if (CanvasGroup != null)
            {
                CanvasGroup.interactable = _interactable;
            }
            else if (button != null)
            {
                button.interactable = _interactable;
            }
        }

        public bool IsVisible()
        {
            return UIHelper.IsVisible(button);
        }

        public void FireOnClick()
        {
            OnClick();
        }

    }
}

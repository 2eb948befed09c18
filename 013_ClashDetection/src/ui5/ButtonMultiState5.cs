/*
 * Multi-state control bound to a Button on the same object; in Awake it subscribes to the button's
 * click and re-raises each click as the OnWasClicked event, which does nothing when no listener is
 * attached.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(Button))]
    public sealed class ButtonMultiState5 : InteractableMuiltiState5
    {
        Button button;
        public event Action OnWasClicked;

        protected override void Awake()
        {
            base.Awake();

            button = GetComponent<Button>();
            button.onClick.AddListener(OnClick);
        }

        private void OnClick()
        {
            if (OnWasClicked != null)
            {
                OnWasClicked();
            }
        }
    }
}

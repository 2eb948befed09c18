/*
 * Lets a keyboard shortcut press the Button on the same object. Each frame, Update checks that a
 * hotkey is assigned, the button is visible and interactable, some key went down, and no input
 * field had focus in the last two frames. If all hold and the shortcut matches, a wrapper carrying
 * the configured priority is queued with HotkeysController, which later calls the button's onClick
 * through Invoke.
 */
using aux;
using ui.common;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    [RequireComponent(typeof(Button))]
    public sealed class HotkeyProvider : MonoBehaviour
    {
        /// <summary>
        /// Adapts a Button to IHotKeyAction; Invoke ignores the event and raises the button's
        /// onClick listeners.
        /// </summary>
        private sealed class ButtonHotKeyWrapper : IHotKeyAction
        {
            private readonly Button holder;

            public int Priority
            {
                get;
                private set;
            }

            public KeyCode keyDown
            {
                get;
                private set;
            }

            public ButtonHotKeyWrapper(Button holder, KeyCode keyDown, int priority)
            {
                this.holder = holder;
                Priority = priority;
                this.keyDown = keyDown;
            }

            public void Invoke(EventWrapper e)
            {
                holder.onClick.Invoke();
            }

            public override string ToString()
            {
                return string.Format("name: {0}, priority: {1}", holder.FullName(), Priority);
            }
        }

        [SerializeField]
        private int priority;

        [SerializeField]
        private HotKeyDescriptor hotKey;

        public string GetHotKeys()
        {
            if (!hotKey.IsAssign)
            {
                return string.Empty;
            }

            // Builds the key name followed directly by any set modifier names, with no separator
            // between them; an unassigned hotkey gives an empty string.
            string result = hotKey.key.ToString();

            if (hotKey.modifier1 != KeyCode.None)
            {
                result = result + hotKey.modifier1.ToString();
            }

            if (hotKey.modifier2 != KeyCode.None)
            {
                result = result + hotKey.modifier2.ToString();
            }

            return result;
        }

        public Button Holder
        {
            get; private set;
        }

        private void Start()
        {
            Holder = GetComponent<Button>();
        }

        private void Update()
        {
            if (!hotKey.IsAssign || !UIHelper.IsVisible(Holder))
            {
                return;
            }

            if (!Input.anyKeyDown)
            {
                return;
            }

            if (!Holder.IsInteractable())
            {
                return;
            }

            // Skipping while an input field was recently focused keeps typed text from firing
            // shortcuts.
            if (UIHelper.IsSomeInputFieldFocusedLastTwoFrames)
            {
                return;
            }

            CheckHotKey();
        }

        private void CheckHotKey()
        {
            if (!HotKeyDescriptor.CheckIfIsActivated(hotKey))
            {
                return;
            }

            HotkeysController.Instance.QueueAction(new ButtonHotKeyWrapper(Holder, hotKey.key, priority), null);
        }
    }
}

/*
 * Holds one frame's input for the consumer chain. Refresh rebuilds it from Unity's Input: tracked
 * keyboard keys, the Xbox D-pad vertical axis, the VR right pad's top and bottom, and browser
 * back/forward from mouse buttons 3/4 or Windows virtual keys. Readers either peek (IsKeyDown,
 * IsKeyPressed, GetKeyData) or take (the Consume methods). Taking clears the entry, so consumers
 * reached later in the same frame no longer see it. Xbox and VR edges rely on was-pressed flags
 * carried between frames, and clearing leaves those flags alone.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;

namespace input2 {
    public class ReusableData : IEditableReusableData, IReusableData {
        /// <summary>
        /// Taken from VRManager once at construction. It may be null, in which case VR up and down
        /// stay empty.
        /// </summary>
        private readonly BaseVRControllersInput vrInput;

        private static readonly List<KeyCode> CTRL_ALTERNATIVES = new List<KeyCode>()
            { KeyCode.LeftControl, KeyCode.RightControl };

        private static readonly List<KeyCode> SHIFT_ALTERNATIVES = new List<KeyCode>()
            { KeyCode.LeftShift, KeyCode.RightShift };

        /// <summary>
        /// AltGr counts as Alt as well.
        /// </summary>
        private static readonly List<KeyCode> ALT_ALTERNATIVES = new List<KeyCode>()
            { KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.AltGr };

        /// <summary>
        /// Computed once in the constructor and reused every frame.
        /// </summary>
        private IReadOnlyList<KeyCode> trackableKeys;
        /// <summary>
        /// Holds only keys that were down, held or released this frame; a missing key reads as
        /// default, all false.
        /// </summary>
        private Dictionary<KeyCode, KeyPress> keyboard;

        #region DataProperties
        public float deltaTime { get; private set; }
        public bool anyKeyDown { get; private set; }
        public bool anyInputFocused { get; private set; }
        public int pressedKeysCount { get; private set; }
        private KeyPress xboxUp { get; set; }
        private KeyPress xboxDown { get; set; }
        private KeyPress vrUp { get; set; }
        private KeyPress vrDown { get; set; }

        #endregion

        public ReusableData() {
            this.trackableKeys = GetTrackableKeys();
            this.keyboard = new Dictionary<KeyCode, KeyPress>();
            vrInput = Singleton<VRManager>.Instance.Controllers;
        }

        /// <summary>
        /// anyKeyDown starts from Unity's own flag and is then widened by the Xbox, VR and browser
        /// sources. Bool |= does not short-circuit, so every Refresh call runs even when anyKeyDown
        /// is already true, and each source needs that to update its state.
        /// </summary>
        void IEditableReusableData.Refresh() {
            anyKeyDown = Input.anyKeyDown;
            RefreshCommonData();

            RefreshKeyboardData();
            anyKeyDown |= RefreshXboxData();
            anyKeyDown |= RefreshVRData();
            anyKeyDown |= RefreshBrowserKeyData();
        }

        private void RefreshCommonData() {
            deltaTime = Time.deltaTime;
            anyInputFocused = UIHelper.IsSomeInputFieldFocusedLastTwoFrames;
        }

        /// <summary>
        /// Drops this frame's data from every source, for example when a hotkey has
        /// consumeAllIfTriggered set; pressedKeysCount also returns to 0. The was-pressed flags are
        /// kept, so the next frame's edges still compare against this frame's real state.
        /// </summary>
        public void ConsumeAllData() {
            ClearKeyboardData();
            ClearXboxData();
            ClearVRData();
            ClearBrowserKeyData();
        }
     
        
        #region XBoxKeys

        /// <summary>
        /// The positive axis counts as up and its negation as down, each pressed above 0.01. The
        /// was-flags are saved from these fresh values before any consumer can clear them. Example:
        /// vertical = -1 gives up not pressed and down pressed; if down was not pressed last frame,
        /// xboxDown.isDown is true and a new press is reported.
        /// </summary>
        private bool RefreshXboxData() {
            ClearXboxData();

            float vertical = Input.GetAxis("360DpadY");

            xboxUp = GetKeyPress(vertical, xboxWasPressedUp);
            xboxDown = GetKeyPress(-vertical, xboxWasPressedDown);

            xboxWasPressedUp = xboxUp.isPressed;
            xboxWasPressedDown = xboxDown.isPressed;

            return xboxUp.isDown || xboxDown.isDown;
        }

        private void ClearXboxData() {
            xboxUp = default(KeyPress);
            xboxDown = default(KeyPress);
        }

        private KeyPress GetKeyPress(float value, bool wasPressed) {
            bool isPressed = value > 0.01f;
            return new KeyPress(isPressed, wasPressed);
        }

        /// <summary>
        /// Returns the current value and leaves default behind, so a second call in the same frame
        /// gets all false; the other Consume methods work the same way.
        /// </summary>
        public KeyPress ConsumeXBoxUp() {
            var key = xboxUp;
            xboxUp = default(KeyPress);
            return key;
        }

        public KeyPress ConsumeXBoxDown() {
            var key = xboxDown;
            xboxDown = default(KeyPress);
            return key;
        }
        #endregion

        #region VR
        /// <summary>
        /// With no VR input or UseRightPadForGuiScroll off, vrUp and vrDown stay default and both
        /// was-flags become false. A pad held while the option turns on is then reported as isDown.
        /// </summary>
        private bool RefreshVRData() {
            ClearVRData();

            if (vrInput != null && vrInput.UseRightPadForGuiScroll) {
                vrUp = new KeyPress(vrInput.RightPadTop_Pressed(), vrWasPressedUp);
                vrDown = new KeyPress(vrInput.RightPadBottom_Pressed(), vrWasPressedDown);
            }

            vrWasPressedUp = vrUp.isPressed;
            vrWasPressedDown = vrDown.isPressed;
            return vrUp.isDown || vrDown.isDown;
        }
        
        private void ClearVRData() {
            vrUp = default(KeyPress);
            vrDown = default(KeyPress);
        }
        
        /// <summary>
        /// Gives the same result as GetKeyPress, with the edge logic spelled out inline.
        /// </summary>
        private KeyPress UpdateXboxValue(float value, bool wasPressed) {
            bool isPressed = value > 0.01f;
            bool isDown = !wasPressed && isPressed;
            bool isUp = wasPressed && !isPressed;
            return new KeyPress(isDown, isPressed, isUp);
        }

        public KeyPress ConsumeVRUp() {
            var key = vrUp;
            vrUp = default(KeyPress);
            return key;
        }

        public KeyPress ConsumeVRDown() {
            var key = vrDown;
            vrDown = default(KeyPress);
            return key;
        }
        
        #endregion
        
        #region Keyboard

        /// <summary>
        /// Counts tracked keys held this frame, and Strategy compares the count with a hotkey's
        /// expected count. Mouse and joystick codes are not tracked, so they never add to it.
        /// </summary>
        private void RefreshKeyboardData() {
            ClearKeyboardData();
            foreach (var key in trackableKeys) {
                if (Input.GetKey(key)) {
                    pressedKeysCount += 1;
                }
            }

            AccumulateKeysInput(trackableKeys);
        }

        private void ClearKeyboardData() {
            keyboard.Clear();
            pressedKeysCount = 0;
        }

        /// <summary>
        /// Unity reports both GetKeyDown and GetKey on the press frame, so a fresh press is stored
        /// with isDown and isPressed both true.
        /// </summary>
        private void AccumulateKeysInput(IReadOnlyList<KeyCode> keys) {
            foreach (var keyCode in keys) {
                bool isDown = Input.GetKeyDown(keyCode);
                bool isPressed = Input.GetKey(keyCode);
                bool isUp = Input.GetKeyUp(keyCode);
                bool is_active = isDown || isPressed || isUp;
                if (is_active) {
                    var key = new KeyPress(isDown, isPressed, isUp);
                    keyboard[keyCode] = key;
                }
            }
        }

        /// <summary>
        /// ConsumeKey removes the entry whenever it exists, so a key that is only held is removed
        /// here too, although false is returned.
        /// </summary>
        public bool ConsumeKeyDown(KeyCode key) {
            if (ConsumeKey(key, out var keyValue)
                && keyValue.isDown) {
                return true;
            }

            return false;
        }

        public bool IsKeyDown(KeyCode key) {
            if (GetKeyData(key, out var keyValue)
                && keyValue.isDown) {
                return true;
            }

            return false;
        }

        public bool IsKeyPressed(KeyCode key) {
            if (GetKeyData(key, out var keyValue)
                && keyValue.isPressed) {
                return true;
            }

            return false;
        }

        public KeyPress ConsumeKey(KeyCode key) {
            ConsumeKey(key, out var key_value);
            return key_value;
        }

        /// <summary>
        /// After removal, IsKeyDown, IsKeyPressed and the AnyCtrl/Shift/AltPressed checks see
        /// nothing for this key until the next Refresh.
        /// </summary>
        public bool ConsumeKey(KeyCode key, out KeyPress value) {
            if (GetKeyData(key, out value)) {
                //value - is copy, that we take from "Get" before removing it
                keyboard.Remove(key);
                return true;
            }

            return false;
        }

        public KeyPress GetKeyData(KeyCode key) {
            GetKeyData(key, out var keyValue);
            return keyValue;
        }

        public bool GetKeyData(KeyCode key, out KeyPress value) {
            if (keyboard.TryGetValue(key, out value)) {
                return true;
            }

            value = default(KeyPress);
            return false;
        }

        /// <summary>
        /// Takes every KeyCode value, drops those whose name contains Joystick or Mouse, then keeps
        /// one entry per numeric value.
        /// </summary>
        private static IReadOnlyList<KeyCode> GetTrackableKeys() {
            var result = aux.EnumUtil.GetValues<KeyCode>().ToList();
            result.RemoveAll(ContainsJoistickOrMouse);
            RemoveDuplicates(result);
            return result;
        }

        /// <summary>
        /// Walks from the end and keeps the last entry of each numeric value: for [A=5, B=5], B is
        /// seen first and kept, then A is removed. Walking backwards keeps RemoveAt from shifting
        /// indices that are still to be visited.
        /// </summary>
        private static void RemoveDuplicates(List<KeyCode> keys) {
            var upd = new HashSet<int>();
            for (int i = keys.Count - 1; i >= 0; i--) {
                if (upd.Contains((int) keys[i])) {
                    keys.RemoveAt(i);
                }
                else {                    
                    upd.Add((int)keys[i]);
                }
            }
        }
        private static bool ContainsJoistickOrMouse(KeyCode key) {
            var str = key.ToString();
            return str.Contains("Joystick") || str.Contains("Mouse");
        }
        
        /// <summary>
        /// Either side counts. Because this reads the keyboard dictionary, a Shift that was already
        /// consumed no longer counts.
        /// </summary>
        public bool AnyShiftPressed() {
            return SHIFT_ALTERNATIVES.Exists((KeyCode alternative) => IsKeyPressed(alternative));
        }

        public bool AnyCtrlPressed() {
            return CTRL_ALTERNATIVES.Exists((KeyCode alternative) => IsKeyPressed(alternative));
        }

        public bool AnyAltPressed() {
            return ALT_ALTERNATIVES.Exists((KeyCode alternative) => IsKeyPressed(alternative));
        }
        #endregion
        
        #region Browser

        private KeyPress browserBack;
        private KeyPress browserForward;

        /// <summary>
        /// Previous-frame pressed state used for edge detection; the Clear methods leave these
        /// untouched.
        /// </summary>
        private bool xboxWasPressedUp;
        private bool xboxWasPressedDown;
        private bool vrWasPressedUp;
        private bool vrWasPressedDown;

        public KeyPress ConsumeBrowserBack() {
            var key = browserBack;
            browserBack = default(KeyPress);
            return key;
        }

        public KeyPress ConsumeBrowserForward() {
            var key = browserForward;
            browserForward = default(KeyPress);
            return key;
        }

        /// <summary>
        /// Merges mouse buttons 3/4 with the Windows browser virtual keys, which are read only
        /// while the application has focus. The second KeyPress argument fills the wasPressed
        /// parameter. Trace: on the first down frame it is false, giving isDown; while held it is
        /// true, giving only isPressed; on release it is true with pressed false, giving isUp; when
        /// idle all flags are false.
        /// </summary>
        private bool RefreshBrowserKeyData() {
            
            var event_button_step_back = new KeyPress( Input.GetKeyDown(KeyCode.Mouse3), Input.GetKey(KeyCode.Mouse3), Input.GetKeyUp(KeyCode.Mouse3));
            var event_button_step_forward = new KeyPress(Input.GetKeyDown(KeyCode.Mouse4), Input.GetKey(KeyCode.Mouse4), Input.GetKeyUp(KeyCode.Mouse4));

            KeyPress windows_back = default;
            KeyPress windows_forward = default;
            if (Application.isFocused) {
                windows_back = VirtualKeyCodeChecker.GetVirtualKeyPress(VKCode.VK_BROWSER_BACK);
                windows_forward = VirtualKeyCodeChecker.GetVirtualKeyPress(VKCode.VK_BROWSER_FORWARD);
            }

            bool browserBack_pressed = event_button_step_back.isPressed || windows_back.isPressed;
            bool browserBack_up = (!browserBack_pressed && (event_button_step_back.isUp || windows_back.isUp))
                                  || (browserBack_pressed && !event_button_step_back.isDown && !windows_back.isDown);
            browserBack = new KeyPress(browserBack_pressed, browserBack_up);

            bool browserForward_pressed = event_button_step_forward.isPressed || windows_forward.isPressed;
            bool browserForward_up = (!browserForward_pressed && (event_button_step_forward.isUp || windows_forward.isUp))
                                     || (browserForward_pressed && !event_button_step_forward.isDown && !windows_forward.isDown);
            browserForward = new KeyPress(browserForward_pressed, browserForward_up);
            return browserBack.isDown || browserForward.isDown;

        }

        private void ClearBrowserKeyData() {
            browserBack = default(KeyPress);
            browserForward = default(KeyPress);
        }
        #endregion
    }
}

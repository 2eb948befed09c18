/*
 * One key's state for one frame: pressed this frame, held, and released this frame.
 */
using aux;
using UnityEngine;

namespace input2 {
    public struct KeyPress {
        public bool isDown;
        public bool isPressed;
        public bool isUp;

        public KeyPress(bool isDown, bool isPressed, bool isUp) {
            this.isDown = isDown;
            this.isPressed = isPressed;
            this.isUp = isUp;
        }

        /// <summary>
        /// Derives the edges from the current and previous held state. false→true gives isDown,
        /// true→false gives isUp, and true→true gives only isPressed.
        /// </summary>
        public KeyPress(bool isPressed, bool wasPressed) {
            isDown = !wasPressed && isPressed;
            isUp = wasPressed && !isPressed;
            this.isPressed = isPressed;
        }

        public override string ToString() {
            return $"{isDown.ToString()} {isPressed.ToString()} {isUp.ToString()}";
        }
    }
}

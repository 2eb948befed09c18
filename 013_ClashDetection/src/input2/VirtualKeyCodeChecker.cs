/*
 * Polls Windows key state through user32's GetAsyncKeyState and turns it into key-press
 * transitions. A static set holds the keys seen down at the previous poll of each key, so
 * GetVirtualKeyPress can report both the state now and the state before.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace input2
{
    public class VirtualKeyCodeChecker
    {
        /// <summary>
        /// The high bit of GetAsyncKeyState's short result; it is set while the key is down.
        /// </summary>
        private const int KEY_DOWN = 0x8000;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(byte keyCode);

        /// <summary>
        /// Shared by all callers, so polling the same key twice in one frame moves its "before"
        /// state forward.
        /// </summary>
        private static HashSet<VKCode> keysCurrentlyPressed = new HashSet<VKCode>();

        public static KeyPress GetVirtualKeyPress(VKCode keyCode)
        {
            var wasDownBefore = keysCurrentlyPressed.Contains(keyCode);
            var downNow = IsVirtualKeyPressed(keyCode);

            if (!wasDownBefore && downNow)
            {
                keysCurrentlyPressed.Add(keyCode);
            }
            else if (wasDownBefore && !downNow)
            {
                keysCurrentlyPressed.Remove(keyCode);
            }

            // emulates unitys' Input class' KeyPress structure
            return new KeyPress(downNow, wasDownBefore);
        }

        public static bool IsVirtualKeyPressed(VKCode keyCode)
        {
            return (GetAsyncKeyState((byte)keyCode) & KEY_DOWN) != 0;
        }
    }
}

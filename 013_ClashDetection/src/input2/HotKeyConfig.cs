using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace input2 {
    /// <summary>
    /// How a hotkey matches: a struct, so a copy of a preset can be changed without touching the
    /// preset (Input2's FOV keys set continious on a copy of Default).
    /// </summary>
    public struct HotkeyOptions {
        /// <summary>Held keys fire every frame, not only on the frame they go down.</summary>
        public bool continious;
        /// <summary>Once fired, the rest of the frame's input is consumed, so no later consumer sees it.</summary>
        public bool consumeAllIfTriggered;
        /// <summary>Fires while a text field has focus (keys that typing does not use).</summary>
        public bool avaliableWhenFocusedField;
        /// <summary>Fires only when no key beside the main key and its modifiers is held.</summary>
        public bool onlyWhenPressedCountEqualsTotal;

        public HotkeyOptions(bool continious, bool consumeAllIfTriggered, bool avaliableWhenFocusedField, bool onlyWhenPressedCountEqualsTotal) {
            this.continious = continious;
            this.consumeAllIfTriggered = consumeAllIfTriggered;
            this.avaliableWhenFocusedField = avaliableWhenFocusedField;
            this.onlyWhenPressedCountEqualsTotal = onlyWhenPressedCountEqualsTotal;
        }

        public static HotkeyOptions PartialMatch_NotBlocker_Letter {
            get { return new HotkeyOptions(false, false, false, false); }
        }

        public static HotkeyOptions PartialMatch_Blocker_Letter {
            get { return new HotkeyOptions(false, true, false, false); }
        }

        public static HotkeyOptions FullMatch_Blocker_NotLetter {
            get { return new HotkeyOptions(false, true, true, true); }
        }

        /// <summary>Arrow keys repeat while held and leave a focused text field its caret keys.</summary>
        public static HotkeyOptions ArrowLike {
            get { return new HotkeyOptions(true, false, false, false); }
        }

        public static HotkeyOptions ArrowLikeBlocker {
            get { return new HotkeyOptions(true, true, false, false); }
        }

        public static HotkeyOptions Default {
            get { return PartialMatch_NotBlocker_Letter; }
        }
    }

    /// <summary>
    /// One key combination: the main key that goes down, the modifiers that must be held with it,
    /// and the options of the match.
    /// </summary>
    public class HotKeyConfig {
        public KeyCode downKey { get; private set; }
        public List<KeyCode> pressedModifiers { get; private set; }
        public HotkeyOptions config { get; private set; }

        /// <summary>The main key and its modifiers, the count a full match requires.</summary>
        public int pressedKeysCount {
            get { return 1 + pressedModifiers.Count; }
        }

        public HotKeyConfig(KeyCode downKey, params KeyCode[] pressedModifiers)
            : this(downKey, HotkeyOptions.Default, pressedModifiers) {
        }

        public HotKeyConfig(KeyCode downKey, HotkeyOptions match, params KeyCode[] pressedModifiers) {
            this.downKey = downKey;
            config = match;
            this.pressedModifiers = pressedModifiers != null ? pressedModifiers.ToList() : new List<KeyCode>();
        }
    }
}

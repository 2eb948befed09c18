/*
 * Applies a list of triggers to the frame's input in list order. For each trigger the first
 * matching hotkey is found and its extra condition is checked. Then the main key is consumed, all
 * input too if configured, and the callback runs. Because the key is removed before the next
 * trigger is tested, later triggers and later consumers bound to the same main key miss it this
 * frame.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;

namespace input2 {
    public static class Strategy {
        public static void Consume(IReusableData inputData, IEnumerable<TriggerData> triggers) {
            if (triggers != null) {
                foreach (var trigger in triggers) {
                    // Both flags are reset for each trigger, so the condition runs at most once
                    // per trigger and only after a hotkey matched; a null condition counts as
                    // passed.
                    bool additionalTested = false;
                    bool additionalResult = false;

                    int triggeredHotkeyIndex = trigger.hotkeys.FindIndex(item => IsTriggered(inputData, item));
                    if (triggeredHotkeyIndex >= 0) {
                        if (!additionalTested) {
                            additionalResult = trigger.additionalConditions == null
                                               || trigger.additionalConditions();
                            additionalTested = true;
                        }

                        if (!additionalResult) {
                            continue;
                        }

                        var keyData = trigger.hotkeys[triggeredHotkeyIndex];
                        
                        // The key is consumed even when callback is null.
                        inputData.ConsumeKey(keyData.downKey); 
                        
                        if (keyData.config.consumeAllIfTriggered) {
                            inputData.ConsumeAllData();
                        }
                        
                        if (trigger.callback != null) {
                            trigger.callback();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks in order: the main key, the focused-field rule, the exact held-key count if
        /// required, then the modifiers. Example: a config expecting 2 held keys with
        /// onlyWhenPressedCountEqualsTotal rejects Ctrl+Shift+H, where 3 keys are held.
        /// </summary>
        private static bool IsTriggered(IReusableData inputData, HotKeyConfig keyData) {
            if (IsMainKey(inputData, keyData.downKey, keyData.config.continious)) {
                if (keyData.config.avaliableWhenFocusedField || !inputData.anyInputFocused) {
                    if (!keyData.config.onlyWhenPressedCountEqualsTotal ||
                        inputData.pressedKeysCount == keyData.pressedKeysCount) {
                        return AllModifiersPressed(inputData, keyData.pressedModifiers);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Continuous hotkeys accept a held key on every frame. Others need the press frame, and
        /// keypad Enter is also accepted for Return.
        /// </summary>
        private static bool IsMainKey(IReusableData inputData, KeyCode downKey, bool allowContinious) {
            if (allowContinious) {
                return inputData.IsKeyDown(downKey) || inputData.IsKeyPressed(downKey);
            }
            else {
                //enter case
                return inputData.IsKeyDown(downKey) || (downKey == KeyCode.Return && inputData.IsKeyDown(KeyCode.KeypadEnter));
            }
        }

        /// <summary>
        /// LeftControl, LeftShift and LeftAlt stand for either side (Alt also covers AltGr), while
        /// any other modifier must be that exact key. An empty list passes.
        /// </summary>
        private static bool AllModifiersPressed(IReusableData inputData, List<KeyCode> pressedModifiers) {
            foreach (var modifier in pressedModifiers) {
                bool success = false;
                if (modifier == KeyCode.LeftControl) {
                    success = inputData.AnyCtrlPressed();
                } else if (modifier == KeyCode.LeftShift) {
                    success = inputData.AnyShiftPressed();
                } else if (modifier == KeyCode.LeftAlt) {
                    success = inputData.AnyAltPressed();
                }
                else {
                    success = inputData.IsKeyPressed(modifier);
                }
                if (!success) {
                    return false;
                }
            }

            return true;
        }
    }
}

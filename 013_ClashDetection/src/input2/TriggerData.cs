/*
 * Describes a hotkey trigger: a name, the action to run, the key combinations that fire it, and an
 * optional extra condition. The factory methods build triggers from several kinds of UI button.
 * Each wires the button's click as the action and its visibility and interactability as the
 * condition, and some also push the hotkey text into the button's tooltip. GetHotKeysTooltip
 * formats the combinations as text such as "Ctrl+S, F5", and Fill writes the same text to an
 * Input2Log.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ui.common;
using ui5;

namespace input2
{
    public class TriggerData
    {
        public string name;
        /// <summary>
        /// These three properties have private setters and are set only in the constructor, so the
        /// action, keys and condition stay fixed after creation; only name is a writable public
        /// field.
        /// </summary>
        public Action callback { get; private set; }
        public List<HotKeyConfig> hotkeys { get; private set; }
        public Func<bool> additionalConditions { get; private set; }

        /// <summary>
        /// Shorthand for one key: wraps downKey in a HotKeyConfig, with no extra condition.
        /// </summary>
        public TriggerData(string name, Action callback, KeyCode downKey)
            : this(name, callback, new HotKeyConfig(downKey))
        { }

        /// <summary>
        /// Forwards with a null condition, so the trigger has no extra condition.
        /// </summary>
        public TriggerData(string name, Action callback, params HotKeyConfig[] keyAndModifiersParams)
             : this(name, callback, null, keyAndModifiersParams)
        { }

        public TriggerData(string name, Action callback, Func<bool> additionalConditions, KeyCode downKey)
            : this(name, callback, additionalConditions, new HotKeyConfig(downKey))
        { }
        /// <summary>
        /// The main constructor. A null callback or a null key array is logged as an error but not
        /// refused, and the trigger is still built. A null array becomes an empty list, so
        /// formatting and looping never meet null. Calling with no keys passes an empty params
        /// array, not null, so it gives an empty list without any log. ToList copies the array into
        /// a new list.
        /// </summary>
        public TriggerData(string name, Action callback, Func<bool> additionalConditions = null, params HotKeyConfig[] keyAndModifiersParams)
        {
            this.name = name;
            this.callback = callback;
            if (callback == null)
            {
                Debug.LogError("KeyTriggerData callback == null, unexpected");
            }
            if (keyAndModifiersParams != null)
            {
                hotkeys = keyAndModifiersParams.ToList();
            }
            else
            {
                hotkeys = new List<HotKeyConfig>();
                Debug.LogError("KeyTriggerData hotkeys is empty, unexpected");
            }
            this.additionalConditions = additionalConditions;
        }


        /// <summary>
        /// Gives the same text as GetHotKeysTooltip; Fill uses this one for its log lines.
        /// </summary>
        public string GetDebugHotKeysTooltip() => GetHotKeysTooltip();

        public string GetHotKeysTooltip() => GetHotKeysTooltip(hotkeys);

        /// <summary>
        /// Each combination whose key isn't None becomes its modifiers and then its key, all joined
        /// by '+', and combinations are joined by ", ". Example: [LeftControl with S, None, F5]
        /// gives "Ctrl+S, F5"; the None entry is skipped completely and adds no separator. A null
        /// list gives an empty string.
        /// </summary>
        public static string GetHotKeysTooltip(List<HotKeyConfig> hotkeys)
        {
            string result = string.Empty;
            if (hotkeys != null)
            {
                foreach (var hotkey in hotkeys)
                {
                    if (hotkey.downKey != KeyCode.None)
                    {
                        // The separator goes in only once text exists, so the result never starts
                        // with a comma.
                        if (result != string.Empty)
                        {
                            result += ", ";
                        }
                        // With null modifiers, only the key name is written.
                        if (hotkey.pressedModifiers != null)
                        {
                            foreach (var modifier in hotkey.pressedModifiers)
                            {
                                result += LocalizeModifier(modifier) + "+";
                            }
                        }

                        result += OverrideKeyName(hotkey.downKey);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Keys on the digit row print as their digit: Alpha7 becomes "Alpha7", then "7". Keypad
        /// keys fall outside the Alpha0 to Alpha9 range and keep Unity's enum name.
        /// </summary>
        private static string OverrideKeyName(KeyCode downKey)
        {
            if (downKey >= KeyCode.Alpha0 && downKey <= KeyCode.Alpha9)
            {
                return downKey.ToString().Replace("Alpha", "");
            }
            return downKey.ToString();
        }

        /// <summary>
        /// Only the left Ctrl, Shift and Alt get short labels. Other keys, including the right-hand
        /// ones, keep their enum name, so RightControl prints as "RightControl".
        /// </summary>
        private static string LocalizeModifier(KeyCode modifier)
        {
            if (modifier == KeyCode.LeftControl)
            {
                return "Ctrl";
            }
            if (modifier == KeyCode.LeftShift)
            {
                return "Shift";
            }
            if (modifier == KeyCode.LeftAlt)
            {
                return "Alt";
            }
            return modifier.ToString();
        }


        /// <summary>
        /// Looks for the StaticTooltipIGUI on the button itself. If there is none,
        /// GenerateWithTooltip logs an error but still returns the trigger.
        /// </summary>
        public static TriggerData TryGenerateWithTooltip(Element btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            return GenerateWithTooltip(btn, btn.GetComponent<StaticTooltipIGUI>(), keyAndModifiersParams);
        }
        public static TriggerData GenerateWithTooltip(Element btn, StaticTooltipIGUI tooltip, params HotKeyConfig[] keyAndModifiersParams)
        {
            // The cast to Area selects the Area overload of Generate.
            var trigger = Generate((Area)btn, keyAndModifiersParams);

            if (tooltip == null)
                Debug.LogError("tooltip is null for " + btn.FullName);
            // The tooltip gets its text from the trigger it just built, so the shown hotkeys match
            // the trigger's key list.
            tooltip?.SetHotkeys(trigger.GetHotKeysTooltip());
            return trigger;
        }

        /// <summary>
        /// The condition is a lambda over btn, so Visible and Active are read each time it is
        /// checked, not when the trigger is made. btn.FireOnClick is bound as the action.
        /// </summary>
        public static TriggerData Generate(Area btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            Func<bool> checkActive = () => (btn.Visible && btn.Active);
            return new TriggerData(ProcessBtnName(btn.name),
              btn.FireOnClick,
              checkActive,
              keyAndModifiersParams);
        }

        public static TriggerData Generate(Area5 btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            // Same pattern for Area5, using UIHelper.IsVisible and IsInteractable.
            Func<bool> checkActive = () => (UIHelper.IsVisible(btn) && btn.IsInteractable());
            return new TriggerData(ProcessBtnName(btn.name),
              btn.FireOnClick,
              checkActive,
              keyAndModifiersParams);
        }




        #region RegacyToggleButton2
        /// <summary>
        /// Same lookup for a ToggleButton2; a missing tooltip is logged and the trigger is still
        /// returned.
        /// </summary>
        public static TriggerData TryGenerateWithTooltip(ToggleButton2 btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            return GenerateWithTooltip(btn, btn.GetComponent<StaticTooltipIGUI>(), keyAndModifiersParams);
        }

        public static TriggerData GenerateWithTooltip(ToggleButton2 btn, StaticTooltipIGUI tooltip, params HotKeyConfig[] keyAndModifiersParams)
        {
            var trigger = Generate(btn, keyAndModifiersParams);

            if (tooltip == null)
                Debug.LogError("tooltip is null for " + btn.FullName());
            tooltip?.SetHotkeys(trigger.GetHotKeysTooltip());
            return trigger;
        }



        public static TriggerData Generate(ToggleButton2 btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            // The condition reads the toggle's Visible and Interactable when it is checked.
            Func<bool> checkActive = () => (btn.Visible && btn.Interactable);
            return new TriggerData(ProcessBtnName(btn.name),
              btn.FireOnClick,
              checkActive,
              keyAndModifiersParams);
        }
        #endregion



        #region Regacy
        public static TriggerData Generate(ui5.ButtonToggle5 btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            // Same pattern for ButtonToggle5, using IsVisible() and IsInteractable.
            Func<bool> checkActive = () => (btn.IsVisible() && btn.IsInteractable);
            return new TriggerData(ProcessBtnName(btn.name),
              btn.FireOnClick,
              checkActive,
              keyAndModifiersParams);
        }

        /// <summary>
        /// The Unity Button variant takes a StaticTooltip, not a StaticTooltipIGUI.
        /// </summary>
        public static TriggerData GenerateWithTooltip(UnityEngine.UI.Button btn, StaticTooltip tooltip, params HotKeyConfig[] keyAndModifiersParams)
        {
            var trigger = Generate(btn, keyAndModifiersParams);

            if (tooltip == null)
                Debug.LogError("tooltip is null for " + btn.FullName());
            tooltip?.SetHotkeys(trigger.GetHotKeysTooltip());
            return trigger;
        }

        public static TriggerData TryGenerateWithTooltip(UnityEngine.UI.Button btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            return GenerateWithTooltip(btn, btn.GetComponent<StaticTooltip>(), keyAndModifiersParams);
        }

        public static TriggerData Generate(UnityEngine.UI.Button btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            // Binding onClick.Invoke makes firing the trigger run every listener registered on the
            // button's onClick event.
            Func<bool> checkActive = () => (UIHelper.IsVisible(btn) && btn.IsInteractable());
            return new TriggerData(ProcessBtnName(btn.name),
              btn.onClick.Invoke,
              checkActive,
              keyAndModifiersParams);
        }
        #endregion

        /// <summary>
        /// Returns the name unchanged; every Generate overload passes the button name through here.
        /// </summary>
        private static string ProcessBtnName(string name)
        {
            return name;
        }

        /// <summary>
        /// Writes one line per trigger as "&lt;hotkeys&gt;: &lt;name&gt;", for example "Ctrl+S:
        /// Save"; a trigger with no keys gives ": Save". AddTab and RemoveTab wrap the lines only
        /// when logTabs is true. A null collection writes nothing, not even the tabs.
        /// </summary>
        public static void Fill(Input2Log log, IEnumerable<TriggerData> triggers, bool logTabs = true)
        {
            if (triggers == null) return;
            if (logTabs)
            {
                log.AddTab();
            }
            foreach (var t in triggers)
            {
                log.Add(t.GetDebugHotKeysTooltip() + ": " + t.name);
            }
            if (logTabs)
            {
                log.RemoveTab();
            }
        }
    }
}

/*
 * Settings menu of a single condition with four possible actions. Awake maps actions to buttons
 * and registers one entry per action; clicking it raises OnClick with that action.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;
using input2;
using aux;


public class FindItemsSettingsDropdown : FindItemsSettingsDropdownBase, IInteractableConsumer {

   

    public enum MenuAction {
        TEST_SELECTION,
        DUPLICATE,
        NEGATE,
        REPLACE_WITH_NEW_CONDITION,
    }

    [Serializable]
    public struct Data {
        public MenuAction action;
        public SmartHoverTextButton button;
    }

    [SerializeField] List<Data> actions;

    public event Action<MenuAction> OnClick;


    Dictionary<MenuAction, SmartHoverTextButton> action2Button;


    protected override void Awake() {
        base.Awake();

        // action 2 button dict
        action2Button = ListUtil.ConvertToDict<MenuAction, SmartHoverTextButton, Data>(actions, a => a.action, a => a.button);

        // for any action create decicated dropdown action in dropdown
        foreach (KeyValuePair<MenuAction, SmartHoverTextButton> actionBtn in action2Button) {
            actionList.Add(actionBtn.Value, () => OnClick?.Invoke(actionBtn.Key));
        }
    }

    /// <summary>
    /// Size and position are computed once at start; the base recomputes them each time the menu is
    /// expanded.
    /// </summary>
    void Start() {
        RefreshDropdownSizeAndPosition();
    }
}

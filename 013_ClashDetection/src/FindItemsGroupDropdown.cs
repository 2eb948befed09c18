/*
 * Settings menu of a group, offering test selection and negation. After the base Awake, each
 * configured button is registered in actionList and raises OnClick with its own action.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui6;
using input2;
using aux;

public class FindItemsGroupDropdown : FindItemsSettingsDropdownBase, IInteractableConsumer {

    public enum MenuAction {
        TEST_SELECTION,
        NEGATE,
    }

    [Serializable]
    public struct Data {
        public MenuAction action;
        public SmartHoverTextButton button;
    }

    [SerializeField] List<Data> actions;

    public event Action<MenuAction> OnClick;

    protected override void Awake() {
        base.Awake();
        foreach (Data data in actions) {
            actionList.Add(data.button, () => OnClick?.Invoke(data.action));
        }
    }
}

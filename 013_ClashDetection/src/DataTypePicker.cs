/*
 * A dropdown of buttons, one per value type, configured in the inspector as elements. Awake maps
 * each type to its button and registers it in a SmartHoverActionList whose action applies that
 * type. Keyboard and hover input are handed to that list. SetValue updates Value and the
 * expand-button label and reports whether Value changed, but only user picks raise OnValueChanged.
 */
using System;
using System.Collections.Generic;
using aux;
using ui6;
using UnityEngine;
using ralveto.db;
using static ralveto.Project.Props5.Search;
using input2;

public class DataTypePicker : DropdownWithCanvas, IInteractableConsumer, IToggleConsumer {
    [Header("DataTypePicker")]
    [SerializeField]
    private ZText expandBtnLabel;
    [SerializeField]
    private RectTransform customConstraintRT;
    [SerializeField]
    private List<Data> elements;

    [Serializable]
    public struct Data
    {
        public AttribBase.ValueType valueType;
        public SmartHoverTextButton button;
    }

    private Dictionary<AttribBase.ValueType, SmartHoverTextButton> type2Button;
    private SmartHoverActionList actionList;
    
    public bool IsActive => Expanded;

    public event Action OnInteracted;
    public event Action OnValueChanged;

    public AttribBase.ValueType Value { get; private set; }

    protected override void Awake() {
        base.Awake();

        actionList = new SmartHoverActionList();

        type2Button = ListUtil.ConvertToDict(elements, a => a.valueType, a => a.button);
        foreach (KeyValuePair<AttribBase.ValueType, SmartHoverTextButton> item in type2Button) {
            // The foreach variable is captured per iteration, so each button's action applies its
            // own type.
            actionList.Add(item.Value, () => {
                SetToggledItemByUserAction(item.Key);
            });
        }
        // The picker starts non-interactable.
        Interactable = false;
    }

    /// <summary>
    /// A type with no button falls back to None with a "Select" label, and the change flag is
    /// recomputed against None. E.g. if Value is already None and an unmapped type is passed, the
    /// label is reset but the method returns false.
    /// </summary>
    public bool SetValue(AttribBase.ValueType valueType) {
        bool isModified = Value != valueType;
        if (isModified) {
            if (type2Button.TryGetValue(valueType, out SmartHoverTextButton button)) {
                expandBtnLabel.text = button.Caption;
            } else { // expected only for type NONE. so static none caption will be shown
                valueType = AttribBase.ValueType.None;
                isModified = Value != valueType;
                expandBtnLabel.text = UserText.GetLocalizedString("Select");
            }
            Value = valueType;
        }
        return isModified;
    }

    public void Clear() {
        SetValue(AttribBase.ValueType.None);
    }

    private void SetToggledItemByUserAction(AttribBase.ValueType valueType) {
        // Collapses first; picking the type already set just closes the dropdown without raising
        // OnValueChanged.
        Expanded = false;
        if (SetValue(valueType)) {
            OnValueChanged?.Invoke();
        }
    }

    #region Consumer

    public void Consume(IReusableData inputData) {
        actionList.Consume(inputData);
    }
    
    public void Fill(Input2Log log) {
        log.Add("Data Type Picker");
        actionList.Fill(log);
    }
    #endregion

    #region Dropdown

    public override bool Expanded {
        get => base.Expanded;
        // Opening raises OnInteracted; closing resets the action list's selection so the next
        // opening starts without a highlight.
        set {
            base.Expanded = value;
            if (value) {
                OnInteracted?.Invoke();
            } else {
                actionList.ResetSelection();
            }
        }
    }

    #endregion
}

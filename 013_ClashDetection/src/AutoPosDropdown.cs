/*
 * Each time it is opened, this canvas dropdown first lets the base expand it, then places its
 * panel beside the button area, kept inside the constraint rect.
 */
using UnityEngine;
using UnityEngine.Events;
using ui6;

public class AutoPosDropdown : DropdownWithCanvas {
    [Header("auto positioning")]
    [SerializeField] RectTransform buttonAreaRT;
    [SerializeField] RectTransform dropdownRT;
    [SerializeField] RectTransform constraintRT;

    public override bool Expanded {
        get => base.Expanded;
        set {
            base.Expanded = value;
            if (value) {
                OnExpand();
            }
        }
    }

    void OnExpand() {
        DropdownOpener.UpdatePositionBySquareButton(dropdownRT, buttonAreaRT, constraintRT);
    }
}

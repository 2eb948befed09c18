/*
 * Puts the single-select toggle list inside a canvas dropdown. The list builder is active only
 * while the dropdown is expanded, the selection text goes to both the expanded and the collapsed
 * label, and clicking an item collapses the dropdown after the base selection runs.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class OneSelectToggleDropdownWithCanvas<DATA> : OneSelectToggleList5<DATA> where DATA : class, IGotName
{
    [SerializeField] private ui6.DropdownWithCanvas dropdown;
    [SerializeField] private ZText expandLabel;
    [SerializeField] private ZText collapseLabel;

	protected override void Awake()
	{
		base.Awake();
        dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
	}

    private void Dropdown_OnExpandedChanged() {
        listBuilder.IsActive = dropdown.Expanded;
    }

    public bool Expanded {
        get {
            return dropdown.Expanded;
        }
        set {
            dropdown.Expanded = value;
        }
    }

    public bool Interactable {
        set {
            dropdown.Interactable = value;
        }
    }

    protected override void RefreshButtonText() {
        expandLabel.text = collapseLabel.text = GetButtonText();
    }

    protected override void Item_OnClick(ToggleViewModel5<DATA> model) {
        base.Item_OnClick(model);
        Expanded = false;
    }  
}

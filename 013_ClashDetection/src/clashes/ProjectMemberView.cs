/*
 * Renders one project member row on top of the base dropdown item, adding a lock state, a can-view
 * marker, a clash-test role label and an optional warning tooltip. Right clicks are forwarded
 * straight from the inner area through OnRightClick.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using aux;

namespace clashes
{
    //  Элемент интерфейса для рабты со списком участников проекта.
    public sealed class ProjectMemberView : DropdownItemBase
    {
        [SerializeField]
        private RightClickArea rightClickArea;

        public event Action OnRightClick
        {
            add => rightClickArea.onRightClick += value;
            remove => rightClickArea.onRightClick -= value;
        }

        [SerializeField]
        [Header("Lock elements")]
        private GameObject checkBoxElement;
        [SerializeField]
        private Image lockIcon;

        [SerializeField]
        [Header("Project member info")]
        private Image canViewElement;
        [SerializeField]
        private Text canViewMultipleElement;
        [Space]
        [SerializeField]
        private Text clashTestRoleElement;
        [SerializeField]
        private Text roleMultipleElement;
        [SerializeField]
        private StaticTooltip roleWarningTooltipElement;

        public void Refresh(string value, bool isSelected, bool isToggled, bool? canView, string clashTestRole, string warningText, bool isLocked, bool isPassive)
        {
            // Locked rows are passed to the base refresh as passive too, and a lock icon replaces
            // the checkbox.
            Refresh(value, isSelected, isToggled, isPassive || isLocked);

            lockIcon.gameObject.SetActive(isLocked);
            checkBoxElement.SetActive(!isLocked);

            canViewElement.gameObject.SetActive(canView == true);
            // canView true shows the icon, null shows the multiple label, and false shows neither.
            canViewMultipleElement.text = canView == null ? UserText.multiple : string.Empty;

            bool isClashTestRole = !string.IsNullOrEmpty(clashTestRole);

            clashTestRoleElement.gameObject.SetActive(isClashTestRole);
            clashTestRoleElement.text = clashTestRole;

            // An empty or null role hides the role label and shows the multiple label instead.
            roleMultipleElement.gameObject.SetActive(!isClashTestRole);
            roleMultipleElement.text = UserText.multiple;

            roleWarningTooltipElement.Text = warningText;
            // The tooltip is visible only with a non-empty warning.
            roleWarningTooltipElement.gameObject.SetActive(!string.IsNullOrEmpty(warningText));
        }
    }
}

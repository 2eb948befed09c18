/*
 * Describes one entry of a Dropdown list: its label, icon, optional element prefab, click action,
 * group, and key-tip and tooltip texts.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AppProfiler
{
    public struct DropdownOptions
    {
        public string Name;
        public Sprite Icon;
        public DropdownElement pfButton;
        public Action Action;
        /// <summary>
        /// Dropdown.SetOptions draws a separator line between consecutive options whose GroupID
        /// values differ.
        /// </summary>
        public int GroupID;
        public bool IsInteractable;

        /// KeyTips
        public string KeyTip;
        public string Tooltip;

        public DropdownOptions(string name, Sprite spr = null, DropdownElement dropDownBtnPf = null,
            Action action = null, int groupID = 0, bool isInteractable = true, string keyTip = "", string tooltip = "")
        {
            Name = name;
            Icon = spr;
            pfButton = dropDownBtnPf;
            Action = action;
            GroupID = groupID;
            IsInteractable = isInteractable;

            KeyTip = keyTip;
            Tooltip = tooltip;
        }

        public void Invoke()
        {
            // With a null action, a click does nothing.
            Action?.Invoke();
        }
    }
}

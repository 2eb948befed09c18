/*
 * Displays one row of the sheet tree. Awake forwards the three buttons to plain C# events and
 * fixes the row height, and the setters draw the name, indent, icon, arrows, selection and lock.
 * SetIsFolder and SetIsExpanded share the stored expanded and folder flags, so arrows appear only
 * on folder rows, and the folder or sheet sprite replaces any sprite given earlier by SetIcon.
 */
using System;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
    public class ChooseSheetsSheetElement : BaseView5
    {
        [SerializeField]
        private Text NameCaption;
        [SerializeField]
        private Image IconImage;
        [SerializeField]
        private GameObject ArrowDownObj;
        [SerializeField]
        private GameObject ArrowRightObj;
        [SerializeField]
        private MultiStateButton6 StyleController;
        [SerializeField]
        private GameObject LockIconObj;
        [SerializeField]
        private LayoutElement HierarchyFlex;

        [SerializeField]
        private Button ToggleArea;
        [SerializeField]
        private Button ExpandClickArea;

        [SerializeField]
        private Sprite[] sprites;

        private bool isExpanded;
        private bool isFolder;


        public event Action OnClick;
        public event Action OnToggle;
        public event Action OnExpand;
        
        
        private void Awake()
        {
            StyleController.OnClick.AddListener(() =>
            {
                OnClick?.Invoke();
            });
            
            ToggleArea.onClick.AddListener(() =>
            {
                OnToggle?.Invoke();
            });
            
            ExpandClickArea.onClick.AddListener(() =>
            {
                OnExpand?.Invoke();
            });
            
            // Row height is forced to HelperV5.UIElementHeight, the same value the presenter
            // reports as its height.
            thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, HelperV5.UIElementHeight);
        }


        public void IsLocked(bool value)
        {
            LockIconObj.SetActive(value);
        }
        
        
        public void SetHierarchyLevel(int lvl)
        {
            // Indent is 8 units per level, e.g. level 3 gives a minimum width of 24.
            HierarchyFlex.minWidth = lvl * 8;
        }
        
        
        public void SetName(string value)
        {
            NameCaption.text = value;
        }
        
        
        public void SetIcon(Sprite sprite)
        {
            IconImage.sprite = sprite;
        }
        
        
        public void SetIsExpanded(bool value)
        {
            isExpanded = value;
            
            // The flag is kept even on non-folder rows, so a later SetIsFolder(true) draws the
            // arrow that matches it.
            if (isFolder == false)
                return;
            
            ArrowDownObj.SetActive(value);
            ArrowRightObj.SetActive(!value);
        }
        
        
        public void SetIsFolder(bool value)
        {
            isFolder = value;
            // Index 1 is the folder sprite and 0 the sheet sprite, so the array needs at least two
            // entries.
            IconImage.sprite = sprites[value ? 1 : 0];

            if (value == true)
            {
                SetIsExpanded(isExpanded);
            }
            else
            {
                ArrowDownObj.SetActive(false);
                ArrowRightObj.SetActive(false);
            }
        }
        
        
        public void SetIsSelected(bool value)
        {
            // State 1 is the selected style and 0 the normal one.
            StyleController.SetState(value ? 1 : 0);
        }
        
        
        public void SetIsLocked(bool value)
        {
            LockIconObj.SetActive(value);
        }
    }
}

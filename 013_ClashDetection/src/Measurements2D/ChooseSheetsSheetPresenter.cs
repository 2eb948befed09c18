/*
 * Holds the state of one sheet or folder row and pushes it to a ChooseSheetsSheetElement view when
 * one exists. Each setter stores its value first and forwards it only if IsViewExist, and
 * RefreshView replays all stored values, so a view attached later shows the same state. Folders
 * own a Childs list and nodes can point to a Parent, forming the tree that RunActionRecursive
 * walks. View events are relayed outward through the presenter's own events.
 */
using System;
using System.Collections.Generic;
using ui6;
using static ralveto.Project;

namespace Measurements2D
{
    public class ChooseSheetsSheetPresenter : Presenter<ChooseSheetsSheetElement>, IDrawableCustomHeight
    {
        public string UUID;
        public string Name;
        /// <summary>
        /// Last expansion state chosen by the user; calls with byUser false leave it alone.
        /// </summary>
        private bool isExpandedUserState;
        public bool IsExpanded;
        public bool IsSelected;
        public int HierarchyLevel { get; private set; }
        public bool IsFolder;
        public bool IsLocked;
        public Sheet SheetData;
        public ChooseSheetsSheetPresenter Parent;
        public List<ChooseSheetsSheetPresenter> Childs;

        
        public float height => HelperV5.UIElementHeight;
        
        public event Action OnClick;
        public event Action OnToggle;
        public event Action OnExpand;
        
        
        public ChooseSheetsSheetPresenter(string name, bool isFolder, Sheet sheetData, ChooseSheetsSheetElement prefab) : base(prefab)
        {
            IsFolder = isFolder;
            SheetData = sheetData;
            Name = name;

            if (isFolder)
            {
                // Only folders get a child list; for sheets Childs stays null, which
                // RunActionRecursive treats as a leaf.
                Childs = new List<ChooseSheetsSheetPresenter>();
            }
        }


        public void SetIsLocked(bool value)
        {
            IsLocked = value;

            if (IsViewExist)
            {
                View.SetIsLocked(value);
            }
        }


        public void SetHierarchyLevel(int value)
        {
            HierarchyLevel = value;

            if (IsViewExist)
            {
                View.SetHierarchyLevel(value);
            }
        }
        
        
        /// <summary>
        /// Passing byUser false expands or collapses for display only, and RefreshUserIsExpanded
        /// later restores the user's choice, e.g. SetIsExpanded(true, false) on a collapsed folder
        /// followed by RefreshUserIsExpanded collapses it again.
        /// </summary>
        public void SetIsExpanded(bool value, bool byUser = true)
        {
            IsExpanded = value;
            if (byUser == true)
                isExpandedUserState = value;
            
            if (IsViewExist)
            {
                View.SetIsExpanded(value);
            }
        }


        public void RefreshUserIsExpanded()
        {
            SetIsExpanded(isExpandedUserState, true);
        }
        
        
        public void SetIsSelected(bool value)
        {
            IsSelected = value;
            
            if (IsViewExist)
            {
                View.SetIsSelected(value);
            }
        }
        
        
        public void RunActionRecursive(Action<ChooseSheetsSheetPresenter> action)
        {
            // Pre-order walk: the node itself first, then each child subtree in list order.
            action?.Invoke(this);
            Childs?.ForEach(c => c.RunActionRecursive(action));
        }



        protected override void RefreshView()
        {
            View.SetName(Name);
            // SetIsFolder redraws arrows from the element's previously stored expanded flag, and
            // the next call then applies this node's value, so a reused element ends up with this
            // node's state.
            View.SetIsFolder(IsFolder);
            View.SetIsExpanded(IsExpanded);
            View.SetIsSelected(IsSelected);
            View.SetHierarchyLevel(HierarchyLevel);
            View.SetIsLocked(IsLocked);
        }
        
        
        protected override void SubscribeForView()
        {
            if (IsViewExist)
            {
                View.OnClick += OnClickHandler;
                View.OnToggle += OnToggleClickHandler;
                View.OnExpand += OnExpandHandler;
            }
        }
        
        
        protected override void UnsubscribeFromView()
        {
            if (IsViewExist)
            {
                View.OnClick -= OnClickHandler;
                View.OnToggle -= OnToggleClickHandler;
                View.OnExpand -= OnExpandHandler;
            }
        }
        
        
        private void OnClickHandler()
        {
            OnClick?.Invoke();
        }
        
        
        private void OnToggleClickHandler()
        {
            OnToggle?.Invoke();
        }
        
        
        private void OnExpandHandler()
        {
            OnExpand?.Invoke();
        }
    }
}

/*
 * Presents an appearance-profile entry that applies a visual operation to a saved search set
 * referenced by SetRef. The set's display name is resolved once and cached, the broken flag comes
 * from the link status given at construction, and the view's clicks are passed on as events. The
 * broken and changed flags may be set before a view exists; RefreshView pushes them into each
 * newly created view. GetOperation pairs the selection taken from the original operation with the
 * current operation data.
 */
using AppProfiler;
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using ui6;
using static ralveto.Project.Props5.Search;
using aux;
using System.Linq;
using vim;


namespace AppProfiler
{
    using Marker = vim.Marker;
    public class SearchSetPresenter : Presenter<AppearanceProfilerElementVisualOperation>, IVisualOperation
    {
        private string defaultBtnText => UserText.AP_Presenters_Selection;
        private string title = UserText.AP_SearchSet;

        private SceneBuilder.VisualOpData opData;

        public event Action OnClickRemove;
        public event Action OnClickSettings;
        public event Action OnClickOnTitle;
        public event Action OnChangeOperationClicked;
        public event Action OnWarningButtonClicked;

        /// <summary>
        /// Identifies the set by GUID and by its path of names; GetSetName uses both to find a
        /// display name.
        /// </summary>
        public SetRef setRef;
        /// <summary>
        /// Taken from the operation passed to the constructor and reused unchanged by GetOperation.
        /// </summary>
        private SceneBuilder.SmartSelection smartSelection;

        public SceneBuilder.VisualOperationEnum visualOperation => opData.op;
        public Color32 operationColor => opData.color;
        public ConditionType ConditionType { get; set; }

        public SceneBuilder.SmartSelection SmartSelection => smartSelection;

        public bool NeedRemoveBeforeApply
        {
            get
            {
                // Only a None operation marks this entry for removal; a broken link does not.
                return visualOperation == SceneBuilder.VisualOperationEnum.None;
            }
        }

        private Dropdown settingsDropdown;
        private Dropdown operationDropdown;

        /// <summary>
        /// Kept in a field so RefreshView can apply it again to a view created later.
        /// </summary>
        public bool IsBroken; 

        public bool IsChanged;
        public LinkFoundStatusEnum LinkFoundStatus;

        private string searchSetName;

        
        public SearchSetPresenter(SceneBuilder.VisualOperation operation, SetRef setRef, AppearanceProfilerElementVisualOperation prefab,
                                  Dropdown setDropdown, Dropdown operationDropdown, LinkFoundStatusEnum linkFoundStatus) : base(prefab)
        {
            opData = SceneBuilder.VisualOpData.CreateFromOP(operation);
            smartSelection = operation.Selection;
            ConditionType = ConditionType.SearchSet;
            this.setRef = setRef;
            // searchSetName is still empty at this point, so this call performs the lookup.
            searchSetName = GetSetName();
            LinkFoundStatus = linkFoundStatus;

            RefreshIsBrokenStatus(linkFoundStatus);
            
            this.settingsDropdown = setDropdown;
            this.operationDropdown = operationDropdown;
        }
        public string GetSetName()
        {
            // The lookup runs only while no name is cached: first the loaded search set with this
            // GUID, then the last segment of the path. If neither is available, the result stays
            // null or empty and the lookup runs again on the next call.
            if (string.IsNullOrEmpty(searchSetName))
            {
                var loadedSet = Marker.api.SearchSets.GetLoaded(setRef.GUID);
                if (loadedSet != null)
                    searchSetName = loadedSet.Name;
                else if (setRef.Path != null && setRef.Path.Count > 0)
                    searchSetName = setRef.Path.Last();
            }
            return searchSetName;
        }

        public void RefreshLayout()
        {
            if (IsViewExist)
                View.RefreshLayoutGroup();
        }

        private void RefreshIsBrokenStatus(LinkFoundStatusEnum linkFoundStatus)
        {
            // Any link status other than Ok counts as broken.
            SetIsBroken(linkFoundStatus != LinkFoundStatusEnum.Ok);
        }

        public SceneBuilder.VisualOperation GetOperation()
        {            
            return SceneBuilder.VisualOperation.SafeCreate(smartSelection, opData);
        }

        protected override void RefreshView()
        {
            View.SetTitle(title);

            View.Refresh(visualOperation, operationColor);

            View.SetConditionType(ConditionType);
            
            View.SetSearchsetName(searchSetName);
            View.SetCustomSelectionBtnText(defaultBtnText);

            View.SetSettingsDropdown(settingsDropdown);
            View.SetVisualOperationDropdown(operationDropdown);

            // Applies the flags that were set while no view existed.
            SetIsBroken(IsBroken);
            SetIsChanged(IsChanged);
        }

        public void SetOperation(SceneBuilder.VisualOpData opData)
        {
            this.opData = opData; 
            if (IsViewExist)
                View.Refresh(visualOperation, operationColor);
        }
        protected override void SubscribeForView()
        {
            View.OnClickRemove += Remove_ClickHandler;
            View.OnClickSettings += Settings_ClickHandler;
            View.OnClickOnTitle += View_ClickOnTitle;
            View.OnChangeOperationClicked += View_OnChangeOperationClicked;
            View.OnSetWarningButtonClicked += View_WarningButton_ClickHandler;
        }


        protected override void UnsubscribeFromView()
        {
            View.OnClickRemove -= Remove_ClickHandler;
            View.OnClickSettings -= Settings_ClickHandler;
            View.OnClickOnTitle -= View_ClickOnTitle;
            View.OnChangeOperationClicked -= View_OnChangeOperationClicked;
            View.OnSetWarningButtonClicked -= View_WarningButton_ClickHandler;
        }

        private void View_WarningButton_ClickHandler()
        {
            OnWarningButtonClicked?.Invoke();
        }

        private void View_OnChangeOperationClicked()
        {
            OnChangeOperationClicked?.Invoke();
        }

        private void View_ClickOnTitle()
        {
            OnClickOnTitle?.Invoke();
        }

        private void Remove_ClickHandler()
        {
            OnClickRemove?.Invoke();
        }
        private void Settings_ClickHandler()
        {
            OnClickSettings?.Invoke();
        }

        public void SetIsBroken(bool value)
        {
            // The flag is stored even without a view, so a later RefreshView can show it.
            IsBroken = value;
            if (IsViewExist)
                View.SetSearchSetIsBroken(value);
        }   
        
        public void SetIsChanged(bool value)
        {
            IsChanged = value;
            if (IsViewExist)
                View.SetSearchSetIsChanged(value);
        }

        /// <summary>
        /// Fixed at 72, unlike the measured height of PropertyConditionPresenter.
        /// </summary>
        public float height => 24f + 48f;

        /// <summary>
        /// This entry reports no gesture-blocking rects.
        /// </summary>
        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
        }
    }
}

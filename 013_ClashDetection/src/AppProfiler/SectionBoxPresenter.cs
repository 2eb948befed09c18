/*
 * Presents an appearance-profile entry that applies a visual operation to the selection carried in
 * the SceneBuilder operation it was built from. It keeps that selection unchanged, lets
 * SetOperation replace only the operation data, and passes its view's clicks on as its own events.
 * GetOperation combines the stored selection with the current operation data.
 */
using aux;
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using ui6;
using vim;

namespace AppProfiler
{
    public class SectionBoxPresenter : Presenter<AppearanceProfilerElementVisualOperation>, IVisualOperation
    {
        private string title => UserText.AP_Presenters_SectionBox;
        
        private SceneBuilder.VisualOpData opData;
        
        private SceneBuilder.SmartSelection smartSelection;
        
        private Dropdown settingsDropdown;
        private Dropdown operationDropdown;
                
        public event Action OnClickRemove;
        public event Action OnClickSettings;
        public event Action OnClickOnTitle;
        public event Action OnChangeOperationClicked;        

        public SceneBuilder.VisualOperationEnum visualOperation => opData.op;
        public Color32 operationColor => opData.color;
        public ConditionType ConditionType { get; set; }

        public bool NeedRemoveBeforeApply
        {
            get
            {
                // Only a None operation marks this entry for removal before the profile is
                // applied.
                return visualOperation == SceneBuilder.VisualOperationEnum.None;
            }
        }
        
        public SectionBoxPresenter(SceneBuilder.VisualOperation operation, AppearanceProfilerElementVisualOperation prefab,
                                   Dropdown setDropdown, Dropdown operationDropdown):
            base(prefab)
        {
            opData = SceneBuilder.VisualOpData.CreateFromOP(operation);
            // Tells the view this is a custom-selection condition.
            ConditionType = ConditionType.CustomSelection;
            // Selection kept from the source operation; GetOperation pairs it with whatever
            // operation data is current.
            smartSelection = operation.Selection;

            settingsDropdown = setDropdown;
            this.operationDropdown = operationDropdown;
        }
        
        public void RefreshLayout()
        {
            if (IsViewExist)
                View.RefreshLayoutGroup();
        }

        protected override void RefreshView()
        {
            View.Refresh(visualOperation, operationColor);

            View.SetConditionType(ConditionType);

            View.SetTitle(title);
            View.SetCustomSelectionBtnText(UserText.AP_Presenters_Selection);

            View.SetSettingsDropdown(settingsDropdown);
            View.SetVisualOperationDropdown(operationDropdown);

            // This entry has no saved set, so the changed marker is cleared on every refresh.
            View.SetSearchSetIsChanged(false);
        }
        /// <summary>
        /// Each handler added here is removed in UnsubscribeFromView; the two methods must stay in
        /// step.
        /// </summary>
        protected override void SubscribeForView()
        {
            View.OnClickRemove += Remove_ClickHandler;
            View.OnClickSettings += Settings_ClickHandler;
            View.OnClickOnTitle += View_ClickOnTitle;
            View.OnChangeOperationClicked += View_OnChangeOperationClicked;
        }

        protected override void UnsubscribeFromView()
        {
            View.OnClickRemove -= Remove_ClickHandler;
            View.OnClickSettings -= Settings_ClickHandler;
            View.OnClickOnTitle -= View_ClickOnTitle;
            View.OnChangeOperationClicked -= View_OnChangeOperationClicked;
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

        /// <summary>
        /// Fixed at 72, the same as a search-set entry.
        /// </summary>
        public float height => 24f + 48f;
        
        public SceneBuilder.VisualOperation GetOperation()
        {
            return SceneBuilder.VisualOperation.SafeCreate(smartSelection, opData);
        }

        /// <summary>
        /// The view is refreshed only if it exists; otherwise the new data appears at the next
        /// RefreshView.
        /// </summary>
        public void SetOperation(SceneBuilder.VisualOpData opData)
        {
            this.opData = opData;
            if (IsViewExist)
                View.Refresh(visualOperation, operationColor);
        }

        /// <summary>
        /// This entry reports no gesture-blocking rects.
        /// </summary>
        public void GetActiveGesturesBlockers(System.Collections.Generic.List<RectTransform> list)
        {
        }
    }
}

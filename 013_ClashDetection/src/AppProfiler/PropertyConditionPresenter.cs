/*
 * Presents one property-based condition of an appearance profile, together with the visual
 * operation applied to the elements it matches. It holds the condition data, flags and operation
 * data, and it passes its view's clicks on as its own events. GetCondition and GetOperation turn
 * this state into a SceneBuilder.VisualOperation. The height is cached: the prefab estimates it
 * while no view exists, and once a view exists it comes from the view's measured
 * property-condition height, taken in RefreshView and RefreshHeightByWidth.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using ui6;
using static ralveto.Project.Props5.Search;
using aux;
using vim;

namespace AppProfiler
{
    public class PropertyConditionPresenter: Presenter<AppearanceProfilerElementVisualOperation>, IVisualOperation
    {
        /// <summary>
        /// Operation type and colour; SetOperation replaces them as a whole.
        /// </summary>
        private SceneBuilder.VisualOpData opData;

        private Dropdown settingsDropdown;
        private Dropdown operationDropdown;

        private string title = UserText.AP_PropertyCondition;

        private float availableWidth;
        /// <summary>
        /// Height of the condition part only; the height property adds 24 to it. The constructor
        /// fills it in before the object is returned.
        /// </summary>
        private float cachedHeight = -1f;

        private AppearanceProfilerElementVisualOperation prefab;
        
        public event Action OnClickRemove;
        public event Action OnClickSettings;
        public event Action OnChangeOperationClicked;

        public event Action OnChangeProperties;

        public SceneBuilder.VisualOperationEnum visualOperation => opData.op;
        public Color32 operationColor => opData.color;
        public ConditionType ConditionType { get; set; }

        public PropertyConditionData PropConditionData { get; private set; }
        public PropertyCondition.FlagsEnum Flags { get; private set; }

        public bool NeedRemoveBeforeApply
        {
            get
            {
                // Invalid condition data or a None operation marks this entry for removal before
                // the profile is applied.
                if (!PropConditionData.IsValid || visualOperation == SceneBuilder.VisualOperationEnum.None) return true;
                return false;
            }
        }
        public bool IsPrune = false;
        public bool ElementsOnly = false;

        public PropertyConditionPresenter(SceneBuilder.VisualOperation operation, PropertyConditionData propConditionData, PropertyCondition.FlagsEnum flags, AppearanceProfilerElementVisualOperation prefab,
            Dropdown setDropdown, Dropdown operationDropdown, float availableWidth, bool isPrune, bool isElementsOnly) : base(prefab)
        {
            opData = SceneBuilder.VisualOpData.CreateFromOP(operation);
            ConditionType = ConditionType.PropertyCondition;

            IsPrune = isPrune;
            ElementsOnly = isElementsOnly;
            PropConditionData = propConditionData;
            Flags = flags;

            this.prefab = prefab;

            this.settingsDropdown = setDropdown;
            this.operationDropdown = operationDropdown;

            this.availableWidth = availableWidth;

            // The height is estimated at once, so layout can use it before any view is created.
            RefreshCachedHeightByEstimate(availableWidth);
        }

        public PropertyCondition GetPropCondition()
        {
            // Invalid data gives null; GetCondition makes the same check before wrapping the
            // condition.
            if (!PropConditionData.IsValid) return null;

            return HelperV5.CreatePropertyCondition(PropConditionData, Flags);
        }

        public SetCondition GetCondition()
        {
            if (!PropConditionData.IsValid) return null;

            // The condition is wrapped as a single condition token so it can be resolved like a saved
            // search set.
            return HelperV5.GetSetConditionFromTokens(
                new List<Set.Token>() {HelperV5.CreateConditionToken(GetPropCondition())},
                IsPrune, GetElementsOnlyAsResolution());
        }

        /// <summary>
        /// Changing the flags changes what GetPropCondition builds, so listeners are told the
        /// properties changed.
        /// </summary>
        public void SetFlags(PropertyCondition.FlagsEnum flags)
        {
            this.Flags = flags;
            
            OnChangeProperties?.Invoke();
        }

        public void RefreshLayout()
        {
            if (IsViewExist)
                View.RefreshLayoutGroup();
        }

        private string GetValuesCaption(PropertyCondition propCondition)
        {
            // The caption comes from the condition's values. A null condition, or one with no
            // values, gives an empty string, which the prefab still uses to estimate a height.
            var values = string.Empty;
            if (propCondition != null)
            {
                var propCond = new PropertyConditionData(propCondition);
                if (propCond.Values != null)
                    values = propCond.Values.FormString(9);
            }

            return values;
        }

        public void RefreshHeightByWidth(float availableWidth)
        {
            this.availableWidth = availableWidth;
            // With a view, the view is resized to the width and then measured. Without one, the
            // prefab estimates the height from the values caption at that width.
            if (IsViewExist)
            {
                View.PropsRefreshSize(availableWidth);
                cachedHeight = View.PropertyConditionHeight;
            }
            else
                RefreshCachedHeightByEstimate(availableWidth);
        }

        private void RefreshCachedHeightByEstimate(float availableWidth)
        {
            this.availableWidth = availableWidth;
            cachedHeight = prefab.GetEstimatePropertyConditionHeight(availableWidth, GetValuesCaption(GetPropCondition()));
        }


        public void SetOperation(SceneBuilder.VisualOpData opData)
        {
            this.opData = opData;
            if (IsViewExist)
                View.Refresh(visualOperation, operationColor);
        }

        private Set.ResolutionEnum GetElementsOnlyAsResolution()
        {
            // When ElementsOnly is set the result is FirstObject resolution; otherwise it is Any.
            if (!ElementsOnly)
                return Set.ResolutionEnum.Any;
            else
                return Set.ResolutionEnum.FirstObject;
        }


        /// <summary>
        /// The height is read only after PropsRefreshSize has laid out the view at availableWidth,
        /// so the cache matches the view just created. The changed marker is cleared on every
        /// refresh.
        /// </summary>
        protected override void RefreshView()
        {
            View.Refresh(visualOperation, operationColor);
            View.SetTitle(title);

            View.SetConditionType(ConditionType);

            View.SetPropertyCondition(PropConditionData);
            View.PropsRefreshSize(availableWidth);
            View.SetSettingsDropdown(settingsDropdown);
            View.SetVisualOperationDropdown(operationDropdown);

            View.SetSearchSetIsChanged(false);
            cachedHeight = View.PropertyConditionHeight;
        }
        
        /// <summary>
        /// Each handler added here is removed in UnsubscribeFromView. The two methods must stay in
        /// step, or a released view keeps calling this presenter.
        /// </summary>
        protected override void SubscribeForView()
        {
            View.OnClickRemove += Remove_ClickHandler;
            View.OnClickSettings += Settings_ClickHandler;
            View.OnChangeOperationClicked += View_OnChangeOperationClicked;
            View.OnPropertyConditionChanged += View_OnChangeConditionProperty;
        }
        
        protected override void UnsubscribeFromView()
        {
            View.OnClickRemove -= Remove_ClickHandler;
            View.OnClickSettings -= Settings_ClickHandler;
            View.OnChangeOperationClicked -= View_OnChangeOperationClicked;
            View.OnPropertyConditionChanged -= View_OnChangeConditionProperty;
        }

        private void View_OnChangeConditionProperty(PropertyConditionData condition)
        {
            // The view supplies the whole new condition data, and it replaces the old data before
            // listeners run.
            PropConditionData = condition;
            OnChangeProperties?.Invoke();
        }
        private void View_OnChangeOperationClicked()
        {
            OnChangeOperationClicked?.Invoke();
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
        /// For example, a measured condition height of 40 gives 64.
        /// </summary>
        public float height => 24f + cachedHeight;

        /// <summary>
        /// Wraps the single condition in a smart selection in Selected mode and pairs it with the
        /// current operation data.
        /// </summary>
        public SceneBuilder.VisualOperation GetOperation()
        {
            return SceneBuilder.VisualOperation.SafeCreate(
                new SceneBuilder.SmartSelection(
                    SmartSelectionCondition.ModeEnum.Selected,
                    new List<Condition>() {GetCondition()}), opData);
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            // Only an existing view can report its gesture-blocking rects; otherwise the list is
            // left as it is.
            if (IsViewExist)
                View.GetActiveGesturesBlockers(list);        
        }
    }
}

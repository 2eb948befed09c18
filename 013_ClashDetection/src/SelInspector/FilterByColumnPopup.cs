/*
 * Shows a popup where the user picks a property condition and applies it to the scene selection.
 * Open fills the picker from a given condition and enables the canvas. Picker edits update the OK
 * button and schedule a layout pass, which Update runs while the canvas is enabled. OK intersects
 * the current selection with the picked condition, asks the tree model to select the result and
 * hides the popup; Cancel only hides it.
 */
using System;
using UnityEngine;
using ui6;
using aux;
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using static ralveto.Project.Props5;
using ralveto.db;
using vim;

namespace SelInspector
{
    /// <summary>
    /// Popup for filtering collect results by attribute of a certain column
    /// </summary>
    public class FilterByColumnPopup : MonoBehaviour
    {
        public static FilterByColumnPopup Instance => Singleton<FilterByColumnPopup>.Instance;

        [SerializeField] private Canvas canvas;
        [SerializeField] private UnityEngine.UI.Button buttonOk;
        [SerializeField] private UnityEngine.UI.Button buttonCancel;
        [SerializeField] private RectTransform propertyConditionRT;
        [SerializeField] private PropertyConditionPicker propertyConditionPicker;
        [SerializeField] private PropertyConditionLayout propertyConditionLayout;
        [SerializeField] private GUIGesturesHandler5 gestureHandler;

        /// <summary>
        /// Visibility is the canvas's enabled flag, not the GameObject's active state, so Update
        /// keeps running while the popup is hidden.
        /// </summary>
        private bool isActive => canvas.enabled;

        private bool isInit = false;

        private bool needRefreshPropertyConditionLayout = false;

        public void Open(PropertyCondition propCondition)
        {
            // The picker is initialised once, on the first Open rather than in Awake.
            if (!isInit)
            {
                isInit = true;
                propertyConditionPicker.Init();
            }
            var propCondData = new PropertyConditionData(propCondition);
            propertyConditionPicker.Refresh(propCondData);
            RefreshButtonOkInteractable();
            RefreshPropertyConditionLayout();
            HelperV5.HackRefreshCanvasPixelPerfect(gameObject);

            SetIsActive(true);
        }

        public IGestureHandler GetBlocker()
        {
            return gestureHandler;
        }

        private void Awake()
        {
            buttonOk.onClick.AddListener(ButtonOk_ClickHandler);
            buttonCancel.onClick.AddListener(ButtonCancel_ClickHandler);

            propertyConditionPicker.OnUserSelectionChanged += () =>
            {
                RefreshButtonOkInteractable();
                RefreshPropertyConditionLayout();
            };

            // The gesture handler is registered with Blocker priority in Awake, before the first
            // Open.
            LSingleton<Panels3D>.Instance.AddGestureBlocker(GetBlocker(), GestureHandlersBuilder.Priority.Blocker, true);
        }

        private void Update()
        {
            // The layout pass runs only while the canvas is enabled, so a pass requested in Open
            // happens after SetIsActive(true), using the width propertyConditionRT has in that
            // frame.
            if (isActive && needRefreshPropertyConditionLayout)
            {
                needRefreshPropertyConditionLayout = false;
                propertyConditionLayout.RefreshLayout(propertyConditionRT.rect.width, PropertyConditionLayout.Layout.TwoRows);
            }
        }

        private void ButtonOk_ClickHandler()
        {
            BuildAndApplySmartSelection();

            SetIsActive(false);

            Statistics.AddStat(StatActionType.userAppliesFilterInInspector);
        }

        private void BuildAndApplySmartSelection()
        {
            PropertyCondition.FlagsEnum flags;
            // No condition flags are set.
            flags = 0;
            var propCondition = HelperV5.CreatePropertyCondition(propertyConditionPicker.GetSelection(), flags);

            var setCondition = BuildSetCondition(propCondition);

            Action<SceneBuilder.TreeModelResult> onCompleted = (result) =>
            {
                // A failed request is only logged.
                if (result != SceneBuilder.TreeModelResult.OK)
                {
                    Debug.LogError("Can't apply selection");
                }
            };

            SceneBuilder.Instance.TreeModel.RequestSetIsSelected(setCondition, onCompleted);
        }

        private SetCondition BuildSetCondition(PropertyCondition propCondition)
        {
            var currentSelection = SceneBuilder.Instance.TreeModel.GetCurrentSelection();
            // The token order forms currentSelection AND propCondition, so the filter can only
            // narrow what is already selected.
            return HelperV5.GetSetConditionFromTokens(new List<Set.Token>() {
                new Set.Token(Set.TokenEnum.Condition, currentSelection),
                new Set.Token(Set.TokenEnum.AND),
                new Set.Token(Set.TokenEnum.Condition, propCondition)
            }, false, Set.ResolutionEnum.Any);
        }

        private void RefreshButtonOkInteractable()
        {
            var condData = propertyConditionPicker.GetSelection();
            // OK stays disabled until the picker holds a valid condition.
            buttonOk.interactable = condData.IsValid;
        }

        private void RefreshPropertyConditionLayout()
        {
            needRefreshPropertyConditionLayout = true;
        }

        private void ButtonCancel_ClickHandler()
        {
            SetIsActive(false);
        }

        private void SetIsActive(bool value)
        {
            canvas.enabled = value;
        }
    }
}

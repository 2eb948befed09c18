/*
 * Shared base for modal popups. It wires the OK and Cancel buttons and the Return and Escape
 * hotkeys to the subclass close handlers, registers itself as a key consumer or top input blocker
 * and as a gesture blocker, and shows or hides itself by toggling the view's canvas. While shown,
 * Update copies Screen.height into a static evented property shared by all popups. Each popup that
 * does not freeze its height recomputes its panel height when that value changes, or marks it
 * dirty while hidden and applies it on the next show. Subclasses supply the view and the close
 * handlers.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    public abstract class PopupBase : MonoBehaviour, IInteractableConsumer, IToggleConsumer, IPopupVisible
    {
        
        /// <summary>
        /// Baseline scaled screen height; at this height the popup gets exactly minHeight.
        /// </summary>
        private const float standartScreenHeight = 768f;

        
        /// <summary>
        /// Lower and upper bounds the computed popup height is clamped to.
        /// </summary>
        private const float minHeight = 658f;

        
        private const float maxHeight = 1024f;
        
        public event Action OnInteracted;

        public bool IsActive => baseView.Canvas.enabled;
        
        public IGetEventedProperty<bool> VisibleProp => visibleProp;

        private EventedProperty<bool> visibleProp = new EventedProperty<bool>();

        /// <summary>
        /// Static, so a new screen height seen by one active popup notifies every popup that
        /// subscribed.
        /// </summary>
        private static EventedProperty<float> ScreenHeight = new EventedProperty<float>();

        [SerializeField] private ePopupHotkeyConsumerType keyConsumerType;
        [SerializeField] private bool freezePopupHeight;
        
        private bool isHeightDirty;

        private IEnumerable<TriggerData> hotkeys;

        protected abstract PopupBaseView baseView { get; }
        protected abstract void OnCloseWithOkHandler();
        protected abstract void OnCloseWithCancelHandler();
        
        public enum ePopupHotkeyConsumerType
        {
            OnlyPanels3D,
            TopBlocker
        }

        protected virtual void Awake()
        {
            if (baseView.PopupRectTransform == null)
            {
                // Only logged; RefreshHeight skips resizing while this is null.
                Debug.LogError($"Popup transform is not setted");
            }
            baseView.ButtonCancel.onClick.AddListener(OnCloseWithCancelHandler);
            baseView.ButtonOk.onClick.AddListener(OnCloseWithOkHandler);
            InitializeHotkeys();
            iGUIHelper.RegisterUI5Msg(visibleProp);
            LSingleton<Panels3D>.Instance.AddGestureBlocker(this.GetGestureHandler(), GestureHandlersBuilder.Priority.Blocker);
            if (!freezePopupHeight)
            {
                // Popups with freezePopupHeight keep their authored height and never subscribe.
                ScreenHeight.SetHandlerAndRefresh(OnScreenHeightChanged);
            }
        }

        protected void Update()
        {
            // Only an active popup polls the screen height.
            if (!IsActive) return;
            if (ScreenHeight.Value != Screen.height)
            {
                ScreenHeight.Value = Screen.height;
            }
        }

        private void OnScreenHeightChanged(float newValue)
        {
            if (IsActive)
            {
                RefreshHeight();
            }
            else
            {
                // A hidden popup defers the resize until SetIsActive(true).
                isHeightDirty = true;
            }
        }

        private void RefreshHeight()
        {
            if (baseView.PopupRectTransform != null)
            {
                // Example: Screen.height 1080 with ui3Scale 1 gives 312, so 658 + 312 = 970,
                // within range; 1200 gives 1090, clamped to 1024; anything under 768 clamps up to
                // 658.
                var newHeight = Screen.height / UnityHelpers.ui3Scale - standartScreenHeight;
                var currentHeight = minHeight + newHeight;
                currentHeight = Mathf.Clamp(currentHeight, minHeight, maxHeight);
                baseView.PopupRectTransform.sizeDelta = new Vector2(baseView.PopupRectTransform.sizeDelta.x, currentHeight);
            }
        }

        protected virtual IGestureHandler GetGestureHandler()
        {
            return baseView.GestureHandler;
        }

        protected virtual void SetIsActive(bool value)
        {
            // The canvas state is what IsActive reports.
            baseView.Canvas.enabled = value;
            this.visibleProp.Value = value;
            if (value)
            {
                OnInteracted?.Invoke();
                // On show, the bottom buttons' layout is rebuilt at once and the deferred height,
                // if any, is applied.
                LayoutRebuilder.ForceRebuildLayoutImmediate(baseView.BottomButtonsLayout);
                HelperV5.HackRefreshCanvasPixelPerfect(baseView.gameObject);
                if (isHeightDirty)
                {
                    isHeightDirty = false;
                    RefreshHeight();
                }
            }
        }
        
        public void InitializeHotkeys()
        {
            switch (keyConsumerType)
            {
                case ePopupHotkeyConsumerType.OnlyPanels3D:
                    LSingleton<Panels3D>.Instance.AddKeyConsumer(this);
                    break;
                case ePopupHotkeyConsumerType.TopBlocker:
                    LSingleton<Input2>.Instance.RegisterBlocker(this);
                    break;
            }

            // GetTriggers is called once here, so the hotkey set is fixed from Awake on.
            hotkeys = GetTriggers();
        }
 
        protected virtual IEnumerable<TriggerData> GetTriggers()
        {
            var triggers = new List<TriggerData>();
            
            // Return triggers OK and Escape triggers Cancel.
            triggers.Add(TriggerData.Generate(baseView.ButtonOk, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
            triggers.Add(TriggerData.Generate(baseView.ButtonCancel, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));
            return triggers;
        }

        public virtual void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, hotkeys);
            // After the hotkeys get their turn, all remaining input data is marked consumed.
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add(UnityHelpers.FullName(this));
            FillCustomConsumers(log);
            TriggerData.Fill(log, hotkeys);
        }

        protected virtual void FillCustomConsumers(Input2Log log) {}

        /// <summary>
        /// Reports the same canvas state as IsActive.
        /// </summary>
        bool IToggleConsumer.IsActive => baseView.Canvas.enabled;
    }
}

/*
 * Sets up one per-frame input pipeline driven by a hidden Unity component. The constructor builds
 * a reusable input snapshot and three consumer queues. It then creates an Input2Mono GameObject
 * and subscribes to its Start, Update, LateUpdate and log events. On Start the top-level queue is
 * filled once. Every Update refreshes the snapshot and every LateUpdate passes it to that queue,
 * so consumers work on input read earlier in the same frame. Static helpers build ready-made
 * TriggerData and hotkey configs (Escape, Ctrl+H, Ctrl+Shift+B, Ctrl+Shift+I, Ctrl+Shift+S) for
 * other code to register.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;
using application.logic;
using ui.screens;
using ui;
using ui.common;
using input2.tools;

namespace input2 {

    public class Input2 {

        /// <summary>
        /// Access goes through LSingleton. Each constructor run also creates a new GameObject and
        /// subscribes handlers to it, so constructing Input2 outside Instance adds a second
        /// component and pipeline.
        /// </summary>
        public static Input2 Instance {
            get { return LSingleton<Input2>.Instance; }
        }

        private Input2Mono monobehPart;
        private IEditableReusableData inputData;
        private ConsumersQueueAll queue;
        private ConsumersQueueAll blockersQueue;
        private ConsumerWrapper blockersQueueWrapper;
        private ConsumersQueueFirstActive mainLogicsQueue;

        public Input2() {
            inputData = new ReusableData();
            queue = new ConsumersQueueAll("", false);
            blockersQueue = new ConsumersQueueAll("blockers", true);
            // Blockers are not registered in the top-level queue directly. This wrapper, with a
            // predicate that is always true, is what gets registered in FillTheQueue, and
            // consumers added through RegisterBlocker land in the wrapped queue.
            blockersQueueWrapper = new ConsumerWrapper(blockersQueue, () => true);
            mainLogicsQueue = new ConsumersQueueFirstActive("", false);

            // The component's Unity callbacks are what drive refreshing and consuming; without
            // this object nothing below runs per frame.
            var monobehObject = new GameObject("Input2Monobeh");
            monobehPart = monobehObject.AddComponent<Input2Mono>();
            monobehPart.OnStart += HandleStart;
            monobehPart.OnUpdate += HandleUpdate;
            monobehPart.OnLateUpdate += HandleLateUpdate;
            monobehPart.OnLog += Log;
        }

        private void HandleStart() {
            FillTheQueue();
        }

        /// <summary>
        /// Runs once from the component's Start, so the top-level queue has no consumers until
        /// Unity calls Start. The blockers wrapper and the main-logic queue are placed after the
        /// context menu and before the hotkeys, and the FOV container is added last.
        /// </summary>
        private void FillTheQueue() {
            queue.Register(MessageBoxPopup.Instance);
            queue.Register(SuggesionContextMenu.Controller.Instance);
            queue.Register(blockersQueueWrapper);
            queue.Register(mainLogicsQueue);
            queue.Register(HotkeysController.Instance);
            queue.Register(Singleton<SuperTopToolbar>.Instance);
            queue.Register(Singleton<MainBottomToolbar>.Instance);
            queue.Register(SettingsWindow.Controller.Instance);

            var fovHotkeys = GetFOVHotkeys();
            queue.Register(fovHotkeys);
        }
        
        /// <summary>
        /// Extra condition for the FOV hotkeys: true in the 3D state or while the settings screen
        /// is current, so the FOV keys do not fire on other screens.
        /// </summary>
        private bool onlyIn3dOrSettings() {
            return Singleton<FeaturesController>.Instance.Is3dState()
                || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SETTINGS_SCREEN;
        }
        
        /// <summary>
        /// A null consumer is silently ignored, here and in RegisterMainLogic.
        /// </summary>
        public void RegisterBlocker(IToggleConsumer consumer) {
            if (consumer != null)
                blockersQueue.Register(consumer);
        }
        
        public void RegisterMainLogic(IToggleConsumer consumer) {
            if (consumer != null)
                mainLogicsQueue.Register(consumer);
        }

        /// <summary>
        /// Called when the component's log flag is ticked. The whole consumer tree writes into one
        /// Input2Log, which is printed through Debug.LogError.
        /// </summary>
        private void Log() {
            var log = new Input2Log();
            queue.Fill(log);
            Debug.LogError(log);
        }

        private void HandleUpdate() {
            inputData.Refresh();
        }

        /// <summary>
        /// Unity runs LateUpdate after every Update in the frame, so inputData already holds this
        /// frame's state when the queue receives it.
        /// </summary>
        private void HandleLateUpdate() {
            queue.Consume(inputData);
        }
        
        public static void Consume(IReusableData inputData, IConsumer consumer) {
            consumer.Consume(inputData);
        }

        public static void Fill(Input2Log log, IConsumer consumer) {
            consumer.Fill(log);
        }
        
        /// <summary>
        /// Escape trigger, enabled only while a SceneBuilder instance exists; UnselectAll then
        /// checks the selection itself.
        /// </summary>
        public static TriggerData GetTrigger_ESC_UnselectAll() {
            var key64 = new HotKeyConfig(KeyCode.Escape);
            var switchback = new TriggerData(
                "Unselect all", 
                UnselectAll,
                () => SceneBuilder.Instance != null,
                key64);
            return switchback;
        }
        
        public static TriggerData GetTrigger_HideUnhideSelected() {
            var key64 = GetHideUnhideHotKey();
            var switchback = new TriggerData(
                "Hide Unhide", 
                HideUnhideSelected,
                () => SceneBuilder.Instance != null,
                key64);
            return switchback;
        }
        
        private static HotKeyConfig GetHideUnhideHotKey() {
            return new HotKeyConfig(KeyCode.H, KeyCode.LeftControl);
        }
        
        public static string GetHideUnhideHotKeyString() {
            var key64 = GetHideUnhideHotKey();
            return TriggerData.GetHotKeysTooltip(new List<HotKeyConfig>() {key64});
        }

        /// <summary>
        /// Toggles visibility of the selection. If every selected item is hidden they are unhidden,
        /// otherwise all selected items are hidden, so a mix of hidden and visible items becomes
        /// fully hidden. With nothing selected, or no SceneBuilder, nothing happens.
        /// </summary>
        private static void HideUnhideSelected() {
            if (SceneBuilder.Instance != null && SceneBuilder.Instance.TreeModel.CountSelected != 0) {
                SceneBuilder.VisualOperationEnum op;
                if (SceneBuilder.Instance.TreeModel.IsAllSelectedAreHidden())
                    op = SceneBuilder.VisualOperationEnum.Unhide;
                else
                    op = SceneBuilder.VisualOperationEnum.Hide;
                AppearanceProfilerController.DoVisualOperationS(
                    SceneBuilder.VisualOpData.CreateParametless(op));
            }
        }

        /// <summary>
        /// The statistic is recorded only when there was a selection to clear.
        /// </summary>
        private static void UnselectAll() {
            if (SceneBuilder.Instance != null && SceneBuilder.Instance.TreeModel.CountSelected != 0) {
                Statistics.AddStat(vim.StatActionType.UNSELECT_ALL_ESCAPE);
                SceneBuilder.Instance.TreeModel.UnSelectedAll();
            }
        }
        
        public static bool IsSwitchbackPlatform {
            get { return GlobalObservers.IsPC_Standalone.Value; }
        }
        
        /// <summary>
        /// The trigger condition checks only for a SceneBuilder. The platform check sits inside
        /// Switchback, so on other platforms the hotkey still matches but its callback does
        /// nothing.
        /// </summary>
        public static TriggerData GetTrigger_Swtchback() {
            var key64 = GetSwitchbackHotKey();
            var switchback = new TriggerData(
                "Switchback", 
                Switchback,
                () => SceneBuilder.Instance != null,
                key64);
            return switchback;
        }

        private static HotKeyConfig GetSwitchbackHotKey() {
            return new HotKeyConfig(KeyCode.B, KeyCode.LeftControl, KeyCode.LeftShift);
        }

        public static string GetSwitchbackHotKeyString() {
            var key64 = GetSwitchbackHotKey();
            return TriggerData.GetHotKeysTooltip(new List<HotKeyConfig>() {key64});
        }

        private static void Switchback() {
            if (IsSwitchbackPlatform) {
                Statistics.AddStat(vim.StatActionType.BOTH_3D_MOUSE_HOTKEY);
                SwitchbackHelper.SwitchbackCurrentViewOrMessage(vim.StatActionType.BOTH_3D_SWITCHBACK);
            }
        }
        
        /// <summary>
        /// All four FOV hotkeys share options with continious set, so a held key fires every frame
        /// and not only on the press. Both plus keys (Ctrl+= and Ctrl+keypad plus) call
        /// FOVDecreaseHandler, which lowers the FOV value, and both minus keys raise it.
        /// LeftControl also matches right Ctrl, because Strategy treats it as either side.
        /// </summary>
        private TriggersContainer GetFOVHotkeys() {
            var opt = HotkeyOptions.Default;
            opt.continious = true;
            
            var hotkeys = new List<TriggerData>();
            hotkeys.Add(new TriggerData("FOV +", FOVDecreaseHandler,
                onlyIn3dOrSettings,
                new HotKeyConfig(KeyCode.Equals, opt, KeyCode.LeftControl)));
            hotkeys.Add(new TriggerData("FOV + keypad", FOVDecreaseHandler, 
                onlyIn3dOrSettings,
                new HotKeyConfig(KeyCode.KeypadPlus, opt, KeyCode.LeftControl)));
            hotkeys.Add(new TriggerData("FOV -", FOVIncreaseHandler,
                onlyIn3dOrSettings,
                new HotKeyConfig(KeyCode.Minus, opt, KeyCode.LeftControl)));
            hotkeys.Add(new TriggerData("FOV - keypad", FOVIncreaseHandler, 
                onlyIn3dOrSettings,
                new HotKeyConfig(KeyCode.KeypadMinus, opt, KeyCode.LeftControl)));
            
            return new TriggersContainer("FOV", hotkeys);
        }
        
        /// <summary>
        /// The step is scaled by frame time so the rate per second stays fixed: 0.3 × 70 = 21 units
        /// per second. At 60 fps deltaTime is about 0.0167, giving about 0.35 per frame.
        /// </summary>
        private float deltaFOVFrame {
            get { return 0.3f * Time.deltaTime * 70; }
        }

        private void FOVIncreaseHandler() {
            Singleton<SettingsService>.Instance.CurrentSettings.FOV += deltaFOVFrame;
        }

        private void FOVDecreaseHandler() {
            Singleton<SettingsService>.Instance.CurrentSettings.FOV -= deltaFOVFrame;
        }

        /// <summary>
        /// Resets the current FOV to the value from the default settings.
        /// </summary>
        private void FOVDefaultHandler() {
            Singleton<SettingsService>.Instance.CurrentSettings.FOV =
                Singleton<SettingsService>.Instance.DefaultSettings.FOV;
        }

        public static HotKeyConfig createIssueConfig =
            new HotKeyConfig(KeyCode.I, KeyCode.LeftControl, KeyCode.LeftShift);

        public static HotKeyConfig createStampConfig =
            new HotKeyConfig(KeyCode.S, KeyCode.LeftControl, KeyCode.LeftShift);
    }
}

/*
 * Runs a modal scale-calibration dialog with a preset tab and a custom tab, and returns the chosen
 * CalibrationData through the callback given to Open or OpenWithData. IsVisibleProp holds
 * visibility, and its change handler enables the canvas. The dialog registers itself as an input
 * blocker that is active only while visible. The current tab owns the selection, and the dialog
 * watches that tab's selection property to enable OK. OK and Cancel close the dialog and drop both
 * callbacks, but picking from the sheet closes it and keeps them, so OpenAndSetSheetData can later
 * reopen on the custom tab and still report to the earlier caller.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
    public class CalibrationDialog : MonoBehaviour, IToggleConsumer
    {

        [SerializeField] private Canvas canvas;
        [SerializeField] private CalibrationDialogPresetTab presetTab;
        [SerializeField] private CalibrationDialogCustomTab customTab;
        [SerializeField] private Button okButton;
        [SerializeField] private Button cancelButton;
        [SerializeField] private GUIGesturesHandler5 gestureHandler;
        
        /// <summary>
        /// These callbacks are stored for each opening; OK and Cancel clear them, but the
        /// pick-from-sheet path does not.
        /// </summary>
        private Action onPickFromSheetRequested;
        private Action<CalibrationData> onSelectionComplete;
        /// <summary>
        /// The tracker is created by the first Open or OpenWithData only, so any getter passed on a
        /// later call is ignored.
        /// </summary>
        private RecentPresetScaleTracker recentPresetsTracker;
        private ICalibrationDialogTab currentTab;
        private EventedProperty<bool> IsVisibleProp = new EventedProperty<bool>(false);
        private List<ICalibrationDialogTab> allTabs = new List<ICalibrationDialogTab>();

        public Canvas Canvas => canvas;

        public IGestureHandler GestureHandler => this.gestureHandler;

        public bool Visible => this.IsVisibleProp.Value;
        
        private void Awake()
        {
            IsVisibleProp.OnChanged += IsVisibleProp_OnChanged;
            iGUIHelper.RegisterUI5Msg(IsVisibleProp);
            LSingleton<Input2>.Instance.RegisterBlocker(this);
            
            allTabs.Add(presetTab);
            allTabs.Add(customTab);
            // The tabs are initialised before their events are hooked and before any Open call can
            // select one of them.
            presetTab.Init();
            customTab.Init();
            presetTab.OnActivateTabRequested += () => SetCurrentTab(presetTab);
            customTab.OnActivateTabRequested += () => SetCurrentTab(customTab);
            customTab.OnPickFromSheetRequested += CustomTab_OnPickFromSheetRequested;
            okButton.onClick.AddListener(OkButton_OnClick);
            cancelButton.onClick.AddListener(CancelButton_OnClick);

            InitHotkeys();
        }
        
        public void Open(Action<CalibrationData> onSelectionComplete, Action onPickFromSheetRequested, Func<IEnumerable<ePresetScale>> recentPresetsGetter)
        {
            this.onSelectionComplete = onSelectionComplete;
            this.onPickFromSheetRequested = onPickFromSheetRequested;
            if (this.recentPresetsTracker == null)
            {
                this.recentPresetsTracker = new RecentPresetScaleTracker(recentPresetsGetter);
                this.presetTab.SetRecentPresetsSource(this.recentPresetsTracker);
            }
            // Clearing runs before the dialog is shown. On the first open currentTab is still
            // null, so OK starts disabled.
            this.ClearSelection();
            this.IsVisibleProp.Value = true;
            if (this.currentTab == null)
            {
                this.SetCurrentTab(this.presetTab);
            }
        }

        /// <summary>
        /// This takes no callbacks of its own and reports through those left by the last Open or
        /// OpenWithData.
        /// </summary>
        public void OpenAndSetSheetData(double feets)
        {
            this.IsVisibleProp.Value = true;
            this.SetCurrentTab(this.customTab);

            // A negative feet value skips the refresh and leaves the custom tab's current entries
            // as they were.
            if (feets >= 0)
            {
                this.customTab.RefreshPageWithFeet(feets);
            }
        }
        
        public void OpenWithData(CalibrationData data, Action<CalibrationData> onSelectionComplete, Action onPickFromSheetRequested, Func<IEnumerable<ePresetScale>> initialPresetsGetter)
        {
            this.onSelectionComplete = onSelectionComplete;
            this.onPickFromSheetRequested = onPickFromSheetRequested;
            if (this.recentPresetsTracker == null)
            {
                this.recentPresetsTracker = new RecentPresetScaleTracker(initialPresetsGetter);
                this.presetTab.SetRecentPresetsSource(this.recentPresetsTracker);
            }
            // Both tabs are cleared before the stored data is applied, so only the tab chosen by
            // data.UsePreset ends up with a selection; swapping these steps would wipe that
            // selection.
            this.ClearSelection();
            this.IsVisibleProp.Value = true;
            if (data.UsePreset)
            {
                this.presetTab.RefreshSelection(data.PresetScale);
                this.SetCurrentTab(presetTab);
            }
            else
            {
                this.customTab.RefreshSelection(data.CustomScale);
                this.SetCurrentTab(customTab);
            }
        }
        
        private void ClearSelection()
        {
            foreach (ICalibrationDialogTab tab in allTabs)
            {
                tab.ClearSelection();
            }

            // This reads the current tab's selection; with no current tab the comparison is false
            // and OK is disabled.
            this.okButton.interactable = this.currentTab?.CurrentSelectionProp.Value != null;
        }
        
        private void Close()
        {
            this.IsVisibleProp.Value = false;
        }
        
        private void SetCurrentTab(ICalibrationDialogTab tab)
        {
            // Returning early for the same tab keeps the selection handler from being attached
            // twice.
            if (ReferenceEquals(this.currentTab, tab))
            {
                return;
            }
            if (this.currentTab != null)
            {
                // Detaching from the old tab stops its selection changes from driving the OK
                // button after that tab is hidden.
                this.currentTab.CurrentSelectionProp.OnChanged -= CurrentTab_OnSelectionChanged;
                this.currentTab.Visible = false;
            }
            this.currentTab = tab;
            if (this.currentTab != null)
            {
                // From here on, OK is enabled only while this tab's selection is non-null.
                this.currentTab.CurrentSelectionProp.SetHandlerAndRefresh(CurrentTab_OnSelectionChanged);
                this.currentTab.Visible = true;
            }
        }

        private void CurrentTab_OnSelectionChanged(CalibrationData? calibrationData)
        {
            bool hasSelection = calibrationData != null;
            this.okButton.interactable = hasSelection;
        }

        private void CustomTab_OnPickFromSheetRequested()
        {
            Close();
            this.onPickFromSheetRequested?.Invoke();
        }
        
        private void OkButton_OnClick()
        {
            CalibrationData? current = this.currentTab?.CurrentSelectionProp.Value;
            if (current != null)
            {
                // Only preset choices are recorded as recently used; a custom scale is passed on
                // without touching the tracker.
                if (current.Value.UsePreset)
                {
                    this.recentPresetsTracker.Use(current.Value.PresetScale);
                }
                this.onSelectionComplete?.Invoke(current.Value);
            }
            Close();
            // With the callbacks dropped, a dialog reopened through OpenAndSetSheetData reports
            // nowhere until a fresh Open supplies new ones.
            this.onSelectionComplete = null;
            this.onPickFromSheetRequested = null;
        }

        private void CancelButton_OnClick()
        {
            Close();
            this.onSelectionComplete = null;
            this.onPickFromSheetRequested = null;
        }
        
        private void IsVisibleProp_OnChanged(bool visible)
        {
            if (visible)
            {
                // The pixel-perfect refresh runs before the canvas is enabled. The presets list is
                // rebuilt only when the preset tab is the current tab at that moment.
                HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);
                if (ReferenceEquals(this.currentTab, presetTab))
                {
                    presetTab.RefreshPresetsList();
                }
            }
            canvas.enabled = visible;
        }
        
#region input
        private List<TriggerData> triggers;

        private void InitHotkeys()
        {
            // Return triggers OK and Escape triggers Cancel, through the same buttons the mouse
            // uses.
            triggers = new List<TriggerData>
            {
                TriggerData.Generate(
                    okButton,
                    new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),

                TriggerData.Generate(
                    cancelButton,
                    new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter))
            };
        }

        public void Consume(IReusableData inputData)
        {
            // Hotkeys are handled first, then the same input goes on to the current tab, if there
            // is one.
            Strategy.Consume(inputData, triggers);
            this.currentTab?.Consume(inputData);
        }

        public bool IsActive
        {
            get { return this.Visible; }
        }
        
        public void Fill(Input2Log log)
        {
            // Writes a heading, then each tab's entries one indent level deeper.
            log.Add("Calibration Dialog");
            log.AddTab();
            foreach (var tab in this.allTabs)
            {
                tab.Fill(log);
            }
            log.RemoveTab();
        }
#endregion
    }
}

/*
 * Runs the calibration workflow on one sheet by switching among submodes: a default viewport list,
 * rectangle drawing for a new region viewport, and picking a value from the sheet. Only one
 * submode is current; ChangeCurrentMode closes it before building and activating the next, and
 * pointer and raw input are forwarded to it. Requests from the submodes open the calibration
 * dialog or a choice popup, and every change to the viewports is handed out as a complete list
 * through OnSaveUserViewportsToCurrentSheetRequested instead of being written to the shared
 * collection here. Escape leaves through the context, the list's close button through
 * OnCloseClick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using async;
using aux;
using input2;
using UnityEngine;

namespace Measurements2D
{
    public partial class CalibrationMode: IMode
    {
        /// <summary>
        /// Chooses which prompt, if any, Activate shows when the mode opens.
        /// </summary>
        public enum eOpenType
        {
            DEFAULT,
            SHOWNOVIEWPORTSMESSAGE,
            SHOWCREATENEWVIEWPORTMESSAGE
        }

        private SheetMeasurement.Context context;
        private List<CustomViewport> customViewports;
        private ICalibrationSubmode currentSubmode;
        /// <summary>
        /// Set only while ChangeCurrentMode swaps submodes, to detect a re-entrant swap.
        /// </summary>
        private bool IsChangingState;
        /// <summary>
        /// Sheet size passed on to the drawing and picking submodes.
        /// </summary>
        private Vector2 sheetSize;

        private eOpenType openType;

        private List<TriggerData> triggers;

        public event Action OnCloseClick;
        public event Action<List<vim.SUserViewPort>> OnSaveUserViewportsToCurrentSheetRequested;

        /// <summary>
        /// The default submode is built and activated right away, so currentSubmode is non-null
        /// from here on and the forwarding input methods below can call it without a check.
        /// </summary>
        public CalibrationMode(List<CustomViewport> customViewports, Vector2 sheetSize, SheetMeasurement.Context ctx, eOpenType openType)
        {
            this.customViewports = customViewports;
            this.sheetSize = sheetSize;
            this.context = ctx;
            this.openType = openType;

            this.EnterToDefaultSubmode();

            InitHotkeys();
        }

        /// <summary>
        /// DEFAULT shows nothing; the other two values open the same entire-sheet-or-region choice
        /// with different captions.
        /// </summary>
        public void Activate()
        {
            switch (openType)
            {
                case eOpenType.DEFAULT:
                    break;
                case eOpenType.SHOWNOVIEWPORTSMESSAGE:
                    ShowSelectionTypeOfNewViewportPopup(UserText.Measurements_NoAnyViewportsOnSheet);
                    break;
                case eOpenType.SHOWCREATENEWVIEWPORTMESSAGE:
                    ShowSelectionTypeOfNewViewportPopup(UserText.Measurements_CreateEntireSheetOrSpecificRegionViewport);
                    break;
            }
        }

        public void Close()
        {
            if (currentSubmode != null)
                currentSubmode.Close();
        }

        /// <summary>
        /// Switches to picking a value from the sheet; when a value arrives, the default submode
        /// comes back first and the calibration dialog is then reopened with that value.
        /// </summary>
        private void CalibrationPopup_OnPickFromSheetRequested()
        {
            EnterToPickFromSheetSubmode(delegate(float value)
            {
                this.EnterToDefaultSubmode();
                Singleton<CalibrationDialog>.Instance.OpenAndSetSheetData(value);
            });
        }

        private void EnterToDefaultSubmode()
        {
            ChangeCurrentMode(this.DefaultSubmodeGetter);
        }

        /// <summary>
        /// Each call builds a new default submode wired to this mode's handlers; the previous
        /// instance has been closed by ChangeCurrentMode and is not reused.
        /// </summary>
        private CalibrationDefaultSubmode DefaultSubmodeGetter()
        {
            CalibrationDefaultSubmode calibrationDefaultSubmode = new CalibrationDefaultSubmode(customViewports, context);
            calibrationDefaultSubmode.OnCreateNewViewportRequested += TryToStartCreatingViewport;
            calibrationDefaultSubmode.OnExitFromModeRequested += this.ReturnToDefaultMode;
            calibrationDefaultSubmode.OnRemoveCustomViewportsRequested += DefaultMode_OnRemoveCustomViewportsRequested;
            calibrationDefaultSubmode.OnSaveCustomViewportsRequested += DefaultMode_OnSaveCustomViewportsRequestedHandler;
            calibrationDefaultSubmode.OnCalibrateCustomViewportsRequested +=DefaultMode_OnCalibrateCustomViewportsRequestedHandler;
            return calibrationDefaultSubmode;
        }

        private void DefaultMode_OnSaveCustomViewportsRequestedHandler()
        {
            this.SaveCurrentViewports();
        }
        
        /// <summary>
        /// The dialog opens seeded with the first selected viewport's scale settings; if it
        /// finishes with Done, the result goes onto every selected viewport and the whole
        /// collection is saved. A null or empty selection opens nothing.
        /// </summary>
        private void DefaultMode_OnCalibrateCustomViewportsRequestedHandler(List<CustomViewport> viewports)
        {
            if (viewports != null && viewports.Count > 0)
            {
                var first = viewports[0];
                CalibrationData data = new CalibrationData()
                {
                    UsePreset = first.IsUsingPresetScale,
                    PresetScale = first.PresetScale,
                    CustomScale = first.CustomScale
                };

                Singleton<CalibrationDialog>.Instance.OpenWithData(data, (CalibrationData data) =>
                {
                    if (data.Done)
                    {
                        foreach (var p in viewports)
                        {
                            p.ApplyCalibrationData(data);
                        }
                        SaveCurrentViewports();
                    }
                }, CalibrationPopup_OnPickFromSheetRequested, this.CollectRecentlyUsedPresetScales);
            }
        }

        /// <summary>
        /// Removal works by saving a list of every viewport not in ports, converted for storage, so
        /// the shared collection itself is not changed here; for example, with A, B and C present
        /// and B removed, A and C are saved.
        /// </summary>
        private void DefaultMode_OnRemoveCustomViewportsRequested(List<CustomViewport> ports)
        {
            List<vim.SUserViewPort> viewports = new List<vim.SUserViewPort>();
            customViewports.ForEach(delegate(CustomViewport port)
            {
                if (!ports.Contains(port))
                {
                    viewports.Add(port.Convert2VimUserViewport());
                }
            });
            OnSaveUserViewportsToCurrentSheetRequested?.Invoke(viewports);
        }

        private void EnterToPickFromSheetSubmode(Action<float> callback)
        {
            ChangeCurrentMode(delegate
            {
                return PickFromSheetSubmodeGetter(callback);
            });
        }

        private PickFromSheetSubmode PickFromSheetSubmodeGetter(Action<float> callback)
        {
            return new PickFromSheetSubmode(callback, sheetSize, this.context, context.SheetMeasurement.toolbarCreateViewportMode);
        }

        /// <summary>
        /// Also reached from the popup's specific-region choice and from
        /// TryToStartCreatingViewport.
        /// </summary>
        private void EnterToCreateViewportSubmode()
        {
            ChangeCurrentMode(CreateViewportSubmodeGetter);
        }

        private CreateViewportMode CreateViewportSubmodeGetter()
        {
            CreateViewportMode createViewportMode = new CreateViewportMode(sheetSize, this.context,
                context.SheetMeasurement.toolbarCreateViewportMode);
            createViewportMode.OnDone += CreateViewportSubmode_OnDoneHandler;
            return createViewportMode;
        }

        /// <summary>
        /// The default submode is restored before anything else, which closes the drawing submode
        /// and removes its rectangle. A cancelled result stops there; a finished one gets a unique
        /// name and, if the dialog then finishes with Done, becomes a region viewport covering the
        /// drawn UV.
        /// </summary>
        private void CreateViewportSubmode_OnDoneHandler(CreateViewportMode.CreatingViewportRectResult result)
        {
            EnterToDefaultSubmode();
            if (result.Done)
            {
                result.Name = GetUniqName(result.Name);
                Singleton<CalibrationDialog>.Instance.Open(delegate(CalibrationData data)
                {
                    if (data.Done)
                    {
                        var vp = new CustomViewport()
                        {
                            IsUsingPresetScale = data.UsePreset,
                            PresetScale = data.PresetScale,
                            CustomScale = data.CustomScale,
                            IsWholePage = false,
                            UV = result.UV,
                            Name = result.Name
                        };
                        AddNewViewport(vp);
                    }
                }, CalibrationPopup_OnPickFromSheetRequested, this.CollectRecentlyUsedPresetScales);
            }
        }

        /// <summary>
        /// Collects the names of the current sheet's viewports and lets GenerateNewName choose
        /// against them.
        /// </summary>
        private string GetUniqName(string name)
        {
            List<string> existNames = new List<string>();
            this.customViewports.ForEach(delegate(CustomViewport p) { existNames.Add(p.Name); });
            return DocumentHelper.GenerateNewName(name, existNames);
        }

        /// <summary>
        /// Saves the current viewports plus vp, with a whole-page viewport placed at index 0 and
        /// any other one appended; the shared collection is not modified here.
        /// </summary>
        private void AddNewViewport(CustomViewport vp)
        {
            List<vim.SUserViewPort> viewports = new List<vim.SUserViewPort>();
            customViewports.ForEach(delegate(CustomViewport port)
            {
                viewports.Add(port.Convert2VimUserViewport());
            });
            if (vp.IsWholePage)
            {
                viewports.Insert(0, vp.Convert2VimUserViewport());
            }
            else
            {
                viewports.Add(vp.Convert2VimUserViewport());
            }
            OnSaveUserViewportsToCurrentSheetRequested?.Invoke(viewports);
        }

        /// <summary>
        /// Lazy iterator: preset scales of the current sheet come from the in-memory viewports
        /// first, then those stored on every other sheet; the current sheet is skipped by UUID in
        /// the second pass so its stored copy is not read again. Duplicates are kept, and a stored
        /// value is yielded only when TryFromInt succeeds.
        /// </summary>
        private IEnumerable<ePresetScale> CollectRecentlyUsedPresetScales()
        {
            foreach (var viewport in this.customViewports)
            {
                if (viewport.IsUsingPresetScale)
                {
                    yield return viewport.PresetScale;
                }
            }

            string currentSheetUuid = this.context.CurrentSheet?.uuid;
            List<ralveto.Project.Sheet> sheets = SheetsHelper.GetSheets();
            foreach (var sheet in sheets)
            {
                if (sheet.uuid != currentSheetUuid)
                {
                    if (sheet?.sheet?.userViewports != null)
                    {
                        foreach (vim.SUserViewPort viewport in sheet.sheet.userViewports)
                        {
                            ePresetScale presetScale;
                            if (viewport.isUsingPresetScale && viewport.presetScale.TryFromInt(ePresetScale.OneTo10, out presetScale))
                            {
                                yield return presetScale;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Order matters: the old submode's Close undoes its subscriptions and toolbar or list
        /// changes before the getter builds the new one, and Activate runs last. A re-entrant call
        /// is only logged, not stopped, and because the flag is cleared before Activate, a swap
        /// started from inside Activate is not reported.
        /// </summary>
        private void ChangeCurrentMode(Func<ICalibrationSubmode> modeGetter)
        {
            if (IsChangingState)
                Debug.LogError("Change ISectionMode recursive");

            IsChangingState = true;
            if (currentSubmode != null)
            {
                currentSubmode.Close();
            }

            currentSubmode = modeGetter.Invoke();

            IsChangingState = false;
            currentSubmode.Activate();
        }

        /// <summary>
        /// Converts every viewport in the shared collection and hands the full list to the save
        /// event.
        /// </summary>
        private void SaveCurrentViewports()
        {
            List<vim.SUserViewPort> viewports = new List<vim.SUserViewPort>();
            customViewports.ForEach(delegate(CustomViewport port) { viewports.Add(port.Convert2VimUserViewport()); });

            OnSaveUserViewportsToCurrentSheetRequested?.Invoke(viewports);
        }
        
        /// <summary>
        /// When a whole-page viewport already exists the user goes straight to drawing a region;
        /// otherwise they are asked whether to make an entire-sheet or a region viewport.
        /// </summary>
        private void TryToStartCreatingViewport()
        {
            if (context.ViewportList.HasWholePageViewport())
            {
                StartCreatingNewViewport();
            }
            else
            {
                ShowSelectionTypeOfNewViewportPopup(UserText.Measurements_CreateEntireSheetOrSpecificRegionViewport);
            }
        }

        /// <summary>
        /// Leaves calibration entirely by notifying the owner; no submode switch happens here.
        /// </summary>
        private void ReturnToDefaultMode()
        {
            OnCloseClick?.Invoke();
        }

        /// <summary>
        /// The three choices start an entire-sheet viewport, start drawing a region, or do nothing.
        /// </summary>
        private void ShowSelectionTypeOfNewViewportPopup(string caption)
        {
            InterruptionViewParams param = new InterruptionViewParams()
            {
                DecisionTitle1 = UserText.Measurements_CustomViewport_EntireSheet,
                DecisionReaction1 = this.StartCreatingEntireSheetViewport,
                DecisionTitle2 = UserText.Measurements_CustomViewport_SpecificRegion,
                DecisionReaction2 = this.StartCreatingNewViewport,
                DecisionTitle3 = UserText.Cancel,
                DecisionReaction3 = delegate { }
            };
            MessageBoxPopup.Instance.ShowMessage(caption, param);
        }
        
        /// <summary>
        /// The new viewport covers the whole sheet, UV from (0,0) to (1,1), and uses the fixed
        /// whole-page name instead of a generated one.
        /// </summary>
        private void StartCreatingEntireSheetViewport()
        {
            Singleton<CalibrationDialog>.Instance.Open(delegate(CalibrationData data)
            {
                if (data.Done)
                {
                    var vp = new CustomViewport()
                    {
                        IsUsingPresetScale = data.UsePreset,
                        PresetScale = data.PresetScale,
                        CustomScale = data.CustomScale,
                        IsWholePage = true,
                        UV = new Rect(0, 0, 1, 1),
                        Name = UserText.CustomViewports_WholePageViewportName
                    };
                    AddNewViewport(vp);
                }
            }, CalibrationPopup_OnPickFromSheetRequested, this.CollectRecentlyUsedPresetScales);
        }

        private void StartCreatingNewViewport()
        {
            EnterToCreateViewportSubmode();
        }

        /// <summary>
        /// Answers false without asking the submode, unlike the other pointer methods, which
        /// forward to currentSubmode.
        /// </summary>
        public bool BlockMouseDown(Vector2 mouse)
        {
            return false;
        }

        public bool Click(Vector2 mouse)
        {
            return currentSubmode.Click(mouse);
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return currentSubmode.DoubleClick(mouse);
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            currentSubmode.Drag(mouseFrom, delta);
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return currentSubmode.DragStart(mouseFrom, delta);
        }

        public void FinishDrag()
        {
            currentSubmode.FinishDrag();
        }

        public bool Hover(Vector2 mouse)
        {
            return currentSubmode.Hover(mouse);
        }

        public bool Press(Vector2 mouse)
        {
            return currentSubmode.Press(mouse);
        }

        public void PressUp()
        {
            currentSubmode.PressUp();
        }

        public bool RightClick(Vector2 mouse)
        {
            return currentSubmode.RightClick(mouse);
        }

        public bool Wheel(Vector2 center, float value)
        {
            return currentSubmode.Wheel(center, value);
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            return currentSubmode.ZoomGesture(center, value);
        }

        private void InitHotkeys()
        {
            // The single Escape trigger checked in Consume.
            this.triggers = new List<TriggerData>
            {
                new TriggerData("Escape", EscapeKeyHandler, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter))
            };
        }

        /// <summary>
        /// Leaves the mode through the context, whichever submode is current.
        /// </summary>
        private void EscapeKeyHandler()
        {
            context.EnterToDefaultMode();
        }

        /// <summary>
        /// The submode receives raw input before this mode's own Escape trigger is checked.
        /// </summary>
        public void Consume(IReusableData inputData)
        {
            currentSubmode?.Consume(inputData);
            input2.Strategy.Consume(inputData, triggers);
        }
    }
}

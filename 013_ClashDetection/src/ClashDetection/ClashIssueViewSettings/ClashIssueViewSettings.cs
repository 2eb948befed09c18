/*
 * Edits the display settings for clash test issues in a popup. Open loads the given settings into
 * the view widgets. Checkbox and dropdown choices are written straight into the held settings as
 * the user clicks them. Colors, zoom factor, box size and isolation are read back from the widgets
 * only when the popup closes with OK. The result goes to the callback passed to Open. In read-only
 * mode the editing widgets are locked and OK reports a cancellation instead of settings. The clash
 * colors, screenshot update and viewpoint update buttons share one context menu, so each rebuilds
 * its options just before it opens.
 */
using System;
using System.Collections.Generic;
using ClashDetection.GroupingPopupComponents;
using settings;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Evvirel.Clashes;
using aux;
using AppProfiler;
using async;

namespace ClashDetection.ClashIssueViewSettings
{
    public class ClashIssueViewSettings : PopupBase
    {
        /// <summary>
        /// Holds every widget this popup reads and writes, and is also returned as the base view.
        /// </summary>
        [SerializeField] private ClashIssueViewSettingsView viewer;

        /// <summary>
        /// Set by Open and then changed in place by the toggle and dropdown handlers, so Open must
        /// run before any of those handlers fire.
        /// </summary>
        private SClashesTestIssueViewSettings viewSettings;

        /// <summary>
        /// Text shown when the warning icon is clicked. It is only updated when a template
        /// appearance is checked; otherwise it keeps its old text while the icon is hidden.
        /// </summary>
        private string appearanceWarning;
        
        /// <summary>
        /// Receives the Result when the popup closes with OK; the cancel path never calls it.
        /// </summary>
        private Action<Result> callback;
        /// <summary>
        /// Set by SetEditMode and decides whether OK returns the edited settings or a cancellation.
        /// </summary>
        private bool isEditMode;

        public static ClashIssueViewSettings Instance => Singleton<ClashIssueViewSettings>.Instance;
        
        /// <summary>
        /// Application settings, read here only to find out whether lengths are shown in feet.
        /// </summary>
        private settings.Paramerters settings => Singleton<SettingsService>.Instance.CurrentSettings;

        protected override PopupBaseView baseView => viewer;

        /// <summary>
        /// Wires the widgets once. Each dropdown fills its options when it opens. Each toggle flips
        /// its flag in viewSettings and then redraws itself from that flag, so the widget always
        /// shows the stored value.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            
            // Options are built on every opening. The appearance list then reflects the templates
            // present at that moment, and the shared context menu gets the options of whichever
            // button opened it.
            viewer.AppearanceDropdownButton.BeforeOpening += BuildAppearanceDropdown;
            viewer.ClashColorsDropdownButton.BeforeOpening += BuildClashesColorDropdown;
            viewer.UpdateScreenshotsDropdownButton.BeforeOpening += BuildUpdateScreenshotsDropdown;
            viewer.UpdateViewpointDropdownButton.BeforeOpening += BuildUpdateViewpointsDropdown;

            viewer.AppearanceWarningIcon.onClick.AddListener(() => MessageBoxPopup.Instance.ShowInformation(appearanceWarning));

            viewer.ApplySectionBoxCheckbox.OnClick.AddListener(() =>
            {
                viewSettings.IssueScreenshotSettings.IsApplySectionBox = !viewSettings.IssueScreenshotSettings.IsApplySectionBox;
                viewer.ApplySectionBoxCheckbox.SetState(viewSettings.IssueScreenshotSettings.IsApplySectionBox);
            });

            viewer.ShowGidsCheckbox.OnClick.AddListener(() =>
            {
                viewSettings.IssueScreenshotSettings.Grids = !viewSettings.IssueScreenshotSettings.Grids;
                viewer.ShowGidsCheckbox.SetState(viewSettings.IssueScreenshotSettings.Grids);
            });

            // The box-size field only reports the click; the flag lives in viewSettings and is
            // pushed back to the field's checkbox.
            viewer.BoxSizeField.OnCheckboxClicked += () =>
            {
                viewSettings.HeightIsDefinedByNeigboringLevels = !viewSettings.HeightIsDefinedByNeigboringLevels;
                viewer.BoxSizeField.SetIsHeightDefinedByNeigboringLevels(viewSettings.HeightIsDefinedByNeigboringLevels);
            };

            viewer.ToggleButtonTransparentA.OnClick.AddListener(() => 
            {
                viewSettings.IssueScreenshotSettings.TransparentA = !viewSettings.IssueScreenshotSettings.TransparentA; 
                viewer.ToggleButtonTransparentA.SetState(viewSettings.IssueScreenshotSettings.TransparentA);
            });

            viewer.ToggleButtonTransparentB.OnClick.AddListener(() => 
            {
                viewSettings.IssueScreenshotSettings.TransparentB = !viewSettings.IssueScreenshotSettings.TransparentB; 
                viewer.ToggleButtonTransparentB.SetState(viewSettings.IssueScreenshotSettings.TransparentB);
            });
        }

        /// <summary>
        /// The callback and data are stored first because every handler and refresh below reads
        /// viewSettings. Edit mode is applied before the widgets are filled.
        /// </summary>
        public void Open(SClashesTestIssueViewSettings data, bool isEditMode, Action<Result> callback)
        {
            this.callback = callback;
            viewSettings = data;
            SetEditMode(isEditMode);

            viewer.SelectionA.SetColor(data.ClashColorSelectionA.RGBAToColor());
            viewer.SelectionB.SetColor(data.ClashColorSelectionB.RGBAToColor());
            viewer.ResolvedIgnored.SetColor(data.ClashColorResolvedIgnored.RGBAToColor());
            viewer.DefaultZoomFactorSlider.value = data.DefaultZoomFactor;
            // Units must be set before the value, because SetValue converts the stored feet using
            // the units in effect. With metric units, a stored 10 ft shows as about 3.048.
            viewer.BoxSizeField.SetUnits(IsCurrentUnitsFeets());
            viewer.BoxSizeField.SetValue(data.DefaultBoxSize);
            viewer.BoxSizeField.SetIsHeightDefinedByNeigboringLevels(data.HeightIsDefinedByNeigboringLevels);

            RefreshAppearanceWarning();
            RefreshClashesColorCaption();

            // Raises the group's selection event if the index differs from its current one;
            // Isolation is read back from the group on OK.
            viewer.IsolationRadiogroup.Select(data.IssueScreenshotSettings.Isolation);

            viewer.ToggleButtonTransparentA.SetState(data.IssueScreenshotSettings.TransparentA);
            viewer.ToggleButtonTransparentB.SetState(data.IssueScreenshotSettings.TransparentB);
            viewer.ShowGidsCheckbox.SetState(viewSettings.IssueScreenshotSettings.Grids);
            viewer.ApplySectionBoxCheckbox.SetState(data.IssueScreenshotSettings.IsApplySectionBox);

            // These captions are derived from the stored codes, so a code outside the known range
            // shows a fallback caption.
            RefreshUpdateScreenshortsCaption();
            RefreshUpdateViewpointsCaption();
            RefreshSelectedATCaption();

            SetIsActive(true);
        }

        /// <summary>
        /// Locks or unlocks the editing controls together. In read-only mode the Cancel button is
        /// hidden, leaving OK to close the popup.
        /// </summary>
        private void SetEditMode(bool value)
        {
            isEditMode = value;

            viewer.SelectionA.SetIsEditMode(value);
            viewer.SelectionB.SetIsEditMode(value);
            viewer.ResolvedIgnored.SetIsEditMode(value);
            viewer.DefaultZoomFactorSlider.interactable = value;
            viewer.BoxSizeField.SetIsEditMode(value);
            viewer.AppearanceDropdownButton.interactable = value;
            viewer.ClashColorsDropdownButton.interactable = value;
            viewer.IsolationRadiogroup.SetIsEditMode(value);
            viewer.ToggleButtonTransparentA.SetInteractable(value);
            viewer.ToggleButtonTransparentB.SetInteractable(value);
            viewer.ApplySectionBoxCheckbox.SetInteractable(value);
            viewer.ShowGidsCheckbox.SetInteractable(value);
            viewer.UpdateScreenshotsDropdownButton.interactable = value;
            viewer.UpdateViewpointDropdownButton.interactable = value;
            viewer.ButtonCancel.gameObject.SetActive(value);
        }

        /// <summary>
        /// The icon shows only for appearance type 2, a template, and only when the helper reports
        /// that template invalid; for white or no appearance it is hidden.
        /// </summary>
        private void RefreshAppearanceWarning()
        {
            SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct appearance = viewSettings.IssueScreenshotSettings.Appearence;

            bool hasWarning = false;
            if (appearance.Type == 2)
            {
                (bool invalid, string warningDescription) = CDStateHelper.GetAppearenceTemplateWarning(appearance);
                hasWarning = invalid;
                appearanceWarning = warningDescription;
            }

            viewer.AppearanceWarningIcon.gameObject.SetActive(hasWarning);
        }

        /// <summary>
        /// Code 0 gives the 3-color caption and code 1 the 2-color caption. Any other value falls
        /// back to the 3-color caption and logs an error.
        /// </summary>
        private void RefreshClashesColorCaption()
        {
            int value = viewSettings.IssueScreenshotSettings.ClashColors;
            string caption = string.Empty;
            switch (value)
            {
                case 0:
                    caption = "3 " + UserText.ClashDetection_ClashIssueViewSettings_Colors;
                    break;
                case 1:
                    caption = "2 " + UserText.ClashDetection_ClashIssueViewSettings_Colors;
                    break;
                default:
                    caption = "3 " + UserText.ClashDetection_ClashIssueViewSettings_Colors;
                    Debug.LogError(string.Format("Unhandled clash colors. ClashColors: {0}", value));
                    break;
            }

            viewer.SelectedClashColorCaption.text = caption;
        }

        /// <summary>
        /// Codes are 0 for changed, 1 all, 2 for changed except manual, and 3 none. An unknown code
        /// logs an error and shows the "for changed" caption.
        /// </summary>
        private void RefreshUpdateScreenshortsCaption()
        {
            int value = viewSettings.SyncUpdateScreenshot;
            string caption = string.Empty;
            switch (value)
            {
                case 0:
                    caption = UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged;
                    break;
                case 1:
                    caption = UserText.All;
                    break;
                case 2:
                    caption = UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChangedExceptManual;
                    break;
                case 3:
                    caption = UserText.None;
                    break;
                default:
                    Debug.LogError(string.Format("Unhandled update screenshot option. SyncUpdateScreenshot: {0}", value));
                    caption = UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged;
                    break;
            }

            viewer.SelectedUpdateScreenshotsCaption.text = caption;
        }

        /// <summary>
        /// Viewpoint codes differ from the screenshot codes: 2 means none here, and there is no
        /// "except manual" option. An unknown code logs an error and falls back to the "for
        /// changed" caption.
        /// </summary>
        private void RefreshUpdateViewpointsCaption()
        {
            int value = viewSettings.SyncUpdateView;
            string caption = string.Empty;
            switch (value)
            {
                case 0:
                    caption = UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged;
                    break;
                case 1:
                    caption = UserText.All;
                    break;
                case 2:
                    caption = UserText.None;
                    break;
                default:
                    Debug.LogError(string.Format("Unhandled update viewpoints option. SyncUpdateView: {0}", value));
                    caption = UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged;
                    break;
            }

            viewer.SelectedUpdateViewpointsCaption.text = caption;
        }

        /// <summary>
        /// Builds two fixed entries followed by the sorted appearance templates. Picking an entry
        /// sets the appearance type (0 white, 1 none, 2 template) and the caption, then re-runs the
        /// warning check, so picking a broken template shows the icon at once.
        /// </summary>
        private void BuildAppearanceDropdown()
        {
            var dropdownOptions = new List<DropdownOptions>();
            dropdownOptions.Add(new DropdownOptions(UserText.ClashDetection_ClashIssueViewSettings_White, null, null, () =>
            {
                viewSettings.IssueScreenshotSettings.Appearence.Type = 0;
                viewer.SelectedAppearanceCaption.text = UserText.ClashDetection_ClashIssueViewSettings_White;
                RefreshAppearanceWarning();
            }));

            dropdownOptions.Add(new DropdownOptions(UserText.ClashDetection_ClashIssueViewSettings_NoAppearance, null, null, () =>
            {
                viewSettings.IssueScreenshotSettings.Appearence.Type = 1;
                viewer.SelectedAppearanceCaption.text = UserText.ClashDetection_ClashIssueViewSettings_NoAppearance;
                RefreshAppearanceWarning();
            }));

            foreach (AppearSet appearanceTemplate in HelperV5.LoadSortedAppearSetsList())
            {
                // Each option's handler works with the template of its own entry.
                var currentSet = appearanceTemplate;
                // Broken templates get the warning sprite next to their name; a null name shows as
                // empty text.
                var option = new DropdownOptions(appearanceTemplate.Name ?? "", IsAtBroken(currentSet) ? viewer.WarningIcon : null, null, () =>
                {
                    viewSettings.IssueScreenshotSettings.Appearence.Type = 2;
                    // Both GUID and name are stored so that the template can later be found by
                    // name when the GUID does not match.
                    viewSettings.IssueScreenshotSettings.Appearence.AtGUID = currentSet.GUID;
                    viewSettings.IssueScreenshotSettings.Appearence.AtName = currentSet.Name;
                    viewer.SelectedAppearanceCaption.text = currentSet.Name;
                    RefreshAppearanceWarning();
                }, 1);

                dropdownOptions.Add(option);
            }

            viewer.AppearanceDropdown.SetOptions(dropdownOptions);
        }

        /// <summary>
        /// A template counts as broken when its link status is anything but Ok, or when it is
        /// personal and the loaded project is not local.
        /// </summary>
        private bool IsAtBroken(AppearSet set)
        {
            return set.LinkFoundStatus != ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok || IsPersonalATOnCloudProject(set);
        }

        private bool IsPersonalATOnCloudProject(AppearSet set)
        {
            // Returns false when no project is loaded.
            return LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal && set?.share == AppearSet.ShareEnum.Personal;
        }

        /// <summary>
        /// Sets the appearance caption from the stored type; an unknown type leaves the caption
        /// empty.
        /// </summary>
        private void RefreshSelectedATCaption()
        {
            SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct appearance = viewSettings.IssueScreenshotSettings.Appearence;
   
            string caption = string.Empty;
            switch (appearance.Type)
            {
                case 0:
                    caption = UserText.ClashDetection_ClashIssueViewSettings_White;
                    break;
                case 1:
                    caption = UserText.ClashDetection_ClashIssueViewSettings_NoAppearance;
                    break;
                case 2:
                    // in case we viewed it on different PC, GUIDS of AT sets might be different, try to find by name
                    AppearSet appearanceTemplate = HelperV5.FindAppearSetByGuidOrName(appearance.AtGUID, appearance.AtName);
                    // Falls back to the stored name when no template matches by GUID or name.
                    caption = appearanceTemplate != null ? appearanceTemplate.Name : appearance.AtName;
                    break;
                default:
                    break;
            }

            viewer.SelectedAppearanceCaption.text = caption;
        }

        /// <summary>
        /// The listed order matches the code order: the 3-color entry is 0 and the 2-color entry is
        /// 1.
        /// </summary>
        private void BuildClashesColorDropdown()
        {
            var dropdownOptions = new List<DropdownOptions>();
            dropdownOptions.Add(new DropdownOptions("3 " + UserText.ClashDetection_ClashIssueViewSettings_Colors, null, null, () =>
            {
                viewSettings.IssueScreenshotSettings.ClashColors = 0;
                RefreshClashesColorCaption();
            }));

            dropdownOptions.Add(new DropdownOptions("2 " + UserText.ClashDetection_ClashIssueViewSettings_Colors, null, null, () =>
            {
                viewSettings.IssueScreenshotSettings.ClashColors = 1;
                RefreshClashesColorCaption();
            }));

            viewer.ContextMenu.SetOptions(dropdownOptions);
        }

        /// <summary>
        /// The listed order (All, for changed, except manual, none) differs from the code order (1,
        /// 0, 2, 3), so each entry sets its code explicitly.
        /// </summary>
        private void BuildUpdateScreenshotsDropdown()
        {
            var dropdownOptions = new List<DropdownOptions>();
            dropdownOptions.Add(new DropdownOptions(UserText.All, null, null, () =>
            {
                viewSettings.SyncUpdateScreenshot = 1;
                RefreshUpdateScreenshortsCaption();
            }));

            dropdownOptions.Add(new DropdownOptions(UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged, null, null, () =>
            {
                viewSettings.SyncUpdateScreenshot = 0;
                RefreshUpdateScreenshortsCaption();
            }));

            dropdownOptions.Add(new DropdownOptions(UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChangedExceptManual, null, null, () =>
            {
                viewSettings.SyncUpdateScreenshot = 2;
                RefreshUpdateScreenshortsCaption();
            }));

            dropdownOptions.Add(new DropdownOptions(UserText.None, null, null, () =>
            {
                viewSettings.SyncUpdateScreenshot = 3;
                RefreshUpdateScreenshortsCaption();
            }));

            viewer.ContextMenu.SetOptions(dropdownOptions);
        }

        /// <summary>
        /// Listed as All (code 1), for changed (code 0), and none (code 2).
        /// </summary>
        private void BuildUpdateViewpointsDropdown()
        {
            var dropdownOptions = new List<DropdownOptions>();
            dropdownOptions.Add(new DropdownOptions(UserText.All, null, null, () =>
            {
                viewSettings.SyncUpdateView = 1;
                RefreshUpdateViewpointsCaption();
            }));

            dropdownOptions.Add(new DropdownOptions(UserText.ClashDetection_ClashIssueViewSettings_UpdateScreenshots_ForChanged, null, null, () =>
            {
                viewSettings.SyncUpdateView = 0;
                RefreshUpdateViewpointsCaption();
            }));

            dropdownOptions.Add(new DropdownOptions(UserText.None, null, null, () =>
            {
                viewSettings.SyncUpdateView = 2;
                RefreshUpdateViewpointsCaption();
            }));

            viewer.ContextMenu.SetOptions(dropdownOptions);
        }

        /// <summary>
        /// Closes without calling the callback. Changes already written into viewSettings by
        /// toggles and dropdowns are not undone here.
        /// </summary>
        protected override void OnCloseWithCancelHandler()
        {
            SetIsActive(false);
        }

        /// <summary>
        /// In edit mode, copies the widget-held values into viewSettings and hands it back; for
        /// example, a metric box size of 3 is stored as about 9.84 feet. In read-only mode the
        /// caller gets IsCanceled set to true and no settings.
        /// </summary>
        protected override void OnCloseWithOkHandler()
        {
            if (isEditMode)
            {
                viewSettings.ClashColorSelectionA = viewer.SelectionA.Color.ToIntRGBA();
                viewSettings.ClashColorSelectionB = viewer.SelectionB.Color.ToIntRGBA();
                viewSettings.ClashColorResolvedIgnored = viewer.ResolvedIgnored.Color.ToIntRGBA();
                viewSettings.DefaultZoomFactor = viewer.DefaultZoomFactorSlider.value;
                viewSettings.DefaultBoxSize = viewer.BoxSizeField.GetFeets();
                viewSettings.IssueScreenshotSettings.Isolation = viewer.IsolationRadiogroup.Value;
                callback?.Invoke(new Result
                {
                    Settings = viewSettings
                });
            }
            else
            {
                callback?.Invoke(new Result
                {
                    IsCanceled = true
                });
            }
            SetIsActive(false);
        }

        /// <summary>
        /// Feet and inches, or decimal feet, count as feet; any other linear unit makes the box
        /// size show in meters.
        /// </summary>
        private bool IsCurrentUnitsFeets()
        {
            bool isFeets = false;
            var units = settings.LinearUnits;
            if (units == UnitsEnum.Feet_And_Inches || units == UnitsEnum.Decimal_Feet)
            {
                isFeets = true;
            }

            return isFeets;
        }

        /// <summary>
        /// Either IsCanceled is true, or Settings holds the edited settings.
        /// </summary>
        public struct Result
        {
            public bool IsCanceled;
            public SClashesTestIssueViewSettings Settings;
        }
    }
}

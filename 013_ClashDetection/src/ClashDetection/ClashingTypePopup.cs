/*
 * Drives a popup where the user picks a clash test type, tolerances, a surface pair and
 * element-versus-geometry matching, and returns the edited rule through a callback. Open copies a
 * rule into currentRule, and each control writes its change straight back into that copy.
 * Duplicate handling, surface choice and the field values are only written into the rule when the
 * popup closes through Done, Next or Back. Open must run before any close, because every close
 * reports to the stored callback once and then clears it. Two evented properties keep the radio
 * group, the rule flag and the ignore toggle's interactability in step.
 */
using System.Collections.Generic;
using AppProfiler;
using aux;
using ClashDetection.GroupingPopupComponents;
using ClashDetection.TestPanel;
using JetBrains.Annotations;
using Evvirel.Clashes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;
using input2;
using TriggerData = input2.TriggerData;
using vim;
using Vector3 = vim.Vector3;

namespace ClashDetection {
    public class ClashingTypePopup : PopupBase {
        public static ClashingTypePopup Instance => Singleton<ClashingTypePopup>.Instance;
        /// <summary>
        /// Done, Next and Back return the edited rule; Canceled and SkipAll return a Result whose
        /// Rule is left at its default value.
        /// </summary>
        public enum eResultType {
            Done, Canceled, Back, Next, SkipAll
        }
        
        public struct Result {
            public eResultType Type;
            public SClashesTestRule Rule;
        }

        /// <summary>
        /// The numeric values are the radio button indices in ElementGeometryGroup, so index 0
        /// means Elements.
        /// </summary>
        private enum eClashTarget {
            Elements = 0,
            Geometries = 1
        }

        [SerializeField] private ClashingTypePopupView view;

        private System.Action<Result> callback;
        private SClashesTestRule       currentRule;
        private bool              isEditMode;
        /// <summary>
        /// True when Elements is selected; its handler moves the radio group and writes
        /// IsCollideAsFirstObject into currentRule.
        /// </summary>
        private EventedProperty<bool> isCollideAsFirstObject = new EventedProperty<bool>();
        /// <summary>
        /// Copied from the rule in Open and written back unchanged on a successful close; nothing
        /// here edits it.
        /// </summary>
        private bool ignoreDuplicates;
        private SurfaceType surfaceOpt;
        private IgnoreClashesInSameElementsInteractable ignoreClashesInSameElementsInteractable;

        protected override PopupBaseView baseView => view;

        /// <summary>
        /// The derived interactable property has to be built after isCollideAsFirstObject gets its
        /// handler, because its constructor subscribes to that property.
        /// </summary>
        protected override void Awake() {
            base.Awake();
            view.IgnoreClashesInTheSameElementsToggle.OnClick.AddListener(() => {
                // Each click inverts the toggle's current state. SetIgnoreWithinSameElements then
                // stores the opposite into IsCollideInFirstObject, so a toggle that is on means
                // the rule flag is false.
                SetIgnoreWithinSameElements(!view.IgnoreClashesInTheSameElementsToggle.IsOn.Value);
            });
            
            view.ElementGeometryGroup.OnSelectionChanged += value => {
                isCollideAsFirstObject.Value = value == (int) eClashTarget.Elements;
            };
            
            view.ClashingTypeDropdownButton.BeforeOpening += BuildClashingTypeDropdown;
            view.SurfaceDropdownButton.BeforeOpening += BuildSurfaceDropdownMenu;
            
            view.ButtonNext.onClick.AddListener(ButtonNextClickedHandler);
            view.ButtonBack.onClick.AddListener(ButtonBackClickedHandler);
            view.ButtonSkipAll.onClick.AddListener(ButtonSkipAllClickedHandler);
            
            isCollideAsFirstObject.SetHandlerAndRefresh(GeometryOrElementsGroupValueChangedHandler);
            ignoreClashesInSameElementsInteractable = new IgnoreClashesInSameElementsInteractable(isCollideAsFirstObject);
            ignoreClashesInSameElementsInteractable.SetHandlerAndRefresh(value => {
                view.IgnoreClashesInTheSameElementsToggle.SetInteractable(value);
            });
        }

        /// <summary>
        /// Call order matters here. surfaceOpt is read before SetClashingType because that method
        /// shows the surface caption and picks the video from it. SetIsEditMode runs before
        /// SetIsWizardMode because the Cancel button's visibility depends on isEditMode. When the
        /// test or any link in its revision chain is null, the manager's default rule is used.
        /// </summary>
        public void Open(ClashTestDataWrapper clashTest, bool isEditMode, System.Action<Result> resultCallback, bool isWizardMode = false) {
            SClashesTestRule? testRule = clashTest?.Data?.Revision?.Customization?.Rule; 
            if (testRule.HasValue) {
                currentRule = testRule.Value;
            }
            else {
                currentRule = ClashTestsManager.Instance.DefaultRule;
            }

            ignoreDuplicates = currentRule.IgnoreDublicates;
            surfaceOpt = currentRule.SurfaceType;
            
            SetIsEditMode(isEditMode);
            SetClashingType((TestTypeEnum) currentRule.TestType);
            isCollideAsFirstObject.Value = currentRule.IsCollideAsFirstObject;
            // The rule stores "collide within the first object", while the toggle means "ignore",
            // so the value is inverted.
            SetIgnoreWithinSameElements(!currentRule.IsCollideInFirstObject);
            FillInputFieldsWithTolerance();
            SetIsWizardMode(isWizardMode);
            SetIsActive(true);
            
            callback = resultCallback;
        }

        /// <summary>
        /// In-plan types keep a single clearance value in Tolerance.x and zero the other two
        /// fields; the other types put Tolerance.x in the horizontal field and Tolerance.y in the
        /// vertical field.
        /// </summary>
        private void FillInputFieldsWithTolerance() {
            TestTypeEnum type = (TestTypeEnum) currentRule.TestType;
            if (type == TestTypeEnum.Clearance_in_plan || type == TestTypeEnum.Tolerance_in_plan) {
                view.HorizontalInputField.Refresh(0);
                view.VerticalInputField.Refresh(0);
                view.ClearanceInputField.Refresh(currentRule.Tolerance.x);
            }
            else {
                view.HorizontalInputField.Refresh(currentRule.Tolerance.x);
                view.VerticalInputField.Refresh(currentRule.Tolerance.y);
                view.ClearanceInputField.Refresh(0);
            }
        }

        /// <summary>
        /// Wizard mode swaps OK and Cancel for Back, Next and Skip All. Cancel needs both
        /// non-wizard mode and edit mode, so this overrides the visibility SetIsEditMode gave it.
        /// </summary>
        private void SetIsWizardMode(bool value) {
            view.ButtonOk.gameObject.SetActive(!value);
            view.ButtonCancel.gameObject.SetActive(!value && isEditMode);
            view.ButtonNext.gameObject.SetActive(value);
            view.ButtonBack.gameObject.SetActive(value);
            view.ButtonSkipAll.gameObject.SetActive(value);
        }

        /// <summary>
        /// In view-only mode every control that could change the rule is made non-interactive, and
        /// the ignore toggle's derived property is refreshed.
        /// </summary>
        private void SetIsEditMode(bool value) {
            isEditMode = value;
            
            view.ClashingTypeDropdownButton.interactable = value;
            view.HorizontalInputField.SetIsInteractable(value);
            view.VerticalInputField.SetIsInteractable(value);
            view.ElementGeometryGroup.SetIsEditMode(value);
            ignoreClashesInSameElementsInteractable.SetIsEditMode(isEditMode);
            
            view.ButtonCancel.gameObject.SetActive(isEditMode);
            
            view.SurfaceDropdownButton.interactable = isEditMode;
            view.ClearanceInputField.SetIsInteractable(isEditMode);
        }

        /// <summary>
        /// Visibility by type: Hard_Clash hides the input fields; Apart types show only the
        /// horizontal field; H&amp;V types show both fields with their captions; in-plan types hide
        /// the field container and show the surface picker instead.
        /// </summary>
        private void SetClashingType(TestTypeEnum type) {
            bool displayInputFields         = type != TestTypeEnum.Hard_Clash && type != TestTypeEnum.Clearance_in_plan && type != TestTypeEnum.Tolerance_in_plan;
            bool displaySurfaceContainer    = type == TestTypeEnum.Clearance_in_plan || type == TestTypeEnum.Tolerance_in_plan;
            
            // Saved in the rule first, because RefreshVideoPlayer and the tolerance read-back both
            // take the type from currentRule.
            currentRule.TestType              = (int) type;
            view.SelectedClashinTypeCaption.text = ClashDetectionDataHelper.GetCaption(type);
            view.InputFieldsContainer.SetActive(displayInputFields);
            view.SurfaceContainer.SetActive(displaySurfaceContainer);
            if (displaySurfaceContainer) {
                SetSurfaceOption(this.surfaceOpt);
            }
            
            view.HorizontalInputField.gameObject.SetActive(type != TestTypeEnum.Hard_Clash);
            
            bool displayVerticalLine        = type == TestTypeEnum.Clearance_Horizontal_and_Vertical || type == TestTypeEnum.Tolerance_Horizontal_and_Vertical;
            view.VerticalInputField.gameObject.SetActive(displayVerticalLine);
            view.HorizontalCaptionObj.SetActive(displayVerticalLine);
            view.VerticalCaptionObj.SetActive(displayVerticalLine);

            RefreshVideoPlayer();
        }

        private void RefreshVideoPlayer() {
            TestTypeEnum type = (TestTypeEnum) currentRule.TestType;
            view.VideoPlayer.Play(GetVideoClip(type));
            // Tolerance_in_plan is played rotated 180 degrees, which matches the flipped clip
            // mapping it gets in GetVideoClip.
            view.VideoPlayer.SetRotation(type == TestTypeEnum.Tolerance_in_plan ? 180 : 0);
        }

        /// <summary>
        /// Loads a clip from Resources by name for the given type, reading surfaceOpt for in-plan
        /// types. It returns null when no name matches: an unknown type logs an error, but an
        /// unlisted surface option does not.
        /// </summary>
        private VideoClip GetVideoClip(TestTypeEnum type) {
            string clipName = string.Empty;

            switch (type) {
                case TestTypeEnum.Hard_Clash:
                    clipName = "ClashingType_Hard";
                    break;

                case TestTypeEnum.Clearance_Apart:
                    clipName = "ClashingType_Clearance";
                    break;

                case TestTypeEnum.Clearance_Horizontal_and_Vertical:
                    clipName = "ClashingType_Clearance H&V";
                    break;

                case TestTypeEnum.Tolerance_Apart:
                    clipName = "ClashingType_Tolerance";
                    break;

                case TestTypeEnum.Tolerance_Horizontal_and_Vertical:
                    clipName = "ClashingType_Tolerance H&V";
                    break;
                
                case TestTypeEnum.Clearance_in_plan:
                    switch (this.surfaceOpt) {
                        case SurfaceType.TopB_To_TopA:
                            clipName = "ClashingType_TopA_to_TopB";
                            break;
                        case SurfaceType.TopB_To_BottomA:
                            clipName = "ClashingType_TopA_to_BottomB";
                            break;
                        case SurfaceType.BottomB_To_TopA:
                            clipName = "ClashingType_BottomA_to_TopB";
                            break;
                        case SurfaceType.BottomB_To_BottomA:
                            clipName = "ClashingType_BottomA_to_BottomB";
                            break;
                    }
                    break;
                    
                case TestTypeEnum.Tolerance_in_plan:
                    // For tolerance in plan each surface option gets the clip with top and bottom
                    // swapped; for example, TopB_To_TopA plays the bottom-to-bottom clip.
                    switch (this.surfaceOpt) {
                        case SurfaceType.TopB_To_TopA:
                            clipName = "ClashingType_BottomA_to_BottomB";
                            break;
                        case SurfaceType.TopB_To_BottomA:
                            clipName = "ClashingType_BottomA_to_TopB";
                            break;
                        case SurfaceType.BottomB_To_TopA:
                            clipName = "ClashingType_TopA_to_BottomB";
                            break;
                        case SurfaceType.BottomB_To_BottomA:
                            clipName = "ClashingType_TopA_to_TopB";
                            break;
                    }
                    break;
                
                default:
                    Debug.LogError("Can't get video clip name for clashing type : " + type);
                    break;
            }

            VideoClip videoClip = null;
            if (!string.IsNullOrEmpty(clipName)) {
                videoClip = Resources.Load<VideoClip>(clipName);
            }

            return videoClip;
        }

        /// <summary>
        /// The argument is the "ignore" state shown on the toggle; the rule keeps its inverse.
        /// </summary>
        private void SetIgnoreWithinSameElements(bool value) {
            view.IgnoreClashesInTheSameElementsToggle.SetState(value);
            currentRule.IsCollideInFirstObject = !value;
        }

        protected override void OnCloseWithCancelHandler() {
            ClosePopup(eResultType.Canceled);
        }

        /// <summary>
        /// When the popup is only for viewing, OK reports Canceled, so the caller gets no rule to
        /// save.
        /// </summary>
        protected override void OnCloseWithOkHandler() {
            if (isEditMode) {
                ClosePopupWithSuccesss(eResultType.Done);
            }
            else {
                ClosePopup(eResultType.Canceled);
            }
        }

        private void ButtonNextClickedHandler() {
            ClosePopupWithSuccesss(eResultType.Next);
        }

        private void ButtonBackClickedHandler() {
            ClosePopupWithSuccesss(eResultType.Back);
        }

        private void ButtonSkipAllClickedHandler() {
            ClosePopup(eResultType.SkipAll);
        }

        /// <summary>
        /// Writes the pending values into currentRule before building the Result. The callback is
        /// cleared before it is invoked, so a second close cannot report again.
        /// </summary>
        private void ClosePopupWithSuccesss(eResultType resultType) {
            currentRule.Tolerance = GetToleranceValue();
            currentRule.SurfaceType = surfaceOpt;
            currentRule.IgnoreDublicates = ignoreDuplicates;
            
            var cached = callback;
            callback = null;
            cached?.Invoke(new Result {
                Type = resultType,
                Rule = currentRule
            });

            SetIsActive(false);
        }

        /// <summary>
        /// In-plan types repeat the clearance value on all three axes, so a clearance of 1.5 gives
        /// (1.5, 1.5, 1.5). Other types give (horizontal, vertical, horizontal), so 2 and 3 give
        /// (2, 3, 2).
        /// </summary>
        private Vector3 GetToleranceValue() {
            TestTypeEnum type = (TestTypeEnum) currentRule.TestType;
            if (type == TestTypeEnum.Clearance_in_plan || type == TestTypeEnum.Tolerance_in_plan) {
                float yValue = view.ClearanceInputField.GetFeets();
                return new Vector3(yValue, yValue, yValue);
            }
            return new Vector3(view.HorizontalInputField.GetFeets(), view.VerticalInputField.GetFeets(), view.HorizontalInputField.GetFeets());
        }

        /// <summary>
        /// Reports the result without a rule. Like the success path, it clears the callback first
        /// so the result is delivered only once.
        /// </summary>
        private void ClosePopup(eResultType resultType) {
            var cached = callback;
            callback = null;
            cached?.Invoke(new Result {
                Type = resultType
            });

            SetIsActive(false);
        }

        /// <summary>
        /// Disposes the video player each time the popup is hidden, before the base class hides it.
        /// </summary>
        protected override void SetIsActive(bool value) {
            if (!value) {
                ClearVideoPlayerData();
            }
            base.SetIsActive(value);
        }

        /// <summary>
        /// Rebuilt each time just before the dropdown opens; picking an entry calls
        /// SetClashingType, which updates the rule, the layout and the video.
        /// </summary>
        private void BuildClashingTypeDropdown() {
            var options = new List<DropdownOptions>();
            options.Add(new DropdownOptions(ClashDetectionDataHelper.GetCaption(TestTypeEnum.Hard_Clash), action: () => SetClashingType(TestTypeEnum.Hard_Clash)));
            options.Add(new DropdownOptions(ClashDetectionDataHelper.GetCaption(TestTypeEnum.Clearance_Apart), action: () => SetClashingType(TestTypeEnum.Clearance_Apart)));
            options.Add(new DropdownOptions(ClashDetectionDataHelper.GetCaption(TestTypeEnum.Clearance_Horizontal_and_Vertical), action: () => SetClashingType(TestTypeEnum.Clearance_Horizontal_and_Vertical)));
            options.Add(new DropdownOptions(ClashDetectionDataHelper.GetCaption(TestTypeEnum.Tolerance_Apart), action: () => SetClashingType(TestTypeEnum.Tolerance_Apart)));
            options.Add(new DropdownOptions(ClashDetectionDataHelper.GetCaption(TestTypeEnum.Tolerance_Horizontal_and_Vertical), action: () => SetClashingType(TestTypeEnum.Tolerance_Horizontal_and_Vertical)));
            options.Add(new DropdownOptions(ClashDetectionDataHelper.GetCaption(TestTypeEnum.Clearance_in_plan), action: () => SetClashingType(TestTypeEnum.Clearance_in_plan)));
            options.Add(new DropdownOptions(ClashDetectionDataHelper.GetCaption(TestTypeEnum.Tolerance_in_plan), action: () => SetClashingType(TestTypeEnum.Tolerance_in_plan)));
            view.ClashingTypeDropdown.SetOptions(options);
        }

        /// <summary>
        /// Adds Return for Next and Escape for Back on top of the base triggers.
        /// </summary>
        protected override IEnumerable<TriggerData> GetTriggers() {
            var triggers = new List<TriggerData>(base.GetTriggers());
            triggers.Add(TriggerData.Generate(view.ButtonNext, new HotKeyConfig(KeyCode.Return, match: HotkeyOptions.FullMatch_Blocker_NotLetter)));
            triggers.Add(TriggerData.Generate(view.ButtonBack, new HotKeyConfig(KeyCode.Escape, match: HotkeyOptions.FullMatch_Blocker_NotLetter)));
            return triggers;
        }

        /// <summary>
        /// Maps true to the Elements index and false to Geometries, and stores the same flag in the
        /// rule.
        /// </summary>
        private void GeometryOrElementsGroupValueChangedHandler(bool value) {
            view.ElementGeometryGroup.Select(value ? (int) eClashTarget.Elements : (int) eClashTarget.Geometries);
            currentRule.IsCollideAsFirstObject = value;
        }

        /// <summary>
        /// Fills the shared dropdown with the four surface pairs just before it opens; each entry
        /// calls SetSurfaceOption.
        /// </summary>
        private void BuildSurfaceDropdownMenu() {
            List<DropdownOptions> options = new List<DropdownOptions>() {
                new DropdownOptions(GetSurfaceCaption(SurfaceType.TopB_To_TopA), action: () => SetSurfaceOption(SurfaceType.TopB_To_TopA)),
                new DropdownOptions(GetSurfaceCaption(SurfaceType.TopB_To_BottomA), action: () => SetSurfaceOption(SurfaceType.TopB_To_BottomA)),
                new DropdownOptions(GetSurfaceCaption(SurfaceType.BottomB_To_BottomA), action: () => SetSurfaceOption(SurfaceType.BottomB_To_BottomA)),
                new DropdownOptions(GetSurfaceCaption(SurfaceType.BottomB_To_TopA), action: () => SetSurfaceOption(SurfaceType.BottomB_To_TopA)),
            };
            view.ClashingTypeDropdown.SetOptions(options);
        }

        /// <summary>
        /// Only the field and the caption change here; the rule gets the surface option when the
        /// popup closes successfully.
        /// </summary>
        private void SetSurfaceOption(SurfaceType opt) {
            surfaceOpt = opt;
            RefreshVideoPlayer();
            view.SurfaceDropdownCaption.text = GetSurfaceCaption(surfaceOpt);
        }

        /// <summary>
        /// Any value outside the four handled options logs an error and returns the literal "None".
        /// </summary>
        private string GetSurfaceCaption(SurfaceType singleOpt) {
            switch (singleOpt) {
                case SurfaceType.TopB_To_TopA:
                    return UserText.ClashDetection_Surface_TopToTop;
                case SurfaceType.TopB_To_BottomA:
                    return UserText.ClashDetection_Surface_TopToBottom;
                case SurfaceType.BottomB_To_BottomA:
                    return UserText.ClashDetection_Surface_BottomToBottom;
                case SurfaceType.BottomB_To_TopA:
                    return UserText.ClashDetection_Surface_BottomToTop;
            }

            Debug.LogError($"Unhandled option {singleOpt}");
            return "None";
        }

        /// <summary>
        /// Derived flag: true only when the popup is in edit mode and Geometries is selected; for
        /// example, Elements in edit mode gives false. It recomputes whenever edit mode or the
        /// tracked property changes.
        /// </summary>
        private class IgnoreClashesInSameElementsInteractable : EventedProperty<bool> {
            private bool isEditMode;
            private readonly EventedProperty<bool> isCollideAsFirstObjectValue;

            public IgnoreClashesInSameElementsInteractable(EventedProperty<bool> isCollideAsFirstObjectValue) {
                this.isCollideAsFirstObjectValue = isCollideAsFirstObjectValue;
                isCollideAsFirstObjectValue.SetHandlerAndRefresh(value => Refresh());
            }
            
            public void SetIsEditMode(bool value) {
                isEditMode = value;
                Refresh();
            }

            private void Refresh() {
                Value = isEditMode && !isCollideAsFirstObjectValue.Value;
            }
        }

        private void ClearVideoPlayerData() {
            view.VideoPlayer.Dispose();
        }
    }
}

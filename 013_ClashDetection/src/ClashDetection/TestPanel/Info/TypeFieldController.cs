/*
 * Supplies the clash test settings panel with a one-line caption for the test's clashing type and
 * opens the type popup for editing. GetViewData reads the rule from the test's revision
 * customization. It builds the caption from the test type and its tolerances formatted as lengths,
 * adding a surface caption for the directional types, and a missing rule gives the none text.
 * Editing goes through the singleton ClashingTypePopup, whose visibility the observer field
 * exposes to the base class, and a Done result is written back through ClashTestsManager.
 */
using System;
using Evvirel.Clashes;
using aux;
using static Evvirel.Clashes.ClashesAPI;
using vim;

namespace ClashDetection.TestPanel.Info
{
    public class TypeFieldController :
        BaseSingleEditFieldController<TypeEditableInfo.RefreshData, TypeEditableInfo>
    {
        /// <summary>
        /// Tracks whether the type popup is shown; the base class reads it through
        /// IsEditViewVisibleProp.
        /// </summary>
        PopupVisibilityObserver<ClashingTypePopup> isEditViewVisibleProp = new PopupVisibilityObserver<ClashingTypePopup>();

        public TypeFieldController(ClashTestDataWrapper data, Func<bool> accessChecker)
            : base(data, accessChecker, false)
        {
        }

        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

        protected override TypeEditableInfo GetView(ClashTestSettingsPanel view)
        {
            return view.typeInfo;
        }

        protected override TypeEditableInfo.RefreshData GetViewData()
        {
            // Maps the rule's surface pair to its caption. An unknown value logs an error and
            // returns an empty string, so the outer caption still formats.
            string getSurfaceCaption(SClashesTestRule testRule)
            {
                var surfaceType = testRule.SurfaceType;
                switch (surfaceType)
                {
                    case SurfaceType.TopToTop:
                        return UserText.ClashDetection_Surface_TopToTop;
                    case SurfaceType.TopToBottom:
                        return UserText.ClashDetection_Surface_TopToBottom;
                    case SurfaceType.BottomToTop:
                        return UserText.ClashDetection_Surface_BottomToTop;
                    case SurfaceType.BottomToBottom:
                        return UserText.ClashDetection_Surface_BottomToBottom;
                    default:
                        UnityEngine.Debug.LogError(string.Format("Can't get surface type. Value: {0}", surfaceType));
                        return "";
                }
            }

            string typeCaption;
            // A missing link anywhere in the chain yields null, which shows the none caption
            // instead of throwing.
            var typeData = clashTest.Data?.Revision?.Customization?.Rule;

            if (typeData == null) typeCaption = UserText.None;
            else
            {
                var rule = typeData.Value;
                var testType = rule.TestType.FromInt(TestTypeEnum.HardCollision);
                switch (testType)
                {
                    case TestTypeEnum.HardCollision:
                        typeCaption = UserText.ClashTestInfo_Type_HardCollision;
                        break;
                    // Single-value types use only Tolerance.x. The split types below format x and
                    // then y as two lengths, so SplitClearance fills the two slots of its XY
                    // format from Tolerance.x and Tolerance.y.
                    case TestTypeEnum.Clearance:
                        typeCaption = string.Format(UserText.ClashTestInfo_Type_ClearanceXFormat,
                            UnitsConverter.FormatLengthToString(rule.Tolerance.x, true));
                        break;
                    case TestTypeEnum.Tolerance:
                        typeCaption = string.Format(UserText.ClashTestInfo_Type_ToleranceXFormat,
                            UnitsConverter.FormatLengthToString(rule.Tolerance.x, true));
                        break;
                    case TestTypeEnum.SplitClearance:
                        typeCaption = string.Format(UserText.ClashTestInfo_Type_SplitClearanceXYFormat,
                            UnitsConverter.FormatLengthToString(rule.Tolerance.x, true),
                            UnitsConverter.FormatLengthToString(rule.Tolerance.y, true));
                        break;
                    case TestTypeEnum.SplitTolerance:
                        typeCaption = string.Format(UserText.ClashTestInfo_Type_SplitToleranceXYFormat,
                            UnitsConverter.FormatLengthToString(rule.Tolerance.x, true),
                            UnitsConverter.FormatLengthToString(rule.Tolerance.y, true));
                        break;
                    // Above and below share one format, filled with the direction label, then the
                    // surface caption, then the x tolerance.
                    case TestTypeEnum.DirectlyAbove:
                        typeCaption = string.Format(UserText.ClashTestInfo_Type_DirectlyAboveBelowFormat,
                            UserText.ClashDetection_ClashingType_DirectlyAbove,
                            getSurfaceCaption(rule),
                            UnitsConverter.FormatLengthToString(rule.Tolerance.x, true));
                        break;
                    case TestTypeEnum.DirectlyBelow:
                        typeCaption = string.Format(UserText.ClashTestInfo_Type_DirectlyAboveBelowFormat,
                            UserText.ClashDetection_ClashingType_DirectlyBelow,
                            getSurfaceCaption(rule),
                            UnitsConverter.FormatLengthToString(rule.Tolerance.x, true));
                        break;
                    // An unlisted test type logs an error and falls back to the none caption.
                    default:
                        UnityEngine.Debug.LogErrorFormat("unknown TestTypeEnum {0}", testType);
                        typeCaption = UserText.None;
                        break;
                }
            }
            return new TypeEditableInfo.RefreshData
            {
                typeCaption = typeCaption,
                baseData = GetBaseData()
            };
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            // hasAccess is passed on to the popup together with the test and the completion
            // handler.
            ClashingTypePopup.Instance.Open(clashTest, hasAccess, ClashTestPopup_OnDone);
        }

        void ClashTestPopup_OnDone(ClashingTypePopup.Result result)
        {
            // Only a Done result writes the popup's rule back; any other result leaves the test
            // unchanged.
            if (result.Type == ClashingTypePopup.eResultType.Done)
                ClashTestsManager.Instance.SetClashTestClashingType(clashTest.Data, result.Rule, true);
        }
    }
}

/*
 * Shows how many ignore rules are active for one clash test and opens the ignore clashes popup for
 * editing. The count is the number of enabled flags in the test's Rule, plus, for each ignore
 * rule, either its number of search sets for selection-based types or 1 for any other type. An Ok
 * result writes the popup data through ClashTestsManager. The warning caption is delegated to
 * CDStateHelper with internalOnly set.
 */
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Linq;
using static ralveto.Project.Props5.Search;

namespace ClashDetection.TestPanel.Info
{
    public class IgnoreClashesFieldController : BaseSingleEditFieldController<IgnoreClashesEditableInfo.RefreshData, IgnoreClashesEditableInfo>
    {
        /// <summary>
        /// Each read of this property creates a new observer for the ignore clashes popup.
        /// </summary>
        protected override IGetEventedProperty<bool> IsEditViewVisibleProp => new PopupVisibilityObserver<IgnoreClashesPopup>();

        public IgnoreClashesFieldController(ClashTestDataWrapper data, Func<bool> accessChecker)
            : base(data, accessChecker, false)
        {
        }

        protected override IgnoreClashesEditableInfo GetView(ClashTestSettingsPanel view) => view.ignoreClashesInfo;

        protected override IgnoreClashesEditableInfo.RefreshData GetViewData()
        {
            int countOfTrue(bool[] array) => array.Count(v => v);
            int totalCount = 0;
            // Data is dereferenced without a null check, so every test must have data. A missing
            // revision or customization only leaves the rules null.
            var ignoreRules = clashTest.Data.Revision?.Customization?.IgnoreRules;
            {
                var rule = clashTest.Data.Revision?.Customization?.Rule;
                if (rule != null)
                {
                    var r = rule.Value;
                    // Each true flag adds one. For example, IgnoreDublicates and NotCollideRooms
                    // set to true add 2.
                    totalCount += countOfTrue(new[] {
                            r.IgnoreDublicates,
                            r.NotCollideInSameModel,
                            r.NotCollideRooms,
                            r.NotCollideZones,
                            r.NotCollideAreas,
                            r.NotCollideSpaces,
                        });
                }
            }

            if (ignoreRules?.Count > 0)
            {
                foreach (var rule in ignoreRules)
                {
                    var ruleType = (IgnoreRuleType)rule.RuleType;
                    // Selection-based rules count one per search set. For example,
                    // BETWEEN_SELECTIONS with 3 sets adds 3, and null SearchSets adds 0.
                    if (ruleType == IgnoreRuleType.INTERNAL_SELECTION || ruleType == IgnoreRuleType.EXTERNAL_SELECTION || ruleType == IgnoreRuleType.BETWEEN_SELECTIONS)
                    {
                        totalCount += rule.SearchSets?.Count ?? 0;
                    } else
                    {
                        totalCount++;
                    }
                }
            }

            return new IgnoreClashesEditableInfo.RefreshData
            {
                baseData = GetBaseData(),
                Caption = string.Format(aux.UserText.ClashTestInfo_XActiveIgnoreRules, totalCount)
            };
        }

        protected override string GetWarningCaption()
        {
            bool internalOnly = true;
            // Revision and Customization are dereferenced directly here, so both must be present
            // when the warning is requested.
            return aux.CDStateHelper.GetIgnoreClashesSearchSetWarningCaption(clashTest.Data.Revision.Customization.IgnoreRules, internalOnly);
        }

        protected override void TryOpenEditView(bool hasAccess)
        {
            aux.Singleton<IgnoreClashesPopup>.Instance.Open(clashTest, delegate (IgnoreClashesPopup.ResultData result)
            {
                // Only an Ok result writes. Any other result leaves the test's ignore data
                // unchanged.
                if (result.Type == IgnoreClashesPopup.eResultType.Ok)
                {
                    ClashTestsManager.Instance.SetClashTestIgnoreClashesData(clashTest.Data, result.Data);
                }
            }, hasAccess);
        }
    }
}

/*
 * Builds a confirmation popup shown before clash tests are synced with an issue tracker. It fills
 * summary lines, radio captions and the OK label from the selected tests, then waits for OK or
 * cancel. Both Open methods store the callback and reset the radio group to its first option, and
 * the close handlers report (confirmed, reviewedOnly). Open builds its summary from
 * SyncPreviewData counts, while OpenForRunAndSync only counts tests whose automation does not sync
 * all clashes and shows no summary lines. The view class holds the serialized UI references that
 * both methods write to.
 */
using aux;
using ClashDetection.GroupingPopupComponents;
using ClashDetection.GroupingPopupComponents.SelectionAB;
using Evvirel.Clashes;
using System;
using System.Collections.Generic;
using vim;
using ralveto;

using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class ClashTestsSyncPreviewPopup : PopupBase
    {
        protected override PopupBaseView baseView => view;

        [SerializeField] private ClashTestsSyncPreviewPopupView view;

        /// <summary>
        /// Set by the Open methods and cleared by either close handler before it is invoked. The
        /// tuple is (confirmed, sync reviewed only).
        /// </summary>
        private Action<(bool, bool)> callback;

        /// <summary>
        /// No summary lines are added here, so lineIndex stays 0 and the loop below hides every
        /// line. The reviewed/all choice appears only when at least one test lacks
        /// IsSyncAllClashes. For example, 3 tests with 1 such test give a caption count of 1 and
        /// the OK label "Sync 3 clash test(s)".
        /// </summary>
        public void OpenForRunAndSync(List<ClashesAPI.IClashesTest> clashTests, Action<(bool, bool)> syncCB)
        {
            this.callback = syncCB;
            view.RadioGroup.Select(0);
            SetIsActive(true);
            bool test = false;
            int lineIndex = 0;
            view.topHeaderText.text = UserText.GetLocalizedString("Run and sync");
            view.headerText.text = UserText.GetLocalizedString("Clashes are going to be detected and synced with issue tracker");
            string reviewed = "\"" + UserText.GetLocalizedString("Reviewed") + "\"";
            string notReviewed = "\"" + UserText.GetLocalizedString("Not reviewed") + "\"";

            var processingNotAutomatedTests = ListUtil.Count(clashTests, t => !t.Revision.Customization.IssueAutomation.IsSyncAllClashes);
            if (processingNotAutomatedTests > 0)
            {
                test = true;
                view.SyncRewiewedRadioButton.SetCaption(string.Format(UserText.GetLocalizedString("{0} clashes only"), reviewed));

                view.SyncAllRadioButton.SetCaption(string.Format(UserText.GetLocalizedString("{0} and {1} clashes"), reviewed, notReviewed));
            }
            // The caption is written even when the radio group stays hidden, in which case its
            // count is zero.
            view.radioButtonsCaption.text = string.Format(UserText.GetLocalizedString("Create new issues in {0} non-automated clash tests for"), processingNotAutomatedTests);
            ToggleRadiogroup(test);
            
            for (int i = lineIndex; i < view.lines.Count; i++)
            {
                view.lines[i].gameObject.SetActive(false);
            }
			view.ButtonOkText.text = string.Format(UserText.GetLocalizedString("Sync {0} clash test(s)"), clashTests.Count);
		}

        /// <summary>
        /// Aggregates the per-test stats, then picks one of three layouts: a mix of automated and
        /// non-automated tests, no automated tests, or all tests automated. Lines are appended in
        /// order through AddLine, and any line elements left unused are hidden afterward.
        /// </summary>
        public void Open(List<ClashesAPI.SyncPreviewData> stats, Action<(bool userResponse, bool onlyApproved)> syncCB)
        {
            this.callback = syncCB;
            view.RadioGroup.Select(0);
            SetIsActive(true);

            view.topHeaderText.text = UserText.GetLocalizedString("Sync");
            view.headerText.text = UserText.GetLocalizedString("Syncing clash test(s) to issue tracker will");
            bool test;
            string reviewed = "\"" + UserText.GetLocalizedString("Reviewed") + "\"";
            string notReviewed = "\"" + UserText.GetLocalizedString("Not reviewed") + "\"";

            long issuesToCloseCount = 0;
            int testsWithIssuesToClose = 0;
            long issuesToReopenCount = 0;
            int testsWithIssuesToReopen = 0;
            long newNonAutomatedIssues_onlyReviewed = 0;
            int newNonAutomatedTests_onlyReviewed = 0;
            long newNonAutomatedIssues_all = 0;
            int newNonAutomatedTests_all = 0;
            long newAutomatedIssues = 0;
            int newAutomatedTests = 0;
            int processingAutomatedTests = 0;
            int processingNotAutomatedTests = 0;
            string eAutomationType;

            // Totals and test counters grow only when a test's value is positive. Tests with
            // issuesToClose of 3 and 2 give "Close 5 issues in 2 tests", while a test with 0 adds
            // to neither.
            foreach (var s in stats)
            {
                if (s.issuesToClose > 0)
                {
                    issuesToCloseCount += s.issuesToClose;
                    testsWithIssuesToClose++;
                }

                if (s.issuesToReopen > 0)
                {
                    issuesToReopenCount += s.issuesToReopen;
                    testsWithIssuesToReopen++;
                }

                if (!s.isAutomated)
                {
                    // Every non-automated test is counted here, even one that adds no new issues.
                    // So processingNotAutomatedTests can exceed both newNonAutomatedTests
                    // counters.
                    processingNotAutomatedTests++;
                    if (s.WhenManualNewIssues_ReviewedOnly > 0)
                    {
                        newNonAutomatedIssues_onlyReviewed += s.WhenManualNewIssues_ReviewedOnly;
                        newNonAutomatedTests_onlyReviewed++;
                    }
					if (s.WhenManualNewIssues_All > 0)
					{
						newNonAutomatedIssues_all += s.WhenManualNewIssues_All;
						newNonAutomatedTests_all++;
					}
                }
                else
                {
					processingAutomatedTests++;
					if (s.WhenAutomatedNewIssues > 0)
                    {
                        newAutomatedIssues += s.WhenAutomatedNewIssues;
                        newAutomatedTests++;
                    }
                }
            }

            int lineIndex = 0;
            // TrueForAll is true for an empty list. So empty stats take the all-automated branch
            // and show its no-issues line.
            var allTestsAutomated = stats.TrueForAll(t => t.isAutomated);
            var applyingAutomationToManualTest = stats.Exists(t => t.isAutomated && t.hasAdvancedIssueAutomation);
            var applyingAutomationToAtomaticTest = stats.Exists(t => !t.isAutomated && t.hasAdvancedIssueAutomation);

            void AddClosedIssuesLine()
            {
	            if (issuesToCloseCount > 0)
	            {
		            AddLine(string.Format(UserText.GetLocalizedString("Close {0} issues in {1} tests"), issuesToCloseCount, testsWithIssuesToClose));
	            }
            }

            void AddReopenIssuesLine()
            {
	            if (issuesToReopenCount > 0)
	            {
		            AddLine(string.Format(UserText.GetLocalizedString("Reopen {0} issues in {1} tests"), issuesToReopenCount, testsWithIssuesToReopen));
	            }
            }

            void AddDefaultLines()
            {
	            AddLine(UserText.GetLocalizedString("Update statuses of issues sub-clashes"));
	            AddLine(UserText.GetLocalizedString("Update screenshots of existing issues (as per settings)"));
            }

            // Writes to the next free line element and advances lineIndex. Once the view's lines
            // are used up, further text is dropped and only an error is logged.
            void AddLine(string str)
            {
	            if (ListUtil.IsIndexInRange(view.lines, lineIndex))
	            {
		            view.lines[lineIndex].text = str;
		            view.lines[lineIndex].gameObject.SetActive(true);
		            lineIndex++;
		            return;
	            }
	            Debug.LogError("Exception not enough line elements");
            }

            // Sets the default radio caption. The mixed branch may replace it below with wording
            // that includes the non-automated test count.
            if (applyingAutomationToAtomaticTest)
	            eAutomationType = UserText.GetLocalizedString("Apply issue automation to");
            else
	            eAutomationType = UserText.GetLocalizedString("Create new issues for");

            if (!allTestsAutomated)
            {
	            // In a mixed selection, automated and non-automated tests get separate lines. The
	            // radio group is shown only if non-automated tests would create new issues.
	            if (stats.Exists(t => t.isAutomated))
	            {
		            AddClosedIssuesLine();
		            AddReopenIssuesLine();
		            AddDefaultLines();
		            if (newAutomatedIssues > 0)
		            {
			            if (!applyingAutomationToManualTest)
			            {
				            AddLine(string.Format(UserText.GetLocalizedString("Create {0} new issues in {1} automated tests"), newAutomatedIssues, newAutomatedTests));
			            }
			            else
			            {
				            AddLine(string.Format(UserText.GetLocalizedString("Apply issue automation to {0} clashes in {1} automated tests"), newAutomatedIssues, newAutomatedTests));
			            }
		            }
		            else
		            {
			            AddLine(string.Format(UserText.GetLocalizedString("No new issues will be created in {0} automated tests"), processingAutomatedTests));
		            }

		            if (newNonAutomatedIssues_onlyReviewed > 0 || newNonAutomatedIssues_all > 0)
		            {
			            if (!applyingAutomationToAtomaticTest)
				            eAutomationType = string.Format(UserText.GetLocalizedString("Create new issues in {0} clash tests for"), processingNotAutomatedTests);
			            else
				            eAutomationType = string.Format(UserText.GetLocalizedString("Apply issue automation in {0} clash tests for"), processingNotAutomatedTests);

			            string l1_str;
			            // When no reviewed clash would create an issue, the first option still
			            // shows, captioned with the none text. The second option carries the
			            // all-clashes total.
			            if (newNonAutomatedIssues_onlyReviewed > 0)
			            {
				            l1_str = string.Format(UserText.ClashDetectionSync_ReviewedClashes, reviewed, newNonAutomatedIssues_onlyReviewed, newNonAutomatedTests_onlyReviewed);
			            }
			            else
			            {
				            l1_str = string.Format(UserText.ClashDetectionSync_NoneClashes, reviewed);
			            }
			            var l2_str = string.Format(UserText.ClashDetectionSync_ReviewedAndNotReviewedClashes, reviewed, notReviewed, newNonAutomatedIssues_all, newNonAutomatedTests_all);
			            view.SyncRewiewedRadioButton.SetCaption(l1_str);
			            view.SyncAllRadioButton.SetCaption(l2_str);
			            test = true;
		            }
		            else
		            {
			            AddLine(string.Format(UserText.GetLocalizedString("No new issues will be created in {0} non-automated tests"), processingNotAutomatedTests));
			            test = false;
		            }
	            }
	            else
	            {
		            // With no automated tests, only the non-automated figures decide the lines and
		            // whether the radio group shows.
		            AddClosedIssuesLine();
		            AddReopenIssuesLine();
		            AddDefaultLines();
		            if (newNonAutomatedIssues_onlyReviewed > 0 || newNonAutomatedIssues_all > 0)
		            {
			            string l1_str;
			            if (newNonAutomatedIssues_onlyReviewed > 0)
			            {
				            l1_str = string.Format(UserText.ClashDetectionSync_ReviewedClashes, reviewed, newNonAutomatedIssues_onlyReviewed, newNonAutomatedTests_onlyReviewed);
			            }
			            else
			            {
				            l1_str = string.Format(UserText.ClashDetectionSync_NoneClashes, reviewed);
			            }
			            var l2_str = string.Format(UserText.ClashDetectionSync_ReviewedAndNotReviewedClashes, reviewed, notReviewed, newNonAutomatedIssues_all, newNonAutomatedTests_all);
			            view.SyncRewiewedRadioButton.SetCaption(l1_str);
			            view.SyncAllRadioButton.SetCaption(l2_str);
			            test = true;
		            }
		            else
		            {
			            AddLine(UserText.ClashDetectionSync_NoIssuesWillBeCreated);
			            test = false;
		            }
	            }
            }
            else
            {
	            // When every test is automated there is no reviewed/all choice, so the radio group
	            // stays hidden.
	            test = false;
	            AddClosedIssuesLine();
	            AddReopenIssuesLine();
	            AddDefaultLines();
	            if (newAutomatedIssues > 0)
	            {
		            if (!applyingAutomationToManualTest)
		            {
			            AddLine(string.Format(UserText.GetLocalizedString("Create {0} new issues in {1} tests"), newAutomatedIssues, newAutomatedTests));
		            }
		            else
		            {
			            AddLine(string.Format(UserText.GetLocalizedString("Apply issue automation to {0} clashes in {1} tests"), newAutomatedIssues, newAutomatedTests));
		            }
	            }
	            else
	            {
		            AddLine(UserText.ClashDetectionSync_NoIssuesWillBeCreated);
	            }
            }
            view.radioButtonsCaption.text = eAutomationType;
            ToggleRadiogroup(test);
			// Hides line elements that a previous opening filled but this call did not.
			for (int i = lineIndex; i < view.lines.Count; i++)
            {
                view.lines[i].gameObject.SetActive(false);
            }
            
            view.ButtonOkText.text = string.Format(UserText.GetLocalizedString("Sync {0} clash test(s)"), stats.Count);
        }

        /// <summary>
        /// Shows or hides all elements of the reviewed/all choice together.
        /// </summary>
        private void ToggleRadiogroup(bool value)
        {
            view.NewIssueElements.ForEach(e => e.gameObject.SetActive(value));
        }

        protected override void OnCloseWithCancelHandler()
        {
            // The callback is taken and cleared and the popup hidden first, so that any reopen
            // started from it stays shown and keeps its new callback.
            var cb = callback;
            callback = null;
            SetIsActive(false);
            cb?.Invoke((false, false));
        }

        protected override void OnCloseWithOkHandler()
        {
            var cb = callback;
            callback = null;
            // Value 0 is the option both Open methods select on opening, and it means reviewed
            // clashes only. Any other value means reviewed and not reviewed clashes.
            bool syncReviewedOnly = view.RadioGroup.Value == 0;
            SetIsActive(false);
            cb?.Invoke((true, syncReviewedOnly));
        }
    }
    
    /// <summary>
    /// Holds the serialized references the popup writes to. The lines list is a fixed pool of text
    /// elements, and its count limits how many summary lines Open can show.
    /// </summary>
    public class ClashTestsSyncPreviewPopupView : PopupBaseView
    {
        public Text topHeaderText;
        public Text headerText;
        public List<Text> lines;
        public List<GameObject> NewIssueElements;
        public Text radioButtonsCaption;
        public ClashDetection.ClashIssueViewSettings.RadioGroup RadioGroup;
		public RadioGroupButton SyncRewiewedRadioButton;
        public RadioGroupButton SyncAllRadioButton;
        public Text ButtonOkText;
    }
}

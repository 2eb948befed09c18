/*
 * Builds the display data for the issue automation field of a single clash test. The automation is
 * read from the test's revision customization; when it is missing or empty, only the base data is
 * returned. Otherwise the code tells simple from advanced automation and turns stamp
 * abbreviations, user emails, deadlines, priorities, watchers and tags into captions and counts.
 * The warning caption gathers per-category warnings, one per line. Editing opens the
 * IssueAutomationPopup, and a PopupVisibilityObserver tracks whether it is visible instead of this
 * controller setting the flag itself.
 */
using Evvirel.Clashes;
using System.Collections.Generic;
using vim;
using static Date.DateDataHelper;
using static Date.DateDataHelper;

namespace ClashDetection.TestPanel.Info
{
	public class IssueAutomationFieldController : BaseSingleEditFieldController<IssueAutomationEditableInfo.RefreshData, IssueAutomationEditableInfo>
	{
		/// <summary>
		/// Visibility follows the popup itself, so the controller never writes this value, unlike
		/// LabelsFieldController, which sets its own property.
		/// </summary>
		private PopupVisibilityObserver<ClashDetection.IssueAutomation.IssueAutomationPopup> isEditViewVisibleProp = new PopupVisibilityObserver<ClashDetection.IssueAutomation.IssueAutomationPopup>();
		protected override IGetEventedProperty<bool> IsEditViewVisibleProp => isEditViewVisibleProp;

		public IssueAutomationFieldController(ClashTestDataWrapper data, System.Func<bool> accessChecker) : base(data, accessChecker, false)
		{

		}

		protected override IssueAutomationEditableInfo GetView(ClashTestSettingsPanel view)
		{
			return view.automationInfo;
		}

		protected override IssueAutomationEditableInfo.RefreshData GetViewData()
		{
			ClashTestFieldEditableInfo.RefreshData baseData = GetBaseData();
			// Any missing link in the chain yields null, which is handled the same way as an empty
			// automation.
			SClashesTestIssueAutomation? automationOpt = clashTest.Data?.Revision?.Customization?.IssueAutomation;
			if (automationOpt == null || ClashDetection.IssueAutomation.IssueAutomationHelper.IsEmptyAutomation(automationOpt.Value))
			{
				// No automation
				return new IssueAutomationEditableInfo.RefreshData()
				{
					baseData = baseData,
				};
			}
			SClashesTestIssueAutomation automation = automationOpt.Value;
			string typeCaption;
			string stampCaptions;
			string assigneesCaption;
			string deadlinesCaption;
			string prioritiesCaption;
			string watchersCaption;
			string tagsCaption;
			int stampsCount;
			int assigneesCount;
			int deadlinesCount;
			int prioritiesCount;
			int watchersCount;
			int tagsCount;
			// A simple automation yields at most one stamp, assignee, deadline and priority, so
			// those counts are 0 or 1; watchers and tags are lists and count their elements.
			if (ClashDetection.IssueAutomation.IssueAutomationHelper.IsSimpleAutomation(automation))
			{
				// Simple automation
				typeCaption = aux.UserText.ClashTestInfo_IssueAutomation_TypeSimple;

				string stampAbr = ClashDetection.IssueAutomation.IssueAutomationHelper.GetSimpleAutomationStampAbbr(automation);
				// An abbreviation that matches no known stamp is shown as the raw abbreviation.
				stampCaptions = GetStampCaption(stampAbr);
				stampsCount = string.IsNullOrEmpty(stampAbr) ? 0 : 1;

				string assignee = ClashDetection.IssueAutomation.IssueAutomationHelper.GetSimpleAutomationAssigneeEmail(automation);
				assigneesCaption = GetUserCaption(assignee);
				assigneesCount = string.IsNullOrEmpty(assignee) ? 0 : 1;

				var deadline = ClashDetection.IssueAutomation.IssueAutomationHelper.GetSimpleAutomationDeadline(automation);
				deadlinesCaption = GetDeadlineCaption(deadline);
				deadlinesCount = deadline == null ? 0 : 1;

				var priorityOpt = ClashDetection.IssueAutomation.IssueAutomationHelper.GetSimpleAutomationPriority(automation);
				prioritiesCaption = GetPriorityCaption(priorityOpt);
				prioritiesCount = priorityOpt == null ? 0 : 1;

				var watchers = ClashDetection.IssueAutomation.IssueAutomationHelper.GetSimpleAutomationWatchersEmailsMerged(automation);
				// A null watcher list gives a count of 0; each email is shown as the account's
				// user name.
				watchersCaption = aux.ListUtil.FormStringGeneric(watchers, null, str => GetUserCaption(str));
				watchersCount = watchers == null ? 0 : watchers.Count;

				var tags = ClashDetection.IssueAutomation.IssueAutomationHelper.GetSimpleAutomationTagsMerged(automation);
				tagsCaption = aux.ListUtil.FormString(tags);
				tagsCount = tags == null ? 0 : tags.Count;
			}
			else
			{
				// Advanced automation
				typeCaption = aux.UserText.ClashTestInfo_IssueAutomation_TypeAdvanced;

				// In advanced mode every category comes as a merged list from the helper; each
				// count is the list size, or 0 when the list is null.
				var stampAbrs = ClashDetection.IssueAutomation.IssueAutomationHelper.GetAdvancedAutomationStampAbbrsMerged(automation);
				stampCaptions = aux.ListUtil.FormStringGeneric(stampAbrs, null, str => GetStampCaption(str));
				stampsCount = stampAbrs == null ? 0 : stampAbrs.Count;

				var assignees = ClashDetection.IssueAutomation.IssueAutomationHelper.GetAdvancedAutomationAssigneeEmailsMerged(automation);
				assigneesCaption = aux.ListUtil.FormStringGeneric(assignees, null, str => GetUserCaption(str));
				assigneesCount = assignees == null ? 0 : assignees.Count;

				var deadlines = ClashDetection.IssueAutomation.IssueAutomationHelper.GetAdvancedAutomationDeadlinesMerged(automation);
				deadlinesCaption = aux.ListUtil.FormStringGeneric(deadlines, null, d => GetDeadlineCaption(d));
				deadlinesCount = deadlines == null ? 0 : deadlines.Count;

				var prioritiesOpt = ClashDetection.IssueAutomation.IssueAutomationHelper.GetAdvancedAutomationPrioritiesMerged(automation);
				prioritiesCaption = aux.ListUtil.FormStringGeneric(prioritiesOpt, null, p => GetPriorityCaption(p));
				prioritiesCount = prioritiesOpt == null ? 0 : prioritiesOpt.Count;

				var watchers = ClashDetection.IssueAutomation.IssueAutomationHelper.GetAdvancedAutomationWatcherEmailsMerged(automation);
				watchersCaption = aux.ListUtil.FormStringGeneric(watchers, null, str => GetUserCaption(str));
				watchersCount = watchers == null ? 0 : watchers.Count;

				var tags = ClashDetection.IssueAutomation.IssueAutomationHelper.GetAdvancedAutomationTagsMerged(automation);
				tagsCaption = aux.ListUtil.FormString(tags);
				tagsCount = tags == null ? 0 : tags.Count;
			}
			return new IssueAutomationEditableInfo.RefreshData()
			{
				baseData = baseData,
				typeCaption = typeCaption,
				stampCaptions = stampCaptions,
				assigneesCaption = assigneesCaption,
				deadlinesCaption = deadlinesCaption,
				prioritiesCaption = prioritiesCaption,
				watchersCaption = watchersCaption,
				tagsCaption = tagsCaption,
				stampsCount = stampsCount,
				assigneesCount = assigneesCount,
				deadlinesCount = deadlinesCount,
				prioritiesCount = prioritiesCount,
				watchersCount = watchersCount,
				tagsCount = tagsCount,
			};
		}

		private string GetStampCaption(string stampAbr)
		{
			// A null or empty abbreviation skips the lookup. If the lookup finds no stamp, the
			// abbreviation itself is returned, so null stays null and an unknown abbreviation is
			// displayed unchanged.
			StampType stampType = string.IsNullOrEmpty(stampAbr) ? null : aux.LSingleton<Stamps>.Instance.GetStampByABR(stampAbr);
			return stampType != null ? StampsHelper.GetUICaption(stampType) : stampAbr;
		}

		private string GetDeadlineCaption(Date.DerivativeDateData deadline)
		{
			// A null deadline yields a null caption.
			return deadline == null ? null : deadline.GetCaption();
		}

		private string GetUserCaption(string email)
		{
			// Only null is short-circuited; an empty email is still passed to GetUserName.
			return email == null ? null : aux.Singleton<services.AccountController>.Instance.GetUserName(email);
		}

		private string GetPriorityCaption(RefNullable<vim.Marker.PriorityEnum> priority)
		{
			// The priority value indexes MarkersHelper.priorities to get the localization key for
			// its caption.
			return priority == null ? null : aux.UserText.GetLocalizedString(MarkersHelper.priorities[priority.Value].localizationKey);
		}

		protected override void TryOpenEditView(bool hasAccess)
		{
			// The popup opens even without access; the access flag is only passed on to it,
			// inverted.
			aux.Singleton<ClashDetection.IssueAutomation.IssueAutomationPopup>.Instance.ShowAsPopup(clashTest, !hasAccess);
		}

		protected override string GetWarningCaption()
		{
			// Uses the same missing-or-empty test as GetViewData, and returns null to mean there
			// is no warning.
			SClashesTestIssueAutomation? automationOpt = clashTest.Data?.Revision?.Customization?.IssueAutomation;
			if (automationOpt == null || ClashDetection.IssueAutomation.IssueAutomationHelper.IsEmptyAutomation(automationOpt.Value))
			{
				// No automation
				return null;
			}
			// The list is created only when the first warning appears, so it stays null when no
			// check reports anything.
			List<string> warningCaptions = null;
			SClashesTestIssueAutomation automation = automationOpt.Value;
			if (ClashDetection.IssueAutomation.IssueAutomationHelper.IsSimpleAutomation(automation))
			{
				// Simple automation
				var (hasStampWarning, stampWarning) = aux.CDStateHelper.GetSimpleAutomationStampWarning(automation);
				if (hasStampWarning)
				{
					if (warningCaptions == null)
					{
						warningCaptions = new List<string>();
					}
					warningCaptions.Add(stampWarning);
				}
				var (hasAssigneeWarning, assigneeWarning) = aux.CDStateHelper.GetSimpleAutomationAssigneeWarning(automation);
				if (hasAssigneeWarning)
				{
					if (warningCaptions == null)
					{
						warningCaptions = new List<string>();
					}
					warningCaptions.Add(assigneeWarning);
				}
				var (hasWatchersWarning, watchersWarning) = aux.CDStateHelper.GetSimpleAutomationWatchersWarning(automation);
				if (hasWatchersWarning)
				{
					if (warningCaptions == null)
					{
						warningCaptions = new List<string>();
					}
					warningCaptions.Add(watchersWarning);
				}
			}
			else
			{
				// Advanced automation
				string searchsetsWarning = aux.CDStateHelper.GetAdvancedAutomationSearchsetsWarning(automation, true);
				if (!string.IsNullOrEmpty(searchsetsWarning))
				{
					warningCaptions = new List<string>() { searchsetsWarning };
				}
				string stampsWarning = aux.CDStateHelper.GetAdvancedAutomationStampsWarning(automation);
				if (!string.IsNullOrEmpty(stampsWarning))
				{
					if (warningCaptions == null)
					{
						warningCaptions = new List<string>();
					}
					warningCaptions.Add(stampsWarning);
				}
				string assigneesWarning = aux.CDStateHelper.GetAdvancedAutomationAssigneesWarning(automation);
				if (!string.IsNullOrEmpty(assigneesWarning))
				{
					if (warningCaptions == null)
					{
						warningCaptions = new List<string>();
					}
					warningCaptions.Add(assigneesWarning);
				}
				string watchersWarning = aux.CDStateHelper.GetAdvancedAutomationWatchersWarning(automation);
				if (!string.IsNullOrEmpty(watchersWarning))
				{
					if (warningCaptions == null)
					{
						warningCaptions = new List<string>();
					}
					warningCaptions.Add(watchersWarning);
				}
			}
			// Warnings are joined with newlines in check order: stamp, assignee and watchers for
			// simple automation; search sets, stamps, assignees and watchers for advanced
			// automation.
			return aux.ListUtil.FormStringGeneric(warningCaptions, "\n");
		}
	}
}

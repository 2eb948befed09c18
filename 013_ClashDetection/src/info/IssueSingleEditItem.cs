/*
 * Builds the ordered list of info fields for editing one issue, or one clash inside it, and
 * forwards events to them. The constructor picks fields by case. A clash pair gets only the clash
 * field, while a plain issue gets title, id, status, people, tag and similar fields, plus stamp
 * and RFI fields when they apply. Both cases end with a clash number field, added only when the
 * marker has an rclash, and the location lists. View, RefreshFieldsAccessibility and
 * HandleFieldChanged fan out over the fields in list order. Comment, read and attachment events go
 * to the single id or attachment field kept aside.
 */
using System;
using System.Collections.Generic;
using static vim.Marker;
using static Markers2;

namespace info
{
	public class IssueSingleEditItem : ISingleEditItem, IRespondToIssueProcoreTagsTeamsChanges, IRespondToIssueProcoreChangeRequest, IRespondToIssueTagsTeamChanges, IRespondToIssueFieldChange
	{
		public List<ISingleInfoField> infoFields { get; private set; }

		public string Id { get; private set; }
		public ClashPair? clashId { get; private set; }

		/// <summary>
		/// Only fields added through AddIssueInfo land here. Fields added with AddInfo, such as the
		/// photo, RFI status and created fields, never receive field-change notifications.
		/// </summary>
		private List<IRespondToIssueFieldChange> issueChangeHandlers = new List<IRespondToIssueFieldChange>();

		private IssueIdSingleInfo idInfoItem;
		private ProcoreAttachmentSingleInfo procoreAttachInfoItem;

		public IssueSingleEditItem(MarkerComponent issue, ClashPair? clashId, Action photoTakeAction)
		{
			this.Id = issue.GuidString;
			this.clashId = clashId;
			this.infoFields = new List<ISingleInfoField>();
			// In the clash case idInfoItem and procoreAttachInfoItem stay null, and the
			// null-conditional forwards at the end of the class rely on that.
			if (clashId != null) {
				AddIssueInfo(new IssueClashSingleInfo(issue, clashId.Value));
			} else {
				AddIssueInfo(new IssueTitleSingleInfo(issue));
				idInfoItem = new IssueIdSingleInfo(issue);
				AddIssueInfo(idInfoItem);

				if (photoTakeAction != null)
				{
					AddInfo(new AttachPhotoInfo(photoTakeAction));
				}

				if (StampsHelper.IsStamp(issue.data))
				{
					AddIssueInfo(new StampInstanceColorSingleEditableInfo(issue));
					AddIssueInfo(new StampInstanceAbrSingleEditableInfo(issue));
				}

				if (ProcoreHelper.IsRFIIntegrationActive && ProcoreHelper.IsProcore(issue.data))
				{

					if (ProcoreHelper.IsProcoreRFI(issue.data))
					{
						AddInfo(new RFIResultedInSingleInfo(issue));
					}
					AddInfo(new ProcoreStatusSingleInfo(issue));
				}

				AddIssueInfo(new IssueStatusSingleInfo(issue));
				AddIssueInfo(new IssuePrioritySingleInfo(issue));
				AddIssueInfo(new IssueDeadlineSingleInfo(issue));
				AddInfo(new IssueCreatedSingleInfo(issue));
				AddIssueInfo(new IssueAssigneeSingleInfo(issue));
				AddIssueInfo(new IssueReporterSingleInfo(issue));
				AddIssueInfo(new IssueIsPublicSingleInfo(issue));
				AddIssueInfo(new IssueIAmWatchingSingleInfo(issue));
				AddIssueInfo(new IssueWatchersSingleEditableInfo(issue));
				AddIssueInfo(new IssueTagsSingleEditableInfo(issue));

				this.procoreAttachInfoItem = new ProcoreAttachmentSingleInfo(issue);
				AddIssueInfo(this.procoreAttachInfoItem);
			}

			if (issue.data.rclash != null) {
				// ClashNumberInfo gets the clash index when a specific clash is being edited, and
				// null otherwise.
				if (clashId.HasValue) AddIssueInfo(new ClashNumberInfo(issue, clashId.Value.index));
				else AddIssueInfo(new ClashNumberInfo(issue, null));
			}

			AddIssueInfo(new IssueLevelListSingleInfo(issue, clashId));
			AddIssueInfo(new IssueGridListSingleInfo(issue, clashId));
			AddIssueInfo(new IssueRoomListSingleInfo(issue, clashId));
			AddIssueInfo(new IssueSpaceListSingleInfo(issue, clashId));
			AddIssueInfo(new IssueAreaListSingleInfo(issue, clashId));
			AddIssueInfo(new IssueZoneListSingleInfo(issue, clashId));
		}

		public void View(MarkerInfoGuiElements ge)
		{
			foreach (var info in infoFields)
				info.View(ge);
		}

		/// <summary>
		/// The constraint guarantees that every field registered for change notifications is also
		/// shown. The order of Add calls is the order in which View and RefreshFieldsAccessibility
		/// visit the fields.
		/// </summary>
		private void AddIssueInfo<T>(T info) where T : ISingleInfoField, IRespondToIssueFieldChange
		{
			AddInfo(info);
			issueChangeHandlers.Add(info);
		}

		private void AddInfo(ISingleInfoField info)
		{
			this.infoFields.Add(info);
		}

		public void RefreshFieldsAccessibility()
		{
			foreach (var info in infoFields)
				info.RefreshAccessibility();
		}

		public void HandleFieldChanged(List<IssueChange> changes)
		{
			issueChangeHandlers.ForEach(handler => handler.HandleFieldChanged(changes));
		}

		public void HandleMarkerCommentsAdded(MarkerComponent marker)
		{
			idInfoItem?.HandleMarkerCommentsAdded(marker);
		}
		public void HandleCommentsReaded(MarkerComponent comp)
		{
			idInfoItem?.HandleCommentsReaded(comp);
		}
		public void HandleMarkerReaded(MarkerComponent comp)
		{
			idInfoItem?.HandleMarkerReaded(comp);
		}

		public void HandleProcoreAttachStateRequestedToChange(MarkerComponent marker)
		{
			procoreAttachInfoItem?.HandleProcoreAttachStateRequestedToChange(marker);
		}

		public void HandleProcoreAttachStateFailedToChange(MarkerComponent marker, amazon.lib.ResultInfo result)
		{
			procoreAttachInfoItem?.HandleProcoreAttachStateFailedToChange(marker, result);
		}
	}
}

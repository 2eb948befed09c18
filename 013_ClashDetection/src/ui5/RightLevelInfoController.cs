/*
 * Shows the access rights held by one project team member and lets them be reassigned through a
 * dropdown. Assigning User runs the handler registered in Initialize, which looks up the member's
 * descriptor by AccessRoleId; a changed descriptor refreshes the dropdown's choices and queues a
 * download of the full RightLevel, whose arrival triggers Refresh to toggle one CanvasGroup per
 * permission. Picking another level in the dropdown queues a change request that only logs its
 * outcome. The host screen must call Initialize once, forward the appear and disappear calls and
 * tick ProcessController, since every request runs through that queue.
 */
using application.logic;
using async;
using aux;
using project.settings;
using System;
using UnityEngine;
using static ralveto.Project;

namespace ui5
{
	#region RightLevelInfoController

	[Serializable]
	class RightLevelInfoController
	{		
		public ralveto.Project.TeamUser User
		{
			get { return _user; }
			set
			{
				if (_user == value)
				{
					return;
				}

				_user = value;

				if (OnUserWasChanged != null)
				{
					OnUserWasChanged.Invoke();
				}
			}
		}

		/// <summary>
		/// The OnWasChanged subscription moves to the new descriptor even when it merely Equals the
		/// old one, but only an unequal descriptor refreshes the selector and refetches details;
		/// for example, going from null to a descriptor always downloads, while a different but
		/// equal instance does not.
		/// </summary>
		public IRightLevelDescriptor RightLevelDescriptor
		{
			get { return _rightLevelDescriptor; }
			set
			{
				if (_rightLevelDescriptor == value)
				{
					return;
				}

				var needUpdate = _rightLevelDescriptor == null || !_rightLevelDescriptor.Equals(value);

				if (_rightLevelDescriptor != null)
				{
					_rightLevelDescriptor.OnWasChanged -= this.RefreshRightLevelSelectorModel;
				}

				_rightLevelDescriptor = value;

				if (_rightLevelDescriptor != null)
				{
					_rightLevelDescriptor.OnWasChanged += this.RefreshRightLevelSelectorModel;
				}

				if (!needUpdate)
				{
					return;
				}

				this.RefreshRightLevelSelectorModel();
				RefreshRightLevelModel();
			}
		}		

		public void WillDisappear()
		{
			rigthLevelSelector.HideDropDown();
			messsageController.ClearView();
		}

		/// <summary>
		/// The backing fields are cleared directly rather than through the setters, so no refresh
		/// or download is triggered while the view goes away; the next WillAppear therefore starts
		/// from a null descriptor and refetches.
		/// </summary>
		public void DidDisappear()
		{
			this.Unsubscribe();
			messsageController.ViewDidDisappear();
			_rightLevelDescriptor = null;
			_rightLevel = null;
			this.ProcessController.Reset();
		}

		public void WillAppear()
		{			
			this.Subscribe();
			messsageController.ViewWillAppear();
			RightLevelDescriptor = User != null ? this.FindRightLevelDescriptor(User.AccessRoleId) : null;
			// Called unconditionally because the descriptor setter refreshes the selector model
			// only when the descriptor actually changes.
			this.RefreshRightLevelSelectorModel();
		}

		public void DidAppear()
		{
		}

		public void Refresh()
		{
			// Nothing is updated while the screen blocker's transform is not visible, so changes
			// that arrive during that time only show at the next Refresh after it becomes visible.
			if (!screenBlocker.transform.IsVisible())
			{
				return;
			}

			if (RightLevelDescriptor != null)
			{
				this.rigthLevelSelector.TrySelectRights(RightLevelDescriptor);
			}
			else
			{
				this.rigthLevelSelector.SetTextUntilUserPick(string.Empty);
			}
			// The dropdown is editable only for a selected member other than the signed-in user,
			// whose current level is either unknown or marked assignable.
			this.rigthLevelSelector.Interactable = User != null && User.EMail != vim.UserInfo.CurrentUserEMail && (RightLevelDescriptor == null || RightLevelDescriptor.IsAssignable);

			screenBlocker.interactable = ProjectTeamManager.Instance != null && User != null;

			if (User != null)
			{
				var userNameTemplate = aux.UserText.GetLocalizedString("{0} has the following rights:");
				// The name is wrapped in rich-text size and color tags before it is placed into
				// the {0} slot of the localized template.
				var user = "<size=16><color=#ffffffff>" + User.FullName + "</color></size>";
				userNameElement.text = string.Format(userNameTemplate, user);
			}
			else
			{
				userNameElement.text = string.Empty;
			}

			messsageController.Refresh();
			RefreshRightLevel();
		}

		private void RefreshRightLevel()
		{			
			// Each CanvasGroup mirrors one permission flag of the downloaded level; with no level
			// loaded, including while a download is pending, every group is made non-interactable.
			// The ?: form and the ?. ?? form give the same result.
			edit3dBlocker.interactable                    = RightLevel == null ? false : RightLevel.edit_3d;
			commentIssueBlocker.interactable			  = RightLevel == null ? false : RightLevel.comment_issue;
			editIssueVisibilityBlocker.interactable       = RightLevel == null ? false : RightLevel.edit_issue_visibility;			
			append3dBlocker.interactable                  = RightLevel == null ? false : RightLevel.append_3d;
			editIssueStatusBlocker.interactable			  = RightLevel == null ? false : RightLevel.edit_issue_status;
			tagIssueBlocker.interactable				  = RightLevel == null ? false : RightLevel.tag_issue;			
			edit2dBlocker.interactable                    = RightLevel == null ? false : RightLevel.edit_2d;
			closeIssueBlocker.interactable				  = RightLevel == null ? false : RightLevel.close_issue;
			createNewTagsBlocker.interactable			  = RightLevel == null ? false : RightLevel.create_new_tags;			
			append2dBlocker.interactable                  = RightLevel == null ? false : RightLevel.append_2d;
			editIssueTitleBlocker.interactable		      = RightLevel == null ? false : RightLevel.edit_issue_title;
			renameAndRemoveTagsBlocker.interactable		  = RightLevel == null ? false : RightLevel.rename_and_remove_tags;
			exportSheetsToPDFElementBlocker.interactable  = RightLevel == null ? false : RightLevel.export_sheets_to_pdf;
			editIssuePriorityBlocker.interactable	      = RightLevel == null ? false : RightLevel.edit_issue_priority;
			editIssueMarkupBlocker.interactable			  = RightLevel == null ? false : RightLevel.edit_issue_markup;
			addEditViewpointsBlocker.interactable		  = RightLevel == null ? false : RightLevel.add_edit_viewpoints;
			editIssueDeadlineBlocker.interactable         = RightLevel == null ? false : RightLevel.edit_issue_deadline;
			deleteIssueBlocker.interactable 			  = RightLevel == null ? false : RightLevel.delete_issue;			
			addEditVideoTracksBlocker.interactable 		  = RightLevel == null ? false : RightLevel.add_edit_videotracks;
			editIssueAssigneeBlocker.interactable		  = RightLevel == null ? false : RightLevel.edit_issue_assignee;
			manageSharedIssueFilterPresetsElementBlocker.interactable = RightLevel == null ? false : RightLevel.edit_issue_filter_preset;
			viewPublicIssuesBlocker.interactable		  = RightLevel == null ? false : RightLevel.view_public_issues;
			editIssueReporterBlocker.interactable		  = RightLevel == null ? false : RightLevel.edit_issue_reporter;
			manageProjectRightsAndInvitePeapleBlocker.interactable = RightLevel == null ? false : RightLevel.manage_project_rights;
			createIssueBlocker.interactable				  = RightLevel == null ? false : RightLevel.create_issue;	
			editIssueWatchersBlocker.interactable		  = RightLevel == null ? false : RightLevel.edit_issue_watchers;
			revertProjectToOlderRevisionBlocker.interactable = RightLevel == null ? false : RightLevel.revert_project_to_older_revision;
			exportProjectToExeBlocker.interactable		  = RightLevel == null ? false : RightLevel.export_project_to_exe;
			exportProjectToIFCBlocker.interactable		  = RightLevel?.export_to_ifc ?? false;
			manageStampClassesBlocker.interactable		  = RightLevel == null ? false : RightLevel.manage_issue_preset;
			manageSharedSearchSetsBlocker.interactable    = RightLevel?.manage_search_set ?? false;
			manageCustomObjectPropertiesBlocker.interactable = RightLevel?.manage_object_properties ?? false;
			manageSharedFavoritePropertiesBlocker.interactable = RightLevel?.manage_favorite_property_set ?? false;
			manageSharedAppearanceTemplatesBlocker.interactable = RightLevel?.manage_appearance_templates ?? false;
			assignCustomObjectPropertiesBlocker.interactable = RightLevel?.assign_object_properties ?? false;
			syncClashesBlocker.interactable				  = RightLevel?.allow_clash_sync ?? false;
			clashTestAdminBlocker.interactable			  = RightLevel?.clash_test_admin ?? false;
			createClashTestBlocker.interactable			  = RightLevel?.create_clash_test ?? false;
			viewPublicClashTestsBlocker.interactable	  = RightLevel?.view_public_clash_test ?? false;
		}
		
		public void Initialize()
		{
			rigthLevelSelector.OnUserSelectedRights += this.ChangeUserAccessLevel;
			// Registering this handler is what makes a User assignment resolve the descriptor and
			// refresh; before Initialize, setting User only stores it.
			OnUserWasChanged += () =>
			{
				RightLevelDescriptor = User != null ? this.FindRightLevelDescriptor(User.AccessRoleId) : null;
				Refresh();
			};
		}

		private void RefreshRightLevelSelectorModel()
		{
			// Receives null when no license manager instance exists.
			rigthLevelSelector.AvailableRights = ProjectTeamManager.LicenseManagerInstance?.AssignableRights;
		}

		private void CheckUser(ralveto.Project.TeamUser user)
		{
			// Comparison is by reference: updates for other team members are ignored, while a
			// change to the shown member re-resolves the descriptor from its possibly new
			// AccessRoleId.
			if (user != User)
			{
				return;
			}

			OnUserWasChanged?.Invoke();
		}

		private void Subscribe()
		{
			// With no team manager or license manager nothing is subscribed; Unsubscribe applies
			// the same check.
			if (ProjectTeamManager.Instance == null || ProjectTeamManager.Instance.LicenseManager == null)
			{
				return;
			}

			ProjectTeamManager.Instance.LicenseManager.OnWasChanged += this.RefreshRightLevelSelectorModel;

			ProjectTeamManager.Instance.OnTeamUserChanged += this.CheckUser;
		}

		private void Unsubscribe()
		{
			if (ProjectTeamManager.Instance == null || ProjectTeamManager.Instance.LicenseManager == null)
			{
				return;
			}

			ProjectTeamManager.Instance.LicenseManager.OnWasChanged -= this.RefreshRightLevelSelectorModel;

			ProjectTeamManager.Instance.OnTeamUserChanged -= CheckUser;
		}

		private void ChangeUserAccessLevel(IRightLevelDescriptor level)
		{
			// Picking nothing, or the level already shown, sends no request.
			if (level == null || level.Equals(RightLevelDescriptor))
			{
				return;
			}

			// Role names are captured now, so the log message reports the requested transition
			// even if the descriptor changes before the request finishes.
			var oldRoleName = RightLevelDescriptor != null ? RightLevelDescriptor.Name : string.Empty;
			var newRoleName = level.Name;

			// Only logs the outcome; the shown descriptor is not updated here.
			Action<IAsyncProcess> onFinishDownload = (process) =>
			{
				// A process that did not complete produces no message.
				if (process == null || !process.IsCompleted)
				{
					return;
				}

				var resultMessage = process.Result.IsOk
					? string.Format(aux.UserText.GetLocalizedString("Access rights were changed successfully from '{0}' to '{1}'"), MessageController.ColoriseWithWhite(oldRoleName), MessageController.ColoriseWithWhite(newRoleName))
					: string.Format(aux.UserText.GetLocalizedString("Can't change access rights from '{0}' to '{1}'"), MessageController.ColoriseWithWhite(oldRoleName), MessageController.ColoriseWithWhite(newRoleName));

				if (process.Result.IsOk)
				{
					Trace.Information(resultMessage);
				}
				else
				{
					Trace.Error(resultMessage);
				}
				
			};

			// The request is wrapped so the logging callback runs when it finishes, then handed to
			// ProcessController.
			var downloadFile = ProjectTeamManager.Instance.Change(User, level);
			downloadFile = new AsyncProcessWithFinisher(downloadFile, onFinishDownload);
			this.ProcessController.QueueProcess(downloadFile);
		}

		private IRightLevelDescriptor FindRightLevelDescriptor(int id)
		{
			if (ProjectTeamManager.Instance == null || ProjectTeamManager.Instance.LicenseManager == null)
			{
				return null;
			}

			IRightLevelDescriptor descriptor;

			// An id missing from the map leaves descriptor null, so an unknown role shows an empty
			// selector text and every permission off.
			ProjectTeamManager.Instance.LicenseManager.RightDescriptorsMap.TryGetValue(id, out descriptor);

			return descriptor;
		}

		private void RefreshRightLevelModel()
		{
			// Clearing first runs the RightLevel setter, which refreshes the view with every
			// permission off until the download completes.
			RightLevel = null;

			if (_rightLevelDescriptor == null || ProjectTeamManager.Instance == null || ProjectTeamManager.Instance.LicenseManager == null)
			{
				return;
			}

			Action<IAsyncProcess> onFinishDownload = (process) =>
			{
				if (process == null || !process.IsCompleted)
				{
					return;
				}

				// The cast yields null if the result is not a RightLevel, which leaves every
				// permission off just as a failed download does.
				RightLevel = process.Result.IsOk ? process.ResultObject as RightLevel : null;

				if (!process.Result.IsOk)
				{
					// The name comes from the descriptor current when the download completes,
					// which is not necessarily the one requested.
					Trace.Error(string.Format(aux.UserText.GetLocalizedString("Can't download details for '{0}'"), (_rightLevelDescriptor != null ? _rightLevelDescriptor.Name : string.Empty)));
				}
			};

			var downloadFile = ProjectTeamManager.Instance.LicenseManager.GetRightLevel(_rightLevelDescriptor);
			downloadFile = new AsyncProcessWithFinisher(downloadFile, onFinishDownload);
			this.ProcessController.QueueProcess(downloadFile);
		}

		/// <summary>
		/// Queue through which every download and change request of this controller runs; it is
		/// reset when the view disappears.
		/// </summary>
		public readonly ProcessesQueue ProcessController = new ProcessesQueue(true);

		/// <summary>
		/// Its visibility gates Refresh, and it is made interactable only when a team manager
		/// exists and a member is selected.
		/// </summary>
		[SerializeField]
		private CanvasGroup screenBlocker = null;

		[SerializeField]
		private ZText userNameElement = null;

		[SerializeField]
		private AssignRightsCombobox rigthLevelSelector = null;

		[SerializeField]
		private MessageController messsageController = null;

		#region Info column 1
		[Header("Info column 1")]
		[SerializeField]
		private CanvasGroup edit3dBlocker = null;

		[SerializeField]
		private CanvasGroup append3dBlocker = null;

		[SerializeField]
		private CanvasGroup edit2dBlocker = null;

		[SerializeField]
		private CanvasGroup append2dBlocker = null;

		[SerializeField]
		private CanvasGroup exportSheetsToPDFElementBlocker = null;

		[SerializeField]
		private CanvasGroup addEditViewpointsBlocker = null;

		[SerializeField]
		private CanvasGroup addEditVideoTracksBlocker = null;

		[SerializeField]
		private CanvasGroup viewPublicIssuesBlocker = null;

		[SerializeField]
		private CanvasGroup createIssueBlocker = null;

		[SerializeField]
		private CanvasGroup exportProjectToExeBlocker = null;

		[SerializeField]
		private CanvasGroup exportProjectToIFCBlocker = null;

		[SerializeField]
		private CanvasGroup manageCustomObjectPropertiesBlocker = null;

		[SerializeField]
		private CanvasGroup assignCustomObjectPropertiesBlocker = null;

		[SerializeField]
		private CanvasGroup createClashTestBlocker = null;
		#endregion		

		#region Info column 2
		[Header("Info column 2")]
		[SerializeField]
		private CanvasGroup commentIssueBlocker = null;

		[SerializeField]
		private CanvasGroup editIssueStatusBlocker = null;

		[SerializeField]
		private CanvasGroup closeIssueBlocker = null;

		[SerializeField]
		private CanvasGroup editIssueTitleBlocker = null;

		[SerializeField]
		private CanvasGroup editIssuePriorityBlocker = null;

		[SerializeField]
		private CanvasGroup editIssueDeadlineBlocker = null;

		[SerializeField]
		private CanvasGroup editIssueAssigneeBlocker = null;

		[SerializeField]
		private CanvasGroup editIssueReporterBlocker = null;

		[SerializeField]
		private CanvasGroup editIssueWatchersBlocker = null;

		[SerializeField]
		private CanvasGroup manageStampClassesBlocker = null;

		[SerializeField]
		private CanvasGroup manageSharedFavoritePropertiesBlocker = null;

		[SerializeField]
		private CanvasGroup syncClashesBlocker = null;

		[SerializeField]
		private CanvasGroup viewPublicClashTestsBlocker = null;
		#endregion		

		#region Info column 3
		[Header("Info column 3")]

		[SerializeField]
		private CanvasGroup editIssueVisibilityBlocker = null;

		[SerializeField]
		private CanvasGroup tagIssueBlocker = null;

		[SerializeField]
		private CanvasGroup createNewTagsBlocker = null;

		[SerializeField]
		private CanvasGroup renameAndRemoveTagsBlocker = null;

		[SerializeField]
		private CanvasGroup editIssueMarkupBlocker = null;

		[SerializeField]
		private CanvasGroup deleteIssueBlocker = null;

		[SerializeField]
		private CanvasGroup manageSharedIssueFilterPresetsElementBlocker = null;

		[SerializeField]
		private CanvasGroup manageProjectRightsAndInvitePeapleBlocker = null;

		[SerializeField]
		private CanvasGroup revertProjectToOlderRevisionBlocker = null;

		[SerializeField]
		private CanvasGroup manageSharedSearchSetsBlocker = null;

		[SerializeField]
		private CanvasGroup manageSharedAppearanceTemplatesBlocker = null;

		[SerializeField]
		private CanvasGroup clashTestAdminBlocker = null;
		#endregion

		#region Architecture

		private ralveto.Project.TeamUser _user;
		/// <summary>
		/// Its only subscriber comes from Initialize; it runs on a User assignment and from
		/// CheckUser.
		/// </summary>
		private Action OnUserWasChanged;

		private IRightLevelDescriptor _rightLevelDescriptor;

		private IRightLevel _rightLevel;

		/// <summary>
		/// Moves the OnWasChanged subscription to the new level so later edits to it refresh the
		/// view, and refreshes once after any change.
		/// </summary>
		private IRightLevel RightLevel
		{
			get
			{
				return _rightLevel;
			}
			set
			{
				if (_rightLevel == value)
				{
					return;
				}

				if (_rightLevel != null)
				{
					_rightLevel.OnWasChanged -= this.Refresh;
				}

				_rightLevel = value;

				if (_rightLevel != null)
				{
					_rightLevel.OnWasChanged += this.Refresh;
				}

				this.Refresh();
			}
		}	

		#endregion
	}

	#endregion
}

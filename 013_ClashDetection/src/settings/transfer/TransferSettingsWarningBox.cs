/*
 * Shows a modal explanation of why an option can't be transferred fully to some or all target
 * projects. ShowForOption sorts the option's transferable, limited and restricted project counts
 * into one of four cases. It then picks a user text by option type and, in most cases, by import
 * or export. The result fills either a compact view with one description or a full view that also
 * lists the projects. The box registers as an input blocker; Escape, Return and the OK button hide
 * it by disabling its canvas.
 */
using settings.transfer;
using System;
using System.Collections.Generic;
using input2;
using UnityEngine;
using UnityEngine.UI;
using aux;

namespace settings.transfer {
	public class TransferSettingsWarningBox : MonoBehaviour, IToggleConsumer {

		[SerializeField] private Canvas canvas = null;
		
		[Header("Optional Blocks")]
		[SerializeField] private GameObject projectsScrollBlock = null;
		[SerializeField] private GameObject lowerDescriptionBlock = null;

		[Header("Text Fields")]
		[SerializeField] private ZText titleTF = null;
		[SerializeField] private ZText upperDescriptionTF = null;
		[SerializeField] private ZText lowerDescriptionTF = null;
		[SerializeField] private ZText projectsTF = null;

		[Header("Action Buttons")]
		[SerializeField] private Button okBtn = null;

		/// <summary>
		/// Built in Start, where Escape and Return both act as the OK button.
		/// </summary>
		private List<TriggerData> triggers = null;

		/// <summary>
		/// Hide only disables the canvas, so this reads false after Hide even though the object
		/// stays active.
		/// </summary>
		public bool IsActive => canvas.isActiveAndEnabled;

		private void Start() {
			this.triggers = new List<TriggerData>() {
				TriggerData.Generate(okBtn, new HotKeyConfig(KeyCode.Escape)),
				TriggerData.Generate(okBtn, new HotKeyConfig(KeyCode.Return))
			};
			okBtn.onClick.AddListener(Hide);
			LSingleton<Input2>.Instance.RegisterBlocker(this);
		}

		#region Public API
		public void ShowForOption(int allTargetProjectsCount, OptionRightsValidationResult optionData, TransferOperation transferType) {
			// Order matters because the cases overlap. Example with 3 targets: 0 transferable and
			// 3 restricted is restricted-for-all; 3 transferable and 3 limited is limited-for-all;
			// 3 transferable and 1 limited is limited-for-some; 2 transferable and 1 restricted is
			// restricted-for-some. 0 transferable and 2 restricted matches none and shows the
			// unknown-error text.
			if (optionData.transferableTargetProjects.Count == 0 && optionData.restrictedTargetProjects.Count == allTargetProjectsCount) {
				ShowTransferRestrictedForAllProjects(optionData, transferType);
			} else if (optionData.transferableTargetProjects.Count == allTargetProjectsCount && optionData.limitedTargetProjects.Count == allTargetProjectsCount) {
				ShowTransferLimitedForAllProjects(optionData, transferType);
			} else if (optionData.transferableTargetProjects.Count == allTargetProjectsCount && optionData.limitedTargetProjects.Count > 0) {
				ShowTransferLimitedForSomeProjects(optionData, transferType);
			} else if (optionData.transferableTargetProjects.Count > 0 && optionData.restrictedTargetProjects.Count > 0) {
				ShowTransferRestrictedForSomeProjects(optionData, transferType);
			} else {
				ShowCompactView(UserText.UnknownError);
			}

			canvas.enabled = true;
		}

		public void Hide() {
			canvas.enabled = false;
		}
		#endregion

		#region Warning Texts
		/// <summary>
		/// Import picks the single-project text and Export the plural one. Option types or
		/// operations not listed leave the description empty, shown as an empty compact view.
		/// </summary>
		private void ShowTransferRestrictedForAllProjects(OptionRightsValidationResult optionData, TransferOperation transferType) {
			string description = string.Empty;
			switch (optionData.type) {
			case OptionType.Tags:
				if (transferType == TransferOperation.Import) {
					description = UserText.SettingsTransferImpossibleNeedCreateTagRightsOnProject;
				} else if (transferType == TransferOperation.Export) {
					description = UserText.SettingsTransferImpossibleNeedCreateTagRightsOnProjects;
				}
				break;
			case OptionType.SharedIssueFilters:
				if (transferType == TransferOperation.Import) {
					description = UserText.SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProject;
				} else if (transferType == TransferOperation.Export) {
					description = UserText.SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProjects;
				}
				break;
			case OptionType.StampTemplates:
				if (transferType == TransferOperation.Import) {
					description = UserText.SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProject;
				} else if (transferType == TransferOperation.Export) {
					description = UserText.SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProjects;
				}
				break;
			case OptionType.UsersAndPermissions:
				if (transferType == TransferOperation.Import) {
					description = UserText.SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProject;
				} else if (transferType == TransferOperation.Export) {
					description = UserText.SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProjects;
				}
				break;
			case OptionType.Dashboards:
				if (transferType == TransferOperation.Import) {
					description = UserText.SettingsTransferImpossibleNeedAdminRightsOnProject;
				} else if (transferType == TransferOperation.Export) {
					description = UserText.SettingsTransferImpossibleNeedAdminRightsOnProjects;
				}
				break;
			}

			ShowCompactView(description);
		}

		/// <summary>
		/// Only Dashboards and Reports have texts here; other types give an empty description.
		/// </summary>
		private void ShowTransferLimitedForAllProjects(OptionRightsValidationResult optionData, TransferOperation transferType) {
			string description = string.Empty;

			switch (optionData.type) {
			case OptionType.Dashboards:
				if (transferType == TransferOperation.Import) {
					description = UserText.SettingsImportDashboardsLimitedNeedAllRights;
				} else if (transferType == TransferOperation.Export) {
					description = UserText.SettingsExportDashboardsLimitedNeedAllRights;
				}
				break;
			case OptionType.Reports:
				if (transferType == TransferOperation.Import) {
					description = UserText.SettingsImportReportsLimitedNeedAllRights;
				} else if (transferType == TransferOperation.Export) {
					description = UserText.SettingsExportReportsLimitedNeedAllRights;
				}
				break;
			}

			ShowCompactView(description);
		}

		/// <summary>
		/// Uses export texts whichever operation is given, and lists only the limited projects.
		/// </summary>
		private void ShowTransferLimitedForSomeProjects(OptionRightsValidationResult optionData, TransferOperation transferType) {
			string description = string.Empty;

			switch (optionData.type) {
			case OptionType.Dashboards:
				description = UserText.SettingsExportDashboardsLimitedNeedRightsOnProjects;
				break;
			case OptionType.Reports:
				description = UserText.SettingsExportReportsLimitedNeedRightsOnProjects;
				break;
			}

			ShowFullView(description, optionData.limitedTargetProjects);
		}

		/// <summary>
		/// The text depends on the option type alone, and only the restricted projects are listed.
		/// </summary>
		private void ShowTransferRestrictedForSomeProjects(OptionRightsValidationResult optionData, TransferOperation transferType) {
			string description = string.Empty;
			switch (optionData.type) {
			case OptionType.Tags:
				description = UserText.SettingsExportTagsRestrictedNeedRights;
				break;
			case OptionType.SharedIssueFilters:
				description = UserText.SettingsExportFiltersRestrictedNeedRights;
				break;
			case OptionType.StampTemplates:
				description = UserText.SettingsExportStampsRestrictedNeedRights;
				break;
			case OptionType.UsersAndPermissions:
				description = UserText.SettingsExportUsersRestrictedNeedAdminRights;
				break;
			case OptionType.Dashboards:
				description = UserText.SettingsExportDashboardsRestrictedNeedAdminRights;
				break;
			}

			ShowFullView(description, optionData.restrictedTargetProjects);
		}
		#endregion

		private void ShowFullView(string description, List<ProjectWrapper> projects) {
			// The first '|' segment goes to the upper field and the second to the lower one. For
			// 'A|B' upper is 'A' and lower 'B'; with no '|' the lower field is emptied. Projects
			// are joined with a comma and line break.
			var messages = description.Split('|');
			upperDescriptionTF.text = messages[0];
			lowerDescriptionTF.text = messages.Length > 1 ? messages[1] : String.Empty;
			projectsTF.text = ListUtil.FormStringGeneric(projects, ",\n");

			projectsScrollBlock.SetActive(true);
			lowerDescriptionBlock.SetActive(true);
		}

		private void ShowCompactView(string description) {
			// Only the upper text is set; the lower and project fields keep their last text but
			// are hidden.
			upperDescriptionTF.text = description;

			projectsScrollBlock.SetActive(false);
			lowerDescriptionBlock.SetActive(false);
		}

		#region IConsumer
		public void Consume(IReusableData inputData) {
			// Triggers run first, so Escape or Return can press OK before the remaining input is
			// swallowed.
			Strategy.Consume(inputData, triggers);
			// Block all the keyboard input to not close the dialog twice.
			inputData.ConsumeAllData();
		}

		public void Fill(Input2Log log) {
			log.Add(nameof(TransferSettingsWarningBox));
			TriggerData.Fill(log, triggers);
		}
		#endregion
	}
}

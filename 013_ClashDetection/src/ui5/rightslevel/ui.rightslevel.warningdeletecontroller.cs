/*
 * Drives the warning shown before a rights level is deleted, which requires a replacement level to
 * be picked from a combobox. Setting Level rebuilds the combobox options from the license
 * manager's assignable rights, leaving out the level being deleted, and then rebuilds the message.
 * Proceed is enabled only while a replacement is selected and hands that replacement to
 * OnProceedClicked. Initialize wires the widgets once. Subscribe and Unsubscribe attach and detach
 * RefreshSelector on license manager changes, so they should be paired.
 */
using System;
using System.Collections.Generic;
using aux;
using project.settings;
using UnityEngine;
using UnityEngine.UI;

namespace ui5.rightslevel
{
	[Serializable]
	internal class WarningDeleteController
	{
		[SerializeField]
		private Canvas canvas;

		[SerializeField]
		private ZText messageElement;

		[SerializeField]
		private AssignRightsCombobox levelSelector;

		[SerializeField]
		private Button proceedElement;

		[SerializeField]
		private Button cancelElement;

		private IRightLevel _level;

		public Action<IRightLevelDescriptor> OnProceedClicked;

		public Action OnCancelClicked;

		public bool IsVisible
		{
			get
			{
				return canvas.enabled;
			}
			set
			{
				if (IsVisible != value)
				{
					canvas.enabled = value;
					// Uses value directly, which matches the canvas state just assigned.
					if (value)
					{
						DidAppear();
					}
					else
					{
						DidDisappear();
					}
				}
			}
		}

		public IRightLevel Level
		{
			get
			{
				return _level;
			}
			set
			{
				if (_level != value)
				{
					_level = value;
					// The selector is rebuilt before Refresh, so the Proceed state reflects the
					// new option list.
					RefreshSelector();
					Refresh();
				}
			}
		}

		public void Refresh()
		{
			if (IsVisible)
			{
				string localizedString = UserText.GetLocalizedString("You are about to delete the right level '{0}' which is assigned to {1} people across {2} projects throughout the license. You may probably want to contact your team members and figure out if this doesn't break the workflow. If you decide to proceed, you will have to assign a replacement role for the people of this role.");
				string arg = (Level != null) ? Level.Header.Name : string.Empty;
				int arg2 = (Level != null) ? Level.NumberOfAssignedUsers : 0;
				int arg3 = (Level != null) ? Level.NumberOfAffectedProjects : 0;
				messageElement.text = string.Format(localizedString, arg, arg2, arg3);
				// Proceed needs a replacement level; with none selected the deletion cannot go
				// ahead.
				proceedElement.interactable = (levelSelector.SelectedRights != null);
			}
		}

		public void Initialize()
		{
			// Picking or clearing a replacement re-evaluates whether Proceed is enabled.
			levelSelector.OnSelectedRightsChanged += delegate
			{
				Refresh();
			};
			proceedElement.onClick.AddListener(ProceedHandler);
			cancelElement.onClick.AddListener(CancelHandler);
		}

		private void DidAppear()
		{
			// The prompt stays in the combobox until the user picks an entry.
			levelSelector.SetTextUntilUserPick(UserText.GetLocalizedString("Select a replacement role..."));
		}

		private void DidDisappear()
		{
			// Setting Level to null takes the else branch of RefreshSelector, which keeps the
			// existing options.
			Level = null;
		}

		private void RefreshSelector()
		{
			if (Level != null && ProjectTeamManager.LicenseManagerInstance != null)
			{
				int excluseRightsId = Level.Header.Id;
				// Example: deleting the level with Id 3 from assignable ids 1, 2 and 3 offers only
				// 1 and 2, so a level can never replace itself.
				List<IRightLevelDescriptor> availableRights = ProjectTeamManager.LicenseManagerInstance.AssignableRights.FindAll((IRightLevelDescriptor r) => excluseRightsId != r.Id);
				levelSelector.AvailableRights = availableRights;
			}
			else
			{
				// Without a level or a license manager, the current options are only redrawn.
				levelSelector.Refresh();
			}
		}

		public void Subscribe()
		{
			if (ProjectTeamManager.Instance != null && ProjectTeamManager.Instance.LicenseManager != null)
			{
				// While subscribed, license changes rebuild the options for the current Level.
				ProjectTeamManager.Instance.LicenseManager.OnWasChanged += RefreshSelector;
			}
		}

		public void Unsubscribe()
		{
			if (ProjectTeamManager.Instance != null && ProjectTeamManager.Instance.LicenseManager != null)
			{
				ProjectTeamManager.Instance.LicenseManager.OnWasChanged -= RefreshSelector;
			}
		}

		private void ProceedHandler()
		{
			if (OnProceedClicked != null)
			{
				IRightLevelDescriptor obj = levelSelector.SelectedRights;
				// The button is only interactable when Refresh last saw a selection, and the
				// current selection is read at click time.
				OnProceedClicked(obj);
			}
		}

		private void CancelHandler()
		{
			if (OnCancelClicked != null)
			{
				OnCancelClicked();
			}
		}
	}
}

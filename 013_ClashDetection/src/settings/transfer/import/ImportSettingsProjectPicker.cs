/*
 * Loads the cloud project list for importing settings in two stages: first an extra-authentication
 * check, then the project loader. currentRequestHandler holds whichever stage is pending so that
 * it can be cancelled. On success the loaded project becomes the target and the other projects
 * fill the source combo box. The owning screen must assign CurrentOptions before LoadProjectList,
 * because the results are written into it. OnLoaded or OnProjectsSelected tells the screen when to
 * re-check the selection.
 */
using System.Collections.Generic;
using amazon.lib;
using aux;
using input2;
using licenses;
using loader;
using UnityEngine;
using UnityEngine.Events;

namespace settings.transfer.import
{
	public class ImportSettingsProjectPicker : MonoBehaviour, IToggleConsumer
	{
		[SerializeField]
		public CanvasGroup canvasGroup;

		[SerializeField]
		private ProjectSelectionComboBox2 sourceProjectComboBox;

		[SerializeField]
		private LoaderView loaderView;

		[Space]
		[SerializeField]
		private Area5 needAuthenticationWarningElement;

		public event System.Action OnLoaded;
		public event System.Action OnProjectsSelected;

		private ICancelable currentRequestHandler;

		private Options _currentOptions;

		public Options CurrentOptions
		{
			get
			{
				return _currentOptions;
			}
			set
			{
				// Assigning the same instance again does nothing.
				if (_currentOptions == value)
				{
					return;
				}
				_currentOptions = value;
			}
		}

		public void Start()
		{
			sourceProjectComboBox.OnItemClicked += HandleProjectSelected;

			// LoadProjectList is registered as the handler the loader view invokes.
			loaderView.SetHandlers(LoadProjectList);

			needAuthenticationWarningElement.onPointerClickWasOccurred += data =>
			{
				LicensesHelper.ShowAuthWarning(UserText.ProjectsAuthWarning, null);
			};
		}

		public void LoadProjectList()
		{
			// A request still in flight is cancelled, so a late callback from it cannot overwrite
			// the new load.
			if (currentRequestHandler != null)
			{
				currentRequestHandler.Cancel();
				currentRequestHandler = null;
			}

            needAuthenticationWarningElement.gameObject.SetActive(false);
			currentRequestHandler = new ExtraAuthRequirementChecker(HandleExtraAuthRequirementChecked);
			loaderView.ShowLoading();
		}

		private void HandleExtraAuthRequirementChecked(bool isNeedExtraAuth)
		{
            needAuthenticationWarningElement.gameObject.SetActive(isNeedExtraAuth);
			// The warning only shows up; loading the projects goes on either way, and the new
			// loader replaces the finished checker as the cancellable request.
			currentRequestHandler = new CloudProjectsLoader(HandleProjectsLoaded);
		}

		private void HandleProjectsLoaded(List<ProjectWrapper> datas)
		{
			currentRequestHandler = null;

			if (datas == null || datas.Count == 0)
			{
				loaderView.ShowError(UserText.SettingsTransferFailedToLoadProjectList);
				return;
			}

			// Matches by the cloud UUID of the project that is open right now.
			var currentProject = datas.Find(x => x.Uuid == amazon.lib.RevisionControl.GetProjectsListItem(LoadedProject.Instance.GetProjectReference()).CloudUUID);
			CurrentOptions.SetTargetProjects(new List<ProjectWrapper> { currentProject });

			// Removing the open project keeps it out of the source choices, so a project cannot
			// import from itself.
			datas.Remove(currentProject);

			if (datas.Count == 0)
			{
				loaderView.ShowError(UserText.SettingsTransferLoadedProjectListIsEmpty);
				return;
			}

			sourceProjectComboBox.Model.Value = datas;
			// With exactly one candidate it is selected automatically, which raises
			// OnProjectsSelected instead of OnLoaded.
			if (datas.Count == 1)
			{
				HandleProjectSelected(datas[0]);
			}
			else
			{
				OnLoaded?.Invoke();
			}

			loaderView.ShowSuccess();
			sourceProjectComboBox.FireRepaintRequest();
		}

		// --| Handlers
		private void HandleProjectSelected(ProjectWrapper model)
		{
			sourceProjectComboBox.SelectedItem.Value = model;

			CurrentOptions.SetSourceProject(model);
			OnProjectsSelected?.Invoke();
		}
		// \--| Handlers

		public void DeselectProject()
		{
			sourceProjectComboBox.SelectedItem.Value = null;
		}

		public void Clear()
		{
			if (currentRequestHandler != null)
			{
				currentRequestHandler.Cancel();
				currentRequestHandler = null;
			}

			loaderView.ShowSuccess();

			// Options are dropped here, so Enter must assign them again before the next load.
			CurrentOptions = null;
			sourceProjectComboBox.SelectedItem.Value = null;
			sourceProjectComboBox.IsExpanded = false;

            needAuthenticationWarningElement.gameObject.SetActive(false);
		}

		// --| IToggleConsumer
		bool IToggleConsumer.IsActive => loaderView.IsActive;
		/// <summary>
		/// Input handling is passed straight to the loader view, which owns the retry and error
		/// states.
		/// </summary>
		public void Consume(IReusableData inputData) => loaderView.Consume(inputData);
		public void Fill(Input2Log log) => loaderView.Fill(log);
		// \--| IToggleConsumer
	}
}

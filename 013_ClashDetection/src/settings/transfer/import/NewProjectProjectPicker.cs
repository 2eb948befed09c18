/*
 * Loads the cloud project list with one CloudProjectsLoader and fills a combo box with it. A
 * loading animation and a status text show progress or failure. Events report load start, success,
 * error and selection, and SetOptions supplies the options that a selection writes into. A list
 * with one project selects that project at once.
 */
using System.Collections.Generic;
using amazon.lib;
using loader;
using aux;
using ui5;
using UnityEngine;
using UnityEngine.Events;
using Text = ZText;

namespace settings.transfer.import
{
	public class NewProjectProjectPicker : MonoBehaviour
	{
		[SerializeField]
		private ProjectSelectionComboBox sourceProjectComboBox;

		[Space]
		[SerializeField]
		private RawImageAnimation loadAnim;

		[SerializeField]
		private Text errorText;

		public event System.Action OnLoadStarted;
		public event System.Action OnLoaded;
		public event System.Action OnLoadError;
		public event System.Action OnProjectsSelected;

		private ICancelable currentRequestHandler;
		private Options currentOptions;

		public void Start()
		{
			sourceProjectComboBox.SetDefaultButtonText(UserText.SettingsTransferSelectProject);
			sourceProjectComboBox.OnUserSelectedItem += HandleProjectSelected;
		}

		public void SetOptions(Options options)
		{
			currentOptions = options;
		}

		public void LoadProjectList()
		{
			// Any earlier load is cancelled first, so only the latest callback updates the view.
			currentRequestHandler?.Cancel();
			currentRequestHandler = new CloudProjectsLoader(HandleProjectsLoaded);

			errorText.text = UserText.LoadingTheListOfProjectText;

			Repaint(true);
			OnLoadStarted?.Invoke();
		}

		private void HandleProjectsLoaded(List<ProjectWrapper> datas)
		{
			// The pending handle is cleared first, so a later Clear does not cancel a request that
			// has already finished.
			currentRequestHandler = null;

			if (datas == null || datas.Count == 0)
			{
				errorText.text = UserText.SettingsTransferFailedToLoadProjectList;
				Repaint(false);
				OnLoadError?.Invoke();
				return;
			}

			if (datas.Count == 0)
			{
				errorText.text = UserText.SettingsTransferLoadedProjectListIsEmpty;
				Repaint(false);
				OnLoadError?.Invoke();
				return;
			}

			sourceProjectComboBox.Refresh(datas);
			// When the list has one item, the combo box preselects index 0, so the handler reads
			// that project as the selection.
			if (datas.Count == 1)
			{
				HandleProjectSelected();
			}
			else
			{
				OnLoaded?.Invoke();
			}

			errorText.text = string.Empty;
			Repaint(false);
		}
		private void HandleProjectSelected()
		{
			// SetOptions must have been called first; after Clear, currentOptions is null.
			currentOptions.SetSourceProject(sourceProjectComboBox.SelectedItem);
			OnProjectsSelected?.Invoke();
		}

		public void DeselectProject()
		{
			sourceProjectComboBox.DeselectItem();
		}

		public void Clear()
		{
			if (currentRequestHandler != null)
			{
				currentRequestHandler.Cancel();
				currentRequestHandler = null;
			}

			errorText.text = string.Empty;
			Repaint(false);

			// Clear drops the options, so SetOptions is needed again before the next selection.
			currentOptions = null;
			sourceProjectComboBox.Expanded = false;
		}

		/// <summary>
		/// Plays the animation while loading and stops it otherwise.
		/// </summary>
		private void Repaint(bool isLoading)
		{
			if (isLoading)
			{
				loadAnim.Play();
				return;
			}
			loadAnim.Stop();
		}
	}
}

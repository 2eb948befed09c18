/*
 * Lets the user pick a shared folder for new projects, validates it as a network path and stores
 * the accepted choice in PlayerPrefs. Setting the public path does not store it directly: a
 * coroutine asks ValidateUNC, and only an empty answer or one starting with two backslashes
 * reaches the private setter, whose change event drives Refresh of the label and the OK button.
 * Awake loads the saved path through this same route. OK saves the path, hides the canvas and
 * raises OnSharedLocationPathAccepted, and Browse feeds a folder dialog result back into the path.
 */
using application.logic;
using async;
using aux;
using System;
using System.Collections;
using ui.common;
using UnityEngine;
using static ralveto.Project;

namespace ui5
{
	#region SharedLocationSettings

	[RequireComponent(typeof(Canvas))]
	public sealed class SharedLocationSettings : MonoBehaviour
	{
		#region Architecture

		public bool IsVisible
		{
			get
			{
				return holder.IsVisible();
			}

			set
			{
				if (IsVisible == value)
				{
					return;
				}

				holder.enabled = value;

				if (this.OnVisibleWasChanged != null)
				{
					this.OnVisibleWasChanged(IsVisible);
				}
			}
		}

        public event Action<bool> OnVisibleWasChanged;

		public string Message
		{
			get { return message.text; }
			set { message.text = value; }
		}

		public string SharedLocationPath
		{
			get
			{
				return SharedLocationPathInternal;
			}
			private set
			{
				if (SharedLocationPathInternal == value)
				{
					return;
				}

				// A newer path stops a validation that is still waiting for its answer.
				if (routine != null)
				{
					this.StopCoroutine(routine);
				}

				var iter = this.UpdatePathToSharedLocationFolder(value);

				routine = this.StartCoroutine(iter);
			}
		}

		private string SharedLocationPathInternal
		{
			get { return _sharedLocationPath; }
			set
			{
				if (_sharedLocationPath == value)
				{
					return;
				}

				_sharedLocationPath = value;

				if (OnSharedLocationPathWasChanged != null)
				{
					OnSharedLocationPathWasChanged();
				}
			}
		}

		#region Architecture

		private void Awake()
		{
			holder = GetComponent<Canvas>();
			cancelButton.onClick.AddListener(this.HandleCancelClick);
			closeButton.onClick.AddListener(this.HandleCancelClick);
			okButton.onClick.AddListener(this.HandleOkClick);
			browseButton.onClick.AddListener(this.HandleBrowseClick);
			this.OnSharedLocationPathWasChanged += this.Refresh;
			// The saved path goes through validation too; with nothing saved, GetString returns an
			// empty string, which differs from the initial null, is echoed by ValidateUNC and
			// stored, and disables OK through Refresh.
			this.SharedLocationPath = PlayerPrefs.GetString(NewProjectSharedLocationPathKey);
			InitializeHotkeys();
		}

		private void HandleCancelClick()
		{
			IsVisible = false;
		}

		private IEnumerator UpdatePathToSharedLocationFolder(string value)
		{
			Message = string.Empty;

			yield return new WaitForEndOfFrame();

			bool isDone = false;
			Action<string> check = (unc) =>
			{
				// A non-empty answer that is not a UNC path is reported using the originally
				// requested value, and the stored path stays unchanged; for example, a local path
				// echoed back while offline is rejected, while a path starting with two
				// backslashes is stored.
				if (!string.IsNullOrEmpty(unc) && !unc.StartsWith(@"\\"))
				{
					aux.Trace.Error(string.Format(aux.UserText.DirectoryIsNotANetworkPath, value));
				}
				else
				{
					SharedLocationPathInternal = unc;
				}

				isDone = true;
			};

			SharedLocationSettings.ValidateUNC(value, check);

			// The answer may come from the remote service on a later frame, so the coroutine polls
			// once per frame until the callback has run.
			while (!isDone)
			{
				yield return new WaitForEndOfFrame();
			}

			routine = null;
		}

		private void HandleOkClick()
		{
			PlayerPrefs.SetString(NewProjectSharedLocationPathKey, SharedLocationPath);
			PlayerPrefs.Save();
			IsVisible = false;

			if (OnSharedLocationPathAccepted != null)
			{
				OnSharedLocationPathAccepted();
			}
		}

        public void Refresh()
		{
			pathToSharedLocationFolder.text = SharedLocationPath;
			okButton.interactable = !string.IsNullOrEmpty(SharedLocationPath);
		}

		#endregion

		[SerializeField]
		private UnityEngine.UI.Button closeButton = null;

		[SerializeField]
		private UnityEngine.UI.Text pathToSharedLocationFolder = null;

		[SerializeField]
		private UnityEngine.UI.Button browseButton = null;

		[SerializeField]
		private UnityEngine.UI.Button okButton = null;

		[SerializeField]
		private UnityEngine.UI.Button cancelButton = null;

		[SerializeField]
		private UnityEngine.UI.Text message = null;

		private Canvas holder;

		private string _sharedLocationPath;
		private Coroutine routine;

		public Action OnSharedLocationPathWasChanged;
		public Action OnSharedLocationPathAccepted;

		public const string NewProjectSharedLocationPathKey = "NewProjectSharedLocationPathKey";

		private void HandleBrowseClick()
		{
			Action<bool, string> onProjectFolderSelected = (approved, path) =>
			{
				try
				{
					if (!approved)
					{
						return;
					}

					this.SharedLocationPath = path;
				}
				catch (Exception caught)
				{
					Trace.Error(string.Format("{0}", caught));
				}
			};

			NativeDialogs.ShowSelectFolderDialog
			(
				!System.IO.Directory.Exists(SharedLocationPath)? string.Empty : SharedLocationPath,
				onProjectFolderSelected
			);
		}
		#endregion

		#region hotkeys

		public System.Collections.Generic.List<input2.TriggerData> Hotkeys { get; private set; }

		/// <summary>
		/// Escape triggers the close button and Return triggers the OK button.
		/// </summary>
		private void InitializeHotkeys()
		{
			var list = new System.Collections.Generic.List<input2.TriggerData>();
			list.Add
			(
				input2.TriggerData.Generate
				(
					closeButton,
					new input2.HotKeyConfig(KeyCode.Escape)
				)
			);

			list.Add
			(
				input2.TriggerData.Generate
				(
					okButton,
					new input2.HotKeyConfig(KeyCode.Return)
				)
			);

			Hotkeys = list;
		}

		#region unc path validation

		/// <summary>
		/// Answers with the value unchanged for empty input or when the service is absent or
		/// disconnected; otherwise the remote viewer validates the path and answers, possibly on a
		/// later frame. A null callback makes the call do nothing.
		/// </summary>
		public static void ValidateUNC(string value, Action<string> answer) 
		{
			if (answer == null)
			{
				return;
			}

			if (string.IsNullOrEmpty(value))
			{
				//NOOP
				answer(value);
				return;
			}

			if (DorviLin.ServiceClient.Singleton != null && DorviLin.ServiceClient.Singleton.IsConnected)
			{
				DorviLin.ViewerMaster.Instance.ValidateUNC(value, answer);
			}
			else
			{
				answer(value);
			}
		}

		#endregion
		#endregion
	}

	#endregion
}

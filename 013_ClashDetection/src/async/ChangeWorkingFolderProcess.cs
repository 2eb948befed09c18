/*
 * Moves the working folder to a new location as a stepwise process. The iterator validates the
 * target path and waits for the UNC-resolution and uploader-stop callbacks. It then copies the
 * current folder on a thread-pool worker while yielding progress. On success it saves the new
 * folder, remembers the old one in PlayerPrefs and quits the application. A failed check reports
 * through Trace and ends the iteration. The worker writes Result, and the iterator reads it after
 * TaskEnded is set. ApplyUserDecision cancels the copy and re-enables connections, and Dispose
 * returns to the projects gallery.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using DorviLin;
using application.logic;
using aux;
using ui.common;
using UnityEngine;
using ralveto;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;

namespace async
{
	internal sealed class ChangeWorkingFolderProcess : EnumerableProcess
	{
		private ProgressAsync asyncAction;

		public string toFolder { get; private set; }

		public ChangeWorkingFolderProcess(string destinationFolder)
		{
			toFolder = destinationFolder;
			Operation = UserText.ChangeWorkingFolder;
			Details = UserText.progressBarPrepare;

			// Iterator bodies run lazily, so none of the checks below runs until Process is first
			// enumerated.
			Process = ProcessRoutine();
		}

		private IEnumerable<float> ProcessRoutine()
		{
			Debug.LogFormat("ChangeWorkingFolder, start {0}", toFolder);

			if (string.IsNullOrEmpty(toFolder))
			{
				Debug.LogFormat("ChangeWorkingFolder, error: {0}", UserText.PathNotValid);
				Trace.Error(UserText.PathNotValid);
				yield break;
			}

			if (ServiceClient.Singleton == null || !ServiceClient.Singleton.IsConnected)
			{
				Debug.LogFormat("ChangeWorkingFolder, error: {0}", UserText.DorviLinNotActive);
				Trace.Error(UserText.DorviLinNotActive);
				yield break;
			}

			string curFolder;

			try
			{
				// Both paths are made absolute so the comparisons below see the same form; a
				// malformed path throws and is reported as PathNotValid.
				curFolder = System.IO.Path.GetFullPath(GlobalConfig.WorkingFolder);
				toFolder = System.IO.Path.GetFullPath(toFolder);
			}
			catch (Exception e)
			{
				Debug.LogError(e);
				Debug.LogFormat("ChangeWorkingFolder, error: {0}", UserText.PathNotValid);
				Trace.Error(UserText.PathNotValid);
				yield break;
			}

			// Rejects a drive root: for "D:\" IndexOf gives 1, and 1 + 2 equals the length 3. A
			// path without ":\" gives -1 + 2 = 1, which matches only a one-character path.
			if (toFolder.IndexOf(":\\") + 2 == toFolder.Length)
			{
				Debug.LogFormat("ChangeWorkingFolder, error: {0}", UserText.PathIsRoot);
				Trace.Error(UserText.PathIsRoot);
				yield break;
			}

			// Case-insensitive, so C:\Work and c:\work count as the same folder.
			if (string.Equals(curFolder.ToLowerInvariant(), toFolder.ToLowerInvariant()))
			{
				Trace.Error(UserText.PathIncludePreviousPath);
				yield break;
			}

			// A shared prefix alone is not nesting. For C:\Work and C:\Work2 the remainder "2" has
			// no backslash, so the move goes on. C:\Work\Sub leaves "\Sub", which blocks it.
			if (curFolder.ToLowerInvariant().StartsWith(toFolder.ToLowerInvariant()) || toFolder.ToLowerInvariant().StartsWith(curFolder.ToLowerInvariant()))
			{
				int len1 = curFolder.Length;
				int len2 = toFolder.Length;
				bool isContain = false;
				if (len1 > len2)
				{
					isContain = curFolder.Substring(len2).Contains("\\");
				}
				else
				{
					isContain = toFolder.Substring(len1).Contains("\\");
				}

				if (isContain)
				{
					Debug.LogFormat("ChangeWorkingFolder, error: {0}", UserText.PathIncludePreviousPath);
					Trace.Error(UserText.PathIncludePreviousPath);
					yield break;
				}
			}

			try { 
				// An existing target must hold no files and no subfolders; a target that does not
				// exist passes this check.
				if (System.IO.Directory.Exists(toFolder))
				{
					string[] directoryFiles = System.IO.Directory.GetFiles(toFolder);
					string[] directories = System.IO.Directory.GetDirectories(toFolder);
					if ((directoryFiles != null && directoryFiles.Length > 0) || (directories != null && directories.Length > 0))
					{
						Debug.LogFormat("ChangeWorkingFolder, error: {0}", UserText.PathNotEmpty);
						Trace.Error(UserText.PathNotEmpty);
						yield break;
					}
				} 
			}
			catch(Exception e)
			{
				Debug.LogError(e);
				Debug.LogFormat("ChangeWorkingFolder, error: {0}", UserText.PathNotValid);
				Trace.Error(UserText.PathNotValid);
				yield break;
			}

			bool isDone = false;
			bool isUnc = false;
			string uncPath = null;

			// A result starting with two backslashes replaces toFolder after the wait, and
			// anything else keeps the local path. The loop below yields 0 until isDone is set.
			Action<string> actionCB = (string unc) =>
			{
				if (!string.IsNullOrEmpty(unc) && unc.StartsWith(@"\\"))
				{
					uncPath = unc;
					isUnc = true;
				}

				isDone = true;
			};

			ViewerMaster.Instance.ValidateUNC(toFolder, actionCB);

			while (!isDone)
			{
				yield return 0;
			}

			if (isUnc)
			{
				toFolder = uncPath;
			}

			// The length is checked on the final path, after any UNC substitution.
			if (toFolder.Length > 120)
			{
				Debug.LogFormat("ChangeWorkingFolder, error: {0}", UserText.PathVeryLong);
				Trace.Error(UserText.PathVeryLong);
				yield break;
			}

			// From here on LoadedProject.Instance is already cleared, even if a later check fails.
			LoadedProject.Instance = null;

			isDone = false;

			Details = string.Format($"Stoping evvirel services...");
			// Waits for the uploader-stop callback before checking for other running components.
			ViewerMaster.Instance.RequestUploaderStop(true, () => { isDone = true; });

			while (!isDone)
			{
				yield return 0;
			}

			if (!ViewerMaster.Instance.IsNotExistOtherApps())
			{
				Debug.LogFormat("ChangeWorkingFolder, error: {0}", UserText.EvvirelComponetsActive);
				Trace.Error(UserText.EvvirelComponetsActive);
				yield break;
			}

			// Sends false to rpcOnEnableConnect for the copy; ApplyUserDecision sends true to undo
			// it.
			ViewerMaster.Instance.appShare.rpc.action("rpcOnEnableConnect", MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = false } }), ViewerMaster.Instance.appShare);

			asyncAction = DirectoryCopy(curFolder, toFolder);

			// Each step refreshes the localized copying text with the animated dots and yields the
			// tracker's current progress.
			while (!asyncAction.TaskEnded)
			{
				string copingStr = UserText.GetLocalizedString("copying");
				Details = string.Format("{0}{1}", copingStr, ProgressIndicatorController.Dots);
				yield return asyncAction.Get();
			}

			// DirectoryCopy has set Result on the worker thread before it ended the task.
			if (!Result.IsOk)
			{
				if (Result.res != amazon.lib.Result.aborted)
				{
					// Braces in the info are escaped as {{ and }}, the composite-format escape,
					// before NetworkHelper.ToMessage builds the message. An aborted result skips
					// reporting altogether.
					string info = Result.info.Replace("{", "{{").Replace("}", "}}");
					string mess = NetworkHelper.ToMessage(Result.res, info);

					if (!string.IsNullOrEmpty(amazon.lib.RevisionControl.StackTrace))
					{
						Debug.LogErrorFormat("ChangeWorkingFolder. Error: {0}, stack trace:\n{1}", mess, amazon.lib.RevisionControl.StackTrace);
					}
					else
					{
						Debug.LogErrorFormat("ChangeWorkingFolder. Error: {0}", Result);
					}

					Trace.Error(mess);
				}

				yield break;
			}

			// Success path: records the new folder and keeps the old one under PrevWorkingFolder.
			// It asks the shared app to exit the service and start the viewer, then sets
			// silentQuit before Application.Quit.
			ralveto.Utils.SetWindowsWorkingFolder(toFolder);
			PlayerPrefs.SetString("PrevWorkingFolder", curFolder);
			PlayerPrefs.Save();

			ViewerMaster.Instance.appShare.rpc.action("rpcOnExitServiceAndStartViewer", null, ViewerMaster.Instance.appShare);
			Singleton<ApplicationQuitter>.Instance.silentQuit = true;
			Application.Quit();
		}

		/// <summary>
		/// Requests cancellation only while the copy is still running. It then drops the tracker,
		/// so a second call returns at once.
		/// </summary>
		private void BreakSynchronization()
		{
			if (asyncAction == null) return;

			if (!asyncAction.TaskEnded)
			{
				asyncAction.CancelRequest();
			}

			asyncAction = null;
		}

		/// <summary>
		/// Starts the copy on a thread-pool worker and returns its tracker at once. The worker
		/// stores Result (failed on an exception) and sets TaskEnded only after that.
		/// </summary>
		private ProgressAsync DirectoryCopy(string sourceDirName, string destDirName)
		{
			var progress = new ProgressAsync(null);

			System.Threading.ThreadPool.QueueUserWorkItem((object _state) =>
			{
				try
				{
					Result = ralveto.Utils.DirectoryCopy( sourceDirName, destDirName, true, progress, referenceFilesPathSkipLast: null, referenceFilesPathSkipMid: null);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					Result = new ResultInfo(amazon.lib.Result.failed);
				}

				progress.TaskEnded = true;
			});

			return progress;
		}

		/// <summary>
		/// Runs the base finalizer first, then logs the final result and switches the UI to the
		/// projects gallery screen.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			Debug.Log("ChangeWorkingFolder, OnFinal: " + Result);
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
		}

		/// <summary>
		/// Reacts to the user's answer to an error. It stops any copy in progress, re-enables
		/// connections and the uploader, then resumes the process through Continue.
		/// </summary>
		protected override void ApplyUserDecision(UserDecisionEnum decision)
		{
			Debug.LogFormat("ChangeWorkingFolder, OnErrorHandler decision: {0}, Result: {1}", decision, Result);

			BreakSynchronization();
			var msgArg = new MsgArg { asBool = new MsgArgBool { val = true } };
			ViewerMaster.Instance.appShare.rpc.action("rpcOnEnableConnect", MsgArg.SerializeToBytes(msgArg), ViewerMaster.Instance.appShare);
			ViewerMaster.Instance.EnableUploaderStart();

			Continue();
		}
	}
}

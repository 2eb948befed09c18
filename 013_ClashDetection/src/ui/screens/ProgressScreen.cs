/*
 * Runs float-yielding enumerables one at a time behind a progress screen. The static
 * ProgressScreen wraps an enumerable with the current operation name and information and queues it
 * on the controller. The controller's Update calls CheckQueue each frame, which promotes the next
 * queued process once the current one has completed. Setting CurrentProcess disposes the old
 * runner, moves event subscriptions, switches the feature state to the progress screen, starts a
 * new runner and refreshes the indicator. Once the queue is empty, the state is reverted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using async;
using application.logic;

namespace ui.screens
{
	public static class ProgressScreen
	{
		static string _operationName;
		static string _information;

		/// <summary>
		/// The setter also pushes the name into the running process so the live display changes;
		/// the stored value becomes the default for the next Run.
		/// </summary>
		public static string OperationName
		{
			get { return _operationName; }
			set
			{
				_operationName = value;
				if (CurrentProcess != null)
					CurrentProcess.Operation = _operationName;
			}
		}

		/// <summary>
		/// Like OperationName, this updates the running process and is the default details text for
		/// processes created by Run.
		/// </summary>
		public static string Information
		{
			get { return _information; }
			set
			{
				_information = value;
				if (CurrentProcess != null)
					CurrentProcess.Details = _information;
			}
		}

		/// <summary>
		/// Yields null when the controller's process is not an EnumerableProcess; the setters above
		/// then only store the value.
		/// </summary>
		static EnumerableProcess CurrentProcess
		{
			get
			{
				return ProgressScreenController.Instance.CurrentProcess as EnumerableProcess;
			}
		}

		/// <summary>
		/// Returns null when the controller rejects the wrapper. Otherwise the process starts only
		/// after the processes queued before it have completed.
		/// </summary>
		public static async.IEnumerableProcess Run(IEnumerable<float> enumerable, Action<UserDecisionEnum> errorHandler, Action<async.IEnumerableProcess> finishAction, bool isCloseButtonEnabled = true)
		{
			var process = new EnumerableProcessAPI3Wrapper(enumerable, errorHandler, finishAction, isCloseButtonEnabled, ProgressScreen.Information, ProgressScreen.OperationName);

			if (!Singleton<ProgressScreenController>.Instance.QueueProcess(process))
			{
				return null;
			}

			return process;
		}
	}

	public sealed class ProgressScreenController : ui.common.Screen, input2.IToggleConsumer
	{
		/// <summary>
		/// Drives the iGUI message registered in Start; ProcessStateChanging sets it.
		/// </summary>
		private EventedProperty<bool> VisibleProp = new EventedProperty<bool>(false);
		Queue<IEnumerableProcess> processes = new Queue<IEnumerableProcess>();
		/// <summary>
		/// Real-time threshold, in seconds, for the next diagnostic log: the first comes after 60
		/// s, and each later one 180 s after the previous.
		/// </summary>
		float checkInterval = 60;

		[SerializeField]
		private Area cancelElement;
		[SerializeField]
		private ProgressIndicatorController indicatorController;
		[SerializeField]
		private UserInteractionController interactionController;

		/// <summary>
		/// Executes the current process; it is replaced each time CurrentProcess changes.
		/// </summary>
		ProcessStateResolver runner;

		void Refresh()
		{
			// Hidden screens skip the work; the enable callback set in Start refreshes again when
			// the screen is shown.
			if (!Holder.enabled) return;

			cancelElement.setEnabled(CurrentProcess != null && CurrentProcess.IsAbortable);

			// Without a process the indicator gets zero progress and empty texts.
			var progress = CurrentProcess == null ? 0 : CurrentProcess.Progress;
			var operation = CurrentProcess == null ? string.Empty : CurrentProcess.Operation;
			var information = CurrentProcess == null ? string.Empty : CurrentProcess.Details;
			var doesSomethingHappen = interactionController.DoesSomethingHappen;

			indicatorController.RefreshModel(operation, information, progress, doesSomethingHappen);

			interactionController.Refresh();
		}

		private IEnumerableProcess _currentProcess;

		public IEnumerableProcess CurrentProcess
		{
			get { return _currentProcess; }
			private set
			{
				// Returning early on the same value keeps a second runner from being started for
				// one process.
				if (_currentProcess == value) return;
				// The old runner is disposed before unsubscribing, so the outgoing process stops
				// being driven before its events are detached.
				if (runner != null) runner.Dispose();
				runner = null;
				if (_currentProcess != null)
					Unsubscribe(_currentProcess);
				_currentProcess = value;
				if (_currentProcess != null)
				{
					Subscribe(_currentProcess);
					// The feature state is switched before the runner starts, so the screen is
					// shown while the process runs.
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROGRESS_SCREEN;
					runner = new UnityProcessRuner(this, _currentProcess);
					runner.Run();
					Refresh();
				}
				else
				{
					// можно и не проверять так как мы никогда не переходим из другого скрина в сцрин отображения прогресса
					if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.PROGRESS_SCREEN)
						Singleton<FeaturesController>.Instance.RevertState();
				}
			}
		}

		private void Subscribe(IEnumerableProcess process)
		{
			if (process == null) return;
			process.OnChanged += Refresh;
			process.OnChanged += UpdateSleepMode;

			interactionController.OnDoesSomethingHappenWasChanged += UpdateErrorInformation;
			// The user's choices in the interaction controller go straight to the process.
			interactionController.OnUserMadeDicision += process.ProvideUserDecision;
		}

		private void Unsubscribe(IEnumerableProcess process)
		{
			if (process == null) return;
			process.OnChanged -= Refresh;
			process.OnChanged -= UpdateSleepMode;

			interactionController.OnDoesSomethingHappenWasChanged -= UpdateErrorInformation;
			interactionController.OnUserMadeDicision -= process.ProvideUserDecision;
		}

		private void AbortCurrentProcess()
		{
			// Termination requires a process that exists, has not completed and is abortable; the
			// cancel element's click reaches this method.
			if (CurrentProcess == null) return;
			if (CurrentProcess.IsCompleted) return;
			if (!CurrentProcess.IsAbortable) return;
			CurrentProcess.Terminate();
		}

		void UpdateErrorInformation(bool doeserrorHappen)
		{
			// The error flag maps to Failed or InProgress; UpdateSleepMode reads this state.
			CurrentProcess.ExecutionState = doeserrorHappen ? ExecutionStateEnum.Failed : ExecutionStateEnum.InProgress;
			indicatorController.DoesErrorHappen = doeserrorHappen;
		}

		void UpdateOperarionTitle(string operation)
		{
			indicatorController.OperationTitle = operation;
		}

		void UpdateInformation(string information)
		{
			indicatorController.DetailInformation = information;
		}

		void UpdateProgress(float progress)
		{
			indicatorController.Progress = progress;
		}

		/// <summary>
		/// Queues a process; it becomes the current process once the previous one has completed.
		/// </summary>
		/// <param name="process">
		/// already created process
		/// </param>
		/// <returns>
		/// false if the process is null or already completed, otherwise true.
		/// </returns>
		public bool QueueProcess(IEnumerableProcess process)
		{
			// Null or already completed processes are refused, and Run then returns null.
			if (process == null || process.IsCompleted)
				return false;

			// this code helps to debug issues before the release. It would be nice to leave it here till the release
			Debug.LogFormat("======== {0} ========\nQueueProcess (#{1}): {2}\ncurrent: {3}", Holder.FullName(), processes.Count, process, CurrentProcess);

			processes.Enqueue(process);
			return true;
		}

		private void CheckQueue()
		{
			// Example: the first frame past 60 s of real time logs, and the next log is due at
			// that time plus 180.
			if (Time.realtimeSinceStartup > checkInterval)
			{
				if (CurrentProcess != null)
				{
					Debug.LogFormat("{0} _____ processes _____\nin progress: {1}", Time.realtimeSinceStartup, CurrentProcess);
				}

				checkInterval = Time.realtimeSinceStartup + 180;
			}

			// not required to swich process
			if (CurrentProcess != null && !CurrentProcess.IsCompleted) return;
			// not required to swich process due absence 
			if (CurrentProcess == null && processes.Count == 0) return;

			CurrentProcess = processes.Count > 0 ? processes.Dequeue() : null;
		}

		#region implementation of IToggleConsumer
		public bool IsActive
		{
			get { return Holder.enabled; }
		}

		public void Consume(input2.IReusableData inputData)
		{
			input2.Strategy.Consume(inputData, hotkeys);
			// After the hotkeys are handled, all remaining input is marked consumed.
			inputData.ConsumeAllData();
		}

		public void Fill(input2.Input2Log log)
		{
			log.Add("Progress Screen");
			input2.TriggerData.Fill(log, hotkeys);
		}
		#endregion implementation of IConsumer

		List<input2.TriggerData> hotkeys = new List<input2.TriggerData>();
		/// <summary>
		/// Called from Start after interactionController.Initialize; it copies the interaction
		/// controller's hotkeys and adds Escape bound to the cancel element.
		/// </summary>
		void InitializeHotkeys()
		{
			hotkeys.AddRange(interactionController.Hotkeys);
			hotkeys.Add(input2.TriggerData.Generate(cancelElement, new input2.HotKeyConfig(KeyCode.Escape)));
		}

		#region monobehavior
		/// <summary>
		/// Hides the base Instance with the typed singleton.
		/// </summary>
		public static new ProgressScreenController Instance
		{
			get { return Singleton<ProgressScreenController>.Instance; }
		}

		protected override void Awake()
		{
			base.Awake();
		}

		protected override void Start()
		{
			base.Start();
			cancelElement.clickCallback += this.AbortCurrentProcess;

			interactionController.Initialize();

			Holder.enableCallback += (e) =>
			{
				Refresh();
			};
			iGUIHelper.RegisterIGUIMsg(VisibleProp, false, this);
			// Minimizing resets the interaction controller, and restoring subscribes it again.
			OriginalStateChanged += (minimized) =>
			{
				if (minimized) interactionController.Reset();
				else interactionController.Subscribe();
			};
			InitializeHotkeys();
		}

		void Update()
		{
			CheckQueue();
		}
		#endregion monobehavior

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Message and modal boxes appear over the screen, so they leave visibility unchanged.
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) return;

			// visible and minimized are not the same thing
			Minimized = to != ScreensEnum.PROGRESS_SCREEN;
			VisibleProp.Value = !Minimized;
		}

		void UpdateSleepMode()
		{
			// Sleep mode is allowed whenever the process is not InProgress, for example after
			// Failed is set.
			PlatformHelper.IsSleepModeActive = CurrentProcess.ExecutionState != ExecutionStateEnum.InProgress;
		}
	}
}

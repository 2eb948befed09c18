/*
 * Base for a tab inside the project editing screen. On Awake it finds its parent
 * EditProjectScreen, which later calls rely on. On Start it subscribes to project property changes
 * and registers with the input system for the screen's hotkeys. Refreshes are deferred:
 * FireReqestToRefresh sets a flag that LateUpdate consumes once the tab sits under a visible
 * canvas. While the tab is shown, trace confirmations, warnings, errors and decisions go to the
 * message box, and ApplyChangesProcess runs a background operation behind the progress screen.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using application.logic;
using async;
using aux;
using input2;
using UnityEngine;
using UnityEngine.EventSystems;
using ui.screens;
using ralveto;

namespace ui5
{
	[RequireComponent(typeof(RectTransform))]
	public abstract class TabScreen : MonoBehaviour, ITabScreen, IToggleConsumer, IConsumer
	{
		#region Variables

		private bool needToRefresh;
		
		#endregion
		
		#region Properties

		public RectTransform Holder { get; protected set; }
		
		#endregion

		#region Monobehaviour

		protected virtual void Awake()
		{
			Holder = transform as RectTransform;
			Screen = GetComponentInParent<EditProjectScreen>();
		}

		protected virtual void Start()
		{
			// Property changes only set the refresh flag. The actual Refresh waits for a
			// LateUpdate while the tab is visible.
			LoadedProject.OnProjectPropertiesWereChanged += project => FireReqestToRefresh();
			InitializeHotkeys();
		}
		
		#endregion

		protected virtual void ApplyChangesProcess(IAsyncProcess context)
		{
			var project = LoadedProject.Instance;
			// Without a loaded project the title part of the message is empty.
			string title = project != null ? project.Title : string.Empty;
			string message = string.Format(UserText.GetLocalizedString("Applying changes to project \"{0}\""), title);
			ApplyChangesProcess(context, message);
		}

		protected virtual void ApplyChangesProcess(IAsyncProcess context, string message)
		{
			if (context == null)
				return;

			// The Dispose callback reverts the feature controller state, and the decision handler
			// ignores the decision.
			void Dispose(IEnumerableProcess proc)
			{
				Singleton<FeaturesController>.Instance.RevertState();
			}

			void HandlDecision(UserDecisionEnum result){ }

			ProgressScreen.OperationName = message;
			ProgressScreen.Information = string.Empty;
			ProgressScreen.Run(ProcessingProcess(context), HandlDecision, Dispose, false);
		}
		
		protected virtual IEnumerable<float> ProcessingProcess(IAsyncProcess context)
		{
			// A null context ends the enumeration before the screen is marked busy.
			if (context == null) yield break;
			
			void OnExit()
			{
				Screen.IsBackgroundTaskInProgress = false;
				IsInteractable = true;
			}

			ProgressScreen.Information = context.Details ?? string.Empty;
			
			// The disposer restores the busy flag and interactivity on every exit, including when
			// the progress screen stops enumerating early.
			using (new ActionDisposer(OnExit))
			{
				Screen.IsBackgroundTaskInProgress = true;
				IsInteractable = false;
				
				// The do-while yields at least one progress value even when the process is already
				// complete.
				do
				{
					ProgressScreen.Information = context.Details;
					yield return context.Progress;
				}
				while (context.IsCompleted == false);
				
				// Example: with empty info and result X it logs "Error: X"; with info it logs
				// "Error: info, code: X".
				if (context.Result.res != Result.OK)
					Trace.Error(string.IsNullOrEmpty(context.Result.info) ? string.Format("Error: {0}", context.Result.res) : string.Format("Error: {0}, code: {1}", context.Result.info, context.Result.res));
			}
		}
		
		#region Menu functional

		protected EditProjectScreen Screen { get; private set; }

		protected virtual bool IsInteractable
		{
			get => Screen.IsInteractable;
			set => Screen.IsInteractable = value;
		}

		#region Visibility
		
		public bool IsVisible
		{
			get
			{
				// Visible only when a parent Canvas exists and UIHelper reports it visible.
				// Hotkeys use the same test through IsActive.
				var canvas = GetComponentInParent<Canvas>();
				return canvas != null && UIHelper.IsVisible(canvas);
			}
		}

		public virtual void ViewWillAppear() 
		{		
			// These subscriptions are removed in ViewWillDisappear. The two calls must stay paired
			// or the handlers pile up.
			Trace.ConfirmationReceiver += ReceiveConfirmation;
			Trace.ErrorReceiver += ReceiveError;
			Trace.WarningReceiver += ReceiveWarning;
			Trace.DecisionReceiver += ReceiveDecision;
		}

		public virtual void ViewDidAppear() { }

		public virtual void ViewWillDisappear() 
		{
			Trace.ConfirmationReceiver -= ReceiveConfirmation;
			Trace.ErrorReceiver -= ReceiveError;
			Trace.WarningReceiver -= ReceiveWarning;
			Trace.DecisionReceiver -= ReceiveDecision;
		}

		public virtual void ViewDidDisappear() { }
		
		#endregion
		
		public virtual void ResetModel() { }

		protected virtual void Refresh() { }

		[ContextMenu("Refresh")]
		public void FireReqestToRefresh()
		{
			needToRefresh = true;
		}
		
		protected virtual void LateUpdate()
		{
			if (IsVisible == false)
				return;
			
			if (needToRefresh == false)
				return;
			
			needToRefresh = false;
			Refresh();
		}

		protected virtual void ReceiveConfirmation(string message, string okTitle, string cancelTitle, Action<bool> action)
		{
			MessageBoxPopup.Instance.ShowConfirmation(message, okTitle, cancelTitle, action);
		}

		protected virtual void ReceiveWarning(string message, string title)
		{
			// The title argument is not used; only the message reaches the popup.
			MessageBoxPopup.Instance.ShowWarning(message);
		}
		
		protected virtual void ReceiveError(string message, string title)
		{
			MessageBoxPopup.Instance.ShowError(message);
		}

		protected virtual void ReceiveDecision(UserDecisionEnum decision)
		{
			MessageBoxPopup.Instance.ApplyDecision(decision);
		}
		
		#endregion
		
		#region IConsumer
		
		private void InitializeHotkeys()
		{
			LSingleton<Input2>.Instance.RegisterMainLogic(this);
			hotkeys = GetTriggers();
		}
		
		protected virtual IEnumerable<TriggerData> GetTriggers()
		{
			return Screen.GetTriggers();
		}

		void IConsumer.Consume(IReusableData inputData)
		{
			Strategy.Consume(inputData, hotkeys);
			// All input data is marked consumed after the hotkey strategy runs, whether or not a
			// trigger matched.
			inputData.ConsumeAllData();
		}

		void IConsumer.Fill(Input2Log log)
		{
			log.Add(this.FullName());			
			TriggerData.Fill(log, hotkeys, true);
		}

		bool IToggleConsumer.IsActive => IsVisible;

		private IEnumerable<TriggerData> hotkeys;
		
		#endregion
	}
}

/*
 * Adapts a sequence of float progress values into a process that the progress screen can run and
 * display. The routine takes each value the base routine yields, stores it in Progress and waits
 * until the end of the frame before advancing. If an error handler was supplied, it receives the
 * user's decisions and the process then continues. Disposal ends by passing the process to the
 * finish callback.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using aux;
using System.Collections;
using async;

namespace ui.screens
{
	sealed class EnumerableProcessAPI3Wrapper : EnumerableProcess
	{
		Action<UserDecisionEnum> OnUserMadeDecisionHandler;

		/// <summary>
		/// changes Progress
		/// </summary>
		protected override IEnumerator GetRoutine()
		{
			var iter = base.GetRoutine();
			while (iter.MoveNext())
			{
				Progress = (float)iter.Current;
				yield return new WaitForEndOfFrame();
			}
		}

		public override void Dispose()
		{
			base.Dispose();

			// The finish callback runs after base disposal has completed, so it receives the
			// process already disposed.
			if (OnProcessHasFinished != null) OnProcessHasFinished(this);
		}

		protected override void ApplyUserDecision(UserDecisionEnum decision)
		{
			// With a handler, the decision is handed to it and the process resumes through
			// Continue, so the base handling is skipped.
			if (OnUserMadeDecisionHandler != null)
			{
				OnUserMadeDecisionHandler(decision);
				Continue();
				return;
			}

			base.ApplyUserDecision(decision);
		}

		private event Action<IEnumerableProcess> OnProcessHasFinished;

		public EnumerableProcessAPI3Wrapper(IEnumerable<float> process, Action<UserDecisionEnum> errorHandler, Action<IEnumerableProcess> finishAction, bool isCloseButtonEnabled = true, string information = "", string operation = "")
		{
			OnProcessHasFinished = finishAction;
			OnUserMadeDecisionHandler = errorHandler;
			IsAbortable = isCloseButtonEnabled;
			Operation = operation;
			Details = information;
			Process = process;
		}
	}
}
